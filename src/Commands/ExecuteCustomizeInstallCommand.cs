/*
 * A command that can always run; running it turns LogoEnabled off and CustomEnabled on in the
 * shared view model, so the views bound to those flags switch pages.
 */
using System;
using System.Windows.Input;

namespace EvteTo.ViewClient.Commands
{
    class ExecuteCustomizeInstallCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        public void Execute(Object parameter)
        {
            // The welcome page gives way to the custom options page.
            ViewClientBA.InstallViewModel.LogoEnabled = false;
            ViewClientBA.InstallViewModel.CustomEnabled = true;
        }
        #endregion
    }
}
