// Stand-in for the Garvanex UI framework (not served): setup types, registry, port, security and service helpers
// the installer (001, 002, 007) calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using Microsoft.Win32;

namespace Garvanex.Infrastructure.Setup
{
	public interface ITest
	{
		string Title { get; }
		string Message { get; }
		bool Passed { get; }
		void Run();
	}

	public interface ITestList
	{
		IList<ITest> Tests { get; }
	}

	public enum Platform { Intel, x86, x64, Any }

	/// <summary>Windows Installer exit codes the installer reports; 0 is success.</summary>
	public enum MsiExitCode
	{
		ERROR_SUCCESS = 0,
		ERROR_INSTALL_USEREXIT = 1602,
		ERROR_INSTALL_FAILURE = 1603,
		ERROR_PRODUCT_UNINSTALLED = 1614,
		ERROR_PRODUCT_VERSION = 1638,
		ERROR_INSTALL_PLATFORM_UNSUPPORTED = 1633,
	}

	public class PackageInfo
	{
		public string Id { get; set; }
		public string Edition { get; set; }
		public string PackageType { get; set; }
		public Version MsiVersion { get; set; }
		public Version BundleVersion { get; set; }
		public Platform Platform { get; set; }
		public bool HasLicense { get; set; }
	}
}

namespace Garvanex.Infrastructure.Annotations
{
	[AttributeUsage(AttributeTargets.All)]
	public sealed class UsedImplicitlyAttribute : Attribute { }
}

namespace Garvanex.Infrastructure.Utililities
{
	public static class Misc
	{
		public static T GetRegistryValue<T>(RegistryHive hive, string subKey, string valueName, RegistryView view, T defaultValue)
		{
			using (var root = RegistryKey.OpenBaseKey(hive, view))
			using (var key = root.OpenSubKey(subKey))
			{
				return key?.GetValue(valueName) is T value ? value : defaultValue;
			}
		}
	}

	public static class ReflectionHelpers
	{
		public static string GetDirectoryName(Assembly assembly) => Path.GetDirectoryName(assembly.Location);
	}

	public static class PortTester
	{
		/// <summary>True when a TCP listener holds the port; the owner's process id is not known here and stays as given.</summary>
		public static bool IsPortTaken(ushort port, ref uint pid)
		{
			return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x => x.Port == port);
		}
	}
}

namespace Garvanex.Infrastructure.Validation
{
	public static class ValidationHelpers
	{
		public static bool IsValidPort(int port) => port > 0 && port <= ushort.MaxValue;
	}
}

namespace Garvanex.Infrastructure.Security
{
	public static class CredUiHelper
	{
		public static SecureString StringToSecureString(string text)
		{
			var secure = new SecureString();
			foreach (char c in text ?? "") secure.AppendChar(c);
			secure.MakeReadOnly();
			return secure;
		}
	}
}

namespace Garvanex.Infrastructure.Services
{
	/// <summary>Lets an installer report its overall progress to another process.</summary>
	[ServiceContract]
	public interface IProgressNotificationService
	{
		[OperationContract]
		void NotifyProgress(int progress, string message = null);
	}
}
