/*
 * Configures the LPR bundle on top of the shared Dvr bootstrapper. After the base initialization
 * it sets the package id and registers display-name templates for the package and its two
 * features. It also registers the test types run against the package and each feature, and
 * supplies the FR wizard view model.
 */
using Install.LPRPackage;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(LPRBootstrapperApplication))]

namespace Install.LPRPackage
{
    using Install.Bootstrapper;
    using Install.Tests;

    /// <summary>
    /// The LPR bundle's bootstrapper application: its MSI package, display names, prerequisite checks and wizard.
    /// </summary>
    public class LPRBootstrapperApplication : DvrBootstrapperApplication
    {
        protected override void Initialize()
        {
            base.Initialize();
            PackageId = "LPR";
            KnownNames.Add("LPR", "[FullProductName]");
            KnownNames.Add("LPRService", "[ProductName] Service");
            KnownNames.Add("LPRImport", "[ProductName] Tag Import");
            // The package as a whole gets the CMS compatibility tests, while each of the two
            // features gets its own test type.
            KnownPackageTests.Add("LPR", typeof(CmsPackageCompatibilityTests));
            KnownFeatureTests.Add("LPRService", typeof(LPRPackageCompatibilityTests));
            KnownFeatureTests.Add("LPRImport", typeof(ClientCompatibilityTests));
        }

        protected override SetupWizardViewModel GetViewModel()
        {
            return new FRSetupWizardViewModel();
        }
    }
}
