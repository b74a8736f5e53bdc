/*
 * Lets XAML set an element's UI Automation name from two attached values: a name and an optional
 * composite format. Changing either value queues one recomputation on the element's dispatcher.
 * That recomputation reads both current values and writes the result to AutomationProperties.Name,
 * so setting both, in either order, ends with the combined text.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;

namespace EvteTo.ViewClient.Utilities
{
    public class AutomationPropertiesHelper
    {
        public static readonly DependencyProperty NameProperty =
           DependencyProperty.RegisterAttached("Name", typeof(string),
                                               typeof(AutomationPropertiesHelper),
                                               new PropertyMetadata(String.Empty, OnNameChanged));

        public static string GetName(DependencyObject dp)
        {
            return (string)dp.GetValue(NameProperty);
        }

        public static void SetName(DependencyObject dp, string value)
        {
            dp.SetValue(NameProperty, value);
        }

        public static readonly DependencyProperty FormatProperty =
           DependencyProperty.RegisterAttached("Format", typeof(string),
                                               typeof(AutomationPropertiesHelper),
                                               new PropertyMetadata(String.Empty, OnFormatChanged));

        public static string GetFormat(DependencyObject dp)
        {
            return (string)dp.GetValue(FormatProperty);
        }

        public static void SetFormat(DependencyObject dp, string value)
        {
            dp.SetValue(FormatProperty, value);
        }

        private static void OnNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpdateAutomationPropertiesName(d);
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpdateAutomationPropertiesName(d);
        }

        private static void UpdateAutomationPropertiesName(DependencyObject d)
        {
            if (d == null)
                return;

            // Background priority defers the write behind higher-priority dispatcher work. The
            // lambda reads Name and Format when it runs, not when it is queued, so two quick
            // changes both write the latest pair.
            d.Dispatcher.InvokeAsync(() =>
            {
               string format = GetFormat(d);
               if (string.IsNullOrEmpty(format))
               {
                  AutomationProperties.SetName(d, GetName(d));
               }
               else
               {
                  // The format's index 0 receives the name, e.g. format "Step: {0}" and name
                  // "Install" give "Step: Install". A format that refers to any other index throws
                  // FormatException inside the dispatcher callback.
                  AutomationProperties.SetName(d, string.Format(format, GetName(d)));
               }
            }, DispatcherPriority.Background);
        }
    }
}
