using System.IO.Compression;

namespace DaltaNex.App.Platform;

/// <summary>The bug report: the app's logs and a few facts about this PC in a zip on the desktop, shown in File Explorer.</summary>
public static class BugReporter
{
    /// <summary>Makes the report and shows it.</summary>
    public static async Task ReportAsync()
    {
        var app = App.Current;
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var zip = Path.Combine(folder, $"DaltaNex bug report {DateTime.Now:yyyy-MM-dd HHmmss}.zip");
        var logs = app.Paths.LogsFolder;
        await Task.Run(() =>
        {
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            if (Directory.Exists(logs))
                foreach (var file in Directory.EnumerateFiles(logs))
                {
                    // A log still being written is copied as it is.
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var entry = archive.CreateEntry("logs/" + Path.GetFileName(file)).Open();
                    source.CopyTo(entry);
                }
            using var about = new StreamWriter(archive.CreateEntry("about.txt").Open());
            about.WriteLine($"Version: {App.Version}{(Program.SampleMode ? " (sample run)" : "")}");
            about.WriteLine($"Windows: {Environment.OSVersion.VersionString} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
            about.WriteLine($".NET: {Environment.Version}");
            about.WriteLine($"Decoder: {app.Decoder}");
        });
        app.Log.Info("Bug report: " + zip);
        Launch.Folder(folder, opened =>
        {
            if (opened) app.Toasts.Show("The bug report is on your desktop · attach it to your email");
        });
    }
}
