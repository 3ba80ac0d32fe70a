/*
 * A wizard step whose constructor stores the given enum value in the inherited ViewKind property.
 */
using System;
using Garvanex.Views.Wizards;

namespace Install.Bootstrapper
{
    public class SetupWizardStep : WizardStep
    {
        public SetupWizardStep(Enum viewKind)
        {
            ViewKind = viewKind;
        }
    }
}
