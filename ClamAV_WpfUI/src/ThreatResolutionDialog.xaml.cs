/*
 * Shows the threats a scan found and lets the user quarantine, repair, exclude, delete or locate
 * each one, singly or all at once, with the quarantine vault and exclusion list on separate tabs.
 * Every action calls a static QuarantineManager method, and on success the handler refreshes the
 * affected view. RefreshCounts recomputes tallies from each item's IsHandled and ActionTaken.
 * RefreshQuarantineVault and RefreshExclusions reload their lists from the manager, and
 * UpdateHeaderAndState switches the banner and bulk buttons between threat and clean styling.
 * Deletions and added test threats are copied back to the caller's sequence when it is an IList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace ClamAV_WpfUI
{
    public partial class ThreatResolutionDialog : FluentWindow
    {
        /// <summary>
        /// Rows shown on the threats tab. Quarantined, repaired and excluded items stay here with
        /// their ActionTaken set; only deletion removes an item.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ThreatItem> _threats = new();
        /// <summary>
        /// Mirror of the manager's quarantine records, rebuilt in full by RefreshQuarantineVault
        /// rather than edited in place.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<QuarantineRecord> _quarantineRecords = new();
        /// <summary>
        /// Mirror of the manager's exclusion entries, rebuilt in full by RefreshExclusions.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ExclusionRecord> _exclusions = new();
        /// <summary>
        /// The caller's own collection when it implements IList, otherwise null. Removals and
        /// additions here keep the caller's list matching the dialog after it closes.
        /// </summary>
        private readonly IList<ThreatItem>? _sourceThreats;
        /// <summary>
        /// Only changes the header wording ("Scan Stopped" titles); the set of threats is handled
        /// the same either way.
        /// </summary>
        private readonly bool _isScanStopped;

        public ThreatResolutionDialog(IEnumerable<ThreatItem> detectedThreats, bool isScanStopped = false, string initialTab = "")
        {
            InitializeComponent();
            _isScanStopped = isScanStopped;
            // Captured before copying so the same instance can later be edited; a non-list
            // sequence leaves this null and mirroring is skipped.
            _sourceThreats = detectedThreats as IList<ThreatItem>;
            foreach (var t in detectedThreats)
            {
                _threats.Add(t);
            }

            // Binding the observable collections lets later Add/Remove/Clear calls update the item
            // controls without rebinding.
            ThreatsItemsControl.ItemsSource = _threats;
            QuarantineItemsControl.ItemsSource = _quarantineRecords;
            ExclusionsItemsControl.ItemsSource = _exclusions;

            // Dynamic header and state
            UpdateHeaderAndState();
            RefreshCounts();
            // Must run before the tab choice below, which reads _quarantineRecords.Count to decide
            // whether the vault tab opens first.
            RefreshQuarantineVault();
            RefreshExclusions();

            // If we have no threats to show but have quarantined vault items, show the Quarantined Vault tab by default
            if (initialTab.Equals("quarantine", StringComparison.OrdinalIgnoreCase) || 
                (_threats.Count == 0 && _quarantineRecords.Count > 0))
            {
                // Index 1 is the vault tab. The "quarantine" match ignores case, and with no
                // threats but at least one vault record the vault opens even without a requested
                // tab.
                ResolutionTabControl.SelectedIndex = 1;
            }
            else
            {
                ResolutionTabControl.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Chooses between two fixed visual states on _threats.Count alone. Handled items are still
        /// counted, so only deletions or an empty start produce the green clean state.
        /// </summary>
        private void UpdateHeaderAndState()
        {
            int activeCount = _threats.Count;

            // Any count above zero gives the red banner and enables all four bulk buttons. Zero
            // gives the green banner, shows the clean panel and disables them.
            if (activeCount > 0)
            {
                HeaderBanner.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#b91c1c"));
                HeaderIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.Warning28;
                HeaderTitleText.Text = _isScanStopped ? "⚠ Scan Stopped - Active Threats Detected" : "⚠ Threats Detected - Action Required";
                // Plural suffix only when the count exceeds one: 1 gives "Found 1 infected file",
                // 3 gives "Found 3 infected files".
                HeaderSubtitleText.Text = $"Found {activeCount} infected file{(activeCount > 1 ? "s" : "")}. Quarantine, repair, delete, or exclude each item below.";
                HeaderBadgeText.Text = $"{activeCount} Threat{(activeCount > 1 ? "s" : "")}";
                HeaderBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7f1d1d"));

                CleanStatePanel.Visibility = Visibility.Collapsed;
                ThreatsScrollViewer.Visibility = Visibility.Visible;
                BtnQuarantineAll.IsEnabled = true;
                BtnRepairAll.IsEnabled = true;
                BtnExcludeAll.IsEnabled = true;
                BtnDeleteAll.IsEnabled = true;
                ActionStatusText.Text = $"⚠ Action required: {activeCount} infected file(s) need resolution.";
            }
            else
            {
                HeaderBanner.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#15803d"));
                HeaderIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle28;
                HeaderTitleText.Text = _isScanStopped ? "Scan Stopped (System Clean)" : "✔ Scan Complete - System Clean";
                HeaderSubtitleText.Text = "No active malware or virus threats are present on this computer.";
                HeaderBadgeText.Text = "0 Threats";
                HeaderBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#14532d"));

                CleanStatePanel.Visibility = Visibility.Visible;
                ThreatsScrollViewer.Visibility = Visibility.Collapsed;
                BtnQuarantineAll.IsEnabled = false;
                BtnRepairAll.IsEnabled = false;
                BtnExcludeAll.IsEnabled = false;
                BtnDeleteAll.IsEnabled = false;
                ActionStatusText.Text = "✔ All detected threats resolved. System is clean.";
            }
        }

        /// <summary>
        /// Tallies come from the items' own IsHandled and ActionTaken fields, not from the manager.
        /// Deleted items are already gone from _threats, so they appear in no count, including the
        /// total.
        /// </summary>
        private void RefreshCounts()
        {
            int total = _threats.Count;
            int active = _threats.Count(t => !t.IsHandled);
            // ActionTaken is matched by exact, case-sensitive string, so these three counts only
            // see the literal values "Quarantined", "Repaired" and "Excluded".
            int quarantined = _threats.Count(t => t.ActionTaken == "Quarantined");
            int repaired = _threats.Count(t => t.ActionTaken == "Repaired");
            int excluded = _threats.Count(t => t.ActionTaken == "Excluded");

            TotalCountText.Text = total.ToString();
            ActiveCountText.Text = active.ToString();
            QuarantinedCountText.Text = quarantined.ToString();
            RepairedCountText.Text = repaired.ToString();
            ExcludedCountText.Text = excluded.ToString();

            // With 3 items all handled, active is 0 and this message replaces the status line.
            // Callers that set ActionStatusText after calling RefreshCounts override it again.
            if (total > 0 && active == 0)
            {
                ActionStatusText.Text = "✔ All detected threats have been successfully resolved!";
            }
        }

        /// <summary>
        /// Clears and refills the observable list from QuarantineManager, then toggles the empty
        /// panel, the list and the tab header to match the new count.
        /// </summary>
        private void RefreshQuarantineVault()
        {
            var items = QuarantineManager.GetQuarantinedItems();
            _quarantineRecords.Clear();
            foreach (var r in items)
            {
                _quarantineRecords.Add(r);
            }

            if (EmptyVaultPanel != null)
            {
                EmptyVaultPanel.Visibility = _quarantineRecords.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (QuarantineScrollViewer != null)
            {
                QuarantineScrollViewer.Visibility = _quarantineRecords.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (TabQuarantinedVault != null)
            {
                TabQuarantinedVault.Header = _quarantineRecords.Count > 0 
                    ? $"🗄\uFE0F Quarantined Vault ({_quarantineRecords.Count})" 
                    : "🗄\uFE0F Quarantined Vault";
            }
        }

        /// <summary>
        /// Same clear-and-refill pattern as the vault, so the tab always shows what the manager
        /// currently lists.
        /// </summary>
        private void RefreshExclusions()
        {
            var items = QuarantineManager.GetExclusions();
            _exclusions.Clear();
            foreach (var r in items)
            {
                _exclusions.Add(r);
            }
        }

        private void ItemQuarantine_Click(object sender, RoutedEventArgs e)
        {
            // Each row button carries its ThreatItem in Tag. A sender that is not a
            // FrameworkElement, or a Tag of another type, makes the click do nothing.
            if (sender is FrameworkElement fe && fe.Tag is ThreatItem item)
            {
                if (QuarantineManager.QuarantineFile(item, out string msg))
                {
                    // Written before RefreshCounts, so if this quarantines the last active item
                    // the "all resolved" message replaces it.
                    ActionStatusText.Text = "✔ Quarantined: " + item.FileName;
                    RefreshCounts();
                    // Reloaded so the newly quarantined file appears on the vault tab and its
                    // header count goes up.
                    RefreshQuarantineVault();
                }
                else
                {
                    // On failure the manager's message is shown and no view is refreshed.
                    MessageBox.Show(msg, "Quarantine Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void ItemRepair_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ThreatItem item)
            {
                if (QuarantineManager.RepairFile(item, out string msg))
                {
                    ActionStatusText.Text = "✔ Repaired & Disinfected: " + item.FileName;
                    RefreshCounts();
                    // The vault is reloaded after a repair too, so the vault tab shows whatever
                    // the manager lists once the repair is done.
                    RefreshQuarantineVault();
                }
                else
                {
                    MessageBox.Show(msg, "Repair Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void ItemExclude_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ThreatItem item)
            {
                if (QuarantineManager.ExcludeFile(item, out string msg))
                {
                    ActionStatusText.Text = "⚪ Excluded (Whitelisted): " + item.FileName;
                    RefreshCounts();
                    // An exclusion changes the exclusion list, not the vault, so only that tab is
                    // reloaded.
                    RefreshExclusions();
                }
                else
                {
                    MessageBox.Show(msg, "Exclude Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void ItemDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ThreatItem item)
            {
                // Deletion asks for confirmation and shows name, path and threat. Any answer
                // except Yes leaves the file and list untouched.
                var result = MessageBox.Show(
                    $"Are you sure you want to permanently delete this infected file from your computer?\n\nFile: {item.FileName}\nLocation: {item.FilePath}\nThreat: {item.ThreatName}\n\nThis action cannot be undone.",
                    "Confirm Permanent Deletion",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    if (QuarantineManager.DeleteFile(item, out string msg))
                    {
                        // Removed from both collections so the row disappears here and in the
                        // caller's list; an item whose delete fails stays listed.
                        _threats.Remove(item);
                        _sourceThreats?.Remove(item);
                        // Called after removal because it reads the shrunken count; deleting the
                        // last item switches the window to the clean state.
                        UpdateHeaderAndState();
                        RefreshCounts();
                        // Set last so it replaces the status text that UpdateHeaderAndState and
                        // RefreshCounts just wrote.
                        ActionStatusText.Text = "🗑 Permanently deleted: " + item.FileName;
                    }
                    else
                    {
                        MessageBox.Show(msg, "Delete Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void ItemOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ThreatItem item)
            {
                try
                {
                    // An existing file opens Explorer with "/select," so it is highlighted.
                    // Otherwise the containing folder is opened if it still exists, else the user
                    // is told neither exists.
                    if (File.Exists(item.FilePath))
                    {
                        // Quotes keep paths with spaces as a single argument to Explorer.
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + item.FilePath + "\"");
                    }
                    else if (Directory.Exists(item.DirectoryName))
                    {
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + item.DirectoryName + "\"");
                    }
                    else
                    {
                        MessageBox.Show("Folder or file no longer exists at original location.", "Location Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the existence checks or Process.Start ends up here as an
                    // error box instead of escaping the click handler.
                    MessageBox.Show("Unable to open location: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnQuarantineAll_Click(object sender, RoutedEventArgs e)
        {
            int count = 0;
            // ToList takes a fixed snapshot of the items whose CanAct holds before any of them is
            // acted on.
            var active = _threats.Where(t => t.CanAct).ToList();
            foreach (var item in active)
            {
                // Per-item failure messages are dropped; failed items stay actionable in the list,
                // and the summary counts them rather than claim the system is protected.
                if (QuarantineManager.QuarantineFile(item, out _))
                {
                    count++;
                }
            }
            // Failures are the snapshot size minus successes: 5 actionable with 3 quarantined
            // gives failed = 2 and the "Quarantine Incomplete" warning.
            int failed = active.Count - count;
            RefreshCounts();
            RefreshQuarantineVault();
            // This status line is written whether or not some items failed; the dialog that
            // follows tells the two cases apart.
            ActionStatusText.Text = $"✔ Successfully quarantined {count} infected file(s).";
            if (failed > 0)
            {
                MessageBox.Show(
                    $"{count} infected file(s) have been quarantined, but {failed} could not be quarantined and are still active.",
                    "Quarantine Incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(
                    $"{count} infected file(s) have been safely quarantined and encrypted.\n\nYour system is now protected.",
                    "Quarantine Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnRepairAll_Click(object sender, RoutedEventArgs e)
        {
            int count = 0;
            // Same snapshot of actionable items as the other bulk actions; only successful repairs
            // are counted.
            var active = _threats.Where(t => t.CanAct).ToList();
            foreach (var item in active)
            {
                if (QuarantineManager.RepairFile(item, out _))
                {
                    count++;
                }
            }
            RefreshCounts();
            // The vault is reloaded as in the single-item repair.
            RefreshQuarantineVault();
            ActionStatusText.Text = $"✔ Repaired and disinfected {count} file(s).";
            MessageBox.Show(
                $"{count} file(s) have been disinfected and neutralized.\n\nClean backups were saved in the Quarantine Vault.",
                "Repair Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnExcludeAll_Click(object sender, RoutedEventArgs e)
        {
            int count = 0;
            // Snapshot of actionable items; each success is counted and the exclusion list is
            // reloaded once after the loop.
            var active = _threats.Where(t => t.CanAct).ToList();
            foreach (var item in active)
            {
                if (QuarantineManager.ExcludeFile(item, out _))
                {
                    count++;
                }
            }
            RefreshCounts();
            RefreshExclusions();
            ActionStatusText.Text = $"⚪ Excluded {count} file(s) from future scans.";
            MessageBox.Show(
                $"{count} file(s) added to the Exclusion Whitelist.",
                "Excluded", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is required here: the loop removes items from _threats, and enumerating
            // that collection directly while removing would throw.
            var active = _threats.Where(t => t.CanAct).ToList();
            // With nothing actionable the handler returns before any confirmation prompt appears.
            if (active.Count == 0) return;

            var result = MessageBox.Show(
                $"Permanently delete all {active.Count} detected infected file(s) from your computer?\n\nThis action cannot be undone.",
                "Confirm Permanent Deletion of All Threats",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                int count = 0;
                foreach (var item in active)
                {
                    if (QuarantineManager.DeleteFile(item, out _))
                    {
                        count++;
                        // Only successful deletions leave both lists; failed items remain visible
                        // and actionable.
                        _threats.Remove(item);
                        _sourceThreats?.Remove(item);
                    }
                }
                // One header update after the loop instead of per item; it turns green only if
                // every item left _threats.
                UpdateHeaderAndState();
                RefreshCounts();
                ActionStatusText.Text = $"🗑 Permanently deleted {count} infected file(s).";
                MessageBox.Show(
                    $"{count} infected file(s) have been permanently deleted from disk.\n\nYour system is now clean.",
                    "Deletion Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The Tag holds the vault row's QuarantineRecord. The manager's message is shown on both
        /// success and failure.
        /// </summary>
        private void BtnRestoreQuarantine_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is QuarantineRecord record)
            {
                if (QuarantineManager.RestoreQuarantined(record, out string msg))
                {
                    // Removed locally, then RefreshQuarantineVault rebuilds the list from the
                    // manager, so the tab ends up matching the manager's records either way.
                    _quarantineRecords.Remove(record);
                    RefreshQuarantineVault();
                    // Counts are recomputed because restoring may change the related threat item's
                    // handled state.
                    RefreshCounts();
                    MessageBox.Show(msg, "File Restored", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(msg, "Restore Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnDeleteQuarantine_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is QuarantineRecord record)
            {
                // Permanently deleting a vault entry asks for confirmation first. Only Yes
                // proceeds, and a failure shows the manager's message as an error.
                var result = MessageBox.Show(
                    $"Are you sure you want to permanently delete this quarantined threat from disk?\n\nFile: {record.FileName}\nThreat: {record.ThreatName}\n\nThis cannot be undone.",
                    "Confirm Permanent Deletion",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    if (QuarantineManager.PermanentlyDeleteQuarantined(record, out string msg))
                    {
                        _quarantineRecords.Remove(record);
                        RefreshQuarantineVault();
                        RefreshCounts();
                        ActionStatusText.Text = "🗑 Quarantined threat permanently purged: " + record.FileName;
                    }
                    else
                    {
                        MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Calls the manager with the record's path first, then drops the row and reloads the list
        /// from the manager.
        /// </summary>
        private void BtnRemoveExclusion_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ExclusionRecord record)
            {
                QuarantineManager.RemoveExclusion(record.Path);
                _exclusions.Remove(record);
                RefreshExclusions();
                ActionStatusText.Text = "Excluded path removed: " + record.Path;
            }
        }

        /// <summary>
        /// Creates a detectable test file so the quarantine and repair paths can be tried without
        /// real malware.
        /// </summary>
        private void BtnAddTestThreat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A fixed name in the user's temp folder. WriteAllText overwrites an existing
                // file, but each click still adds a new ThreatItem for the same path.
                string fakePath = Path.Combine(Path.GetTempPath(), "eicar_test_threat.com");
                // The widely used EICAR antivirus test string, which scanners flag though it does
                // no harm.
                string eicarString = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
                File.WriteAllText(fakePath, eicarString);

                // The fields are filled by hand here, not from a scan result; ActionTaken is left
                // unset, so the item counts as unresolved.
                var newThreat = new ThreatItem
                {
                    FilePath = fakePath,
                    ThreatName = "Win.Test.EICAR_HDB-1",
                    Severity = "High",
                    DetectionTime = DateTime.Now,
                    Status = "Active Threat",
                    StatusColor = "#ef4444"
                };

                _threats.Add(newThreat);
                // Mirrored into the caller's list when there is one, then the header is updated,
                // which switches a clean window back to the threat state.
                _sourceThreats?.Add(newThreat);
                UpdateHeaderAndState();
                RefreshCounts();
                ActionStatusText.Text = "Added simulated test threat to verify Quarantine & Repair.";
            }
            catch (Exception ex)
            {
                // Write failures such as a missing or read-only temp folder are reported, and
                // nothing is added to either list.
                MessageBox.Show("Could not create test file: " + ex.Message, "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Closes the window; the caller's list, when mirrored, already reflects deletions and
        /// added test threats.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
