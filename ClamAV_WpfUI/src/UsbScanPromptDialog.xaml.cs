/*
 * Shows a small toast-style prompt for a drive, placed at the bottom right of the work area, that
 * counts down and skips the scan if left alone. The DriveInfo constructor builds a title and a
 * specs line, then forwards to the string constructor. That constructor wires pause-on-hover and a
 * one-second timer, which starts only once the window has loaded and been positioned. Scan, skip,
 * close and timeout all go through Dismiss, which closes the window and runs at most one callback,
 * once.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace ClamAV_WpfUI
{
    public partial class UsbScanPromptDialog : Window
    {
        private readonly string _drivePath;
        private readonly Action<string> _onScan;
        private readonly Action? _onSkip;

        private readonly DispatcherTimer _countdownTimer;
        /// <summary>
        /// Counts unpaused seconds down from 20; each tick removes one, and reaching zero
        /// auto-skips.
        /// </summary>
        private int _secondsRemaining = 20;
        private bool _isPaused = false;
        /// <summary>
        /// Set by the first Dismiss so that later clicks or ticks do nothing.
        /// </summary>
        private bool _isActionTaken = false;

        /// <summary>
        /// An unready drive or a blank label gives "Removable Disk (E:)"; a labelled drive reads
        /// like "BACKUP (E:)", with the trailing backslash trimmed from the name.
        /// </summary>
        public UsbScanPromptDialog(System.IO.DriveInfo drive, Action<string> onScan, Action? onSkip = null)
            : this(drive.RootDirectory.FullName, 
                   !drive.IsReady || string.IsNullOrWhiteSpace(drive.VolumeLabel) ? $"Removable Disk ({drive.Name.TrimEnd('\\')})" : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})",
                   FormatDriveSpecs(drive), 
                   onScan, 
                   onSkip)
        {
        }

        public UsbScanPromptDialog(string drivePath, string driveTitle, string driveSpecs, Action<string> onScan, Action? onSkip = null)
        {
            InitializeComponent();

            _drivePath = drivePath;
            _onScan = onScan;
            _onSkip = onSkip;

            // Bind details
            TxtDriveName.Text = driveTitle;
            TxtDriveDetails.Text = driveSpecs;

            // Attach loaded event to set position to bottom right above the taskbar
            Loaded += UsbScanPromptDialog_Loaded;

            // Pause countdown on mouse enter
            MouseEnter += (s, e) =>
            {
                // Ticks keep firing while paused but are ignored, so the remaining seconds are
                // frozen rather than reset.
                _isPaused = true;
                TxtCountdown.Text = "Auto-dismiss paused";
            };

            // Resume countdown on mouse leave
            MouseLeave += (s, e) =>
            {
                // Restores the countdown text with the frozen value, because entering the window
                // replaced it.
                _isPaused = false;
                UpdateCountdownDisplay();
            };

            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _countdownTimer.Tick += CountdownTimer_Tick;
        }

        private static string FormatDriveSpecs(System.IO.DriveInfo d)
        {
            // Any exception while reading the drive is caught and returns a generic line, so the
            // constructor still succeeds.
            try
            {
                if (!d.IsReady) return "Drive Connected (Ready)";
                // Sizes are in binary gigabytes: 16,106,127,360 bytes divided by 1,073,741,824
                // gives 15.0, shown as "15.0 GB".
                double totalGb = d.TotalSize / (1024.0 * 1024.0 * 1024.0);
                double freeGb = d.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
                string format = string.IsNullOrEmpty(d.DriveFormat) ? "FAT32/NTFS" : d.DriveFormat;
                return $"Capacity: {totalGb:F1} GB • Free: {freeGb:F1} GB • {format}";
            }
            catch { return "Portable Storage Device (Ready)"; }
        }

        private void UsbScanPromptDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Calculate bottom-right position above taskbar using the screen's WorkArea
                Rect workingArea = SystemParameters.WorkArea;
                // ActualWidth and ActualHeight are only known after layout, which is why this runs
                // in Loaded; a positioning failure is swallowed and the countdown still starts.
                this.Left = workingArea.Right - this.ActualWidth - 20; // 20px margin from right edge
                this.Top = workingArea.Bottom - this.ActualHeight - 20; // 20px margin from taskbar
            }
            catch { }

            _countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            if (_isPaused) return;

            // From 20, the display reads 19 after the first tick, and the twentieth unpaused tick
            // reaches 0 and skips.
            _secondsRemaining--;
            if (_secondsRemaining <= 0)
            {
                _countdownTimer.Stop();
                Dismiss(false); // Auto-skip after 20 seconds
                return;
            }

            UpdateCountdownDisplay();
        }

        private void UpdateCountdownDisplay()
        {
            TxtCountdown.Text = $"Auto-skipping in {_secondsRemaining}s...";
        }

        private void BtnScanNow_Click(object sender, RoutedEventArgs e)
        {
            Dismiss(true);
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            Dismiss(false);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Dismiss(false);
        }

        private void Dismiss(bool isScanRequested)
        {
            // A timeout tick and a click, or two quick clicks, can both arrive here; the flag
            // stops a second close and a second callback.
            if (_isActionTaken) return;
            _isActionTaken = true;
            _countdownTimer.Stop();

            // Closing first means the scan or skip callback runs with the prompt already gone.
            this.Close();

            if (isScanRequested)
            {
                _onScan?.Invoke(_drivePath);
            }
            else
            {
                _onSkip?.Invoke();
            }
        }
    }
}
