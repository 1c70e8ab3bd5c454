using System.IO;

namespace DaltaNex.Services;

/// <summary>
/// Finds yt-dlp.exe, ffmpeg.exe and aria2c.exe.
///
/// Search order: App folder/tools -> data folder/tools. No other place
/// (current directory, PATH, Program Files) is consulted.
/// </summary>
public static class ToolLocator
{
    /// <summary>Very small outputs are almost always 404 HTML or an empty write.</summary>
    private const long MinYtDlpBytes = 1_000_000;

    /// <summary>
    /// AppContext.BaseDirectory is the app's own folder, not the current directory.
    /// </summary>
    private static string AppToolsDir => Path.Combine(AppContext.BaseDirectory, "tools");

    /// <summary>
    /// A yt-dlp.exe under 1,000,000 bytes counts as missing, so EnsureAsync downloads it again.
    /// </summary>
    public static string? YtDlpPath => Find("yt-dlp.exe", MinYtDlpBytes);

    /// <summary>
    /// ffmpeg has no size floor; any existing file counts.
    /// </summary>
    public static string? FfmpegPath => Find("ffmpeg.exe");

    public static bool HasYtDlp => YtDlpPath is not null;
    public static bool HasFfmpeg => FfmpegPath is not null;

    /// <summary>aria2c's small output is treated as "missing", same idea as yt-dlp's.</summary>
    private const long MinAria2Bytes = 500_000;

    /// <summary>
    /// External downloader for yt-dlp; its presence on disk is the switch.
    /// </summary>
    public static string? Aria2Path => Find("aria2c.exe", MinAria2Bytes);
    public static bool HasAria2 => Aria2Path is not null;

    /// <summary>True when both required tools are available (aria2c optional).</summary>
    public static bool Ready => HasYtDlp && HasFfmpeg;
    /// <summary>
    /// Callers get the folder that holds ffmpeg.exe; ffprobe is extracted to the same place.
    /// </summary>
    public static string? FfmpegDir => FfmpegPath is { } p ? Path.GetDirectoryName(p) : null;

    /// <summary>tools\ under the data folder.</summary>
    public static string ToolsDir { get; } = Path.Combine(CookieStore.DataDir, "tools");

    /// <summary>
    /// The exact places tools are read from, and no others.
    /// </summary>
    internal static string? Find(string exe, long minBytes = 0)
    {
        // The app folder wins over the data folder when both hold the tool.
        foreach (string dir in new[] { AppToolsDir, ToolsDir })
        {
            var p = Path.Combine(dir, exe);
            if (Ok(p, minBytes)) return p;
        }
        return null;
    }

    /// <summary>
    /// Any I/O or access error reads as "not present" rather than throwing.
    /// </summary>
    private static bool Ok(string path, long minBytes)
    {
        try
        {
            if (!File.Exists(path)) return false;
            return minBytes <= 0 || new FileInfo(path).Length >= minBytes;
        }
        catch { return false; }
    }

}
