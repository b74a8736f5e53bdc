/*
 * Completion screen that moves automation focus to its message text as soon as the XAML is loaded,
 * so screen readers reach it first.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for FinishView.xaml
    /// </summary>
    public partial class FinishView : UserControl
    {
        public FinishView()
        {
            InitializeComponent();
            Utilities.UIElementExtensions.SetAutomationPeerFocus(messageTextBlock);
        }
    }
}
