/*
 * Runs a WiX Burn bootstrapper application whose constructor subscribes handlers to the engine's
 * detect, plan, apply, cache, execute, register and error events. Run resets state, writes
 * accepted command-line overrides into engine variables and may open a progress channel to a host
 * process. It then pumps a Windows Forms message loop while Work drives detect, plan and apply,
 * either silently or through the setup wizard. Detect handlers build the shared _packages list and
 * its features from engine callbacks plus the WiX data read at construction, and the plan handler
 * hands each feature's PlannedState back to the engine. Once the loop ends, Run closes the
 * channel, copies log files and quits the engine with the computed exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Garvanex.Controls;
using Garvanex.Infrastructure;
using Garvanex.Infrastructure.Extensions;
using Garvanex.Infrastructure.Localization;
using Garvanex.Infrastructure.Security;
using Garvanex.Infrastructure.Services;
using Garvanex.Infrastructure.Setup;
using Garvanex.Infrastructure.Utililities;
using Garvanex.Resources;
using Install.Bootstrapper.Properties;
using Install.Bootstrapper.SetupWizard;
using Install.Bootstrapper.Wix;
using Install.Tests;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    /// <summary>
    /// Abstract base for bootstrapper applications. Work calls Initialize on whatever GetViewModel
    /// returns, so a subclass must override GetViewModel. With the null default that call throws,
    /// and Work's catch turns it into status 1627. Subclasses may also override Initialize,
    /// GetChannelFactory and OnCompleted.
    /// </summary>
    public abstract class DvrBootstrapperApplication : BootstrapperApplication
    {
        /// <summary>
        /// Maps a feature id to an ITestList type. DetectMsiFeature copies the matching type onto
        /// the Feature as TestListType. Initialize creates it empty.
        /// </summary>
        protected Dictionary<string, Type> KnownFeatureTests;

        /// <summary>
        /// Maps a package or feature id to a string that is run through ToUi and then used instead
        /// of the WixData display name or title. It is read by the detect handlers, so it must
        /// exist before detection starts.
        /// </summary>
        protected Dictionary<string, string> KnownNames;

        /// <summary>
        /// Maps a package id to an ITestList type. It is only consulted for the package whose id
        /// equals PackageId.
        /// </summary>
        protected Dictionary<string, Type> KnownPackageTests;

        /// <summary>
        /// Id of the package that DetectPackageBegin marks installable and names. Packages with any
        /// other id keep only their Id.
        /// </summary>
        public string PackageId;

        /// <summary>
        /// Volatile because engine callbacks set the phase on engine threads while other code reads
        /// CurrentPhase.
        /// </summary>
        private volatile Phase _currentPhase;
        /// <summary>
        /// Set by RequestCancel and cleared again by DetectBegin, PlanBegin and ApplyBegin. A
        /// request therefore only affects callbacks that arrive after the current phase has begun.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Filled by DetectPackageBegin in the order the engine reports packages. Later handlers
        /// look packages up with Single or SingleOrDefault by Id, so each id must appear once.
        /// </summary>
        private readonly List<Package> _packages = new List<Package>();
        /// <summary>
        /// Proxy created from _channelFactory; it stays null unless INSTALLMODE is 1 and a subclass
        /// supplies a factory.
        /// </summary>
        private IProgressNotificationService _progressNotificationService;
        private ChannelFactory<IProgressNotificationService> _channelFactory;
        private SetupWizardViewModel _viewModel;
        /// <summary>
        /// Overridable command-line values that ParseArgs accepted, typed as string, long, Version
        /// or SecureString.
        /// </summary>
        public Dictionary<string, object> Variables;

        public DvrBootstrapperApplication()
        {
            // WixData is read before any handler is attached because the detect and plan handlers
            // query it for package and feature metadata.
            WixData = WixData.Read();

            DetectBegin += Bootstrapper_DetectBegin;
            DetectPackageBegin += Bootstrapper_DetectPackageBegin;
            DetectPackageComplete += Bootstrapper_DetectPackageComplete;
            DetectMsiFeature += Bootstrapper_DetectMsiFeature;
            DetectComplete += Bootstrapper_DetectComplete;
            DetectForwardCompatibleBundle += Bootstrapper_DetectForwardCompatibleBundle;
            DetectPriorBundle += Bootstrapper_DetectPriorBundle;
            DetectRelatedBundle += Bootstrapper_DetectRelatedBundle;
            DetectRelatedMsiPackage += Bootstrapper_DetectRelatedMsiPackage;
            DetectUpdate += Bootstrapper_DetectUpdate;
            DetectUpdateBegin += Bootstrapper_DetectUpdateBegin;
            DetectUpdateComplete += Bootstrapper_DetectUpdateComplete;
            PlanBegin += Bootstrapper_PlanBegin;
            PlanComplete += Bootstrapper_PlanComplete;
            PlanPackageBegin += Bootstrapper_PlanPackageBegin;
            PlanPackageComplete += Bootstrapper_PlanPackageComplete;
            PlanMsiFeature += Bootstrapper_PlanMsiFeature;
            PlanRelatedBundle += Bootstrapper_PlanRelatedBundle;
            PlanCompatiblePackage += Bootstrapper_PlanCompatiblePackage;
            ApplyBegin += Bootstrapper_ApplyBegin;
            ApplyComplete += Bootstrapper_ApplyComplete;
            Progress += Bootstrapper_Progress;
            ExecuteBegin += Bootstrapper_ExecuteBegin;
            ExecuteProgress += Bootstrapper_ExecuteProgress;
            ExecuteComplete += Bootstrapper_ExecuteComplete;
            ExecutePackageBegin += Bootstrapper_ExecutePackageBegin;
            ExecutePackageComplete += Bootstrapper_ExecutePackageComplete;
            CacheAcquireProgress += Bootstrapper_CacheAcquireProgress;
            CacheAcquireBegin += Bootstrapper_CacheAcquireBegin;
            CacheAcquireComplete += Bootstrapper_CacheAcquireComplete;
            CacheVerifyBegin += Bootstrapper_CacheVerifyBegin;
            CacheVerifyComplete += Bootstrapper_CacheVerifyComplete;
            RegisterBegin += Bootstrapper_RegisterBegin;
            RegisterComplete += Bootstrapper_RegisterComplete;
            UnregisterBegin += Bootstrapper_UnregisterBegin;
            UnregisterComplete += Bootstrapper_UnregisterComplete;
            ExecuteMsiMessage += Bootstrapper_ExecuteMsiMessage;
            ExecuteFilesInUse += Bootstrapper_ExecuteFilesInUse;
            Error += Bootstrapper_Error;
            RestartRequired += Bootstrapper_RestartRequired;
        }

        public WixData WixData { get; private set; }

        public Phase CurrentPhase
        {
            get
            {
                return _currentPhase;
            }
            private set
            {
                _currentPhase = value;
            }
        }

        public long MinimumBytesRequired
        {
            // Sums the sizes of features planned Local that the user cannot deselect. Example:
            // features A (Local, not editable, 100), B (Local, editable, 50) and C (Absent, 30)
            // give 100 here and 150 from BytesRequired.
            get { return _packages.Sum(p => p.Features.Where(x => x.PlannedState == FeatureState.Local && !x.IsEditable).Sum(x => x.Size)); }
        }

        public long BytesRequired
        {
            // Total size of every feature currently planned Local, whether or not it is editable.
            get { return _packages.Sum(p => p.Features.Where(x => x.PlannedState == FeatureState.Local).Sum(x => x.Size)); }
        }

        public IList<Package> Packages
        {
            get { return _packages; }
        }

        public void RefreshStrings()
        {
            Dictionary<string, string> results = new Dictionary<string, string>
            {
                {
                    UiGlobals.Tag("ProductVersion"),
                    Engine.VersionVariables["WixBundleVersion"]
                        .ToString()
                },
                {
                    UiGlobals.Tag("ProductShortVersion"),
                    Engine.VersionVariables["WixBundleVersion"]
                        .ToString(3)
                },
                {
                    UiGlobals.Tag("FullProductName"),
                    Engine.StringVariables["FULLPRODUCTNAME"]
                }
            };
            // The invariant resource set is enumerated only to find key names, and only entries
            // whose value is a string are kept. Each value is then fetched again through
            // GetString, which looks it up for the current UI culture. Keys are compared ignoring
            // case, so two resource names that differ only in case would make ToDictionary throw.
            Dictionary<string, string> resx = Garvanex.Oem.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true)
                .ToDictionary().Where(x => x.Value is string).ToDictionary(x => UiGlobals.Tag(x.Key), x => Garvanex.Oem.ResourceManager.GetString(x.Key), StringComparer.OrdinalIgnoreCase);
            // Resource entries are merged after the three version and name tags have been added.
            results.AddFrom(resx);
            results.ExpandStrings();
            // Replaces the whole shared string table in one assignment.
            UiGlobals.Strings = results;
        }

        /// <summary>
        /// Called by a UI thread to request a cancel be performed when the current wix action returns.
        /// </summary>
        public void RequestCancel()
        {
            // The flag is only acted on by the register, cache acquire, execute, execute-package,
            // execute-progress and progress handlers, which answer the engine with Result.Cancel.
            _cancelRequested = true;
        }

        public void Log(string text, LogLevel logLevel = LogLevel.Standard, [System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = null)
        {
            // Prefixes the message with the caller's name. Handlers pass their own name
            // explicitly, so their log lines read "Bootstrapper_X: ...". A null name logs the text
            // unchanged.
            string message = (callerMemberName == null) ? text : string.Format("{0}: {1}", callerMemberName, text);
            Engine.Log(logLevel, message);
        }

        /// <summary>
        /// Gets the progress service when not null can be used to report upgrade progress to another process.
        /// </summary>
        /// <returns>The service when not null.</returns>
        protected virtual ChannelFactory<IProgressNotificationService> GetChannelFactory()
        {
            // The null default turns progress reporting off: Run skips channel creation and
            // NotifyProgress returns immediately.
            return null;
        }

        protected override void Run()
        {
            // Fallback exit code, used when Work never assigns status or when the outer catch
            // runs.
            var status = 1627;
            try
            {
                // Initialize runs first so the known-name and test dictionaries exist before Work
                // triggers detection.
                Initialize();
                Engine.Log(LogLevel.Verbose, "Running DvrBootstrapperApplication");
                Engine.Log(LogLevel.Verbose,
                    string.Format("PrivateBinPathProbe={0}", AppDomain.CurrentDomain.SetupInformation.PrivateBinPathProbe));
                // Overrides are written into engine variables before INSTALLMODE and the rest are
                // read below, so any accepted override is already in effect.
                Variables = ParseArgs();
                // A progress channel is only attempted when INSTALLMODE is 1. Any failure while
                // creating it is logged and ignored, leaving the service null.
                if (Engine.NumericVariables["INSTALLMODE"] == 1)
                {
                    try
                    {
                        _channelFactory = GetChannelFactory();
                        if (_channelFactory != null)
                        {
                            _progressNotificationService = _channelFactory.CreateChannel();
                            Engine.Log(LogLevel.Verbose, "Initialized ProgressNotificationService");
                        }
                    }
                    catch
                    {
                        Engine.Log(LogLevel.Verbose, "Failed to initialize ProgressNotificationService");
                    }
                }

                // An embedded uninstall run as part of an upgrade asks the packages to keep
                // license and configuration by setting these numeric variables. The TrySetValue
                // results are not checked.
                if (Command.Action == LaunchAction.Uninstall && Command.Display == Display.Embedded && Command.Relation == RelationType.Upgrade)
                {
                    Engine.NumericVariables.TrySetValue("KEEPLICENSE", 1);
                    Engine.NumericVariables.TrySetValue("KEEPCONFIGURATION", 1);
                }

                // Separate WinFormsSynchronizationContext ensures UI has a non-blocked scheduler (for safety).
                SynchronizationContext sync = new WindowsFormsSynchronizationContext();
                // Installing this context on the current thread makes the Post below queue onto
                // the message loop that Application.Run starts. Every await inside Work then
                // resumes on this same thread.
                SynchronizationContext.SetSynchronizationContext(sync);
                // The delegate runs once the loop starts pumping. The finally calls ExitThread
                // even when Work throws, so Application.Run returns and Run carries on.
                SynchronizationContext.Current.Post(async x =>
                {
                    try
                    {
                        status = await Work();
                    }
                    finally
                    {
                        Application.ExitThread();
                    }
                }, null);
                // Blocks this thread until Application.ExitThread ends the message loop.
                Application.Run();
                try
                {
                    // The factory is only closed while Opened or Opening. A close that times out
                    // falls back to Abort, and any other error here is swallowed so it cannot
                    // change the exit code.
                    if (_channelFactory != null && (_channelFactory.State == CommunicationState.Opened || _channelFactory.State == CommunicationState.Opening))
                    {
                        try { _channelFactory.Close(); }
                        catch (TimeoutException) { _channelFactory.Abort(); }
                    }
                }
                catch { }
                // Subclasses see the final status before the log copy and Engine.Quit.
                OnCompleted(status);
            }
            catch
            {
                // Any exception in the block above, including one from Initialize or ParseArgs,
                // forces the fallback exit code.
                status = 1627;
            }
            finally
            {
                try
                {

                    // Logs are copied only for non-uninstall runs whose view model reached the
                    // Apply phase. Any error here is swallowed so that Engine.Quit is still
                    // reached with the status.
                    if (Command.Action != LaunchAction.Uninstall && _viewModel.Phase == Phase.Apply)
                    {
                        CopyLogFiles();
                    }
                }
                catch { }
                Engine.Quit(status);
            }
        }

        protected virtual void OnCompleted(int status) { }

        protected virtual SetupWizardViewModel GetViewModel()
        {
            return null;
        }

        protected SetupWizardViewModel ViewModel
        {
            get { return _viewModel; }
        }

        /// <summary>
        /// Drives one full session and returns the exit code for Engine.Quit. Each engine phase
        /// runs on a pool thread through Task.Run while the awaits come back to the UI thread, so
        /// wizard windows opened by StartWizard stay responsive.
        /// </summary>
        private async Task<int> Work()
        {
            // Strings are refreshed first so UiGlobals.Strings is populated before the view model
            // is created and initialized.
            RefreshStrings();
            try
            {
                _viewModel = GetViewModel();
                _viewModel.Initialize(this);
                int result;
                // When the view model decides installation is impossible, no detect runs. The
                // wizard is shown to explain this unless the run is silent, and the result then
                // comes from the view model's Status and Phase.
                if (_viewModel.WizardFlow == WizardFlow.UnableToInstall)
                {
                    Engine.Log(LogLevel.Standard, "Unable to install");
                    if (Command.Display != Display.None) { Helpers.StartWizard(_viewModel); }
                }
                else
                {
                    // The manager runs each engine phase synchronously and exposes its outcome
                    // through Status, which is compared with HR_SOK before moving on to the next
                    // phase.
                    BootstrapperSynchronousManager synchronousManager = new BootstrapperSynchronousManager(this);
                    await Task.Run(() =>
                    {
                        synchronousManager.Detect();
                    });
                    // ********
                    // FORCE UNINSTALL
                    // ********
                    if (Command.Action == LaunchAction.Uninstall &&
                            Command.Display == Display.Embedded &&
                            Command.Relation == RelationType.Upgrade)
                    {
                        // This flow shows no UI. The flow is forced to Uninstall and the view
                        // model's values are flushed before planning, so Plan sees them.
                        _viewModel.WizardFlow = WizardFlow.Uninstall;
                        _viewModel.FlushValues();
                        await Task.Run(() =>
                        {
                            synchronousManager.Plan(Command.Action);
                        });
                        // Apply is only started when Plan reported HR_SOK; otherwise the view
                        // model's status decides the result.
                        if (synchronousManager.Status == UiGlobals.HR_SOK)
                        {
                            await Task.Run(() =>
                            {
                                synchronousManager.Apply();
                            });
                        }
                    }
                    else if (Command.Display == Display.None)
                    {
                        if (_viewModel.WizardFlow != WizardFlow.UnableToInstall)
                        {
                            // Silent run: values are flushed, then the command-line action is
                            // planned and, if planning succeeds, applied, all without showing the
                            // wizard.
                            _viewModel.FlushValues();
                            await Task.Run(() =>
                            {
                                synchronousManager.Plan(Command.Action);
                            });
                            if (synchronousManager.Status == UiGlobals.HR_SOK)
                            {
                                await Task.Run(() =>
                                {
                                    synchronousManager.Apply();
                                });
                            }
                        }
                    }
                    else
                    {
                        // Passive display turns on automatic, forward-only navigation before the
                        // wizard starts, so the pages advance without user input.
                        if (Command.Display == Display.Passive)
                        {
                            _viewModel.IsAutoForward = true;
                            _viewModel.IsForwardOnly = true;
                            _viewModel.AutoForward();
                        }
                        Helpers.StartWizard(_viewModel);
                    }
                }
                // Maps the view model's outcome to an exit code. A success status that never
                // reached Apply becomes 1627. In Apply, a pending or initiated restart replaces
                // the status with the matching reboot code; these two checks do not look at the
                // status, so they apply even when it was not HR_SOK.
                result = (int)_viewModel.Status;
                if (result == UiGlobals.HR_SOK && _viewModel.Phase != Phase.Apply)
                {
                    result = 1627;
                }
                else if (_viewModel.Phase == Phase.Apply && _viewModel.ApplyRestart == ApplyRestart.RestartRequired)
                {
                    result = UiGlobals.ERROR_SUCCESS_REBOOT_REQUIRED;
                }
                else if (_viewModel.Phase == Phase.Apply && _viewModel.ApplyRestart == ApplyRestart.RestartInitiated)
                {
                    result = UiGlobals.ERROR_SUCCESS_REBOOT_INITIATED;
                }
                return result;
            }
            catch (Exception e)
            {
                // Any exception from the view model or the phases is logged and mapped to the
                // fallback exit code instead of escaping the posted delegate.
                Log(e.ToString(), LogLevel.Error);
                return 1627;
            }
        }

        /// <summary>
        /// Called at the start of the Run bootstrapper application method.
        /// </summary>
        protected virtual void Initialize()
        {
            // Sets the default dialog icon and resets PackageId and the three lookup dictionaries
            // to empty. Run calls this before anything reads them.
            UiGlobals.DefaultDialogIcon = Resources.install_256x256;

            PackageId = "";
            KnownNames = new Dictionary<string, string>();
            KnownFeatureTests = new Dictionary<string, Type>();
            KnownPackageTests = new Dictionary<string, Type>();
        }

        protected void LaunchTargetApplication(string workingDirectory)
        {
            try
            {
                string launchTarget;
                // Nothing is launched when the LaunchTarget variable is missing or blank.
                if (!Engine.StringVariables.TryGetValue("LaunchTarget", out launchTarget)) { return; }
                if (String.IsNullOrWhiteSpace(launchTarget)) { return; }

                // FormatString expands variable references, and the result is checked again
                // because an expansion can produce an empty string.
                launchTarget = Engine.FormatString(launchTarget);
                if (String.IsNullOrWhiteSpace(launchTarget)) { return; }

                Log(string.Format("LaunchTarget = {0}", launchTarget), LogLevel.Standard, "LaunchTargetApplication");
                string args = "";
                // A silent bundle run passes /quiet to the launched program; otherwise it gets no
                // arguments.
                if (Command.Display == Display.None)
                {
                    args = "/quiet";
                }

                var psi = new System.Diagnostics.ProcessStartInfo(launchTarget, args)
                {
                    WorkingDirectory = workingDirectory
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception e)
            {
                // Launch failures are only logged; the caller is never told.
                Log(e.ToString(), LogLevel.Error, "LaunchTargetApplication");
            }
        }

        /// <summary>
        /// Creates the test list through the type's parameterless constructor and runs each test in
        /// order. Only tests whose Run returned without throwing are in the result. A null type, or
        /// one that is not an ITestList, gives an empty list.
        /// </summary>
        public IList<ITest> RunTests(Type testListType)
        {
            List<ITest> results = new List<ITest>();
            try
            {
                IList<ITest> tests = null;
                if (testListType != null)
                {
                    ITestList testList = Activator.CreateInstance(testListType) as ITestList;
                    if (testList != null)
                    {
                        tests = testList.Tests;
                    }
                }
                if (tests != null)
                {
                    foreach (ITest test in tests)
                    {
                        try
                        {
                            // A test that throws is logged with its title and left out of the
                            // results, and the remaining tests still run.
                            test.Run();
                            results.Add(test);
                        }
                        catch (Exception e)
                        {
                            Log(
                                string.Format("Error running test {0}:  {1} {2} {3}", test.Title, e.HResult, e.Message, e.StackTrace), LogLevel.Error, "RunTests");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failure to create the test list or read its Tests is logged and yields whatever
                // results were gathered, which is none at that point.
                Log(
                    string.Format("Error loading tests {0}:  {1} {2} {3}", testListType, e.HResult, e.Message, e.StackTrace), LogLevel.Error, "RunTests");
            }
            return results;
        }

        /// <summary>
        /// Notifies any attached host processes of the current (overall) progress out of 100%.
        /// </summary>
        /// <param name="progress">Progress out of 100%.</param>
        public void NotifyProgress(int progress)
        {
            try
            {
                // Without a channel this is a no-op. Any error from the remote call is swallowed
                // and the install continues.
                if (_progressNotificationService == null) { return; }
                _progressNotificationService.NotifyProgress(progress, null);
            }
            catch
            { }
        }

        private void Bootstrapper_DetectUpdateComplete(object sender, DetectUpdateCompleteEventArgs e)
        {
            Log(string.Format("UpdateLocation={0} Status={1}", e.UpdateLocation, e.Status), LogLevel.Standard, "Bootstrapper_DetectUpdateComplete");
        }

        private void Bootstrapper_DetectUpdateBegin(object sender, DetectUpdateBeginEventArgs e)
        {
            Log(string.Format("UpdateLocation={0}", e.UpdateLocation), LogLevel.Standard, "Bootstrapper_DetectUpdateBegin");
        }

        private void Bootstrapper_DetectUpdate(object sender, DetectUpdateEventArgs e)
        {
            Log(
                string.Format("Title={0} Version={1} ContentType={2} Size={3} Summary={4}", e.Title, e.Version, e.ContentType, e.Size, e.Summary), LogLevel.Standard, "Bootstrapper_DetectUpdate");
        }

        private void Bootstrapper_DetectForwardCompatibleBundle(object sender, DetectForwardCompatibleBundleEventArgs e)
        {
            Log(string.Format("BundleId={0} Version={1} RelationType={2} PerMachine={3} BundleTag={4}", e.BundleId, e.Version, e.RelationType, e.PerMachine, e.BundleTag), LogLevel.Standard, "Bootstrapper_DetectForwardCompatibleBundle");
        }

        private void Bootstrapper_DetectPriorBundle(object sender, DetectPriorBundleEventArgs e)
        {
            Log(string.Format("BundleId={0}", e.BundleId), LogLevel.Standard, "Bootstrapper_DetectPriorBundle");
        }

        private void Bootstrapper_UnregisterComplete(object sender, UnregisterCompleteEventArgs e)
        {
            Log(string.Empty, LogLevel.Standard, "Bootstrapper_UnregisterComplete");
        }

        private void Bootstrapper_UnregisterBegin(object sender, UnregisterBeginEventArgs e)
        {
            Log(string.Empty, LogLevel.Standard, "Bootstrapper_UnregisterBegin");
        }

        private void Bootstrapper_RestartRequired(object sender, RestartRequiredEventArgs e)
        {
            Log(string.Format("Restart={0}", e.Restart), LogLevel.Standard, "Bootstrapper_RestartRequired");
        }

        private void Bootstrapper_PlanCompatiblePackage(object sender, PlanCompatiblePackageEventArgs e)
        {
            Log(string.Format("PackageId={0} State={1}", e.PackageId, e.State), LogLevel.Standard, "Bootstrapper_PlanCompatiblePackage");
        }

        private void Bootstrapper_PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            Log(string.Format("BundleId={0} State={1}", e.BundleId, e.State), LogLevel.Standard, "Bootstrapper_PlanRelatedBundle");
            // Every related bundle, whatever state the engine proposes, is requested Absent in the
            // plan.
            e.State = RequestState.Absent;
        }

        private void Bootstrapper_DetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            Log(string.Format("ProductCode={0} PackageId={1} Version={2} Operation={3} PerMachine={4}", e.ProductCode, e.PackageId, e.Version, e.Operation, e.PerMachine), LogLevel.Standard, "Bootstrapper_DetectRelatedMsiPackage");
            // The package must already have been added by DetectPackageBegin. A related package id
            // that is not in _packages is logged and ignored.
            Package relatedPackage = _packages.SingleOrDefault(x => x.Id == e.PackageId);
            if (relatedPackage == null)
            {
                Log(string.Format("Related package {0} is not recognized - skipping it.", e.PackageId), LogLevel.Standard, "Bootstrapper_DetectRelatedMsiPackage");
                return;
            }

            // Records what the engine found already installed; DetectPackageComplete later uses
            // IsInstalled and InstalledFeatures.
            relatedPackage.IsInstalled = true;
            relatedPackage.InstalledProductCode = e.ProductCode;
            relatedPackage.InstalledPerMachine = e.PerMachine;
            relatedPackage.Operation = e.Operation;
            relatedPackage.InstalledVersion = e.Version;
            // For a major upgrade the old product's features are read through the Windows
            // Installer API. If that product is not actually installed, the method returns with
            // InstalledFeatures left as it was.
            if (e.Operation == RelatedOperation.MajorUpgrade)
            {
                ProductInstallation pi = new ProductInstallation(e.ProductCode);
                if (!pi.IsInstalled)
                {
                    Log(
                        string.Format("Migrating Package {0}, which is not installed, so marking it and it's features as Absent",
                            e.PackageId), LogLevel.Debug, "Bootstrapper_DetectRelatedMsiPackage");
                    return;
                }
                Log(
                    string.Format("Migrating features for MajorUpgrade of Package {0}",
                        e.PackageId), LogLevel.Standard, "Bootstrapper_DetectRelatedMsiPackage");
                foreach (FeatureInstallation feature in pi.Features)
                {
                    Log(
                        string.Format("Migrating feature {1} of Package {0} with state {2}.",
                            e.PackageId, feature.FeatureName, feature.State), LogLevel.Standard, "Bootstrapper_DetectRelatedMsiPackage");

                    // Each old feature keeps only its name and mapped state. DetectPackageComplete
                    // carries that state over to the feature with the same id in the new package.
                    Feature installedFeature = new Feature
                    {
                        Id = feature.FeatureName,
                        DetectedState = feature.State.ToFeatureState()
                    };
                    relatedPackage.InstalledFeatures.Add(installedFeature);
                }
            }
        }

        private void Bootstrapper_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            Log(string.Format("ProductCode={0} Version={1} RelationType={2} Operation={3} PerMachine={4} BundleTag={5}", e.ProductCode, e.Version, e.RelationType, e.Operation, e.PerMachine, e.BundleTag), LogLevel.Standard, "Bootstrapper_DetectRelatedBundle");
        }

        private void Bootstrapper_ExecuteFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
        {
            List<string> details = new List<string>();
            // Files holds pairs, read two at a time. The even entry is shown as the process id and
            // the odd entry as the description. A pair with a blank even entry is skipped.
            // Example: "1234", "app.exe" yields "app.exe (Process Id: 1234)", while a description
            // that already contains "1234" is used as is.
            for (int i = 0; i < e.Files.Count; i += 2)
            {
                if (!string.IsNullOrWhiteSpace(e.Files[i]))
                {
                    details.Add(!e.Files[i + 1].Contains(e.Files[i])
                        ? string.Format("{0} (Process Id: {1})", e.Files[i + 1], e.Files[i])
                        : e.Files[i + 1]);
                }
            }
            Log(string.Format("PackageId={0} Files={1}", e.PackageId,
                (e.Files != null ? string.Join(Environment.NewLine, details) : string.Empty)), LogLevel.Standard, "Bootstrapper_ExecuteFilesInUse");
        }

        private void Bootstrapper_PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            Log(string.Format("PackageId={0} State={1}", e.PackageId, e.State), LogLevel.Standard, "Bootstrapper_PlanPackageBegin");
        }

        private void Bootstrapper_PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            Log(string.Format("PackageId={0} Status={1} State={2} Requested={3} Execute={4} Rollback={5}", e.PackageId, e.Status, e.State, e.Requested, e.Execute, e.Rollback), LogLevel.Standard, "Bootstrapper_PlanPackageComplete");
        }

        private void Bootstrapper_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            Log(string.Format("PackageId={0} MessageType={1} DisplayParameters={2} Message={3}", e.PackageId, e.MessageType, e.DisplayParameters, e.Message), LogLevel.Standard, "Bootstrapper_ExecuteMsiMessage");
        }

        private void Bootstrapper_CacheVerifyComplete(object sender, CacheVerifyCompleteEventArgs e)
        {
            Log(string.Format("PackageId={0} PayloadId={1} Status={2}", e.PackageId, e.PayloadId, e.Status), LogLevel.Standard, "Bootstrapper_CacheVerifyComplete");
        }

        private void Bootstrapper_CacheVerifyBegin(object sender, CacheVerifyBeginEventArgs e)
        {
            Log(string.Format("PackageId={0} PayloadId={1}", e.PackageId, e.PayloadId), LogLevel.Standard, "Bootstrapper_CacheVerifyBegin");
        }

        private void Bootstrapper_Error(object sender, global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            Log(string.Format("Bootstrapper_Error PackageId={0} ErrorType={1} ErrorCode={2} ErrorMessage={3}", e.PackageId, e.ErrorType, e.ErrorCode, e.ErrorMessage), LogLevel.Error, "Bootstrapper_Error");
        }

        private void Bootstrapper_RegisterComplete(object sender, RegisterCompleteEventArgs e)
        {
            Log(string.Format("Status={0}", e.Status), LogLevel.Standard, "Bootstrapper_RegisterComplete");
        }

        private void Bootstrapper_RegisterBegin(object sender, RegisterBeginEventArgs e)
        {
            Log(string.Empty, LogLevel.Standard, "Bootstrapper_RegisterBegin");
            // A pending cancel request is turned into Result.Cancel so the engine stops at
            // registration.
            if (_cancelRequested) { e.Result = Result.Cancel; }
        }

        private void Bootstrapper_CacheAcquireComplete(object sender, CacheAcquireCompleteEventArgs e)
        {
            Log(string.Format("PackageOrContainerId={0} PayloadId={1}", e.PackageOrContainerId, e.PayloadId), LogLevel.Standard, "Bootstrapper_CacheAcquireComplete");
        }

        private void Bootstrapper_CacheAcquireBegin(object sender, CacheAcquireBeginEventArgs e)
        {
            Log(string.Format("PackageOrContainerId={0} PayloadId={1} Operation={2} Source={3}", e.PackageOrContainerId, e.PayloadId, e.Operation, e.Source), LogLevel.Standard, "Bootstrapper_CacheAcquireBegin");
            // Cancel is checked at the start of each acquisition, and below on every progress
            // callback as well.
            if (_cancelRequested) { e.Result = Result.Cancel; }
        }

        private void Bootstrapper_CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            Log(string.Format("PackageOrContainerId={0} PayloadId={1} OverallPercentage={2} Progress={3} Total={4}", e.PackageOrContainerId, e.PayloadId, e.OverallPercentage, e.Progress, e.Total), LogLevel.Debug, "Bootstrapper_CacheAcquireProgress");
            if (_cancelRequested) { e.Result = Result.Cancel; }
        }

        private void Bootstrapper_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            Log(string.Format("PackageId={0} ShouldExecute={1}", e.PackageId, e.ShouldExecute), LogLevel.Standard, "Bootstrapper_ExecutePackageBegin");
            // Cancel requested from the UI stops the engine before the next package executes.
            if (_cancelRequested) { e.Result = Result.Cancel; }
        }

        private void Bootstrapper_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            Log(string.Format("PackageId={0} Status={1} Restart={2}", e.PackageId, e.Status, e.Restart), LogLevel.Standard, "Bootstrapper_ExecutePackageComplete");
        }

        private void Bootstrapper_ExecuteComplete(object sender, ExecuteCompleteEventArgs e)
        {
            Log(string.Format("Status={0}", e.Status), LogLevel.Standard, "Bootstrapper_ExecuteComplete");
        }

        private void Bootstrapper_ExecuteBegin(object sender, ExecuteBeginEventArgs e)
        {
            Log(string.Format("PackageCount={0}", e.PackageCount), LogLevel.Standard, "Bootstrapper_ExecuteBegin");
            if (_cancelRequested) { e.Result = Result.Cancel; }
        }

        private void Bootstrapper_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            Log(string.Format("PackageId={0} ProgressPercentage={1} OverallPercentage={2}", e.PackageId, e.ProgressPercentage, e.OverallPercentage), LogLevel.Debug, "Bootstrapper_ExecuteProgress");
            if (_cancelRequested) { e.Result = Result.Cancel; }
        }

        private void Bootstrapper_Progress(object sender, ProgressEventArgs e)
        {
            Log(string.Format("ProgressPercentage={0} OverallPercentage={1}", e.ProgressPercentage, e.OverallPercentage), LogLevel.Standard, "Bootstrapper_Progress");
            if (_cancelRequested) { e.Result = Result.Cancel; }
        }

        private void Bootstrapper_DetectPackageBegin(object sender, DetectPackageBeginEventArgs e)
        {
            Log(string.Format("PackageId={0}", e.PackageId), LogLevel.Standard, "Bootstrapper_DetectPackageBegin");
            // Every detected package gets an entry. Only the one whose id equals PackageId also
            // gets a display name, IsInstallable and a package test type, and only when WixData
            // lists it.
            Package package = new Package { Id = e.PackageId };
            if (e.PackageId == PackageId)
            {
                WixPackage p = WixData.WixPackages.FirstOrDefault(x => x.Package == e.PackageId);
                if (p != null)
                {
                    string knownName;
                    package.Name = KnownNames.TryGetValue(p.Package, out knownName) ? knownName.ToUi() : p.DisplayName;
                    package.IsInstallable = true;
                    // Set test type by known id
                    Type type;
                    if (KnownPackageTests.TryGetValue(p.Package, out type))
                    {
                        package.TestListType = type;
                    }
                }
            }
            _packages.Add(package);
        }

        private void Bootstrapper_PlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
        {
            Log(string.Format("PackageId={0} FeatureId={1} State={2}", e.PackageId, e.FeatureId, e.State), LogLevel.Standard, "Bootstrapper_PlanMsiFeature");
            // Replaces the engine's proposed feature state with PlannedState, which was seeded
            // during detect and may since have been changed by the wizard. Single throws if the
            // package or feature was not recorded during detect.
            Feature feature = _packages.Single(x => x.Id == e.PackageId).Features.Single(x => x.Id == e.FeatureId);
            e.State = feature.PlannedState;
            Log(string.Format("PackageId={0} FeatureId={1} State={2}", e.PackageId, e.FeatureId, e.State), LogLevel.Standard, "Bootstrapper_PlanMsiFeature");
        }

        private void Bootstrapper_DetectMsiFeature(object sender, DetectMsiFeatureEventArgs e)
        {
            Log(string.Format("PackageId={0} FeatureId={1} State={2}", e.PackageId, e.FeatureId, e.State), LogLevel.Standard, "Bootstrapper_DetectMsiFeature");
            // Features are attached to a package that DetectPackageBegin already added; Single
            // throws otherwise.
            Package package = _packages.Single(x => x.Id == e.PackageId);
            // Detected and planned state both start as the engine's state. DetectPackageComplete
            // may later change PlannedState for packages that are not Present.
            Feature feature = new Feature
            {
                Id = e.FeatureId,
                DetectedState = e.State,
                PlannedState = e.State
            };
            Wix.WixFeature wf = WixData.WixFeatures.FirstOrDefault(x => x.Package == e.PackageId && x.Feature == e.FeatureId);

            if (wf != null)
            {
                string knownName;
                feature.Name = KnownNames.TryGetValue(wf.Feature, out knownName) ? knownName.ToUi() : wf.Title;
                long size;
                // A size that does not parse leaves the feature's default size, which then counts
                // toward nothing in BytesRequired.
                if (long.TryParse(wf.Size, out size)) { feature.Size = size; }
                int display;
                // Display that is "0" or does not parse gives 0, so the feature is hidden.
                // Example: Display "2" makes it visible.
                int.TryParse(wf.Display, out display);
                feature.IsVisible = display != 0;
                int attributesInt;
                // Attributes that do not parse become 0, which has no flags set, so the feature
                // stays editable.
                int.TryParse(wf.Attributes, out attributesInt);
                WixFeatureAttributes attributes = (WixFeatureAttributes)attributesInt;
                // A feature whose attributes forbid Absent in the UI cannot be deselected, and
                // that is what MinimumBytesRequired counts.
                feature.IsEditable = !attributes.HasAnyFlag(WixFeatureAttributes.UiDisallowAbsent);
                // Set test type by known id
                Type type;
                if (KnownFeatureTests.TryGetValue(wf.Feature, out type))
                {
                    feature.TestListType = type;
                }
            }
            package.Features.Add(feature);
        }

        private void Bootstrapper_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            Log(string.Format("PackageId={0} State={1}", e.PackageId, e.State), LogLevel.Standard, "Bootstrapper_DetectPackageComplete");
            // Planned states are recomputed only for packages listed in WixData that are not
            // Present. A Present package keeps PlannedState equal to its detected state from
            // DetectMsiFeature.
            Package package = _packages.Single(x => x.Id == e.PackageId);
            package.State = e.State;
            if (WixData.WixPackages.Any(x => x.Package == e.PackageId) && package.State != PackageState.Present)
            {
                foreach (Feature feature in package.Features)
                {
                    Wix.WixFeature wf = WixData.WixFeatures.FirstOrDefault(x => x.Package == e.PackageId && x.Feature == feature.Id);
                    if (wf != null)
                    {
                        int attributesInt;
                        int.TryParse(wf.Attributes, out attributesInt);
                        WixFeatureAttributes attributes = (WixFeatureAttributes)attributesInt;
                        // A feature that may not be Absent is always planned Local, before any
                        // earlier installation is considered.
                        if (attributes.HasFlag(WixFeatureAttributes.UiDisallowAbsent))
                        {
                            feature.PlannedState = FeatureState.Local;
                        }
                        else
                        {
                            // For an upgrade, a state recorded from the old product wins, unless
                            // it is Unknown. Example: old feature Absent gives Absent, even when
                            // the new feature favors Local.
                            if (package.IsInstalled)
                            {
                                var installedFeature = package.InstalledFeatures.FirstOrDefault(x => x.Id == feature.Id);
                                if (installedFeature != null && installedFeature.DetectedState != FeatureState.Unknown)
                                {
                                    feature.PlannedState = installedFeature.DetectedState;
                                    continue;
                                }
                            }
                            // A newly absent feature is planned by its favor flags, checked in the
                            // order Local, Source, Advertise, and defaults to Local. Example:
                            // FavorSource alone gives Source.
                            if (feature.DetectedState == FeatureState.Absent)
                            {
                                if (attributes.HasFlag(WixFeatureAttributes.FavorLocal))
                                {
                                    feature.PlannedState = FeatureState.Local;
                                }
                                else if (attributes.HasFlag(WixFeatureAttributes.FavorSource))
                                {
                                    feature.PlannedState = FeatureState.Source;
                                }
                                else if (attributes.HasFlag(WixFeatureAttributes.FavorAdvertise))
                                {
                                    feature.PlannedState = FeatureState.Advertised;
                                }
                                else
                                {
                                    feature.PlannedState = FeatureState.Local;
                                }
                            }
                            else
                            {
                                // A feature that is already present in some state keeps that
                                // state.
                                feature.PlannedState = feature.DetectedState;
                            }
                        }
                    }
                }
            }
        }

        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            Log(string.Format("Status={0} Result={1} Restart={2}", e.Status, e.Result, e.Restart), LogLevel.Standard, "Bootstrapper_ApplyComplete");
            // Every phase-complete handler resets CurrentPhase to None, so the phase only reads
            // Detect, Plan or Apply while the engine is inside that phase.
            CurrentPhase = Phase.None;
        }

        private void Bootstrapper_ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            Log(string.Empty, LogLevel.Standard, "Bootstrapper_ApplyBegin");
            // Each phase-begin handler clears any earlier cancel request before the new phase
            // starts.
            _cancelRequested = false;
            CurrentPhase = Phase.Apply;
        }

        private void Bootstrapper_DetectBegin(object sender, DetectBeginEventArgs e)
        {
            Log(string.Format("PackageCount={0} Installed={1}", e.PackageCount, e.Installed), LogLevel.Standard, "Bootstrapper_DetectBegin");
            _cancelRequested = false;
            CurrentPhase = Phase.Detect;
        }

        private void Bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            Log(string.Format("Status={0}", e.Status), LogLevel.Standard, "Bootstrapper_DetectComplete");
            CurrentPhase = Phase.None;
        }

        private void Bootstrapper_PlanBegin(object sender, PlanBeginEventArgs e)
        {
            Log(string.Format("PackageCount={0}", e.PackageCount), LogLevel.Standard, "Bootstrapper_PlanBegin");
            _cancelRequested = false;
            CurrentPhase = Phase.Plan;
        }

        private void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            Log(string.Format("Status={0}", e.Status), LogLevel.Standard, "Bootstrapper_PlanComplete");
            CurrentPhase = Phase.None;
        }

        private void CopyLogFiles()
        {
            try
            {
                // Logs are copied into the formatted PROGRAMDATAFOLDER directory, and only if it
                // exists. A missing variable makes the indexer throw, and the catch below swallows
                // that.
                string configurationDirectory = Engine.FormatString(Engine.StringVariables["PROGRAMDATAFOLDER"]);
                if (string.IsNullOrWhiteSpace(configurationDirectory)) { return; }
                if (!System.IO.Directory.Exists(configurationDirectory)) { return; }
                foreach (WixPackage package in WixData.WixPackages)
                {
                    // Both the regular and the rollback log of every WixData package are copied,
                    // followed by the bundle's own log.
                    CopyLogFile(configurationDirectory, package.LogPathVariable);
                    CopyLogFile(configurationDirectory, package.RollbackLogPathVariable);
                }
                CopyLogFile(configurationDirectory, "WixBundleLog");
            }
            catch { }
        }

        private void CopyLogFile(
            [System.ComponentModel.Localizable(false)] string configurationDirectory,
            [System.ComponentModel.Localizable(false)] string variableName)
        {
            try
            {
                // Variables that are missing, blank after formatting, or that name a file that
                // does not exist are silently skipped.
                if (!Engine.StringVariables.Contains(variableName)) { return; }
                string logFile = Engine.StringVariables[variableName];
                logFile = Engine.FormatString(logFile);
                if (string.IsNullOrWhiteSpace(logFile)) { return; }
                if (!System.IO.File.Exists(logFile)) { return; }
                // The copy keeps only the file name. File.Copy without overwrite throws when the
                // destination already exists, and that is logged rather than raised.
                string copyFile = System.IO.Path.Combine(configurationDirectory, System.IO.Path.GetFileName(logFile));
                System.IO.File.Copy(logFile, copyFile);
            }
            catch (Exception e)
            {
                Log(string.Format("Exception Message={0} HResult={1} Source={2}", e.Message, e.HResult, e.Source), LogLevel.Error, "CopyLogFile");
            }
        }

        /// <summary>
        /// Accepts each command-line argument as name=value and applies it only when the name is a
        /// declared overridable variable. Accepted values are written into the engine and returned
        /// in a dictionary that is keyed by name.
        /// </summary>
        private Dictionary<string, object> ParseArgs()
        {
            var result = new Dictionary<string, object>();
            string[] args = Command.GetCommandLineArgs();
            foreach (string arg in args)
            {
                string variable;
                // The split stops at the first '=', so "A=b=c" gives name "A" and value "b=c". An
                // argument without '=' has a null value.
                var split = arg.Split(new[] { '=' }, 2);
                if (split.Length == 0) { continue; }
                variable = split[0];

                // Names not declared overridable in WixData are logged and ignored.
                if (WixData.WixOverridableVariables.All(x => x.Name != variable))
                {
                    Log(string.Format("Unable to set non overridable variable {0}", variable), LogLevel.Standard, "ParseArgs");
                    continue;
                }

                string value = split.Length > 1 ? split[1] : null;
                Type type;
                // A name missing from TypeMap is treated as a string.
                if (!WixVariables.TypeMap.TryGetValue(variable, out type))
                {
                    type = typeof(string);
                }
                // A value is only applied when the engine already holds a variable of the matching
                // kind; otherwise the argument is dropped without a log line.
                if (type == typeof(string) && Engine.StringVariables.Contains(variable))
                {
                    result.Add(variable, value);
                    TryUpdateVariable(Engine.StringVariables, variable, value);
                }
                else if (type == typeof(long) && Engine.NumericVariables.Contains(variable))
                {
                    long number;
                    // Unparsable numbers are logged and neither stored nor applied. Example:
                    // "X=12" sets 12, while "X=abc" is only logged.
                    if (long.TryParse(value, out number))
                    {
                        result.Add(variable, number);
                        TryUpdateVariable(Engine.NumericVariables, variable, number);
                    }
                    else
                    {
                        Log(string.Format("Unable to parse overridable variable value {0}={1}", variable, value), LogLevel.Error, "ParseArgs");
                    }
                }
                else if (type == typeof(Version) && Engine.VersionVariables.Contains(variable))
                {
                    Version v;
                    // Version.TryParse needs at least major.minor, so "3" is rejected while "3.1"
                    // is accepted.
                    if (Version.TryParse(value, out v))
                    {
                        result.Add(variable, v);
                        TryUpdateVariable(Engine.VersionVariables, variable, v);
                    }
                    else
                    {
                        Log(string.Format("Unable to parse overridable variable value {0}={1}", variable, value), LogLevel.Error, "ParseArgs");
                    }
                }
                else if (type == typeof(SecureString) && Engine.SecureStringVariables.Contains(variable))
                {
                    try
                    {
                        // Conversion errors for secure values are logged, and the variable is left
                        // unchanged.
                        SecureString secure = CredUiHelper.StringToSecureString(value);
                        result.Add(variable, secure);
                        TryUpdateVariable(Engine.SecureStringVariables, variable, secure);
                    }
                    catch (Exception e)
                    {
                        Log(string.Format("Unable to set overridable variable {0} {1} {2} {3}", variable, e.Message, e.HResult, e.StackTrace), LogLevel.Error, "ParseArgs");
                    }
                }
            }
            return result;
        }

        private bool TryUpdateVariable<T>(Engine.Variables<T> variables, string variable, T value)
        {
            try
            {
                // Writes through the engine's indexer for that variable kind. Any exception is
                // logged with the type name and reported as false instead of being raised.
                variables[variable] = value;
                Log(string.Format("Set overridable variable ({0}) {1}={2}", typeof(T).Name, variable, value), LogLevel.Standard, "TryUpdateVariable");
                return true;
            }
            catch (Exception e)
            {
                Log(
                    string.Format(
                        "Unable to set overridable variable ({0}) {1}={2} {3} {4} {5}", typeof(T).Name, variable, value, e.Message, e.HResult, e.StackTrace), LogLevel.Error, "TryUpdateVariable");
                return false;
            }
        }
    }
}
