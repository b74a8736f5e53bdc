using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Forms;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// Constructor takes in all necessary info
        /// </summary>
        /// <param name="header"></param>
        /// <param name="body"></param>
        public HelpWindow(string header, string body)
        {
            InitializeComponent();
            // Binding to itself lets the XAML bind to this window's own members.
            DataContext = this;

            Header.Text = header;
            Body.Text = body;

            // The header names the group box for assistive tools, while the body text takes focus
            // below.
            AutomationProperties.SetName(BodyGroupbox, header);

            Utilities.UIElementExtensions.SetAutomationPeerFocus(Body);
        }

        /// <summary>
        /// Closes the dialog. Called when the close button is pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DragRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons move nothing.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
