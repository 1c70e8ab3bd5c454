/*
 * Serves the catalog screens and the drama dialog from TikTok. Browse, ranking and latest pages go
 * through CatalogStageService and the page, and search goes through SearchService. Pasted links go
 * through LinkResolver, with direct page fetches for single videos and profiles. Details and
 * quality tiers come from the resolver and the download engine. Card and VideoOf turn engine
 * models and item JSON into presentation cards. Failures that point to a missing TikTok login are
 * rethrown as SignInNeededException, and cover bytes come over one shared HttpClient.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DaltaNex.Models;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>The catalog and the drama dialog's details, from TikTok through the page and the engine.</summary>
internal sealed class EngineCatalog(ITikTokPage page, Resolver resolver, DownloadEngine engine, string coverFolder, Action<string> log)
    : ICatalogService, IDramaDetails
{
    /// <summary>
    /// Static, so every cover download reuses one client and its connections; each request gives up
    /// after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Splits pasted text into separate links or numbers on whitespace, commas and semicolons.
    /// </summary>
    private static readonly char[] Separators = { '\n', '\r', '\t', ' ', ',', ';' };
    private readonly LinkResolver _links = new(page);

    /// <inheritdoc/>
    public IReadOnlyList<FilterRow> Filters { get; } = new[]
    {
        new FilterRow("shelf", "Shelf", new[]
        {
            new FilterChoice(nameof(CatalogShelf.All), "All"), new FilterChoice(nameof(CatalogShelf.Trending), "Trending"),
            new FilterChoice(nameof(CatalogShelf.NewReleases), "New releases"), new FilterChoice(nameof(CatalogShelf.Latest), "Latest"),
        }),
        new FilterRow("region", "Region", new[]
        {
            new FilterChoice("auto", "My region"), new FilterChoice("od:US", "US"), new FilterChoice("od:UK", "UK"),
            new FilterChoice("od:CA", "Canada"), new FilterChoice("od:AU", "Australia"), new FilterChoice("od:PH", "Philippines"),
        }),
    };

    /// <inheritdoc/>
    public string CoverFolder => coverFolder;

    /// <inheritdoc/>
    public Task<CardPage> BrowseAsync(IReadOnlyDictionary<string, string> filters, string? cursor, CancellationToken ct)
    {
        // A missing or unknown shelf falls back to All, since the parse is case-sensitive:
        // "Trending" parses, "trend" gives All. A missing region becomes "auto".
        var shelf = Enum.TryParse<CatalogShelf>(filters.GetValueOrDefault("shelf"), out var s) ? s : CatalogShelf.All;
        var region = filters.GetValueOrDefault("region") ?? "auto";
        // What Browse shows is remembered as the engine's settings name it.
        AppSettings.Current.BrowseShelf = shelf.ToString();
        AppSettings.Current.BrowseRegion = region;
        // Settings are saved before the shelf is fetched, so the choice is kept even if the
        // request fails.
        AppSettings.Save();
        return ShelfAsync(shelf, region, cursor, ct);
    }

    /// <inheritdoc/>
    public Task<CardPage> RankingAsync(string? cursor, CancellationToken ct) => ShelfAsync(CatalogShelf.Trending, "auto", cursor, ct);

    /// <inheritdoc/>
    public Task<CardPage> LatestAsync(string? cursor, CancellationToken ct) => ShelfAsync(CatalogShelf.Latest, "auto", cursor, ct);

    private async Task<CardPage> ShelfAsync(CatalogShelf shelf, string region, string? cursor, CancellationToken ct)
    {
        // A null cursor means the first page and is sent as "0"; the next cursor returned is
        // handed back unchanged.
        var (dramas, next) = await CatalogStageService.ShelfAsync(page, shelf, region, cursor ?? "0", ct);
        return new CardPage(dramas.Select(Card).ToList(), next);
    }

    /// <inheritdoc/>
    public async Task<CardPage> SearchAsync(string keyword, string? cursor, CancellationToken ct)
    {
        // TikTok's search gives one page.
        if (cursor is not null) return new CardPage(Array.Empty<DramaCard>(), null);
        // WaitAsync only stops waiting when ct fires, because the search itself gets no token.
        // NotLoggedInException becomes SignInNeededException with the same message.
        try { return new CardPage((await new SearchService(page).SearchAsync(keyword).WaitAsync(ct)).Select(Card).ToList(), null); }
        catch (SearchService.NotLoggedInException ex) { throw new SignInNeededException(ex.Message); }
    }

    /// <inheritdoc/>
    public async Task<LinkFinding> FindAsync(string text, IProgress<string>? progress, CancellationToken ct)
    {
        // For example, "123 456, 789" gives three tokens. They are looked up separately only if
        // one of them is a link; otherwise the whole text is a single lookup.
        var tokens = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        // Without a link, the text's drama numbers are looked up as one.
        var asked = tokens.Any(t => TikTokUrls.Parse(t) is not null || t.Contains("://", StringComparison.Ordinal)) ? tokens : new[] { text };
        // At most four lookups run at once. The semaphore is disposed only after WhenAll has seen
        // every lookup end.
        using var turns = new SemaphoreSlim(4);
        var found = await Task.WhenAll(asked.Select(async token =>
        {
            // The wait sits outside the try, so a cancelled wait never reaches the Release in
            // finally and can't release a slot it never took.
            await turns.WaitAsync(ct);
            try { return await FindOneAsync(token, progress, ct); }
            // A link whose lookup throws counts as one that failed, so the others keep what they found.
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Cancellation is not caught, so a cancelled FindAsync throws out of WhenAll
                // instead of counting failures.
                log($"Links: {token} couldn't be read: {ex.Message}");
                return new LinkFinding(Array.Empty<DramaCard>(), Array.Empty<VideoCard>(), Array.Empty<ProfileCard>()) { Failed = 1 };
            }
            finally { turns.Release(); }
        }));
        var dramas = new List<DramaCard>();
        var videos = new List<VideoCard>();
        var profiles = new List<ProfileCard>();
        int failed = 0, foreign = 0;
        string? foreignHost = null;
        foreach (var one in found)
        {
            // Cards are merged by Id with the first one kept, so a drama named by two links shows
            // once.
            dramas.AddRange(one.Dramas.Where(d => dramas.All(x => x.Id != d.Id)));
            videos.AddRange(one.Videos.Where(v => videos.All(x => x.Id != v.Id)));
            profiles.AddRange(one.Profiles.Where(p => profiles.All(x => x.Id != p.Id)));
            failed += one.Failed;
            foreign += one.Foreign;
            // Foreign adds up across all tokens, but only the first host reported is kept.
            foreignHost ??= one.ForeignHost;
        }
        // Sign-in is asked for only when nothing at all was found, something failed and no login
        // is stored; partial results come back as they are.
        if (dramas.Count + videos.Count + profiles.Count == 0 && failed > 0 && !CookieStore.IsLoggedIn())
            throw new SignInNeededException("Log in to TikTok to find what these links lead to.");
        // Dramas are enriched all at once with no four-at-a-time cap. WhenAll keeps their order.
        var cards = await Task.WhenAll(dramas.Select(d => EnrichAsync(d, ct)));
        return new LinkFinding(cards, videos, profiles) { Failed = failed, Foreign = foreign, ForeignHost = foreignHost };
    }

    /// <summary>What one link (or a text of drama numbers) leads to.</summary>
    private async Task<LinkFinding> FindOneAsync(string token, IProgress<string>? progress, CancellationToken ct)
    {
        // The link resolver gives dramas and a failure count. The video and profile checks below
        // can each turn one of those failures into a card.
        var res = await _links.ExpandAsync(token, progress, ct);
        var dramas = res.Dramas.Select(Card).ToList();
        var videos = new List<VideoCard>();
        var profiles = new List<ProfileCard>();
        var failed = res.Failed;
        if (TikTokUrls.Parse(token) is { } url)
        {
            // A /video/ or /photo/ path is tried as a standalone video only when the resolver
            // reported a failure. For example, "/@a/video/123" yields id "123". Finding the video
            // takes one failure back off.
            if (Regex.Match(url.AbsolutePath, @"/(?:video|photo)/(\d+)") is { Success: true } video && failed > 0
                && await VideoAsync(video.Groups[1].Value, ct) is { } card)
            {
                videos.Add(card);
                failed--;
            }
            else if (Regex.Match(url.AbsolutePath, @"^/@([A-Za-z0-9_.\-]+)/?$") is { Success: true } handle
                     && await ProfileAsync(handle.Groups[1].Value, ct) is { } profile)
            {
                // A profile can be found even when the resolver didn't fail, so the count is
                // lowered only while above zero.
                profiles.Add(profile);
                if (failed > 0) failed--;
            }
        }
        return new LinkFinding(dramas, videos, profiles) { Failed = failed, Foreign = res.NotTikTok, ForeignHost = res.NotTikTokHost };
    }

    /// <summary>A drama the links named by number alone, with its details read.</summary>
    private async Task<DramaCard> EnrichAsync(DramaCard card, CancellationToken ct)
    {
        // A card that already has a cover and a positive episode count is returned as is.
        // Otherwise the resolver fills in its details, and any failure except cancellation is
        // logged and the bare card kept.
        if (card.CoverUrl is not null && card.Episodes > 0) return card;
        try { return Card(await resolver.ResolveAsync(card.Id, ct)); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log($"Links: drama {card.Id} couldn't be read: {ex.Message}");
            return card;
        }
    }

    /// <summary>A video of no drama; null when it is a drama's, or isn't there.</summary>
    private async Task<VideoCard?> VideoAsync(string id, CancellationToken ct)
    {
        // Parse gives null for a blank or non-JSON body, and the using accepts null.
        using var doc = Parse(await page.FetchAsync(Resolver.ItemDetailUrl(id), ct));
        // An item whose raw JSON yields a drama id belongs to a drama, so it is not offered as a
        // loose video.
        if (doc is null || !doc.RootElement.TryGetProperty("itemInfo", out var info) || !info.TryGetProperty("itemStruct", out var item)
            || Resolver.ExtractDramaId(item.GetRawText()) is not null)
            return null;
        return VideoOf(item);
    }

    /// <summary>A creator's profile with its videos; null when there is none.</summary>
    private async Task<ProfileCard?> ProfileAsync(string handle, CancellationToken ct)
    {
        // The handle is escaped before it goes into the URL path.
        var html = await page.FetchAsync("https://www.tiktok.com/@" + Uri.EscapeDataString(handle), ct);
        // The page's state is JSON inside a script tag. Singleline lets .*? span lines, and the
        // lazy match stops at the first closing tag.
        var m = Regex.Match(html, "<script id=\"__UNIVERSAL_DATA_FOR_REHYDRATION__\"[^>]*>(.*?)</script>", RegexOptions.Singleline);
        using var scope = m.Success ? Parse(m.Groups[1].Value) : null;
        if (scope is null || !scope.RootElement.TryGetProperty("__DEFAULT_SCOPE__", out var s) || !s.TryGetProperty("webapp.user-detail", out var detail)
            || !detail.TryGetProperty("userInfo", out var info) || !info.TryGetProperty("user", out var user))
            return null;
        var secUid = Text(user, "secUid");
        var videos = new List<VideoCard>();
        var cursor = "0";
        // At most 50 pages of 30 items are asked for, so at most 1500 items. Without a secUid no
        // page is asked for at all.
        for (var turn = 0; turn < 50 && secUid.Length > 0; turn++)
        {
            using var list = Parse(await page.FetchAsync(
                $"https://www.tiktok.com/api/post/item_list/?secUid={Uri.EscapeDataString(secUid)}&cursor={cursor}&count=30", ct));
            if (list is null || !list.RootElement.TryGetProperty("itemList", out var items) || items.ValueKind != JsonValueKind.Array) break;
            // Drama episodes are skipped, and an id already collected isn't added again.
            videos.AddRange(items.EnumerateArray().Where(i => Resolver.ExtractDramaId(i.GetRawText()) is null).Select(VideoOf)
                .Where(v => videos.All(x => x.Id != v.Id)));
            var next = Text(list.RootElement, "cursor");
            // Stops on an empty page, on hasMore not being true, on no cursor, or on a cursor that
            // didn't move. The last case keeps a repeating response from running to the 50-page
            // cap.
            if (items.GetArrayLength() == 0 || !(list.RootElement.TryGetProperty("hasMore", out var more) && more.ValueKind == JsonValueKind.True)
                || next.Length == 0 || next == cursor) break;
            cursor = next;
        }
        // A profile with no loose videos counts as not found.
        if (videos.Count == 0) return null;
        // When uniqueId is empty, the handle taken from the link is used instead.
        var uniqueId = Text(user, "uniqueId") is { Length: > 0 } u ? u : handle;
        return new ProfileCard("@" + uniqueId, "@" + uniqueId, Text(user, "nickname"), uniqueId)
        {
            AvatarUrl = Text(user, "avatarThumb") is { Length: > 0 } avatar ? avatar : null,
            Videos = videos,
        };
    }

    private static VideoCard VideoOf(JsonElement item)
    {
        // Duration is read in whole seconds. For example, 125 formats as "2:05", while zero or a
        // missing duration leaves the length empty.
        var seconds = item.TryGetProperty("video", out var v) && v.TryGetProperty("duration", out var d) && d.TryGetInt32(out var n) ? n : 0;
        return new VideoCard(Text(item, "id"), Text(item, "desc"),
            item.TryGetProperty("author", out var a) ? Text(a, "uniqueId") : "", seconds > 0 ? $"{seconds / 60}:{seconds % 60:00}" : "")
        {
            CoverUrl = v.ValueKind == JsonValueKind.Object && Text(v, "cover") is { Length: > 0 } cover ? cover : null,
            Plays = item.TryGetProperty("stats", out var st) && st.TryGetProperty("playCount", out var p) && p.TryGetInt64(out var plays) ? plays : 0,
        };
    }

    /// <inheritdoc/>
    public async Task<byte[]> CoverAsync(string url, CancellationToken ct) => await Http.GetByteArrayAsync(TikTokUrls.ForRequest(url), ct);

    /// <inheritdoc/>
    public async Task<DramaDetails> DetailsAsync(string dramaId, CancellationToken ct)
    {
        Drama drama;
        // Without a stored login, an InvalidOperationException from the resolver becomes a sign-in
        // request; with a login it propagates unchanged.
        try { drama = await resolver.ResolveAsync(dramaId, ct); }
        catch (InvalidOperationException ex) when (!CookieStore.IsLoggedIn()) { throw new SignInNeededException(ex.Message); }
        return new DramaDetails(Card(drama), drama.Episodes.Select(e => new EpisodeInfo(e.Number, e.Id)).ToList());
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<QualityOffer>> QualitiesAsync(IReadOnlyList<string> episodeIds, CancellationToken ct)
    {
        // The first, middle and last episodes stand for the drama.
        var sample = new[] { 0, episodeIds.Count / 2, episodeIds.Count - 1 }.Where(i => i >= 0).Distinct().Select(i => episodeIds[i]);
        // Tiers are asked for the sampled episodes in parallel. For example, 10 ids sample indexes
        // 0, 5 and 9, and 2 ids sample 0 and 1 after Distinct.
        var tiers = (await Task.WhenAll(sample.Select(id => engine.QueryTiersAsync(id, ct)))).SelectMany(t => t);
        // Offers are grouped by height, each saying whether any sample had HEVC or H.264 at that
        // height, listed highest first.
        return tiers.GroupBy(t => t.Height).Select(g => new QualityOffer(g.Key, g.Any(t => t.Hevc), g.Any(t => t.H264)))
            .OrderByDescending(o => o.Height).ToList();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> SubtitlesAsync(string episodeId, CancellationToken ct)
        => await SubtitleService.GetLangsAsync(episodeId, ct);

    /// <summary>
    /// Both Card overloads map the same fields. A CreateTime of zero or less means unknown and
    /// leaves Created null.
    /// </summary>
    internal static DramaCard Card(CartDrama d) => new(d.DramaId, d.Name)
    {
        CoverUrl = d.CoverUrl, Episodes = d.NumVideos, Views = d.NumWatched, Language = d.Language, Synopsis = d.Description,
        Created = d.CreateTime > 0 ? DateTimeOffset.FromUnixTimeSeconds(d.CreateTime) : null, IsFreeNow = d.IsLimitedFree,
    };

    internal static DramaCard Card(Drama d) => new(d.DramaId, d.Name)
    {
        CoverUrl = d.CoverUrl, Episodes = d.NumVideos, Views = d.NumWatched, Language = d.Language, Synopsis = d.Description,
        Created = d.CreateTime > 0 ? DateTimeOffset.FromUnixTimeSeconds(d.CreateTime) : null, IsFreeNow = d.IsLimitedFree,
    };

    /// <summary>
    /// A string comes back as is and a number as its raw JSON text, so numeric ids keep their
    /// digits. Anything else, a missing property or a non-object gives an empty string.
    /// </summary>
    private static string Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
            : "";

    /// <summary>
    /// Null for a blank or unparsable body, so callers treat a bad response as nothing found.
    /// </summary>
    private static JsonDocument? Parse(string body)
    {
        try { return string.IsNullOrWhiteSpace(body) ? null : JsonDocument.Parse(body); }
        catch (JsonException) { return null; }
    }
}
