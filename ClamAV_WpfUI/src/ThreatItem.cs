using System;
using System.ComponentModel;
using System.IO;

namespace ClamAV_WpfUI;

/// <summary>
/// One detected threat as the scans report it and Threat Resolution shows it. Status, StatusColor
/// and CanAct notify their changes, because the actions change them while the row is bound.
/// </summary>
public class ThreatItem : INotifyPropertyChanged
{
    private string _status = "";
    private string _statusColor = "";
    private bool _isHandled;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Made once when the item is created; QuarantineManager names the .qf file after it.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FilePath { get; set; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public string DirectoryName => Path.GetDirectoryName(FilePath) ?? "";
    public string ThreatName { get; set; } = "";
    public string Severity { get; set; } = "";
    public DateTime DetectionTime { get; set; } = DateTime.Now;
    public string ActionTaken { get; set; } = "";

    public string Status
    {
        get => _status;
        set { _status = value; OnPropertyChanged(nameof(Status)); }
    }

    public string StatusColor
    {
        get => _statusColor;
        set { _statusColor = value; OnPropertyChanged(nameof(StatusColor)); }
    }

    public bool IsHandled
    {
        get => _isHandled;
        set { _isHandled = value; OnPropertyChanged(nameof(IsHandled)); OnPropertyChanged(nameof(CanAct)); }
    }

    /// <summary>True while the threat is not yet handled.</summary>
    public bool CanAct => !IsHandled;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
