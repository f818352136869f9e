/*
 * Shows a boot-time scan prompt whose wording depends on the prompt type, and hands the user's
 * choice back through two callbacks from the caller. Restart and schedule each close the window
 * and then run their own callback. Cancel only closes it, so the caller learns of a cancel only
 * because neither callback runs.
 */
using System.Windows;

namespace ClamAV_WpfUI
{
    /// <summary>
    /// Offers a boot-time scan: restart and scan now, scan on the next restart, or cancel.
    /// </summary>
    public partial class BootScanDialog : Window
    {
        private readonly System.Action _onRestartNow;
        private readonly System.Action _onScheduleNext;

        public BootScanDialog(BootScanPromptType type, System.Action onRestartNow, System.Action onScheduleNext)
        {
            InitializeComponent();
            _onRestartNow = onRestartNow;
            _onScheduleNext = onScheduleNext;

            // Only ThreatTriggered gets the threat wording; UserInitiated, or any other value,
            // falls through to the scheduling text.
            if (type == BootScanPromptType.ThreatTriggered)
            {
                TxtTitle.Text = "Boot-Time Scan Recommended";
                TxtMessage.Text = "A locked or persistent threat was found that cannot be removed while Windows is running.\n\n" +
                                  "A boot-time scan is recommended: it cleans the threat before Windows and its services load.";
            }
            else
            {
                TxtTitle.Text = "Schedule Boot-Time Scan";
                TxtMessage.Text = "The boot-time scan runs before Windows loads the next time your PC restarts, " +
                                  "so rootkits and locked malware can be found and removed before they start.";
            }
        }

        private void BtnRestartNow_Click(object sender, RoutedEventArgs e)
        {
            // The window closes before the callback runs, so the callback runs with this dialog
            // already gone; a null callback is simply skipped.
            Close();
            _onRestartNow?.Invoke();
        }

        private void BtnScheduleNext_Click(object sender, RoutedEventArgs e)
        {
            Close();
            _onScheduleNext?.Invoke();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
