/*
 * Code-behind for an install options panel. Its help buttons share one click handler, which picks
 * a header and body resource string from the button's Tag and shows them in a modal HelpWindow
 * placed against the owning window. A browse button opens a WinForms folder picker that starts at
 * the view model's INSTALLDIR and writes the chosen path back only when the user confirms. Both
 * handlers use the control's context: the popup needs a hosting Window, and the browse handler
 * expects DataContext to be an InstallViewModel.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for CustomView.xaml
    /// </summary>
    public partial class CustomView : UserControl
    {
        public CustomView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Helper event handler for the help buttons to popup the help window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PopupHelpWindow(object sender, RoutedEventArgs e)
        {
            // Each help button needs a Tag; a null Tag makes ToString throw, and a sender that is
            // not a Button fails the cast.
            string tag = ((Button)sender).Tag.ToString();

            // If the tag matches none of the cases below, both strings stay empty and the help
            // window still opens with no text.
            string header = "";
            string body = "";
            if (tag == "Installdir")
            {
                header = Properties.Resources.Installdir_Header;
                body = Properties.Resources.Installdir_Body;
            }
            else if(tag == "InternetProtocol")
            {
                header = Properties.Resources.InternetProtocol_Header;
                body = Properties.Resources.InternetProtocol_Body;
            }
            else if (tag == "FIPS")
            {
                header = Properties.Resources.FIPS_Header;
                body = Properties.Resources.FIPS_Body;
            }
            else if (tag == "USB")
            {
                header = Properties.Resources.USB_Header;
                body = Properties.Resources.USB_Body;
            }
            else if (tag == "TSSO")
            {
                header = Properties.Resources.TSSO_Header;
                body = Properties.Resources.TSSO_Body;
            }
            else if (tag == "URLRedirection")
            {
                header = Properties.Resources.URLRedirection_Header;
                body = Properties.Resources.URLRedirection_Body;
            }
            else if (tag == "UNCRedirection")
            {
                header = Properties.Resources.UNCRedirection_Header;
                body = Properties.Resources.UNCRedirection_Body;
            }
            else if (tag == "LogInMenu")
            {
                header = Properties.Resources.LogInMenu_Header;
                body = Properties.Resources.LogInMenu_Body;
            }
            else if (tag == "LogInDefault")
            {
                header = Properties.Resources.LogInDefault_Header;
                body = Properties.Resources.LogInDefault_Body;
            }
            else if (tag == "DefaultConnectionServer")
            {
                header = Properties.Resources.DefaultConnectionServer_Header;
                body = Properties.Resources.DefaultConnectionServer_Body;
            }
            else if (tag == "CEFSupport")
            {
                // The tag "CEFSupport" reads the CEFFeatures resources, so the tag and the
                // resource names differ here.
                header = Properties.Resources.CEFFeatures_Header;
                body = Properties.Resources.CEFFeatures_Body;
            }
            else if (tag == "EnableHznProtect")
            {
                // This pair uses a _Title resource rather than a _Header one.
                header = Properties.Resources.HznProtect_Title;
                body = Properties.Resources.HznProtect_Body;
            }

            HelpWindow helpWindow = new HelpWindow(header, body);
            Window mainWindow = Window.GetWindow((Button)sender);
            // The help window starts half this view's rendered width to the right of the window's
            // left edge. For example, a window at Left 100 holding a 600-wide view puts it at 400,
            // and 30 units below the window's top.
            helpWindow.Left = mainWindow.Left + (this.ActualWidth / 2);
            helpWindow.Top = mainWindow.Top + 30;
            // ShowDialog blocks until the help window closes.
            helpWindow.ShowDialog();
        }

        private void WhereToInstallButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            // The as-cast yields null if DataContext is not an InstallViewModel, and reading
            // INSTALLDIR on the next line would then throw.
            ViewModels.InstallViewModel viewmodel = this.DataContext as ViewModels.InstallViewModel;

            folderBrowserDialog.Description = Properties.Resources.BrowseFolderDescription;
            // The picker opens at the current install directory.
            folderBrowserDialog.SelectedPath = viewmodel.INSTALLDIR;
            //The FolderBrowserDialog does not prompt a user to create a new folder in Windows XP or Windows Server 2003 if the ShowNewFolderButton
            //property is true, but the user can still type in a new path using the Path box.
            folderBrowserDialog.ShowNewFolderButton = true;
            // Cancel or close leaves INSTALLDIR unchanged.
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                viewmodel.INSTALLDIR = folderBrowserDialog.SelectedPath;
            }
            folderBrowserDialog.Dispose();
        }
    }
}
