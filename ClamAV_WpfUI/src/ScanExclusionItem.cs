namespace ClamAV_WpfUI;

/// <summary>One entry of scan_exclusions.json: a folder or file that scans skip.</summary>
public class ScanExclusionItem
{
    /// <summary>"Folder" or "File".</summary>
    public string Type { get; set; } = "Folder";
    public string Path { get; set; } = "";
}
