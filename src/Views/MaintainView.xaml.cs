/*
 * Maintenance screen that moves automation focus to its message text as soon as the XAML is
 * loaded, so screen readers reach it first.
 */
using System.Windows.Controls;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for MaintainView.xaml
    /// </summary>
    public partial class MaintainView : UserControl
    {
        public MaintainView()
        {
            InitializeComponent();
            Utilities.UIElementExtensions.SetAutomationPeerFocus(messageTextBlock);
        }
    }
}
