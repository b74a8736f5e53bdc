/*
 * Checks that an install may start, then asks the model to plan it. Execute takes the first
 * message from FindPreInstallError. That method looks for junction-linked directories, then checks
 * URL and UNC redirection when each is enabled, using the rules they share in
 * FindRedirectionError. A full UI shows the message and leaves the wizard open; otherwise the run
 * ends with ERROR_INSTALL_FAILURE. A running client process is then reported, and in a full UI
 * AskWhileClientRunning can stop the install. PlanAction(Install) runs only after both steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using EvteTo.ViewClient.Models;
using EvteTo.ViewClient.Properties;
using EvteTo.ViewClient.Utilities;
using EvteTo.ViewClient.ViewModels;
using EvteTo.ViewClient.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EvteTo.ViewClient.Commands
{
    class ExecuteInstallCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        public void Execute(Object parameter)
        {
            // The display mode decides two things: how a failed check is reported, and whether
            // anyone can be asked about a running client.
            bool fullUI = Display.Full == ViewClientBA.Model.Command.Display;
            string error = FindPreInstallError(ViewClientBA.InstallViewModel);
            if (error != null)
            {
                ViewClientBA.LogMessage(error, ViewClientBA.GetMethodName());
                // With a full UI the wizard stays where it is, so the user can change the options.
                if (fullUI)
                {
                    ViewClientBA.ShowError(error);
                }
                else
                {
                    // Set before the shutdown, because Run quits the engine with FinalResult once
                    // the dispatcher stops.
                    ViewClientBA.Model.FinalResult = Model.ERROR_INSTALL_FAILURE;
                    ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
                }
                return;
            }
            if (IsClientRunning())
            {
                ViewClientBA.LogMessage(Resources.ClientProcessRunning, ViewClientBA.GetMethodName());
                // Without a full UI nobody can close the client, so the install goes on.
                if (fullUI && !AskWhileClientRunning())
                {
                    return;
                }
            }
            // Reached only when no check failed and one of these holds: no client runs, there is
            // no full UI, or the user kept retrying until the client closed or chose Ignore.
            ViewClientBA.Model.PlanAction(LaunchAction.Install);
        }
        #endregion

        /// <summary>
        /// The first failing check's message, or null when the install may go on.
        /// </summary>
        private static string FindPreInstallError(InstallViewModel viewModel)
        {
            // Null and an empty list both pass; each directory found goes on its own line of the
            // message.
            List<string> junctionDirectories = Compatibility.FindInvolvedJunctionLinkDirectory();
            if (junctionDirectories != null && junctionDirectories.Count > 0)
            {
                return string.Format(Resources.JunctionDirLinkError, string.Join(Environment.NewLine, junctionDirectories));
            }
            // URL redirection is checked before UNC, so when both would fail only the URL message
            // is returned.
            if (viewModel.URLRedirectionEnabled)
            {
                string error = FindRedirectionError(viewModel.URLRedirectionAlreadyInstalledByViewAgent,
                    Resources.URLRedirectionAlreadyInstalledByViewAgent,
                    Resources.URLRedirectionIsNotCompatibleWithViewAgent71,
                    Resources.URLRedirectionIsNotCompatibleWithOldClient);
                if (error != null)
                {
                    return error;
                }
            }
            if (viewModel.UNCRedirectionEnabled)
            {
                return FindRedirectionError(viewModel.UNCRedirectionAlreadyInstalledByViewAgent,
                    Resources.UNCRedirectionAlreadyInstalledByViewAgent,
                    Resources.UNCRedirectionIsNotCompatibleWithViewAgent71,
                    Resources.UNCRedirectionIsNotCompatibleWithOldClient);
            }
            return null;
        }

        /// <summary>
        /// URL and UNC redirection share their rules: the agent's own copy, agent 7.1, and an old
        /// client under secure boot each rule it out.
        /// </summary>
        private static string FindRedirectionError(bool installedByViewAgent, string installedByViewAgentMessage,
            string viewAgent71Message, string oldClientMessage)
        {
            if (installedByViewAgent)
            {
                return installedByViewAgentMessage;
            }
            if (Compatibility.Is_View_Agent_71_Installed())
            {
                return viewAgent71Message;
            }
            // Reads the shared view model, which is the same object Execute passes to
            // FindPreInstallError. With secure boot off, an old client version passes.
            if (ViewClientBA.InstallViewModel.SecureBootEnabled &&
                Compatibility.IncompatibleWithOldClient(ViewClientBA.InstallViewModel.PreviousClientVersion))
            {
                return oldClientMessage;
            }
            return null;
        }

        private static bool IsClientRunning()
        {
            // GetProcessesByName takes a name without its extension, so a ProgramName of
            // client.exe is looked up as client.
            string processName = Path.GetFileNameWithoutExtension(ViewClientBA.Model.ProgramName);
            // Matches processes of every session on the machine, not only the current user's.
            return Process.GetProcessesByName(processName).Length > 0;
        }

        /// <summary>
        /// Asks until the client is closed: Retry checks again, Ignore goes on, Cancel plans
        /// nothing. True when the install may go on.
        /// </summary>
        private static bool AskWhileClientRunning()
        {
            // The condition is checked again after each dialog. Retry, or any result other than
            // Ignore and Cancel, loops, and the method returns true once the client is gone.
            while (IsClientRunning())
            {
                RetryWindow retryWindow = new RetryWindow(Resources.ClientProcessRunning);
                retryWindow.ShowDialog();
                if (retryWindow.result == System.Windows.Forms.DialogResult.Ignore)
                {
                    return true;
                }
                if (retryWindow.result == System.Windows.Forms.DialogResult.Cancel)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
