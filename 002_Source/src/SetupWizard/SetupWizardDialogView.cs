/*
 * Renders the wizard as a WinForms control bound to a SetupWizardViewModel. Any PropertyChanged
 * from the model calls RefreshView. RefreshView rebuilds the content panel only when CurrentStep
 * becomes another object; otherwise it runs the _refresh delegates, which copy model values into
 * the existing controls. ShowStep builds a step's controls from its ViewKind with the Line, Check,
 * Box and Progress helpers, which add to the panel and register refresh actions. The buttons run
 * the model's commands, and the model's Closed event closes the host form with OK or Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Garvanex.Resources;
using Garvanex.Views;
using Install.Bootstrapper.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper.SetupWizard
{
    /// <summary>
    /// Shows the current step of the setup wizard, with Back, Next and Cancel bound to the view model's commands.
    /// </summary>
    public class SetupWizardDialogView : UserControl
    {
        /// <summary>
        /// Fixed layout in a 600x400 control: a bold title at the top, a scrolling top-down panel
        /// at y 50 for the step's controls, and the three buttons along y 360.
        /// </summary>
        private readonly Label _title = new Label { Location = new Point(10, 10), Size = new Size(580, 40), Font = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold) };
        private readonly FlowLayoutPanel _content = new FlowLayoutPanel { Location = new Point(10, 50), Size = new Size(580, 300), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        private readonly Button _back = new Button { Name = "back", Text = "< Back", Location = new Point(320, 360) };
        private readonly Button _next = new Button { Name = "next", Text = "Next >", Location = new Point(410, 360) };
        private readonly Button _cancel = new Button { Name = "cancel", Text = "Cancel", Location = new Point(510, 360) };
        private SetupWizardViewModel _viewModel;
        /// <summary>
        /// The step whose controls are currently in the panel; it is compared by reference, so a
        /// new step object rebuilds the panel.
        /// </summary>
        private object _shownStep;
        /// <summary>
        /// Multicast delegate collecting the per-control updates of the current step; it is cleared
        /// together with the panel, so controls of a previous step are no longer updated.
        /// </summary>
        private Action _refresh;

        public SetupWizardDialogView()
        {
            Size = new Size(600, 400);
            Controls.AddRange(new Control[] { _title, _content, _back, _next, _cancel });
            // The click handlers read _viewModel, so the ViewModel property must be set before a
            // button can be clicked.
            _back.Click += (s, e) => _viewModel.PreviousCommand.Execute(null);
            _next.Click += (s, e) => _viewModel.NextCommand.Execute(null);
            _cancel.Click += (s, e) => _viewModel.CancelCommand.Execute(null);
        }

        public SetupWizardViewModel ViewModel
        {
            get { return _viewModel; }
            set
            {
                _viewModel = value;
                // Any property change refreshes the whole view, not only the control bound to that
                // property.
                _viewModel.PropertyChanged += (s, e) => RefreshView();
                _viewModel.Closed += OnClosed;
                RefreshView();
            }
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Refreshing once the control is parented lets FindForm reach the host form, so the
            // form title is set even when the model was assigned earlier.
            RefreshView();
        }

        private void OnClosed(object sender, ClosedEventArgs e)
        {
            Form form = FindForm();
            // A Closed event while the control sits on no form has nothing to close.
            if (form == null) return;
            form.DialogResult = e.IsAccepted ? DialogResult.OK : DialogResult.Cancel;
            form.Close();
        }

        private void RefreshView()
        {
            if (_viewModel == null) return;
            Form form = FindForm();
            // The caption goes through ToUi so tags such as [FullProductName] are filled in the
            // window title.
            if (form != null) form.Text = _viewModel.Caption.ToUi();
            var step = _viewModel.CurrentStep;
            if (!ReferenceEquals(_shownStep, step))
            {
                _shownStep = step;
                _content.Controls.Clear();
                _refresh = null;
                // ViewKind is cast to the enum, so its value must be one of the
                // SetupWizardStepViewKind numbers.
                if (step != null) ShowStep((SetupWizardStepViewKind)step.ViewKind);
            }
            // Also runs right after a step is built, so new check boxes, bars and error labels
            // take their values and enabled state from the model at once.
            _refresh?.Invoke();
            // Button states are read again on every refresh, because any property change can alter
            // what the commands allow.
            _back.Enabled = _viewModel.CanExecutePreviousCommand();
            _next.Enabled = _viewModel.CanExecuteNextCommand();
            _cancel.Enabled = _viewModel.CanExecuteCancelCommand();
        }

        private Label Line(string text, bool bold = false)
        {
            // A maximum width of 560 with height 0 lets AutoSize wrap long text at the panel width
            // and grow as tall as needed.
            var label = new Label { Text = text.ToUi(), AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(3, 3, 3, 9) };
            if (bold) label.Font = new Font(label.Font, FontStyle.Bold);
            _content.Controls.Add(label);
            return label;
        }

        private CheckBox Check(string name, string text, Func<bool> get, Action<bool> set, Func<bool> enabled = null)
        {
            var box = new CheckBox { Name = name, Text = text.ToUi(), AutoSize = true, Checked = get() };
            // The comparison with get() stops a loop: when a refresh sets Checked to the model's
            // value, CheckedChanged fires, and the setter is skipped because the values already
            // agree.
            box.CheckedChanged += (s, e) => { if (box.Checked != get()) set(box.Checked); };
            // A null enabled means always enabled; on the existing-license step, for example, the
            // box is enabled only while UseExistingLicenseCommand.CanExecute(true) holds.
            _refresh += () => { box.Checked = get(); box.Enabled = enabled == null || enabled(); };
            _content.Controls.Add(box);
            return box;
        }

        private TextBox Box(string text, int height)
        {
            var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(560, height) };
            _content.Controls.Add(box);
            // Null text shows as an empty box.
            box.Text = (text ?? "").ToUi();
            return box;
        }

        private void Progress(string text)
        {
            Line(text);
            var bar = new ProgressBar { Name = "progress", Size = new Size(560, 24) };
            // Clamps the percentage to the bar's default 0..100 range, because ProgressBar.Value
            // throws outside Minimum..Maximum; for example, 130 shows as 100 and -5 as 0.
            _refresh += () => bar.Value = Math.Max(0, Math.Min(100, _viewModel.OverallProgressPercentage));
            _content.Controls.Add(bar);
        }

        private void ShowStep(SetupWizardStepViewKind kind)
        {
            var vm = _viewModel;
            // Reset on every step, because the error and completion steps rename the same button
            // to Finish.
            _next.Text = "Next >";
            switch (kind)
            {
                case SetupWizardStepViewKind.InstallWelcome:
                case SetupWizardStepViewKind.UpgradeWelcome:
                    _title.Text = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
                    Line(kind == SetupWizardStepViewKind.InstallWelcome
                        ? "The Setup Wizard will install [FullProductName] on your computer. Choose Next to continue or Cancel to exit."
                        : "The Setup Wizard will upgrade the installed [FullProductName]. Choose Next to continue or Cancel to exit.");
                    break;
                case SetupWizardStepViewKind.ModifyWelcome:
                    _title.Text = Resources.SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
                    Line("[FullProductName] is installed on this computer. Choose Next to continue or Cancel to exit.");
                    break;
                case SetupWizardStepViewKind.LicenseAgreement:
                    _title.Text = "License Agreement";
                    Line("Please read the following license agreement carefully.");
                    var rtf = new RichTextBox { ReadOnly = true, Size = new Size(560, 200) };
                    // A missing license file leaves the box empty instead of failing the step.
                    if (File.Exists(vm.LicenseAgreementFilename)) rtf.LoadFile(vm.LicenseAgreementFilename);
                    _content.Controls.Add(rtf);
                    Check("accept", "I accept the terms of the License Agreement", () => vm.IsLicenseAgreementAccepted, x => vm.IsLicenseAgreementAccepted = x);
                    break;
                case SetupWizardStepViewKind.ExistingLicenseDetected:
                    _title.Text = (vm.StepCaption ?? "").ToUi();
                    Box(vm.ExistingLicenseInformation, 120);
                    Check("ignore", "Ignore the existing license", () => vm.IgnoreExistingLicense, x => vm.IgnoreExistingLicense = x,
                        () => vm.UseExistingLicenseCommand.CanExecute(true));
                    break;
                case SetupWizardStepViewKind.ExistingConfigurationaDetected:
                    _title.Text = (vm.StepCaption ?? "").ToUi();
                    Box(vm.ExistingConfigurationInformation, 120);
                    Check("ignore", "Ignore the existing configuration", () => vm.IgnoreExistingConfiguration, x => vm.IgnoreExistingConfiguration = x,
                        () => vm.UseExistingConfigurationCommand.CanExecute(true));
                    break;
                case SetupWizardStepViewKind.DestinationFolder:
                    _title.Text = "Destination Folder";
                    Line("Install [FullProductName] to:");
                    var folder = new TextBox { Name = "folder", Text = vm.InstallFolder, Size = new Size(560, 24) };
                    // Each keystroke writes the whole folder text to the model.
                    folder.TextChanged += (s, e) => vm.InstallFolder = folder.Text;
                    _content.Controls.Add(folder);
                    break;
                case SetupWizardStepViewKind.ComponentSelection:
                    _title.Text = "Features";
                    Line("Select the features to install.");
                    var list = new CheckedListBox { Name = "features", Size = new Size(560, 120), CheckOnClick = true };
                    // An item starts checked when the feature's PlannedState is Local.
                    foreach (var item in vm.Features)
                        list.Items.Add(item, vm.GetFeature(item.Id).PlannedState == FeatureState.Local);
                    list.ItemCheck += (s, e) =>
                    {
                        var item = vm.Features[e.Index];
                        // For a disabled feature, restoring CurrentValue cancels the click.
                        // Otherwise BeginInvoke defers UpdateFeature until ItemCheck has returned,
                        // since the list has not yet applied the new state while the event runs.
                        if (!item.IsEnabled) e.NewValue = e.CurrentValue;
                        else BeginInvoke((Action)(() => vm.UpdateFeature(item.Id, e.NewValue == CheckState.Checked)));
                    };
                    _content.Controls.Add(list);
                    // For each feature with a failed test, builds its name followed by the
                    // messages of its failed tests, one per line. Features are separated by a
                    // blank line, for example "Service: port in use", a blank line, then "Import:
                    // client missing".
                    var failed = vm.Features.Select(x => vm.GetFeature(x.Id)).Where(f => f.Tests != null && f.Tests.Any(t => !t.Passed))
                        .Select(f => f.Name.ToUi() + ": " + string.Join(Environment.NewLine, f.Tests.Where(t => !t.Passed).Select(t => t.Message)));
                    Box(string.Join(Environment.NewLine + Environment.NewLine, failed), 110).Name = "messages";
                    break;
                case SetupWizardStepViewKind.CheckPorts:
                    _title.Text = "HTTP Port";
                    Line("The port of the web interface:");
                    // The model's port is clamped into the control's 0..65535 range first, because
                    // NumericUpDown throws when Value lies outside Minimum..Maximum.
                    var port = new NumericUpDown { Name = "port", Maximum = 65535, Value = Math.Max(0, Math.Min(65535, vm.HttpPort)) };
                    port.ValueChanged += (s, e) => vm.HttpPort = (int)port.Value;
                    _content.Controls.Add(port);
                    var error = Line("");
                    // The IDataErrorInfo indexer gives the validation message for HttpPort; null
                    // shows as an empty line.
                    _refresh += () => error.Text = ((IDataErrorInfo)vm)["HttpPort"] ?? "";
                    break;
                case SetupWizardStepViewKind.Installing:
                    _title.Text = "Installing [FullProductName]".ToUi();
                    Progress("Please wait while the Setup Wizard installs [FullProductName].");
                    break;
                case SetupWizardStepViewKind.UninstallOptions:
                    _title.Text = "Remove [FullProductName]".ToUi();
                    Line("Choose Next to remove [FullProductName] from your computer.");
                    Check("keepLicense", "Keep the license", () => vm.KeepLicense, x => vm.KeepLicense = x);
                    Check("keepConfiguration", "Keep the configuration", () => vm.KeepConfiguration, x => vm.KeepConfiguration = x);
                    break;
                case SetupWizardStepViewKind.Uninstalling:
                    _title.Text = "Removing [FullProductName]".ToUi();
                    Progress("Please wait while the Setup Wizard removes [FullProductName].");
                    break;
                case SetupWizardStepViewKind.AnotherVersionDetected:
                    _title.Text = (vm.ErrorHeader ?? "").ToUi();
                    Line(vm.ErrorCaption ?? "", true);
                    Line(vm.ErrorMessage ?? "").Name = "error";
                    // The error step offers only Finish.
                    _next.Text = "Finish";
                    break;
                // Covers the completion kinds: UninstallCompleted and ModifyCompleted get their
                // own text, and every other kind reaching here, such as Completed,
                // UpgradeCompleted and ExistingDataCompleted, reads as installed.
                default:
                    _title.Text = "Completed";
                    Line(kind == SetupWizardStepViewKind.UninstallCompleted ? "[FullProductName] has been removed from your computer."
                        : kind == SetupWizardStepViewKind.ModifyCompleted ? "[FullProductName] has been changed."
                        : "[FullProductName] has been installed on your computer.");
                    Line("Choose Finish to close the Setup Wizard.");
                    _next.Text = "Finish";
                    break;
            }
        }
    }
}
