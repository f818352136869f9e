using System;
using System.Diagnostics;
using System.IO;

namespace ClamAV_WpfUI;

/// <summary>
/// Keeps a boot-time scan scheduled across a restart as a small file in the program's config
/// folder, so the next start runs it, and restarts Windows or aborts that restart with its
/// shutdown command.
/// </summary>
public static class BootScanManager
{
    private static string GetScheduleFile()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Kavach_Antivirus");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "boot_scan_scheduled.txt");
    }

    public static bool IsBootScanScheduled() => File.Exists(GetScheduleFile());

    public static void ScheduleForNextRestart(string triggerType)
    {
        File.WriteAllText(GetScheduleFile(), $"{triggerType}\n{DateTime.Now:u}\n");
    }

    public static void ClearBootScan()
    {
        string file = GetScheduleFile();
        if (File.Exists(file)) File.Delete(file);
    }

    public static void InitiateRestart(int seconds) => RunShutdown($"/r /t {seconds}");

    public static void AbortRestart() => RunShutdown("/a");

    private static void RunShutdown(string args)
    {
        Process.Start(new ProcessStartInfo("shutdown.exe", args) { CreateNoWindow = true, UseShellExecute = false });
    }
}
