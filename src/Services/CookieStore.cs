using System.Text;
using System.Text.Json;

namespace DaltaNex.Services;

/// <summary>
/// One browser cookie as the sign-in window reads it, free of any browser type.
/// </summary>
/// <param name="Expires">Expiry in UTC; null for a session cookie.</param>
public sealed record BrowserCookie(
    string Name, string Value, string Domain, string Path, DateTime? Expires, bool IsSecure, bool IsHttpOnly);

/// <summary>
/// The TikTok session: the cookies captured at sign-in (cookies.json in the data folder) and the
/// WebView2 profile folder the hidden page and the sign-in window share.
/// </summary>
public static class CookieStore
{
    /// <summary>The app's data folder, resolved in one place by <see cref="AppPaths"/>.</summary>
    public static string DataDir => AppPaths.DataDir;

    private static string CookieFile => Path.Combine(DataDir, "cookies.json");

    /// <summary>Names the current WebView2 folder; absent means the first one.</summary>
    private static string ProfilePointer => Path.Combine(DataDir, "webview-profile.txt");

    private const string ProfilePrefix = "WebView2";

    private static readonly object Sync = new();

    /// <summary>The current WebView2 user-data folder under the data folder.</summary>
    public static string WebViewDir
    {
        get
        {
            lock (Sync)
            {
                string name = ProfilePrefix;
                try
                {
                    // A pointer that names anything but one of our own folders is ignored.
                    if (File.Exists(ProfilePointer)
                        && File.ReadAllText(ProfilePointer).Trim() is { Length: > 0 } saved
                        && saved.StartsWith(ProfilePrefix, StringComparison.Ordinal)
                        && saved.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                        name = saved;
                }
                catch { }
                return Path.Combine(DataDir, name);
            }
        }
    }

    /// <summary>True when a non-empty <c>sessionid</c> cookie is stored.</summary>
    public static bool IsLoggedIn()
        => Load().Any(c => c.Name == "sessionid" && !string.IsNullOrEmpty(c.Value));

    /// <summary>
    /// Persists the session cookies, replacing the stored ones. Called every 2 s while the
    /// sign-in window is open, so a failed write is left for the next call.
    /// </summary>
    public static void Save(IEnumerable<BrowserCookie> cookies)
    {
        lock (Sync)
        {
            try { File.WriteAllText(CookieFile, JsonSerializer.Serialize(cookies.ToList())); }
            catch { }
        }
    }

    /// <summary>Forgets the stored cookies.</summary>
    public static void Clear()
    {
        lock (Sync)
        {
            try { if (File.Exists(CookieFile)) File.Delete(CookieFile); } catch { }
        }
    }

    private static List<BrowserCookie> Load()
    {
        lock (Sync)
        {
            try
            {
                if (File.Exists(CookieFile))
                    return JsonSerializer.Deserialize<List<BrowserCookie>>(File.ReadAllText(CookieFile)) ?? new();
            }
            catch { }
            return new();
        }
    }

    /// <summary>
    /// Writes the stored cookies to a temporary Netscape cookies.txt for yt-dlp's
    /// <c>--cookies</c>; the file is deleted when the result is disposed. Null when logged out.
    /// </summary>
    public static ToolCookies? ForTool()
    {
        if (!IsLoggedIn()) return null;
        var sb = new StringBuilder("# Netscape HTTP Cookie File\n");
        foreach (var c in Load())
        {
            // yt-dlp reads the "#HttpOnly_" prefix as part of the domain column.
            var domain = (c.IsHttpOnly ? "#HttpOnly_" : "") + c.Domain;
            var sub = c.Domain.StartsWith('.') ? "TRUE" : "FALSE";
            var expires = c.Expires is { } e ? new DateTimeOffset(DateTime.SpecifyKind(e, DateTimeKind.Utc)).ToUnixTimeSeconds() : 0;
            sb.Append(domain).Append('\t').Append(sub).Append('\t').Append(c.Path.Length > 0 ? c.Path : "/")
              .Append('\t').Append(c.IsSecure ? "TRUE" : "FALSE").Append('\t').Append(expires)
              .Append('\t').Append(c.Name).Append('\t').Append(c.Value).Append('\n');
        }
        var path = Path.Combine(Path.GetTempPath(), "daltanex-cookies-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, sb.ToString());
        return new ToolCookies(path);
    }

    /// <summary>
    /// Switches <see cref="WebViewDir"/> to a fresh folder and returns the old folder's path,
    /// for the caller to delete once the browser has let go of it.
    /// </summary>
    public static string RotateWebViewProfile()
    {
        lock (Sync)
        {
            var old = WebViewDir;
            File.WriteAllText(ProfilePointer, ProfilePrefix + "-" + DateTime.UtcNow.Ticks);
            return old;
        }
    }

    /// <summary>Deletes WebView2 folders left behind by earlier rotations.</summary>
    public static void CleanupOldProfiles()
    {
        var current = WebViewDir;
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(DataDir, ProfilePrefix + "*"))
                if (!string.Equals(dir, current, StringComparison.Ordinal))
                    try { Directory.Delete(dir, true); } catch { }
        }
        catch { }
    }

    /// <summary>A temporary cookies.txt; disposing it deletes the file.</summary>
    public sealed class ToolCookies(string path) : IDisposable
    {
        /// <summary>Full path of the cookies.txt.</summary>
        public string Path { get; } = path;

        /// <summary>Deletes the file.</summary>
        public void Dispose()
        {
            try { File.Delete(Path); } catch { }
        }
    }
}
