/*
 * Runs the setup bundle's engine inside a separate AppDomain on a background task and drives its
 * wizard window from the test thread through a Driver proxy created in that domain. The
 * constructor sets the process-wide environment variables first, then creates the domain and
 * optionally writes an installed-product registry entry through the Driver. Only after that does
 * it start the engine, so the engine sees all of them from its start. Dispose waits for the engine
 * and clears the variables it set, keeping DISPLAY, because the Xvfb display is started once per
 * process and shared by every Bundle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Install.Bootstrapper.SetupWizard;
using Microsoft.Win32;

namespace Program.Tests.Installer
{
	/// <summary>
	/// One run of the LPR bundle under the Burn engine stand-in, in its own AppDomain (as the engine runs the BA), with its
	/// own state file, registry, log and Windows version, on a virtual display (Xvfb) that the tests start once.
	/// </summary>
	public sealed class Bundle : IDisposable
	{
		static readonly string Bin = Path.GetDirectoryName(typeof(Bundle).Assembly.Location);
		static readonly Lazy<string> Display = new Lazy<string>(StartXvfb);
		readonly AppDomain _domain;
		public readonly Driver Ui;
		public readonly Task<int> Exit;
		public readonly string Log, State;

		public Bundle(string folder, string windows, string registryEdition, string registryType, string registryVersion, params string[] args)
		{
			Log = Path.Combine(folder, "bundle.log");
			State = Path.Combine(folder, "bundle.state");
			Environment.SetEnvironmentVariable("DISPLAY", Display.Value);
			Environment.SetEnvironmentVariable("BURN_STATE_FILE", State);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
			// A value such as "6.1/7" splits into version 6.1 and product 7; "10.0" gives no
			// product, and null clears both.
			Environment.SetEnvironmentVariable("WINDOWS_VERSION", windows?.Split('/')[0]);
			Environment.SetEnvironmentVariable("WINDOWS_PRODUCT", windows?.Split('/').Skip(1).FirstOrDefault());
			_domain = AppDomain.CreateDomain(BurnEngine.Burn.DomainName, null,
				new AppDomainSetup { ApplicationBase = Bin, ConfigurationFile = Path.Combine(Bin, "BootstrapperCore.config") });
			// Driver derives from MarshalByRefObject, so the test holds a proxy and its calls run
			// in the bundle's domain, where the wizard's forms live.
			Ui = (Driver)_domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
			if (registryEdition != null) Ui.InstalledLpr(registryEdition, registryType, registryVersion);
			var all = args.Concat(new[] { "/log", Log }).ToArray();
			Exit = Task.Factory.StartNew(() => _domain.ExecuteAssembly(Path.Combine(Bin, "BurnEngine.exe"), all), TaskCreationOptions.LongRunning);
		}

		public Bundle(string folder, params string[] args) : this(folder, null, null, null, null, args) { }

		/// <summary>
		/// Waits up to 60 s for ExecuteAssembly to return its exit code, then throws.
		/// </summary>
		public int ExitCode => Exit.Wait(60000) ? Exit.Result : throw new TimeoutException("the bundle did not end");

		public string LogText => File.ReadAllText(Log);

		public void Dispose()
		{
			// A domain whose engine is still running after 60 s is left loaded instead of
			// unloaded.
			if (Exit.Wait(60000)) AppDomain.Unload(_domain);
			foreach (var name in new[] { "BURN_STATE_FILE", "MONO_REGISTRY_PATH", "WINDOWS_VERSION", "WINDOWS_PRODUCT" })
				Environment.SetEnvironmentVariable(name, null);
		}

		/// <summary>Starts Xvfb on a free display; a shell ends it when this process ends.</summary>
		static string StartXvfb()
		{
			int pid = Process.GetCurrentProcess().Id;
			// Starting at 150 plus the process id modulo 300 spreads concurrent test processes
			// over different display numbers; a number with a socket or lock file is skipped.
			for (int n = 150 + pid % 300; ; n++)
			{
				string socket = $"/tmp/.X11-unix/X{n}";
				if (File.Exists(socket) || File.Exists($"/tmp/.X{n}-lock")) continue;
				// The shell checks the test process with kill -0 every second and kills Xvfb once
				// that process is gone.
				Process.Start(new ProcessStartInfo("sh", $"-c \"Xvfb :{n} -screen 0 1024x768x24 -nolisten tcp 2>/dev/null & x=$!; " +
					$"while kill -0 {pid} 2>/dev/null; do sleep 1; done; kill $x\"") { UseShellExecute = false });
				// Waits up to 5 s for the socket; if it never appears, the loop tries the next
				// number.
				for (int i = 0; i < 50 && !File.Exists(socket); i++) Thread.Sleep(100);
				if (File.Exists(socket)) return ":" + n;
			}
		}
	}

	/// <summary>Works the wizard window in the bundle's AppDomain: reads the step and works its controls by name.</summary>
	public class Driver : MarshalByRefObject
	{
		public void InstalledLpr(string edition, string packageType, string version)
		{
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CYTETIX\LuxRiot\LPR"))
			{
				key.SetValue("Edition", edition);
				key.SetValue("PackageType", packageType);
				key.SetValue("Version", version);
			}
		}

		SetupWizardDialogView View()
		{
			// Polls for up to 30 s for an open form holding the wizard view with a created handle,
			// which Invoke needs.
			for (int i = 0; i < 300; i++, Thread.Sleep(100))
			{
				var view = Application.OpenForms.Cast<Form>().Select(f => f.Controls.OfType<SetupWizardDialogView>().FirstOrDefault()).FirstOrDefault(x => x != null);
				if (view != null && view.IsHandleCreated) return view;
			}
			throw new TimeoutException("no wizard window");
		}

		T On<T>(Func<SetupWizardDialogView, T> func)
		{
			var view = View();
			// Invoke runs the function on the window's UI thread and hands back its result.
			return (T)view.Invoke(func, view);
		}

		/// <summary>
		/// Searches nested controls; Single throws unless exactly one control has the name.
		/// </summary>
		static Control Find(SetupWizardDialogView view, string name) => view.Controls.Find(name, true).Single();

		public SetupWizardStepViewKind Step() => On(v => (SetupWizardStepViewKind)v.ViewModel.CurrentStep.ViewKind);

		/// <summary>Waits until the wizard shows the step (the engine's operations run on their own thread).</summary>
		public SetupWizardStepViewKind WaitFor(SetupWizardStepViewKind kind)
		{
			// Gives up after about 10 s and returns whatever step is showing, leaving the check to
			// the caller.
			for (int i = 0; i < 100 && Step() != kind; i++) Thread.Sleep(100);
			return Step();
		}

		/// <summary>
		/// A check box is toggled; any other control must be a Button.
		/// </summary>
		public void Click(string name) => On(v => { var c = Find(v, name); if (c is CheckBox box) box.Checked = !box.Checked; else ((Button)c).PerformClick(); return 0; });
		public bool Enabled(string name) => On(v => Find(v, name).Enabled);
		public bool Checked(string name) => On(v => ((CheckBox)Find(v, name)).Checked);
		public string Text(string name) => On(v => Find(v, name).Text);
		public void Type(string name, string text) => On(v => Find(v, name).Text = text);
		public bool Feature(int index) => On(v => ((CheckedListBox)Find(v, "features")).GetItemChecked(index));
		public void Feature(int index, bool check) => On(v => { ((CheckedListBox)Find(v, "features")).SetItemChecked(index, check); return 0; });
		public void Walk(params string[] clicks) { foreach (var name in clicks) Click(name); }
	}
}
