using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvteTo.ViewClient.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // All views share the single InstallViewModel held by ViewClientBA.
            DataContext = ViewClientBA.InstallViewModel;

            // Closing the window by any route runs the cancel command, so the close button cannot
            // leave the install running unseen.
            this.Closed += (sender, e) =>
            {
                ViewClientBA.InstallViewModel.CancelCommand.Execute(this);
            };

            // The handler is never removed; it lives as long as the view model.
            ViewClientBA.InstallViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName.Equals("CustomEnabled"))
                {
                    // center the window when the CustomView is enabled and the window's layout is updated
                    CenterWindow();
                }
                else if (e.PropertyName.Equals("ProgressEnabled"))
                {
                    //Lock the windows so that it would also go into the front when the Progress Window pops up
                    EvteTo.ViewClient.Utilities.PInvoke.LockSetForegroundWindow(ViewClientBA.InstallViewModel.ProgressEnabled ? EvteTo.ViewClient.Utilities.PInvoke.LSFW_LOCK : EvteTo.ViewClient.Utilities.PInvoke.LSFW_UNLOCK);
                    // Recentre only when progress turns on, since the window size changes with the
                    // view.
                    if (ViewClientBA.InstallViewModel.ProgressEnabled)
                    {
                        CenterWindow();
                    }
                }
            };
        }

        /// <summary>
        /// Center the window to the Monitor that MainWindow is located.
        ///
        /// If we are going to support multiple monitors, we should get the monitor selection
        /// from user.
        /// </summary>
        private void CenterWindow()
        {
            //
            // Fix the problem that the text of toggle button and error text is overlayed by using
            // 'InvokeAsync', 'Dispatcher.Background', and WindowStartupLocation.Manual.
            //
            // I still have no idea why the text overlay is not fixed by 'UpdateLayout()',
            // 'SizeToContent = SizeToContent.Manual',
            // or by a normal way.
            //
            this.Dispatcher.InvokeAsync(() =>
            {
                //define this at first or we will get flickering center window
                WindowStartupLocation = WindowStartupLocation.Manual;

                //Get selected monitor by WPF
                Screen selectedScreen = Screen.FromHandle(new WindowInteropHelper(this).Handle);
                // PresentationSource is null before the window has a handle, so DPI scaling cannot
                // be read then.
                PresentationSource source = PresentationSource.FromVisual(this);
                // WorkingArea is in device pixels; dividing by the M22 scale converts it to WPF
                // units, e.g. 2160 pixels at 200% gives a MaxHeight of 1080.
                if (source != null)
                {
                    /*
                     * when the resolution is higher than 1920x1080, the maxheight/width initialized before
                     * may be offset by the resolution, we can maximize it simply by using workspace instead
                     */
                    this.MaxHeight = selectedScreen.WorkingArea.Height / source.CompositionTarget.TransformToDevice.M22;
                }
                else
                {
                    // Without a source the pixel height is used unscaled, which is only exact at
                    // 100% scaling.
                    this.MaxHeight = selectedScreen.WorkingArea.Height;
                }

                // Centring uses the working area of the monitor holding the window, so the taskbar
                // is excluded.
                Utilities.WindowExtensions.Center(this, new Rect(selectedScreen.WorkingArea.X, selectedScreen.WorkingArea.Y, selectedScreen.WorkingArea.Width,
                    selectedScreen.WorkingArea.Height));
            },
            DispatcherPriority.Background);
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        private void DragRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons move nothing.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
