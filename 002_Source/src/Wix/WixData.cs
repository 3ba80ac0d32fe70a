/*
 * Loads the BootstrapperApplicationData.xml that Burn generates into three lists of plain records:
 * package properties, package features and overridable variables. Rows turns each matching element
 * into an attribute lookup, and each Select copies the named attributes into a record, so a
 * missing attribute stays null. The file also defines the MSI feature attribute flags and the
 * types of the command-line variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Install.Bootstrapper.Wix
{
    /// <summary>
    /// The bundle's BootstrapperApplicationData.xml, which Burn puts beside the bootstrapper application's assemblies.
    /// </summary>
    public class WixData
    {
        /// <summary>
        /// Rows are matched by namespace-qualified name, so elements outside this namespace are not
        /// read.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        public IList<WixPackage> WixPackages { get; private set; }
        public IList<WixFeature> WixFeatures { get; private set; }
        public IList<WixOverridableVariable> WixOverridableVariables { get; private set; }

        public static WixData Read()
        {
            // The no-argument overload looks for the file in the folder of this assembly's own
            // file.
            return Read(Path.Combine(Path.GetDirectoryName(typeof(WixData).Assembly.Location), "BootstrapperApplicationData.xml"));
        }

        public static WixData Read(string fileName)
        {
            // XDocument.Load throws if the file is missing or malformed; each list is built with
            // ToList, so the records are read once here.
            XElement root = XDocument.Load(fileName).Root;
            return new WixData
            {
                WixPackages = Rows(root, "WixPackageProperties").Select(x => new WixPackage
                {
                    Package = x("Package"),
                    DisplayName = x("DisplayName"),
                    Version = x("Version"),
                    LogPathVariable = x("LogPathVariable"),
                    RollbackLogPathVariable = x("RollbackLogPathVariable")
                }).ToList(),
                WixFeatures = Rows(root, "WixPackageFeatureInfo").Select(x => new WixFeature
                {
                    Package = x("Package"),
                    Feature = x("Feature"),
                    Title = x("Title"),
                    Size = x("Size"),
                    Display = x("Display"),
                    Attributes = x("Attributes")
                }).ToList(),
                WixOverridableVariables = Rows(root, "WixStdbaOverridableVariable").Select(x => new WixOverridableVariable { Name = x("Name") }).ToList()
            };
        }

        private static IEnumerable<Func<string, string>> Rows(XElement root, string name)
        {
            // Each row element becomes a function from attribute name to value; the explicit
            // string conversion gives null for an absent attribute instead of throwing.
            return root.Elements(Ns + name).Select(e => (Func<string, string>)(a => (string)e.Attribute(a)));
        }
    }

    public class WixPackage
    {
        public string Package { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string LogPathVariable { get; set; }
        public string RollbackLogPathVariable { get; set; }
    }

    public class WixFeature
    {
        public string Package { get; set; }
        public string Feature { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Size, Display and Attributes stay as the XML text, so parsing them is left to the
        /// caller.
        /// </summary>
        public string Size { get; set; }
        public string Display { get; set; }
        public string Attributes { get; set; }
    }

    public class WixOverridableVariable
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The MSI feature attributes (msidbFeatureAttributes).
    /// </summary>
    [Flags]
    public enum WixFeatureAttributes
    {
        /// <summary>
        /// FavorLocal is zero, so it is the value when no other bit is set; for example, 9 combines
        /// FavorSource and DisallowAdvertise.
        /// </summary>
        FavorLocal = 0,
        FavorSource = 1,
        FollowParent = 2,
        FavorAdvertise = 4,
        DisallowAdvertise = 8,
        UiDisallowAbsent = 16,
        NoUnsupportedAdvertise = 32
    }

    /// <summary>
    /// The type of the bundle variables the bootstrapper sets from the command line; others are strings.
    /// </summary>
    public static class WixVariables
    {
        /// <summary>
        /// With the ordinal comparer, keys match only in this exact case; for example,
        /// "installmode" is not found and so counts as a string.
        /// </summary>
        public static readonly IDictionary<string, Type> TypeMap = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            { "INSTALLMODE", typeof(long) },
            { "INSTALLLOCALE", typeof(long) },
            { "LOCALE", typeof(long) },
            { "KEEPLICENSE", typeof(long) },
            { "KEEPCONFIGURATION", typeof(long) },
            { "IGNORELICENSE", typeof(long) },
            { "IGNORECONFIGURATION", typeof(long) },
            { "STARTSERVICES", typeof(long) },
            { "HASLICENSE", typeof(long) }
        };
    }
}
