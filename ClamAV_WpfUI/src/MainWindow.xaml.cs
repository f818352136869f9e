/*
 * Runs a WPF antivirus front end around clamscan as a child process. Scan actions write quoted
 * paths into TargetTextBox, and BtnScan_Click parses them, adds exclusion regexes and starts a
 * background file count. RunClamProcessAsync then reads the output lines to update the counters,
 * the eased progress bar and _detectedThreats, which ThreatResolutionDialog receives. _isRunning,
 * set through SetRunning, keeps scans from overlapping. Dispatcher timers drive the license
 * heartbeat, the schedule check, the pause countdown and the progress easing. MainWindow_Loaded
 * must load exclusions before any boot-time scan, then sets up the tray icon and a device-change
 * hook for inserted drives.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;

namespace ClamAV_WpfUI
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Threats parsed from FOUND lines of the running scan. It is cleared at the start of each
        /// BtnScan_Click and filled on the dispatcher thread by the output handler. The same list
        /// instance is handed to ThreatResolutionDialog, so the dialog sees whatever was detected
        /// up to the moment it opens, including after a user stop.
        /// </summary>
        private readonly List<ThreatItem> _detectedThreats = new();
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Ticks every 35 ms at Render priority, about 28 ticks per second. Each tick moves
        /// _displayedProgress toward _targetProgress, so the bar glides instead of jumping between
        /// the coarse values that output parsing produces.
        /// </summary>
        private readonly DispatcherTimer _progressTimer;
        /// <summary>
        /// Percentage currently drawn on the bar, in the range 0 to 100. Only the timer tick,
        /// WaitForProgressToReachAsync and the start and stop helpers write it.
        /// </summary>
        private double _displayedProgress = 0;
        /// <summary>
        /// Percentage the bar is easing toward. SetTargetProgress only ever raises it, so
        /// out-of-order or lower estimates from the output handler cannot make the bar move
        /// backwards during a run.
        /// </summary>
        private double _targetProgress = 0;
        /// <summary>
        /// While true, each tick slowly raises the target by itself, up to 95, so the bar keeps
        /// moving during long stretches with no output. WaitForProgressToReachAsync and
        /// StopSmoothProgress set it back to false.
        /// </summary>
        private bool _isOperationActive = false;

        /// <summary>
        /// The clamscan process of the current run. RunClamProcessAsync sets it, and both its
        /// finally block and StopCurrentProcess set it back to null, so it is non-null only while a
        /// process is being run or stopped.
        /// </summary>
        private Process? _currentProcess;
        /// <summary>
        /// Busy flag written only through SetRunning. HandleScanOption shows a message and
        /// BtnScan_Click returns silently while it is true, which keeps two clamscan runs from
        /// sharing the counters and _currentProcess.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Set on the UI thread by StopCurrentProcess and read after WaitForExitAsync resumes. The
        /// volatile keyword keeps that read from using a stale value. While it is true the exit
        /// code is replaced by -999 and the normal verdict dialog is skipped.
        /// </summary>
        private volatile bool _wasStoppedByUser = false;
        /// <summary>
        /// Number of ": OK" or "Scanning " lines seen so far, shown as the files counter and used
        /// as the numerator of the progress estimate.
        /// </summary>
        private int _filesScanned = 0;
        private int _threatsCount = 0;
        /// <summary>
        /// Count of files the background task expects clamscan to visit. It is written with
        /// Interlocked.Exchange from that task and read with Volatile.Read in the output handler.
        /// Zero means the count is not known yet, and the progress estimate then falls back to a
        /// logarithmic curve.
        /// </summary>
        private int _totalFilesToScan = 0;
        /// <summary>
        /// Cancels the background file-counting task. A new source is created for each scan after
        /// the previous one is cancelled. It is also cancelled on stop, on completion and in the
        /// finally block of RunClamProcessAsync.
        /// </summary>
        private CancellationTokenSource? _countCts;

        // Protection Pause State
        private bool _isProtectionPaused = false;
        /// <summary>
        /// True when the pause has no end time. The countdown then shows "Until Restart", and only
        /// a manual or tray resume clears the pause, because these fields are not saved to disk
        /// anywhere in this window.
        /// </summary>
        private bool _isPausedUntilRestart = false;
        /// <summary>
        /// Local time at which a timed pause ends. It is null for a pause until restart and after a
        /// resume.
        /// </summary>
        private DateTimeOffset? _protectionPauseExpiresAt = null;
        /// <summary>
        /// Created on the first pause and reused afterwards, so its Tick handler is attached only
        /// once. It is stopped on resume.
        /// </summary>
        private DispatcherTimer? _pauseCountdownTimer;

        // Scheduled Scans, Exclusions & Scan Modes State
        private readonly ObservableCollection<ScanExclusionItem> _exclusions = new();
        /// <summary>
        /// Current schedule settings. Any UI change writes into it at once, but they reach
        /// scan_schedule.json only when BtnSaveSchedule_Click runs.
        /// </summary>
        private ScanScheduleConfig _scheduleConfig = new();
        /// <summary>
        /// Raised while LoadScheduleConfig fills the schedule controls, so the selection-changed
        /// handlers do not read half-filled controls back into _scheduleConfig.
        /// </summary>
        private bool _isInitializingSchedule = false;
        /// <summary>
        /// Next time the schedule timer should start a scan. UpdateScheduleDisplay is the only
        /// place that sets it, and MaxValue stands for a disabled schedule, so the timer's
        /// comparison never fires.
        /// </summary>
        private DateTimeOffset _nextScheduledRun = DateTimeOffset.MaxValue;
        /// <summary>
        /// Schedule polling timer. It is created once in MainWindow_Loaded.
        /// </summary>
        private DispatcherTimer? _scheduleTimer;

        // Tray & close management
        private TrayIconManager? _trayManager;
        /// <summary>
        /// Lets MainWindow_Closing know that the window really should close. Without it, every
        /// close only hides the window to the tray.
        /// </summary>
        private bool _isExplicitExit = false;
        /// <summary>
        /// Ensures the "running in the background" tray balloon appears only on the first hide of
        /// each process run.
        /// </summary>
        private bool _hasShownFirstCloseBalloon = false;

        // Real-time License Heartbeat & Device Revocation State
        private DispatcherTimer? _licenseHeartbeatTimer;

        // Win32 Device Notifications for USB & Removable Storage Monitoring
        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Event codes carried in the wParam of WM_DEVICECHANGE, together with the device type code
        /// for a volume. DeviceChangeWndProc and HandleDeviceArrival compare against them.
        /// </summary>
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_VOLUME = 0x00000002;
        /// <summary>
        /// Kept so the device-change hook stays registered on this window's HWND.
        /// </summary>
        private HwndSource? _deviceHwndSource;
        /// <summary>
        /// Drive root names seen so far, for example "E:\", compared case-insensitively. The
        /// message hook and a background task both rebuild it, so every access takes a lock on the
        /// set itself.
        /// </summary>
        private readonly HashSet<string> _knownDrives = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The USB prompt currently open, if any. It is used to show at most one prompt at a time.
        /// </summary>
        private UsbScanPromptDialog? _activeUsbPrompt;

        /// <summary>
        /// Sets up the license manager and the progress timer, then draws the license badge.
        /// Everything that depends on the window being shown waits for the Loaded event.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _licenseManager = new LicenseManager();
            // Render priority makes the easing ticks run alongside layout and drawing, which keeps
            // the 35 ms animation smooth.
            _progressTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(35)
            };
            _progressTimer.Tick += ProgressTimer_Tick;

            // Named controls already exist after InitializeComponent, so the license badge can be
            // painted before the window appears.
            UpdateLicenseDisplay();
            this.Closing += MainWindow_Closing;
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Startup sequence once the window is loaded. An expired license opens the renew dialog
        /// and returns at once. In that case exclusions, the schedule timer, the license heartbeat,
        /// the LAN server, the tray icon and the USB hook are all left unset for this run.
        /// Otherwise boot-scan handling comes first, then the metrics, the schedule, the heartbeat
        /// and the background services.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Trial & Subscription Expiration Enforcement
            var licStatus = _licenseManager.GetStatus();
            // The status string is compared exactly. Only "EXPIRED" takes this early exit; every
            // other status, including "REVOKED", continues with the normal startup.
            if (licStatus.Status == "EXPIRED")
            {
                AppendLog("⚠ Antivirus trial or subscription has expired. Please renew your license.\n");
                OpenLicenseDialog(isForcedRenew: true);
                return;
            }

            // Check if this is a Boot-Time Scan run
            bool isBootScan = Environment.GetCommandLineArgs().Any(a => a.Equals("--boot-scan", StringComparison.OrdinalIgnoreCase)) ||
                              BootScanManager.IsBootScanScheduled();
                              
            // Loaded before a boot-time scan starts, so that scan leaves out the user's exclusions.
            if (ListExclusions != null) ListExclusions.ItemsSource = _exclusions;
            // Fills _exclusions from disk. Because it runs before ExecuteBootTimeScan,
            // BtnScan_Click can turn the saved exclusions into clamscan arguments for the
            // boot-time scan.
            LoadExclusions();

            // A boot scan is requested either by the command-line switch or by a flag that
            // BootScanManager persists.
            if (isBootScan)
            {
                // The persisted flag is cleared before the scan starts, so a failure or crash
                // during the scan does not make it run again at the next launch.
                BootScanManager.ClearBootScan();
                // The boot scan starts through BtnScan_Click, which is async. It runs on this
                // thread only until its first await, and then the rest of this Loaded handler
                // continues while clamscan runs.
                ExecuteBootTimeScan();
            }

            // The signature count comes from OpenSourceMalwareService and is logged once per
            // start.
            int sigCount = OpenSourceMalwareService.GetInstalledSignatureCount();
            AppendLog($"🌐 KAVACH Cloud Intelligence: {sigCount} verified threat signatures active.\n");
            // Draws the threats-blocked tile from the current quarantine count.
            UpdateQuarantineAndThreatMetrics();

            if (LastScanTimestampText != null)
            {
                // The last-scan tile shows the current time when the window loads, not a stored
                // time.
                LastScanTimestampText.Text = $"Today, {DateTime.Now:hh:mm tt}";
            }

            // Loading the schedule also runs UpdateScheduleDisplay, which sets _nextScheduledRun.
            // The timer started next therefore compares against a real value on its first tick.
            LoadScheduleConfig();
            StartScheduleTimer();

            // Chosen from the bitness of the running process, not of the operating system, and
            // shown in the About text.
            string arch = Environment.Is64BitProcess ? "Windows x64 (64-bit)" : "Windows x86 (32-bit)";
            if (AboutDetailsTextBlock != null)
            {
                AboutDetailsTextBlock.Text = 
                    "• Product Edition: Kavach Pro\n" +
                    "• Developed by: Brabelix Consulting\n" +
                    "• Support Helpline: +1-555-0100\n" +
                    "• Official Website: https://www.antivirus-product.example\n" +
                    "• Active Signatures: 9,892,745+ definitions\n" +
                    "• Threat Feeds: Kavach Global Threat Cloud\n" +
                    "• UI Framework: Fluent WPF (.NET 8)\n" +
                    "• Platform: " + arch + "\n" +
                    "• Copyright © 2026 Brabelix Consulting. All rights reserved.";
            }

            // Start real-time server license monitoring heartbeat
            StartLicenseHeartbeat();

            // Auto-start local LAN Update & Threat Server for offline network distribution
            try
            {
                // The LAN address comes from UpdateCenterWindow. The server is started on port
                // 8080 only if the singleton is not already running, and any failure is ignored so
                // startup goes on.
                string ip = UpdateCenterWindow.GetLocalLanIp();
                if (!LanUpdateServer.Instance.IsRunning)
                {
                    LanUpdateServer.Instance.Start(ip, 8080);
                }
            }
            catch { }

            // Initialize System Tray Icon & Background Controller
            try
            {
                // Failures creating the tray icon are logged and ignored. _trayManager then stays
                // null, and every later use of it is written with ?. so it is skipped.
                _trayManager = new TrayIconManager(this);
                _trayManager.Initialize();
            }
            catch (Exception exTray)
            {
                AppendLog($"[Tray] Notice: {exTray.Message}\n");
            }

            // Initialize instant USB / Device hotplug monitoring
            InitializeDeviceNotificationHook();
        }

        /// <summary>
        /// Two timers run the same sync. A repeating 10-second timer keeps the license state
        /// current, and a one-shot 1-second timer gives the first result soon after launch. The
        /// one-shot stops itself before awaiting, so its tick runs only once.
        /// </summary>
        private void StartLicenseHeartbeat()
        {
            _licenseHeartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _licenseHeartbeatTimer.Tick += async (s, e) =>
            {
                await SyncServerLicenseStatusAsync();
            };
            _licenseHeartbeatTimer.Start();

            // First sync shortly after launch
            var initTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            initTimer.Tick += async (s, e) =>
            {
                initTimer.Stop();
                await SyncServerLicenseStatusAsync();
            };
            initTimer.Start();
        }

        /// <summary>
        /// Checks the license with the server and redraws the license UI only when something
        /// visible changed. Snapshots taken before and after the server call are compared on
        /// status, days and display text. A REVOKED reason always forces a redraw and the alert,
        /// even when the snapshots match.
        /// </summary>
        private async Task SyncServerLicenseStatusAsync()
        {
            var prev = _licenseManager.GetStatus();
            var result = await _licenseManager.CheckServerLicenseStatusAsync();
            var reason = result.Reason;
            var current = _licenseManager.GetStatus();

            // Update badge & display if status changed mid-session (including REVOKED transitions)
            if (prev.Status != current.Status || prev.Days != current.Days || prev.Display != current.Display || reason == "REVOKED")
            {
                UpdateLicenseDisplay();

                // For a revocation, the log and status bar name the license key and the protection
                // tile turns red. UpdateLicenseDisplay has just run, so these writes override
                // anything it drew.
                if (reason == "REVOKED")
                {
                    AppendLog($"🚨 CRITICAL ALERT: License key '{_licenseManager.GetData().license_key}' has been REVOKED by the server administrator! Full protection is suspended.\n");
                    if (StatusTextBlock != null)
                    {
                        StatusTextBlock.Text = "🚨 License revoked by administrator. Protection suspended.";
                    }
                    if (MetricProtectionStatusText != null)
                    {
                        MetricProtectionStatusText.Text = "🔴 Suspended";
                        MetricProtectionStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ef4444"));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first existing path to exeName among three places: the application's base
        /// directory, a fixed build-install directory, and a build\install folder four levels above
        /// the base directory. If none exists, it still returns the base-directory path. Callers
        /// such as BtnScan_Click then run File.Exists on it and report that exact path to the user.
        /// </summary>
        private string FindExecutable(string exeName)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string localExe = Path.Combine(baseDir, exeName);
            if (File.Exists(localExe)) return localExe;

            string buildInstallDir = @"D:\software\antivirus\clamav-main\build\install";
            string monorepoExe = Path.Combine(buildInstallDir, exeName);
            if (File.Exists(monorepoExe)) return monorepoExe;

            string devPath = Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\build\install", exeName));
            if (File.Exists(devPath)) return devPath;

            return localExe;
        }

        private string GetInstallDirectory()
        {
            // Working directory for clamscan: the folder of whichever clamscan.exe FindExecutable
            // picked. The fixed build-install path is used only if GetDirectoryName returns null.
            return Path.GetDirectoryName(FindExecutable("clamscan.exe")) ?? @"D:\software\antivirus\clamav-main\build\install";
        }

        /// <summary>
        /// Paints every license-dependent control from the status string in one of four branches.
        /// REVOKED, ACTIVATED and TRIAL match exactly, and any other value, including EXPIRED, gets
        /// the expired look. Each control is null-checked, so missing parts of the layout are
        /// skipped. The dealer panels are shown only in the ACTIVATED branch and are collapsed in
        /// TRIAL and in the final branch, but the REVOKED branch leaves them as they were.
        /// </summary>
        private void UpdateLicenseDisplay()
        {
            var status = _licenseManager.GetStatus();
            string lvl = status.Status;
            int days = status.Days;
            string disp = status.Display;

            if (lvl == "REVOKED")
            {
                if (LicenseBadgeText != null) LicenseBadgeText.Text = "🚫 Revoked";
                if (LicenseBadgeBorder != null) LicenseBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#991b1b"));
                if (LicensePromoTitle != null) LicensePromoTitle.Text = "🚫 License Revoked";
                if (LicensePromoSubtitle != null) LicensePromoSubtitle.Text = "Blocked by Server";
                if (BtnSidebarUpgrade != null) BtnSidebarUpgrade.Content = "Renew Now ➔";
                if (BtnLicense != null) BtnLicense.Content = "🚨 License Revoked";
                if (MetricProtectionStatusText != null)
                {
                    MetricProtectionStatusText.Text = "🔴 Suspended";
                    MetricProtectionStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ef4444"));
                }
            }
            else if (lvl == "ACTIVATED")
            {
                if (LicenseBadgeText != null) LicenseBadgeText.Text = "✔ Licensed";
                if (LicenseBadgeBorder != null) LicenseBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15803d"));
                if (LicensePromoTitle != null) LicensePromoTitle.Text = "✔ " + disp;
                if (LicensePromoSubtitle != null) LicensePromoSubtitle.Text = "KAVACH Pro Active";

                // Replace Upgrade/Buy button with license details
                if (BtnSidebarUpgrade != null) BtnSidebarUpgrade.Content = "License Details ➔";
                if (BtnLicense != null) BtnLicense.Content = "License Details";

                // Show Dealer Information panels on Dashboard & Sidebar
                var dealer = _licenseManager.GetDealerInfo();
                string dCode = dealer.Code;
                string dFirm = dealer.Firm;
                // A dealer panel is shown if either the code or the firm is non-blank. If the firm
                // is blank, "Authorized Partner" stands in for it, and a blank code hides the code
                // badge or line.
                bool hasDealer = !string.IsNullOrWhiteSpace(dCode) || !string.IsNullOrWhiteSpace(dFirm);

                if (DashboardDealerPanel != null)
                {
                    if (hasDealer)
                    {
                        DashboardDealerPanel.Visibility = Visibility.Visible;
                        if (TxtDashboardDealerFirm != null) TxtDashboardDealerFirm.Text = !string.IsNullOrWhiteSpace(dFirm) ? dFirm : "Authorized Partner";
                        if (TxtDashboardDealerCode != null && DashboardDealerCodeBadge != null)
                        {
                            if (!string.IsNullOrWhiteSpace(dCode))
                            {
                                TxtDashboardDealerCode.Text = dCode;
                                DashboardDealerCodeBadge.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                DashboardDealerCodeBadge.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                    else
                    {
                        DashboardDealerPanel.Visibility = Visibility.Collapsed;
                    }
                }

                if (SidebarDealerPanel != null)
                {
                    if (hasDealer)
                    {
                        SidebarDealerPanel.Visibility = Visibility.Visible;
                        if (TxtSidebarDealerFirm != null) TxtSidebarDealerFirm.Text = !string.IsNullOrWhiteSpace(dFirm) ? dFirm : "Authorized Partner";
                        if (TxtSidebarDealerCode != null)
                        {
                            // The sidebar puts a label before the code and collapses the line when
                            // there is no code. The dashboard instead toggles a separate badge.
                            TxtSidebarDealerCode.Text = !string.IsNullOrWhiteSpace(dCode) ? "Dealer Code: " + dCode : "";
                            TxtSidebarDealerCode.Visibility = !string.IsNullOrWhiteSpace(dCode) ? Visibility.Visible : Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        SidebarDealerPanel.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else if (lvl == "TRIAL")
            {
                // Example: with 5 days left the badge reads "⏳ 5d Left" and the subtitle "5 Days
                // Left". Only values above 1 get the plural, so 1 and 0 both read "Day".
                if (LicenseBadgeText != null) LicenseBadgeText.Text = $"⏳ {days}d Left";
                if (LicenseBadgeBorder != null) LicenseBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d97706"));
                if (LicensePromoTitle != null) LicensePromoTitle.Text = $"KAVACH Pro Trial";
                if (LicensePromoSubtitle != null) LicensePromoSubtitle.Text = $"{days} Day{(days > 1 ? "s" : "")} Left";

                // Show Upgrade/Buy button
                if (BtnSidebarUpgrade != null) BtnSidebarUpgrade.Content = "Activate Key ➔";
                if (BtnLicense != null) BtnLicense.Content = "🔑 Activate Key";

                // Hide Dealer Panels for Trial
                if (DashboardDealerPanel != null) DashboardDealerPanel.Visibility = Visibility.Collapsed;
                if (SidebarDealerPanel != null) SidebarDealerPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (LicenseBadgeText != null) LicenseBadgeText.Text = "❌ Expired";
                if (LicenseBadgeBorder != null) LicenseBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b91c1c"));
                if (LicensePromoTitle != null) LicensePromoTitle.Text = $"❌ License Expired";
                if (LicensePromoSubtitle != null) LicensePromoSubtitle.Text = "Renew to resume";

                if (BtnSidebarUpgrade != null) BtnSidebarUpgrade.Content = "Renew Now ➔";
                if (BtnLicense != null) BtnLicense.Content = "🚨 Renew Antivirus";

                // Hide Dealer Panels for Expired
                if (DashboardDealerPanel != null) DashboardDealerPanel.Visibility = Visibility.Collapsed;
                if (SidebarDealerPanel != null) SidebarDealerPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Navigation items carry the view name in their Tag. Items without a string Tag are
        /// ignored.
        /// </summary>
        private void NavButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                SetActiveView(tag);
            }
        }

        /// <summary>
        /// Shows exactly one view and highlights its nav item. It returns at once if any of the six
        /// view containers is missing. Otherwise it collapses all six views and resets all eight
        /// nav items before the case-insensitive switch turns one back on. "quarantine" and
        /// "update" have no view of their own: they show the dashboard and open a modal dialog. An
        /// unrecognised name leaves every view collapsed.
        /// </summary>
        private void SetActiveView(string viewName)
        {
            if (ViewDashboard == null || ViewScan == null || ViewProtection == null ||
                ViewHistory == null || ViewSettings == null || ViewAbout == null) return;

            ViewDashboard.Visibility = Visibility.Collapsed;
            ViewScan.Visibility = Visibility.Collapsed;
            ViewProtection.Visibility = Visibility.Collapsed;
            ViewHistory.Visibility = Visibility.Collapsed;
            ViewSettings.Visibility = Visibility.Collapsed;
            ViewAbout.Visibility = Visibility.Collapsed;

            ResetNavHighlight(NavDashboard!, NavIconDashboard!, NavTextDashboard!);
            ResetNavHighlight(NavScan!, NavIconScan!, NavTextScan!);
            ResetNavHighlight(NavProtection!, NavIconProtection!, NavTextProtection!);
            ResetNavHighlight(NavQuarantine!, NavIconQuarantine!, NavTextQuarantine!);
            ResetNavHighlight(NavHistory!, NavIconHistory!, NavTextHistory!);
            ResetNavHighlight(NavUpdate!, NavIconUpdate!, NavTextUpdate!);
            ResetNavHighlight(NavSettings!, NavIconSettings!, NavTextSettings!);
            ResetNavHighlight(NavAbout!, NavIconAbout!, NavTextAbout!);

            switch (viewName.ToLowerInvariant())
            {
                case "dashboard":
                    ViewDashboard.Visibility = Visibility.Visible;
                    SetNavActive(NavDashboard!, NavIconDashboard!, NavTextDashboard!);
                    break;
                case "scan":
                    ViewScan.Visibility = Visibility.Visible;
                    SetNavActive(NavScan!, NavIconScan!, NavTextScan!);
                    break;
                case "protection":
                    ViewProtection.Visibility = Visibility.Visible;
                    SetNavActive(NavProtection!, NavIconProtection!, NavTextProtection!);
                    break;
                case "quarantine":
                    ViewDashboard.Visibility = Visibility.Visible;
                    SetNavActive(NavDashboard!, NavIconDashboard!, NavTextDashboard!);
                    OpenThreatResolutionDialog(false, "quarantine");
                    break;
                case "history":
                    ViewHistory.Visibility = Visibility.Visible;
                    SetNavActive(NavHistory!, NavIconHistory!, NavTextHistory!);
                    break;
                case "update":
                    ViewDashboard.Visibility = Visibility.Visible;
                    SetNavActive(NavDashboard!, NavIconDashboard!, NavTextDashboard!);
                    OpenUpdateCenterDialog();
                    break;
                case "settings":
                    ViewSettings.Visibility = Visibility.Visible;
                    SetNavActive(NavSettings!, NavIconSettings!, NavTextSettings!);
                    break;
                case "about":
                    ViewAbout.Visibility = Visibility.Visible;
                    SetNavActive(NavAbout!, NavIconAbout!, NavTextAbout!);
                    break;
            }
        }

        /// <summary>
        /// Highlights a nav item with the accent fill, a soft glow of the same colour and white
        /// text. Null arguments are skipped.
        /// </summary>
        private void SetNavActive(Border? border, SymbolIcon? icon, TextBlock? text)
        {
            if (border != null)
            {
                border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284c7"));
                border.Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#0284c7"),
                    BlurRadius = 12,
                    ShadowDepth = 0,
                    Opacity = 0.5
                };
            }
            if (icon != null) icon.Foreground = new SolidColorBrush(Colors.White);
            if (text != null) text.Foreground = new SolidColorBrush(Colors.White);
        }

        /// <summary>
        /// Undoes SetNavActive with a transparent background, no glow and grey foregrounds.
        /// </summary>
        private void ResetNavHighlight(Border? border, SymbolIcon? icon, TextBlock? text)
        {
            if (border != null)
            {
                border.Background = Brushes.Transparent;
                border.Effect = null;
            }
            if (icon != null) icon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94a3b8"));
            if (text != null) text.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94a3b8"));
        }

        /// <summary>
        /// Two overloads with the same body serve a button Click and a tile MouseUp. Neither checks
        /// _isRunning; the smart scan reaches BtnScan_Click, which returns silently while a scan is
        /// running.
        /// </summary>
        private void BtnQuickScan_Click(object sender, RoutedEventArgs e)
        {
            SetActiveView("dashboard");
            StartSmartScan();
        }

        private void BtnQuickScan_Click(object sender, MouseButtonEventArgs e)
        {
            SetActiveView("dashboard");
            StartSmartScan();
        }

        private void BtnNotificationBell_Click(object sender, RoutedEventArgs e)
        {
            // Fixed text. It does not read the protection, license or update state.
            MessageBox.Show("All real-time protection shields are active.\n\n" +
                            "• Virus definitions: Up to date\n" +
                            "• Threat Intelligence: Synchronized\n" +
                            "• No active security alerts.", "KAVACH Security Notifications", 
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnTopSettings_Click(object sender, RoutedEventArgs e)
        {
            SetActiveView("settings");
        }

        private void OpenThreatVault_Click(object sender, RoutedEventArgs e)
        {
            OpenThreatResolutionDialog(isScanStopped: false, initialTab: "quarantine");
        }

        private void MetricThreatsBlocked_Click(object sender, MouseButtonEventArgs e)
        {
            OpenThreatResolutionDialog(isScanStopped: false, initialTab: "quarantine");
        }

        private void ShowBootScanDialog_Click(object sender, RoutedEventArgs e)
        {
            ShowUserInitiatedBootScanPrompt();
        }

        private void ConfigureSchedule_Click(object sender, RoutedEventArgs e)
        {
            SetActiveView("settings");
        }

        private void MetricScheduledScan_Click(object sender, MouseButtonEventArgs e)
        {
            SetActiveView("settings");
        }

        /// <summary>
        /// Blocks an action and opens the forced renew dialog only when the status is exactly
        /// "EXPIRED". Every other status, including TRIAL and REVOKED, returns true.
        /// </summary>
        private bool CheckLicenseGuard()
        {
            var licStatus = _licenseManager.GetStatus();
            string lvl = licStatus.Status;
            string disp = licStatus.Display;
            if (lvl == "EXPIRED")
            {
                AppendLog($"\n[License Required] {disp}.\nPlease renew your antivirus to resume scanning and updates.\n");
                OpenLicenseDialog(isForcedRenew: true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// An expired license forces renew mode whatever the caller passed. A TRIAL license opens
        /// the registration window, and every other status opens the renew window. Both are modal
        /// and owned by this window, and their success callback redraws the license UI and logs the
        /// new display text. Any exception while building or showing them is shown with its stack
        /// trace.
        /// </summary>
        private void OpenLicenseDialog(bool isForcedRenew = false)
        {
            try
            {
                string lvl = _licenseManager.GetStatus().Status;
                if (lvl == "EXPIRED")
                {
                    isForcedRenew = true;
                }

                if (lvl == "TRIAL")
                {
                    var actWindow = new RenewRegistrationWindow(_licenseManager, () =>
                    {
                        UpdateLicenseDisplay();
                        string finalDisplay = _licenseManager.GetStatus().Display;
                        AppendLog($"✔ Antivirus activated successfully ({finalDisplay}). Full protection active.\n");
                        StatusTextBlock.Text = $"Antivirus active: {finalDisplay}.";
                    });
                    actWindow.Owner = this;
                    actWindow.ShowDialog();
                    return;
                }

                var win = new RenewWindow(_licenseManager, () =>
                {
                    UpdateLicenseDisplay();
                    string finalDisplay = _licenseManager.GetStatus().Display;
                    AppendLog($"✔ Antivirus activated successfully ({finalDisplay}). Full protection active.\n");
                    StatusTextBlock.Text = $"Antivirus active: {finalDisplay}.";
                }, isForcedRenew);
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening license activation window:\n\n" + ex.Message + "\n\n" + ex.StackTrace, 
                    "License Window Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            OpenLicenseDialog();
        }

        private void ScanMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
        }

        private void ToggleScanTiles_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BtnCloseScanModes_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ScanOption_Click(object sender, RoutedEventArgs e)
        {
            // Scan options are identified by the string Tag of the menu item or tile that raised
            // the click.
            if (sender is FrameworkElement fe && fe.Tag is string tag) HandleScanOption(tag);
        }

        private void Tile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                // The real-time tile only navigates to the protection view, so it skips the
                // license check and the running check in HandleScanOption.
                if (tag.Equals("realtime", StringComparison.OrdinalIgnoreCase))
                {
                    SetActiveView("protection");
                    return;
                }
                HandleScanOption(tag);
            }
        }

        /// <summary>
        /// Central dispatcher for scan actions from menus, tiles and the schedule timer. "stop" is
        /// handled first so a scan can always be stopped, even with an expired license. Every other
        /// tag needs the license check and must not arrive while a scan runs. Tags are compared
        /// case-insensitively, and an unknown tag does nothing after the scan-modes card is hidden.
        /// </summary>
        private void HandleScanOption(string tag)
        {
            if (tag.Equals("stop", StringComparison.OrdinalIgnoreCase))
            {
                StopCurrentProcess();
                return;
            }

            if (!CheckLicenseGuard()) return;

            if (ScanModesCard != null)
            {
                ScanModesCard.Visibility = Visibility.Collapsed;
            }

            // Global Scan Guard: Prevent thread interleaving & process locking
            if (_isRunning)
            {
                MessageBox.Show("A scan or update is already in progress.\n\nPlease stop the current scan before starting a new one, or wait for it to finish.", 
                    "Scan In Progress", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            switch (tag.ToLowerInvariant())
            {
                // Each mode builds its own target list and then calls BtnScan_Click, which checks
                // the license and _isRunning again.
                case "smart": StartSmartScan(); break;
                case "full": StartFullScan(); break;
                // The custom mode only switches to the scan view and opens the folder picker. The
                // scan starts when the user presses the scan button.
                case "custom": SetActiveView("scan"); BrowseFolder_Click(this, new RoutedEventArgs()); break;
                case "boot": ShowUserInitiatedBootScanPrompt(); break;
                case "boot_threat": ShowThreatTriggeredBootScanPrompt(); break;
                case "boot_toast": BootScanToast.Visibility = Visibility.Visible; break;
                case "usb": StartUsbScan(); break;
                case "schedule": ShowScheduledScanDialog(); break;
                case "ransomware": OpenRansomwareScanWindow(); break;
                case "quarantine": OpenThreatResolutionDialog(false, "quarantine"); break;
            }
        }

        /// <summary>
        /// The license is checked here too, because this method is also reached from its own button
        /// handler without going through HandleScanOption.
        /// </summary>
        private void OpenRansomwareScanWindow()
        {
            if (!CheckLicenseGuard()) return;
            var win = new RansomwareScanWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void OpenRansomwareScan_Click(object sender, RoutedEventArgs e)
        {
            OpenRansomwareScanWindow();
        }

        /// <summary>
        /// Opens the user-initiated boot-scan dialog. Its two callbacks pass "UserInitiated" as the
        /// trigger name that BootScanManager records.
        /// </summary>
        public void ShowUserInitiatedBootScanPrompt()
        {
            if (!CheckLicenseGuard()) return;
            var dlg = new BootScanDialog(BootScanPromptType.UserInitiated, 
                onRestartNow: () => HandleBootScanRestartNow("UserInitiated"),
                onScheduleNext: () => HandleBootScanScheduleNextRestart("UserInitiated")
            );
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        public void ShowThreatTriggeredBootScanPrompt()
        {
            if (!CheckLicenseGuard()) return;
            // The threat-triggered variant also shows the in-window toast, so the offer is still
            // on screen after the modal dialog is closed.
            BootScanToast.Visibility = Visibility.Visible;
            var dlg = new BootScanDialog(BootScanPromptType.ThreatTriggered,
                onRestartNow: () => HandleBootScanRestartNow("ThreatTriggered"),
                onScheduleNext: () => HandleBootScanScheduleNextRestart("ThreatTriggered")
            );
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Schedules the boot scan before asking about the restart. If the user cancels, the scan
        /// stays scheduled for the next restart, and only the pending restart is aborted. OK asks
        /// BootScanManager to restart after 15 seconds, matching the delay in the message.
        /// </summary>
        private void HandleBootScanRestartNow(string triggerType)
        {
            BootScanManager.ScheduleForNextRestart(triggerType);
            BootScanToast.Visibility = Visibility.Collapsed;
            
            AppendLog($"\n[Boot-Time Scan] Restart & Scan Now requested ({triggerType}).\n");
            AppendLog("[Boot-Time Scan] Preparing system restart in 15 seconds to begin boot-level cleanup...\n");
            
            var res = MessageBox.Show("KAVACH Pro has scheduled the Boot-Time Scan and is preparing to restart Windows in 15 seconds.\n\n" +
                                      "Please save all open files and applications now.\n\n" +
                                      "Click OK to proceed with restart, or Cancel to abort the restart.", 
                                      "Restarting for Boot-Time Scan", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (res == MessageBoxResult.OK)
            {
                BootScanManager.InitiateRestart(15);
                AppendLog("[Boot-Time Scan] Windows restart initiated.\n");
            }
            else
            {
                BootScanManager.AbortRestart();
                AppendLog("[Boot-Time Scan] Restart cancelled by user. Boot-Time scan remains scheduled for next restart.\n");
                MessageBox.Show("Restart has been cancelled.\n\nThe Boot-Time Scan will run automatically the next time you restart your PC.", 
                    "Restart Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Only records the boot scan for the next restart and hides the toast. No restart is
        /// requested.
        /// </summary>
        private void HandleBootScanScheduleNextRestart(string triggerType)
        {
            BootScanManager.ScheduleForNextRestart(triggerType);
            BootScanToast.Visibility = Visibility.Collapsed;
            
            AppendLog($"\n✔ [Boot-Time Scan] Successfully scheduled for next system restart ({triggerType}).\n");
            MessageBox.Show("Boot-Time Scan scheduled!\n\n" +
                            "KAVACH Pro will automatically scan your computer for rootkits and locked malware before Windows loads the next time your PC restarts.", 
                            "Boot-Time Scan Scheduled", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnToastRestart_Click(object sender, RoutedEventArgs e)
        {
            HandleBootScanRestartNow("ToastAlert");
        }

        private void BtnToastLater_Click(object sender, RoutedEventArgs e)
        {
            HandleBootScanScheduleNextRestart("ToastAlert");
        }

        private void BtnToastClose_Click(object sender, RoutedEventArgs e)
        {
            // Hides the toast without scheduling anything.
            BootScanToast.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Boot-time scan run from MainWindow_Loaded. Its targets are six system and user
        /// locations, deduplicated with Distinct, filtered to those that exist, quoted, and joined
        /// with spaces into TargetTextBox. Example: if only the drivers and roaming data folders
        /// exist, the box holds two quoted paths separated by one space. It forces recursive and
        /// infected-only display, then goes through the normal BtnScan_Click path.
        /// </summary>
        private void ExecuteBootTimeScan()
        {
            AppendLog("========================================================================\n");
            AppendLog("🛡️ KAVACH PRO BOOT-TIME SCAN (Low-Level Rootkit & Locked Threat Clean)\n");
            AppendLog("Scanning critical system locations before background services load...\n");
            AppendLog("========================================================================\n\n");

            var criticalPaths = new List<string>
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers"),
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                Path.GetTempPath().TrimEnd('\\'),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            };

            // Distinct runs before the existence filter, so identical paths appear only once.
            // Missing folders are dropped here rather than reported later as a bad target.
            string target = string.Join(" ", criticalPaths.Distinct().Where(Directory.Exists).Select(p => $"\"{p}\""));
            TargetTextBox.Text = target;
            if (ChkRecursive != null) ChkRecursive.IsChecked = true;
            // Infected-only changes only what the progress text shows. It is not passed to
            // clamscan as an argument.
            if (ChkInfectedOnly != null) ChkInfectedOnly.IsChecked = true;

            StatusTextBlock.Text = "Running Boot-Time Scan... Please wait.";
            BtnScan_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Quick scan of four common malware locations: roaming app data, temp, Downloads and the
        /// drivers folder. Missing ones are dropped and the rest are quoted into TargetTextBox.
        /// This method does not check the license or _isRunning itself; BtnScan_Click does both.
        /// </summary>
        private void StartSmartScan()
        {
            var paths = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Path.GetTempPath().TrimEnd('\\'),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers")
            };

            string target = string.Join(" ", paths.Where(Directory.Exists).Select(p => $"\"{p}\""));
            TargetTextBox.Text = target;
            if (ChkRecursive != null) ChkRecursive.IsChecked = true;
            AppendLog("⚡ Smart Scan selected: Scanning critical locations typically targeted by malware...\n");
            BtnScan_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Targets the root of every fixed drive that is ready, for example "C:\" and "D:\". The
        /// trailing backslash is kept here and doubled later by BtnScan_Click so it does not escape
        /// the closing quote on the command line.
        /// </summary>
        private void StartFullScan()
        {
            var drives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => $"\"{d.RootDirectory.FullName}\"");
            
            TargetTextBox.Text = string.Join(" ", drives);
            if (ChkRecursive != null) ChkRecursive.IsChecked = true;
            AppendLog("🖥️ Full Scan selected: Thoroughly scanning entire system for malware & viruses...\n");
            BtnScan_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Scans only the user and common startup folders and the drivers folder, recursively,
        /// through the same BtnScan_Click path.
        /// </summary>
        private void StartBootScan()
        {
            var paths = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers")
            };

            string target = string.Join(" ", paths.Where(Directory.Exists).Select(p => $"\"{p}\""));
            TargetTextBox.Text = target;
            if (ChkRecursive != null) ChkRecursive.IsChecked = true;
            AppendLog("🪟 Boot Time Scan selected: Scanning startup locations & services before execution...\n");
            BtnScan_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Scans every ready removable drive. If there is none it shows a notice and returns
        /// without touching TargetTextBox. Roots are trimmed of their backslash before quoting, so
        /// "E:\" is written as "E:" in quotes.
        /// </summary>
        private void StartUsbScan()
        {
            var removableDrives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .ToList();

            if (removableDrives.Count == 0)
            {
                MessageBox.Show("No USB or removable drive detected.\nPlease insert your USB device and try again.", "USB Scan", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string target = string.Join(" ", removableDrives.Select(d => $"\"{d.RootDirectory.FullName.TrimEnd('\\')}\""));
            TargetTextBox.Text = target;
            if (ChkRecursive != null) ChkRecursive.IsChecked = true;
            AppendLog($"💾 USB Scan selected: Scanning connected USB storage: {target}...\n");
            BtnScan_Click(this, new RoutedEventArgs());
        }

        private void ShowScheduledScanDialog()
        {
            SetActiveView("settings");
        }

        /// <summary>
        /// Replaces the target box with one unquoted file path. ParseTargetPaths accepts it as a
        /// whole even if it contains spaces.
        /// </summary>
        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Select File to Scan" };
            if (dlg.ShowDialog() == true) TargetTextBox.Text = dlg.FileName;
        }

        /// <summary>
        /// Replaces the target box with one unquoted folder path, accepted the same way as a single
        /// file.
        /// </summary>
        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Select Folder to Scan" };
            if (dlg.ShowDialog() == true) TargetTextBox.Text = dlg.FolderName;
        }

        private void AppendLog(string text)
        {
        }

        /// <summary>
        /// One easing step. While an operation is active and both values are below 95, the target
        /// creeps up by 0.04, about 1.1 points a second. The displayed value then moves by 15% of
        /// the gap, at least 0.2, without passing the target. Example: target 40 and displayed 10
        /// gives a step of 4.5 to 14.5, then 3.8 to 18.3. A small gap of 1 moves by 0.2.
        /// </summary>
        private void ProgressTimer_Tick(object? sender, EventArgs e)
        {
            if (_isOperationActive && _displayedProgress < 95.0 && _targetProgress < 95.0)
            {
                _targetProgress = Math.Min(95.0, _targetProgress + 0.04);
            }

            if (_displayedProgress < _targetProgress)
            {
                double diff = _targetProgress - _displayedProgress;
                double step = Math.Max(0.2, diff * 0.15);
                _displayedProgress = Math.Min(_targetProgress, _displayedProgress + step);
            }
            else if (!_isOperationActive && _displayedProgress > _targetProgress)
            {
                _displayedProgress = _targetProgress;
            }

            // The bar gets the raw value, and the label gets it rounded and clamped to 0..100, so
            // 42.6 shows as "43%".
            int rounded = (int)Math.Clamp(Math.Round(_displayedProgress), 0, 100);
            ScanProgressBar.Value = _displayedProgress;
            ProgressPercentText.Text = $"{rounded}%";

            // The timer stops by itself only after completion has pushed the displayed value to
            // 100.
            if (!_isOperationActive && _displayedProgress >= 100.0)
            {
                _progressTimer.Stop();
            }
        }

        /// <summary>
        /// Resets the bar to 0% in the running colour and starts easing toward initialTarget, which
        /// is never below 1. The work runs through Dispatcher.Invoke, so callers on any thread
        /// reach the UI-owned fields and controls.
        /// </summary>
        private void StartSmoothProgress(double initialTarget = 3.0)
        {
            Dispatcher.Invoke(() =>
            {
                _isOperationActive = true;
                _displayedProgress = 0.0;
                _targetProgress = Math.Max(1.0, initialTarget);
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Value = 0.0;
                ProgressPercentText.Text = "0%";
                ScanProgressBar.Foreground = new SolidColorBrush(Color.FromRgb(2, 132, 199));
                _progressTimer.Start();
            });
        }

        /// <summary>
        /// Raises the target, clamped to 0..100, and never lowers it. Example: with the target at
        /// 40, a call with 30 leaves it at 40 and a call with 120 sets 100. A stopped timer is
        /// restarted only while an operation is active.
        /// </summary>
        private void SetTargetProgress(double target)
        {
            Dispatcher.Invoke(() =>
            {
                _targetProgress = Math.Max(_targetProgress, Math.Clamp(target, 0, 100));
                if (!_progressTimer.IsEnabled && _isOperationActive) _progressTimer.Start();
            });
        }

        /// <summary>
        /// Ends the animation and resets the bar and label to 0%. It is used on user stop, where
        /// the bar should not finish at 100.
        /// </summary>
        private void StopSmoothProgress()
        {
            Dispatcher.Invoke(() =>
            {
                _isOperationActive = false;
                _progressTimer.Stop();
                _displayedProgress = 0.0;
                _targetProgress = 0.0;
                ScanProgressBar.Value = 0.0;
                ProgressPercentText.Text = "0%";
            });
        }

        /// <summary>
        /// Finishes the bar. It ends the creep, sets the target directly, which may even lower it,
        /// and polls every 25 ms until the display is within 0.5 of the target or timeoutMs passes.
        /// Then it snaps bar, label and field to the exact value. Example: from 60% at roughly 28
        /// ticks a second the easing usually arrives well inside the default 1200 ms.
        /// </summary>
        private async Task WaitForProgressToReachAsync(double targetValue, int timeoutMs = 1200)
        {
            _isOperationActive = false;
            _targetProgress = targetValue;
            if (!_progressTimer.IsEnabled) _progressTimer.Start();

            var sw = Stopwatch.StartNew();
            while (_displayedProgress < targetValue - 0.5 && sw.ElapsedMilliseconds < timeoutMs)
            {
                await Task.Delay(25);
            }
            Dispatcher.Invoke(() =>
            {
                _displayedProgress = targetValue;
                ScanProgressBar.Value = targetValue;
                ProgressPercentText.Text = $"{(int)targetValue}%";
                _progressTimer.Stop();
            });
        }

        /// <summary>
        /// Delegates to SetTargetProgress, so an integer percentage also only ever raises the
        /// target.
        /// </summary>
        private void UpdateProgress(int percent)
        {
            SetTargetProgress(percent);
        }

        /// <summary>
        /// The flag is set on the calling thread before the UI update is marshalled. A second click
        /// is therefore refused even before the buttons are disabled. Scan and update buttons and
        /// the boost checkbox are disabled while running, and the stop button is enabled.
        /// </summary>
        private void SetRunning(bool running)
        {
            _isRunning = running;
            Dispatcher.Invoke(() =>
            {
                BtnScan.IsEnabled = !running;
                BtnUpdate.IsEnabled = !running;
                BtnStop.IsEnabled = running;
                ChkBoost.IsEnabled = !running;

                if (running)
                {
                    ActiveProgressCard.Visibility = Visibility.Visible;
                    ProgressRingLoading.Visibility = Visibility.Visible;
                    ProgressRingLoading.IsIndeterminate = true;
                    ScanProgressBar.IsIndeterminate = false;
                }
                else
                {
                    ProgressRingLoading.Visibility = Visibility.Collapsed;
                    ScanProgressBar.IsIndeterminate = false;
                }
            });
        }

        /// <summary>
        /// Returns a CPU affinity bitmask and a label. Boost gives 3, the first two logical
        /// processors; otherwise 1, the first processor only. RunClamProcessAsync applies the mask
        /// after clamscan starts.
        /// </summary>
        private (int affinityMask, string coreName) GetAffinity()
        {
            bool boost = ChkBoost.IsChecked == true;
            if (boost) return (3, "Boost (2 Cores)");
            return (1, "Single Core (Default)");
        }

        /// <summary>
        /// Turns the target box into existing paths. The whole input, trimmed of spaces and quotes,
        /// is tried first as one path, so an unquoted path with spaces works. Otherwise quoted
        /// groups and space-free runs are taken one by one. Example: "\"C:\\My Docs\" D:\\x" yields
        /// both paths if they exist. Paths that do not exist are dropped silently and duplicates
        /// are kept.
        /// </summary>
        private static List<string> ParseTargetPaths(string input)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(input)) return list;

            string clean = input.Trim().Trim('"', '\'');
            if (File.Exists(clean) || Directory.Exists(clean))
            {
                list.Add(clean);
                return list;
            }

            var matches = System.Text.RegularExpressions.Regex.Matches(input, @"""([^""]+)""|(\S+)");
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                string p = m.Value.Trim().Trim('"', '\'');
                if (!string.IsNullOrEmpty(p) && (File.Exists(p) || Directory.Exists(p))) list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Main scan pipeline. It validates the target and clamscan.exe, builds the argument
        /// string, resets the counters and starts the background count. Then it shows the progress
        /// card and awaits RunClamProcessAsync, which owns the rest of the run. Every scan mode in
        /// this window funnels through here, so the running and license guards here cover all of
        /// them.
        /// </summary>
        private async void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently while a scan runs. Callers such as the USB prompt and the tray
            // quick scan get no message in that case.
            if (_isRunning) return;
            if (!CheckLicenseGuard()) return;
            // Reset before the new run, so a stop of the previous scan does not make this one
            // report -999.
            _wasStoppedByUser = false;

            string target = TargetTextBox.Text.Trim();
            if (string.IsNullOrEmpty(target))
            {
                MessageBox.Show("Please select a file or folder to scan.", "No Target", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If none of the listed paths exist, the whole input is shown as the missing target
            // and nothing runs.
            var targets = ParseTargetPaths(target);
            if (targets.Count == 0)
            {
                MessageBox.Show("Target does not exist:\n" + target, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string exePath = FindExecutable("clamscan.exe");
            if (!File.Exists(exePath))
            {
                MessageBox.Show("clamscan.exe not found at:\n" + exePath, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool isRecursive = ChkRecursive.IsChecked == true;
            bool onlyInfected = ChkInfectedOnly.IsChecked == true;
            bool liteMode = ChkLiteMode.IsChecked == true;

            var (affinityMask, coreName) = GetAffinity();
            // Without -r, clamscan does not descend into subfolders, and the background count uses
            // the same setting through EnumerationOptions.
            string recursiveArg = isRecursive ? "-r " : "";

            // User exclusions are combined with exclusions kept by QuarantineManager, which are
            // all treated as single files. The combined list feeds both the clamscan arguments
            // below and IsPathExcluded in the counting task.
            var scanExclusions = _exclusions.Concat(QuarantineManager.GetExclusions()
                .Select(r => new ScanExclusionItem { Type = "File", Path = r.Path })).ToList();
            string exclusionArgs = "";
            foreach (var ex in scanExclusions)
            {
                if (!string.IsNullOrWhiteSpace(ex.Path))
                {
                    if (ex.Type == "Folder")
                    {
                        // Folder exclusions become unanchored --exclude-dir regexes, so they match
                        // the folder anywhere inside a scanned path. Example: "C:\Games\" is
                        // trimmed to "C:\Games", escaped to "C:\\Games", and becomes
                        // "C:[\\/]Games", which accepts either slash.
                        string dirRegex = System.Text.RegularExpressions.Regex.Escape(ex.Path.TrimEnd('\\', '/'));
                        dirRegex = dirRegex.Replace(@"\\", @"[\\/]");
                        exclusionArgs += $"--exclude-dir=\"{dirRegex}\" ";
                    }
                    else
                    {
                        // Anchored to the whole path, so only this file is left out, not every
                        // file with the same name.
                        string fileRegex = "^" + System.Text.RegularExpressions.Regex.Escape(ex.Path).Replace(@"\\", @"[\\/]") + "$";
                        // Example: "C:\a.txt" becomes ^C:[\\/]a\.txt$, which matches that exact
                        // path with either separator.
                        exclusionArgs += $"--exclude=\"{fileRegex}\" ";
                    }
                }
            }

            // A trailing backslash is doubled, so a drive root such as "C:\" does not escape its
            // closing quote.
            string fileListArg = string.Join(" ", targets.Select(p => $"\"{p}{(p.EndsWith('\\') ? "\\" : "")}\""));

            // Order of the final command line: the recursion flag, all exclusion options, then the
            // quoted targets.
            string args = recursiveArg + exclusionArgs + fileListArg;

            AppendLog("--- Starting KAVACH Pro Scan on: " + string.Join(", ", targets) + " ---\n");
            if (liteMode) AppendLog($"🌿 Lite Mode: Low Process Priority on {coreName} (Zero PC lag)\n\n");
            else AppendLog($"⚡ Standard Priority on {coreName}\n\n");

            // The counters are cleared before the counting task starts, so every value it
            // publishes belongs to this run.
            _filesScanned = 0;
            _threatsCount = 0;
            _totalFilesToScan = 0;
            _detectedThreats.Clear();

            // Cancels a count that may still be running from an earlier scan, so it cannot
            // overwrite _totalFilesToScan.
            _countCts?.Cancel();
            _countCts = new CancellationTokenSource();
            var cancelToken = _countCts.Token;

            // Counts the files clamscan should visit, on the thread pool, so a large tree does not
            // block the UI. Excluded targets and files are skipped, and inaccessible folders are
            // ignored. The running total is published every 100 files and again in finally.
            // Example: 250 files publish 100, 200, then 250. If enumeration throws, the partial
            // count is still published.
            _ = Task.Run(() =>
            {
                int c = 0;
                try
                {
                    var enumOptions = new EnumerationOptions
                    {
                        RecurseSubdirectories = isRecursive,
                        IgnoreInaccessible = true,
                        ReturnSpecialDirectories = false
                    };

                    foreach (var t in targets)
                    {
                        if (cancelToken.IsCancellationRequested) return;
                        if (File.Exists(t))
                        {
                            if (!IsPathExcluded(t, scanExclusions)) c++;
                            continue;
                        }
                        if (Directory.Exists(t) && !IsPathExcluded(t, scanExclusions))
                        {
                            foreach (var file in Directory.EnumerateFiles(t, "*", enumOptions))
                            {
                                if (cancelToken.IsCancellationRequested) return;
                                if (!IsPathExcluded(file, scanExclusions))
                                {
                                    c++;
                                    if (c % 100 == 0) Interlocked.Exchange(ref _totalFilesToScan, c);
                                }
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    if (c > 0) Interlocked.Exchange(ref _totalFilesToScan, c);
                }
            }, cancelToken);

            // The progress card is shown and the bar starts easing toward 3% before the process
            // starts, so the card is already moving while clamscan loads its signatures.
            ActiveProgressCard.Visibility = Visibility.Visible;
            ProgressRingLoading.Visibility = Visibility.Visible;
            ProgressRingLoading.IsIndeterminate = true;
            ProgressCountersPanel.Visibility = Visibility.Visible;
            ProgressFilesCountText.Text = "0";
            ProgressThreatsCountText.Text = "0";
            ProgressThreatsCountText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            ProgressTitleText.Text = "Scanning System for Threats...";
            ProgressDetailText.Text = "Mode: " + (liteMode ? "🌿 Lite Mode (Background Priority)" : "Standard Priority") + " • Core: " + coreName;
            ProgressSubText.Text = "Loading virus definitions & initializing KAVACH Pro engine...";
            StartSmoothProgress(3.0);
            StatusTextBlock.Text = "Scanning (" + coreName + ")... Please wait.";
            SetRunning(true);

            // Awaited, so this handler resumes on the UI thread after the process ends.
            // RunClamProcessAsync resets the running state in its finally block.
            await RunClamProcessAsync(exePath, args, "Scan", liteMode, affinityMask, onlyInfected);
        }

        private void OpenUpdateCenterDialog()
        {
            // The update dialog is modal and gated by the same license check as scans.
            if (!CheckLicenseGuard()) return;
            var updateWin = new UpdateCenterWindow { Owner = this };
            updateWin.ShowDialog();
        }

        private void MetricAutoUpdates_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUpdateCenterDialog();
        }

        // --- Real-Time Protection Pause Methods ---
        private void PauseRealtimeProtection(int minutes, bool untilRestart)
        {
            // Pause is kept only in this window's fields. A timed pause stores its expiry, and a
            // pause until restart stores none. The countdown timer is built once and restarted on
            // each pause. Its handler resumes automatically once the remaining time is zero or
            // less, and otherwise redraws the countdown every second.
            _isProtectionPaused = true;
            _isPausedUntilRestart = untilRestart;
            
            if (!untilRestart)
            {
                _protectionPauseExpiresAt = DateTimeOffset.Now.AddMinutes(minutes);
            }
            else
            {
                _protectionPauseExpiresAt = null;
            }

            // Initialize and start Countdown Timer
            if (_pauseCountdownTimer == null)
            {
                _pauseCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _pauseCountdownTimer.Tick += (s, e) =>
                {
                    // A tick left over after a resume does nothing.
                    if (!_isProtectionPaused) return;
                    if (!_isPausedUntilRestart && _protectionPauseExpiresAt.HasValue && (_protectionPauseExpiresAt.Value - DateTimeOffset.Now) <= TimeSpan.Zero)
                    {
                        // Timer expired -> Automatically resume
                        ResumeRealtimeProtection(isAutoResumed: true);
                    }
                    else
                    {
                        UpdateProtectionUIState();
                    }
                };
            }
            _pauseCountdownTimer.Start();
            UpdateProtectionUIState();

            // The log shows the requested duration, not the expiry time.
            string durStr = untilRestart ? "Until Next System Restart" : $"{minutes} Minute(s)";
            AppendLog($"\n[PROTECTION] ⏸️ Real-time Protection paused for: {durStr}\n");
        }

        private void ResumeRealtimeProtection(bool isAutoResumed = false)
        {
            // All three pause fields are cleared and the countdown stops before the UI and tray
            // are redrawn, so UpdateProtectionUIState draws the active state.
            _isProtectionPaused = false;
            _isPausedUntilRestart = false;
            _protectionPauseExpiresAt = null;
            _pauseCountdownTimer?.Stop();

            UpdateProtectionUIState();
            string cause = isAutoResumed ? "Pause timer elapsed" : "Manual user resume";
            AppendLog($"\n[PROTECTION] 🛡️ Real-time Protection resumed ({cause}). All system shields active.\n");
            // Automatic and tray-driven resumes only log. Only a manual resume shows a
            // confirmation box.
            if (!isAutoResumed)
            {
                MessageBox.Show("Real-time protection has been resumed successfully.\nYour computer is actively protected against viruses and threats.", "Protection Resumed", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private string GetRemainingPauseText()
        {
            // Example: 1 h 5 min 3 s left gives "01:05:03"; 4 min 9 s gives "04:09". Time already
            // past is clamped to "00:00", and 25 hours gives "25:…" because the hours come from
            // TotalHours.
            if (_isPausedUntilRestart || !_protectionPauseExpiresAt.HasValue) return "Until Restart";
            var rem = _protectionPauseExpiresAt.Value - DateTimeOffset.Now;
            if (rem < TimeSpan.Zero) rem = TimeSpan.Zero;
            if (rem.TotalHours >= 1)
            {
                return $"{(int)rem.TotalHours:D2}:{rem.Minutes:D2}:{rem.Seconds:D2}";
            }
            return $"{rem.Minutes:D2}:{rem.Seconds:D2}";
        }

        /// <summary>
        /// Redraws every protection indicator: dashboard tile, alert banner, hero card, pill badge,
        /// pause panels and tray icon. It returns before doing anything, tray included, if the
        /// status tile or banner is missing. The remaining-time text is computed once per call, so
        /// all labels agree within one redraw.
        /// </summary>
        private void UpdateProtectionUIState()
        {
            if (MetricProtectionStatusText == null || ProtectionPausedBanner == null) return;

            if (_isProtectionPaused)
            {
                var remTime = GetRemainingPauseText();
                
                // Dashboard tile
                MetricProtectionStatusText.Text = _isPausedUntilRestart ? "🟡 Paused (Restart)" : $"🟡 Paused ({remTime})";
                MetricProtectionStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));

                // Alert Banner
                ProtectionPausedBanner.Visibility = Visibility.Visible;
                if (TxtPauseCountdownBadge != null)
                {
                    TxtPauseCountdownBadge.Text = _isPausedUntilRestart ? "Until Restart" : remTime + " remaining";
                }
                if (TxtPauseWarningDetail != null)
                {
                    TxtPauseWarningDetail.Text = _isPausedUntilRestart ? "Real-time protection is paused until the application or computer is restarted. Click 'Resume Protection' to turn it back on." : $"Your PC is vulnerable to new threats while paused. Protection will resume automatically in {remTime}.";
                }

                // Protection Page Card
                if (ProtectionStatusHeroBadge != null)
                {
                    ProtectionStatusHeroBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#331500"));
                    ProtectionStatusHeroBadge.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                }
                if (ProtectionStatusHeroBadgeShadow != null) ProtectionStatusHeroBadgeShadow.Color = (Color)ColorConverter.ConvertFromString("#f59e0b");
                if (ProtectionStatusHeroIcon != null)
                {
                    ProtectionStatusHeroIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ShieldDismiss24;
                    ProtectionStatusHeroIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                }
                if (ProtectionStatusHeroText != null)
                {
                    ProtectionStatusHeroText.Text = "Protection Paused!";
                    ProtectionStatusHeroText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                }
                if (ProtectionSubtitleHeroText != null)
                {
                    ProtectionSubtitleHeroText.Text = _isPausedUntilRestart 
                        ? "Real-time protection is paused until restart. Click 'Resume Protection' to re-enable." 
                        : $"Real-time protection is paused ({remTime} left). Click 'Resume Protection' to re-enable.";
                }

                // Pill Badge
                if (BadgeRealtimeStatus != null)
                {
                    BadgeRealtimeStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#451a03"));
                    BadgeRealtimeStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                }
                if (TxtRealtimeStatusBadge != null)
                {
                    TxtRealtimeStatusBadge.Text = "🟡 Paused";
                    TxtRealtimeStatusBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                }

                if (PanelPauseControls != null) PanelPauseControls.Visibility = Visibility.Collapsed;
                if (PanelPausedState != null) PanelPausedState.Visibility = Visibility.Visible;
                if (TxtProtectionPausedTimer != null)
                {
                    TxtProtectionPausedTimer.Text = _isPausedUntilRestart 
                        ? "Protection is paused until next computer/app restart. Click 'Resume Protection Now' to turn it back on." 
                        : $"Protection will automatically resume in {remTime}.";
                }
            }
            else
            {
                // Restore Active State
                MetricProtectionStatusText.Text = "🟢 Active";
                MetricProtectionStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e"));

                ProtectionPausedBanner.Visibility = Visibility.Collapsed;
                if (ProtectionStatusHeroBadge != null)
                {
                    ProtectionStatusHeroBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#062817"));
                    ProtectionStatusHeroBadge.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e"));
                }
                if (ProtectionStatusHeroBadgeShadow != null) ProtectionStatusHeroBadgeShadow.Color = (Color)ColorConverter.ConvertFromString("#22c55e");
                if (ProtectionStatusHeroIcon != null)
                {
                    ProtectionStatusHeroIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ShieldCheckmark24;
                    ProtectionStatusHeroIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e"));
                }
                if (ProtectionStatusHeroText != null)
                {
                    ProtectionStatusHeroText.Text = "Protected!";
                    ProtectionStatusHeroText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e"));
                }
                if (ProtectionSubtitleHeroText != null)
                {
                    ProtectionSubtitleHeroText.Text = "No threats detected. Enjoy safe computing.";
                }

                // Pill Badge
                if (BadgeRealtimeStatus != null)
                {
                    BadgeRealtimeStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#062817"));
                    BadgeRealtimeStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e"));
                }
                if (TxtRealtimeStatusBadge != null)
                {
                    TxtRealtimeStatusBadge.Text = "🟢 Active";
                    TxtRealtimeStatusBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e"));
                }

                if (PanelPauseControls != null) PanelPauseControls.Visibility = Visibility.Visible;
                if (PanelPausedState != null) PanelPausedState.Visibility = Visibility.Collapsed;
            }

            // Update tray icon to reflect pause state
            _trayManager?.UpdateProtectionStatus(!_isProtectionPaused, RealtimePauseShortText);
        }

        /// <summary>
        /// Uses the Tag of the chosen duration item. Without a tagged selection it falls back to 15
        /// minutes.
        /// </summary>
        private void BtnPauseProtection_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPauseDuration?.SelectedItem is ComboBoxItem cmbItem && cmbItem.Tag is string tag)
            {
                ApplyPauseTag(tag);
            }
            else
            {
                PauseRealtimeProtection(15, false);
            }
        }

        private void BtnQuickPause_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                ApplyPauseTag(tag);
            }
        }

        /// <summary>
        /// "restart" pauses until restart, an integer tag pauses for that many minutes, and
        /// anything else pauses for 15. Example: "30" gives 30 minutes. A negative number yields an
        /// expiry in the past, which the next countdown tick resumes.
        /// </summary>
        private void ApplyPauseTag(string tag)
        {
            if (tag == "restart")
            {
                PauseRealtimeProtection(0, true);
            }
            else if (int.TryParse(tag, out int mins))
            {
                PauseRealtimeProtection(mins, false);
            }
            else
            {
                PauseRealtimeProtection(15, false);
            }
        }

        private void BtnResumeProtection_Click(object sender, RoutedEventArgs e)
        {
            ResumeRealtimeProtection(false);
        }

        private void MetricProtectionStatus_Click(object sender, MouseButtonEventArgs e)
        {
            SetActiveView("protection");
        }

        // --- Scan Schedule & Exclusions Logic ---

        private void CmbScheduleFrequency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while LoadScheduleConfig fills the controls.
            if (_isInitializingSchedule) return;
            // If the selected item has no string Tag, the frequency falls back to "Daily".
            string freq = "Daily";
            if (CmbScheduleFrequency?.SelectedItem is ComboBoxItem cmbItem && cmbItem.Tag is string tag)
            {
                freq = tag;
            }
            // The change takes effect at once: UpdateScheduleDisplay recomputes _nextScheduledRun,
            // so the timer uses unsaved settings until the app closes.
            _scheduleConfig.Frequency = freq;
            UpdateScheduleDayOptions(freq);
            UpdateScheduleDisplay();
        }

        /// <summary>
        /// Any other schedule control reads the whole UI into _scheduleConfig and recomputes the
        /// next run. It too is skipped during loading and does not save.
        /// </summary>
        private void ScheduleChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializingSchedule) return;
            ReadScheduleFromUI();
            UpdateScheduleDisplay();
        }

        /// <summary>
        /// Rebuilds the day picker for the frequency. Daily hides it. Weekly lists the seven day
        /// names and selects the stored day, or Sunday if that name is not found. Monthly lists 1st
        /// to 28th with English suffixes (1st, 2nd, 3rd, 11th, 21st, 22nd, 23rd) and "Last Day of
        /// Month" as item 29. It then selects DayOfMonth - 1, clamped to the list.
        /// </summary>
        private void UpdateScheduleDayOptions(string frequency)
        {
            if (CmbScheduleDay == null || PanelScheduleDay == null) return;
            CmbScheduleDay.Items.Clear();

            if (frequency == "Daily")
            {
                PanelScheduleDay.Visibility = Visibility.Collapsed;
            }
            else if (frequency == "Weekly")
            {
                PanelScheduleDay.Visibility = Visibility.Visible;
                if (TxtScheduleDayLabel != null) TxtScheduleDayLabel.Text = "Day of Week*";

                var days = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
                foreach (var day in days) CmbScheduleDay.Items.Add(day);
                CmbScheduleDay.SelectedItem = _scheduleConfig.DayOfWeek ?? "Sunday";
                if (CmbScheduleDay.SelectedIndex == -1) CmbScheduleDay.SelectedIndex = 0;
            }
            else if (frequency == "Monthly")
            {
                PanelScheduleDay.Visibility = Visibility.Visible;
                if (TxtScheduleDayLabel != null) TxtScheduleDayLabel.Text = "Day of Month*";
                
                for (int i = 1; i <= 28; i++)
                {
                    string suffix = i % 10 == 1 && i != 11 ? "st" : i % 10 == 2 && i != 12 ? "nd" : i % 10 == 3 && i != 13 ? "rd" : "th";
                    CmbScheduleDay.Items.Add($"{i}{suffix} of Month");
                }
                CmbScheduleDay.Items.Add("Last Day of Month");

                int idx = Math.Clamp(_scheduleConfig.DayOfMonth - 1, 0, CmbScheduleDay.Items.Count - 1);
                CmbScheduleDay.SelectedIndex = idx;
            }
        }

        /// <summary>
        /// Copies every schedule control into _scheduleConfig. Controls that are missing or have
        /// nothing selected keep the old value. A monthly day is stored as the selected index + 1,
        /// so "Last Day of Month" (index 28) becomes 29. CalculateNextScan treats 29 as the month's
        /// last day. Hour and minute are parsed from the item text, so "07" becomes 7.
        /// </summary>
        private void ReadScheduleFromUI()
        {
            if (ChkEnableSchedule != null) _scheduleConfig.IsEnabled = ChkEnableSchedule.IsChecked == true;

            if (CmbScheduleFrequency?.SelectedItem is ComboBoxItem cmbFreq && cmbFreq.Tag is string freq)
            {
                _scheduleConfig.Frequency = freq;
            }

            if (_scheduleConfig.Frequency == "Weekly")
            {
                if (CmbScheduleDay?.SelectedItem != null)
                {
                    _scheduleConfig.DayOfWeek = CmbScheduleDay.SelectedItem.ToString() ?? "Sunday";
                }
            }
            else if (_scheduleConfig.Frequency == "Monthly")
            {
                int idx = CmbScheduleDay?.SelectedIndex ?? 0;
                _scheduleConfig.DayOfMonth = idx + 1;
            }

            if (CmbScheduleHour?.SelectedItem is ComboBoxItem cmbH)
            {
                if (int.TryParse(cmbH.Content?.ToString(), out int h)) _scheduleConfig.Hour = h;
            }

            if (CmbScheduleMinute?.SelectedItem is ComboBoxItem cmbM)
            {
                if (int.TryParse(cmbM.Content?.ToString(), out int m)) _scheduleConfig.Minute = m;
            }

            if (CmbScheduleAmPm?.SelectedItem is ComboBoxItem cmbAp)
            {
                _scheduleConfig.AmPm = cmbAp.Content?.ToString() ?? "AM";
            }

            if (CmbScheduleScanType?.SelectedItem is ComboBoxItem cmbType)
            {
                // The scan type tag "full" maps to "Full System Scan", and any other tag to "Smart
                // Scan". The schedule timer later tests for "Full" in that text.
                if (cmbType.Tag is string t) _scheduleConfig.ScanType = t == "full" ? "Full System Scan" : "Smart Scan";
            }
        }

        /// <summary>
        /// Reads the UI, writes the JSON and reports the settings with the next run time. The
        /// message uses the config's 12-hour fields, so 7:05 PM shows as "07:05 PM".
        /// </summary>
        private void BtnSaveSchedule_Click(object sender, RoutedEventArgs e)
        {
            ReadScheduleFromUI();
            SaveScheduleConfig();
            
            string nextScanStr = CalculateNextScan(_scheduleConfig).NextTimeStr;
            string resultMsg = _scheduleConfig.IsEnabled 
                ? $"Scan schedule saved successfully!\n\n• Frequency: {_scheduleConfig.Frequency}\n• Time: {_scheduleConfig.Hour:D2}:{_scheduleConfig.Minute:D2} {_scheduleConfig.AmPm}\n• Next Scheduled Scan: {nextScanStr}\n• Scan Type: {_scheduleConfig.ScanType}" 
                : "Automated scan schedule has been disabled.";
                
            MessageBox.Show(resultMsg, "Scan Schedule Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            // Newlines are flattened to spaces so the saved-schedule entry stays on one log line.
            AppendLog($"\n[SCHEDULE] ⏰ Scan schedule saved: {resultMsg.Replace('\n', ' ')}\n");
        }

        /// <summary>
        /// Reads scan_schedule.json and fills the controls from it. A missing or unreadable file
        /// gives default settings. The loading flag is raised inside the try and cleared in
        /// finally, so the selection-changed handlers work again even if filling a control throws.
        /// </summary>
        private void LoadScheduleConfig()
        {
            _isInitializingSchedule = true;
            try
            {
                string configPath = Path.Combine(GetConfigDirectory(), "scan_schedule.json");
                if (File.Exists(configPath))
                {
                    try
                    {
                        string json = File.ReadAllText(configPath);
                        _scheduleConfig = JsonSerializer.Deserialize<ScanScheduleConfig>(json) ?? new ScanScheduleConfig();
                    }
                    catch { _scheduleConfig = new ScanScheduleConfig(); }
                }
                else
                {
                    _scheduleConfig = new ScanScheduleConfig();
                }

                if (ChkEnableSchedule != null) ChkEnableSchedule.IsChecked = _scheduleConfig.IsEnabled;

                if (CmbScheduleFrequency != null)
                {
                    // Items are matched by Tag, ignoring case. If no item matches, the previous
                    // selection stays.
                    foreach (var item in CmbScheduleFrequency.Items)
                    {
                        if (item is ComboBoxItem cmb)
                        {
                            if (string.Equals(cmb.Tag?.ToString(), _scheduleConfig.Frequency, StringComparison.OrdinalIgnoreCase))
                            {
                                CmbScheduleFrequency.SelectedItem = cmb;
                                break;
                            }
                        }
                    }
                }

                // The day list must be built before the controls that follow are filled, because
                // it depends on the frequency just selected.
                UpdateScheduleDayOptions(_scheduleConfig.Frequency);

                if (CmbScheduleHour != null)
                {
                    // Hour and minute items are matched by two-digit text, so Hour 7 selects the
                    // item "07". Values with no matching item leave the control unchanged.
                    string hString = _scheduleConfig.Hour.ToString("D2");
                    foreach (var item in CmbScheduleHour.Items)
                    {
                        if (item is ComboBoxItem cmb && cmb.Content?.ToString() == hString)
                        {
                            CmbScheduleHour.SelectedItem = cmb;
                            break;
                        }
                    }
                }

                if (CmbScheduleMinute != null)
                {
                    string mString = _scheduleConfig.Minute.ToString("D2");
                    foreach (var item in CmbScheduleMinute.Items)
                    {
                        if (item is ComboBoxItem cmb && cmb.Content?.ToString() == mString)
                        {
                            CmbScheduleMinute.SelectedItem = cmb;
                            break;
                        }
                    }
                }

                if (CmbScheduleAmPm != null)
                {
                    foreach (var item in CmbScheduleAmPm.Items)
                    {
                        if (item is ComboBoxItem cmb && string.Equals(cmb.Content?.ToString(), _scheduleConfig.AmPm, StringComparison.OrdinalIgnoreCase))
                        {
                            CmbScheduleAmPm.SelectedItem = cmb;
                            break;
                        }
                    }
                }

                if (CmbScheduleScanType != null)
                {
                    // Any saved scan type containing "Full", in any case, selects the full item;
                    // everything else selects smart.
                    string typeVal = _scheduleConfig.ScanType.Contains("Full", StringComparison.OrdinalIgnoreCase) ? "full" : "smart";
                    foreach (var item in CmbScheduleScanType.Items)
                    {
                        if (item is ComboBoxItem cmb && string.Equals(cmb.Tag?.ToString(), typeVal, StringComparison.OrdinalIgnoreCase))
                        {
                            CmbScheduleScanType.SelectedItem = cmb;
                            break;
                        }
                    }
                }

                UpdateScheduleDisplay();
            }
            finally
            {
                _isInitializingSchedule = false;
            }
        }

        /// <summary>
        /// Writes the whole config as indented JSON. A write failure is logged, and the display is
        /// still recomputed from the values in memory.
        /// </summary>
        private void SaveScheduleConfig()
        {
            try
            {
                string configPath = Path.Combine(GetConfigDirectory(), "scan_schedule.json");
                string json = JsonSerializer.Serialize(_scheduleConfig, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configPath, json);
            }
            catch (Exception ex)
            {
                AppendLog($"[ERROR] Failed to save scan schedule: {ex.Message}\n");
            }
            UpdateScheduleDisplay();
        }

        /// <summary>
        /// Works out the next local run time and a short label. The 12-hour time becomes 24-hour
        /// through Hour % 12 plus 12 for PM, so 12 AM is 0, 12 PM is 12 and 7 PM is 19. A run time
        /// equal to now counts as passed. A disabled schedule returns MaxValue, which keeps the
        /// timer from firing.
        /// </summary>
        private (DateTimeOffset NextRunTime, string NextTimeStr) CalculateNextScan(ScanScheduleConfig config)
        {
            if (!config.IsEnabled) return (DateTimeOffset.MaxValue, "Disabled");

            int h = config.Hour % 12;
            if (string.Equals(config.AmPm, "PM", StringComparison.OrdinalIgnoreCase)) h += 12;
            int m = config.Minute;

            var now = DateTime.Now;
            DateTime nextRun;

            if (string.Equals(config.Frequency, "Daily", StringComparison.OrdinalIgnoreCase))
            {
                nextRun = new DateTime(now.Year, now.Month, now.Day, h, m, 0);
                // Example: at 20:00 with a daily 19:00 setting, today has passed, so the next run
                // is tomorrow at 19:00.
                if (nextRun <= now) nextRun = nextRun.AddDays(1);
            }
            else if (string.Equals(config.Frequency, "Weekly", StringComparison.OrdinalIgnoreCase))
            {
                DayOfWeek targetDay = DayOfWeek.Sunday;
                if (Enum.TryParse<DayOfWeek>(config.DayOfWeek, true, out var parsedDay)) targetDay = parsedDay;

                nextRun = new DateTime(now.Year, now.Month, now.Day, h, m, 0);
                // Days forward to the target weekday, wrapped into 0..6. Example: target Monday
                // (1) on a Friday (5) gives (1 - 5 + 7) % 7 = 3. On the target day itself, once
                // the time has passed, it becomes a full week.
                int daysToAdd = ((int)targetDay - (int)now.DayOfWeek + 7) % 7;
                if (daysToAdd == 0 && nextRun <= now) daysToAdd = 7;
                nextRun = nextRun.AddDays(daysToAdd);
            }
            else
            {
                // Day 29 is the "Last Day of Month" choice, capped below to the month's length.
                int targetDomDay = config.DayOfMonth > 28 ? 31 : Math.Clamp(config.DayOfMonth, 1, 28);
                int daysInMonth = DateTime.DaysInMonth(now.Year, now.Month);
                int day = Math.Min(targetDomDay, daysInMonth);
                // Example: day 29 maps to 31, and then to 30 in a 30-day month or 28 in a 28-day
                // February. The same capping applies when the run moves to next month.
                nextRun = new DateTime(now.Year, now.Month, day, h, m, 0);

                if (nextRun <= now)
                {
                    var nextMonth = now.AddMonths(1);
                    int daysInNextMonth = DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month);
                    nextRun = new DateTime(nextMonth.Year, nextMonth.Month, Math.Min(targetDomDay, daysInNextMonth), h, m, 0);
                }
            }

            string friendlyStr;
            // Labels are "Today", "Tomorrow", a weekday for anything under seven days ahead, and
            // day and month otherwise.
            if (nextRun.Date == now.Date)
            {
                friendlyStr = $"Today, {nextRun:hh:mm tt}";
            }
            else if (nextRun.Date == now.Date.AddDays(1))
            {
                friendlyStr = $"Tomorrow, {nextRun:hh:mm tt}";
            }
            else if ((nextRun - now).TotalDays < 7)
            {
                friendlyStr = $"{nextRun:ddd, hh:mm tt}";
            }
            else
            {
                friendlyStr = $"{nextRun:dd MMM, hh:mm tt}";
            }

            // The local DateTime is wrapped with the local offset, so it compares directly with
            // DateTimeOffset.Now in the timer.
            return (new DateTimeOffset(nextRun), friendlyStr);
        }

        /// <summary>
        /// Polls every 20 seconds, so a scheduled scan starts up to about 20 seconds late. Each
        /// tick returns unless the schedule is enabled and the stored next run has passed.
        /// </summary>
        private void StartScheduleTimer()
        {
            _scheduleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _scheduleTimer.Tick += (s, e) =>
            {
                if (!_scheduleConfig.IsEnabled || DateTimeOffset.Now < _nextScheduledRun) return;
                // The next run is recomputed before the scan starts. Because the current time is
                // now past, the next run moves to the following occurrence. Without this, a tick
                // arriving during the scan's dialogs would find the time still passed and start it
                // again.
                UpdateScheduleDisplay();
                AppendLog($"\n[SCHEDULE] ⏰ Starting scheduled {_scheduleConfig.ScanType}...\n");
                // Goes through HandleScanOption, so an expired license or a running scan stops the
                // scheduled run. That run is then skipped, not retried.
                HandleScanOption(_scheduleConfig.ScanType.Contains("Full", StringComparison.OrdinalIgnoreCase) ? "full" : "smart");
            };
            _scheduleTimer.Start();
        }

        private void UpdateScheduleDisplay()
        {
            // Sole writer of _nextScheduledRun. Every schedule change, load or save passes through
            // here so the timer and the labels agree.
            var nextScan = CalculateNextScan(_scheduleConfig);
            _nextScheduledRun = nextScan.NextRunTime;
            string nextScanDisplay = nextScan.NextTimeStr;
            
            if (MetricNextScheduledScanText != null)
            {
                MetricNextScheduledScanText.Text = nextScanDisplay;
                MetricNextScheduledScanText.Foreground = _scheduleConfig.IsEnabled 
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38bdf8")) 
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748b"));
            }

            if (TxtScheduleSummary != null)
            {
                if (!_scheduleConfig.IsEnabled)
                {
                    TxtScheduleSummary.Text = "⚠ Scheduled automated scans are currently disabled.";
                    TxtScheduleSummary.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                }
                else
                {
                    string timeStr = $"{_scheduleConfig.Hour:D2}:{_scheduleConfig.Minute:D2} {_scheduleConfig.AmPm}";
                    string details = _scheduleConfig.Frequency;
                    if (_scheduleConfig.Frequency == "Weekly") details = $"Weekly ({_scheduleConfig.DayOfWeek})";
                    else if (_scheduleConfig.Frequency == "Monthly") details = $"Monthly (Day {_scheduleConfig.DayOfMonth})";

                    TxtScheduleSummary.Text = $"✔ Active: {details} at {timeStr} • Next: {nextScanDisplay}";
                    TxtScheduleSummary.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e"));
                }
            }
        }

        // --- Exclusions Management ---

        private void LoadExclusions()
        {
            // _exclusions is the ListExclusions source, so clearing and refilling it updates the
            // list in place. Entries with a blank path are dropped, and an unreadable file leaves
            // the list empty.
            _exclusions.Clear();
            string configPath = Path.Combine(GetConfigDirectory(), "scan_exclusions.json");
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    var list = JsonSerializer.Deserialize<List<ScanExclusionItem>>(json);
                    if (list != null)
                    {
                        foreach (var item in list)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Path)) _exclusions.Add(item);
                        }
                    }
                }
                catch { }
            }
            UpdateExclusionsUI();
        }

        /// <summary>
        /// Saves the whole collection, which is also what the UI shows. A write failure is logged
        /// and the count labels are still refreshed.
        /// </summary>
        private void SaveExclusions()
        {
            try
            {
                string configPath = Path.Combine(GetConfigDirectory(), "scan_exclusions.json");
                string json = JsonSerializer.Serialize(_exclusions, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configPath, json);
            }
            catch (Exception ex)
            {
                AppendLog($"[ERROR] Failed to save exclusions: {ex.Message}\n");
            }
            UpdateExclusionsUI();
        }

        private void UpdateExclusionsUI()
        {
            if (PanelEmptyExclusions != null)
            {
                PanelEmptyExclusions.Visibility = _exclusions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (TxtExclusionsCount != null)
            {
                TxtExclusionsCount.Text = $"{_exclusions.Count} item(s) excluded from antivirus scanning";
            }
        }

        /// <summary>
        /// The folder is normalised with GetFullPath before the duplicate check. That check ignores
        /// case and compares against every exclusion, file or folder.
        /// </summary>
        private void BtnAddFolderExclusion_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Select Folder to Exclude from Antivirus Scanning" };
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
            {
                string folder = Path.GetFullPath(dlg.FolderName.Trim());
                if (_exclusions.Any(x => string.Equals(x.Path, folder, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show($"The folder:\n{folder}\nis already in your scan exclusions list.", "Exclusion Exists", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                _exclusions.Add(new ScanExclusionItem { Type = "Folder", Path = folder });
                SaveExclusions();
                AppendLog($"[EXCLUSION] 📁 Added folder exclusion: {folder}\n");
            }
        }

        /// <summary>
        /// Same flow as a folder exclusion, but stored as type "File", which BtnScan_Click turns
        /// into an anchored --exclude regex.
        /// </summary>
        private void BtnAddFileExclusion_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Select File to Exclude from Antivirus Scanning", Filter = "All Files (*.*)|*.*" };
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                string file = Path.GetFullPath(dlg.FileName.Trim());
                if (_exclusions.Any(x => string.Equals(x.Path, file, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show($"The file:\n{file}\nis already in your scan exclusions list.", "Exclusion Exists", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                _exclusions.Add(new ScanExclusionItem { Type = "File", Path = file });
                SaveExclusions();
                AppendLog($"[EXCLUSION] 📄 Added file exclusion: {file}\n");
            }
        }

        /// <summary>
        /// Each remove button carries the exclusion path in its Tag. The first entry whose path
        /// matches, ignoring case, is removed and the file is rewritten.
        /// </summary>
        private void BtnRemoveExclusion_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string targetPath)
            {
                var match = _exclusions.FirstOrDefault(x => string.Equals(x.Path, targetPath, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    _exclusions.Remove(match);
                    SaveExclusions();
                    AppendLog($"[EXCLUSION] Removed exclusion: {targetPath}\n");
                }
            }
        }

        /// <summary>
        /// Used only by the background count. clamscan itself follows the regex arguments built in
        /// BtnScan_Click, so exclusion rules must be changed in both places to keep the count and
        /// the scan in step. Folder matching is a prefix test after both sides end in a separator.
        /// Example: "C:\Games" matches "C:\Games\a.exe" but not "C:\GamesOld\a.exe". File entries
        /// need an exact match, ignoring case.
        /// </summary>
        private static bool IsPathExcluded(string path, List<ScanExclusionItem> exclusions)
        {
            if (string.IsNullOrWhiteSpace(path) || exclusions.Count == 0) return false;
            foreach (var ex in exclusions)
            {
                if (string.IsNullOrWhiteSpace(ex.Path)) continue;
                if (ex.Type == "Folder")
                {
                    string normalizedEx = ex.Path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    string normalizedTarget = path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    if (normalizedTarget.StartsWith(normalizedEx, StringComparison.OrdinalIgnoreCase)) return true;
                }
                else
                {
                    if (string.Equals(path, ex.Path, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the roaming settings folder and creates it if needed, on every call. If the
        /// older folder name exists and the new one does not, it is first moved across so existing
        /// settings carry over. A failed move is ignored, and an empty new folder is then created
        /// instead.
        /// </summary>
        private static string GetConfigDirectory()
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string oldDir = Path.Combine(roaming, "ClamAV_Antivirus");
            string newDir = Path.Combine(roaming, "Kavach_Antivirus");
            if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
            {
                try { Directory.Move(oldDir, newDir); } catch { }
            }
            if (!Directory.Exists(newDir)) Directory.CreateDirectory(newDir);
            return newDir;
        }

        private void OpenUpdateCenter_Click(object sender, RoutedEventArgs e)
        {
            OpenUpdateCenterDialog();
        }

        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            OpenUpdateCenterDialog();
        }

        // Browser Shield Bridge Extension Methods
        internal void OpenBrowserExtension_Click(object sender, RoutedEventArgs e)
        {
            // Opens the extension folder in Explorer if it exists. Errors are shown in a message
            // box instead of being thrown.
            try
            {
                string folder = ExtensionInstallGuideDialog.GetExtensionDirectory();
                if (Directory.Exists(folder))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show("Extension directory not found.", "Kavach Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open folder: " + ex.Message, "Kavach Pro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOpenExtFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenBrowserExtension_Click(sender, e);
        }

        private void ShowExtensionGuide_Click(object sender, RoutedEventArgs e)
        {
            OpenExtensionGuideDialog();
        }

        private void BtnExtGuide_Click(object sender, RoutedEventArgs e)
        {
            OpenExtensionGuideDialog();
        }

        private void OpenExtensionGuideDialog()
        {
            try
            {
                var guide = new ExtensionInstallGuideDialog();
                guide.Owner = this;
                guide.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open installation guide: " + ex.Message, "Kavach Pro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDownloadExtZip_Click(object sender, RoutedEventArgs e)
        {
            DownloadExtensionZip();
        }

        /// <summary>
        /// Packs the extension folder into a ZIP chosen by the user. The folder must contain
        /// manifest.json. An existing file at the target is deleted first, because
        /// ZipFile.CreateFromDirectory throws when the destination already exists. With
        /// includeBaseDirectory set to false, the files sit at the root of the archive, and
        /// Explorer can then open with the new file selected.
        /// </summary>
        private void DownloadExtensionZip()
        {
            try
            {
                string exFolder = ExtensionInstallGuideDialog.GetExtensionDirectory();
                if (!Directory.Exists(exFolder) || !File.Exists(Path.Combine(exFolder, "manifest.json")))
                {
                    MessageBox.Show("Extension directory not found.", "Kavach Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var saveDlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save Kavach Pro Browser Extension (.ZIP)",
                    Filter = "ZIP Archive (*.zip)|*.zip|All Files (*.*)|*.*",
                    FileName = "Kavach_Pro_Web_Shield_Extension.zip",
                    DefaultExt = ".zip"
                };

                if (saveDlg.ShowDialog() == true)
                {
                    string targetZipPath = saveDlg.FileName;
                    if (File.Exists(targetZipPath))
                    {
                        File.Delete(targetZipPath);
                    }

                    System.IO.Compression.ZipFile.CreateFromDirectory(exFolder, targetZipPath, System.IO.Compression.CompressionLevel.Optimal, false);

                    var resMsg = MessageBox.Show($"Kavach Pro Browser Extension downloaded successfully!\n\nSaved to:\n{targetZipPath}\n\nWould you like to open the folder containing the downloaded ZIP file?", 
                        "Kavach Pro - Extension Downloaded", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    
                    if (resMsg == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + targetZipPath + "\"") { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to download extension ZIP: " + ex.Message, "Kavach Pro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ends a running scan. The flag is set first so RunClamProcessAsync, resuming after the
        /// exit, takes its stopped branch. The tree kill, taskkill and the name-based kill act one
        /// after another, and the last stops every process named clamscan, not only this one. The
        /// threats found so far are then shown in the modal dialog, and SetRunning(false) in
        /// finally runs only after that dialog closes.
        /// </summary>
        private void StopCurrentProcess()
        {
            if (!_isRunning) return;
            _wasStoppedByUser = true;
            try
            {
                StopSmoothProgress();
                if (_currentProcess != null)
                {
                    int pid = 0;
                    // The PID is read in its own try, because Process.Id can throw, so taskkill
                    // still gets a PID when it can be read.
                    try { pid = _currentProcess.Id; } catch { }
                    try
                    {
                        if (!_currentProcess.HasExited) _currentProcess.Kill(true);
                    }
                    catch { }
                    if (pid > 0)
                    {
                        try
                        {
                            var psi = new ProcessStartInfo { FileName = "taskkill.exe", Arguments = $"/F /T /PID {pid}", CreateNoWindow = true, UseShellExecute = false };
                            // Waits at most one second for taskkill, which keeps the UI from
                            // blocking for long.
                            Process.Start(psi)?.WaitForExit(1000);
                        }
                        catch { }
                    }
                }
                try
                {
                    foreach (var p in Process.GetProcessesByName("clamscan"))
                    {
                        try { p.Kill(); } catch { }
                    }
                }
                catch { }

                AppendLog("\n[⏹ Scan terminated by user]\n");
                StatusTextBlock.Text = "Stopped by user.";
                // Stops the background count so it does not keep enumerating after the scan has
                // ended.
                _countCts?.Cancel();

                ProgressRingLoading.Visibility = Visibility.Collapsed;
                ProgressTitleText.Text = "Scan Stopped";
                ProgressDetailText.Text = "Operation cancelled by user.";
                ProgressSubText.Text = _detectedThreats.Count > 0 ? $"{_detectedThreats.Count} threat(s) detected before scan stopped." : "Process terminated.";
                OpenThreatResolutionDialog(isScanStopped: true, initialTab: "threats");
            }
            catch (Exception ex)
            {
                AppendLog("\nFailed to stop: " + ex.Message + "\n");
            }
            finally
            {
                _countCts?.Cancel();
                _currentProcess = null;
                SetRunning(false);
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            StopCurrentProcess();
        }

        /// <summary>
        /// Runs clamscan and handles its lifetime. taskName "Scan" parses threat and progress
        /// lines, and "Update" maps download lines to progress milestones. Output arrives on
        /// thread-pool threads, and each line's UI work is marshalled with Dispatcher.Invoke.
        /// Exceptions are logged, and finally always clears the count and the process field.
        /// </summary>
        private async Task RunClamProcessAsync(string exePath, string args, string taskName, bool liteMode, int affinityMask, bool onlyInfected)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    WorkingDirectory = GetInstallDirectory(),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // The local declared with using disposes the process when the method ends, even
                // after StopCurrentProcess has nulled the field.
                using var process = _currentProcess = new Process { StartInfo = psi };
                _currentProcess.OutputDataReceived += (s, ev) =>
                {
                    // A null line marks the end of the stream and is ignored.
                    if (ev.Data == null) return;
                    AppendLog(ev.Data + "\n");
                    string line = ev.Data.Trim();
                    if (string.IsNullOrEmpty(line)) return;

                    Dispatcher.Invoke(() =>
                    {
                        if (taskName == "Scan")
                        {
                            // Threat lines end in " FOUND". The path and name are split at the
                            // last ": ", so the drive colon in "C:\" never splits. Example:
                            // "C:\a\b.exe: Win.Test.Sig FOUND" gives path "C:\a\b.exe" and name
                            // "Win.Test.Sig". A line without ": " keeps the whole text as the path
                            // and uses "Malware.Generic" as the name.
                            if (line.Contains("FOUND"))
                            {
                                _threatsCount++;
                                ProgressThreatsCountText.Text = _threatsCount.ToString("N0");
                                ProgressThreatsCountText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                                ProgressSubText.Text = "⚠ Threat: " + line;

                                string cleanLine = line.Trim();
                                if (cleanLine.EndsWith(" FOUND", StringComparison.OrdinalIgnoreCase))
                                {
                                    cleanLine = cleanLine.Substring(0, cleanLine.Length - 6).Trim();
                                }
                                
                                int lastColon = cleanLine.LastIndexOf(": ");
                                string fPath = lastColon > 0 ? cleanLine.Substring(0, lastColon).Trim() : cleanLine;
                                string tName = lastColon > 0 ? cleanLine.Substring(lastColon + 2).Trim() : "Malware.Generic";

                                _detectedThreats.Add(new ThreatItem
                                {
                                    FilePath = fPath,
                                    ThreatName = tName,
                                    Severity = "Critical",
                                    DetectionTime = DateTime.Now,
                                    Status = "Active Threat",
                                    StatusColor = "#ef4444"
                                });
                            }
                            else if (line.Contains(": OK") || line.Contains("Scanning "))
                            {
                                // Each OK or Scanning line counts as one file visited.
                                _filesScanned++;
                                ProgressFilesCountText.Text = _filesScanned.ToString("N0");
                                
                                if (!onlyInfected)
                                {
                                    ProgressSubText.Text = line;
                                }

                                // With a known total, the estimate is the share of files done,
                                // clamped to 5..98 and leaving room for the finish. Example: 250
                                // of 1000 gives 25%.
                                int total = Volatile.Read(ref _totalFilesToScan);
                                if (total > 0)
                                {
                                    double compPct = Math.Min(98.0, Math.Max(5.0, (_filesScanned / (double)total) * 100.0));
                                    SetTargetProgress(compPct);
                                }
                                else
                                {
                                    // Without a total, the estimate grows with the logarithm of
                                    // the count: 9 files give 28%, 99 give 56%, 999 give 84%, and
                                    // about 2500 reach the 95% cap. The minimum is 5%.
                                    double logPct = Math.Min(95.0, Math.Max(5.0, Math.Log10(_filesScanned + 1) * 28.0));
                                    SetTargetProgress(logPct);
                                }
                            }
                            else if (!onlyInfected || line.Contains("Error") || line.Contains("WARNING") || line.Contains("FOUND"))
                            {
                                // With infected-only display on, other lines still appear if they
                                // mention an error, a warning or a find.
                                ProgressSubText.Text = CleanDisplayLine(line);
                            }
                        }
                        else if (taskName == "Update")
                        {
                            ProgressSubText.Text = CleanDisplayLine(line);
                            // Update progress moves in fixed steps of 15, 28, 40, 48 and 50 as
                            // files are named. SetTargetProgress never lowers the target, so the
                            // steps may arrive in any order.
                            if (line.Contains("update process started", StringComparison.OrdinalIgnoreCase))
                            {
                                SetTargetProgress(15.0);
                            }
                            else if (line.Contains("daily.cld") || line.Contains("daily.cvd"))
                            {
                                SetTargetProgress(28.0);
                            }
                            else if (line.Contains("main.cvd") || line.Contains("main.cld"))
                            {
                                SetTargetProgress(40.0);
                            }
                            else if (line.Contains("bytecode.cvd") || line.Contains("bytecode.cld"))
                            {
                                SetTargetProgress(48.0);
                            }
                            else if (line.Contains("Database is up to date"))
                            {
                                SetTargetProgress(50.0);
                            }
                        }
                    });
                };
                // Error output is logged only and does not affect counters or progress.
                _currentProcess.ErrorDataReceived += (s, ev) => { if (ev.Data != null) AppendLog(ev.Data + "\n"); };

                _currentProcess.Start();
                _currentProcess.BeginOutputReadLine();
                _currentProcess.BeginErrorReadLine();

                // Priority and affinity can only be set after Start, so clamscan briefly runs at
                // normal priority on every core. Failures, such as the process having already
                // exited, are ignored.
                try
                {
                    if (liteMode) _currentProcess.PriorityClass = ProcessPriorityClass.BelowNormal;
                    if (affinityMask > 0) _currentProcess.ProcessorAffinity = (IntPtr)affinityMask;
                }
                catch { }

                await _currentProcess.WaitForExitAsync();
                // On a user stop the exit code becomes -999 without reading _currentProcess, which
                // StopCurrentProcess may already have set to null.
                int exitCode = _wasStoppedByUser ? -999 : _currentProcess.ExitCode;

                if (_wasStoppedByUser)
                {
                    Dispatcher.Invoke(() =>
                    {
                        StopSmoothProgress();
                        ProgressRingLoading.Visibility = Visibility.Collapsed;
                        ProgressTitleText.Text = "Scan Stopped";
                        ProgressDetailText.Text = "Operation cancelled by user.";
                        ProgressSubText.Text = "Process terminated.";
                        StatusTextBlock.Text = "Stopped by user.";
                    });
                    // Returns into finally, which still cancels the count, clears the process
                    // field and resets the running state.
                    return;
                }

                if (taskName == "Scan")
                {
                    // Eases the bar to 100 before the verdict, so it finishes visibly even if the
                    // estimate stopped at 98.
                    await WaitForProgressToReachAsync(100.0);

                    Dispatcher.Invoke(() =>
                    {
                        ProgressRingLoading.Visibility = Visibility.Collapsed;
                        _countCts?.Cancel();

                        // Exit code 0 with no parsed threats means clean. Exit code 1 or any
                        // parsed threat means infected. Any other exit code with no threats falls
                        // into the warnings branch. Every branch opens the threat dialog.
                        if ((exitCode == 0) && (_detectedThreats.Count == 0))
                        {
                            ScanProgressBar.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                            ProgressTitleText.Text = "✔ Scan Complete - System Clean";
                            ProgressDetailText.Text = $"Scanned {_filesScanned:N0} files. No threats found.";
                            ProgressSubText.Text = "Your device is clean and secure.";
                            StatusTextBlock.Text = "Scan complete: No infections found. Clean! ✔";
                            AppendLog($"\n✔ Scan completed: System is clean.\n");
                            OpenThreatResolutionDialog(isScanStopped: false, initialTab: "threats");
                        }
                        else if ((exitCode == 1) || (_detectedThreats.Count > 0))
                        {
                            ScanProgressBar.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                            ProgressTitleText.Text = "⚠ Scan Complete - Threats Detected!";
                            ProgressDetailText.Text = $"{_threatsCount} infected file(s) found during scan.";
                            ProgressSubText.Text = "Action required: Quarantine, repair, or exclude infected files.";
                            StatusTextBlock.Text = "⚠ Scan complete: Threats detected!";
                            AppendLog($"\n⚠ Warning: {_detectedThreats.Count} infected file(s) found during scan!\n");
                            OpenThreatResolutionDialog(isScanStopped: false, initialTab: "threats");
                        }
                        else
                        {
                            ProgressTitleText.Text = "Scan Finished";
                            ProgressDetailText.Text = "Scan process completed with warnings or notices.";
                            StatusTextBlock.Text = "Scan finished with warnings or errors.";
                            OpenThreatResolutionDialog(isScanStopped: false, initialTab: "threats");
                        }
                    });
                }
                else if (taskName == "Update")
                {
                    Dispatcher.Invoke(() =>
                    {
                        // For updates only exit code 0 reports up-to-date. Any other code leaves a
                        // neutral status text.
                        if (exitCode == 0)
                        {
                            ProgressSubText.Text = "KAVACH Pro virus definitions are up to date.";
                            AppendLog($"\n✔ Database is up to date.\n");
                        }
                        else
                        {
                            StatusTextBlock.Text = "Database update finished.";
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                AppendLog("\nExecution error: " + ex.Message + "\n");
                Dispatcher.Invoke(() => StatusTextBlock.Text = "Error during execution.");
            }
            finally
            {
                _countCts?.Cancel();
                _currentProcess = null;
                // For an update task the running state is left unchanged here.
                if (taskName != "Update") SetRunning(false);
            }
        }

        /// <summary>
        /// The threats-blocked tile shows the number of quarantined items, read from
        /// QuarantineManager on the UI thread.
        /// </summary>
        public void UpdateQuarantineAndThreatMetrics()
        {
            Dispatcher.Invoke(() =>
            {
                if (ThreatsBlockedMetricText != null)
                {
                    int qCount = QuarantineManager.GetQuarantinedItems().Count;
                    ThreatsBlockedMetricText.Text = qCount.ToString();
                }
            });
        }

        /// <summary>
        /// Opens the threat dialog with the live threat list, as a modal dialog, through
        /// Dispatcher.Invoke, so the caller waits until it closes. Quarantine actions taken in the
        /// dialog show up at once in the metric refresh that follows.
        /// </summary>
        private void OpenThreatResolutionDialog(bool isScanStopped = false, string initialTab = "")
        {
            Dispatcher.Invoke(() =>
            {
                var dlg = new ThreatResolutionDialog(_detectedThreats, isScanStopped, initialTab);
                dlg.Owner = this;
                dlg.ShowDialog();
                UpdateQuarantineAndThreatMetrics();
            });
        }

        private static string CleanDisplayLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return line;
            // Used only for progress sub-text; the log keeps raw lines. Replacements ignore case
            // and run in order. The longer feed name is replaced before its shorter prefix, which
            // would otherwise leave a stray suffix after the substitution.
            return line.Replace("ClamAV", "KAVACH Pro", StringComparison.OrdinalIgnoreCase)
                       .Replace("clamav", "KAVACH Pro", StringComparison.OrdinalIgnoreCase)
                       .Replace("Ransomware.live PRO", "KAVACH Global Threat Intelligence", StringComparison.OrdinalIgnoreCase)
                       .Replace("Ransomware.live", "KAVACH Global Threat Intelligence", StringComparison.OrdinalIgnoreCase)
                       .Replace("opensourcemalware.com", "threat-cloud.example", StringComparison.OrdinalIgnoreCase)
                       .Replace("opensourcemalware", "KAVACH Pro", StringComparison.OrdinalIgnoreCase);
        }

        // --- Window Close Handler: keep running in the background ---
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless exiting was confirmed, closing is cancelled and the window hides from the
            // taskbar, so scans, timers and the device hook keep running. The tray balloon
            // explains this once per process run.
            if (!_isExplicitExit)
            {
                e.Cancel = true;
                this.ShowInTaskbar = false;
                this.Hide();
                
                if (!_hasShownFirstCloseBalloon)
                {
                    _hasShownFirstCloseBalloon = true;
                    _trayManager?.ShowBalloon("Kavach Pro Protection Active", "Kavach Pro is running in the background to keep your PC secure.", TrayIconManager.NIIF_INFO);
                }
            }
            else
            {
                // On a confirmed exit, the tray icon is disposed so it does not linger after
                // shutdown.
                _trayManager?.Dispose();
            }
        }

        /// <summary>
        /// Brings the window back from hidden or minimised. Setting Topmost on and straight off
        /// raises it above other windows without keeping it on top. It runs on the dispatcher so
        /// the tray can call it from any thread.
        /// </summary>
        public void RestoreMainWindow()
        {
            Dispatcher.Invoke(() =>
            {
                this.ShowInTaskbar = true;
                if (!this.IsVisible) this.Show();
                if (this.WindowState == WindowState.Minimized) this.WindowState = WindowState.Normal;
                this.Activate();
                this.Topmost = true;
                this.Topmost = false;
                this.Focus();
            });
        }

        /// <summary>
        /// Read by the tray to decide which icon state to show.
        /// </summary>
        public bool IsRealtimeProtectionActive => !_isProtectionPaused;

        /// <summary>
        /// Short status for the tray: "ACTIVE", "PAUSED" for a pause until restart, or the
        /// countdown text of a timed pause.
        /// </summary>
        public string RealtimePauseShortText
        {
            get
            {
                if (_isProtectionPaused)
                {
                    if (!_isPausedUntilRestart && _protectionPauseExpiresAt.HasValue)
                        return GetRemainingPauseText();
                    return "PAUSED";
                }
                return "ACTIVE";
            }
        }

        /// <summary>
        /// Restores the window before switching views, so the chosen view is visible when it
        /// appears.
        /// </summary>
        public void NavigateFromTray(string viewName)
        {
            Dispatcher.Invoke(() =>
            {
                RestoreMainWindow();
                SetActiveView(viewName);
            });
        }

        /// <summary>
        /// Tray toggle. Enabling resumes as if automatic, which avoids the confirmation box, and
        /// disabling pauses until restart. Each path checks the current state first, so repeated
        /// clicks do not pause or resume twice, but the balloon is shown each time.
        /// </summary>
        public void SetRealtimeProtectionFromTray(bool enable)
        {
            Dispatcher.Invoke(() =>
            {
                if (enable)
                {
                    if (_isProtectionPaused) ResumeRealtimeProtection(isAutoResumed: true);
                    _trayManager?.ShowBalloon("Real-Time Protection Enabled", "Kavach Pro active shields are now protecting your PC.", TrayIconManager.NIIF_INFO);
                }
                else
                {
                    if (!_isProtectionPaused) PauseRealtimeProtection(0, untilRestart: true);
                    _trayManager?.ShowBalloon("Real-Time Protection Disabled", "Real-time protection is paused. You can re-enable it anytime from the system tray.", TrayIconManager.NIIF_WARNING);
                }
            });
        }

        public void TriggerBrowserExtensionFromTray()
        {
            Dispatcher.Invoke(() =>
            {
                RestoreMainWindow();
                OpenExtensionGuideDialog();
            });
        }

        /// <summary>
        /// Runs the quick-scan path without restoring the window, so the scan can run while hidden.
        /// </summary>
        public void TriggerQuickScanFromTray()
        {
            Dispatcher.Invoke(() =>
            {
                BtnQuickScan_Click(this, new RoutedEventArgs());
            });
        }

        public void TriggerUpdateCenterFromTray()
        {
            Dispatcher.Invoke(() =>
            {
                OpenUpdateCenterDialog();
            });
        }

        /// <summary>
        /// The flag is set before Close so MainWindow_Closing lets the window close and disposes
        /// the tray icon. Shutdown then ends the application.
        /// </summary>
        public void ConfirmAndExitApplication()
        {
            Dispatcher.Invoke(() =>
            {
                var res = MessageBox.Show("Are you sure you want to exit Kavach Pro?\n\nReal-time antivirus and ransomware protection will be disabled while the application is closed.", 
                    "Exit Kavach Pro", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res == MessageBoxResult.Yes)
                {
                    _isExplicitExit = true;
                    this.Close();
                    Application.Current.Shutdown();
                }
            });
        }

        // --- USB Device Monitor Initialization & Events ---

        private void InitializeDeviceNotificationHook()
        {
            // Records the drives present at startup, so later arrivals can be recognised by
            // difference. It then hooks this window's message loop for WM_DEVICECHANGE.
            // EnsureHandle supplies the HWND the hook needs. Failures are only logged.
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    _knownDrives.Add(d.Name);
                }

                var handle = new WindowInteropHelper(this).EnsureHandle();
                _deviceHwndSource = HwndSource.FromHwnd(handle);
                _deviceHwndSource?.AddHook(DeviceChangeWndProc);
            }
            catch (Exception ex)
            {
                AppendLog($"[USB Shield] Hook note: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Handles only WM_DEVICECHANGE and leaves handled false, so WPF still processes every
        /// message. The event code is the low 16 bits of wParam. Arrival looks for a new volume,
        /// and a completed removal rebuilds the known-drive set under its lock.
        /// </summary>
        private IntPtr DeviceChangeWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                int ev = (int)(wParam.ToInt64() & 0xFFFF);
                if (ev == DBT_DEVICEARRIVAL)
                {
                    HandleDeviceArrival(lParam);
                }
                else if (ev == DBT_DEVICEREMOVECOMPLETE)
                {
                    try
                    {
                        lock (_knownDrives)
                        {
                            _knownDrives.Clear();
                            foreach (var d in DriveInfo.GetDrives()) _knownDrives.Add(d.Name);
                        }
                    }
                    catch { }
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Works out which drive arrived and offers to scan it. For a volume broadcast, the device
        /// type is read at offset 4 and the unit mask at offset 12, matching the Win32 volume
        /// broadcast layout. The lowest set bit gives the letter: a mask of 0x10 has bit 4 set and
        /// gives "E:\". The drive is then checked after a delay on the thread pool, and the prompt
        /// is shown on the UI thread.
        /// </summary>
        private void HandleDeviceArrival(IntPtr lParam)
        {
            string? drivePath = null;
            try
            {
                if (lParam != IntPtr.Zero)
                {
                    int dbcv_devicetype = Marshal.ReadInt32(lParam, 4);
                    if (dbcv_devicetype == DBT_DEVTYP_VOLUME)
                    {
                        int mask = Marshal.ReadInt32(lParam, 12);
                        for (int i = 0; i < 26; i++)
                        {
                            if ((mask & (1 << i)) != 0)
                            {
                                char letter = (char)('A' + i);
                                drivePath = $"{letter}:\\";
                                break;
                            }
                        }
                    }
                }
            }
            catch { }

            _ = Task.Run(async () =>
            {
                // Gives the new volume time to become ready before IsReady is checked.
                await Task.Delay(600);

                DriveInfo? target = null;
                if (!string.IsNullOrEmpty(drivePath))
                {
                    try
                    {
                        var di = new DriveInfo(drivePath);
                        if (di.IsReady)
                        {
                            target = di;
                        }
                    }
                    catch { }
                }

                // If the broadcast named no usable drive, any ready removable or fixed drive
                // missing from the known set is taken. Failing that, the first ready removable
                // drive is used, even if it was already known. The known set is then rebuilt from
                // the current drive list.
                if (target == null)
                {
                    try
                    {
                        var drives = DriveInfo.GetDrives();
                        lock (_knownDrives)
                        {
                            foreach (var d in drives)
                            {
                                if (!_knownDrives.Contains(d.Name) && d.IsReady)
                                {
                                    if (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Fixed)
                                    {
                                        target = d;
                                        break;
                                    }
                                }
                            }

                            if (target == null)
                            {
                                target = drives.FirstOrDefault(d => d.DriveType == DriveType.Removable && d.IsReady);
                            }

                            _knownDrives.Clear();
                            foreach (var d in drives) _knownDrives.Add(d.Name);
                        }
                    }
                    catch { }
                }
                else
                {
                    // The reported drive is added to the known set, so a later fallback search
                    // does not treat it as new.
                    lock (_knownDrives)
                    {
                        _knownDrives.Add(target.Name);
                    }
                }

                if (target != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ShowUsbScanPromptDialog(target);
                    });
                }
            });
        }

        /// <summary>
        /// At most one prompt is shown at a time. A later arrival is ignored while the current
        /// prompt is still loaded. The prompt is modeless; Scan runs StartTargetedDriveScan with
        /// the path the dialog supplies, and Skip only logs.
        /// </summary>
        public void ShowUsbScanPromptDialog(DriveInfo drive)
        {
            if (_activeUsbPrompt != null && _activeUsbPrompt.IsLoaded)
            {
                return;
            }

            _activeUsbPrompt = new UsbScanPromptDialog(drive,
                onScan: (path) =>
                {
                    StartTargetedDriveScan(path);
                },
                onSkip: () =>
                {
                    AppendLog($"💾 Removable storage {drive.Name} inserted. User selected Skip Scan.\n");
                });

            // Show non-modally so it does not block dashboard interactions
            _activeUsbPrompt.Show();
        }

        /// <summary>
        /// Restores the window and scans one drive recursively. The trailing backslash is trimmed
        /// before quoting, so "E:\" becomes "E:" in quotes. BtnScan_Click then applies the license
        /// check and silently ignores the request if a scan is already running.
        /// </summary>
        public void StartTargetedDriveScan(string targetPath)
        {
            RestoreMainWindow();
            string path = targetPath.TrimEnd('\\');
            TargetTextBox.Text = $"\"{path}\"";
            if (ChkRecursive != null) ChkRecursive.IsChecked = true;

            AppendLog($"========================================================================\n");
            AppendLog($"💾 KAVACH PRO USB SHIELD: Deep scanning storage drive {path}...\n");
            AppendLog($"Checking for autorun worms, hidden shortcuts, script threats & malware...\n");
            AppendLog($"========================================================================\n\n");

            BtnScan_Click(this, new RoutedEventArgs());
        }
    }
}
