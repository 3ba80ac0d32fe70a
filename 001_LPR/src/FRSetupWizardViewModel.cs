/*
 * Customises the shared setup wizard for this package: it finds the install folder, detects an
 * already installed package in the registry and builds the ordered list of wizard steps for each
 * kind of run. Detection works at two levels: the private GetInstalledPackageInfo reads one
 * registry view, and the public override calls it for the 32-bit and 64-bit views and picks the
 * better match. Each step in InitializeWizardFlow carries delegates that the base wizard calls to
 * enable Next, Previous and Cancel or to react when the step is entered. The Progress steps start
 * the bootstrapper with PlanAndApply, and their cancel handlers only request a cancel while the
 * install phase is running.
 */
namespace Install.LPRPackage
{
    using Garvanex.Infrastructure.Setup;
    using Garvanex.Infrastructure.Utililities;
    using Garvanex.Views.Wizards;
    using Install.Bootstrapper;
    using Install.Bootstrapper.SetupWizard;
    using Install.Tests;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Supplies overrides and step lists to SetupWizardViewModel; the _bootstrapper engine, the
    /// _steps list and the busy and validation members it uses all come from that base class.
    /// </summary>
    public class FRSetupWizardViewModel : SetupWizardViewModel
    {
        protected override ExistingData GetExistingData()
        {
            // The detector looks under the bootstrapper's PROGRAMDATAFOLDER variable, run through
            // FormatString so that any embedded variable references are expanded, and it also
            // receives the current PackageInfo.
            var existingData = new CmsExistingData();
            existingData.Detect(_bootstrapper.Engine.FormatString(_bootstrapper.Engine.StringVariables["PROGRAMDATAFOLDER"]), PackageInfo);

            return existingData;
        }

        /// <summary>
        /// Tries three sources in order and stops at the first non-empty result: the LPR registry
        /// key, then the bootstrapper INSTALLFOLDER variable, then TargetFolder combined with
        /// Manufacturer.
        /// </summary>
        protected override string GetInstallFolder()
        {
            string installFolder;
            // Reads the registry view that matches the target platform, so an x86 package does not
            // pick up a folder written by an x64 install; any platform other than x86 or x64 uses
            // the default view.
            var registryView = GetPlatform() == Platform.x86 ? RegistryView.Registry32 : GetPlatform() == Platform.x64 ? RegistryView.Registry64 : RegistryView.Default;

            //LPR 5.3 installfolder
            installFolder = Misc.GetRegistryValue<string>(RegistryHive.LocalMachine, @"SOFTWARE\CYTETIX\LuxRiot\LPR", "InstallFolder", registryView, null);

            // Contains is checked first so the variable is only read when the bundle actually
            // defines it.
            if (string.IsNullOrEmpty(installFolder) && _bootstrapper.Engine.StringVariables.Contains("INSTALLFOLDER"))
            {
                installFolder = _bootstrapper.Engine.StringVariables["INSTALLFOLDER"];
                // FormatString expands bootstrapper variable references in the stored value, so
                // the returned folder is a real path.
                installFolder = _bootstrapper.Engine.FormatString(installFolder);
}

            if (string.IsNullOrEmpty(installFolder))
            {
                // Last fallback; for example, a TargetFolder of "C:\Apps" and a Manufacturer of
                // "Acme" give "C:\Apps\Acme".
                installFolder = Path.Combine(TargetFolder, Manufacturer);
            }

            return installFolder;
        }

        /// <summary>
        /// Returns the installed package as seen through one registry view, or null when nothing is
        /// found. A match on the bundle upgrade code under the 32-bit Uninstall key takes priority
        /// over the LPR key.
        /// </summary>
        PackageInfo GetInstalledPackageInfo(RegistryView registryView)
        {
            // Stays false unless some Uninstall entry matches; because the catch below swallows
            // every exception, a read failure counts as not installed unless a match was already
            // seen.
            var isFrComponentInstalled = false;

            try
            {
                //Find a result that has 0A78C782-BD4A-452C-BEA6-D259635413FD as BundleUpgradeCode in SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall
                RegistryKey uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
                // Each subkey is one uninstall entry, and every entry is reopened by name and
                // scanned for its values.
                var subkeyNames = uninstallKey.GetSubKeyNames();
                foreach (string subkeyName in subkeyNames)
                {
                    // This path is fixed and does not depend on registryView, so both calls from
                    // the public override see the same result for this check.
                    RegistryKey subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{subkeyName}");

                    var valueNames = subkey.GetValueNames();
                    foreach (string valueName in valueNames)
                    {
                        // A match needs the value to be a multi-string named BundleUpgradeCode
                        // whose first element equals the hard-coded code; an empty array gives
                        // null from FirstOrDefault and does not match.
                        if (subkey.GetValueKind(valueName) == RegistryValueKind.MultiString &&
                              (valueName == "BundleUpgradeCode" && ((string[])subkey.GetValue(valueName)).FirstOrDefault() == "{0A78C782-BD4A-452C-BEA6-D259635413FD}"))
                        {
                            isFrComponentInstalled = true;
                        }
                    }
                    // Each subkey is closed after its values are scanned, and the loop carries on
                    // to the next entry even after a match.
                    subkey.Close();
                }
                uninstallKey.Close();
            }
            catch (Exception)
            {
            }

            if (isFrComponentInstalled)
            {
                return new PackageInfo {
                    Id = "0A78C782-BD4A-452C-BEA6-D259635413FD",
                    MsiVersion = new Version(1, 1, 1, 0),
                    Platform = Platform.x64,
                    PackageType = "Face Recognition 1.1.X",
                    Edition = PackageInfo.Edition
                };
            }

            //LPR 5.3
            var edition = Misc.GetRegistryValue<string>(RegistryHive.LocalMachine, @"SOFTWARE\CYTETIX\LuxRiot\LPR", "Edition", registryView, null);

            // With no Edition value, the LPR key is treated as not installed, whatever else it
            // holds.
            if (string.IsNullOrWhiteSpace(edition))
            {
                return null;
            }

            var version = new Version();

            if (!Version.TryParse(Misc.GetRegistryValue<string>(RegistryHive.LocalMachine, @"SOFTWARE\CYTETIX\LuxRiot\LPR", "Version", registryView, null), out version))
            {
                version = new Version();
            }

            // The platform is taken from the view that was read: Registry32 gives x86, Registry64
            // gives x64, and any other view gives Any.
            return new PackageInfo
            {
                Id = Misc.GetRegistryValue<string>(RegistryHive.LocalMachine, @"SOFTWARE\CYTETIX\LuxRiot\LPR", "Id", registryView, null),
                MsiVersion = version,
                Platform = registryView == RegistryView.Registry32 ? Platform.x86 : registryView == RegistryView.Registry64 ? Platform.x64 : Platform.Any,
                PackageType = Misc.GetRegistryValue<string>(RegistryHive.LocalMachine, @"SOFTWARE\CYTETIX\LuxRiot\LPR", "PackageType", registryView, null),
                Edition = edition
            };
        }

        /// <summary>
        /// Queries the 32-bit view and then the 64-bit view, keeps only the non-null results, and
        /// prefers the one whose platform matches this package.
        /// </summary>
        protected override PackageInfo GetInstalledPackageInfo()
        {
            IList<PackageInfo> installedPackageInfoList = new List<PackageInfo>();
            // The 32-bit result is added first, so it wins the fallback when neither result
            // matches the platform.
            var packageInfo32 = GetInstalledPackageInfo(RegistryView.Registry32);

            if (packageInfo32 != null)
            {
                installedPackageInfoList.Add(packageInfo32);
}

            var packageInfo64 = GetInstalledPackageInfo(RegistryView.Registry64);

            if (packageInfo64 != null)
            {
                installedPackageInfoList.Add(packageInfo64);
}

            // For example, an x64 package with installs found in both views returns the x64 one;
            // with only an x86 install found, the x86 one is returned; with none, null.
            return installedPackageInfoList.FirstOrDefault(x => x.Platform == GetPlatform()) ?? installedPackageInfoList.FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds the step list from scratch for the given flow. The order in which steps are
        /// added is the order the wizard walks, and IndexGroup and IsIndexed are passed through to
        /// the base wizard for each step.
        /// </summary>
        protected override void InitializeWizardFlow(WizardFlow flow)
        {
            // Clearing first means a second call for another flow replaces the steps instead of
            // adding to them.
            _steps.Clear();

            switch (flow)
            {
                // Maintenance, then feature selection, then progress, then completion; Next on
                // Features needs at least one selected id and passing ValidateFeatures.
                case WizardFlow.Modify:
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Maintenance)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Features)
                    {
                        EnterDelegate = x => CheckFailedMandatoryFeatures(),
                        CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 1
                    });

                    // Entering this step starts the modify run. Cancel is offered unless
                    // IsForwardOnly is set, and a cancel is only passed to the engine while busy
                    // in the ApplyInstall phase; at any other time the handler does nothing.
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Progress)
                    {
                        EnterDelegate = x => PlanAndApply(LaunchAction.Modify),
                        CanExecuteCancelDelegate = () => !IsForwardOnly,
                        CancelDelegate = () =>
                         {
                             if (IsBusy && _bootstrapper.CurrentPhase == Phase.ApplyInstall)
                             {
                                 _bootstrapper.RequestCancel();
                             }
                         },
                        IsRequired = true
                    });

                    // Entering the completion step calls InstallCompleted, as in the install and
                    // upgrade flows.
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ModifyCompleted)
                    {
                        EnterDelegate = x => InstallCompleted(),
                        CanExecuteCancelDelegate = () => true
                    });
                    break;

                // The uninstall path has no feature step; the Uninstall step only asks for
                // confirmation before progress starts.
                case WizardFlow.Uninstall:
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Maintenance)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Uninstall)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy,
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UninstallProgress)
                    {
                        EnterDelegate = x => PlanAndApply(LaunchAction.Uninstall),
                        CanExecuteCancelDelegate = () => !IsForwardOnly,
                        CancelDelegate = () =>
                         {
                             if (IsBusy && _bootstrapper.CurrentPhase == Phase.ApplyInstall)
                             {
                                 _bootstrapper.RequestCancel();
                             }
                         },
                        IsRequired = true
                    });

                    // Unlike the other completion steps, this one has no enter delegate, so
                    // InstallCompleted is not called after uninstalling.
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UninstallCompleted)
                    {
                        CanExecuteCancelDelegate = () => true
                    });
                    break;

                // Uses the same steps as NewInstall without the existing-data steps, plus a
                // CheckPorts step placed between Features and Progress.
                case WizardFlow.Install:
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Welcome)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 1,
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Destination)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy,
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 3,
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Features)
                    {
                        EnterDelegate = x => CheckFailedMandatoryFeatures(),
                        CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 4,
                    });

                    // Not indexed. Its enter handler moves straight on in the direction the user
                    // was going whenever that move is allowed, and Next also requires
                    // CheckHttpPort.
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.CheckPorts)
                    {
                        EnterDelegate = EnterCheckPort,
                        CanExecuteNextStepDelegate = () => !IsBusy && CheckHttpPort(),
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = false,
                        IndexGroup = 5,
                    });

                    // Same progress step as in the other flows, starting an Install action.
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Progress)
                    {
                        EnterDelegate = x => PlanAndApply(LaunchAction.Install),
                        CanExecuteCancelDelegate = () => !IsForwardOnly,
                        CancelDelegate = () =>
                         {
                             if (IsBusy && _bootstrapper.CurrentPhase == Phase.ApplyInstall)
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

                // The existing-license and existing-configuration steps are decided here, when the
                // flow is built, so ExistingData must already be filled in before this call;
                // detection done later will not add them.
                case WizardFlow.NewInstall:
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Welcome)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 1,
                    });

                    // Existing data
                    if (ExistingData != null)
                    {
                        // The license step needs three things: detected license data, a License
                        // object that is not null, and a package that uses a license.
                        if (ExistingData.License != null && ExistingData.License.IsDetected && PackageInfo.HasLicense)
                        {
                            _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingLicense)
                            {
                                CanExecuteNextStepDelegate = () => !IsBusy,
                                CanExecutePreviousStepDelegate = () => !IsBusy,
                                CanExecuteCancelDelegate = () => true,
                                EnterDelegate = x =>
                                 {
                                     // On entry the step shows the detected data, and invalid data
                                     // is marked as ignored before the state is refreshed, so an
                                     // invalid license is never carried over by default.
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

                        // Unlike the license step, this one does not depend on any PackageInfo
                        // flag.
                        if (ExistingData.Configuration != null && ExistingData.Configuration.IsDetected)
                        {
                            _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingConfiguration)
                            {
                                CanExecuteNextStepDelegate = () => !IsBusy,
                                CanExecutePreviousStepDelegate = () => !IsBusy,
                                CanExecuteCancelDelegate = () => true,
                                EnterDelegate = x =>
                                 {
                                     StepCaption = ExistingData.Configuration.Caption;
                                     ExistingConfigurationInformation = ExistingData.Configuration.Info;
                                     // Invalid configuration is marked as ignored before
                                     // UpdateState, in the same way as the license step.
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
                    }

                    // Destination and Features come after the existing-data steps; when no
                    // existing data is detected, Destination directly follows the license
                    // agreement.
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Destination)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy,
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 3,
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Features)
                    {
                        EnterDelegate = x => CheckFailedMandatoryFeatures(),
                        CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 4,
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Progress)
                    {
                        EnterDelegate = x => PlanAndApply(LaunchAction.Install),
                        CanExecuteCancelDelegate = () => !IsForwardOnly,
                        CancelDelegate = () =>
                         {
                             if (IsBusy && _bootstrapper.CurrentPhase == Phase.ApplyInstall)
                             {
                                 _bootstrapper.RequestCancel();
                             }
                         },
                        IsRequired = true
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Successful)
                    {
                        EnterDelegate = x => InstallCompleted(),
                        CanExecuteCancelDelegate = () => true
                    });
                    break;

                // An upgrade skips destination selection and existing-data steps, and reuses the
                // install progress step with a LaunchAction of Install.
                case WizardFlow.Upgrade:
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Upgrade)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
                    {
                        CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 1,
                    });

                    // Here Features shares IndexGroup 1 with the license agreement, while the
                    // install flows put it in group 4.
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Features)
                    {
                        EnterDelegate = x => CheckFailedMandatoryFeatures(),
                        CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
                        CanExecutePreviousStepDelegate = () => !IsBusy,
                        CanExecuteCancelDelegate = () => true,
                        IsIndexed = true,
                        IndexGroup = 1,
                    });

                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Progress)
                    {
                        EnterDelegate = x => PlanAndApply(LaunchAction.Install),
                        CanExecuteCancelDelegate = () => !IsForwardOnly,
                        CancelDelegate = () =>
                         {
                             if (IsBusy && _bootstrapper.CurrentPhase == Phase.ApplyInstall)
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

                // A single required step with no navigation delegates, so the wizard never offers
                // Next, Previous or Cancel on it.
                case WizardFlow.Unattended:
                    _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Unattended)
                    {
                        IsRequired = true
                    });
                    break;
            }
        }

        /// <summary>
        /// Decides from the index the user came from: arriving from a later step goes back again if
        /// allowed, and arriving from an earlier step goes forward if allowed. For example, coming
        /// from step 3 to step 4 calls Next, and coming from step 5 to step 4 calls Previous; if
        /// the move is not allowed, the user stays on this step.
        /// </summary>
        private void EnterCheckPort(int previousStepIndex)
        {
            // An equal index matches neither branch, so re-entering from the same index leaves the
            // step shown.
            if (previousStepIndex > CurrentStepIndex && CanExecutePreviousCommand())
            {
                ExecutePreviousCommand();
            }
            else if (previousStepIndex < CurrentStepIndex && CanExecuteNextCommand())
            {
                ExecuteNextCommand();
            }
        }

        /// <summary>
        /// Returns whatever PortTester.IsPortTaken reports for the current HttpPort; the process id
        /// it writes back through pid is not used.
        /// </summary>
        protected override bool CanExecuteCheckHttpPortCommand()
        {
            var pid = default(uint);

            // The cast keeps only the low 16 bits in an unchecked context; for example, an
            // HttpPort of 65616 is tested as port 80.
            return PortTester.IsPortTaken((ushort)HttpPort, ref pid);
        }
    }
}
