using System.Text.Json;
using System.Text.RegularExpressions;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// Drama ids and their details: reads ids out of pasted text, checks them, follows short links,
/// and resolves a drama with its ordered episode list.
/// </summary>
public sealed class Resolver
{
    private readonly ITikTokPage _page;

    /// <summary>A resolver that reads drama details through <paramref name="page"/>.</summary>
    public Resolver(ITikTokPage page) => _page = page;

    /// <summary>Plain HTTP for the cheap lookups; redirects are followed by hand.</summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    private const int EpisodePage = 30;

    /// <summary>
    /// The drama's details and its episodes in order. Throws with a message the user can read
    /// when TikTok doesn't return the drama.
    /// </summary>
    public async Task<Drama> ResolveAsync(string dramaId, CancellationToken ct = default)
    {
        if (!DownloadJob.IsValidId(dramaId)) throw new InvalidOperationException("That isn't a drama number.");
        var body = await _page.DramaApiAsync("/api/drama/detail/", new Dictionary<string, string>
        {
            ["dramaId"] = dramaId, ["storeRegion"] = ITikTokPage.AutoStoreRegion,
        }, ct);
        using var doc = ParseOrNull(body);
        if (doc == null || !doc.RootElement.TryGetProperty("dramaInfo", out var info) || info.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("TikTok didn't return this drama — log in to TikTok, then try again.");

        var name = info.TryGetProperty("dramaName", out var n) ? n.GetString() ?? "" : "";
        if (name.Length == 0) name = "Drama " + dramaId;
        var episodes = await EpisodesAsync(_page.DramaApiAsync, dramaId, ct);
        foreach (var e in episodes) { e.DramaId = dramaId; e.DramaName = name; }
        return new Drama
        {
            DramaId = dramaId,
            Name = name,
            // The listed count when TikTok gives one, else the episodes found.
            NumVideos = info.TryGetProperty("numVideos", out var nv) && nv.TryGetInt32(out var count) && count > 0 ? count : episodes.Count,
            NumWatched = SearchService.ReadLong(info, "numWatched"),
            CreateTime = SearchService.ReadLong(info, "createTime"),
            IsLimitedFree = info.TryGetProperty("isLimitedFree", out var lf) && lf.ValueKind == JsonValueKind.True,
            CoverUrl = SearchService.PickCover(info),
            Language = info.TryGetProperty("language", out var l) ? l.GetString() ?? "" : "",
            Description = info.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
            Episodes = episodes,
        };
    }

    /// <summary>
    /// Every episode of a drama in episode order, read page by page through
    /// <paramref name="api"/> (the page's drama API, or plain HTTP).
    /// </summary>
    internal static async Task<List<Episode>> EpisodesAsync(
        Func<string, IReadOnlyDictionary<string, string>, CancellationToken, Task<string>> api, string dramaId, CancellationToken ct)
    {
        var episodes = new List<Episode>();
        var seen = new HashSet<string>();
        var cursor = "0";
        // 100 pages of 30 is far past any drama's length; it only stops a cursor that never ends.
        for (var page = 0; page < 100; page++)
        {
            var body = await api("/api/drama/video_list/", new Dictionary<string, string>
            {
                ["dramaId"] = dramaId, ["cursor"] = cursor, ["count"] = EpisodePage.ToString(),
            }, ct);
            using var doc = ParseOrNull(body);
            if (doc == null || !doc.RootElement.TryGetProperty("itemList", out var items) || items.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("TikTok didn't return this drama's episodes — try again.");
            foreach (var item in items.EnumerateArray())
            {
                var id = item.TryGetProperty("id", out var i)
                    ? (i.ValueKind == JsonValueKind.Number ? i.GetRawText() : i.GetString())
                    : null;
                if (!DownloadJob.IsValidId(id) || !seen.Add(id!)) continue;
                // The episode's own number when listed, else its place in the list.
                var number = item.TryGetProperty("episode", out var ep) && ep.TryGetInt32(out var en) && en > 0 ? en : episodes.Count + 1;
                episodes.Add(new Episode
                {
                    Number = number, Id = id!, CreateTime = SearchService.ReadLong(item, "createTime"),
                    Desc = item.TryGetProperty("desc", out var ds) ? ds.GetString() ?? "" : "",
                });
            }
            var hasMore = doc.RootElement.TryGetProperty("hasMore", out var hm) && hm.ValueKind == JsonValueKind.True;
            var next = doc.RootElement.TryGetProperty("cursor", out var cu)
                ? (cu.ValueKind == JsonValueKind.Number ? cu.GetRawText() : cu.GetString())
                : null;
            if (items.GetArrayLength() == 0 || !hasMore || string.IsNullOrEmpty(next) || next == cursor) break;
            cursor = next;
        }
        return episodes.OrderBy(e => e.Number).ToList();
    }

    /// <summary>
    /// Every drama id in free text, in order and once each: all runs of 6 to 25 digits. Empty
    /// when the text holds none, so the caller searches it as a title instead.
    /// </summary>
    public static List<string> ParseDramaIds(string text)
        => Regex.Matches(text ?? "", @"(?<!\d)\d{6,25}(?!\d)").Select(m => m.Value).Distinct().ToList();

    /// <summary>
    /// One drama id from a token: the token itself when it is an id, else a <c>dramaId=</c>
    /// parameter or a <c>/drama/&lt;id&gt;</c> path of a URL. Null when there is none.
    /// </summary>
    public static string? ParseDramaId(string token)
    {
        var t = (token ?? "").Trim();
        if (DownloadJob.IsValidId(t)) return t;
        var m = Regex.Match(t, @"(?:[?&]drama_?id=|/drama/)(\d{6,25})(?!\d)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>True when TikTok knows a drama by this id.</summary>
    public static async Task<bool> IsDramaIdAsync(string id, CancellationToken ct)
    {
        if (!DownloadJob.IsValidId(id)) return false;
        using var doc = ParseOrNull(await GetApiAsync("/api/drama/detail/", new Dictionary<string, string> { ["dramaId"] = id }, ct));
        return doc != null && doc.RootElement.TryGetProperty("dramaInfo", out var info) && info.ValueKind == JsonValueKind.Object;
    }

    /// <summary>The drama a video belongs to, from TikTok's item details over plain HTTP; null when none.</summary>
    public static async Task<string?> AwemeToDramaIdAsync(string videoId, CancellationToken ct)
    {
        if (!DownloadJob.IsValidId(videoId)) return null;
        return ExtractDramaId(await GetAsync(ItemDetailUrl(videoId), ct));
    }

    /// <summary>
    /// Follows a short link's redirects to the URL it ends at. Stops at a URL off TikTok's
    /// hosts; on a network failure the URL reached so far comes back.
    /// </summary>
    public static async Task<string> FollowShortLinkAsync(string url, CancellationToken ct)
    {
        var current = url;
        try
        {
            for (var hop = 0; hop < 10; hop++)
            {
                using var resp = await Http.GetAsync(TikTokUrls.ForRequest(current), HttpCompletionOption.ResponseHeadersRead, ct);
                if ((int)resp.StatusCode is < 300 or >= 400 || resp.Headers.Location is not { } loc) break;
                current = new Uri(new Uri(current), loc).AbsoluteUri;
                if (TikTokUrls.Parse(current) == null) break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        return current;
    }

    /// <summary>Plain-HTTP GET of a drama API endpoint; the body, or "" on failure.</summary>
    internal static Task<string> GetApiAsync(string path, IReadOnlyDictionary<string, string> query, CancellationToken ct)
        => GetAsync("https://www.tiktok.com" + path + "?"
                    + string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))), ct);

    internal static async Task<string> GetAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.GetAsync(TikTokUrls.ForRequest(url), ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(ct) : "";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return ""; }
    }

    private static JsonDocument? ParseOrNull(string body)
    {
        try { return string.IsNullOrWhiteSpace(body) ? null : JsonDocument.Parse(body); }
        catch { return null; }
    }

    /// Full desktop item/detail URL with itemId appended.
    public static string ItemDetailUrl(string itemId) =>
        "https://www.tiktok.com/api/item/detail/?aid=1988&app_name=tiktok_web&channel=tiktok_web&device_platform=web_pc" +
        "&language=en&region=US&priority_region=US&os=windows&cookie_enabled=true&screen_width=1920&screen_height=1080" +
        "&browser_language=en-US&browser_platform=Win32&browser_name=Mozilla&browser_version=5.0&browser_online=true" +
        "&app_language=en&webcast_language=en&tz_name=America/New_York&itemId=" + Uri.EscapeDataString(itemId);

    /// Parse item/detail JSON, returning the first dramaID field anywhere structurally (number or string form).
    public static string? ExtractDramaId(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return FindDramaId(doc.RootElement);
        }
        catch { return null; }
    }

    private static string? FindDramaId(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in el.EnumerateObject())
                {
                    // An id of "0" does not end the search. Its value is still searched, and then
                    // the later siblings.
                    if (prop.NameEquals("dramaID") || prop.NameEquals("dramaId"))
                    {
                        var id = prop.Value.ValueKind switch
                        {
                            JsonValueKind.String => prop.Value.GetString(),
                            JsonValueKind.Number => prop.Value.GetRawText(),
                            _ => null,
                        };
                        if (!string.IsNullOrEmpty(id) && id != "0") return id;
                    }

                    var nested = FindDramaId(prop.Value);
                    if (nested is not null) return nested;
                }
                break;

            case JsonValueKind.Array:
                foreach (var child in el.EnumerateArray())
                {
                    var nested = FindDramaId(child);
                    if (nested is not null) return nested;
                }
                break;
        }
        return null;
    }
}
