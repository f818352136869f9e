/*
 * Manages virus-definition updates from one window through three independent actions that write
 * progress to a shared timestamped log. Update Now runs freshclam.exe from the program folder and
 * streams its output lines into the log. The LAN toggle starts or stops the shared LanUpdateServer
 * singleton on the machine's LAN address and port 8080. Import unpacks every file in a chosen
 * .kavup zip into the database folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace ClamAV_WpfUI
{
    /// <summary>
    /// Updates the virus definitions with freshclam.exe, starts or stops the LAN update server and
    /// imports a .kavup offline package into the database folder.
    /// </summary>
    public partial class UpdateCenterWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// The server is a singleton, so a newly opened window shows a server started from an
        /// earlier window as running.
        /// </summary>
        public UpdateCenterWindow()
        {
            InitializeComponent();
            UpdateLanStatus();
        }

        /// <summary>The machine's LAN IPv4 address.</summary>
        public static string GetLocalLanIp()
        {
            return LicenseManager.GetLocalIpAddress();
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so each output handler waits until its line is
        /// appended, and lines keep the order in which they arrived.
        /// </summary>
        private void AppendLog(string message)
        {
            // Process output arrives on worker threads, so the text box is only touched through
            // the dispatcher.
            Dispatcher.Invoke(() =>
            {
                TxtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n");
                TxtLog.ScrollToEnd();
            });
        }

        private async void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            // freshclam.exe is looked up and run in the program's own folder, so any relative
            // paths it uses resolve there.
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "freshclam.exe");
            if (!File.Exists(exePath))
            {
                MessageBox.Show("freshclam.exe not found at:\n" + exePath, "Update Center", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The button is disabled until the process has exited, so two freshclam runs never
            // overlap from this window.
            BtnUpdateNow.IsEnabled = false;
            AppendLog("Checking for virus definition updates...");
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = new Process { StartInfo = psi };
                // Blank lines and the final null that marks the end of the stream are dropped.
                process.OutputDataReceived += (s, ev) => { if (!string.IsNullOrWhiteSpace(ev.Data)) AppendLog(ev.Data); };
                process.ErrorDataReceived += (s, ev) => { if (!string.IsNullOrWhiteSpace(ev.Data)) AppendLog(ev.Data); };
                process.Start();
                // Asynchronous reading can start only after Start. Reading both streams keeps
                // freshclam from blocking on a full output pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                await process.WaitForExitAsync();

                // Only exit code 0 counts as success; any other code is logged with its number.
                AppendLog(process.ExitCode == 0
                    ? "✔ Virus definitions are up to date."
                    : $"⚠ Definition update failed (exit code {process.ExitCode}).");
            }
            catch (Exception ex)
            {
                // Catches failures such as a process that cannot be started; the log gets the
                // message and the button is re-enabled in finally.
                AppendLog("❌ Update error: " + ex.Message);
            }
            finally
            {
                BtnUpdateNow.IsEnabled = true;
            }
        }

        private void UpdateLanStatus()
        {
            var server = LanUpdateServer.Instance;
            // The displayed URL is built from the server's own IP and port, so it matches the
            // values the server was started with.
            TxtLanStatus.Text = server.IsRunning
                ? $"🟢 Running at http://{server.ServerIp}:{server.Port}/updates"
                : "⚪ Stopped";
            BtnToggleLan.Content = server.IsRunning ? "Stop LAN Server" : "Start LAN Server";
        }

        private void BtnToggleLan_Click(object sender, RoutedEventArgs e)
        {
            var server = LanUpdateServer.Instance;
            try
            {
                if (server.IsRunning)
                {
                    server.Stop();
                    AppendLog("LAN update server stopped.");
                }
                else
                {
                    // The port is fixed at 8080. If Start throws, the message is shown and the
                    // status below still reflects whatever state the server is left in.
                    server.Start(GetLocalLanIp(), 8080);
                    AppendLog($"LAN update server started at http://{server.ServerIp}:{server.Port}/updates");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "LAN Update Server", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs after both the success and the failure paths, so the label and button text
            // always follow the server's actual IsRunning state.
            UpdateLanStatus();
        }

        private void BtnImportKavup_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Kavach Pro Offline Update Package",
                Filter = "Kavach Pro Update Package (*.kavup)|*.kavup"
            };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog both end the
            // import here.
            if (dlg.ShowDialog() != true) return;

            try
            {
                string dbDir = LanUpdateServer.GetDatabaseDirectory();
                // Opening the archive fails before anything is written when the file is not a
                // zip package.
                using ZipArchive archive = ZipFile.OpenRead(dlg.FileName);
                // The folder is created only after the archive opened, so a file that is not a zip
                // leaves the disk unchanged.
                Directory.CreateDirectory(dbDir);
                int installed = 0;
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries and are skipped.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    // Only entry.Name is used, so folders inside the package are flattened. For
                    // example, a/x.cvd and b/x.cvd both go to dbDir/x.cvd: the later one
                    // overwrites the earlier, while installed counts 2.
                    entry.ExtractToFile(Path.Combine(dbDir, entry.Name), overwrite: true);
                    installed++;
                }
                AppendLog($"✔ Offline package imported: {installed} definition file(s) installed to {dbDir}");
            }
            catch (InvalidDataException)
            {
                // Files already extracted before a failure stay in the database folder.
                MessageBox.Show("The selected file is not a valid Kavach Pro update package.", "Import Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed: " + ex.Message, "Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
