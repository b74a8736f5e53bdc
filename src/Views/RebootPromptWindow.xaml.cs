using System.Windows;
using System.Windows.Input;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for RebootPromptWindow.xaml
    /// </summary>
    public partial class RebootPromptWindow : Window
    {
        public RebootPromptWindow()
        {
            InitializeComponent();
            // Shares the installer's view model so the prompt's bindings act on the same install
            // state.
            DataContext = ViewClientBA.InstallViewModel;
            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
            Utilities.UIElementExtensions.SetAutomationPeerFocus(messageTextBlock);
        }
        /// <summary>
        /// Escape is taken in preview so it is handled before any focused control can consume it.
        /// </summary>
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                //cancel the default message loop to not show the cancel window (next close)
                ViewClientBA.InstallViewModel.RebootPromptCancelCommand.Execute(null);
                //close the dialog
                Close();
            }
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
