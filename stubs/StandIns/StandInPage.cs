// Stand-in for the app's TikTok page (a WebView2 browser page), for tests: the engine's
// ITikTokPage over plain HTTP to the TikTok stand-in server, carrying the signed-in session's
// cookies from CookieStore as the browser's profile would.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.Stubs;

/// <summary>The TikTok page stand-in.</summary>
public sealed class StandInPage : ITikTokPage
{
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    private bool _signingOut;

    /// <summary>Times <see cref="SignOutAndShutdownAsync"/> ran.</summary>
    public int SignOuts { get; private set; }

    /// <summary>GET with the session's cookies, following redirects; the body ("" unless 2xx) and the final URL.</summary>
    private async Task<(string Body, string FinalUrl)> GetAsync(string url, CancellationToken ct)
    {
        if (_signingOut) throw new ObjectDisposedException(nameof(StandInPage), "The TikTok session was signed out.");
        var current = url;
        // Gives up after 10 redirects and returns an empty body, whereas a WebView2 page, being
        // Chromium, follows up to 20 redirects and then fails with a too-many-redirects error.
        for (var hop = 0; hop < 10; hop++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, TikTokUrls.ForRequest(current));
            if (SessionCookies() is { Length: > 0 } cookies) req.Headers.Add("Cookie", cookies);
            using var resp = await _http.SendAsync(req, ct);
            if ((int)resp.StatusCode is >= 300 and < 400 && resp.Headers.Location is { } loc)
            {
                current = new Uri(new Uri(current), loc).AbsoluteUri;
                continue;
            }
            return (resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(ct) : "", current);
        }
        return ("", current);
    }

    private static string? SessionCookies()
    {
        using var jar = CookieStore.ForTool();
        if (jar == null) return null;
        return string.Join("; ", File.ReadLines(jar.Path)
            .Where(l => !l.StartsWith('#') || l.StartsWith("#HttpOnly_", StringComparison.Ordinal))
            .Select(l => l.Split('\t')).Where(f => f.Length == 7).Select(f => f[5] + "=" + f[6]));
    }

    /// <summary>The page's data (the rehydration JSON's default scope), or null.</summary>
    private static JsonNode? Scope(string html)
    {
        var m = Regex.Match(html, "<script id=\"__UNIVERSAL_DATA_FOR_REHYDRATION__\"[^>]*>(.*?)</script>", RegexOptions.Singleline);
        try { return m.Success ? JsonNode.Parse(m.Groups[1].Value)?["__DEFAULT_SCOPE__"] : null; }
        catch { return null; }
    }

    public async Task<string> FetchAsync(string url, CancellationToken ct = default) => (await GetAsync(url, ct)).Body;

    public async Task<string> DramaApiAsync(string path, IReadOnlyDictionary<string, string> query, CancellationToken ct = default)
    {
        var qs = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(
            kv.Key == "storeRegion" && kv.Value == ITikTokPage.AutoStoreRegion ? "US" : kv.Value)));
        return (await GetAsync("https://www.tiktok.com" + path + "?" + qs, ct)).Body;
    }

    public async Task<(string? DramaId, string FinalUrl)> NavResolveVideoAsync(string url, CancellationToken ct = default)
    {
        if (!TikTokUrls.IsAllowedPage(url)) return (null, url);
        try
        {
            var (html, final) = await GetAsync(url, ct);
            var m = Regex.Match(final, @"/shortdrama/episode/(\d+)");
            if (m.Success) return (m.Groups[1].Value, final);
            return (Scope(html) is { } scope ? Resolver.ExtractDramaId(scope.ToJsonString()) : null, final);
        }
        catch { return (null, url); }
    }

    public async Task<string?> VideoToDramaIdAsync(string videoId, string? fullUrl, CancellationToken ct = default)
    {
        if (!DownloadJob.IsValidId(videoId)) return null;
        try
        {
            if (Resolver.ExtractDramaId(await FetchAsync(Resolver.ItemDetailUrl(videoId), ct)) is { } viaApi) return viaApi;
        }
        catch { return null; }
        var navUrl = fullUrl != null && TikTokUrls.IsAllowedPage(fullUrl) ? fullUrl : $"https://www.tiktok.com/@x/video/{videoId}";
        return (await NavResolveVideoAsync(navUrl, ct)).DramaId;
    }

    public async Task<List<CartDrama>> ScanProfileAsync(string handle, IProgress<string>? log = null, CancellationToken ct = default)
    {
        var dramas = new List<CartDrama>();
        try
        {
            var (html, _) = await GetAsync("https://www.tiktok.com/@" + Uri.EscapeDataString(handle), ct);
            var secUid = Scope(html)?["webapp.user-detail"]?["userInfo"]?["user"]?["secUid"]?.GetValue<string>();
            if (string.IsNullOrEmpty(secUid)) return dramas;
            var seen = new HashSet<string>();
            var cursor = "0";
            for (var page = 0; page < 400 && !ct.IsCancellationRequested; page++)
            {
                var body = await DramaApiAsync("/api/drama/user/drama_list/",
                    new Dictionary<string, string> { ["secUid"] = secUid, ["cursor"] = cursor, ["count"] = "20" }, ct);
                var (raw, hasMore, next) = SearchService.ParseDramaList(body, seen, dramas);
                log?.Report($"Scanning @{handle} — {dramas.Count} drama(s) so far…");
                if (raw == 0 || !hasMore || string.IsNullOrEmpty(next) || next == cursor) break;
                cursor = next;
            }
        }
        catch { }
        return dramas;
    }

    public async Task<TikTokProfile?> CaptureProfileAsync(CancellationToken ct = default)
    {
        try
        {
            var data = JsonNode.Parse(await FetchAsync("https://www.tiktok.com/passport/web/account/info/", ct))?["data"];
            if (data is null) return null;
            return new TikTokProfile
            {
                UniqueId = data["username"]?.GetValue<string>() ?? "",
                Nickname = data["screen_name"]?.GetValue<string>() ?? "",
                AvatarUrl = data["avatar_url"]?.GetValue<string>() ?? "",
            };
        }
        catch { return null; }
    }

    public async Task ReloadAsync() => await GetAsync("https://www.tiktok.com/", CancellationToken.None);

    public Task SignOutAndShutdownAsync()
    {
        _signingOut = true;
        SignOuts++;
        return Task.CompletedTask;
    }

    public void EndSignOut() => _signingOut = false;
}
