/*
 * Holds the plate-to-tag list and replaces it as a whole. UpdateTagsDb trims and filters the
 * incoming entries and takes TriggerMutex.Sync. On the tags database it then stamps every kept
 * entry with the next trigger revision, inserts it and deletes every row with a lower revision, so
 * only the latest upload stays. ToCsv writes one entry as a CSV line. UseExternalOrCacheConnection
 * runs work on the tags database and repeats it on the local tag cache when that fails with a
 * database error.
 */
namespace LPRService.Database
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text;
    using DbProvider;
    using Interop;
    using Ralsavel.Internal.LibCommon;
    using NLog;

    public class TagConfig : DatabaseTable<TagConfig>
    {
        public TagConfig() { }
        public TagConfig(System.Data.IDataReader rdr) : base(rdr) { }

        [Key]
        [DbColumn(AutoIncrement = true, Constraint = "NOT NULL")]
        public int TagConfigId { get; set; }

        [DbColumn]
        public string Plate { get; set; }
        [DbColumn]
        public string Tag { get; set; }
        [DbColumn]
        public int Revision { get; set; }

        [DbColumn(NotNull = false)]
        public string NormPlate { get; set; }
        [DbColumn(NotNull = false)]
        public string Comment1 { get; set; }
        [DbColumn(NotNull = false)]
        public string Comment2 { get; set; }

        /// <summary>
        /// Rejects the set if any character in any string is a control character, a single or
        /// double quote, or a backslash; an empty argument list passes. UpdateTagsDb only calls it
        /// after the empty check, so Plate and Tag are non-null there.
        /// </summary>
        public static bool IsValidJsonText(params string[] sa)
        {
            return !sa.Any(s => s.Any(x => char.IsControl(x) || x == '\'' || x == '"' || x == '\\'));
        }

        public override Expression<Func<object>> KeyExpression
        {
            get { return () => TagConfigId; }
        }

        static string StringToCsv(string str)
        {
            if (str == null)
                return string.Empty;

            // Fields with no comma, quote, CR or LF are written bare. Any other field is wrapped
            // in quotes with each inner quote doubled, so a"b,c becomes "a""b,c".
            if (!str.Contains(",") && !str.Contains("\"") && !str.Contains("\r") && !str.Contains("\n"))
                return str;

            var res = new StringBuilder("\"");

            foreach (char c in str)
            {
                res.Append(c);
                if (c == '"') res.Append("\"");
            }

            res.Append("\"");

            return res.ToString();
        }

        public string ToCsv()
        {
            // Only these four fields go out, in this order. NormPlate, Revision and the id are not
            // exported, and null comments become empty fields.
            var fields = new[] {Plate, Tag, Comment1, Comment2};
            return string.Join(",", fields.Select(StringToCsv)) + "\n";
        }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static int UpdateTagsDb(IEnumerable<TagConfig> tags, bool delete = false)
        {
            log.Trace(LF.Func);

            var cfg = Static<AppConfig>.V();

            int i = 0;

            // Plates are trimmed and upper-cased and tags trimmed before the filter, so entries
            // that are only whitespace drop out. The incoming Revision is copied but is
            // overwritten below.
            var tcs = tags
                .Select(item => new TagConfig
                {
                    Plate = item.Plate.TrimWhitespace().ToUpper(),
                    Tag = item.Tag.TrimWhitespace(),
                    Comment1 = item.Comment1?.TrimWhitespace(),
                    Comment2 = item.Comment2?.TrimWhitespace(),
                    Revision = item.Revision,
                })
                .Where(tc => !string.IsNullOrEmpty(tc.Plate) && !string.IsNullOrEmpty(tc.Tag) && IsValidJsonText(tc.Plate, tc.Tag))
                .ToList();

            // An empty list without delete returns 0 and leaves the database untouched. With
            // delete the method goes on, and the delete step below then removes every row.
            if (tcs.Count < 1 && !delete) return i;

            var in_rev = tcs.Count < 1 ? 0 : tcs.First().Revision;
  
            // The lock stops two updates in this process from reading the same revision and
            // deleting each other's rows.
            lock (TriggerMutex.Sync)
            {
                Static<LocalDispatcher>.V().Dispatch(cfg.GetTagDbConfig(), vnd =>
                {
                    // Example: a stored revision of 7 gives 8. Every inserted row gets 8, the
                    // delete removes all rows below 8 (the whole previous list), and 8 is stored
                    // as the new trigger revision.
                    var new_trigger_rev = ServiceConfigQuery.GetTriggerRevision(vnd.cmd) + 1;

                    foreach (var t in tcs)
                    {
                        t.Revision = new_trigger_rev;
                        t.NormPlate = ServerMonitor.NormalizePlate(t.Plate);
                        vnd.cmd.Insert(t).ExecNonQuery();
                        ++i;
                    }

                    vnd.cmd.Delete<TagConfig>().Where(tc => tc.Revision < new_trigger_rev).ExecNonQuery();

                    ServiceConfigQuery.SetTriggerRevision(vnd.cmd, new_trigger_rev);
                });
            }

            return i;
        }

        /// <summary>Runs on the tags database; while that cannot be reached, on the local tag cache.</summary>
        public static T UseExternalOrCacheConnection<T>(Func<DbConnection, T> f)
        {
            var cfg = Static<AppConfig>.V();
            try
            {
                return Static<LocalDispatcher>.V().Dispatch(cfg.GetTagDbConfig(), f);
            }
            catch (Exception e) when (e is System.Data.Common.DbException || e is InvalidOperationException)
            {
                log.Warn(e, "Tags database unavailable, using the tag cache");
                return Static<LocalDispatcher>.V().Dispatch(cfg.GetTagCacheConfig(), f);
            }
        }

        public static void UseExternalOrCacheConnection(Action<DbConnection> a)
        {
            // Wraps the action in a function that returns true, so it takes the same fallback path
            // as the generic form.
            UseExternalOrCacheConnection(dbc => { a(dbc); return true; });
        }
    }

    /// <summary>Serialises the changes of the tag list (trigger revisions).</summary>
    public static class TriggerMutex
    {
        /// <summary>
        /// UpdateTagsDb holds this lock around its whole read, insert, delete and store sequence.
        /// </summary>
        public static readonly object Sync = new object();
    }
}
