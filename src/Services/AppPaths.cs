namespace DaltaNex.Services;

/// <summary>
/// The app's data folder: %LOCALAPPDATA%\&lt;product name&gt;. A folder left under the
/// old "DaltaNex" name is moved over on first use, so cookies, the download log and
/// window state carry across; if the move fails the old folder stays in use.
/// One place the name is resolved, so they can never drift apart into two folders.
/// </summary>
public static class AppPaths
{
    /// <summary>The product name used for anything user-visible (window title, log lines).
    /// Sentence case: "TikTok ShortDrama Downloader".</summary>
    public const string ProductName = "TikTok ShortDrama Downloader";

    private const string OldFolder = "DaltaNex";

    private static string Resolve()
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var current = Path.Combine(baseDir, ProductName);
        var legacy = Path.Combine(baseDir, OldFolder);
        // Migrates only when the new folder is absent, so an existing new folder is never
        // overwritten by the old one.
        if (!Directory.Exists(current) && Directory.Exists(legacy))
        {
            try { Directory.Move(legacy, current); }   // keep cookies/log across the rename
            catch { return legacy; }                   // move failed: stay on the old folder
        }
        // Creates the folder when neither existed; does nothing when the move already made it.
        Directory.CreateDirectory(current);
        return current;
    }

    /// <summary>
    /// Resolved once on first access; every later read returns the same path for the whole run.
    /// </summary>
    public static string DataDir { get; } = Resolve();
}
