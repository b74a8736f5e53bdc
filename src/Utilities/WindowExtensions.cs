/*
 * Moves, centers and validates WPF windows through their native handles, and moves UI Automation
 * focus onto an element. Handle reads the existing handle without creating one, while EnsureHandle
 * creates it if needed. IsValid requires a nonzero handle that the native check accepts. Center
 * places the window at a rect's top-left, then repositions it from the window's native size. Every
 * MoveTo keeps size and Z order.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Windows.Threading;

namespace EvteTo.ViewClient.Utilities
{
    public static class UIElementExtensions
    {
        public static void SetAutomationPeerFocus(this UIElement @this)
        {
            if (@this == null)
                return;

            // Runs later at Background priority, so the checks below see the element's state at
            // that time, not at the call.
            @this.Dispatcher.InvokeAsync(() =>
            {
                // Nothing is done when no automation client listens for property changes.
                if (AutomationPeer.ListenerExists(AutomationEvents.PropertyChanged) == false)
                    return;

                if (@this.Focusable == false)
                    return;

                var automationPeer = UIElementAutomationPeer.FromElement(@this)
                                  ?? UIElementAutomationPeer.CreatePeerForElement(@this);

                if (automationPeer == null)
                    return;

                automationPeer.SetFocus();
            }, DispatcherPriority.Background);
        }
    }

    public static class WindowExtensions
    {
        /// <summary>
        /// Gives IntPtr.Zero while the native window is not yet created, unlike EnsureHandle.
        /// </summary>
        public static IntPtr Handle(this Window @this)
        {
            return new WindowInteropHelper(@this).Handle;
        }

        public static IntPtr EnsureHandle(this Window @this)
        {
            return new WindowInteropHelper(@this).EnsureHandle();
        }

        public static Boolean IsValid(this Window @this)
        {
            var handle = @this.Handle();

            return handle != IntPtr.Zero && PInvoke.IsWindow(handle);
        }

        public static Rect GetWindowRect(this Window @this)
        {
            return PInvoke.GetWindowRect(@this.Handle());
        }

        public static void Center(this Window @this, Rect rect)
        {
            if (@this == null || @this.IsValid() == false)
                return;

            @this.MoveTo(rect.TopLeft);

            // The size comes from the native window after the first move.
            var winRect = @this.GetWindowRect();
            var position = rect.Center(winRect.Width, winRect.Height);
            // A computed corner outside rect is replaced by rect's own top-left.
            if (!rect.Contains(position.TopLeft)) {
                position.X = rect.X;
                position.Y = rect.Y;
            }
            @this.MoveTo(position.TopLeft);
        }

        public static Window MoveTo(this Window @this, Point location, Boolean activated = false)
        {
            // The zero width and height are ignored because of SWP_NOSIZE.
            PInvoke.SetWindowPos(@this.Handle(), IntPtr.Zero,
                location.X.ToInt32(), location.Y.ToInt32(),
                0, 0, SetWindowPos_uFlags.SWP_NOSIZE | SetWindowPos_uFlags.SWP_NOZORDER |
                (activated == false ? SetWindowPos_uFlags.SWP_NOACTIVATE : 0));

            return @this;
        }

        /// <summary>
        /// Offset is a fraction of rect's size: rect (100,50) 400x200 with offset (0.5,0.25) moves
        /// to (300,100).
        /// </summary>
        public static Window MoveTo(this Window @this, Rect rect, Point offset)
        {
            return @this.MoveTo(new Point(
                rect.X + (rect.Width * offset.X),
                rect.Y + (rect.Height * offset.Y)));
        }
    }
}
