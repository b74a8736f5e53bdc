using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;

namespace EvteTo.ViewClient.Utilities
{
    // The purpose of this Button extension is to allow automation testing, more specifically
    // UIA-Verify. The UIA framework uses an element tree that is built using AutomationPeers.
    // AutomationPeers are created by default when using the built-in WPF elements, but these
    // elements should not automatically be included in the tree. In this Button extension, we
    // explicitly tell the automation whether or not the element should be included in the tree,
    // and if it should include its children
    public class Button : System.Windows.Controls.Button
    {
        /// <summary>
        /// Cached so that visibility changes are raised on the same peer the automation tree
        /// already holds.
        /// </summary>
        private ButtonAutomationPeer _peer;

        public Button() : base()
        {
            IsVisibleChanged += AutomationButton_IsVisibleChanged;
        }

        /// <summary>
        /// The peer's answers depend on visibility, so clients are told that both element flags may
        /// have changed whenever visibility flips. Nothing is raised before a peer exists.
        /// </summary>
        void AutomationButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_peer != null)
            {
                _peer.RaisePropertyChangedEvent(AutomationElementIdentifiers.IsControlElementProperty,
                    e.OldValue, e.NewValue);
                _peer.RaisePropertyChangedEvent(AutomationElementIdentifiers.IsContentElementProperty,
                    e.OldValue, e.NewValue);
            }
        }

        /// <summary>
        /// One peer per button for its whole lifetime.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            if (_peer == null)
                _peer = new ThisButtonAutomationPeer(this);

            return _peer;
        }
    }

    /// <summary>
    /// Reports the button in the control and content views, and reports its children, only while
    /// it is visible (IsVisible, so a hidden parent hides it too, as IsVisibleChanged reports).
    /// </summary>
    class ThisButtonAutomationPeer : System.Windows.Automation.Peers.ButtonAutomationPeer
    {
        public ThisButtonAutomationPeer(System.Windows.Controls.Button button)
         : base(button)
        {
        }

        protected override bool IsControlElementCore()
        {
            // If the button is visible, its type can determine if it should be in
            // the tree. In the validation tool, the elements that we want to include
            // in the tree are Document, Button, Text and CheckBox

            return this.Owner.IsVisible;
        }

        protected override bool IsContentElementCore()
        {
            // See IsControlElementCore for description of the "true" condition
            return this.Owner.IsVisible;
        }

        protected override List<System.Windows.Automation.Peers.AutomationPeer> GetChildrenCore()
        {
            // A visible button reports the children of the base peer; a button
            // that is not visible reports no children at all

            if (this.Owner.IsVisible)
            {
                return base.GetChildrenCore();
            }

            // An empty list rather than the base children, so a hidden button contributes no child
            // peers.
            return new List<AutomationPeer>();
        }
    }
}
