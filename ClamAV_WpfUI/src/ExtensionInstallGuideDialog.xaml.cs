using System;
using System.IO;
using System.Windows;
using Wpf.Ui.Controls;

namespace ClamAV_WpfUI
{
    /// <summary>
    /// Shows how to load the unpacked Web Shield extension in Chrome or Edge, and opens its folder.
    /// </summary>
    public partial class ExtensionInstallGuideDialog : FluentWindow
    {
        public ExtensionInstallGuideDialog()
        {
            InitializeComponent();
            TxtExtensionPath.Text = GetExtensionDirectory();
        }

        /// <summary>The browser extension folder beside Kavach_Pro.exe.</summary>
        public static string GetExtensionDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrowserExtension");
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Opens the folder in Explorer the way the main window's Web Shield buttons do.
            (Owner as MainWindow)?.OpenBrowserExtension_Click(sender, e);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
