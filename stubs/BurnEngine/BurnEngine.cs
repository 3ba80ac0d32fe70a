// Stand-in for the WiX Burn engine (a Windows program) that hosts the bundle's managed bootstrapper application (BA).
// Like Burn's managed host it runs the BA in an AppDomain configured by the bundle's BootstrapperCore.config and creates
// it through BootstrapperApplicationFactory. It takes /quiet, /passive, /uninstall, /modify, /log <file> and VAR=value,
// raises Detect, Plan and Apply for the packages and features of BootstrapperApplicationData.xml with the variables of
// Bundle.xml, installs nothing real, and keeps the resulting states in a file (setting BURN_STATE_FILE, by default
// under the user's local application data) so the next run detects the bundle as installed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnEngine
{
	public class Burn : IBootstrapperEngine
	{
		public const string DomainName = "BootstrapperApplication";
		private const int E_NOTFOUND = unchecked((int)0x80070490);
		private const int E_MOREDATA = unchecked((int)0x800700EA);
		private const int E_USEREXIT = unchecked((int)0x80070642);
		private static readonly XNamespace Ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

		private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();
		private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		private readonly List<KeyValuePair<string, string[]>> _packages;
		private readonly Dictionary<string, FeatureState> _features = new Dictionary<string, FeatureState>();
		private readonly string _stateFile;
		private readonly string _logFile;
		private IBootstrapperApplication _ba;
		private LaunchAction _planned;
		private int _exitCode;

		public static int Main(string[] args)
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			if (AppDomain.CurrentDomain.FriendlyName != DomainName)
			{
				var setup = new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config") };
				return AppDomain.CreateDomain(DomainName, null, setup).ExecuteAssembly(typeof(Burn).Assembly.Location, args);
			}
			return new Burn(folder, args).Run();
		}

		private Burn(string folder, string[] args)
		{
			XElement bundle = XDocument.Load(Path.Combine(folder, "Bundle.xml")).Root;
			XElement data = XDocument.Load(Path.Combine(folder, "BootstrapperApplicationData.xml")).Root;
			_packages = data.Elements(Ns + "WixPackageProperties").Select(p => new KeyValuePair<string, string[]>((string)p.Attribute("Package"),
				data.Elements(Ns + "WixPackageFeatureInfo").Where(f => (string)f.Attribute("Package") == (string)p.Attribute("Package"))
					.Select(f => (string)f.Attribute("Feature")).ToArray())).ToList();
			_stateFile = Environment.GetEnvironmentVariable("BURN_STATE_FILE");
			if (string.IsNullOrEmpty(_stateFile))
				_stateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BurnEngine", (string)bundle.Attribute("Name") + ".state");

			string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			programFiles = string.IsNullOrEmpty(programFiles) ? "/opt/" : programFiles + "/";
			_variables["ProgramFilesFolder"] = _variables["ProgramFiles64Folder"] = programFiles;
			_variables["CommonAppDataFolder"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/";
			_variables["TempFolder"] = Path.GetTempPath();
			_variables["WixBundleName"] = (string)bundle.Attribute("Name");
			_variables["WixBundleManufacturer"] = (string)bundle.Attribute("Manufacturer");
			_variables["WixBundleVersion"] = Version.Parse((string)bundle.Attribute("Version"));
			foreach (XElement v in bundle.Elements("Variable"))
				_variables[(string)v.Attribute("Name")] = (string)v.Attribute("Type") == "numeric" ? (object)long.Parse((string)v.Attribute("Value")) : (string)v.Attribute("Value");

			var command = (object)new Command();
			var passed = new List<string>();
			Action<string, object> set = (name, value) => typeof(Command).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(command, value);
			set("action", LaunchAction.Install);
			set("display", Display.Full);
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i].ToLowerInvariant().TrimStart('/', '-'))
				{
					case "quiet": case "q": case "silent": set("display", Display.None); break;
					case "passive": set("display", Display.Passive); break;
					case "uninstall": set("action", LaunchAction.Uninstall); break;
					case "modify": set("action", LaunchAction.Modify); break;
					case "log": case "l": _logFile = ++i < args.Length ? args[i] : null; break;
					default: passed.Add(args[i].Contains(' ') ? "\"" + args[i] + "\"" : args[i]); break;
				}
			}
			set("wzCommandLine", string.Join(" ", passed));
			set("nCmdShow", 1);
			Command = (Command)command;
			_logFile = _logFile ?? Path.Combine(Path.GetTempPath(), $"{((string)_variables["WixBundleName"]).Replace(' ', '_')}_{DateTime.Now:yyyyMMddHHmmss}.log");
			_variables["WixBundleLog"] = _logFile;
			_variables["WixBundleAction"] = (long)Command.Action;
			_variables["WixBundleInstalled"] = File.Exists(_stateFile) ? 1L : 0L;
			if (File.Exists(_stateFile))
				foreach (var line in File.ReadAllLines(_stateFile).Select(x => x.Split('=')))
					_features[line[0]] = (FeatureState)Enum.Parse(typeof(FeatureState), line[1]);
		}

		public Command Command { get; }

		/// <summary>Creates the BA, starts it and runs the engine's messages until the BA quits; returns its exit code.</summary>
		private int Run()
		{
			Log(LogLevel.Standard, $"Burn engine stand-in: action {Command.Action}, display {Command.Display}, state file {_stateFile}");
			Command command = Command;
			_ba = new BootstrapperApplicationFactory().Create(this, ref command);
			_ba.OnStartup();
			foreach (Action action in _queue.GetConsumingEnumerable()) action();
			_ba.OnShutdown();
			Log(LogLevel.Standard, $"Exit code: {_exitCode}");
			return _exitCode;
		}

		private bool IsInstalled => File.Exists(_stateFile);

		public void Detect(IntPtr hwndParent) => _queue.Add(() =>
		{
			_ba.OnDetectBegin(IsInstalled, _packages.Count);
			foreach (var package in _packages)
			{
				_ba.OnDetectPackageBegin(package.Key);
				foreach (string feature in package.Value)
					_ba.OnDetectMsiFeature(package.Key, feature, _features.TryGetValue(feature, out var state) ? state : FeatureState.Absent);
				_ba.OnDetectPackageComplete(package.Key, 0, IsInstalled ? PackageState.Present : PackageState.Absent);
			}
			_ba.OnDetectComplete(0);
		});

		public void Plan(LaunchAction action) => _queue.Add(() =>
		{
			_planned = action;
			_ba.OnPlanBegin(_packages.Count);
			foreach (var package in _packages)
			{
				RequestState requested = action == LaunchAction.Uninstall ? RequestState.Absent : RequestState.Present;
				_ba.OnPlanPackageBegin(package.Key, ref requested);
				foreach (string feature in package.Value)
				{
					FeatureState state = action == LaunchAction.Uninstall ? FeatureState.Absent
						: _features.TryGetValue(feature, out var detected) ? detected : FeatureState.Local;
					_ba.OnPlanMsiFeature(package.Key, feature, ref state);
					_features[feature] = state;
				}
				ActionState execute = action == LaunchAction.Uninstall ? ActionState.Uninstall : IsInstalled ? ActionState.Modify : ActionState.Install;
				_ba.OnPlanPackageComplete(package.Key, 0, IsInstalled ? PackageState.Present : PackageState.Absent, requested, execute, ActionState.None);
			}
			_ba.OnPlanComplete(0);
		});

		public void Apply(IntPtr hwndParent) => _queue.Add(() =>
		{
			int hr = 0;
			_ba.OnApplyBegin();
			_ba.OnRegisterBegin();
			_ba.OnRegisterComplete(0);
			_ba.OnExecuteBegin(_packages.Count);
			for (int i = 0; i < _packages.Count && hr == 0; i++)
			{
				string id = _packages[i].Key;
				_ba.OnExecutePackageBegin(id, true);
				for (int progress = 0; progress <= 100 && hr == 0; progress += 25)
				{
					Thread.Sleep(200);
					int overall = (i * 100 + progress) / _packages.Count;
					if (_ba.OnExecuteProgress(id, progress, overall) == Result.Cancel || _ba.OnProgress(progress, overall) == Result.Cancel) hr = E_USEREXIT;
				}
				_ba.OnExecutePackageComplete(id, hr, ApplyRestart.None, 0);
			}
			_ba.OnExecuteComplete(hr);
			if (hr == 0 && _planned == LaunchAction.Uninstall)
			{
				_ba.OnUnregisterBegin();
				File.Delete(_stateFile);
				_ba.OnUnregisterComplete(0);
			}
			else if (hr == 0)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(_stateFile));
				File.WriteAllLines(_stateFile, _features.Select(x => x.Key + "=" + x.Value));
			}
			_variables["WixBundleInstalled"] = IsInstalled ? 1L : 0L;
			_ba.OnApplyComplete(hr, ApplyRestart.None);
		});

		public void Quit(int dwExitCode)
		{
			_exitCode = dwExitCode;
			_queue.CompleteAdding();
		}

		public void Log(LogLevel level, string wzMessage)
		{
			lock (_queue) File.AppendAllText(_logFile, $"[{DateTime.Now:HH:mm:ss.fff}] {level}: {wzMessage}{Environment.NewLine}");
		}

		public void GetPackageCount(out int pcPackages) => pcPackages = _packages.Count;

		public int GetVariableNumeric(string wzVariable, out long pllValue)
		{
			pllValue = 0;
			if (!_variables.TryGetValue(wzVariable, out var value)) return E_NOTFOUND;
			if (value is long number) pllValue = number;
			else if (!long.TryParse(value.ToString(), out pllValue)) return E_NOTFOUND;
			return 0;
		}

		public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
		{
			if (!_variables.TryGetValue(wzVariable, out var value)) return E_NOTFOUND;
			return CopyString(value.ToString(), wzValue, ref pcchValue);
		}

		private static int CopyString(string text, IntPtr buffer, ref int cch)
		{
			if (buffer == IntPtr.Zero || cch <= text.Length)
			{
				cch = text.Length + 1;
				return E_MOREDATA;
			}
			Marshal.Copy((text + "\0").ToCharArray(), 0, buffer, text.Length + 1);
			cch = text.Length;
			return 0;
		}

		public int GetVariableVersion(string wzVariable, out long pqwValue)
		{
			pqwValue = 0;
			if (!_variables.TryGetValue(wzVariable, out var value)) return E_NOTFOUND;
			if (!(value is Version version) && !Version.TryParse(value.ToString(), out version)) return E_NOTFOUND;
			pqwValue = Engine.VersionToLong(version);
			return 0;
		}

		/// <summary>Replaces each [Variable] by its value (formatted in turn); unknown variables give nothing.</summary>
		private string Format(string text)
		{
			return Regex.Replace(text ?? "", @"\[([^\[\]]+)\]", m => _variables.TryGetValue(m.Groups[1].Value, out var v) ? Format(v.ToString()) : "");
		}

		public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
		{
			return PutString(Format(wzIn), wzOut, ref pcchOut);
		}

		public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
		{
			return PutString(Regex.Replace(wzIn ?? "", @"[\[\]{}]", m => "[\\" + m.Value + "]"), wzOut, ref pcchOut);
		}

		static int PutString(string text, StringBuilder wzOut, ref int pcchOut)
		{
			if (pcchOut <= text.Length)
			{
				pcchOut = text.Length + 1;
				return E_MOREDATA;
			}
			wzOut.Clear().Append(text);
			pcchOut = text.Length;
			return 0;
		}

		/// <summary>A condition here is a variable name: true when it is set to something other than 0 or empty.</summary>
		public void EvaluateCondition(string wzCondition, out bool pf)
		{
			pf = _variables.TryGetValue(wzCondition?.Trim() ?? "", out var value) && value.ToString() != "" && value.ToString() != "0";
		}

		private void SetVariable(string name, object value)
		{
			Log(LogLevel.Standard, $"Setting {value?.GetType().Name ?? "null"} variable '{name}' to value '{value}'");
			if (value == null) _variables.Remove(name);
			else _variables[name] = value;
		}

		public void SetVariableNumeric(string wzVariable, long llValue) => SetVariable(wzVariable, llValue);
		public void SetVariableString(string wzVariable, IntPtr wzValue) => SetVariable(wzVariable, wzValue == IntPtr.Zero ? null : Marshal.PtrToStringUni(wzValue));
		public void SetVariableVersion(string wzVariable, long qwValue) => SetVariable(wzVariable, Engine.LongToVersion(qwValue));

		/// <summary>
		/// Reports success without starting anything, unlike Burn, which starts an elevated
		/// companion process for per-machine work.
		/// </summary>
		public int Elevate(IntPtr hwndParent) => 0;
		public void CloseSplashScreen() { }
		public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => pnResult = 0;
		public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => pnResult = 0;
		/// <summary>
		/// These three ignore their arguments, unlike Burn, which keeps the given update, local
		/// path or download source for when it acquires payloads.
		/// </summary>
		public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { }
		public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { }
		public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { }
		/// <summary>
		/// Does nothing and reports nothing to the BA, unlike Burn, which runs the approved
		/// executable and then tells the BA it has finished.
		/// </summary>
		public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { }
	}
}
