/*
 * Plain data holders with settable properties and no behavior: one carries running counts, a
 * percentage and current-file text for ransomware scan progress, the other totals and a validity
 * flag for live threat statistics. Strings default to empty.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ClamAV_WpfUI;

public class RansomwareScanProgress
{
    public int FilesScanned { get; set; }
    public int ThreatsFound { get; set; }
    public int RansomNotesFound { get; set; }
    public int SuspiciousEncryptedFound { get; set; }
    public double Percentage { get; set; }
    public string CurrentFile { get; set; } = "";
    public string StatusMessage { get; set; } = "";
}

public class RansomwareLiveStats
{
    public bool IsValid { get; set; }
    public string ClientEmail { get; set; } = "";
    public int TotalVictims { get; set; }
    public int TotalGroups { get; set; }
    public int TotalPress { get; set; }
    public int ActiveIoCCount { get; set; }
    public string LastUpdate { get; set; } = "";
}
