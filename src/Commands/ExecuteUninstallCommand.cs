/*
 * Plans an uninstall by logging and asking the model to plan LaunchAction.Uninstall; unlike
 * repair, it sets no view model state first. Without a full UI, DetectComplete runs it.
 */
using System;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EvteTo.ViewClient.Commands
{
    class ExecuteUninstallCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        public void Execute(Object parameter)
        {
            ViewClientBA.LogMessage("Planning uninstall", ViewClientBA.GetMethodName());
            ViewClientBA.Model.PlanAction(LaunchAction.Uninstall);
        }
        #endregion
    }
}
