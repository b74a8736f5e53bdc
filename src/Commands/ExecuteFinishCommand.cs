using System;
using System.Windows.Input;

namespace EvteTo.ViewClient.Commands
{
    class ExecuteFinishCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        public void Execute(Object parameter)
        {
            // Leaving the dispatcher ends Run, which quits with the final result.
            ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
        }
        #endregion
    }
}
