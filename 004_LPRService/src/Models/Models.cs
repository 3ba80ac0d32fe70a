using System.Collections.Generic;
using LPRService.Database;

namespace LPRService.Models
{
    /// <summary>
    /// Model of the tags page; Readonly is passed to the view as is.
    /// </summary>
    public class TagsViewData
    {
        public List<TagConfig> Tags { get; set; }
        public string[] ColumnNames { get; set; }
        public bool Readonly { get; set; }
    }

    /// <summary>
    /// Model of the results page for one channel.
    /// </summary>
    public class ResultsData
    {
        public List<InteropPlate> Plates { get; set; }
        public string ChannelName { get; set; }
        public ulong ChannelId { get; set; }
        /// <summary>The page's query (channel, server, filters, page), for the filter form and the page links</summary>
        public System.Collections.Specialized.NameValueCollection Query { get; set; }
    }

    public class EmbeddedHtml
    {
        public string HtmlText { get; set; }
    }

    /// <summary>Options of the web application.</summary>
    public static class App
    {
        /// <summary>
        /// One shared instance for the whole process: a change is seen by every request.
        /// </summary>
        public static readonly AppOptions Config = new AppOptions();

        public class AppOptions
        {
            /// <summary>Show repeated results of one plate instead of collapsing them.</summary>
            public bool NoCollapse { get; set; }
        }
    }

    /// <summary>Names of the recognition database's views that the web pages read.</summary>
    public static class ApplicationStorage
    {
        /// <summary>
        /// These names must match the views in the recognition database, or the pages' queries
        /// fail.
        /// </summary>
        public const string RESULTS_VIEW_NAME = "PlateResults";
        public const string REFERENCES_VIEW_NAME = "PlateReferences";
    }

    public static class Util
    {
        /// <summary>Date and time in SQL literals.</summary>
        public const string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
    }
}
