using System;
using System.IO;
using System.Text.Json.Serialization;

namespace ClamAV_WpfUI;

/// <summary>One entry of the quarantine.json index.</summary>
public class QuarantineRecord
{
    public string Id { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string ThreatName { get; set; } = "";
    public string QuarantinePath { get; set; } = "";
    public DateTime QuarantinedAt { get; set; }
    public long FileSize { get; set; }
    public string Status { get; set; } = "";

    /// <summary>The original file's name, as the vault list shows it.</summary>
    [JsonIgnore]
    public string FileName => Path.GetFileName(OriginalPath);
}
