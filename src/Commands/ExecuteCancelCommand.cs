/*
 * Handles the installer's cancel action. While the install view model is Applying, it only
 * switches the state to Cancelled and leaves stopping the work to whatever watches that state. In
 * any other state it clears RestartRequired and shuts down the bootstrapper dispatcher, which ends
 * the UI.
 */
using System;
using System.Windows.Input;
using EvteTo.ViewClient.ViewModels;
using System.Windows.Threading;
using EvteTo.ViewClient.Properties;
using System.Windows;

namespace EvteTo.ViewClient.Commands
    {
    class ExecuteCancelCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// This returns true in every state, so the command stays enabled even during Applying.
        /// </summary>
        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        public void Execute(Object parameter)
        {
            if (ViewClientBA.InstallViewModel.State == InstallViewModel.InstallState.Applying)
            {
                ViewClientBA.LogMessage("Cancelling...",ViewClientBA.GetMethodName());
                ViewClientBA.InstallViewModel.State = InstallViewModel.InstallState.Cancelled;
            }
            else
            {
                ViewClientBA.InstallViewModel.RestartRequired = false;
                ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
            }
        }
        #endregion
    }
}
