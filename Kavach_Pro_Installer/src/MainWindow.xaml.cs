/*
 * Runs a WPF setup wizard that either installs the Kavach Pro payload into a folder or, when
 * started with an uninstall switch, removes it again. Switches read in the constructor set the
 * mode, silence and target folder, and the Loaded handler then runs the work hidden or shows the
 * first wizard page. Installing extracts a payload.zip (embedded or beside the executable) or
 * copies a local build folder, deletes leftover files, and copies the running executable in as
 * uninstall.exe. It then writes an uninstall.lst manifest, shortcuts, registry entries and a trial
 * license file. Uninstalling reverses these steps, deletes only the entries listed in the manifest
 * and hands deletion of its own executable to cmd. The close, back and next handlers branch on
 * _step, while _installDir links the path box, the install stages and the Finished page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Kavach_Pro_Installer;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Wizard pages. Each value maps to one panel, which SwitchToStep shows while collapsing the
    /// other four. Uninstall is reached only from the Loaded handler when an uninstall switch is
    /// present.
    /// </summary>
    private enum WizardStep
    {
        Welcome,
        Options,
        Installing,
        Finished,
        Uninstall
    }

    /// <summary>
    /// Current page. BtnNext_Click and BtnBack_Click branch on it, BtnClose_Click asks for
    /// confirmation while it is Installing, and only SwitchToStep changes it.
    /// </summary>
    private WizardStep _step = WizardStep.Welcome;
    /// <summary>
    /// Set once from the command line. True sends the Loaded handler straight to the uninstall page
    /// or a silent uninstall, skipping all install-folder defaults.
    /// </summary>
    private readonly bool _isUninstallMode;
    /// <summary>
    /// Hides the window and runs install or uninstall without wizard clicks. It also suppresses the
    /// result dialogs at the end of PerformUninstallAsync.
    /// </summary>
    private readonly bool _isSilent;
    /// <summary>
    /// Target folder; empty means no --dir was given, so the Loaded handler fills in a default. The
    /// browse button and the Install Now click overwrite it from the path box, and
    /// PerformInstallAsync and the Finished page read it.
    /// </summary>
    private string _installDir = string.Empty;

    // Commercial EULA Definition
    private const string EulaEmbeddedText = """
================================================================================
KAVACH PRO SECURITY - END USER LICENSE AGREEMENT (COMMERCIAL EULA)
================================================================================
Copyright (c) 2026 Brabelix Consulting. All rights reserved.

Product: Kavach Pro Antivirus & Advanced Endpoint Security
Official Website: https://www.vendor-site.example
Customer Support Helpline: +91 9000000000 / 9000000000
Developed & Distributed by: Brabelix Consulting

--------------------------------------------------------------------------------
IMPORTANT — READ CAREFULLY BEFORE INSTALLATION OR USAGE:
--------------------------------------------------------------------------------
This End User License Agreement ("EULA" or "Agreement") is a legal, binding 
agreement between you (an individual or a single entity, hereinafter referred to 
as "Licensee", "Customer", or "You") and Brabelix Consulting ("Licensor", 
"Company", or "Author"), the exclusive developer and intellectual property 
owner of the "Kavach Pro" software suite, installer packages, threat heuristic 
modules, ransomware defense shields, and related services (collectively, the 
"Software").

BY CHECKING "I ACCEPT", DOWNLOADING, INSTALLING, ACTIVATING, OR USING THIS 
SOFTWARE, YOU AGREE TO BE BOUND BY ALL THE TERMS AND CONDITIONS OF THIS 
AGREEMENT. IF YOU DO NOT AGREE TO THESE TERMS, DO NOT INSTALL, COPY, OR USE 
THE SOFTWARE.

================================================================================
1. GRANT OF COMMERCIAL LICENSE
================================================================================
Subject to the terms and conditions of this Agreement, Licensor grants you a 
non-exclusive, non-transferable, revocable commercial license to install and 
execute the Software on compatible Windows-based computers:

(a) 7-Day Free Trial Evaluation: The Software includes an initial 7-Day fully 
    functional evaluation license starting on the date of installation. All 
    real-time antivirus shields, anti-ransomware guards, and cloud intelligence 
    features are unlocked during this evaluation period.
(b) Commercial License Subscription: To maintain active protection beyond the 
    evaluation period, Licensee must purchase a commercial subscription key 
    (1-Year, 2-Year, or 3-Year terms) authorized by Brabelix Consulting.
(c) Single Device Authorization: Each license key is cryptographically tied 
    to a single physical computer workstation unless explicitly issued under an 
    authorized multi-PC business or enterprise license.

================================================================================
2. OWNERSHIP & INTELLECTUAL PROPERTY RIGHTS
================================================================================
(a) The Software is licensed, not sold. Brabelix Consulting retains all right, 
    title, interest, copyright, and intellectual property rights in and to the 
    Software, including but not limited to the source code, graphical interface, 
    branding, logos, proprietary ransomware canary traps, real-time file monitoring, 
    driver filters, browser security extensions, installer wizards, and documentation.
(b) "Kavach Pro" and "Brabelix Consulting" are trademarks and trade names of 
    Licensor. No trademark or brand license is granted under this Agreement.
(c) All rights not expressly granted to Licensee are strictly reserved by 
    Brabelix Consulting.

================================================================================
3. LICENSE ACTIVATION, DEVICE BINDING & ANTI-PIRACY
================================================================================
(a) The Software incorporates proprietary hardware-fingerprinting and cryptographic 
    token verification to authenticate genuine license activations.
(b) Upon activation, the license key is cryptographically bound to the unique 
    hardware signature of the host machine.
(c) Anti-Piracy Protection: Licensor reserves the explicit right to disable, 
    blacklist, or revoke any license key that is determined to be leaked, shared, 
    cloned, pirated, or used in breach of this Agreement.
(d) Machine Migration: License transfer to a new machine due to hardware replacement 
    must be coordinated through Brabelix Consulting Support.

================================================================================
4. RESTRICTIONS ON USE
================================================================================
Licensee shall NOT:
(a) Reverse engineer, decompile, disassemble, decrypt, unpack, or attempt to derive 
    the proprietary algorithms, licensing checks, or source code of the Software;
(b) Rent, lease, lend, resell, sublicense, distribute, or provide time-sharing 
    or commercial service bureau access to the Software without prior written 
    authorization from Brabelix Consulting;
(c) Bypass, tamper with, alter, spoof, or disable any cryptographic security checks, 
    digital signatures, or license verification routines;
(d) Remove, obscure, or alter any copyright notices, proprietary legends, or 
    trademark notices contained within the Software.

================================================================================
5. SECURITY & THREAT DEFINITION UPDATES
================================================================================
(a) To maintain defense against zero-day exploits, emerging malware, trojans, 
    ransomware gangs, and web threats, the Software connects periodically to the 
    official Kavach Threat Cloud to synchronize virus definitions and IoCs.
(b) An active commercial license or valid evaluation trial is required to receive 
    continuous threat intelligence and signature updates.

================================================================================
6. THIRD-PARTY & OPEN-SOURCE COMPONENTS
================================================================================
The Software bundles or interfaces with certain independent third-party utility 
components distributed under their respective open-source licenses:
• ClamAV Antivirus Scanning Engine (GNU General Public License v2.0)
• OpenSSL Toolkit (Apache License 2.0 / OpenSSL License)
• PCRE2 Regular Expression Engine (BSD License)
• zlib and BZip2 Compression Libraries (zlib / BZip2 Licenses)

These third-party components operate as independent, standalone executables and 
libraries pursuant to their respective licenses. Nothing in this commercial EULA 
restricts or supersedes rights granted under those respective open-source licenses. 
Corresponding source code for open-source engine utilities may be inspected at 
their official upstream repositories (https://github.com/Cisco-Talos/clamav).

================================================================================
7. DISCLAIMER OF WARRANTIES
================================================================================
TO THE MAXIMUM EXTENT PERMITTED BY LAW, THE SOFTWARE IS PROVIDED "AS IS" AND 
"AS AVAILABLE", WITHOUT WARRANTIES OF ANY KIND, EITHER EXPRESS OR IMPLIED, 
INCLUDING BUT NOT LIMITED TO IMPLIED WARRANTIES OF MERCHANTABILITY, FITNESS FOR 
A PARTICULAR PURPOSE, AND SYSTEM COMPATIBILITY. 

WHILE BRABELIX CONSULTING STRIVES FOR RIGOROUS SECURITY HEURISTICS AND 
EFFECTIVE THREAT DETECTION, NO ANTIVIRUS OR CYBERSECURITY SOFTWARE CAN 
GUARANTEE 100% PREVENTION OF ALL ADVANCED CYBER ATTACKS, LOSS OF DATA, OR 
HARDWARE FAILURES.

================================================================================
8. LIMITATION OF LIABILITY
================================================================================
IN NO EVENT SHALL BRABELIX CONSULTING, ITS PROPRIETORS, DEVELOPERS, EMPLOYEES, 
OR ACCREDITED DEALERS BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, 
PUNITIVE, OR CONSEQUENTIAL DAMAGES (INCLUDING LOSS OF PROFITS, DATA LOSS, SYSTEM 
DOWNTIME, OR BUSINESS INTERRUPTION) ARISING OUT OF THE USE OR INABILITY TO USE 
THE SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGES. 

BRABELIX CONSULTING'S TOTAL AGGREGATE LIABILITY UNDER THIS AGREEMENT SHALL BE 
LIMITED TO THE ACTUAL COMMERCIAL LICENSE FEE PAID BY LICENSEE FOR THE SOFTWARE.

================================================================================
9. GOVERNING LAW & JURISDICTION
================================================================================
This Agreement shall be governed by, construed, and enforced in accordance with 
the laws of India. Any legal action, dispute, or proceeding arising out of or 
related to this Agreement shall be subject to the exclusive jurisdiction of the 
competent courts in Maharashtra, India.

================================================================================
10. CUSTOMER SUPPORT & CONTACT INFORMATION
================================================================================
For licensing purchases, subscription renewals, dealer registration, or 
technical support, please contact:

Brabelix Consulting
Official Website: https://www.vendor-site.example
Helpline / Support Number: 9000000000 (+91 9000000000)
Support Email: support@vendor-site.example
================================================================================
""";

    /// <summary>
    /// Reads switches from the process command line, compared without regard to case, and leaves
    /// everything that shows, hides or fills the window to the Loaded handler.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        
        // Check arguments
        string[] args = Environment.GetCommandLineArgs();
        // Either the dash or the slash form is accepted, and the switch may appear anywhere in the
        // argument list.
        _isUninstallMode = args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase) ||
                                         a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
        
        // The comparison ignores case, so "/s" counts as silent just like "/S".
        _isSilent = args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                                  a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                                  a.Equals("/silent", StringComparison.OrdinalIgnoreCase));
        
        // Read target install folder from cmd line
        for (int i = 0; i < args.Length - 1; i++)
        {
            // The loop stops one short of the end, so args[i + 1] always exists. A trailing --dir
            // with no value is ignored, and if --dir appears twice the later value wins.
            if (args[i].Equals("--dir", StringComparison.OrdinalIgnoreCase) ||
                args[i].Equals("/dir", StringComparison.OrdinalIgnoreCase))
            {
                // Quote characters at either end are removed, so a quoted D:\Tools\KP arrives as
                // D:\Tools\KP; spaces inside the path are kept.
                _installDir = args[i + 1].Trim('"');
            }
        }

        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Chooses one of four paths: silent uninstall, the interactive uninstall page, silent install,
    /// or the Welcome page. A folder given with --dir is kept as given, and only an empty value
    /// gets a default based on elevation.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_isUninstallMode)
        {
            if (_isSilent)
            {
                // The window is hidden rather than shown, but it still hosts the status controls
                // that PerformUninstallAsync writes to; Close afterwards removes it.
                Visibility = Visibility.Hidden;
                await PerformUninstallAsync();
                Close();
                return;
            }
            else
            {
                SwitchToStep(WizardStep.Uninstall);
                return;
            }
        }

        // Setup install directory defaults
        if (string.IsNullOrEmpty(_installDir))
        {
            // Elevated runs default to the machine-wide program folder and others to the per-user
            // LocalAppData\Programs folder. This matches RegisterInWindows, which writes its
            // uninstall key to HKLM or HKCU on the same test.
            if (IsRunningAsAdmin())
            {
                // SpecialFolder.ProgramFiles resolves according to the bitness of the running
                // process.
                string pf64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                _installDir = System.IO.Path.Combine(pf64, "Kavach Pro");
            }
            else
            {
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                _installDir = System.IO.Path.Combine(localApp, "Programs", "Kavach Pro");
            }
        }

        // The path box holds the value the user edits; _installDir is read back from it when
        // Install Now is clicked.
        TxtInstallPath.Text = _installDir;
        // The free-space line reads the path box, so the box must be filled first.
        UpdateDiskSpaceDisplay();

        // This reports the bitness of the process, not of Windows: a 32-bit process on 64-bit
        // Windows shows "32-bit".
        string osArch = Environment.Is64BitProcess ? "64-bit" : "32-bit";
        if (TxtClientArchBadge != null)
        {
            TxtClientArchBadge.Text = $"v1.6.0 ({osArch})";
        }
        Title = $"Kavach Pro - Client Setup Wizard ({osArch})";

        // A silent install switches to the Installing page so that the progress writes land on its
        // controls. The shortcut, startup and launch choices come from whatever state the
        // checkboxes start in, because nobody clicks them.
        if (_isSilent)
        {
            Visibility = Visibility.Hidden;
            SwitchToStep(WizardStep.Installing);
            await PerformInstallAsync();
            Close();
        }
        else
        {
            SwitchToStep(WizardStep.Welcome);
        }
    }

    /// <summary>
    /// Returns true only when the current Windows identity is in the built-in Administrators role.
    /// Any failure to query the identity yields false, which steers setup to per-user locations.
    /// </summary>
    private static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Free space is bytes divided by 1,048,576 and truncated: 52,428,800,000 bytes gives 50,000
    /// MB, shown as "50,000" through the N0 grouping. If the path has no usable root, DriveInfo
    /// throws and the catch shows only the fixed requirement text. The ~215 MB figure is fixed
    /// text, not a measured value.
    /// </summary>
    private void UpdateDiskSpaceDisplay()
    {
        try
        {
            // GetPathRoot gives "D:\" for D:\Apps\Kavach Pro. The C:\ fallback applies only when
            // it returns null.
            System.IO.DriveInfo drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(TxtInstallPath.Text) ?? "C:\\");
            long freeMb = drive.AvailableFreeSpace / (1024 * 1024);
            // The drive name, such as "D:\", is trimmed to "D:" for display.
            TxtDiskSpace.Text = $"Required Space: ~215 MB   •   Available on drive {drive.Name.TrimEnd('\\')}: {freeMb:N0} MB free";
        }
        catch
        {
            TxtDiskSpace.Text = "Required Space: ~215 MB";
        }
    }

    // WPF Event Handlers
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the primary mouse button to be down, so the button state is checked
        // before calling it.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The confirmation appears only during Installing. Answering anything but Yes leaves the
    /// window open and the install running.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        if (_step == WizardStep.Installing)
        {
            if (MessageBox.Show("Installation is currently in progress. Are you sure you want to cancel?", "Kavach Pro Setup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }
        Close();
    }

    /// <summary>
    /// Cancel shares the close logic, so the in-progress prompt covers both buttons. SwitchToStep
    /// disables Cancel during Installing, so there the prompt can only come from the title-bar
    /// close.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        BtnClose_Click(sender, e);
    }

    /// <summary>
    /// Only the Welcome page ties Next to the checkbox; on every other page, Next's state comes
    /// from SwitchToStep. The null check covers the event running while BtnNext is not yet
    /// assigned.
    /// </summary>
    private void ChkLicense_Changed(object sender, RoutedEventArgs e)
    {
        if (BtnNext != null && _step == WizardStep.Welcome)
        {
            BtnNext.IsEnabled = ChkLicense.IsChecked == true;
        }
    }

    /// <summary>
    /// The EULA text is loaded on the first open, or whenever the box is still blank. Later opens
    /// reuse what is already in the box.
    /// </summary>
    private void BtnViewEula_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtEulaContent.Text))
        {
            TxtEulaContent.Text = GetEulaContent();
        }
        OverlayEula.Visibility = Visibility.Visible;
    }

    private void BtnCloseEula_Click(object sender, RoutedEventArgs e)
    {
        OverlayEula.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the same checkbox the Welcome page reads, so accepting in the overlay counts as ticking
    /// the box.
    /// </summary>
    private void BtnAcceptEula_Click(object sender, RoutedEventArgs e)
    {
        ChkLicense.IsChecked = true;
        OverlayEula.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Cancelling the dialog leaves the path box and _installDir unchanged. A chosen folder updates
    /// both and refreshes the free-space line for its drive.
    /// </summary>
    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Kavach Pro Installation Directory",
            InitialDirectory = TxtInstallPath.Text
        };

        bool? result = dialog.ShowDialog();
        if (result == true)
        {
            TxtInstallPath.Text = dialog.FolderName;
            _installDir = dialog.FolderName;
            UpdateDiskSpaceDisplay();
        }
    }

    /// <summary>
    /// Sets _step first so the handlers see the new page, then shows exactly one of the five panels
    /// and sets the banner and buttons for that page. Buttons not touched in a case keep their
    /// earlier state; for example, Welcome does not reset BtnNext.Visibility and depends on earlier
    /// pages having left it visible.
    /// </summary>
    private void SwitchToStep(WizardStep step)
    {
        _step = step;

        PanelWelcome.Visibility = step == WizardStep.Welcome ? Visibility.Visible : Visibility.Collapsed;
        PanelOptions.Visibility = step == WizardStep.Options ? Visibility.Visible : Visibility.Collapsed;
        PanelInstalling.Visibility = step == WizardStep.Installing ? Visibility.Visible : Visibility.Collapsed;
        PanelFinished.Visibility = step == WizardStep.Finished ? Visibility.Visible : Visibility.Collapsed;
        PanelUninstall.Visibility = step == WizardStep.Uninstall ? Visibility.Visible : Visibility.Collapsed;

        switch (step)
        {
            case WizardStep.Welcome:
                BannerTitle.Text = "Kavach Pro Security Setup";
                BannerSubtitle.Text = "Antivirus • Ransomware Protection • Web Shield & AdBlocker";
                BtnBack.Visibility = Visibility.Collapsed;
                BtnNext.Content = "Next >";
                // Re-reads the checkbox, so returning through Back keeps Next disabled if the
                // license box has been unticked.
                BtnNext.IsEnabled = ChkLicense.IsChecked == true;
                BtnCancel.Visibility = Visibility.Visible;
                break;

            case WizardStep.Options:
                BannerTitle.Text = "Installation Configuration";
                BannerSubtitle.Text = "Choose destination location and program shortcut preferences";
                BtnBack.Visibility = Visibility.Visible;
                BtnNext.Content = "Install Now";
                BtnNext.IsEnabled = true;
                // Installing hides Next, so Options must show it again when a failed install
                // returns to this page.
                BtnNext.Visibility = Visibility.Visible;
                BtnCancel.Visibility = Visibility.Visible;
                BtnCancel.IsEnabled = true;
                break;

            case WizardStep.Installing:
                BannerTitle.Text = "Installing Kavach Pro...";
                BannerSubtitle.Text = "Configuring core scan engines and registering definitions";
                BtnBack.Visibility = Visibility.Collapsed;
                BtnNext.Visibility = Visibility.Collapsed;
                // Cancel stays visible but disabled here, so only the title-bar close can
                // interrupt, and it asks first.
                BtnCancel.IsEnabled = false;
                break;

            case WizardStep.Finished:
                BannerTitle.Text = "Kavach Pro Installation Complete";
                BannerSubtitle.Text = "System is protected by Kavach Pro Next-Gen Security";
                BtnBack.Visibility = Visibility.Collapsed;
                BtnNext.Visibility = Visibility.Visible;
                BtnNext.Content = "Finish";
                BtnNext.IsEnabled = true;
                BtnCancel.Visibility = Visibility.Collapsed;
                // Shows the folder actually used, which BtnNext_Click trimmed from the path box
                // before installing.
                TxtInstalledLocation.Text = $"Installed to: {_installDir}";
                break;

            case WizardStep.Uninstall:
                BannerTitle.Text = "Kavach Pro Maintenance";
                BannerSubtitle.Text = "Remove Kavach Pro Antivirus components from this PC";
                BtnBack.Visibility = Visibility.Collapsed;
                BtnNext.Content = "Uninstall Now";
                BtnNext.IsEnabled = true;
                BtnCancel.Visibility = Visibility.Visible;
                break;
        }
    }

    /// <summary>
    /// Back is visible only on Options; the guard ignores clicks on any other page.
    /// </summary>
    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        if (_step == WizardStep.Options)
        {
            SwitchToStep(WizardStep.Welcome);
        }
    }

    /// <summary>
    /// Next drives the forward path. Welcome goes to Options, and Options goes to Installing, which
    /// ends on Finished or back on Options after an error. Finished closes the window, and
    /// Uninstall runs the removal. Each branch tests _step before anything changes it, so one click
    /// advances one page.
    /// </summary>
    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        if (_step == WizardStep.Welcome)
        {
            SwitchToStep(WizardStep.Options);
        }
        else if (_step == WizardStep.Options)
        {
            // The trimmed text becomes the install folder and only a blank value is rejected. A
            // relative path passes, and CreateDirectory then resolves it against the current
            // directory.
            _installDir = TxtInstallPath.Text.Trim();
            if (string.IsNullOrWhiteSpace(_installDir))
            {
                MessageBox.Show("Please choose a valid destination folder.", "Kavach Pro Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SwitchToStep(WizardStep.Installing);
            // PerformInstallAsync itself switches to Finished, or back to Options on failure, so
            // nothing follows here.
            await PerformInstallAsync();
        }
        else if (_step == WizardStep.Finished)
        {
            // Launches only when the box is ticked and the main executable exists. It starts
            // through the shell with the install folder as the working directory.
            if (ChkLaunchApp.IsChecked == true)
            {
                string exePath = System.IO.Path.Combine(_installDir, "Kavach_Pro.exe");
                if (System.IO.File.Exists(exePath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true,
                        WorkingDirectory = _installDir
                    };
                    Process.Start(psi);
                }
            }
            Close();
        }
        else if (_step == WizardStep.Uninstall)
        {
            // Both buttons are disabled before the await, so a second click cannot start another
            // removal. PerformUninstallAsync closes the window itself, whether it succeeds or
            // fails.
            BtnNext.IsEnabled = false;
            BtnCancel.IsEnabled = false;
            ProgressBarUninstall.Visibility = Visibility.Visible;
            await PerformUninstallAsync();
        }
    }

    // Core Installation Logic with Progress Bar mapping
    private async Task PerformInstallAsync()
    {
        // Runs the install in fixed stages: extraction or copying fills 0 to 85%, followed by 88,
        // 92, 95, 97, 99 and 100%. Any exception from a step without its own guard lands in the
        // catch, and files already written stay in place.
        try
        {
            // The folder is created before the snapshot so that listing it works even for a new
            // folder. An existing folder is reused as it is.
            System.IO.Directory.CreateDirectory(_installDir);
            // What the folder held before setup is not recorded as installed, so uninstall keeps it.
            var existingEntries = new System.IO.DirectoryInfo(_installDir).GetFileSystemInfos().Select(i => i.Name).ToList();

            // Extract from embedded payload.zip resource if exists, otherwise read local file or fall back to the developer build folder
            System.IO.Stream? payloadStream = null;
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Matching by suffix also finds a resource whose name carries a namespace prefix. If
            // several names end in payload.zip, the first one listed is used.
            string? resourceName = assembly.GetManifestResourceNames()
                                           .FirstOrDefault(n => n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase));

            if (resourceName != null)
            {
                payloadStream = assembly.GetManifestResourceStream(resourceName);
            }

            if (payloadStream == null)
            {
                // Fallback for local testing: read payload.zip in the root
                string localZip = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload.zip");
                if (System.IO.File.Exists(localZip))
                {
                    payloadStream = System.IO.File.OpenRead(localZip);
                }
            }

            // The build-folder copy uses the same 0 to 85% progress range as extraction. If that
            // folder is absent too, the exception below ends the install through the catch.
            if (payloadStream == null)
            {
                // If zip is missing, copy directly from local developer build install directory
                string devDir = @"D:\software\antivirus\clamav-main\build\install";
                if (System.IO.Directory.Exists(devDir))
                {
                    await CopyDirectoryWithProgressAsync(devDir, _installDir);
                }
                else
                {
                    throw new System.IO.FileNotFoundException("Setup payload archive (payload.zip) not found.");
                }
            }
            else
            {
                // The payload stream and the archive are both disposed when extraction ends,
                // whichever source the stream came from.
                using (payloadStream)
                using (ZipArchive archive = new ZipArchive(payloadStream, ZipArchiveMode.Read))
                {
                    int totalEntries = archive.Entries.Count;
                    int currentEntry = 0;

                    foreach (var entry in archive.Entries)
                    {
                        currentEntry++;
                        // Each entry's share is taken of 85% and truncated: entry 50 of 200 gives
                        // 50/200*85 = 21.25, so 21%. Directory entries advance the count but don't
                        // update the display. An empty archive skips the loop, so the division
                        // never runs with zero.
                        int percent = (int)((double)currentEntry / totalEntries * 85);

                        string targetPath = System.IO.Path.Combine(_installDir, entry.FullName);
                        // An empty Name marks a directory entry, whose path ends in a separator;
                        // such an entry only needs its folder created.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            System.IO.Directory.CreateDirectory(targetPath);
                        }
                        else
                        {
                            string? dir = System.IO.Path.GetDirectoryName(targetPath);
                            // Parent folders are created here because an entry may come before its
                            // directory entry or have none.
                            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

                            string sourceFileName = entry.Name;
                            if (string.IsNullOrWhiteSpace(sourceFileName))
                            {
                                sourceFileName = entry.FullName;
                            }

                            // The renamed name is used only for the status text; the file is still
                            // extracted under entry.FullName. Specific names are replaced first,
                            // then any remaining "clam" becomes "kavach", so clamav.dll is shown
                            // as kavachav.dll and freshclam.exe as kavach_definition_updater.exe.
                            // Every match ignores case.
                            string renamedFileName = sourceFileName;
                            if (renamedFileName.Contains("clam", StringComparison.OrdinalIgnoreCase))
                            {
                                renamedFileName = renamedFileName.Replace("libclamav.dll", "kavach_core_engine.dll", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("libclammspack.dll", "kavach_archive_filter.dll", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("libclamunrar.dll", "kavach_unrar_filter.dll", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("libclamunrar_iface.dll", "kavach_unrar_iface.dll", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("libfreshclam.dll", "kavach_cloud_net.dll", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("clamscan.exe", "kavach_scanner_engine.exe", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("clamd.exe", "kavach_service_daemon.exe", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("clamdscan.exe", "kavach_daemon_scan.exe", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("clamconf.exe", "kavach_config_manager.exe", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("freshclam.exe", "kavach_definition_updater.exe", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("freshclam.conf", "kavach_definitions.conf", StringComparison.OrdinalIgnoreCase)
                                                               .Replace("clam", "kavach", StringComparison.OrdinalIgnoreCase);
                            }

                            TxtActionName.Text = $"Extracting components...";
                            TxtStatusDetail.Text = renamedFileName;
                            TxtPercent.Text = $"{percent}%";
                            ProgressBarInstall.Value = percent;

                            // ExtractToFile runs on a pool thread and the await resumes on the UI
                            // thread, where the next entry's text is updated. Setting overwrite to
                            // true replaces files left by an earlier install.
                            await Task.Run(() =>
                            {
                                entry.ExtractToFile(targetPath, overwrite: true);
                            });
                        }
                    }
                }
            }

            TxtActionName.Text = "Configuring application binaries...";
            ProgressBarInstall.Value = 88;
            TxtPercent.Text = "88%";
            // Each short delay yields to the dispatcher so the stage text and progress can render
            // before the next synchronous step runs.
            await Task.Delay(100);

            // Cleanup stray helper files from previous installations of older ClamAV UI
            string kavachExe = System.IO.Path.Combine(_installDir, "Kavach_Pro.exe");
            // Each listed file is deleted on its own, and any failure is ignored, so a locked file
            // does not stop setup.
            string[] staleFiles = {
                System.IO.Path.Combine(_installDir, "ClamAV_WpfUI.exe"),
                System.IO.Path.Combine(_installDir, "ClamAV_WpfUI.dll"),
                System.IO.Path.Combine(_installDir, "ClamAV_WpfUI.deps.json"),
                System.IO.Path.Combine(_installDir, "ClamAV_WpfUI.runtimeconfig.json"),
                System.IO.Path.Combine(_installDir, "ClamAV_WpfUI.pdb"),
                System.IO.Path.Combine(_installDir, "ClamAV_GUI.exe"),
                System.IO.Path.Combine(_installDir, "clamav_gui.pyw"),
                System.IO.Path.Combine(_installDir, "Launch_ClamAV_GUI.bat"),
                System.IO.Path.Combine(_installDir, "ClamAV_KeyGen.exe"),
                System.IO.Path.Combine(_installDir, "keygen_gui.pyw"),
                System.IO.Path.Combine(_installDir, "clamav.lib"),
                System.IO.Path.Combine(_installDir, "clamav_rust.lib")
            };
            foreach (var f in staleFiles)
            {
                try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { /* ignore */ }
            }

            // Write the uninstaller copy
            TxtActionName.Text = "Registering system uninstaller...";
            ProgressBarInstall.Value = 92;
            TxtPercent.Text = "92%";
            await Task.Delay(100);

            // MainModule can be null. Then no uninstaller is copied and the Start-menu uninstall
            // link is skipped, but RegisterInWindows still receives the uninstall.exe path.
            string? currentExe = Process.GetCurrentProcess().MainModule?.FileName;
            string uninstallerPath = System.IO.Path.Combine(_installDir, "uninstall.exe");
            
            if (currentExe != null && System.IO.File.Exists(currentExe))
            {
                try
                {
                    // Copies setup itself as uninstall.exe. When setup is already running as that
                    // file in this folder, the copy fails and is ignored.
                    System.IO.File.Copy(currentExe, uninstallerPath, overwrite: true);
                }
                catch { /* Ignore self copy targets */ }
            }

            // Record the top-level files and folders setup placed here (added to an earlier record),
            // which are all that uninstall removes.
            string manifestPath = System.IO.Path.Combine(_installDir, "uninstall.lst");
            // The manifest lists the names now in the folder minus those present before setup,
            // plus any earlier manifest and the manifest itself, with duplicates dropped ignoring
            // case. Example: the folder held notes.txt and afterwards holds notes.txt, bin and
            // uninstall.exe, so the manifest lists bin, uninstall.exe and uninstall.lst. On a
            // reinstall the old files count as pre-existing, but the earlier manifest keeps them
            // listed.
            var installedEntries = new System.IO.DirectoryInfo(_installDir).GetFileSystemInfos().Select(i => i.Name).Except(existingEntries)
                .Concat(System.IO.File.Exists(manifestPath) ? System.IO.File.ReadAllLines(manifestPath) : Array.Empty<string>())
                .Append("uninstall.lst").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            System.IO.File.WriteAllLines(manifestPath, installedEntries);

            // Create shortcuts
            TxtActionName.Text = "Creating desktop & start menu shortcuts...";
            ProgressBarInstall.Value = 95;
            TxtPercent.Text = "95%";
            await Task.Delay(100);

            // Desktop Shortcut
            if (ChkDesktopShortcut.IsChecked == true)
            {
                // The link goes on the current user's desktop, where uninstall looks for the same
                // file name.
                string desktopPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Kavach Pro.lnk");
                CreateShortcut(desktopPath, kavachExe, _installDir, "Kavach Pro Antivirus");
            }

            // Start Menu Shortcut
            if (ChkStartMenuShortcut.IsChecked == true)
            {
                // The folder sits under the user's Start-menu Programs folder; uninstall deletes
                // the whole folder recursively.
                string startMenuDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Kavach Pro Security");
                System.IO.Directory.CreateDirectory(startMenuDir);

                string lnkPath = System.IO.Path.Combine(startMenuDir, "Kavach Pro.lnk");
                CreateShortcut(lnkPath, kavachExe, _installDir, "Kavach Pro Antivirus");

                // Uninstall shortcut in Start Menu
                if (System.IO.File.Exists(uninstallerPath))
                {
                    // The link passes --uninstall, so uninstall.exe opens on the Uninstall page
                    // instead of starting a new install.
                    string unLnkPath = System.IO.Path.Combine(startMenuDir, "Uninstall Kavach Pro.lnk");
                    CreateShortcut(unLnkPath, uninstallerPath, _installDir, "Uninstall Kavach Pro Antivirus", "--uninstall");
                }
            }

            // Register system registry entries
            TxtActionName.Text = "Registering system integration...";
            ProgressBarInstall.Value = 97;
            TxtPercent.Text = "97%";
            await Task.Delay(100);

            // Registry failures are swallowed inside this call, so the install continues even
            // without a Programs and Features entry.
            RegisterInWindows(kavachExe, uninstallerPath);

            // Initialize trial evaluation
            TxtActionName.Text = "Configuring 7-Day Free Trial...";
            ProgressBarInstall.Value = 99;
            TxtPercent.Text = "99%";
            await Task.Delay(100);
            // Failures are swallowed inside this call as well, so the install reaches 100% whether
            // or not the license file was written.
            InitializeTrialLicense();

            // Finalize
            ProgressBarInstall.Value = 100;
            TxtPercent.Text = "100%";
            TxtActionName.Text = "Setup complete!";
            await Task.Delay(300);

            // Finished is shown only after every stage has run; SwitchToStep fills in the
            // installed location on that page.
            SwitchToStep(WizardStep.Finished);
        }
        catch (Exception ex)
        {
            // The message is shown regardless of _isSilent, and the wizard returns to Options so
            // the folder can be changed and the install retried.
            MessageBox.Show($"Installation failed: {ex.Message}", "Kavach Pro Setup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            SwitchToStep(WizardStep.Options);
        }
    }

    /// <summary>
    /// Copies every file in a build tree except paths containing WpfUI_App, \include\ or KeyGen
    /// (case-sensitive substring checks) and files ending in .lib, .pyw or .bat (in any case). The
    /// relative folder layout is kept. An empty list copies nothing.
    /// </summary>
    private async Task CopyDirectoryWithProgressAsync(string sourceDir, string destDir)
    {
        var files = System.IO.Directory.GetFiles(sourceDir, "*.*", System.IO.SearchOption.AllDirectories)
                               .Where(f => !f.Contains("WpfUI_App") && !f.Contains("\\include\\") && !f.EndsWith(".lib", StringComparison.OrdinalIgnoreCase) && !f.Contains("KeyGen") && !f.EndsWith(".pyw", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
                               .ToList();

        int totalFiles = files.Count;
        int currentFile = 0;

        foreach (var file in files)
        {
            currentFile++;
            // Uses the same 85% scale as extraction: file 3 of 12 gives 3/12*85 = 21.25, so 21%.
            int percent = (int)((double)currentFile / totalFiles * 85);

            string relativePath = System.IO.Path.GetRelativePath(sourceDir, file);
            string destFile = System.IO.Path.Combine(destDir, relativePath);

            string? destDirPath = System.IO.Path.GetDirectoryName(destFile);
            if (!string.IsNullOrEmpty(destDirPath)) System.IO.Directory.CreateDirectory(destDirPath);

            TxtActionName.Text = $"Extracting files...";
            TxtStatusDetail.Text = relativePath;
            TxtPercent.Text = $"{percent}%";
            ProgressBarInstall.Value = percent;

            // The copy runs on a pool thread, and overwrite replaces existing files.
            await Task.Run(() =>
            {
                System.IO.File.Copy(file, destFile, overwrite: true);
            });
        }
    }

    /// <summary>
    /// Writes the uninstall entry under HKLM when elevated and under HKCU otherwise; uninstall
    /// deletes both locations. Any failure, including a denied write, is swallowed.
    /// </summary>
    private void RegisterInWindows(string appExe, string uninstallerExe)
    {
        try
        {
            bool isAdmin = IsRunningAsAdmin();
            using RegistryKey? key = (isAdmin ? Registry.LocalMachine : Registry.CurrentUser)
                                .CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\KavachPro");
            if (key != null)
            {
                key.SetValue("DisplayName", "Kavach Pro Antivirus");
                key.SetValue("DisplayVersion", "1.6.0");
                key.SetValue("Publisher", "Brabelix Consulting");
                key.SetValue("HelpTelephone", "9000000000");
                key.SetValue("URLInfoAbout", "https://www.vendor-site.example");
                key.SetValue("URLUpdateInfo", "https://www.vendor-site.example");
                key.SetValue("InstallLocation", _installDir);
                // The ",0" suffix selects the first icon in the executable.
                key.SetValue("DisplayIcon", $"\"{appExe}\",0");
                // Quoting the path keeps folders with spaces, such as the default Program Files
                // path, as a single argument ahead of the switches.
                key.SetValue("UninstallString", $"\"{uninstallerExe}\" --uninstall");
                key.SetValue("QuietUninstallString", $"\"{uninstallerExe}\" --uninstall --silent");
                key.SetValue("EstimatedSize", 219450, RegistryValueKind.DWord); // ~214.3 MB in KB
                // These two flags mark the entry as having no modify or repair action, since setup
                // offers neither mode.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            // Run at startup
            if (ChkStartup.IsChecked == true)
            {
                // The Run value is always per-user, whatever the elevation, and it starts the app
                // at that user's logon. Uninstall deletes the same value.
                using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
                runKey?.SetValue("KavachPro", $"\"{appExe}\"");
            }
        }
        catch { /* ignore registry failures */ }
    }

    /// <summary>
    /// Writes a trial license record unless the existing one reads as activated. An older license
    /// folder is first moved to the new name when only the old one exists. All failures are
    /// swallowed so that setup continues.
    /// </summary>
    private static void InitializeTrialLicense()
    {
        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string oldLicenseDir = System.IO.Path.Combine(appData, "ClamAV_Antivirus");
            string kavachLicenseDir = System.IO.Path.Combine(appData, "Kavach_Antivirus");
            
            // Migrate old folder if present
            if (System.IO.Directory.Exists(oldLicenseDir) && !System.IO.Directory.Exists(kavachLicenseDir))
            {
                // If the move fails, the old folder stays and a new, empty folder is created
                // below.
                try { System.IO.Directory.Move(oldLicenseDir, kavachLicenseDir); } catch { /* skip */ }
            }
            
            System.IO.Directory.CreateDirectory(kavachLicenseDir);
            string lPath = System.IO.Path.Combine(kavachLicenseDir, "license_status.dat");

            if (System.IO.File.Exists(lPath))
            {
                try 
                {
                    string existing = System.IO.File.ReadAllText(lPath);
                    // Activation is detected by a plain text search that accepts either spacing of
                    // the JSON property, and a match leaves the file untouched. An unreadable file
                    // falls through and is overwritten.
                    if (existing.Contains("\"is_activated\": true") || existing.Contains("\"is_activated\":true"))
                    {
                        return;
                    }
                } 
                catch { /* overwrite */ }
            }

            // Whole Unix seconds are held in a double; interpolated below, a whole value prints
            // without a decimal part.
            double t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string salt = "LICENSE_SALT_PLACEHOLDER";
            // The signed string carries the same values as el, er, em, es, ek and ei, in that
            // order, joined by colons and ending with the salt. The bool prints as "False" and
            // ek's 0.0 prints as "0".
            string s = $"{t}:{t}:False::0:0:{salt}";
            string sig;
            using (var sha = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, and "x2" renders each as two lowercase hex digits (0x0A
                // becomes "0a"), so sig is 64 characters.
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
                StringBuilder builder = new StringBuilder();
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                sig = builder.ToString();
            }

            // The anonymous object's property names become the JSON keys as written, and
            // WriteIndented puts each on its own line. The user name is lowercased only in eml.
            string j = JsonSerializer.Serialize(new
            {
                el = t, er = t, em = false, es = "", ek = 0.0, ei = 0,
                mt = "Trial", lt = System.Environment.UserName,
                eml = System.Environment.UserName.ToLower() + "@trial-user.example", ph = "+91 90000 00001",
                adr = "Home", ctr = "India", st = "Maharashtra", ctn = "Pune", cai = "Pune",
                gst = "", cin = "", ecx = "", fbo = "", agn = "", ain = "Kavach Pro", aph = "", aco = "", sig = sig
            }, new JsonSerializerOptions { WriteIndented = true });
            // Overwrites any record that is not activated, so each install restarts the trial
            // timestamps.
            System.IO.File.WriteAllText(lPath, j);
        }
        catch { /* fail silently */ }
    }

    /// <summary>
    /// Makes a .lnk file through the Windows Script Host COM object with late binding. If the
    /// ProgID is not registered or any COM call throws, no shortcut is made and nothing is
    /// reported. Arguments are set only when given, and the icon is the target's first icon.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string description, string arguments = "")
    {
        try
        {
            // Use WScript.Shell to create .lnk files
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            dynamic shell = Activator.CreateInstance(shellType)!;
            // CreateShortcut on the COM object only prepares the link in memory; nothing is
            // written to disk until Save is called.
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDir;
            shortcut.Description = description;
            if (!string.IsNullOrEmpty(arguments))
            {
                shortcut.Arguments = arguments;
            }
            shortcut.IconLocation = $"{targetPath},0";
            shortcut.Save();
        }
        catch { /* fail silently */ }
    }

    /// <summary>
    /// Removes in this order: stop processes, delete shortcuts and the Run value, delete the
    /// uninstall keys in both hives, optionally delete the quarantine folder, delete
    /// manifest-listed files, then schedule self-deletion. Most steps swallow their own errors, but
    /// an unguarded shortcut deletion that throws skips the rest and goes to the catch.
    /// </summary>
    private async Task PerformUninstallAsync()
    {
        try
        {
            TxtUninstallStatus.Text = "Stopping running Kavach Pro services...";
            ProgressBarUninstall.Value = 20;
            
            // Kill processes
            await Task.Run(() =>
            {
                // Names are given without an extension, as GetProcessesByName expects. Each match
                // is killed and given up to one second to exit.
                string[] procs = { "Kavach_Pro", "ClamAV_WpfUI", "clamd", "clamscan", "freshclam" };
                foreach (var p in procs)
                {
                    try
                    {
                        var running = Process.GetProcessesByName(p);
                        foreach (var r in running)
                        {
                            try { r.Kill(); r.WaitForExit(1000); } catch { /* ignore */ }
                        }
                    }
                    catch { /* ignore */ }
                }
            });

            TxtUninstallStatus.Text = "Removing shortcuts...";
            ProgressBarUninstall.Value = 50;
            await Task.Delay(200);

            // Remove Shortcuts
            string desktopLnk = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Kavach Pro.lnk");
            // Only the current user's desktop is checked, which is where setup places the link.
            if (System.IO.File.Exists(desktopLnk)) System.IO.File.Delete(desktopLnk);

            string startMenuDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Kavach Pro Security");
            if (System.IO.Directory.Exists(startMenuDir))
            {
                // The delete is recursive, so the app link and the uninstall link are removed
                // together with their folder.
                System.IO.Directory.Delete(startMenuDir, recursive: true);
            }

            // Remove registry run keys
            try
            {
                using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
                runKey?.DeleteValue("KavachPro", throwOnMissingValue: false);
            }
            catch { /* ignore */ }

            TxtUninstallStatus.Text = "Removing system registration...";
            ProgressBarUninstall.Value = 75;
            await Task.Delay(200);

            // Remove Uninstall entry
            try
            {
                // Both hives are tried because setup picks one based on elevation. An unelevated
                // uninstall cannot delete the HKLM key, and that error is ignored.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\KavachPro", throwOnMissingSubKey: false);
            }
            catch { /* ignore */ }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\KavachPro", throwOnMissingSubKey: false);
            }
            catch { /* ignore */ }

            // Runs only when the box is ticked. This folder lies outside the install folder and is
            // not in the manifest.
            if (ChkRemoveQuarantine.IsChecked == true)
            {
                try
                {
                    string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string quarantine = System.IO.Path.Combine(localApp, "KavachPro");
                    if (System.IO.Directory.Exists(quarantine))
                    {
                        System.IO.Directory.Delete(quarantine, recursive: true);
                    }
                }
                catch { /* ignore */ }
            }

            TxtUninstallStatus.Text = "Removing installed application files...";
            ProgressBarUninstall.Value = 90;
            
            // Self-destruct delete installation path
            string currentExe = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            // Uses the running executable's folder rather than _installDir, so run as
            // uninstall.exe it targets the install folder.
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            // Only the files and folders that setup recorded are removed; anything else in the
            // folder, such as the user's own files, stays.
            string manifestPath = System.IO.Path.Combine(currentDir, "uninstall.lst");
            // Without a manifest nothing in the folder matches, so only the process, shortcut and
            // registry steps take effect.
            var installedEntries = System.IO.File.Exists(manifestPath) ? System.IO.File.ReadAllLines(manifestPath) : Array.Empty<string>();

            await Task.Run(() =>
            {
                if (System.IO.Directory.Exists(currentDir))
                {
                    var files = System.IO.Directory.GetFiles(currentDir, "*.*", System.IO.SearchOption.AllDirectories);
                    foreach (var f in files)
                    {
                        // Each file is judged by the first segment of its relative path: bin\x.dll
                        // counts under "bin", and uninstall.exe under its own name. The running
                        // executable is skipped because it is still in use.
                        string topLevel = System.IO.Path.GetRelativePath(currentDir, f).Split(System.IO.Path.DirectorySeparatorChar)[0];
                        if (!f.Equals(currentExe, StringComparison.OrdinalIgnoreCase) && installedEntries.Contains(topLevel, StringComparer.OrdinalIgnoreCase))
                        {
                            try { System.IO.File.Delete(f); } catch { /* ignore */ }
                        }
                    }
                    // After the files, listed top-level folders are deleted recursively, which
                    // clears their empty subfolders along with anything else still inside them.
                    foreach (var d in System.IO.Directory.GetDirectories(currentDir).Where(d => installedEntries.Contains(System.IO.Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)))
                    {
                        try { System.IO.Directory.Delete(d, recursive: true); } catch { /* ignore */ }
                    }
                }
            });

            ProgressBarUninstall.Value = 100;
            TxtUninstallStatus.Text = "Kavach Pro has been completely uninstalled.";

            // Perform final self deletion cleanup via cmd; rmdir without /s removes the folder only
            // when nothing else is left in it.
            string cmdArgs = $"/c timeout /t 2 & del /f /q \"{currentExe}\" & rmdir /q \"{currentDir}\"";
            // The cmd process keeps running after this one exits. Its two-second wait lets the
            // window close before del and rmdir run against the executable and its folder.
            Process.Start(new ProcessStartInfo("cmd.exe", cmdArgs) { CreateNoWindow = true, UseShellExecute = false });

            // A silent uninstall shows no dialog, so unattended removal does not wait for a click.
            if (!_isSilent) MessageBox.Show("Kavach Pro Antivirus was successfully removed from your computer.", "Kavach Pro - Uninstalled", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            // Errors from unguarded steps land here, and the self-deletion command is then never
            // started.
            if (!_isSilent) MessageBox.Show($"Uninstall error: {ex.Message}", "Kavach Pro", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    /// <summary>
    /// A readable EULA.txt beside the executable, read as UTF-8, takes precedence over the embedded
    /// text; a missing or unreadable file falls back to the embedded text.
    /// </summary>
    private static string GetEulaContent()
    {
        try
        {
            string localFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EULA.txt");
            if (System.IO.File.Exists(localFile))
            {
                return System.IO.File.ReadAllText(localFile, System.Text.Encoding.UTF8);
            }
        }
        catch { /* fail silently */ }

        return EulaEmbeddedText;
    }
}
