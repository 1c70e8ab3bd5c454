// Stand-in for TikTok's web servers, for tests: an HTTP server on this machine's loopback that
// serves, from the Catalog it is handed, every path the engine, the stand-in page and the yt-dlp
// stand-in call: drama details (some for signed-in visitors only), episode lists, search, the
// shelves (channels by views, by release, by latest episode, or all, in a store region), a
// creator's dramas and videos, video details, pages, redirects and media. The engine reaches it
// through TSD_TIKTOK_ORIGIN (TikTokUrls.ForRequest).
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaltaNex.Stubs;

/// <summary>The TikTok stand-in server.</summary>
public sealed class TikTokServer(Catalog catalog) : LoopbackServer
{
    protected override void Route(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var path = req.Url!.AbsolutePath;
        var q = req.QueryString;
        // Any non-empty sessionid cookie counts as signed in here, whereas TikTok only accepts a
        // session it issued and that is still valid.
        var signedIn = req.Cookies["sessionid"] is { Value.Length: > 0 };

        if (catalog.Redirects.TryGetValue(path, out var target))
        {
            resp.StatusCode = 302;
            resp.RedirectLocation = target;
            return;
        }
        Match m;
        switch (path)
        {
            case "/api/drama/detail/":
                Json(resp, FindDrama(q["dramaId"]) is not { } d ? new { statusCode = 10404, statusMsg = "drama not found" }
                    : d.NeedsSession && !signedIn ? new { statusCode = 8, statusMsg = "login required" }
                    : (object)new { statusCode = 0, dramaInfo = DramaNode(d) });
                return;
            case "/api/drama/video_list/":
                if (FindDrama(q["dramaId"]) is not { } drama) { Json(resp, new { statusCode = 10404, statusMsg = "drama not found" }); return; }
                var (items, more, next) = Page(drama.Episodes, q);
                Json(resp, new
                {
                    statusCode = 0, hasMore = more, cursor = next,
                    itemList = items.Select(e => new { id = e.Id, desc = e.Desc, createTime = e.CreateTime, episode = drama.Episodes.IndexOf(e) + 1 }),
                });
                return;
            case "/api/drama/search/":
                if (!signedIn) { Json(resp, new { statusCode = 8, statusMsg = "login required" }); return; }
                var keyword = q["keyword"] ?? "";
                DramaList(resp, catalog.Dramas.Where(x => x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList(), q);
                return;
            case "/api/drama/channel/drama_list/":
                var region = q["storeRegion"] ?? "";
                var shelf = catalog.Dramas.Where(x => x.Regions.Count == 0 || x.Regions.Contains(region));
                DramaList(resp, (q["channelId"] switch
                {
                    "7" => shelf.OrderByDescending(x => x.NumWatched),
                    "8" => shelf.OrderByDescending(x => x.CreateTime),
                    "9" => shelf.OrderByDescending(x => x.Episodes.Select(e => e.CreateTime).Append(x.CreateTime).Max()),
                    _ => shelf,
                }).ToList(), q);
                return;
            case "/api/post/item_list/":
                var poster = catalog.Profiles.FirstOrDefault(p => p.SecUid == q["secUid"]);
                var (posts, morePosts, nextPost) = Page(poster == null ? new() : catalog.Videos.Where(v => v.Author == poster.Handle).ToList(), q);
                Json(resp, new { statusCode = 0, hasMore = morePosts, cursor = nextPost, itemList = posts.Select(v => ItemNode(v, null)) });
                return;
            case "/api/drama/user/drama_list/":
                var profile = catalog.Profiles.FirstOrDefault(p => p.SecUid == q["secUid"]);
                DramaList(resp, profile?.DramaIds.Select(FindDrama).OfType<CatalogDrama>().ToList() ?? new(), q);
                return;
            case "/api/item/detail/":
                Json(resp, FindVideo(q["itemId"]) is { } found
                    ? (object)new { statusCode = 0, itemInfo = new { itemStruct = ItemNode(found.Video, found.Drama) } }
                    : new { statusCode = 10204, statusMsg = "item doesn't exist" });
                return;
            case "/passport/web/account/info/":
                Json(resp, signedIn
                    ? new { data = (object?)new { username = catalog.Account.UniqueId, screen_name = catalog.Account.Nickname, avatar_url = catalog.Account.AvatarUrl } }
                    : new { data = (object?)null });
                return;
            case "/":
                Page(resp, new { });
                return;
        }
        if ((m = Regex.Match(path, @"^/cover/(\d+)\.jpg$")).Success && FindDrama(m.Groups[1].Value)?.CoverFile is { } cover)
            File(resp, cover, "image/jpeg");
        else if ((m = Regex.Match(path, @"^/media/(\d+)/([\w.-]+)$")).Success
                 && FindVideo(m.Groups[1].Value)?.Video.Formats.FirstOrDefault(f => f.Id == m.Groups[2].Value) is { } format)
            Media(resp, format);
        else if ((m = Regex.Match(path, @"^/subtitle/(\d+)/([\w-]+)$")).Success
                 && FindVideo(m.Groups[1].Value)?.Video.Subtitles.GetValueOrDefault(m.Groups[2].Value) is { } vtt)
            File(resp, vtt, "text/vtt");
        else if ((m = Regex.Match(path, @"^/@[\w.-]+/(?:video|photo)/(\d+)$")).Success && FindVideo(m.Groups[1].Value) is { } video)
            Page(resp, new Dictionary<string, object> { ["webapp.video-detail"] = new { statusMsg = "", itemInfo = new { itemStruct = ItemNode(video.Video, video.Drama) } } });
        else if ((m = Regex.Match(path, @"^/@([\w.-]+)$")).Success
                 && catalog.Profiles.FirstOrDefault(p => p.Handle == m.Groups[1].Value) is { } user)
            Page(resp, new Dictionary<string, object> { ["webapp.user-detail"] = new { userInfo = new { user = new { secUid = user.SecUid, uniqueId = user.Handle, nickname = user.Nickname } } } });
        else if ((m = Regex.Match(path, @"^/shortdrama/episode/(\d+)$")).Success && FindDrama(m.Groups[1].Value) != null)
            Page(resp, new { });
        else
            resp.StatusCode = 404;
    }

    private CatalogDrama? FindDrama(string? id) => catalog.Dramas.FirstOrDefault(d => d.Id == id);

    private (CatalogVideo Video, CatalogDrama? Drama)? FindVideo(string? id)
    {
        foreach (var d in catalog.Dramas)
            if (d.Episodes.FirstOrDefault(e => e.Id == id) is { } e) return (e, d);
        return catalog.Videos.FirstOrDefault(v => v.Id == id) is { } v ? (v, null) : null;
    }

    private (List<T> Items, bool HasMore, string Cursor) Page<T>(List<T> all, NameValueCollection q)
    {
        int.TryParse(q["cursor"], out var from);
        var count = int.TryParse(q["count"], out var c) && c > 0 ? Math.Min(c, catalog.PageSize) : catalog.PageSize;
        var items = all.Skip(from).Take(count).ToList();
        return (items, from + items.Count < all.Count, (from + items.Count).ToString());
    }

    private void DramaList(HttpListenerResponse resp, List<CatalogDrama> all, NameValueCollection q)
    {
        var (items, more, next) = Page(all, q);
        Json(resp, new { statusCode = 0, hasMore = more, cursor = next, dramaList = items.Select(DramaNode) });
    }

    private object DramaNode(CatalogDrama d) => new
    {
        dramaID = d.Id, dramaName = d.Name, numVideos = d.Episodes.Count, numWatched = d.NumWatched,
        createTime = d.CreateTime, description = d.Description, isLimitedFree = d.IsLimitedFree, language = d.Language,
        cover = d.CoverFile == null ? null : new { urlList = new[] { $"{Origin}/cover/{d.Id}.jpg" } },
    };

    private object ItemNode(CatalogVideo v, CatalogDrama? d) => new
    {
        id = v.Id, desc = v.Desc, createTime = v.CreateTime, author = new { uniqueId = v.Author },
        drama = d == null ? null : new { dramaID = d.Id, episode = d.Episodes.IndexOf(v) + 1 },
        video = new
        {
            duration = v.Duration,
            formats = v.Formats.Select(f => new { id = f.Id, url = $"{Origin}/media/{v.Id}/{f.Id}", width = f.Width, height = f.Height, vcodec = f.VCodec }),
            subtitles = v.Subtitles.Keys.Select(lang => new { language = lang, url = $"{Origin}/subtitle/{v.Id}/{lang}" }),
        },
    };

    /// <summary>An HTML page carrying its data the way TikTok's pages do.</summary>
    private static void Page(HttpListenerResponse resp, object scope)
    {
        var data = JsonSerializer.Serialize(new Dictionary<string, object> { ["__DEFAULT_SCOPE__"] = scope });
        Write(resp, Encoding.UTF8.GetBytes(
            $"<!DOCTYPE html><html><body><script id=\"__UNIVERSAL_DATA_FOR_REHYDRATION__\" type=\"application/json\">{data}</script></body></html>"),
            "text/html; charset=utf-8");
    }

    /// <summary>A format's media file, sent at its <see cref="CatalogFormat.BytesPerSecond"/>.</summary>
    private static void Media(HttpListenerResponse resp, CatalogFormat format)
    {
        // Both branches send the whole file with status 200 and ignore any Range header, unlike
        // TikTok's media servers, which answer byte-range requests.
        if (format.BytesPerSecond <= 0) { File(resp, format.File, "video/mp4"); return; }
        var bytes = System.IO.File.ReadAllBytes(format.File);
        resp.ContentType = "video/mp4";
        resp.ContentLength64 = bytes.Length;
        var chunk = Math.Max(1, format.BytesPerSecond / 10);
        for (var at = 0; at < bytes.Length; at += chunk)
        {
            resp.OutputStream.Write(bytes, at, Math.Min(chunk, bytes.Length - at));
            resp.OutputStream.Flush();
            Thread.Sleep(100);
        }
    }

    private static void File(HttpListenerResponse resp, string path, string type)
        => Write(resp, System.IO.File.ReadAllBytes(path), type);
}
