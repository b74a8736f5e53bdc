using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;

namespace EvteTo.ViewClient.Utilities
{
    // See ButtonAutomationPeers.cs for additional details on the purpose of this
    // Button extension (in the context of UIA-Verify)
    public class AutomationHiddenRepeatButton : RepeatButton
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AutomationHiddenRepeatButtonAutomationPeer(this);
        }
    }

    /// <summary>
    /// Keeps the repeat button out of both automation views and reports no children, whatever its
    /// visibility.
    /// </summary>
    class AutomationHiddenRepeatButtonAutomationPeer : RepeatButtonAutomationPeer
    {
        public AutomationHiddenRepeatButtonAutomationPeer(RepeatButton button)
            : base(button)
        {
        }

        protected override bool IsControlElementCore()
        {
            // Do not include this element in the automation tree
            return false;
        }
        protected override bool IsContentElementCore()
        {
            // Do not include this element in the automation tree
            return false;
        }
        protected override List<AutomationPeer> GetChildrenCore()
        {
            // Even if IsControlElementCore is returning false, by default, the
            // UIA framework uses the visuals as a basis for the child peers. We
            // do not want this in these elements
            return new List<AutomationPeer>();
        }
    }
}
