/*
 * Inspects a folder of SQLite database files left by an earlier installation and decides whether
 * that installation was found and whether it can be upgraded. Detect finds the newest file for
 * each of three name patterns and reads a version number or a configuration flag from each one. It
 * then applies rules that depend on PackageInfo.PackageType and fills Info and Caption from the
 * two resulting booleans. The private fields carry the probe results to those rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using Garvanex.Infrastructure.Setup;

namespace Install.Tests
{
    /// <summary>
    /// This class represents state of CMS or Standalone module
    /// </summary>
    public class CmsExistingConfiguration : ExistingConfiguration
    {
        /// <summary>
        /// Versions come from GetDbVersion. A value of -1 means the DBDetails table had no rows,
        /// and it falls outside both supported ranges.
        /// </summary>
        private int VMSConfigVersion { get; set; }
        private int VMSEventsVersion { get; set; }

        /// <summary>
        /// These flags are only ever set to true, so calling Detect twice on one instance keeps the
        /// flags from the first call.
        /// </summary>
        private bool VMSLocalConfigDetected = false;
        private bool VMSConfigDetected = false;
        private bool VMSEventsDetected = false;
        private string DBFolderPath = "";
        /// <summary>
        /// Starts true, so a missing local config file counts as clean. Detect overwrites it only
        /// when the file is found.
        /// </summary>
        private bool VMSLocalConfigIsClean = true;
        public CmsExistingConfiguration()
        {
            IsDetected = false;
            IsValid = false;
            Info = "";
            Caption = "";
        }

        /// <summary>
        /// All three file probes run before the switch because the rules read every result. SQLite
        /// errors while opening or querying a found file are not caught here and reach the caller.
        /// </summary>
        public override void Detect(string path, PackageInfo info)
        {
            DBFolderPath = path;

            FileInfo file = GetNewestFile(new DirectoryInfo(DBFolderPath), "VMSLocalConfig*.db");
            if (file != null)
            {
                VMSLocalConfigDetected = true;
                VMSLocalConfigIsClean = IsDbClean(file);
            }

            file = GetNewestFile(new DirectoryInfo(DBFolderPath), "VMSConfig*.db");
            if (file != null)
            {
                VMSConfigDetected = true;
                VMSConfigVersion = GetDbVersion(file);
            }

            file = GetNewestFile(new DirectoryInfo(DBFolderPath), "VMSEvents*.db");
            if (file != null)
            {
                VMSEventsDetected = true;
                VMSEventsVersion = GetDbVersion(file);
            }

            // A package type other than the three listed matches no case and leaves IsDetected and
            // IsValid as they were, which is false for a fresh instance.
            switch (info.PackageType)
            {
                case "Central":
                case "Standalone":
                    if (VMSConfigDetected && VMSLocalConfigDetected)
                    {
                        IsDetected = true;

                        //Server version is from this range and it is not clean
                        if (isVMSConfigSupportedVersion() && !VMSLocalConfigIsClean)
                            IsValid = true;

                    }

                    // Checked even when no config pair was found, and an out-of-range events
                    // version forces invalid. Example: config version 60 with a non-clean local
                    // config sets IsValid true, then events version 7 turns it back to false.
                    if (VMSEventsDetected)
                    {
                        if (!isVMSEventsSupportedVersion())
                        {
                            IsValid = false;
                        }
                    }


                    break;

                case "Recording":

                    // The events database is ignored here. Two cases are valid: a clean local
                    // config with no VMSConfig file, or a non-clean local config with VMSConfig
                    // versioned 52 to 86.
                    if (VMSLocalConfigDetected)
                    {
                        IsDetected = true;
                        //Local config is clean and vmsconfig is not detected (clean install)
                        if (VMSLocalConfigIsClean && !VMSConfigDetected)
                            IsValid = true;

                        //Server version is from this range and it is not clean
                        if (!VMSLocalConfigIsClean && VMSConfigDetected && isVMSConfigSupportedVersion())
                            IsValid = true;
                    }
                    break;
            }

            // Info holds a single line, so the Join over a one-element array yields just that
            // string.
            Info = IsDetected
              ? String.Join(Environment.NewLine, new[] {
           String.Format("Existing server's database detected. {0}.", IsValid ? "Is valid for upgrade" : "Is not valid for upgrade")
            })
              : String.Join(Environment.NewLine, new[] {"Nothing detected"});

            Caption = IsDetected
              ? "Product configuration found"
              : "";
        }

        private FileInfo GetNewestFile(DirectoryInfo directory, string SearchPattern)
        {
            try
            {
                // The newest file is chosen by creation time, not by name. Any failure, such as a
                // missing directory, is swallowed and yields null, as if nothing matched.
                return directory.GetFiles(SearchPattern).OrderByDescending(f => f.CreationTime).FirstOrDefault();
            }
            catch (Exception)
            { }

            return null;
        }

        private bool isVMSConfigSupportedVersion()
        {
            Int32 version = VMSConfigVersion;

            // Inclusive range: 52 and 86 pass, while 51 and 87 do not.
            if (version >= 52 && version <=86 )
                return true;

            return false;
        }


        private bool isVMSEventsSupportedVersion()
        {
            Int32 version = VMSEventsVersion;

            // Inclusive range 2 to 6. It is consulted only for Central and Standalone packages.
            if (version >= 2 && version <=6 )
                return true;

            return false;
        }

        /// <summary>
        /// Gets the db version.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns></returns>
        private static int GetDbVersion(FileSystemInfo file)
        {
            using (var connection = new SQLiteConnection(String.Format("Data Source={0};Read Only=True", file.FullName)))
            {
                connection.Open();

                using (var command = new SQLiteCommand("SELECT DbVersion FROM DBDetails", connection))
                {
                    object oVersion = command.ExecuteScalar();

                    // ExecuteScalar returns the first column of the first row, or null when the
                    // table is empty.
                    return oVersion != null ? Convert.ToInt32(oVersion) : -1;
                }
            }
        }

        private static bool IsDbClean(FileSystemInfo file)
        {
            using (var connection = new SQLiteConnection(String.Format("Data Source={0};Read Only=True", file.FullName)))
            {
                connection.Open();
                using (var command = new SQLiteCommand("SELECT ResourceId FROM ServerConfiguration", connection))
                {
                    object oResourceId = command.ExecuteScalar();
                    // Clean means the first ResourceId is exactly 0. An empty table counts as not
                    // clean.
                    return oResourceId != null && Convert.ToInt32(oResourceId) == 0;

                }
            }
        }
    }
}
