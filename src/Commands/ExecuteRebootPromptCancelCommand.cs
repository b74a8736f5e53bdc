/*
 * Declines the restart offered by the prompt. It clears RestartRequired, logs the choice and stops
 * the dispatcher, after which Run quits the engine with the final result.
 */
using System;
using System.Windows.Input;

namespace EvteTo.ViewClient.Commands
{
    class ExecuteRebootPromptCancelCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        public void Execute(Object parameter)
        {
            // Cleared first, so Bootstrapper_Shutdown leaves the restart to the user.
            ViewClientBA.InstallViewModel.RestartRequired = false;
            ViewClientBA.LogMessage("Restart postponed", ViewClientBA.GetMethodName());
            ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
        }
        #endregion
    }
}
