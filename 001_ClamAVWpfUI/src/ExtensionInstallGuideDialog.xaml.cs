using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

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
            try
            {
                string folder = GetExtensionDirectory();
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

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
