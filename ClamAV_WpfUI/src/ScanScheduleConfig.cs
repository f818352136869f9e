namespace ClamAV_WpfUI;

/// <summary>The automated scan schedule kept in scan_schedule.json.</summary>
public class ScanScheduleConfig
{
    public bool IsEnabled { get; set; }
    /// <summary>"Daily", "Weekly" or "Monthly".</summary>
    public string Frequency { get; set; } = "Daily";
    public string DayOfWeek { get; set; } = "Sunday";
    public int DayOfMonth { get; set; } = 1;
    /// <summary>1 to 12, with AmPm.</summary>
    public int Hour { get; set; } = 2;
    public int Minute { get; set; }
    public string AmPm { get; set; } = "AM";
    /// <summary>"Smart Scan" or "Full System Scan".</summary>
    public string ScanType { get; set; } = "Smart Scan";
}
