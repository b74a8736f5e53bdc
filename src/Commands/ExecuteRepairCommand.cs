/*
 * Plans a repair. Execute marks the view model's state as Repair, logs it and asks the model to
 * plan LaunchAction.Repair. Without a full UI, the DetectComplete handler runs it when the command
 * line asks for a repair.
 */
using System;
using System.Windows.Input;
using EvteTo.ViewClient.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EvteTo.ViewClient.Commands
{
    class ExecuteRepairCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        public void Execute(Object parameter)
        {
            // Set before planning, so the progress messages read as a repair.
            ViewClientBA.InstallViewModel.State = InstallViewModel.InstallState.Repair;
            ViewClientBA.LogMessage("Planning repair", ViewClientBA.GetMethodName());
            ViewClientBA.Model.PlanAction(LaunchAction.Repair);
        }
        #endregion
    }
}
