/*
 * Registers two crash hooks before normal WPF startup runs; each appends the exception, tagged
 * with its source and local time, to installer_crash.log next to the executable.
 */
using System;
using System.IO;
using System.Windows;

namespace Kavach_Pro_Installer;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Global last-resort logger for installer crashes
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer_crash.log");
                // args.Handled is left false, so WPF still treats the exception as unhandled once
                // it has been logged.
                File.AppendAllText(logPath, $"[DispatcherUnhandledException] {DateTime.Now}: {args.Exception}\n");
            }
            catch { /* ignore logging failures */ }
        };

        // Covers exceptions on threads other than the UI dispatcher, which the hook above does not
        // see.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try
            {
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer_crash.log");
                File.AppendAllText(logPath, $"[AppDomain.UnhandledException] {DateTime.Now}: {args.ExceptionObject}\n");
            }
            catch { /* ignore logging failures */ }
        };

        // The hooks are attached before this call, so failures raised from the Startup event are
        // already logged.
        base.OnStartup(e);
    }
}
