/*
 * Failure screen that moves automation focus to its message text as soon as the XAML is loaded, so
 * screen readers reach it first.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for FailedView.xaml
    /// </summary>
    public partial class FailedView : UserControl
    {
        public FailedView()
        {
            InitializeComponent();
            Utilities.UIElementExtensions.SetAutomationPeerFocus(messageTextBlock);
        }
    }
}
