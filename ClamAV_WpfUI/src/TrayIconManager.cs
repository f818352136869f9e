/*
 * Puts the application's icon in the Windows notification area and routes the icon's mouse events
 * to the main window. Initialize must run first: it gets the main window's HWND, hooks that
 * window's message loop, loads the icon handle, creates the flyout menu and registers the icon
 * with the shell. Each later shell call starts from CreateNotifyIconData, so it carries the same
 * window handle and icon id, and the shell uses these to find the icon to change or delete.
 * _isAdded records whether registration succeeded, and tooltip updates, balloons and removal are
 * skipped without it. Dispose releases the flyout, the shell icon, the icon handle and the hook.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO;
using Wpf.Ui.Controls;

namespace ClamAV_WpfUI
{
    public class TrayIconManager : IDisposable
    {
        // --- Win32 Structures ---
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct NOTIFYICONDATA
        {
            /// <summary>
            /// The shell reads this byte size to tell which layout of the structure it was given,
            /// so it must equal the marshaled size that CreateNotifyIconData sets.
            /// </summary>
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            /// <summary>
            /// The ByValTStr sizes fix inline character buffers of 128, 256 and 64. ShowBalloon
            /// cuts text to one less than the buffer size so the terminating null still fits.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            /// <summary>
            /// One field holds both the balloon timeout and the NIM_SETVERSION version number,
            /// matching the union in the native structure.
            /// </summary>
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        // --- Win32 Constants ---
        private const int NIM_ADD = 0;
        private const int NIM_MODIFY = 1;
        private const int NIM_DELETE = 2;
        private const int NIM_SETVERSION = 4;

        private const int NIF_MESSAGE = 1;
        private const int NIF_ICON = 2;
        private const int NIF_TIP = 4;
        private const int NIF_INFO = 16;

        public const int NIIF_NONE = 0;
        public const int NIIF_INFO = 1;
        public const int NIIF_WARNING = 2;
        public const int NIIF_ERROR = 3;

        private const int WM_USER = 1024;
        /// <summary>
        /// This is a private message id, 1024 + 1024 = 2048. The shell posts it to the main window
        /// for icon events, and WndProc compares incoming messages against it.
        /// </summary>
        public const int WM_TRAY_CALLBACK = WM_USER + 1024;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;
        /// <summary>
        /// This is the low word the shell reports when the user clicks a balloon notification.
        /// </summary>
        private const int NIN_BALLOONUSERCLICK = WM_USER + 5;

        private const uint IMAGE_ICON = 1;
        private const uint LR_LOADFROMFILE = 0x00000010;
        private const uint LR_DEFAULTSIZE = 0x00000040;

        [DllImport("shell32.dll", CharSet = CharSet.Auto, EntryPoint = "Shell_NotifyIcon")]
        private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "LoadImage", SetLastError = true)]
        private static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private readonly MainWindow _mainWindow;
        private IntPtr _hWnd = IntPtr.Zero;
        private HwndSource _hwndSource;
        /// <summary>
        /// This object owns the icon handle and destroys it in Dispose. It stays IntPtr.Zero when
        /// no icon file loaded.
        /// </summary>
        private IntPtr _hIcon = IntPtr.Zero;
        private bool _isAdded = false;
        private TrayMenuWindow? _trayMenuWindow;

        public TrayIconManager(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void Initialize()
        {
            WindowInteropHelper helper = new WindowInteropHelper(_mainWindow);
            _hWnd = helper.Handle;
            // A window that has never been shown has no HWND yet. EnsureHandle creates one, so the
            // icon can be registered even while the main window stays hidden.
            if (_hWnd == IntPtr.Zero)
            {
                helper.EnsureHandle();
                _hWnd = helper.Handle;
            }
            _hwndSource = HwndSource.FromHwnd(_hWnd);
            // WM_TRAY_CALLBACK messages reach WndProc only through this hook.
            _hwndSource?.AddHook(WndProc);

            _hIcon = LoadAppIcon();
            BuildTrayMenu();

            var nid = CreateNotifyIconData();
            nid.uFlags = NIF_ICON | NIF_MESSAGE | NIF_TIP;
            _lastTrayTip = "Kavach Pro - Active Protection";
            nid.szTip = _lastTrayTip;

            // NIM_ADD returns false when the shell refuses the icon. _isAdded then stays false,
            // and later updates are skipped.
            _isAdded = Shell_NotifyIcon(NIM_ADD, ref nid);
        }

        private string _lastTrayTip = string.Empty;

        public void UpdateProtectionStatus(bool isActive, string shortPauseText = "")
        {
            // An open flyout is refreshed here. A hidden one needs no update, because ShowAtCursor
            // resyncs the flyout every time it opens.
            if (_trayMenuWindow != null && _trayMenuWindow.IsVisible)
            {
                _trayMenuWindow.SyncProtectionState(isActive, shortPauseText);
            }

            if (!_isAdded) return;

            string tip = isActive ? "Kavach Pro - Real-Time Protection Active" : "Kavach Pro - Real-Time Protection Paused";
            // The shell call is skipped when the text has not changed. The first active call
            // replaces the startup tip, and later calls with the same state return here.
            // shortPauseText reaches only the flyout, not the tooltip.
            if (tip == _lastTrayTip) return;
            _lastTrayTip = tip;

            var nid = CreateNotifyIconData();
            // Only NIF_TIP is set, so the shell changes the tooltip and leaves the icon and
            // callback message as registered.
            nid.uFlags = NIF_TIP;
            nid.szTip = tip;
            Shell_NotifyIcon(NIM_MODIFY, ref nid);
        }

        /// <summary>
        /// Tries each candidate path in order and returns the first handle LoadImage produces. It
        /// asks for 16x16 first and then for the system default size. Only paths ending in .ico are
        /// tried, and IntPtr.Zero comes back when none loads.
        /// </summary>
        private IntPtr LoadAppIcon()
        {
            // Priority chain to load icon from app directory
            string appDir = System.AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = new string[]
            {
                System.IO.Path.Combine(appDir, "Assets", "app.ico"),
                System.IO.Path.Combine(appDir, "app.ico"),
                System.IO.Path.Combine(appDir, "Assets", "app_icon.png")
            };

            foreach(string path in candidates)
            {
                if (System.IO.File.Exists(path) && path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                {
                    // Load the 16x16 small icon from the file
                    IntPtr hIcon = LoadImage(IntPtr.Zero, path, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);
                    if (hIcon != IntPtr.Zero) return hIcon;
                    
                    // If explicit 16x16 fails, fallback to 0x0 (use the system default icon size)
                    hIcon = LoadImage(IntPtr.Zero, path, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
                    if (hIcon != IntPtr.Zero) return hIcon;
                }
            }

            return IntPtr.Zero;
        }

        private NOTIFYICONDATA CreateNotifyIconData()
        {
            // The shell identifies the icon by uID 1001 together with hWnd, so every NIM_MODIFY
            // and NIM_DELETE must reuse these values.
            return new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA)),
                hWnd = _hWnd,
                uID = 1001,
                uCallbackMessage = WM_TRAY_CALLBACK,
                hIcon = _hIcon
            };
        }

        public void ShowBalloon(string title, string message, int infoFlags = NIIF_INFO)
        {
            if (!_isAdded) return;

            var nid = CreateNotifyIconData();
            nid.uFlags = NIF_INFO;
            // For example, a 70-character title keeps its first 63 characters, and shorter text
            // passes through unchanged.
            nid.szInfoTitle = title.Length > 63 ? title.Substring(0, 63) : title;
            nid.szInfo = message.Length > 255 ? message.Substring(0, 255) : message;
            nid.dwInfoFlags = infoFlags;
            nid.uTimeoutOrVersion = 3000; // 3 seconds
            Shell_NotifyIcon(NIM_MODIFY, ref nid);
        }

        private void BuildTrayMenu()
        {
            _trayMenuWindow = new TrayMenuWindow(_mainWindow);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_TRAY_CALLBACK)
            {
                // Without NIM_SETVERSION, the shell puts the mouse message in the low word of
                // lParam, and masking with 0xFFFF recovers it. A left click, double click or
                // balloon click restores the main window, and a right-button release opens the
                // flyout. Other events, such as mouse moves, leave handled false.
                int loWord = lParam.ToInt32() & 0xFFFF;
                if (loWord == WM_LBUTTONUP || loWord == WM_LBUTTONDBLCLK || loWord == NIN_BALLOONUSERCLICK)
                {
                    _mainWindow.RestoreMainWindow();
                    handled = true;
                }
                else if (loWord == WM_RBUTTONUP)
                {
                    ShowContextMenu();
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        private void ShowContextMenu()
        {
            if (_trayMenuWindow == null)
            {
                BuildTrayMenu();
            }
            
            // The main window is brought to the foreground first so that the flyout's Activate can
            // take focus. The flyout's Deactivated handler can then dismiss it when the user
            // clicks elsewhere.
            SetForegroundWindow(_hWnd);
            _trayMenuWindow?.ShowAtCursor();
        }

        public void Dispose()
        {
            if (_trayMenuWindow != null)
            {
                // Close, unlike the Hide in DismissMenu, ends the flyout window for good.
                _trayMenuWindow.Close();
                _trayMenuWindow = null;
            }
            // The icon is deleted from the shell before its HICON is destroyed, so the shell never
            // holds a destroyed handle. The hook is removed last.
            if (_isAdded)
            {
                var nid = CreateNotifyIconData();
                Shell_NotifyIcon(NIM_DELETE, ref nid);
                _isAdded = false;
            }
            if (_hIcon != IntPtr.Zero)
            {
                DestroyIcon(_hIcon);
                _hIcon = IntPtr.Zero;
            }
            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(WndProc);
                _hwndSource = null;
            }
        }
    }
}
