/*
 * Holds the wizard's English texts as constants, plus a blank icon. Bracketed tags such as
 * [FullProductName] stay literal here and are filled only when a caller passes the text through
 * ToUi, while {0} marks a string.Format slot. The dialog view takes its welcome title from here.
 */
using System.Drawing;

namespace Install.Bootstrapper.Properties
{
    /// <summary>
    /// The setup wizard's texts (English); [Tag] placeholders are filled by ToUi.
    /// </summary>
    internal static class Resources
    {
        /// <summary>The dialog icon: a blank placeholder.</summary>
        internal static Icon install_256x256 { get; } = Icon.FromHandle(new Bitmap(32, 32).GetHicon());

        /// <summary>
        /// Same text as Error_Caption, so both captions read "[FullProductName] Setup" before ToUi
        /// fills the tag.
        /// </summary>
        internal const string SetupWizardViewModel_Caption = "[FullProductName] Setup";
        internal const string SetupWizardViewModel_MessageCaption_InstallationCannotContinue = "Installation cannot continue";
        internal const string SetupWizardViewModel_Message_IncompatiblePlatform = "[FullProductName] cannot be installed on this platform.";
        /// <summary>
        /// Carries two tags, so ToUi must fill both [FullProductName] and [ProductShortVersion] for
        /// the title to read fully.
        /// </summary>
        internal const string SetupWizardViewModel_Message_WelcomeToWizard = "Welcome to the [FullProductName] [ProductShortVersion] Setup Wizard";
        internal const string SetupWizardViewModel_OnRestartRequired_MessageHeader = "Restart required";
        internal const string SetupWizardViewModel_OnRestartRequired_MessageText = "The computer must be restarted to complete the setup. Restart now?";
        internal const string SetupWizardViewModel_OnRestartRequired_RebootNow = "Restart now";
        internal const string SetupWizardViewModel_OnRestartRequired_Manually_reboot_later = "I will restart later";
        internal const string SetupWizardViewModel_OnExecuteFilesInUse_MessageHeader = "Files in use";
        /// <summary>
        /// The two CRLF pairs put a blank line between the request and whatever is formatted into
        /// {0}.
        /// </summary>
        internal const string SetupWizardViewModel_OnExecuteFilesInUse_MessageTextFormat = "These applications use files that setup must update. Close them and choose Retry.\r\n\r\n{0}";
        internal const string SetupWizardViewModel_Error_Header = "The system does not meet the requirements";
        internal const string SetupWizardViewModel_Error_Caption = "[FullProductName] Setup";
        /// <summary>
        /// Two formats for the same case: Format2 starts with the inserted name, while Format
        /// introduces it as another product; both keep [FullProductName] for ToUi.
        /// </summary>
        internal const string SetupWizardViewModel_Message_AnotherOemInstalled_Format2 = "{0} is installed on this computer. Remove it before installing [FullProductName].";
        internal const string SetupWizardViewModel_Message_AnotherOemInstalled_Format = "Another product, {0}, is installed on this computer. Remove it before installing [FullProductName].";
        internal const string SetupWizardViewModel_MessageCaption_ProductNotInstalled = "[FullProductName] is not installed.";
        internal const string SetupWizardViewModel_MessageCaption_AnotherVersionDetected = "Another version is installed";
        internal const string SetupWizardViewModel_Message_AnotherEditionInstalled = "Another edition of [FullProductName] is installed on this computer.";
        internal const string SetupWizardViewModel_Message_IncompatiblePlatformInstalled = "[FullProductName] for another platform is installed on this computer.";
        internal const string SetupWizardViewModel_Message_NewerVersionInstalled = "A newer version of [FullProductName] is installed on this computer.";
        internal const string SetupWizardViewModel_Message_AnotherVersionInstalled = "This version of [FullProductName] is already installed on this computer.";
        internal const string SetupWizardViewModel_RebootRequiredToProceed_MessageText = "Restart the computer to complete the setup.";
        internal const string SetupWizardViewModel_Message_InstallationFailed = "The setup of [FullProductName] failed.";
        /// <summary>
        /// Passes its single argument through unchanged; for example, formatting "Camera" gives
        /// "Camera".
        /// </summary>
        internal const string SetupWizardViewModel_TreeListItem_Text_Format = "{0}";
    }
}
