/*
 * Accepts the restart offered by the prompt. It logs the choice and stops the UI dispatcher, so
 * Run returns and quits the engine with the final result.
 */
using System;
using System.Windows.Input;

namespace EvteTo.ViewClient.Commands
{
    class ExecuteRebootPromptRebootCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        public void Execute(Object parameter)
        {
            // RestartRequired stays set, so Bootstrapper_Shutdown asks the engine to restart.
            ViewClientBA.LogMessage("Restarting now", ViewClientBA.GetMethodName());
            ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
        }
        #endregion
    }
}
