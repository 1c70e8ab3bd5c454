using System.Diagnostics;
using Microsoft.Win32;

namespace DaltaNex.App.Platform;

/// <summary>
/// The older "DaltaNex Downloader" install, from before this app was installed on its own: its
/// uninstaller is run silently, so Settings › Apps lists the app once.
/// </summary>
public static class OldInstall
{
    private const string OldName = "DaltaNex Downloader";
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>Runs the old install's silent uninstaller, waiting at most <paramref name="limit"/>; quiet about failures but for the log.</summary>
    public static void RemoveQuietly(TimeSpan limit, Action<string> log)
    {
        try
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using var apps = hive.OpenSubKey(Uninstall);
                if (apps is null) continue;
                foreach (var name in apps.GetSubKeyNames())
                {
                    using var app = apps.OpenSubKey(name);
                    if (app?.GetValue("DisplayName") as string != OldName) continue;
                    var command = app.GetValue("QuietUninstallString") as string
                                  ?? (app.GetValue("UninstallString") is string plain ? plain + " /S" : null);
                    if (command is null) continue;
                    log($"Old install: removing {OldName}.");
                    using var run = Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + command + "\"") { CreateNoWindow = true, UseShellExecute = false });
                    if (run is not null && !run.WaitForExit(limit)) log("Old install: its uninstaller is still running; it was left to finish.");
                    else log("Old install: removed.");
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log("Old install: couldn't be removed: " + ex.Message);
        }
    }
}
