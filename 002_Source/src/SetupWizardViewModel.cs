/*
 * Runs a setup wizard on top of a WiX Burn bootstrapper application. It reads engine variables and
 * registry values into bindable properties, builds the wizard steps for the chosen flow (install,
 * existing-data install, upgrade, modify, uninstall, or an error-only flow), and writes the user's
 * choices back to engine variables just before planning. Initialize must be called once with the
 * bootstrapper: it hooks engine events and picks a first flow, and the Detect phase completion may
 * then switch to Modify, Upgrade or UnableToInstall after comparing installed and new package
 * info. Entering an Installing or Uninstalling step calls PlanAndApply, a successful Plan
 * completion starts Apply, and a successful Apply completion advances to the completed step.
 * IsBusy is raised at each phase begin and lowered at completion, and it gates the Next and
 * Previous commands of most steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Garvanex.Controls;
using Garvanex.Controls.Controls;
using Garvanex.Infrastructure.Bindings;
using Garvanex.Infrastructure.Bindings.Commands;
using Garvanex.Infrastructure.Bindings.Commands.Generic;
using Garvanex.Infrastructure.Data;
using Garvanex.Infrastructure.Setup;
using Garvanex.Infrastructure.Utililities;
using Garvanex.Infrastructure.Validation;
using Garvanex.Resources;
using Garvanex.Views;
using Garvanex.Views.Wizards;
using Install.Bootstrapper.Properties;
using Install.Bootstrapper.SetupWizard;
using Install.Bootstrapper.Wix;
using Install.Tests;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Install.Bootstrapper
{
	/// <summary>
	/// Base wizard view model that subclasses extend through its virtual Get* and Check* members.
	/// Here GetInstalledPackageInfo and GetExistingData return null and CheckHttpPort returns true,
	/// so the existing-data steps appear only when ExistingData is supplied by a derived class.
	/// </summary>
	public class SetupWizardViewModel : WizardViewModelBase
	{
		#region Private Data

		/// <summary>
		/// Tree items for the visible features. RunTests rebuilds this list after Detect, and the
		/// component selection view reads it.
		/// </summary>
		private readonly BindingList<ITreeListItem> _features;
		/// <summary>
		/// Holds the full path of Help.pdf beside the executing assembly, or null when that file is
		/// absent, which keeps the help command disabled.
		/// </summary>
		private readonly string _helpFileName;
		/// <summary>
		/// PlanAndApply sets this and Apply completion clears it. While it is true, a successful
		/// Plan completion immediately starts Apply, so Plan and Apply run as one user action.
		/// </summary>
		private bool _applyAfterPlan;
		/// <summary>
		/// Assigned once by Initialize. Most members dereference it without a check, so they must
		/// not run before Initialize.
		/// </summary>
		protected DvrBootstrapperApplication _bootstrapper;
		protected int _httpPort;
		/// <summary>
		/// Read by FlushValues: when true, IGNORELICENSE is written as 1 even if a valid license
		/// was detected.
		/// </summary>
		private bool _ignoreExistingConfiguration;
		/// <summary>
		/// Read by FlushValues: when true, IGNORECONFIGURATION is 1, and STARTSERVICES falls back
		/// to 0 unless the bootstrapper supplies it.
		/// </summary>
		private bool _ignoreExistingLicense;
		private string _installFolder;
		private int _installLocale;
		private bool _isLicenseAgreementAccepted;
		/// <summary>
		/// True when the engine's WixBundleInstalled variable is nonzero. At Detect completion it
		/// turns an install into the Modify flow, and on uninstall it suppresses the
		/// product-not-installed error.
		/// </summary>
		protected bool _isWixBundleInstalled;
		private bool _keepConfiguration;
		private bool _keepLicense;
		private int _locale;
		private SetupWizard.WizardFlow _wizardFlow;

		/// <summary>
		/// The constructor sets this true, so the "Port taken" validation rule on HttpPort reports
		/// an error until something clears the flag.
		/// </summary>
		protected bool isPortTaken;
		/// <summary>
		/// Nonzero after the user chose Retry in the files-in-use dialog. The next files-in-use
		/// event then retries without a dialog and resets it. Each phase begin also resets it.
		/// </summary>
		private int _retryCount;

		#endregion

		#region Construction

		public SetupWizardViewModel()
		{
			// English is the fallback locale wherever a locale cannot be resolved, here and in
			// GetInstallLocale.
			_installLocale = CultureInfo.GetCultureInfo("en").LCID;
			_locale = CultureInfo.GetCultureInfo("en").LCID;
			isPortTaken = true;
			Caption = Resources.SetupWizardViewModel_Caption.ToUi();

			this.SetCommand(x => x.HelpCommand, new HardCommand(ExecuteHelpCommand, CanExecuteHelpCommand));
			var useExistingLicenseCommand = new HardCommand<bool>(ExecuteUseExistingLicenseCommand, CanExecuteUseExistingLicenseCommand);
			UseExistingLicenseCommand = useExistingLicenseCommand;
			RegisterCommand(useExistingLicenseCommand);

			var useExistingConfigurationCommand = new HardCommand<bool>(ExecuteUseExistingConfigurationCommand, CanExecuteUseExistingConfigurationCommand);
			UseExistingConfigurationCommand = useExistingConfigurationCommand;
			RegisterCommand(useExistingConfigurationCommand);

			var checkHttpPortCommand = new HardCommand(ExecuteCheckHttpPortCommand, CanExecuteCheckHttpPortCommand);
			CheckHttpPortCommand = checkHttpPortCommand;
			RegisterCommand(checkHttpPortCommand);

			Locales = new BindingList<ILookupEntry>();
			// The license agreement is looked up beside the executing assembly and is not checked
			// for existence, unlike the help file below.
			LicenseAgreementFilename = Path.Combine(ReflectionHelpers.GetDirectoryName(Assembly.GetExecutingAssembly()), "LicenseAgreement.rtf");
			TargetFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); // default target folder - should be overridden in Initializer
			Manufacturer = "[ManufacturerName]".ToUi();  // default manufacturer name - should be overridden in Initializer
			InstallFolder = Path.Combine(TargetFolder, Manufacturer);  // default folder - should be overridden in Initializer
			_features = new BindingList<ITreeListItem>();
			var helpFileName = Path.Combine(ReflectionHelpers.GetDirectoryName(Assembly.GetExecutingAssembly()), "Help.pdf");

			if (File.Exists(helpFileName))
			{
				_helpFileName = helpFileName;
			}
			ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
			// Assigning the flow goes through the setter, which rebuilds the steps only when the
			// value differs from the current one. Initialize assigns the flow again once the
			// engine data is known.
			WizardFlow = SetupWizard.WizardFlow.Install;

			// Two independent rules attach to HttpPort: one checks the port range and the other
			// checks the isPortTaken flag, so either can mark the field invalid.
			AddValidationRule<SetupWizardViewModel, int>(() => HttpPort, () => this,
				x => ValidationHelpers.IsValidPort(x.HttpPort), x => "Invalid port");

			AddValidationRule<SetupWizardViewModel, int>(() => HttpPort, () => this,
				x => !isPortTaken, x => "Port taken");

			// Stays false unless Initialize computes it from the installed and new editions. It
			// decides both the edition-mismatch error at Detect and whether the Upgrade flow shows
			// the existing configuration step.
			CrossOEMUpgradeAllowed = false;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Checks the HTTP port
		/// </summary>
		public ICommand CheckHttpPortCommand { get; private set; }

		/// <summary>
		/// Information about detected license
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string ExistingLicenseInformation { get; protected set; }

		/// <summary>
		/// Information about detected configuration
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string ExistingConfigurationInformation { get; protected set; }

		/// <summary>
		/// Caption of step which user is selecting
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string StepCaption { get; protected set; }

		/// <summary>
		/// User selected to use existing license.
		/// </summary>
		public ICommand UseExistingLicenseCommand { get; private set; }

		/// <summary>
		/// User selected to use existing configuration
		/// </summary>
		public ICommand UseExistingConfigurationCommand { get; private set; }

		/// <summary>
		/// Ignore detected license
		/// </summary>
		public bool IgnoreExistingLicense
		{
			get { return _ignoreExistingLicense; }
			set
			{
				SetProperty2(ref _ignoreExistingLicense, value, "IgnoreExistingLicense");
			}
		}

		/// <summary>
		/// Ignore detected configuration
		/// </summary>
		public bool IgnoreExistingConfiguration
		{
			get { return _ignoreExistingConfiguration; }
			set
			{
				SetProperty2(ref _ignoreExistingConfiguration, value, "IgnoreExistingConfiguration");
			}
		}

		/// <summary> 
		/// TCP/IP Service Port 
		/// </summary> 
		public int HttpPort
		{
			get { return _httpPort; }
			set
			{
				SetProperty2(ref _httpPort, value, "HttpPort");
			}
		}

		/// <summary>
		/// Is product upgrading
		/// </summary>
		[NotifyPropertyChanged(false)]
		public bool IsUpgrade
		{
			// Computed on each read: true only when installed package info exists and carries an
			// MSI version, which UpdateComponents fills in during Detect.
			get { return InstalledPackageInfo != null && InstalledPackageInfo.MsiVersion != null; }
		}

		/// <summary>
		/// Current wizard flow; changing it rebuilds the wizard steps
		/// </summary>
		[NotifyPropertyChanged(false)]
		public SetupWizard.WizardFlow WizardFlow
		{
			get { return _wizardFlow; }
			set
			{
				// SetField returns false for an unchanged value, so assigning the current flow
				// keeps the existing steps and position. Otherwise the wizard is stopped, the step
				// list is rebuilt, and the wizard restarts from its first step.
				if (!PropertyChangedNotifier.SetField(ref _wizardFlow, value)) return;
				Stop();
				InitializeWizardFlow(value);
				Start();
			}
		}

		public bool KeepLicense
		{
			get { return _keepLicense; }
			set
			{
				SetProperty2(ref _keepLicense, value, "KeepLicense");
			}
		}

		public bool KeepConfiguration
		{
			get { return _keepConfiguration; }
			set
			{
				SetProperty2(ref _keepConfiguration, value, "KeepConfiguration");
			}
		}

		/// <summary>
		/// Identifiers of selected features
		/// </summary>
		public IEnumerable<string> SelectedIds
		{
			get
			{
				// Single requires exactly one installable package and throws if there are none or
				// several.
				var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
				if (package == null)
				{
					return Enumerable.Empty<string>();
				}
				// Counts only visible features planned Local. The ComponentSelection steps require
				// at least one such id before Next is enabled.
				return package.Features
					.Where(x => x.IsVisible && x.PlannedState == FeatureState.Local).Select(x => x.Id);
			}
		}

		/// <summary>
		/// Available features
		/// </summary>
		public BindingList<ITreeListItem> Features
		{
			get { return _features; }
		}

		/// <summary>
		/// Available locales
		/// </summary>
		public BindingList<ILookupEntry> Locales { get; private set; }

		/// <summary>
		/// Locale used for installation
		/// </summary>
		public int InstallLocale
		{
			get { return _installLocale; }
			set
			{
				// An unchanged value returns early. Otherwise both the UI culture and the
				// formatting culture of the current thread switch, the bootstrapper reloads its
				// strings, the caption is rebuilt, and DisplayStep is re-notified so step texts
				// redraw in the new language.
				if (!SetProperty2(ref _installLocale, value, "InstallLocale"))return;
				var culture = CultureInfo.GetCultureInfo(value);
				Thread.CurrentThread.CurrentUICulture = culture;
				Thread.CurrentThread.CurrentCulture = culture;
				// Needs _bootstrapper to be set, which holds because Initialize stores it before
				// assigning InstallLocale.
				_bootstrapper.RefreshStrings();
				Caption = Resources.SetupWizardViewModel_Caption.ToUi();
				OnPropertyChanged(() => DisplayStep);

			}
		}

		/// <summary>
		/// Default product locale
		/// </summary>
		public int Locale
		{
			get { return _locale; }
			set
			{
				SetProperty2(ref _locale, value, "Locale");
			}
		}

		/// <summary>
		/// OnInstallProgress writes both percentages after clamping them to 0..100.
		/// </summary>
		[NotifyPropertyChanged(false)]
		public int ProgressPercentage { get; private set; }
		[NotifyPropertyChanged(false)]
		public int OverallProgressPercentage { get; private set; }

		public bool IsLicenseAgreementAccepted
		{
			get { return _isLicenseAgreementAccepted; }
			set
			{
				SetProperty2(ref _isLicenseAgreementAccepted, value, "IsLicenseAgreementAccepted");
			}
		}

		/// <summary>
		/// License agreement file name
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string LicenseAgreementFilename { get; protected set; }

		/// <summary>
		/// Folder to install
		/// </summary>
		public string InstallFolder
		{
			get { return _installFolder; }
			set
			{
				SetProperty2(ref _installFolder, value, "InstallFolder");
			}
		}

		/// <summary>
		/// Folder for child install folders.
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string TargetFolder { get; protected set; }

		/// <summary>
		/// Manufacturer's (OEM) name
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string Manufacturer { get; protected set; }

		/// <summary>
		/// Minimum required space for installation
		/// </summary>
		[NotifyPropertyChanged(false)]
		public long MinimumBytesRequired
		{
			get
			{
				// Returns 0 before Initialize; afterwards it passes the bootstrapper's figure
				// through. BytesRequired below behaves the same way.
				return _bootstrapper == null ? 0 : _bootstrapper.MinimumBytesRequired;
			}
		}

		/// <summary>
		/// Maximum required space for installation
		/// </summary>
		[NotifyPropertyChanged(false)]
		public long BytesRequired
		{
			get
			{
				return _bootstrapper == null ? 0 : _bootstrapper.BytesRequired;
			}
		}

		/// <summary>
		/// Set true at every phase begin. It is cleared at Detect completion, at a Plan completion
		/// that does not lead to Apply, and at Apply completion.
		/// </summary>
		[NotifyPropertyChanged(false)]
		public bool IsBusy { get; private set; }

		/// <summary>
		/// Information about OEM already installed.
		/// </summary>
		public PackageInfo InstalledPackageInfo { get; protected set; }

		/// <summary>
		/// Information about OEM package being processed.
		/// </summary>
		public PackageInfo PackageInfo { get; protected set; }

		/// <summary>
		/// Information detected from other installations
		/// </summary>
		public ExistingData ExistingData { get; protected set; }

		/// <summary>
		/// Specify that the cross OEM upgrade should be allowed
		/// </summary>
		public bool CrossOEMUpgradeAllowed { get; protected set; }

		/// <summary>
		/// Gets the error header to display when installation is prohibited
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string ErrorHeader { get; protected set; }

		/// <summary>
		/// Gets the error message to display when installation cannot proceed
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string ErrorMessage { get; protected set; }

		/// <summary>
		/// Gets the error caption when installation cannot proceed
		/// </summary>
		[NotifyPropertyChanged(false)]
		public string ErrorCaption { get; protected set; }

		/// <summary>
		/// Gets the MsiExitCode provided by the bootstrapper for success or failure errors
		/// </summary> 
		public MsiExitCode Status { get; protected set; }

		/// <summary>
		/// Gets phase of last completed operation
		/// </summary>
		public Phase Phase { get; private set; }

		/// <summary>
		/// Get restart required
		/// </summary>
		public ApplyRestart ApplyRestart { get; private set; }

		/// <summary>
		/// Specify that that installation process cannot be canceled
		/// </summary>
		public bool IsForwardOnly { get; set; }
		#endregion

		#region Methods

		/// <summary>
		/// Default port check reports success. The constructor still starts with isPortTaken true,
		/// independent of this method.
		/// </summary>
		protected virtual bool CheckHttpPort()
		{
			return true;
		}

		/// <summary>
		/// Initializes wizard pages according to selected flow
		/// </summary>
		protected virtual void InitializeWizardFlow(SetupWizard.WizardFlow flow)
		{
			_steps.Clear();
			switch (flow)
			{
				case SetupWizard.WizardFlow.Modify:
					// Modify flow: welcome, component selection, then an Installing step that
					// plans LaunchAction.Modify, then the completion step.
					_steps.Add(new SetupWizardStep((SetupWizardStepViewKind.ModifyWelcome))
					{
						CanExecuteNextStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true
					});
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ComponentSelection)
					{
						EnterDelegate = x => CheckFailedMandatoryFeatures(),
						CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true, IndexGroup = 1
					});
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Installing)
					{
						EnterDelegate = x => PlanAndApply(LaunchAction.Modify),
						CanExecuteCancelDelegate = () => !IsForwardOnly,
						CancelDelegate = () =>
						{
							// A cancel outside Apply, for example during Plan, is ignored here, so
							// the step keeps waiting for the phase to finish.
							if (IsBusy && _bootstrapper.CurrentPhase == Phase.Apply)
							{
								_bootstrapper.RequestCancel();
							}
						},
						IsRequired = true
					});
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ModifyCompleted)
					{
						EnterDelegate = x => InstallCompleted(),
						CanExecuteCancelDelegate = () => true
					});
					break;
				// Uninstall flow: no license, folder or component steps. The options step leads
				// straight to the Uninstalling step, which plans LaunchAction.Uninstall on entry.
				case SetupWizard.WizardFlow.Uninstall:
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ModifyWelcome)
					{
						CanExecuteNextStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true
					});
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UninstallOptions)
					{
						CanExecuteNextStepDelegate = () => !IsBusy,
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true
					});
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Uninstalling)
					{
						CanExecuteCancelDelegate = () => !IsForwardOnly,
						CancelDelegate = () =>
						{
							if (IsBusy && _bootstrapper.CurrentPhase == Phase.Apply)
							{
								_bootstrapper.RequestCancel();
							}
						},
						EnterDelegate = x => PlanAndApply(LaunchAction.Uninstall),
						IsRequired = true
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UninstallCompleted)
					{
						CanExecuteCancelDelegate = () => true
					});
					break;
				// Plain install flow: welcome, license, destination folder, components,
				// installing, completed.
				case SetupWizard.WizardFlow.Install:
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.InstallWelcome)
					{
						CanExecuteNextStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true
					});

					// Next stays disabled until the license is accepted. Initialize pre-accepts it
					// when the display mode is None or Passive, so those runs pass this step.
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
					{
						CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true,
						IndexGroup = 1
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.DestinationFolder)
					{
						CanExecuteNextStepDelegate = () => !IsBusy,
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true,
						IndexGroup = 3
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ComponentSelection)
					{
						EnterDelegate = x => CheckFailedMandatoryFeatures(),
						CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true,
						IndexGroup = 4
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Installing)
					{
						EnterDelegate = x => PlanAndApply(LaunchAction.Install),
						CanExecuteCancelDelegate = () => !IsForwardOnly,
						CancelDelegate = () =>
						{
							if (IsBusy && _bootstrapper.CurrentPhase == Phase.Apply)
							{
								_bootstrapper.RequestCancel();
							}
						},
						IsRequired = true
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Completed)
					{
						EnterDelegate = x => InstallCompleted(),
						CanExecuteCancelDelegate = () => true
					});
					break;

				// Same as the plain install flow, except that detected license and configuration
				// steps may be inserted before the destination folder. These conditions are
				// checked when the flow is built, so ExistingData must be set before WizardFlow is
				// assigned.
				case SetupWizard.WizardFlow.ExistingDataInstall:
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.InstallWelcome)
					{
						CanExecuteNextStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
					{
						CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true,
						IndexGroup = 1
					});

					// The license step is added only when the new package itself carries a license
					// (HasLicense) and a license was detected. This dereferences PackageInfo, so
					// PackageInfo must already be set.
					if (ExistingData != null && ExistingData.License != null && ExistingData.License.IsDetected && PackageInfo.HasLicense)
					{
						_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingLicenseDetected)
						{
							CanExecuteNextStepDelegate = () => !IsBusy,
							CanExecutePreviousStepDelegate = () => !IsBusy,
							CanExecuteCancelDelegate = () => true,
							EnterDelegate = x =>
							{
								StepCaption = ExistingData.License.Caption;
								ExistingLicenseInformation = ExistingData.License.Info;
								if (!ExistingData.License.IsValid)
								{
									IgnoreExistingLicense = true;
								}
								UpdateState();
							},
							IsIndexed = true,
							IndexGroup = 2
						});
					}

					// The configuration step needs only a detection, and unlike the license step
					// it does not depend on the new package's contents.
					if (ExistingData != null && ExistingData.Configuration != null && ExistingData.Configuration.IsDetected)
					{
						_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingConfigurationaDetected)
						{
							CanExecuteNextStepDelegate = () => !IsBusy,
							CanExecutePreviousStepDelegate = () => !IsBusy,
							CanExecuteCancelDelegate = () => true,
							EnterDelegate = x =>
							{
								StepCaption = ExistingData.Configuration.Caption;
								ExistingConfigurationInformation = ExistingData.Configuration.Info;
								if (!ExistingData.Configuration.IsValid)
								{
									IgnoreExistingConfiguration = true;
								}
								UpdateState();
							},
							IsIndexed = true,
							IndexGroup = 2
						});
					}

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.DestinationFolder)
					{
						CanExecuteNextStepDelegate = () => !IsBusy,
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true,
						IndexGroup = 3
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ComponentSelection)
					{
						EnterDelegate = x => CheckFailedMandatoryFeatures(),
						CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true,
						IndexGroup = 4
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Installing)
					{
						EnterDelegate = x => PlanAndApply(LaunchAction.Install),
						CanExecuteCancelDelegate = () => !IsForwardOnly,
						CancelDelegate = () =>
						{
							if (IsBusy && _bootstrapper.CurrentPhase == Phase.Apply)
							{
								_bootstrapper.RequestCancel();
							}
						},
						IsRequired = true
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingDataCompleted)
					{
						EnterDelegate = x => InstallCompleted(),
						CanExecuteCancelDelegate = () => true
					});
					break;

				// Upgrade flow has no destination folder step, so the install folder stays as
				// Initialize resolved it. The configuration step is offered only when a cross-OEM
				// upgrade is allowed.
				case SetupWizard.WizardFlow.Upgrade:
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UpgradeWelcome)
					{
						CanExecuteNextStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true
					});
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
					{
						CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true,
						IndexGroup = 1
					});
					if (ExistingData != null && ExistingData.Configuration != null && ExistingData.Configuration.IsDetected && CrossOEMUpgradeAllowed)
					{
						_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingConfigurationaDetected)
						{
							CanExecuteNextStepDelegate = () => !IsBusy,
							CanExecutePreviousStepDelegate = () => !IsBusy,
							CanExecuteCancelDelegate = () => true,
							EnterDelegate = x =>
							{
								StepCaption = ExistingData.Configuration.Caption;
								ExistingConfigurationInformation = ExistingData.Configuration.Info;
								if (!ExistingData.Configuration.IsValid)
								{
									IgnoreExistingConfiguration = true;
								}
								UpdateState();
							},
							IsIndexed = true,
							IndexGroup = 1
						});
					}
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ComponentSelection)
					{
						EnterDelegate = x => CheckFailedMandatoryFeatures(),
						CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
						CanExecutePreviousStepDelegate = () => !IsBusy,
						CanExecuteCancelDelegate = () => true,
						IsIndexed = true,
						IndexGroup = 1
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Installing)
					{
						EnterDelegate = x => PlanAndApply(LaunchAction.Install),
						CanExecuteCancelDelegate = () => !IsForwardOnly,
						CancelDelegate = () =>
						{
							if (IsBusy && _bootstrapper.CurrentPhase == Phase.Apply)
							{
								_bootstrapper.RequestCancel();
							}
						},
						IsRequired = true
					});

					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UpgradeCompleted)
					{
						EnterDelegate = x => InstallCompleted(),
						CanExecuteCancelDelegate = () => true
					});
					break;
				// Error-only flow: a single required step that shows ErrorCaption, ErrorHeader and
				// ErrorMessage.
				case SetupWizard.WizardFlow.UnableToInstall:
					_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.AnotherVersionDetected)
					{
						IsRequired = true
					});
					break;
				// Any other flow value leaves the step list empty.
				default:
					break;
			}
		}

		/// <summary>
		/// Must be called exactly once. A null argument throws ArgumentNullException and a second
		/// call throws InvalidOperationException. The order of the steps below matters because
		/// later lookups depend on earlier results.
		/// </summary>
		public void Initialize(DvrBootstrapperApplication bootstrapper)
		{
			if (bootstrapper == null) throw new ArgumentNullException("bootstrapper");
			if (_bootstrapper != null) throw new InvalidOperationException("Object already initialized");

			_bootstrapper = bootstrapper;
			// Reads WixBundleInstalled; any nonzero value means the bundle is already installed on
			// this machine.
			_isWixBundleInstalled = bootstrapper.Engine.NumericVariables["WixBundleInstalled"] != 0;

			// Engine events are routed through SynchronizedWixHandler. The files-in-use and
			// restart prompts are subscribed only when the display mode is not None, so a silent
			// run never shows those dialogs.
			var dispatcherHandler = new SynchronizedWixHandler(bootstrapper);
			if (_bootstrapper.Command.Display != Display.None) dispatcherHandler.ExecuteFilesInUse += OnExecuteFilesInUse;
			if (_bootstrapper.Command.Display != Display.None) dispatcherHandler.RestartRequired += OnRestartRequired;
			dispatcherHandler.PhaseBegin += OnPhaseBegin;
			dispatcherHandler.PhaseComplete += OnPhaseComplete;
			dispatcherHandler.InstallProgress += OnInstallProgress;

			Manufacturer = _bootstrapper.Engine.StringVariables["WixBundleManufacturer"];
			// Locales must be filled first, because GetInstallLocale and GetProductLocale accept
			// only LCIDs present in this list.
			RefreshLocales(Locales);
			// These should be called after client initialization and 
			// read platform from registry or by platform variable
			InstallLocale = GetInstallLocale();
			// Example: GetPlatform falls back to Intel when PLATFORM is missing, and Intel is not
			// x86, so such a bundle on a 32-bit OS also ends here. It gets the
			// platform-unsupported status and returns before any package info is read.
			if (GetPlatform() != Platform.x86 && !Environment.Is64BitOperatingSystem)
			{
				ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
				ErrorMessage = Resources.SetupWizardViewModel_Message_IncompatiblePlatform.ToUi();
				ErrorHeader = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
				WizardFlow = SetupWizard.WizardFlow.UnableToInstall;
				Status = MsiExitCode.ERROR_INSTALL_PLATFORM_UNSUPPORTED;
				return;
			}
			IsLicenseAgreementAccepted = _bootstrapper.Command.Display == Display.None || _bootstrapper.Command.Display == Display.Passive;
			// GetPackageInfo throws if the bundle's package or its version cannot be resolved, and
			// that exception escapes Initialize.
			PackageInfo = GetPackageInfo();
			InstalledPackageInfo = GetInstalledPackageInfo();
			try
			{
				// With the default GetInstalledPackageInfo returning null, reading Edition throws.
				// The empty catch absorbs it and CrossOEMUpgradeAllowed keeps its false value.
				CrossOEMUpgradeAllowed = InstallationDefines.CrossOEMUpgradeAllowed(InstalledPackageInfo.Edition, PackageInfo.Edition);
			}
			catch { }
			// TargetFolder is resolved before InstallFolder because the install folder's fallback
			// is built from TargetFolder and Manufacturer.
			TargetFolder = GetTargetFolder();
			InstallFolder = GetInstallFolder();

			// Check if license to be kept or existing license is used.
			long keepLicense = _bootstrapper.Engine.NumericVariables.Contains("KEEPLICENSE") ? _bootstrapper.Engine.NumericVariables["KEEPLICENSE"] : 0;
			KeepLicense = keepLicense != 0;

			long keepConfiguration = _bootstrapper.Engine.NumericVariables.Contains("KEEPCONFIGURATION") ? _bootstrapper.Engine.NumericVariables["KEEPCONFIGURATION"] : 0;
			KeepConfiguration = keepConfiguration != 0;

			// Must follow the InstallLocale assignment, because GetProductLocale falls back to
			// InstallLocale.
			Locale = GetProductLocale();

			// The command-line action takes priority. Otherwise any detected license or
			// configuration selects the existing-data install, and only then the plain install.
			// Detect completion may still override this choice.
			ExistingData = GetExistingData();
			if (_bootstrapper.Command.Action == LaunchAction.Uninstall)
			{
				WizardFlow = SetupWizard.WizardFlow.Uninstall;
			}
			else if (_bootstrapper.Command.Action == LaunchAction.Modify)
			{
				WizardFlow = SetupWizard.WizardFlow.Modify;
			}
			else if (ExistingData != null && ExistingData.License != null && ExistingData.License.IsDetected)
			{
				WizardFlow = SetupWizard.WizardFlow.ExistingDataInstall;
			}
			else if (ExistingData != null && ExistingData.Configuration != null && ExistingData.Configuration.IsDetected)
			{
				WizardFlow = SetupWizard.WizardFlow.ExistingDataInstall;
			}
			else
			{
				WizardFlow = SetupWizard.WizardFlow.Install;
			}
		}

		/// <summary>
		/// FormatString expands engine variable references in the stored value. A missing, empty or
		/// whitespace-only result falls back to the Program Files folder.
		/// </summary>
		protected virtual string GetTargetFolder()
		{
			string targetFolder = null;
			if (_bootstrapper.Engine.StringVariables.Contains("TARGETFOLDER"))
			{
				targetFolder = _bootstrapper.Engine.StringVariables["TARGETFOLDER"];
				targetFolder = _bootstrapper.Engine.FormatString(targetFolder);
			}
			if (string.IsNullOrWhiteSpace(targetFolder))
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			}
			return targetFolder;
		}

		/// <summary>
		/// The fallback applies only to null or empty values. Example: INSTALLFOLDER missing,
		/// TargetFolder "C:\Program Files", Manufacturer "Maker" gives "C:\Program Files\Maker".
		/// </summary>
		protected virtual string GetInstallFolder()
		{
			string installFolder = null;
			if (_bootstrapper.Engine.StringVariables.Contains("INSTALLFOLDER"))
			{
				installFolder = _bootstrapper.Engine.StringVariables["INSTALLFOLDER"];
				installFolder = _bootstrapper.Engine.FormatString(installFolder);
			}
			if (string.IsNullOrEmpty(installFolder))
			{
				installFolder = Path.Combine(TargetFolder, Manufacturer);
			}
			return installFolder;
		}

		/// <summary>
		/// A missing PLATFORM variable, or one that Enum.TryParse cannot match to a Platform
		/// member, yields Platform.Intel.
		/// </summary>
		protected virtual Platform GetPlatform()
		{
			Platform platform;
			if (!_bootstrapper.Engine.StringVariables.Contains("PLATFORM") ||
				!Enum.TryParse(_bootstrapper.Engine.StringVariables["PLATFORM"], out platform))
			{
				platform = Platform.Intel;
			}
			return platform;
		}


		/// <summary>
		/// The MSI version comes from the WiX package entry whose id equals the bootstrapper's
		/// PackageId. Single throws if that id is missing or repeated, and Version.Parse throws on
		/// a malformed version string.
		/// </summary>
		protected virtual PackageInfo GetPackageInfo()
		{
			return new PackageInfo
			{
				Edition = _bootstrapper.Engine.StringVariables["PRODUCTNAME"],
				PackageType = _bootstrapper.Engine.StringVariables["PACKAGETYPE"],
				MsiVersion =
					Version.Parse(_bootstrapper.WixData.WixPackages
						.Single(x => x.Package == _bootstrapper.PackageId)
						.Version),
				BundleVersion = _bootstrapper.Engine.VersionVariables["WixBundleVersion"],
				Platform = GetPlatform(),
				HasLicense = _bootstrapper.Engine.NumericVariables.Contains("HASLICENSE") && _bootstrapper.Engine.NumericVariables["HASLICENSE"] != 0
			};
		}

		/// <summary>
		/// Default returns no installed package. UpdateComponents can still create one at Detect
		/// from the engine's package state.
		/// </summary>
		protected virtual PackageInfo GetInstalledPackageInfo()
		{
			return null;
		}

		/// <summary>
		/// List-change events are suspended while the list is cleared and refilled. An LCID that
		/// CultureInfo rejects is skipped silently, and each entry pairs an LCID with the culture's
		/// display name.
		/// </summary>
		private void RefreshLocales(BindingList<ILookupEntry> locales)
		{
			using (locales.SuspendListChangedEvents(true))
			{
				locales.Clear();
				foreach (var lcid in GetLcids())
				{
					try
					{
						var culture = CultureInfo.GetCultureInfo(lcid);
						var entry = new LookupEntry<int>(lcid, culture.DisplayName);
						locales.Add(entry);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// English comes first, then one LCID per subfolder of Languages beside the assembly, with
		/// each folder name read as a culture name. Example: folders "de" and "en" give English
		/// followed by German, because English is not added twice.
		/// </summary>
		private IEnumerable<int> GetLcids()
		{
			var lcids = new List<int>
			{
				CultureInfo.GetCultureInfo("en").LCID
			};
			// List localized directories
			try
			{
				var languageDirs = Directory.EnumerateDirectories(Path.Combine(ReflectionHelpers.GetDirectoryName(Assembly.GetExecutingAssembly()), "Languages"))
					.Select(Path.GetFileName);
				foreach (var dirName in languageDirs)
				{
					try
					{
						var lcid = CultureInfo.GetCultureInfo(dirName).LCID;
						if (!lcids.Contains(lcid)) lcids.Add(lcid);
					}
					catch
					{
						// An unrecognized folder name is logged and skipped, while the remaining
						// folders are still processed.
						_bootstrapper.Log(string.Format("Unknown locale {0}", dirName), LogLevel.Error, "GetLcids");
					}
				}
			}
			catch (Exception e)
			{
				// A missing Languages folder or an enumeration failure is logged, and the list
				// then holds only English.
				_bootstrapper.Log(e.Message, LogLevel.Error, "GetLcids");
			}
			return lcids;
		}

		/// <summary>
		/// Gets locale used for installation
		/// </summary>
		protected virtual int GetInstallLocale()
		{
			var registryView = (GetPlatform() == Platform.x86 ? RegistryView.Registry32 : (GetPlatform() == Platform.x64 ? RegistryView.Registry64 : RegistryView.Default));
			var installLocale = Misc.GetRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\CYTETIX\LuxRiot\Locale", "Install", registryView, 0);
			if (installLocale == 0)
			{
				installLocale = _bootstrapper.Engine.NumericVariables.Contains("INSTALLLOCALE") ?
					(int)_bootstrapper.Engine.NumericVariables["INSTALLLOCALE"] : 0;
			}
			if (installLocale == 0 || !Locales.Any(x => x.Key.Equals(installLocale)))
			{
				installLocale = CultureInfo.GetCultureInfo("en").LCID;
			}

			return installLocale;

		}

		/// <summary>
		/// Gets locale used for software
		/// </summary>
		protected virtual int GetProductLocale()
		{
			var registryView = (GetPlatform() == Platform.x86 ? RegistryView.Registry32 : (GetPlatform() == Platform.x64 ? RegistryView.Registry64 : RegistryView.Default));
			var productLocale = Misc.GetRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\CYTETIX\LuxRiot\Locale", "Default", registryView, 0);
			if (productLocale == 0)
			{
				productLocale = _bootstrapper.Engine.NumericVariables.Contains("LOCALE") ?
					(int)_bootstrapper.Engine.NumericVariables["LOCALE"] : 0;
			}
			if (productLocale == 0 || !Locales.Any(x => x.Key.Equals(productLocale)))
			{
				productLocale = InstallLocale;
			}

			return productLocale;
		}

		/// <summary>
		/// Default reports nothing detected, which keeps the existing-data steps and the
		/// use-existing commands unavailable.
		/// </summary>
		protected virtual ExistingData GetExistingData()
		{
			return null;
		}

		protected override bool CanExecuteHelpCommand()
		{
			return _helpFileName != null;
		}

		protected override void ExecuteHelpCommand()
		{
			try
			{
				// Opens the PDF with the shell's associated application. Any failure, for example
				// no PDF viewer installed, is swallowed.
				Process.Start(_helpFileName);
			}
			catch { };
		}

		protected virtual bool CanExecuteCheckHttpPortCommand()
		{
			return true;
		}

		protected virtual void ExecuteCheckHttpPortCommand()
		{
		}

		protected void InstallCompleted()
		{
		}

		/// <summary>
		/// With arg false, any detected license enables the command. With arg true, the license
		/// must also be valid. FlushValues uses the true form to decide IGNORELICENSE.
		/// </summary>
		protected bool CanExecuteUseExistingLicenseCommand(bool arg)
		{
			if (ExistingData == null) return false;
			if (ExistingData.License == null) return false;
			if (!ExistingData.License.IsDetected) return false;
			if (!arg) return true;
			return ExistingData.License.IsValid;
		}

		private void ExecuteUseExistingLicenseCommand(bool obj)
		{
		}

		/// <summary>
		/// Same rule as the license check, applied to the detected configuration. FlushValues uses
		/// it for IGNORECONFIGURATION and STARTSERVICES.
		/// </summary>
		protected bool CanExecuteUseExistingConfigurationCommand(bool arg)
		{
			if (ExistingData == null) return false;
			if (ExistingData.Configuration == null) return false;
			if (!ExistingData.Configuration.IsDetected) return false;
			if (!arg) return true;
			return ExistingData.Configuration.IsValid;
		}

		private void ExecuteUseExistingConfigurationCommand(bool obj)
		{
		}

		/// <summary>
		/// Yes asks the engine to restart, and No leaves the restart to the user. Initialize
		/// subscribes this handler only when there is a UI.
		/// </summary>
		private void OnRestartRequired(object sender, RestartRequiredEventArgs e)
		{
			var result = DialogUtils.ShowMessageBox(
				Caption,
				Resources.SetupWizardViewModel_OnRestartRequired_MessageHeader,
				Resources.SetupWizardViewModel_OnRestartRequired_MessageText,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button1, null, GarvanexMessageBoxViewModel.MessageBoxMode.YesNo,
				new Dictionary<DialogResult, string> { { DialogResult.Yes, Resources.SetupWizardViewModel_OnRestartRequired_RebootNow }, { DialogResult.No, Resources.SetupWizardViewModel_OnRestartRequired_Manually_reboot_later } }
			);
			e.Restart = result == DialogResult.Yes;
		}

		/// <summary>
		/// If the user's last choice was Retry, this event retries silently once and resets the
		/// counter. The dialog therefore reappears only on every second consecutive event.
		/// </summary>
		private void OnExecuteFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
		{
			if (_retryCount != 0)
			{
				_retryCount = 0;
				e.Result = Result.Retry;
				return;
			}
			var processes = new List<string>();
			// Files arrive as pairs, an id at even indexes and a name at odd ones. Example:
			// "1234","app.exe" shows "app.exe (Process Id: 1234)". A pair with a blank id is
			// skipped, and a name that already contains the id is shown as it is.
			for (var i = 0; i < e.Files.Count; i += 2)
			{
				if (!string.IsNullOrWhiteSpace(e.Files[i]))
				{
					processes.Add(!e.Files[i + 1].Contains(e.Files[i]) ? string.Format("{0} (Process Id: {1})", e.Files[i + 1], e.Files[i]) : e.Files[i + 1]);
				}
			}
			var message = string.Join(Environment.NewLine, processes);
			var result = DialogUtils.ShowMessageBox(Caption, Resources.SetupWizardViewModel_OnExecuteFilesInUse_MessageHeader,
				string.Format(Resources.SetupWizardViewModel_OnExecuteFilesInUse_MessageTextFormat, message),
				MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
			// Abort stops the engine and Retry arms the silent retry. Ignore, or any other dialog
			// result, lets the engine continue.
			switch (result)
			{
				case DialogResult.Abort:
					e.Result = Result.Abort;
					break;
				case DialogResult.Retry:
					e.Result = Result.Retry;
					_retryCount++;
					break;
				default:
					e.Result = Result.Ignore;
					break;
			}
		}


		/// <summary>
		/// Sets every editable, visible feature with a failed test to Absent and raises
		/// FeaturesChanged once for each so views can uncheck it. This reads feature Tests, which
		/// RunTests fills at Detect.
		/// </summary>
		private void UnplanFailedFeatures()
		{
			var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
			if (package == null)
			{
				return;
			}
			var failedFeatures = package.Features.Where(x => x.Tests.Any(t => !t.Passed)).Where(x => x.IsEditable && x.IsVisible);
			foreach (var feature in failedFeatures)
			{
				feature.PlannedState = FeatureState.Absent;
				OnFeaturesChanged(new FeatureEventArgs(feature));
			}
		}

		/// <summary>
		/// After unplanning, any failing feature still planned Local is hidden or not editable.
		/// Such failures trigger a warning unless the run is silent, and they keep Next disabled
		/// through ValidateFeatures.
		/// </summary>
		protected void CheckFailedMandatoryFeatures()
		{
			UnplanFailedFeatures();
			if (!ValidateFeatures())
			{
				if (_bootstrapper.Command.Display != Display.None)
				{
					WarnFailedFeatures();
				}
			}
			UpdateState();
		}

		public event EventHandler<FeatureEventArgs> FeaturesChanged;
		/// <summary>
		/// Raised once for each feature that UnplanFailedFeatures switches to Absent.
		/// </summary>
		private void WarnFailedFeatures()
		{
			var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
			if (package != null)
			{
				// Each failing Local feature contributes its failed test messages, and both levels
				// are separated by blank lines.
				DialogUtils.ShowError(
						string.Join(Environment.NewLine + Environment.NewLine,
							package.Features.Where(x => x.PlannedState == FeatureState.Local && x.Tests.Any(t => !t.Passed)).Select(f =>
								 string.Join(Environment.NewLine + Environment.NewLine, f.Tests.Where(x => !x.Passed).Select(x => x.Message)))).ToUi(),
						Resources.SetupWizardViewModel_Error_Header, Resources.SetupWizardViewModel_Error_Caption);
			}
		}

		/// <summary>
		/// Returns false with the failed package-level test messages joined by blank lines.
		/// Otherwise it returns true and sets the message to null.
		/// </summary>
		private bool ValidatePackage(out string message)
		{
			var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
			if (package != null)
			{
				if (package.Tests.Any(t => !t.Passed))
				{
					message = string.Join(Environment.NewLine + Environment.NewLine,
						package.Tests.Where(x => !x.Passed).Select(t => string.Join(Environment.NewLine + Environment.NewLine, new[] { t.Message })));
					return false;
				}
			}

			message = null;
			return true;
		}

		/// <summary>
		/// True when no feature planned Local has a failed test. Features already set to Absent are
		/// not checked.
		/// </summary>
		protected bool ValidateFeatures()
		{
			var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
			if (package != null)
			{
				return !package.Features.Any(x => x.PlannedState == FeatureState.Local && x.Tests.Any(t => !t.Passed));
			}
			return true;
		}

		#endregion

		#region Event Handlers

		void OnInstallProgress(object sender, InstallProgressEventArgs e)
		{
			// Out-of-range values become 0, not the nearest limit. Example: 120 is shown as 0, and
			// -1 also becomes 0.
			ProgressPercentage = (e.ProgressPercentage >= 0 && e.ProgressPercentage <= 100) ? e.ProgressPercentage : 0;
			OverallProgressPercentage = (e.OverallProgressPercentage >= 0 && e.OverallProgressPercentage <= 100) ? e.OverallProgressPercentage : 0;
			UpdateState();
			// Only the overall percentage is passed to the bootstrapper.
			_bootstrapper.NotifyProgress(OverallProgressPercentage);
		}

		void OnPhaseBegin(object sender, PhaseBeginEventArgs e)
		{
			// The files-in-use retry state is reset at each phase so that a Retry in one phase
			// cannot silence the first dialog of the next.
			_retryCount = 0;
			IsBusy = true;
			UpdateState();
		}

		/// <summary>
		/// Two message formats exist, both filled with the installed edition. The second is used
		/// when the new package's edition equals one fixed name, compared without regard to case.
		/// </summary>
		private string GetAnotherOemIsInstalledMessage()
		{
			if (String.Compare(PackageInfo.Edition, "Privaza CORTROL", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return (string.Format(Resources.SetupWizardViewModel_Message_AnotherOemInstalled_Format2, InstalledPackageInfo.Edition)).ToUi();
			}
			else
			{
				return (string.Format(Resources.SetupWizardViewModel_Message_AnotherOemInstalled_Format, InstalledPackageInfo.Edition)).ToUi();
			}
		}

		void OnPhaseComplete(object sender, PhaseCompletedEventArgs e)
		{
			// Phase and Status are recorded for every phase, so a later phase overwrites the
			// Detect status. OnClosed may also replace the status when the wizard is closed.
			Phase = e.Phase;
			Status = (MsiExitCode)e.Status;
			switch (e.Phase)
			{
				case Phase.Detect:
					// Runs before the checks below, so installed package info from the engine's
					// detection is in place for the comparisons.
					UpdateComponents();

					// Tests are skipped only for a silent uninstall. Every other run fills the
					// package and feature tests and rebuilds the feature tree.
					if (!(_bootstrapper.Command.Display == Display.None && _bootstrapper.Command.Action == LaunchAction.Uninstall))
					{
						RunTests();
					}
					string message;
					// For an uninstall, the only error raised here is product-not-installed, which
					// needs both no installed package info and no installed bundle.
					if (_bootstrapper.Command.Action == LaunchAction.Uninstall)
					{
						if (InstalledPackageInfo == null && !_isWixBundleInstalled)
						{
							ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_ProductNotInstalled;
							ErrorMessage = (Resources.SetupWizardViewModel_MessageCaption_ProductNotInstalled.ToUi());
							ErrorHeader = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							Status = MsiExitCode.ERROR_PRODUCT_UNINSTALLED;
							WizardFlow = SetupWizard.WizardFlow.UnableToInstall;
						}
					}
					else if (!ValidatePackage(out message) && WizardFlow != SetupWizard.WizardFlow.Uninstall && WizardFlow != SetupWizard.WizardFlow.UnableToInstall)
					{
						ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
						ErrorMessage = (message.ToUi());
						ErrorHeader = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
						Status = MsiExitCode.ERROR_INSTALL_FAILURE;
						WizardFlow = SetupWizard.WizardFlow.UnableToInstall;
					}
					else if (_isWixBundleInstalled)
					{
						if (WizardFlow != SetupWizard.WizardFlow.Uninstall && WizardFlow != SetupWizard.WizardFlow.UnableToInstall)
						{
							WizardFlow = SetupWizard.WizardFlow.Modify;
						}
					}
					else if (InstalledPackageInfo != null)
					{
						if (InstalledPackageInfo.Edition != PackageInfo.Edition && !CrossOEMUpgradeAllowed)
						{
							ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							ErrorMessage = (GetAnotherOemIsInstalledMessage());
							ErrorHeader = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							WizardFlow = SetupWizard.WizardFlow.UnableToInstall;
						}
						else if (InstalledPackageInfo.PackageType != PackageInfo.PackageType)
						{
							ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							ErrorMessage = (Resources.SetupWizardViewModel_Message_AnotherEditionInstalled.ToUi());
							ErrorHeader = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							WizardFlow = SetupWizard.WizardFlow.UnableToInstall;
						}
						else if (InstalledPackageInfo.Platform != PackageInfo.Platform)
						{
							ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							ErrorMessage = (Resources.SetupWizardViewModel_Message_IncompatiblePlatformInstalled.ToUi());
							ErrorHeader = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							WizardFlow = SetupWizard.WizardFlow.UnableToInstall;

						}
						else if (InstalledPackageInfo.MsiVersion > PackageInfo.MsiVersion)
						{
							ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							ErrorMessage = (Resources.SetupWizardViewModel_Message_NewerVersionInstalled.ToUi());
							ErrorHeader = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							WizardFlow = SetupWizard.WizardFlow.UnableToInstall;
						}
						else if (InstalledPackageInfo.MsiVersion == PackageInfo.MsiVersion)
						{
							ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							ErrorMessage = (Resources.SetupWizardViewModel_Message_AnotherVersionInstalled.ToUi());
							ErrorHeader = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							WizardFlow = SetupWizard.WizardFlow.UnableToInstall;
						}
						else if (InstalledPackageInfo.MsiVersion != null)
						{
							if (WizardFlow == SetupWizard.WizardFlow.Install || WizardFlow == SetupWizard.WizardFlow.ExistingDataInstall) WizardFlow = SetupWizard.WizardFlow.Upgrade;
						}

					}
					IsBusy = false;
					break;
				case Phase.Plan:
					// Plan succeeded and was started by PlanAndApply, so Apply begins without a
					// parent window handle and IsBusy stays true through Apply.
					if (e.Status == 0 && _applyAfterPlan)
					{
						_bootstrapper.Engine.Apply(IntPtr.Zero);
					}
					else
					{
						IsBusy = false;
					}
					break;
				case Phase.Apply:
					ApplyRestart = e.Restart;
					// Cleared so that a later Plan not started through PlanAndApply does not chain
					// into Apply.
					_applyAfterPlan = false;
					if (e.Restart == ApplyRestart.RestartRequired)
					{
						if (_bootstrapper.Command.Display != Display.None)
						{
							DialogUtils.ShowWarning(Caption, Resources.SetupWizardViewModel_OnRestartRequired_MessageHeader, Resources.SetupWizardViewModel_RebootRequiredToProceed_MessageText);
						}

					}
					IsBusy = false;
					// On success the wizard advances from the Installing or Uninstalling step to
					// the next step. Otherwise the engine status is turned into a system message
					// and the error-only flow replaces the steps.
					if (e.Status == 0)
					{
						ExecuteNextCommand();
					}
					else
					{
						ErrorCaption = Resources.SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
						ErrorMessage = GetMessage(e.Status);
						ErrorHeader = Resources.SetupWizardViewModel_Message_InstallationFailed.ToUi();
						WizardFlow = SetupWizard.WizardFlow.UnableToInstall;
					}
					break;
				default:
					break;
			}
			// Refreshes command availability after every phase, including the error cases that
			// replaced the flow.
			UpdateState();
		}

		string GetMessage(int hResult)
		{
			// Marshal.GetExceptionForHR maps a failure HRESULT to an exception whose Message is
			// the system text for that code.
			return Marshal.GetExceptionForHR(hResult).Message;
		}

		/// <summary>
		/// Three cases. With no installed info and the package installed, a full record copies the
		/// edition, type and platform of the new package. With no info and the state Present, only
		/// the version is recorded. With existing info and the state Present, only the version is
		/// refreshed.
		/// </summary>
		void UpdateComponents()
		{
			var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
			if (package == null)
			{
				return;
			}
			if (InstalledPackageInfo == null && package.IsInstalled)
			{
				InstalledPackageInfo = new PackageInfo { MsiVersion = package.InstalledVersion, Edition = PackageInfo.Edition, PackageType = PackageInfo.PackageType, Platform = PackageInfo.Platform };

			}
			else if (InstalledPackageInfo == null && package.State == PackageState.Present)
			{
				InstalledPackageInfo = new PackageInfo { MsiVersion = package.InstalledVersion };
			}
			else if (InstalledPackageInfo != null && package.State == PackageState.Present)
			{
				InstalledPackageInfo.MsiVersion = package.InstalledVersion;
			}
		}

		/// <summary>
		/// Package and feature tests run only while their Tests are null, so later calls reuse the
		/// earlier results. Features hidden from the tree are still tested.
		/// </summary>
		void RunTests()
		{
			var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
			if (package != null)
			{
				if (package.Tests == null)
				{
					package.Tests = _bootstrapper.RunTests(package.TestListType);
				}
			}
			// The tree is always cleared, so with no package it is left empty.
			using (_features.SuspendListChangedEvents(true))
			{
				_features.Clear();
				if (package == null) return;
				foreach (var feature in package.Features)
				{
					if (feature.IsVisible)
					{

						var treeListItem = new TreeListItem(feature.Id)
						{
							Text = string.Format(Resources.SetupWizardViewModel_TreeListItem_Text_Format, feature.Name.ToUi()),
							IsEnabled = feature.IsEditable
						};
						_features.Add(treeListItem);
					}
					if (feature.Tests == null)
					{
						feature.Tests = _bootstrapper.RunTests(feature.TestListType);
					}
				}
			}
		}

		/// <summary>
		/// Single throws when the id matches no feature or more than one. UpdateState then
		/// refreshes the ComponentSelection Next check.
		/// </summary>
		public void UpdateFeature(string id, bool isSelected)
		{
			var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
			if (package != null)
			{
				package.Features
					.Single(x => x.Id == id)
					.PlannedState = isSelected ? FeatureState.Local : FeatureState.Absent;
			}
			UpdateState();
		}

		public Feature GetFeature(string id)
		{
			var package = _bootstrapper.Packages.Single(x => x.IsInstallable);
			if (package == null)
			{
				return null;
			}
			// Throws when the id matches no feature or more than one, like UpdateFeature.
			return package.Features.Single(x => x.Id == id);
		}

		public void PlanAndApply(LaunchAction launchAction)
		{
			// Values are written to engine variables first so that Plan sees the user's folder,
			// locales and keep/ignore choices.
			FlushValues();

			_applyAfterPlan = true;
			// Planning is asynchronous: OnPhaseComplete starts Apply after Plan and moves to the
			// next step after Apply.
			_bootstrapper.Engine.Plan(launchAction);
		}

		#endregion
		public virtual void FlushValues()
		{
			_bootstrapper.Engine.StringVariables["INSTALLFOLDER"] = InstallFolder;
			_bootstrapper.Engine.NumericVariables["INSTALLLOCALE"] = InstallLocale;
			_bootstrapper.Engine.NumericVariables["LOCALE"] = Locale;
			_bootstrapper.Engine.NumericVariables["KEEPLICENSE"] = KeepLicense ? 1 : 0;
			_bootstrapper.Engine.NumericVariables["KEEPCONFIGURATION"] = KeepConfiguration ? 1 : 0;
			// IGNORELICENSE is 0 only when a valid license was detected and the user did not
			// ignore it. Example: ExistingData null gives 1.
			_bootstrapper.Engine.NumericVariables["IGNORELICENSE"] = CanExecuteUseExistingLicenseCommand(true) && !IgnoreExistingLicense ? 0 : 1;
			_bootstrapper.Engine.NumericVariables["IGNORECONFIGURATION"] = CanExecuteUseExistingConfigurationCommand(true) && !IgnoreExistingConfiguration ? 0 : 1;
			// A STARTSERVICES value the bootstrapper already holds wins. Otherwise it is 1 only
			// when a valid existing configuration will be used, and 0 with no ExistingData.
			_bootstrapper.Engine.NumericVariables["STARTSERVICES"] = _bootstrapper.Variables.TryGetValue("STARTSERVICES", out var result) ? (long)result : CanExecuteUseExistingConfigurationCommand(true) && !IgnoreExistingConfiguration ? 1 : 0;
		}

		protected virtual void OnFeaturesChanged(FeatureEventArgs e)
		{
			// The handler is copied to a local so that a subscriber removed between the check and
			// the call cannot cause a null invocation.
			var handler = FeaturesChanged;
			if (handler != null) handler(this, e);
		}

		protected override bool CanAutoForward()
		{
			// Auto-forwarding is held back while any engine phase is running.
			return !IsBusy && base.CanAutoForward();
		}

		protected override void OnClosed(ClosedEventArgs e)
		{
			// Closing without acceptance records the user-exit code and replaces any status set
			// earlier.
			if (!e.IsAccepted)
			{
				Status = MsiExitCode.ERROR_INSTALL_USEREXIT;
			}
			base.OnClosed(e);
		}
	}
}
