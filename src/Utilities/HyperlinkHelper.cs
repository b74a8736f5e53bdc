/*
 * Adds an attached flag that, when true on a Hyperlink, opens the link's URI through Process.Start
 * instead of letting WPF navigate to it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace EvteTo.ViewClient.Utilities
{
   public class HyperlinkHelper
   {
      public static readonly DependencyProperty LaunchByDefaultProperty = 
         DependencyProperty.RegisterAttached("LaunchByDefault",
                                             typeof(bool),
                                             typeof(HyperlinkHelper),
                                             new PropertyMetadata(false, OnLaunchByDefaultChanged));

      public static bool GetLaunchByDefault(DependencyObject dp)
      {
         return (bool)dp.GetValue(LaunchByDefaultProperty);
      }

      public static void SetLaunchByDefault(
         DependencyObject dp, bool value)
      {
         dp.SetValue(LaunchByDefaultProperty, value);
      }
      
      private static void OnLaunchByDefaultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         var hyperlink = d as Hyperlink;
         if (hyperlink == null)
            return;

         // Removing the old handler before adding the new one keeps at most one subscription per
         // hyperlink however often the flag toggles; elements other than Hyperlink are ignored.
         if ((bool)e.OldValue)
            hyperlink.RequestNavigate -= OnLaunchByDefault;

         if ((bool)e.NewValue)
            hyperlink.RequestNavigate += OnLaunchByDefault;
      }

      private static void OnLaunchByDefault(object sender, RequestNavigateEventArgs e)
      {
         try
         {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
         }
         catch (Exception ex)
         {
            ViewClientBA.LogMessage($"ERROR: {ex.Message}. Please try to open it manually.", ViewClientBA.GetMethodName());
         }

         // Marked handled even when the launch failed, so the hosting frame never navigates and
         // the error reaches only the log.
         e.Handled = true;
      }
   }
}
