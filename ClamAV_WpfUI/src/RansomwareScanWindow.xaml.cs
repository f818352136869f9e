/*
 * Runs a ransomware scan through RansomwareProtectionService and lets the user quarantine what it
 * finds. On load, it asks the service for statistics and shows them, or writes one log line if
 * that call throws. Starting a scan reads the scope from the radio buttons, locks the scope
 * controls, and awaits ScanAsync with a Progress callback, the AppendLog delegate and a token from
 * _scanCts. The stop button and window closing both cancel that same token. Results fill
 * _threatsList, which backs the threat list, and the quarantine buttons pass those items to
 * QuarantineManager.QuarantineFile, while _isScanning blocks a second scan and decides whether
 * closing needs confirmation.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace ClamAV_WpfUI
{
    public partial class RansomwareScanWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Created once in the constructor and shared by the stats fetch, the scan and the IoC
        /// sync.
        /// </summary>
        private readonly RansomwareProtectionService _service;
        /// <summary>
        /// A new source is created at the start of each scan; stop and close cancel whichever
        /// source is current.
        /// </summary>
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// True from the start of a scan until its finally block; it blocks re-entry of the start
        /// handler and makes closing ask before cancelling.
        /// </summary>
        private bool _isScanning = false;
        /// <summary>
        /// Empty until a folder is picked, and it stays empty if the dialog is cancelled. It is
        /// passed to ScanAsync whatever scope is selected.
        /// </summary>
        private string _customSelectedPath = "";

        /// <summary>
        /// Bound once as the list's ItemsSource, so adding or clearing items updates the view
        /// without rebinding.
        /// </summary>
        private readonly ObservableCollection<ThreatItem> _threatsList = new ObservableCollection<ThreatItem>();

        public RansomwareScanWindow()
        {
            InitializeComponent();
            _service = new RansomwareProtectionService();
            ListThreats.ItemsSource = _threatsList;

            // The statistics fetch waits for Loaded, so the window is already shown while the
            // network call runs.
            this.Loaded += RansomwareScanWindow_Loaded;
            this.Closing += RansomwareScanWindow_Closing;
        }

        private async void RansomwareScanWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AppendLog("🛡️ Initializing KAVACH Pro Anti-Ransomware Shield...");
            AppendLog("🔑 Connecting to KAVACH Pro Threat Cloud Intelligence...");

            try
            {
                // Only a valid result updates the header and metrics; an invalid one keeps the
                // default text and logs nothing more.
                RansomwareLiveStats stats = await _service.FetchStatsAndValidateAsync();
                if (stats.IsValid)
                {
                    TxtClientAccount.Text = "KAVACH Pro Shield Active";
                    TxtApiSubtitle.Text = $"KAVACH Pro Threat Cloud • Tracking {stats.TotalGroups} Gangs & {stats.TotalVictims:N0} Global Attacks";
                    MetricIocSignatures.Text = $"{stats.ActiveIoCCount:N0}";
                    AppendLog("✔ Connected to KAVACH Pro Threat Cloud Intelligence.");
                    AppendLog($"   Global Database: {stats.TotalGroups} Ransomware Gangs | {stats.TotalVictims:N0} Documented Attacks | {stats.TotalPress} Press Reports.");
                    AppendLog($"   Local IoC Signatures Loaded: {stats.ActiveIoCCount:N0} (Akira, LockBit 3.0, BlackCat, Phobos, Play, etc.).");
                }
            }
            catch (Exception ex)
            {
                // Any failure is reduced to one log line, so the window still opens and stays
                // usable.
                AppendLog($"⚠ Offline threat cache active: {ex.Message}");
            }
        }

        private void RansomwareScanWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isScanning)
            {
                // Yes only requests cancellation and lets the window close; the awaited scan ends
                // through its cancellation path once the service observes the token.
                if (System.Windows.MessageBox.Show("A ransomware scan is currently in progress.\nAre you sure you want to cancel and close?", "Cancel Ransomware Scan", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _scanCts?.Cancel();
                }
                else
                {
                    // Setting Cancel keeps the window open and leaves the scan running.
                    e.Cancel = true;
                }
            }
        }

        private void AppendLog(string message)
        {
            // Invoke marshals the update onto the UI thread, so this method can be passed to the
            // service as a log callback and called from any thread; on the UI thread it runs
            // inline.
            Dispatcher.Invoke(() =>
            {
                string time = DateTime.Now.ToString("HH:mm:ss");
                TxtLog.AppendText($"[{time}] {message}\n");
                TxtLog.ScrollToEnd();
            });
        }

        // --- Scope Targeting ---
        private void RbCustomFolder_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // If creating or showing the dialog throws, the catch block falls back to the
                // Desktop folder so the custom scope still has a path.
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Select Folder for Ransomware Scan",
                    Multiselect = false
                };

                if (dialog.ShowDialog() == true)
                {
                    _customSelectedPath = dialog.FolderName;
                    TxtCustomFolderPath.Text = _customSelectedPath;
                }
                else
                {
                    // Cancelling with no earlier choice re-checks the documents option; if a
                    // folder was picked before, it stays selected.
                    if (string.IsNullOrEmpty(_customSelectedPath))
                    {
                        RbUserDocs.IsChecked = true;
                    }
                }
            }
            catch
            {
                _customSelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                TxtCustomFolderPath.Text = _customSelectedPath;
            }
        }

        private async void BtnStartScan_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning) return;

            // UserDocuments is the default, so the documents scope is scanned when neither of the
            // other radio buttons is checked.
            RansomwareScanScope selectedScope = RansomwareScanScope.UserDocuments;
            if (RbFullSystem.IsChecked == true) selectedScope = RansomwareScanScope.FullSystem;
            else if (RbCustomFolder.IsChecked == true)
            {
                selectedScope = RansomwareScanScope.CustomFolder;
                // Existence is checked again because the folder may be gone since it was picked.
                // This return happens before _isScanning is set, so no UI state needs undoing.
                if (string.IsNullOrEmpty(_customSelectedPath) || !System.IO.Directory.Exists(_customSelectedPath))
                {
                    System.Windows.MessageBox.Show("Please select a valid custom folder to scan.", "Invalid Folder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }

            // Set before the first await, so a second click during the scan returns at the guard
            // above.
            _isScanning = true;
            _scanCts = new CancellationTokenSource();
            // Earlier results are discarded, and the empty-state panel stays visible until this
            // scan returns.
            _threatsList.Clear();
            PanelEmptyThreats.Visibility = Visibility.Visible;
            ListThreats.Visibility = Visibility.Collapsed;
            BtnQuarantineAll.Visibility = Visibility.Collapsed;

            BtnStartScan.IsEnabled = false;
            BtnStopScan.IsEnabled = true;
            RbUserDocs.IsEnabled = false;
            RbFullSystem.IsEnabled = false;
            RbCustomFolder.IsEnabled = false;

            ScanProgressBar.Value = 0;
            TxtScanPercent.Text = "0%";
            TxtScanStatus.Text = "Preparing threat database & scanning targets...";
            MetricFilesScanned.Text = "0";
            MetricRansomNotes.Text = "0";
            MetricThreats.Text = "0";

            // The Progress is created on the UI thread, so its handler runs these control updates
            // there. The "0" format rounds the percentage, so 42.6 shows as 43%.
            var progress = new System.Progress<RansomwareScanProgress>(p =>
            {
                ScanProgressBar.Value = p.Percentage;
                TxtScanPercent.Text = $"{p.Percentage:0}%";
                TxtScanStatus.Text = p.StatusMessage;
                TxtCurrentPath.Text = p.CurrentFile;
                MetricFilesScanned.Text = $"{p.FilesScanned:N0}";
                MetricRansomNotes.Text = $"{p.RansomNotesFound:N0}";
                MetricThreats.Text = $"{p.ThreatsFound:N0}";
            });

            try
            {
                var results = await _service.ScanAsync(selectedScope, _customSelectedPath, progress, AppendLog, _scanCts.Token);
                
                // Threats reach the bound list only after ScanAsync returns; nothing is added
                // while the scan runs.
                if (results.Count > 0)
                {
                    foreach (var threat in results)
                    {
                        _threatsList.Add(threat);
                    }
                    PanelEmptyThreats.Visibility = Visibility.Collapsed;
                    ListThreats.Visibility = Visibility.Visible;
                    BtnQuarantineAll.Visibility = Visibility.Visible;

                    System.Windows.MessageBox.Show(
                        $"🚨 Alert: {results.Count} Ransomware threat(s) / hostage file(s) detected!\n\n" +
                        $"Please review the detected threats and quarantine them immediately to prevent file loss.",
                        "Ransomware Threats Detected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                else
                {
                    PanelEmptyThreats.Visibility = Visibility.Visible;
                    ListThreats.Visibility = Visibility.Collapsed;
                    BtnQuarantineAll.Visibility = Visibility.Collapsed;
                    TxtScanStatus.Text = "✔ Scan Finished: No ransomware or encrypted hostage files detected.";
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled scan leaves the list empty as cleared at the start, because results
                // are only added on success.
                TxtScanStatus.Text = "Scan stopped by user.";
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Error during scan: {ex.Message}");
                TxtScanStatus.Text = "Scan error encountered.";
            }
            finally
            {
                // Runs after success, cancellation and error alike, so the start button and scope
                // options are re-enabled and the stop button is disabled in every case.
                _isScanning = false;
                BtnStartScan.IsEnabled = true;
                BtnStopScan.IsEnabled = false;
                RbUserDocs.IsEnabled = true;
                RbFullSystem.IsEnabled = true;
                RbCustomFolder.IsEnabled = true;
            }
        }

        private void BtnStopScan_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning)
            {
                // This only signals the token; the start handler's catch and finally blocks
                // restore the UI once ScanAsync returns or throws.
                _scanCts?.Cancel();
                BtnStopScan.IsEnabled = false;
                AppendLog("⏹️ Stop requested. Waiting for scanner to halt...");
            }
        }

        // --- IoC Sync & Mitigation ---
        private async void BtnSyncIoC_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button prevents overlapping syncs while the await is pending.
            BtnSyncIoC.IsEnabled = false;
            BtnSyncIoC.Content = "Syncing...";

            try
            {
                // The returned count replaces the metric that the load handler set.
                int iocCount = await _service.SyncLiveIoCsFromRansomwareLiveAsync(AppendLog);
                MetricIocSignatures.Text = $"{iocCount:N0}";

                System.Windows.MessageBox.Show(
                    $"Threat Intelligence Updated!\n\nSynchronized with KAVACH Pro Threat Cloud.\nTotal active IoCs in local database: {iocCount:N0}",
                    "IoC Update Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Sync error: {ex.Message}");
            }
            finally
            {
                BtnSyncIoC.IsEnabled = true;
                BtnSyncIoC.Content = "🔄 Sync Latest IoCs";
            }
        }

        private void BtnQuarantineItem_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its ThreatItem in Tag; clicks from any other element, or
            // with a Tag of another type, do nothing.
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is ThreatItem item)
            {
                // On failure, the out message from QuarantineFile is shown to the user as is.
                if (QuarantineManager.QuarantineFile(item, out string msg))
                {
                    AppendLog($"✔ Quarantined: {item.FilePath}");
                    System.Windows.MessageBox.Show($"File successfully isolated to quarantine vault:\n{item.FilePath}", "Threat Quarantined", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show($"Could not quarantine file: {msg}", "Quarantine Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
        }

        private void BtnQuarantineAll_Click(object sender, RoutedEventArgs e)
        {
            if (_threatsList.Count == 0) return;

            if (System.Windows.MessageBox.Show($"Quarantine all {_threatsList.Count} detected ransomware threat(s)?\n\nThreats will be encrypted and safely isolated in the Quarantine Vault.", "Quarantine All", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                int successCount = 0;
                int failedCount = 0;
                // Iterates a ToList snapshot rather than the bound collection itself.
                foreach (var threat in _threatsList.ToList())
                {
                    if (QuarantineManager.QuarantineFile(threat, out string msg))
                    {
                        successCount++;
                    }
                    else
                    {
                        failedCount++;
                        AppendLog($"❌ Could not quarantine {threat.FilePath}: {msg}");
                    }
                }

                // Logged even when successCount is 0. For example, three failures log three error
                // lines and then "0 ransomware threat(s)".
                AppendLog($"✔ Successfully quarantined {successCount} ransomware threat(s).");
                if (failedCount > 0)
                {
                    // The button stays, so the threats still on disk can be tried again.
                    System.Windows.MessageBox.Show($"Quarantined {successCount} threat(s), but {failedCount} could not be quarantined and are still active. See the scan log for details.", "Quarantine Incomplete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                else
                {
                    System.Windows.MessageBox.Show($"Successfully quarantined {successCount} threat(s). System is protected.", "Quarantine Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    // Hidden only when every item was quarantined.
                    BtnQuarantineAll.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
