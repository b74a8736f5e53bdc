/*
 * Uninstall screen that moves automation focus to its message text as soon as the XAML is loaded,
 * so screen readers reach it first.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for UninstallView.xaml
    /// </summary>
    public partial class UninstallView : UserControl
    {
        public UninstallView()
        {
            InitializeComponent();
            Utilities.UIElementExtensions.SetAutomationPeerFocus(messageTextBlock);
        }
    }
}
