using System;

namespace ClamAV_WpfUI;

/// <summary>One entry of exclusions.json: a threat file the user allowed.</summary>
public class ExclusionRecord
{
    public string Path { get; set; } = "";
    public string ThreatName { get; set; } = "";
    public DateTime AddedAt { get; set; }
}
