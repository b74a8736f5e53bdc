using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Forms;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window
    {
        /// <summary>
        /// Constructor takes in all necessary info
        /// </summary>
        /// <param name="body"></param>
        public ErrorWindow(string body)
        {
            InitializeComponent();
            // Binding to itself lets the XAML bind to this window's own members.
            DataContext = this;

            Body.Text = body;
            // The text is also set as the automation name so screen readers announce the error
            // message.
            AutomationProperties.SetName(Body, body);

            // Focus moves to the message so it is read first when the dialog opens.
            Utilities.UIElementExtensions.SetAutomationPeerFocus(Body);
        }

        /// <summary>
        /// Update the Action button text.
        /// </summary>
        /// <param name="text"></param>
        public void UpdateActionButtonDisplayText(string text)
        {
            // Lets callers relabel the single button while it still only closes the dialog.
            this.ActionButton.Content = text;
        }

        /// <summary>
        /// Closes the dialog. Called when the action button is pressed.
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
