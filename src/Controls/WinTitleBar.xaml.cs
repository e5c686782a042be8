/*
 * Custom window title bar that finds its hosting window on each use and lets the user drag it,
 * double-click to maximize or restore, minimize and close it; every action does nothing while the
 * control is not inside a window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VpnApp.Controls
{
    public partial class WinTitleBar : UserControl
    {
        public WinTitleBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-evaluated on every access; null while the control is not hosted in a window.
        /// </summary>
        private Window ParentWindow => Window.GetWindow(this);

        private void DragRegion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ParentWindow == null)
            {
                return;
            }

            // Double-click is checked before DragMove so it toggles maximize rather than starting
            // a drag.
            if (e.ClickCount == 2)
            {
                ToggleMax();
                return;
            }

            try
            {
                ParentWindow.DragMove();
            }
            catch
            {
                // Ignore drag errors when drag is not allowed at that moment.
            }
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            var w = ParentWindow;
            if (w != null)
            {
                w.WindowState = WindowState.Minimized;
            }
        }

        private void Max_Click(object sender, RoutedEventArgs e)
        {
            ToggleMax();
        }

        private void ToggleMax()
        {
            var w = ParentWindow;
            if (w == null)
            {
                return;
            }

            // Any state other than Maximized, including Minimized, goes to Maximized.
            w.WindowState = w.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow?.Close();
        }
    }
}
