/*
 * Starts the installed program and then shuts down the bootstrapper dispatcher. The path is built
 * from the install directory and program name held in the shared model. If starting the process
 * throws, a localized error box is shown instead.
 */
using System.Windows.Input;
using EvteTo.ViewClient.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using EvteTo.ViewClient.Properties;

namespace EvteTo.ViewClient.Commands
    {
    class ExecuteLaunchCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            try
            {
                Process launch = new Process();
                // This is plain concatenation. If the INSTALLDIR variable is unset,
                // InstallDirectory is null, which concatenates as empty, so the path becomes "\"
                // followed by the program name.
                launch.StartInfo.FileName = ViewClientBA.Model.InstallDirectory + "\\" + ViewClientBA.Model.ProgramName;
                launch.Start();
            }
            catch
            {
                MessageBox.Show(Resources.LaunchError);
            }
            // This sits outside the try/catch, so the installer closes whether the launch
            // succeeded or failed.
            ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
         }
         #endregion
    }
}
