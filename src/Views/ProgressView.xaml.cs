/*
 * Progress screen that moves automation focus to its message text when it is created. It does so
 * again each time the shared install view model reports a change to Message or InstallingPackage.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for ProgressView.xaml
    /// </summary>
    public partial class ProgressView : UserControl
    {
        public ProgressView()
        {
            InitializeComponent();
            Utilities.UIElementExtensions.SetAutomationPeerFocus(messageTextBlock);

            // The handler is attached only while the view is visible and removed when it is
            // hidden, so a hidden view does not steal focus on model updates.
            IsVisibleChanged += (s, e) =>
            {
                if (this.IsVisible)
                {
                    ViewClientBA.InstallViewModel.PropertyChanged += InstallViewModel_PropertyChanged;
                }
                else
                {
                    ViewClientBA.InstallViewModel.PropertyChanged -= InstallViewModel_PropertyChanged;
                }
            };
        }

        private void InstallViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Message") || e.PropertyName.Equals("InstallingPackage"))
            {
                Utilities.UIElementExtensions.SetAutomationPeerFocus(messageTextBlock);
            }
        }
    }
}
