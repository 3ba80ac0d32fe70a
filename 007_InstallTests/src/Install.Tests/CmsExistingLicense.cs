/*
 * Inspects a license folder for license.dat and summarizes it for setup. Detect loads the file
 * with License; only a zero load result fills the expiry, support, type and channel fields and
 * sets IsValid, while a throwing load sets IsValid false and returns before Info is rebuilt. Info
 * and Caption are then rewritten from whatever field values remain.
 */
using System;
using System.Linq;
using Garvanex.Infrastructure.Setup;
using IO = System.IO;
using InstallHelpers;

namespace Install.Tests
{
    /// <summary>
    /// This class represents state of CMS or Standalone module
    /// </summary>
    public class CmsExistingLicense : ExistingLicense
    {
        private const string LicenseFileName = "license.dat";
        private PackageInfo InstallInfo;

        public string Channels = "0";
        public string ExpiryDate = "never";
        private string LicensePath = "";
        public string SupportExpiryDate = "never";
        public string Type = "Unknown";

        /// <summary>
        /// Field initializers run first, so this Info shows the placeholders: type Unknown, zero
        /// channels, both dates never.
        /// </summary>
        public CmsExistingLicense()
        {
            Info = String.Join(Environment.NewLine, new[]
            {
        String.Format("{0} server license file found:", Type),
        String.Format("Channels: {0}", Channels),
        String.Format("Expiry date: {0}", ExpiryDate),
        String.Format("End of support date: {0}", SupportExpiryDate)
      });

            Caption = "Product license detected";
        }

        public override void Detect(string licenseFolder, PackageInfo info)
        {
            InstallInfo = info;
            LicensePath = licenseFolder;
            // IsDetected reflects only file presence; the load below is attempted even when the
            // file is missing.
            if (IO.File.Exists(IO.Path.Combine(LicensePath, LicenseFileName)))
            {
                IsDetected = true;
            }

            int result;
            License license;
            try
            {
                license = new License();
                result = license.Load(IO.Path.Combine(LicensePath, LicenseFileName));
            }
            catch (Exception)
            {
                IsValid = false;
                return;
            }

            // A nonzero result leaves IsValid and all fields as they were.
            if (result == 0)
            {
                bool expirationDateValid = false;
                // Ticks below 1 marks an unset date: with neither date set the license counts as
                // valid, and with only an end-of-support date that date decides; when an expiry
                // date exists, the support date is not read.
                if (license.ExpirationDate.Ticks < 1)
                {
                    // No expiration date
                    // Check end of support date
                    if (license.EndOfSupportDate.Ticks < 1) // No end of support date
                    {
                        expirationDateValid = true;
                    }
                    else
                    {
                        expirationDateValid = license.IsEndOfSupportDateValid;
                        SupportExpiryDate = license.EndOfSupportDate.ToString();
                    }
                }
                else
                {
                    expirationDateValid = license.IsExpirationDateValid;
                    ExpiryDate = license.ExpirationDate.ToString();
                }

                // A global license matches only a Central package; e.g. global with PackageType
                // Standalone gives true == false, so typeValid is false.
                bool typeValid = (license.IsGlobal == (InstallInfo.PackageType == "Central"));

                Type = license.IsGlobal ? "Central" : "Standalone";
                Channels = license.ChannelCount.ToString();
                IsValid = expirationDateValid && typeValid;
            }

            Info = String.Join(Environment.NewLine, new[]
            {
        String.Format("Info on {0} server license file found:", Type),
        String.Format("Channels: {0}", Channels),
        String.Format("Expiry date: {0}", ExpiryDate),
        String.Format("End of support date: {0}", SupportExpiryDate)
      });

            Caption = "Product license detected";
        }
    }
}
