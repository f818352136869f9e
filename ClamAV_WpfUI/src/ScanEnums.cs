/*
 * Declares why a boot-scan prompt is opened and which areas a ransomware scan can cover.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace ClamAV_WpfUI
{
    public enum BootScanPromptType
    {
        ThreatTriggered,
        UserInitiated,
    }

    public enum RansomwareScanScope
    {
        UserDocuments,
        FullSystem,
        CustomFolder,
    }
}
