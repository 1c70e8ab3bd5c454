namespace DaltaNex.Services;

public static class Maintenance
{
    public static string PreviewDir => Path.Combine(Path.GetTempPath(), "ShortDramaPreview");
    public static string LogsDir => Path.Combine(CookieStore.DataDir, "logs");

    public static long CacheBytes()
    {
        long n = 0;
        foreach (var d in new[] { PreviewDir, LogsDir })
            if (Directory.Exists(d)) try
                {
                    foreach (var f in Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                        try { n += new FileInfo(f).Length; } catch { }
                }
                catch { }
        return n;
    }

    /// <summary>Delete preview and log files; sessions stay.</summary>
    public static void ClearCache()
    {
        foreach (var d in new[] { PreviewDir, LogsDir })
            SafeEmpty(d);
    }

    /// <summary>Delete preview files, optionally only those older than the given age.</summary>
    public static void SweepPreviews(TimeSpan? olderThan = null)
    {
        try
        {
            if (!Directory.Exists(PreviewDir)) return;
            // With no age, the cutoff is never used and every top-level preview file is deleted;
            // subfolders are left alone.
            var cutoff = olderThan == null ? DateTime.MaxValue : DateTime.UtcNow - olderThan.Value;
            foreach (var f in Directory.EnumerateFiles(PreviewDir))
                try { if (olderThan == null || File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Delete the preview file once its window is gone — off-thread, retrying while
    /// the file is still held. Only files inside PreviewDir are ever touched, so a
    /// bad path can't delete the user's library.
    /// </summary>
    public static void DeletePreview(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        string full;
        try { full = Path.GetFullPath(path); } catch { return; }
        // The trailing separator stops a sibling folder sharing the prefix, like
        // "ShortDramaPreview2", from matching.
        string root = Path.GetFullPath(PreviewDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A path outside the preview folder is ignored.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
        _ = Task.Run(async () =>
        {
            // Up to 10 tries 500 ms apart, about five seconds, before giving up silently.
            for (int i = 0; i < 10; i++)
            {
                try { if (File.Exists(full)) File.Delete(full); break; }
                catch { await Task.Delay(500); }
            }
        });
    }

    /// <summary>
    /// Sign out of TikTok on <paramref name="page"/> and forget the session. Returns whether the
    /// WebView2 profile folder is gone.
    /// </summary>
    public static async Task<bool> LogoutAsync(ITikTokPage page)
    {
        // The WebView shuts down before stores and folders are cleared so it can't rewrite them.
        await page.SignOutAndShutdownAsync();
        try
        {
            CookieStore.Clear();
            ProfileStore.Clear();
            // Rotate off the live profile rather than fight its handles.
            await TryDeleteDirAsync(CookieStore.RotateWebViewProfile());
            // Checks the current WebViewDir after rotation; the old folder's delete result is not
            // used.
            return !Directory.Exists(CookieStore.WebViewDir);
        }
        finally { page.EndSignOut(); }
    }

    /// <summary>
    /// Retries ride out handles releasing their files after shutdown.
    /// </summary>
    static async Task<bool> TryDeleteDirAsync(string path)
    {
        // 12 tries 300 ms apart, about 3.6 seconds in all.
        for (int i = 0; i < 12; i++)
        {
            try { if (!Directory.Exists(path)) return true; Directory.Delete(path, true); return true; }
            catch { await Task.Delay(300); }
        }
        return !Directory.Exists(path);
    }

    /// <summary>Logged out + cache cleared + settings default.</summary>
    public static async Task ResetToDefaultAsync(ITikTokPage page)
    {
        // Logout runs first so session files are released before the cache and settings are
        // cleared.
        await LogoutAsync(page);
        ClearCache();
        AppSettings.Reset();
    }

    /// <summary>
    /// Empties the folder but keeps it; each file or subfolder failure is skipped.
    /// </summary>
    static void SafeEmpty(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.EnumerateFiles(dir)) SafeDeleteFile(f);
            foreach (var d in Directory.EnumerateDirectories(dir)) SafeDeleteDir(d);
        }
        catch { }
    }

    static void SafeDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    static void SafeDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}
