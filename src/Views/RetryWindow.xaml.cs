using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Forms;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for RetryWindow.xaml
    /// </summary>
    public partial class RetryWindow : Window
    {
        /// <summary>
        /// Read by the caller after the window closes; it stays Cancel unless a button set it.
        /// </summary>
        public DialogResult result;

        /// <summary>
        /// Constructor takes in all necessary info
        /// </summary>
        /// <param name="body"></param>
        public RetryWindow(string body)
        {
            InitializeComponent();
            DataContext = this;

            Body.Text = body;

            // Cancel is the default so closing with the title bar or Alt+F4 counts as cancelling.
            this.result = System.Windows.Forms.DialogResult.Cancel;
        }

        /// <summary>
        /// Set this.result to Retry. Called when the retry button is pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Retry(object sender, RoutedEventArgs e)
        {
            // The result is set before Close so it is in place when the caller reads it after the
            // dialog returns.
            this.result = System.Windows.Forms.DialogResult.Retry;
            this.Close();
        }

        /// <summary>
        /// Set this.result to Ignore. Called when the ignore button is pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Ignore(object sender, RoutedEventArgs e)
        {
            this.result = System.Windows.Forms.DialogResult.Ignore;
            this.Close();
        }

        /// <summary>
        /// Set this.result to Cancel and close the window. Called when the cancel button is pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.result = System.Windows.Forms.DialogResult.Cancel;
            this.Close();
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
