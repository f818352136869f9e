/*
 * Runs the flyout shown when the tray icon is right-clicked. It has a status header, a real-time
 * protection toggle, and shortcuts that hand work to the main window. The tray manager creates one
 * instance and reuses it. ShowAtCursor reads the current state from MainWindow, lays the window
 * out off-screen to learn its size, then places it beside the cursor inside the work area.
 * DismissMenu hides the flyout on focus loss, on Escape, or after any action except the toggle,
 * and _isClosingMenu stops that from running twice in one opening.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Wpf.Ui.Controls;

namespace ClamAV_WpfUI
{
    public partial class TrayMenuWindow : Window
    {
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        private readonly MainWindow _mainWindow;
        /// <summary>
        /// DismissMenu sets this flag and ShowAtCursor clears it. Hiding an active window
        /// deactivates it, which raises Deactivated and calls DismissMenu a second time, and the
        /// flag makes that second call return at once.
        /// </summary>
        private bool _isClosingMenu = false;

        /// <summary>
        /// The two shapes are parsed once and shared by all instances, and SyncProtectionState
        /// swaps the icon between them.
        /// </summary>
        private static readonly System.Windows.Media.Geometry ShieldActiveGeom = System.Windows.Media.Geometry.Parse("M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1M10,17L6,13L7.41,11.59L10,14.17L16.59,7.58L18,9L10,17Z");
        private static readonly System.Windows.Media.Geometry ShieldPausedGeom = System.Windows.Media.Geometry.Parse("M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1M13,17H11V15H13V17M13,13H11V7H13V13Z");

        public TrayMenuWindow(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;

            // Close when the flyout loses focus
            this.Deactivated += (_, _) => DismissMenu();

            // Close on Escape
            this.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // Marking the key handled stops this Escape press from going on to the focused
                    // control as KeyDown.
                    e.Handled = true;
                    DismissMenu();
                }
            };
        }

        /// <summary>
        /// Repaints every status element for one of two states, building each brush from a hex
        /// string on every call. badgeText is used only in the paused state.
        /// </summary>
        public void SyncProtectionState(bool isActive, string badgeText)
        {
            if (isActive)
            {
                StatusDot.Fill = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#16A34A"));
                TxtStatusTitle.Text = "Real-Time Protection Active";
                StatusBadge.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DCFCE7"));
                TxtStatusBadge.Text = "ACTIVE";
                TxtStatusBadge.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#15803D"));
                IconRealtime.Data = ShieldActiveGeom;
                IconRealtime.Fill = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#16A34A"));
                TxtRealtimeLabel.Text = "Disable Real-Time Protection";
                ToggleTrack.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#16A34A"));
                // With the thumb at the right edge and the colored track, the switch shows as on.
                // The paused branch moves the thumb left.
                ToggleThumb.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            }
            else
            {
                StatusDot.Fill = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D97706"));
                TxtStatusTitle.Text = "Real-Time Protection Paused";
                StatusBadge.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEF3C7"));
                // For example, a badgeText of "15 min" shows "15 MIN". Null, empty or whitespace
                // text falls back to "PAUSED".
                TxtStatusBadge.Text = string.IsNullOrWhiteSpace(badgeText) ? "PAUSED" : badgeText.ToUpperInvariant();
                TxtStatusBadge.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B45309"));
                IconRealtime.Data = ShieldPausedGeom;
                IconRealtime.Fill = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D97706"));
                TxtRealtimeLabel.Text = "Enable Real-Time Protection";
                ToggleTrack.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#CBD5E1"));
                ToggleThumb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            }
        }

        public void ShowAtCursor()
        {
            // Re-arms DismissMenu for this opening.
            _isClosingMenu = false;
            SyncProtectionState(_mainWindow.IsRealtimeProtectionActive, _mainWindow.RealtimePauseShortText);

            // Get cursor position in physical screen pixels
            POINT cursorPos;
            GetCursorPos(out cursorPos);

            // Measure the menu's actual height by doing a layout pass first.
            // Render it off-screen (above viewport) so users never see a blurry flash.
            Opacity = 0;
            // Zero opacity and a far off-screen position let the window be shown and measured
            // without a visible jump.
            Left = -20000;
            Top = -20000;

            if (!IsVisible) Show();
            // Forces a layout pass so that ActualWidth and ActualHeight hold real values before
            // the window is positioned.
            UpdateLayout();

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // GetCursorPos returns physical pixels, while Left and Top are in device-independent
            // units, and dividing by the scale converts between them. For example, x = 1500 at
            // 150% (scale 1.5) gives 1000. A scale of zero or less falls back to 1.
            double scaleX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
            double scaleY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;

            // Cursor in logical WPF DIPs
            double cursorX = cursorPos.X / scaleX;
            double cursorY = cursorPos.Y / scaleY;

            // Window dimensions (all WPF logical pixels)
            double winW = ActualWidth > 0 ? ActualWidth : 320;
            // These fallback sizes are used only if layout still reports a zero size.
            double winH = ActualHeight > 0 ? ActualHeight : 340;

            // Work area of the primary monitor in logical pixels
            Rect workArea = SystemParameters.WorkArea;

            // X: anchor menu near cursor, shifted slightly left so right edge is near cursor.
            // Clamp to stay inside work area.
            double targetLeft = cursorX - winW + 24;
            double edge = 4;
            // For example, cursorX 1000 and winW 320 give 1000 - 320 + 24 = 704, so the right edge
            // sits 24 units past the cursor. A cursorX of 100 gives -196, which is clamped to
            // workArea.Left + 4.
            if (targetLeft < workArea.Left + edge) targetLeft = workArea.Left + edge;
            if (targetLeft + winW > workArea.Right - edge) targetLeft = workArea.Right - winW - edge;

            // Y: ALWAYS place the menu ABOVE the cursor click point.
            // windows 11 right-click menu is anchored at cursor with its bottom edge a few px below,
            // meaning it extends upward from the cursor.  We do the same.
            double targetTop = cursorY - winH + 10;

            // Clamp so it never overflows the work area top or bottom
            if (targetTop < workArea.Top + edge) targetTop = cursorY + 4; // fallback: place below if no room above
            // For example, cursorY 200 and winH 340 give -130, which is above the top, so the menu
            // moves below the cursor to 204. If that puts its bottom past workArea.Bottom - 4,
            // this line pulls it back up, so the bottom clamp has the final say.
            if (targetTop + winH > workArea.Bottom - edge) targetTop = workArea.Bottom - winH - edge;

            Left = targetLeft;
            Top = targetTop;

            // Snap into place with no animation
            Opacity = 1.0;

            // Activation is what makes a later click elsewhere raise Deactivated and close the
            // flyout.
            Activate();
            Focus();
        }

        /// <summary>
        /// Hides the window instead of closing it, so the same instance can be shown again. The
        /// window is closed only when the tray manager is disposed.
        /// </summary>
        public void DismissMenu()
        {
            if (_isClosingMenu) return;
            _isClosingMenu = true;

            if (IsVisible)
            {
                Hide();
            }
        }

        // ---- Navigation Actions ----

        private void OpenDashboard_Click(object sender, RoutedEventArgs e)
        {
            // Each action hides the flyout before handing work to the main window.
            DismissMenu();
            _mainWindow.NavigateFromTray("dashboard");
        }

        private void QuickScan_Click(object sender, RoutedEventArgs e)
        {
            DismissMenu();
            // Dashboard and Settings only call NavigateFromTray, but this action restores the main
            // window before starting the scan.
            _mainWindow.RestoreMainWindow();
            _mainWindow.TriggerQuickScanFromTray();
        }

        private void ToggleRealtime_Click(object sender, RoutedEventArgs e)
        {
            // The flyout stays open for the toggle. The display is re-read from MainWindow rather
            // than taken from nextState, so it shows whatever state the setter actually left.
            bool nextState = !_mainWindow.IsRealtimeProtectionActive;
            _mainWindow.SetRealtimeProtectionFromTray(nextState);
            SyncProtectionState(_mainWindow.IsRealtimeProtectionActive, _mainWindow.RealtimePauseShortText);
        }

        private void BrowserExtension_Click(object sender, RoutedEventArgs e)
        {
            DismissMenu();
            _mainWindow.TriggerBrowserExtensionFromTray();
        }

        private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            DismissMenu();
            _mainWindow.RestoreMainWindow();
            _mainWindow.TriggerUpdateCenterFromTray();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            DismissMenu();
            _mainWindow.NavigateFromTray("settings");
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            DismissMenu();
            _mainWindow.ConfirmAndExitApplication();
        }
    }
}
