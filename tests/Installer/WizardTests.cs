/*
 * Drives the setup bundle through its wizard steps and command-line modes, then checks the exit
 * code, the bundle log and the state file it writes. Each test works in its own temporary folder,
 * and runs of the bundle in one test share that folder. A later run therefore sees what an earlier
 * run installed. The UI helper's Click, Walk, Type and Feature calls must follow the step order
 * the bundle shows, and WaitFor is used where a step only appears after the install has run.
 */
using System;
using System.IO;
using Install.Bootstrapper.SetupWizard;
using Xunit;
using static Install.Bootstrapper.SetupWizard.SetupWizardStepViewKind;

namespace Program.Tests.Installer
{
	/// <summary>The LPR installer wizard run by the Burn engine stand-in (see Bundle).</summary>
	[Collection("Installer")]
	public class WizardTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder and its
		/// state file cannot leak into another test.
		/// </summary>
		readonly string _folder = Path.Combine(Path.GetTempPath(), "lpr-bundle-" + Guid.NewGuid().ToString("N"));

		public WizardTests()
		{
			Directory.CreateDirectory(_folder);
		}

		/// <summary>
		/// Every run of one test points at the same folder, which is how the second run in a test
		/// sees the first run's install.
		/// </summary>
		Bundle Run(params string[] args) => new Bundle(_folder, args);

		[Fact]
		public void InteractiveInstallThenNextRunDetectsTheBundle()
		{
			string target = Path.Combine(_folder, "target");
			using (var bundle = Run())
			{
				var ui = bundle.Ui;
				Assert.Equal(Welcome, ui.Step());
				ui.Click("next");
				Assert.Equal(LicenseAgreement, ui.Step());
				// Next on the license step stays disabled until the accept box is ticked, so the
				// test checks that before it walks on.
				Assert.False(ui.Enabled("next"));
				ui.Walk("accept", "next");
				Assert.Equal(Destination, ui.Step());
				ui.Type("folder", target);
				ui.Click("next");
				Assert.Equal(Features, ui.Step());
				// Clearing feature 1 is why the state file below lists the import feature as
				// Absent while the service stays Local.
				ui.Feature(1, false);
				ui.Click("next");
				Assert.Equal(Completed, ui.WaitFor(Completed));
				ui.Click("next");
				Assert.Equal(0, bundle.ExitCode);
				Assert.Contains($"Setting String variable 'INSTALLFOLDER' to value '{target}'", bundle.LogText);
				Assert.Contains("OverallPercentage=50", bundle.LogText);
				Assert.Equal(new[] { "LPRService=Local", "LPRImport=Absent" }, File.ReadAllLines(bundle.State));
			}
			// The state file left by the first run makes this run detect the bundle and open on
			// Maintenance. Cancelling there ends with 1602, the Windows Installer code for a
			// cancel by the user.
			using (var bundle = Run())
			{
				Assert.Equal(Maintenance, bundle.Ui.Step());
				bundle.Ui.Click("cancel");
				Assert.Equal(1602, bundle.ExitCode);
			}
		}

		[Fact]
		public void QuietInstallsWithoutWindowAndPassiveGoesOnByItself()
		{
			using (var bundle = Run("/quiet"))
			{
				Assert.Equal(0, bundle.ExitCode);
				Assert.Contains("Bootstrapper_ApplyComplete: Status=0", bundle.LogText);
				Assert.Contains("Bootstrapper_ExecutePackageComplete: PackageId=", bundle.LogText);
				// ExecuteComplete must be logged exactly once for a single quiet install, which
				// catches a plan that is applied twice.
				Assert.Single(bundle.LogText.Split('\n'), l => l.Contains("Bootstrapper_ExecuteComplete:"));
				Assert.Equal(new[] { "LPRService=Local", "LPRImport=Local" }, File.ReadAllLines(bundle.State));
			}
			// Removing the state file makes the next run a fresh install again instead of
			// maintenance.
			File.Delete(Path.Combine(_folder, "bundle.state"));
			using (var bundle = Run("/passive"))
			{
				Assert.Equal(Progress, bundle.Ui.Step());
				Assert.Equal(0, bundle.ExitCode);
				Assert.True(File.Exists(bundle.State));
			}
		}

		[Fact]
		public void InstalledBundleOffersModifyAndUninstalls()
		{
			using (var bundle = Run("/quiet"))
				Assert.Equal(0, bundle.ExitCode);
			using (var bundle = Run())
			{
				var ui = bundle.Ui;
				Assert.Equal(Maintenance, ui.Step());
				// From Maintenance, Next leads to the features with feature 1 already ticked,
				// because the quiet install put it in place.
				ui.Click("next");
				Assert.True(ui.Feature(1));
				ui.Feature(1, false);
				ui.Click("next");
				Assert.Equal(ModifyCompleted, ui.WaitFor(ModifyCompleted));
				ui.Click("next");
				Assert.Equal(0, bundle.ExitCode);
				Assert.Equal(new[] { "LPRService=Local", "LPRImport=Absent" }, File.ReadAllLines(bundle.State));
			}
			using (var bundle = Run("/uninstall"))
			{
				var ui = bundle.Ui;
				Assert.Equal(Maintenance, ui.Step());
				ui.Click("next");
				// Uninstall is written out in full because the using static import would otherwise
				// make the name ambiguous.
				Assert.Equal(SetupWizardStepViewKind.Uninstall, ui.Step());
				ui.Click("next");
				Assert.Equal(UninstallCompleted, ui.WaitFor(UninstallCompleted));
				ui.Click("next");
				Assert.Equal(0, bundle.ExitCode);
				// A finished uninstall deletes the state file, so a later run would see no bundle.
				Assert.False(File.Exists(bundle.State));
			}
		}

		[Theory]
		[InlineData("Ralsavel", "Standalone", "6.0.0.0", "A newer version of Ralsavel License Plate Recognition is installed")]
		[InlineData("Ralsavel", "Central", "5.3.0.0", "Another edition of Ralsavel License Plate Recognition is installed")]
		[InlineData("Privaza", "Standalone", "5.3.0.0", "Another product, Privaza, is installed")]
		public void AnotherInstalledVersionStopsTheInstall(string edition, string packageType, string version, string message)
		{
			// The extra constructor arguments describe a product that is already installed. Each
			// case ends on the Unattended step with its error text, then exits with 1638, the
			// Windows Installer code for another version being installed.
			using (var bundle = new Bundle(_folder, null, edition, packageType, version))
			{
				Assert.Equal(Unattended, bundle.Ui.WaitFor(Unattended));
				Assert.StartsWith(message, bundle.Ui.Text("error"));
				bundle.Ui.Click("next");
				Assert.Equal(1638, bundle.ExitCode);
			}
		}

		[Fact]
		public void FailingPrerequisitesUnplanTheFeatureOrBlockTheInstall()
		{
			using (var bundle = new Bundle(_folder, "6.1/7", null, null, null))   // Server 2008 R2: the client's OS check fails
			{
				var ui = bundle.Ui;
				// The first OS value still lets the wizard reach Features, but feature 1 is
				// unplanned and the messages box gives the reason.
				ui.Walk("next", "accept", "next", "next");
				Assert.Equal(Features, ui.Step());
				Assert.True(ui.Feature(0));
				Assert.False(ui.Feature(1));
				Assert.Contains("Detected Microsoft Windows version is not compatible with the Ralsavel License Plate Recognition", ui.Text("messages"));
				ui.Click("cancel");
				Assert.Equal(1602, bundle.ExitCode);
			}
			using (var bundle = new Bundle(_folder, "5.1", null, null, null))     // Windows XP: the package's OS check fails
			{
				Assert.Equal(Unattended, bundle.Ui.WaitFor(Unattended));
				Assert.StartsWith("Detected Microsoft Windows version is not compatible", bundle.Ui.Text("error"));
				bundle.Ui.Click("next");
				// When the package's own check fails, nothing can install, and the run exits with
				// 1603, the Windows Installer code for a fatal error.
				Assert.Equal(1603, bundle.ExitCode);
			}
		}

		[Fact]
		public void ExistingDataIsShownAndItsFlowInstalls()
		{
			string data = Path.Combine(_folder, "data");
			Directory.CreateDirectory(data);
			// The two config databases and the license file in the data folder make the wizard add
			// the ExistingLicense and ExistingConfiguration steps.
			PrerequisiteTests.Db(data, "VMSLocalConfig.db", 1, 5);
			PrerequisiteTests.Db(data, "VMSConfig.db", 60, 0);
			File.WriteAllText(Path.Combine(data, "license.dat"), "");
			using (var bundle = Run("PROGRAMDATAFOLDER=" + data))
			{
				var ui = bundle.Ui;
				ui.Walk("next", "accept", "next");
				Assert.Equal(ExistingLicense, ui.Step());
				// With a license file present, ignore is ticked and locked, which the log later
				// shows as IGNORELICENSE 1.
				Assert.True(ui.Checked("ignore"));
				Assert.False(ui.Enabled("ignore"));
				ui.Click("next");
				Assert.Equal(ExistingConfiguration, ui.Step());
				Assert.False(ui.Checked("ignore"));
				ui.Walk("next", "next", "next");
				Assert.Equal(Successful, ui.WaitFor(Successful));
				ui.Click("next");
				Assert.Equal(0, bundle.ExitCode);
				Assert.Contains("'IGNORECONFIGURATION' to value '0'", bundle.LogText);
				Assert.Contains("'IGNORELICENSE' to value '1'", bundle.LogText);
			}
		}

		[Fact]
		public void OnlyOverridableVariablesAreTakenFromTheCommandLine()
		{
			string target = Path.Combine(_folder, "target");
			// INSTALLFOLDER may be overridden from the command line, but PRODUCTNAME may not. The
			// log records that refusal and never sets PRODUCTNAME.
			using (var bundle = Run("/quiet", "INSTALLFOLDER=" + target, "PRODUCTNAME=Other"))
			{
				Assert.Equal(0, bundle.ExitCode);
				Assert.Contains($"Setting String variable 'INSTALLFOLDER' to value '{target}'", bundle.LogText);
				Assert.Contains("Unable to set non overridable variable PRODUCTNAME", bundle.LogText);
				Assert.DoesNotContain("'PRODUCTNAME'", bundle.LogText);
			}
		}
	}
}
