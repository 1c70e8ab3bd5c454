using System.Globalization;

namespace DaltaNex.Presentation.Diagnostics;

/// <summary>
/// The app's log: timestamped lines in app.log in the logs folder. When the file would pass
/// <c>maxBytes</c> it becomes app.1.log (replacing the older one) and a new app.log starts, so the
/// two together stay under twice that size.
/// </summary>
public sealed class AppLog(string folder, long maxBytes)
{
    private readonly object _sync = new();

    /// <summary>The file being written.</summary>
    public string File => Path.Combine(folder, "app.log");

    /// <summary>The folder the log files are in.</summary>
    public string Folder => folder;

    /// <summary>Something that happened.</summary>
    public void Info(string message) => Write("INFO", message);

    /// <summary>Something that went wrong and was got round.</summary>
    public void Warn(string message) => Write("WARN", message);

    /// <summary>Something that failed.</summary>
    public void Error(string message) => Write("ERROR", message);

    /// <summary>An exception nobody caught, with where it was caught at last and the app's version.</summary>
    public void Crash(string where, Exception ex, string version)
        => Write("CRASH", $"Unhandled exception on the {where} (version {version}): {ex}");

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}{Environment.NewLine}";
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(folder);
                var file = new FileInfo(File);
                if (file.Exists && file.Length + line.Length > maxBytes)
                    System.IO.File.Move(File, Path.Combine(folder, "app.1.log"), overwrite: true);
                System.IO.File.AppendAllText(File, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A log that can't be written loses the line; the app goes on.
            }
        }
    }
}
