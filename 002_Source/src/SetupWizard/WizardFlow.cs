namespace Install.Bootstrapper.SetupWizard
{
    /// <summary>
    /// The wizard flows. Where 001 and 002 name one flow differently, one member stands for both.
    /// No member is 0, so setting Install on a new view model is a change that builds its steps.
    /// </summary>
    public enum WizardFlow
    {
        Install = 1,
        Modify,
        Uninstall,
        Upgrade,
        ExistingDataInstall,
        UnableToInstall,
        /// <summary>
        /// Aliases share the value of the member they name, so NewInstall equals
        /// ExistingDataInstall and Unattended equals UnableToInstall.
        /// </summary>
        NewInstall = ExistingDataInstall,
        Unattended = UnableToInstall
    }

    /// <summary>
    /// The kinds of wizard steps the view shows. Where 001 and 002 name one step differently, one member stands for both.
    /// </summary>
    public enum SetupWizardStepViewKind
    {
        InstallWelcome,
        ModifyWelcome,
        UpgradeWelcome,
        LicenseAgreement,
        ExistingLicenseDetected,
        ExistingConfigurationaDetected,
        DestinationFolder,
        ComponentSelection,
        CheckPorts,
        Installing,
        UninstallOptions,
        Uninstalling,
        Completed,
        ModifyCompleted,
        UninstallCompleted,
        UpgradeCompleted,
        ExistingDataCompleted,
        AnotherVersionDetected,
        /// <summary>
        /// Each alias equals the member it names, so a switch may list only one name of each pair.
        /// </summary>
        Welcome = InstallWelcome,
        Maintenance = ModifyWelcome,
        Upgrade = UpgradeWelcome,
        Destination = DestinationFolder,
        Features = ComponentSelection,
        Progress = Installing,
        Uninstall = UninstallOptions,
        UninstallProgress = Uninstalling,
        ExistingLicense = ExistingLicenseDetected,
        ExistingConfiguration = ExistingConfigurationaDetected,
        Successful = ExistingDataCompleted,
        Unattended = AnotherVersionDetected
    }
}
