/*
 * Runs the installer's compatibility test lists under chosen Windows versions, and checks its
 * detection of existing configuration and licence data in temporary folders. The Windows version
 * reaches the code through WINDOWS_VERSION and WINDOWS_PRODUCT, which WithWindows sets around each
 * test and clears afterwards. The class sits in the Installer collection, whose tests xUnit runs
 * one at a time, so these process-wide variables do not collide. Db writes the small SQLite files
 * the detection reads.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Garvanex.Infrastructure.Setup;
using Install.Tests;
using Xunit;

namespace Program.Tests.Installer
{
	/// <summary>007's prerequisite checks and existing-data detection; the Windows version comes from WINDOWS_VERSION.</summary>
	[Collection("Installer")]
	public class PrerequisiteTests
	{
		static ITest[] Run(ITestList list)
		{
			// Runs every test in the list first, then returns them so their Passed and Message can
			// be checked.
			foreach (var test in list.Tests) test.Run();
			return list.Tests.ToArray();
		}

		static void WithWindows(string version, string product, Action action)
		{
			Environment.SetEnvironmentVariable("WINDOWS_VERSION", version);
			Environment.SetEnvironmentVariable("WINDOWS_PRODUCT", product);
			try { action(); }
			finally
			{
				Environment.SetEnvironmentVariable("WINDOWS_VERSION", null);
				Environment.SetEnvironmentVariable("WINDOWS_PRODUCT", null);
			}
		}

		[Fact]
		public void CompatibilityListsPassOnSupportedWindows() => WithWindows("10.0", null, () =>
		{
			// On version 10.0 every test of the three lists passes with OK, while every test of
			// the negative list fails with the warning prefix.
			Assert.All(Run(new ClientCompatibilityTests()).Concat(Run(new CmsPackageCompatibilityTests())).Concat(Run(new LPRPackageCompatibilityTests())),
				t => { Assert.True(t.Passed, t.Title); Assert.Equal("OK", t.Message); });
			Assert.All(Run(new DummyNegativeTests()), t => { Assert.False(t.Passed); Assert.StartsWith("Warning: [ProductNameMonitor]", t.Message); });
		});

		[Theory]
		[InlineData("5.1", null, false)]    // Windows XP: neither list
		[InlineData("6.1", "7", true)]      // Windows Server 2008 R2: the installer's list only
		public void CompatibilityListsFailOnUnsupportedWindows(string version, string product, bool installerPasses) => WithWindows(version, product, () =>
		{
			var os = Run(new ClientCompatibilityTests()).Single(x => x.Title == "OSComptibilityTest");
			Assert.False(os.Passed);
			Assert.StartsWith("Detected Microsoft Windows version is not compatible", os.Message);
			Assert.Equal(installerPasses, Run(new CmsPackageCompatibilityTests()).Single().Passed);
		});

		[Fact]
		public void FailingVersionQueryPassesTheClientListAndThrowsFromThePackageList() => WithWindows("unknown", null, () =>
		{
			// An unreadable version lets the client check pass with its own message, while the
			// package list's test throws.
			var os = Run(new ClientCompatibilityTests()).Single(x => x.Title == "OSComptibilityTest");
			Assert.True(os.Passed);
			Assert.Equal("Could not determine OS Version", os.Message);
			Assert.Throws<Exception>(() => new CmsPackageCompatibilityTests().Tests.Single().Run());
		});

		static string Folder()
		{
			// A new GUID-named folder per call keeps one test's files out of another's detection.
			string folder = Path.Combine(Path.GetTempPath(), "lpr-existing-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>Makes a database with DBDetails.DbVersion and ServerConfiguration.ResourceId (0 = clean).</summary>
		public static void Db(string folder, string name, int version, int resourceId)
		{
			using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(folder, name)))
			{
				connection.Open();
				using (var command = new SQLiteCommand(
					$"CREATE TABLE DBDetails (DbVersion INTEGER); INSERT INTO DBDetails VALUES ({version});" +
					$"CREATE TABLE ServerConfiguration (ResourceId INTEGER); INSERT INTO ServerConfiguration VALUES ({resourceId});", connection))
					command.ExecuteNonQuery();
			}
		}

		static CmsExistingData Detect(string folder, string packageType)
		{
			var data = new CmsExistingData();
			data.Detect(folder, new PackageInfo { PackageType = packageType });
			return data;
		}

		[Theory]
		[InlineData("Central", 60, 3, true)]
		[InlineData("Standalone", 60, 3, true)]
		[InlineData("Central", 90, 3, false)]     // server database too new
		[InlineData("Standalone", 60, 9, false)]  // events database too new
		[InlineData("Recording", 60, 3, true)]
		[InlineData("Recording", 40, 3, false)]
		public void ExistingConfigurationIsDetectedAndCheckedByVersion(string packageType, int configVersion, int eventsVersion, bool valid)
		{
			string folder = Folder();
			// The local configuration has a non-zero ResourceId, so validity depends on the
			// package type and the two database versions: for example, Recording accepts a
			// configuration version of 60 but not 40.
			Db(folder, "VMSLocalConfig1.db", 1, 5);
			Db(folder, "VMSConfig1.db", configVersion, 0);
			Db(folder, "VMSEvents1.db", eventsVersion, 0);
			var configuration = Detect(folder, packageType).Configuration;
			Assert.True(configuration.IsDetected);
			Assert.Equal(valid, configuration.IsValid);
			Assert.Equal("Product configuration found", configuration.Caption);
			Assert.Equal($"Existing server's database detected. Is {(valid ? "" : "not ")}valid for upgrade.", configuration.Info);
		}

		[Fact]
		public void CleanRecordingConfigurationIsValidAndEmptyFolderHoldsNothing()
		{
			string folder = Folder();
			Db(folder, "VMSLocalConfig1.db", 1, 0);
			// With only a clean local configuration, Recording counts as valid while Central
			// detects nothing.
			Assert.True(Detect(folder, "Recording").Configuration.IsValid);
			Assert.False(Detect(folder, "Central").Configuration.IsDetected);
			foreach (var type in new[] { "Central", "Standalone", "Recording" })
			{
				var data = Detect(Folder(), type);
				Assert.False(data.Configuration.IsDetected);
				Assert.Equal("Nothing detected", data.Configuration.Info);
				Assert.False(data.License.IsDetected);
			}
		}

		[Fact]
		public void LicenseFileIsDetectedButNeverValid()
		{
			string folder = Folder();
			File.WriteAllText(Path.Combine(folder, "license.dat"), "channels=16");
			var license = Detect(folder, "Central").License;
			Assert.True(license.IsDetected);
			Assert.False(license.IsValid);
			Assert.Equal("Product license detected", license.Caption);
		}

		[Theory]
		[InlineData("ObdaLor View Pro", "Ralsavel", true)]
		[InlineData("Ralsavel", "ObdaLor View Pro", false)]
		[InlineData("Other", "Ralsavel", false)]
		public void CrossOemUpgrade(string installed, string package, bool allowed)
		{
			// The check depends on direction: the first pairing is allowed, its reverse is not,
			// and an unrelated installed name is refused.
			Assert.Equal(allowed, InstallationDefines.CrossOEMUpgradeAllowed(installed, package));
		}
	}
}
