using System.Text.Json;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>Keyword search of TikTok's short dramas, through the TikTok page.</summary>
public sealed class SearchService
{
    private readonly ITikTokPage _page;

    /// <summary>A search that goes through <paramref name="page"/>.</summary>
    public SearchService(ITikTokPage page) => _page = page;

    /// <summary>The page gave no listing at all: signed out, or TikTok couldn't be reached.</summary>
    public sealed class NotLoggedInException() : Exception("TikTok gave no search results — log in to TikTok, then try again.");

    /// <summary>
    /// The dramas TikTok lists for <paramref name="query"/>, in its order; empty when nothing
    /// matches. Throws <see cref="NotLoggedInException"/> when the page gives no listing.
    /// </summary>
    public async Task<List<CartDrama>> SearchAsync(string query)
    {
        var body = await _page.DramaApiAsync("/api/drama/search/", new Dictionary<string, string>
        {
            ["keyword"] = query.Trim(), ["cursor"] = "0", ["count"] = "20",
            ["storeRegion"] = ITikTokPage.AutoStoreRegion,
        });
        if (!HasListing(body)) throw new NotLoggedInException();
        var found = new List<CartDrama>();
        ParseDramaList(body, new HashSet<string>(), found);
        return found;
    }

    private static bool HasListing(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("dramaList", out var list) && list.ValueKind == JsonValueKind.Array;
        }
        catch { return false; }
    }

    /// <summary>
    /// The cover URL of a drama node of a drama list: <c>cover</c> as a URL, or the first URL
    /// of its <c>urlList</c>; null when it has none.
    /// </summary>
    public static string? PickCover(JsonElement dramaNode)
    {
        if (dramaNode.ValueKind != JsonValueKind.Object || !dramaNode.TryGetProperty("cover", out var cover)) return null;
        if (cover.ValueKind == JsonValueKind.String) return cover.GetString() is { Length: > 0 } url ? url : null;
        if (cover.ValueKind == JsonValueKind.Object && cover.TryGetProperty("urlList", out var list)
            && list.ValueKind == JsonValueKind.Array)
            foreach (var u in list.EnumerateArray())
                if (u.ValueKind == JsonValueKind.String && u.GetString() is { Length: > 0 } url) return url;
        return null;
    }

    /// Parses one `drama_list` JSON page, appends unseen real dramas in listed order, and returns the page counters.
    /// `dramaID` may arrive as a number or a string, so both forms are read, and `hasMore` falls back to
    /// "was the list non-empty" when the flag is absent.
    public static (int RawCount, bool HasMore, string? NextCursor) ParseDramaList(string body, HashSet<string> seen, List<CartDrama> into)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var raw = 0;
            if (root.TryGetProperty("dramaList", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                raw = list.GetArrayLength();
                foreach (var d in list.EnumerateArray())
                {
                    // A numeric id is taken as its raw JSON text, so large ids keep every digit.
                    // Example: 7391234567890123456 stays exact rather than being rounded as a
                    // double.
                    var id = d.TryGetProperty("dramaID", out var i)
                        ? (i.ValueKind == JsonValueKind.Number ? i.GetRawText() : i.GetString())
                        : null;
                    // Blank ids, "0" ids and ids already seen are skipped. Because seen lives for
                    // the whole scan, a drama listed on two pages is kept once.
                    if (string.IsNullOrEmpty(id) || id == "0" || !seen.Add(id)) continue;
                    var name = d.TryGetProperty("dramaName", out var n) ? n.GetString() ?? "" : "";
                    var numVideos = d.TryGetProperty("numVideos", out var nv) && nv.TryGetInt32(out var nvInt) ? nvInt : 0;
                    var numWatched = ReadLong(d, "numWatched");
                    var desc = d.TryGetProperty("description", out var ds) ? ds.GetString() ?? "" : "";
                    var limited = d.TryGetProperty("isLimitedFree", out var lf) && lf.ValueKind == JsonValueKind.True;
                    into.Add(new CartDrama
                    {
                        DramaId = id, Name = name.Length > 0 ? name : "Drama " + id, NumVideos = numVideos,
                        NumWatched = numWatched, Description = desc, IsLimitedFree = limited,
                        CreateTime = ReadLong(d, "createTime"), Language = d.TryGetProperty("language", out var lg) ? lg.GetString() ?? "" : "",
                        CoverUrl = SearchService.PickCover(d),
                    });
                }
            }

            var hasMore = root.TryGetProperty("hasMore", out var hm)
                ? (hm.ValueKind == JsonValueKind.True || (hm.ValueKind == JsonValueKind.Number && hm.TryGetInt32(out var hi) && hi == 1))
                : raw > 0;
            var nextCursor = root.TryGetProperty("cursor", out var cu)
                ? (cu.ValueKind == JsonValueKind.Number ? cu.GetRawText() : cu.GetString())
                : null;
            return (raw, hasMore, nextCursor);
        }
        catch { return (0, false, null); }
    }

    internal static long ReadLong(JsonElement obj, string prop)
    {
        if (!obj.TryGetProperty(prop, out var v)) return 0;
        // Values that are absent, non-numeric or overflowing read as 0.
        return v.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(v.GetString(), out var a) ? a : 0,
            JsonValueKind.Number => v.TryGetInt64(out var b) ? b : 0,
            _ => 0,
        };
    }
}
