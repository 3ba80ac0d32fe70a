/*
 * Static helpers for the bootstrapper. One opens the setup wizard in a modal dialog. Two extension
 * methods read or write an engine variable only when that variable already exists. One maps a
 * Windows Installer InstallState to a FeatureState.
 */
using System.Linq;
using Garvanex.Infrastructure;
using Garvanex.Infrastructure.Bindings;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using static Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine;
using Install.Bootstrapper.SetupWizard;

namespace Install.Bootstrapper
{
    public static class Helpers
    {
        public static void StartWizard(SetupWizardViewModel viewModel)
        {
            // A view model with no current step shows no dialog, and the method returns at once
            // without opening a window.
            if (viewModel.CurrentStep != null)
            {
                var view = new ViewDialog
                {
                    Control = new SetupWizardDialogView { ViewModel = viewModel },
                    ShowInTaskbar = true,
                    AutoSize = true
                };
                view.ShowDialog();
            }
        }

        public static bool TryGetValue<T>(this Variables<T> variables, string variable, out T value)
        {
            if (!variables.Contains(variable))
            {
                value = default(T);
                return false;
            }

            value = variables[variable];
            return true;
        }

        public static bool TrySetValue<T>(this Variables<T> variables, string variable, T value)
        {
            // Returns false and leaves the variables untouched when the name is absent, so this
            // method never creates a new variable.
            if (!variables.Contains(variable))
            {
                return false;
            }

            variables[variable] = value;
            return true;
        }

        public static FeatureState ToFeatureState(this InstallState state)
        {
            switch (state)
            {
                case InstallState.Absent: return FeatureState.Absent;
                case InstallState.Advertised: return FeatureState.Advertised;
                case InstallState.Local: return FeatureState.Local;
                case InstallState.Source: return FeatureState.Source;
                // Every other InstallState value, for example Default or Removed, becomes
                // FeatureState.Unknown.
                default: return FeatureState.Unknown;
            }
        }
    }
}
