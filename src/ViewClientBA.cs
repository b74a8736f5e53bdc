using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using EvteTo.ViewClient.Models;
using EvteTo.ViewClient.Properties;
using EvteTo.ViewClient.Utilities;
using EvteTo.ViewClient.ViewModels;
using EvteTo.ViewClient.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(EvteTo.ViewClient.ViewClientBA))]

namespace EvteTo.ViewClient
{
    /// <summary>
    /// The bootstrapper application that Burn loads through BootstrapperCore.config. Every part of
    /// the wizard reaches the model, the view model and the UI thread's dispatcher through it.
    /// </summary>
    /// <remarks>
    /// Window types are named only in the Show methods: a run without a full UI never enters them,
    /// so it never needs WPF's presentation assemblies.
    /// </remarks>
    public class ViewClientBA : BootstrapperApplication
    {
        private static ViewClientBA current;

        public static Model Model { get; private set; }

        public static InstallViewModel InstallViewModel { get; private set; }

        public static Dispatcher BootstrapperDispatcher { get; private set; }

        /// <summary>
        /// Writes to the engine's log directly, since Compatibility logs from inside Model's
        /// constructor; lines from before Run started have nowhere to go and are dropped.
        /// </summary>
        public static void LogMessage(string message, string methodName)
        {
            if (current != null)
            {
                current.Engine.Log(LogLevel.Standard, methodName + ": " + message);
            }
        }

        /// <summary>
        /// The compiler fills in the calling method's name, so no stack walk is needed.
        /// </summary>
        public static string GetMethodName([CallerMemberName] string methodName = "")
        {
            return methodName;
        }

        /// <summary>
        /// The order follows InstallViewModel's constructor: the view model reads Model, restores
        /// earlier settings and parses the command line before anything is detected.
        /// </summary>
        protected override void Run()
        {
            current = this;
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;
            Model = new Model(this);
            InstallViewModel = new InstallViewModel(Model);

            // /extract unpacked the bundle while the command line was parsed; nothing is detected.
            if (InstallViewModel.Extracting)
            {
                Engine.Quit(Model.ERROR_SUCCESS);
                return;
            }

            // Before any view exists, so every text is loaded in the chosen language.
            CultureInfo culture = new CultureInfo(int.Parse(Model.UILanguage));
            Resources.Culture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            string unsupported = null;
            if (!Compatibility.IsSupportedOS())
            {
                unsupported = Resources.UnsupportedOSMessage;
            }
            else if (!Compatibility.IsSupportedArch)
            {
                unsupported = Resources.UnsupportedArchMessage;
            }
            if (unsupported != null)
            {
                LogMessage(unsupported, GetMethodName());
                if (Display.Full == Command.Display)
                {
                    ShowError(unsupported);
                }
                Model.FinalResult = Model.ERROR_INSTALL_FAILURE;
                Engine.Quit(Model.FinalResult);
                return;
            }

            // Attached after the view model's handlers, so the upgrade checks of its DetectComplete
            // have run when this one decides what comes next.
            DetectComplete += ViewClientBA_DetectComplete;
            if (Display.Full == Command.Display)
            {
                ShowMainWindow();
            }
            Engine.Detect();
            Dispatcher.Run();
            Engine.Quit(Model.FinalResult);
        }

        private void ViewClientBA_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            if (Display.Full == Command.Display)
            {
                if (InstallViewModel.downgrade)
                {
                    BootstrapperDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ShowDowngradeError));
                }
                return;
            }
            // Failed has shut the dispatcher down already; Cancelled is a downgrade, whose 1638
            // DetectRelatedBundle has set.
            if (InstallViewModel.InstallState.Cancelled == InstallViewModel.State)
            {
                BootstrapperDispatcher.InvokeShutdown();
                return;
            }
            if (InstallViewModel.InstallState.Failed == InstallViewModel.State)
            {
                return;
            }
            // Without a full UI nobody presses a button, so the command's action goes on through
            // the buttons' own commands.
            switch (Command.Action)
            {
                case LaunchAction.Uninstall:
                    InstallViewModel.UninstallCommand.Execute(null);
                    break;
                case LaunchAction.Repair:
                    InstallViewModel.RepairCommand.Execute(null);
                    break;
                default:
                    InstallViewModel.InstallCommand.Execute(null);
                    break;
            }
        }

        private void ShowMainWindow()
        {
            MainWindow window = new MainWindow();
            window.Show();
            Model.SetWindowHandle(window);
        }

        internal static void ShowError(string message)
        {
            new ErrorWindow(message).ShowDialog();
        }

        private static void ShowDowngradeError()
        {
            ShowError(Resources.DowngradeMessage);
            Model.FinalResult = Model.ERROR_PRODUCT_VERSION;
            BootstrapperDispatcher.InvokeShutdown();
        }
    }
}
