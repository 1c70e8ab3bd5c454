/*
 * Checks and normalizes URLs so that only http or https links on tiktok.com or tiktokw.us hosts
 * and their subdomains pass, and those are always returned as https. Parse pulls an embedded link
 * out of pasted text, adds a missing scheme and hands the result to Check. IsAllowedPage applies
 * Check to https URLs only. SafeIdnHost is the exception-free host read that these tests share.
 */
namespace DaltaNex.Services;

public static class TikTokUrls
{
    static readonly string[] Roots = { "tiktok.com", "tiktokw.us" };

    public static bool IsAllowedHost(string host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        string h = host.TrimEnd('.').ToLowerInvariant();
        // Requiring the whole root or a dot-prefixed suffix accepts m.tiktok.com but rejects a
        // host that merely ends in the letters "tiktok.com".
        return Roots.Any(r => h == r || h.EndsWith("." + r, StringComparison.Ordinal));
    }

    public static bool IsCookieHost(string host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        string h = host.TrimEnd('.').ToLowerInvariant();
        // Narrower than IsAllowedHost, because tiktokw.us hosts are excluded.
        return h == "tiktok.com" || h.EndsWith(".tiktok.com", StringComparison.Ordinal);
    }

    public static string? SafeIdnHost(Uri u)
    {
        // Reading IdnHost can throw, so failures, relative URIs and null all give null.
        try { return u?.IsAbsoluteUri == true ? u.IdnHost : null; }
        catch { return null; }
    }

    public static Uri? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            string s = text.Trim();
            // When an http(s) URL is embedded after other text, only the embedded
            // URL is parsed.
            int embedded = s.IndexOf("http", StringComparison.OrdinalIgnoreCase);
            if (embedded > 0 && (string.Compare(s, embedded, "https://", 0, 8, StringComparison.OrdinalIgnoreCase) == 0
                              || string.Compare(s, embedded, "http://", 0, 7, StringComparison.OrdinalIgnoreCase) == 0))
                s = s.Substring(embedded);
            if (!s.Contains("://", StringComparison.Ordinal) && !s.StartsWith("//", StringComparison.Ordinal))
                s = "https://" + s;
            return Uri.TryCreate(s, UriKind.Absolute, out var u) ? Check(u) : null;
        }
        catch { return null; }
    }

    public static Uri? Check(Uri u)
    {
        try
        {
            if (u == null || !u.IsAbsoluteUri) return null;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;
            // Rejects user info, non-default ports and hosts outside the allowed roots.
            if (u.UserInfo.Length > 0 || !u.IsDefaultPort || !IsAllowedHost(SafeIdnHost(u))) return null;
            // An http URL is rebuilt as https with Port -1, which drops the explicit port so the
            // default https port applies.
            return u.Scheme == Uri.UriSchemeHttps
                ? u
                : new UriBuilder(u) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
        }
        catch { return null; }
    }

    /// <summary>
    /// Where a request for a TikTok URL is sent: to the origin in the TSD_TIKTOK_ORIGIN
    /// environment variable when it is set (the stand-in server of tests and trial runs), keeping
    /// the path and query; otherwise to the URL itself. Other hosts are never redirected.
    /// </summary>
    public static string ForRequest(string url)
    {
        var origin = Environment.GetEnvironmentVariable("TSD_TIKTOK_ORIGIN");
        if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(url, UriKind.Absolute, out var u)
            || !IsAllowedHost(SafeIdnHost(u) ?? ""))
            return url;
        // Only the path and query are kept; they are appended to the origin after its trailing
        // slashes are trimmed, and the URL's own scheme and host are dropped.
        return origin.TrimEnd('/') + u.PathAndQuery;
    }

    public static bool IsAllowedPage(string uri)
    {
        try
        {
            // Unlike Parse, this refuses an http page instead of upgrading it.
            return Uri.TryCreate(uri, UriKind.Absolute, out var u)
                && u.Scheme == Uri.UriSchemeHttps && Check(u) != null;
        }
        catch { return false; }
    }

    public static string HostForMessage(string text)
    {
        string s = text.Trim();
        string host;
        try
        {
            var abs = s.Contains("://", StringComparison.Ordinal) ? s : "https://" + s;
            // Falls back to the raw text when no host can be parsed from it.
            host = Uri.TryCreate(abs, UriKind.Absolute, out var u) && u.Host.Length > 0 ? u.Host : s;
        }
        catch { host = s; }
        // A host longer than 60 characters is cut to its first 60 plus an ellipsis.
        return host.Length > 60 ? host[..60] + "…" : host;
    }
}
