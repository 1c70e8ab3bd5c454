/*
 * Turns pasted text into a deduplicated list of dramas. ExpandAsync splits the text into tokens
 * and either reads bare ids from the whole text or, once any token looks like a link, expands each
 * token on its own. MergeParallelAsync runs up to four tokens at a time, each into its own
 * ExpandResult bucket, then merges the buckets in input order through one shared seen set, so the
 * first occurrence of a drama id wins. Id tokens go through AddIdAsync and links through
 * ExpandUrlAsync, which rewrites hosts, follows short links and recurses on the URL it lands on,
 * and every page call passes through NavAsync one at a time.
 */
using System.Text.RegularExpressions;
using DaltaNex.Models;

namespace DaltaNex.Services;

public sealed class LinkResolver
{
    /// <summary>
    /// Used for lookups that need a loaded page; every call on it here is wrapped in NavAsync.
    /// </summary>
    private readonly ITikTokPage _page;

    /// <summary>Links are opened through <paramref name="page"/> where plain lookups fall short.</summary>
    public LinkResolver(ITikTokPage page) => _page = page;

    /// <summary>
    /// Whitespace, commas and semicolons split pasted text into tokens, so "a, b; c" gives three
    /// tokens.
    /// </summary>
    static readonly char[] TokenSeparators = { '\n', '\r', '\t', ' ', ',', ';' };

    /// <summary>
    /// Applies the same per-token LooksLikeUrl test that ExpandAsync uses to choose link mode.
    /// </summary>
    public static bool HasLink(string text)
        => !string.IsNullOrWhiteSpace(text) && text.Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries).Any(LooksLikeUrl);

    /// <summary>
    /// Result of one expansion; it also serves as the per-item bucket that MergeParallelAsync folds
    /// into the caller's result.
    /// </summary>
    public sealed class ExpandResult
    {
        public List<CartDrama> Dramas { get; } = new();
        public bool AnyLink { get; set; }
        public bool AnyProfile { get; set; }
        /// <summary>
        /// Inputs that could not be resolved, plus one for each work item that threw.
        /// </summary>
        public int Failed { get; set; }
        public int NotTikTok { get; set; }
        /// <summary>
        /// First non-TikTok host seen, kept for a message; later ones never overwrite it.
        /// </summary>
        public string? NotTikTokHost { get; set; }
    }

    public async Task<ExpandResult> ExpandAsync(string text, IProgress<string>? log = null, CancellationToken ct = default)
    {
        var res = new ExpandResult();
        if (string.IsNullOrWhiteSpace(text)) return res;
        var tokens = text.Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries);
        var seen = new HashSet<string>();

        // With no link-like token at all, ids are parsed from the whole text rather than token by
        // token.
        if (!tokens.Any(LooksLikeUrl))
        {
            var ids = Resolver.ParseDramaIds(text);
            await MergeParallelAsync(res, seen, ids.Count,
                (i, bucket, bucketSeen) => AddIdAsync(ids[i], bucket, bucketSeen, log, ct), ct);
            return res;
        }

        res.AnyLink = true;
        await MergeParallelAsync(res, seen, tokens.Length, (i, bucket, bucketSeen) =>
        {
            string t = tokens[i];
            // Tokens that are neither link-like nor a drama id are skipped and are not counted as
            // failures.
            return LooksLikeUrl(t) ? ExpandUrlAsync(t, bucket, bucketSeen, log, ct)
                : Resolver.ParseDramaId(t) is { } dramaId ? AddIdAsync(dramaId, bucket, bucketSeen, log, ct) : Task.CompletedTask;
        }, ct);
        return res;
    }

    /// <summary>
    /// Fan out independent work (separate dramas, a profile scan's candidate list).
    /// Merge walks buckets in order so output still follows the input order rather
    /// than completion order.
    /// </summary>
    static async Task MergeParallelAsync(ExpandResult res, HashSet<string> seen, int count,
        Func<int, ExpandResult, HashSet<string>, Task> work, CancellationToken ct)
    {
        // One bucket per index; a slot stays null only if its work throws, and the merge counts it
        // as one failure.
        var buckets = new ExpandResult[count];
        // Caps concurrent work items at four.
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(Enumerable.Range(0, count).Select(async i =>
        {
            await gate.WaitAsync(ct);
            // Each item gets a fresh bucket and seen set, so parallel items share no state, and
            // the bucket is stored only after its work completes.
            try { var bucket = new ExpandResult(); await work(i, bucket, new HashSet<string>()); buckets[i] = bucket; }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            finally { gate.Release(); }
        }));
        // Walking buckets by index keeps input order, and the shared seen set drops duplicates
        // across items, keeping the earliest one.
        foreach (var bucket in buckets)
        {
            if (bucket == null) { res.Failed++; continue; }
            res.Failed += bucket.Failed; res.NotTikTok += bucket.NotTikTok;
            res.NotTikTokHost ??= bucket.NotTikTokHost;
            if (bucket.AnyProfile) res.AnyProfile = true;
            foreach (var d in bucket.Dramas) Add(res, seen, d);
        }
    }

    /// <summary>Serializes every navigation of the page.</summary>
    static readonly SemaphoreSlim NavGate = new(1, 1);

    /// <summary>
    /// NavGate is static, so page calls from every resolver instance run one after another.
    /// </summary>
    static async Task<T> NavAsync<T>(Func<Task<T>> call)
    {
        await NavGate.WaitAsync();
        try { return await call(); }
        finally { NavGate.Release(); }
    }

    /// <summary>Drama id first, then the video-id lookups.</summary>
    async Task AddIdAsync(string id, ExpandResult res, HashSet<string> seen, IProgress<string>? log, CancellationToken ct)
    {
        // Returns early for an id already collected in this seen set.
        if (seen.Contains(id)) return;
        // The chain is a direct drama-id check, then the video-id lookup through Resolver, then a
        // page navigation; a failure is counted only when all three come up empty.
        if (await Resolver.IsDramaIdAsync(id, ct)) { Add(res, seen, Bare(id)); return; }
        log?.Report($"Looking up {id}…");
        var fromVideo = await Resolver.AwemeToDramaIdAsync(id, ct);
        if (fromVideo != null) { Add(res, seen, Bare(fromVideo)); return; }
        var via = await NavAsync(() => _page.VideoToDramaIdAsync(id, null, ct));
        if (via != null) Add(res, seen, Bare(via)); else res.Failed++;
    }

    async Task ExpandUrlAsync(string text, ExpandResult res, HashSet<string> seen, IProgress<string>? log, CancellationToken ct)
    {
        // Strips trailing punctuation that pasting leaves behind, so a link followed by ")." loses
        // those two characters.
        text = text.Trim().TrimEnd('.', ',', ')', ']', '}', '"', '\'', '>');
        var u = TikTokUrls.Parse(text);
        // Anything TikTokUrls.Parse rejects counts as not TikTok, and its host is kept for the
        // message.
        if (u == null) { res.NotTikTok++; res.NotTikTokHost ??= TikTokUrls.HostForMessage(text); return; }
        // shortdrama.tiktok.com is rewritten to www — same episode ids
        if (string.Equals(TikTokUrls.SafeIdnHost(u), "shortdrama.tiktok.com", StringComparison.OrdinalIgnoreCase))
            u = new UriBuilder(u) { Host = "www.tiktok.com" }.Uri;
        string url = u.AbsoluteUri, path = u.AbsolutePath;

        if (IsShortLink(u))
        {
            log?.Report("Resolving short link…");
            // follow the redirect first
            var redirected = TikTokUrls.Parse(await Resolver.FollowShortLinkAsync(url, ct));
            // Recurses only when the redirect lands somewhere other than a short link, so a chain
            // of short links can't loop.
            if (redirected != null && !IsShortLink(redirected)) { await ExpandUrlAsync(redirected.AbsoluteUri, res, seen, log, ct); return; }
            // fall back to loading the page
            var (id, finalUrl) = await NavAsync(() => _page.NavResolveVideoAsync(url, ct));
            if (id != null) { Add(res, seen, Bare(id)); return; }
            var landed = TikTokUrls.Parse(finalUrl);
            // The same guard as above keeps the landing URL from looping back into this branch.
            if (landed != null && !IsShortLink(landed)) { await ExpandUrlAsync(landed.AbsoluteUri, res, seen, log, ct); return; }
            res.Failed++;
            return;
        }
        // canonical episode url
        var m = Regex.Match(path, @"/shortdrama/episode/(\d+)");
        // The episode id comes straight from the path; for example, /shortdrama/episode/123 gives
        // 123.
        if (m.Success) { Add(res, seen, Bare(m.Groups[1].Value)); return; }

        // PineDrama share page
        if (IsPineDramaHost(u))
        {
            log?.Report("Resolving PineDrama link…");
            var (id, canon) = await NavAsync(() => _page.NavResolveVideoAsync(url, ct));
            if (id != null) { Add(res, seen, Bare(id)); return; }
            var canonical = TikTokUrls.Parse(canon);
            // Recursion needs a different URL on a non-PineDrama host, so a page that resolves to
            // itself stops here.
            if (canonical != null && canonical.AbsoluteUri != url && !IsPineDramaHost(canonical))
            { await ExpandUrlAsync(canonical.AbsoluteUri, res, seen, log, ct); return; }
            res.Failed++;
            return;
        }
        // Matches /video/123 or /photo/123 and takes the digits as the video id.
        var vid = Regex.Match(path, @"/(?:video|photo)/(\d+)");
        if (vid.Success)
        {
            log?.Report("Finding the drama for this video…");
            var fromVideo = await Resolver.AwemeToDramaIdAsync(vid.Groups[1].Value, ct);
            if (fromVideo != null) { Add(res, seen, Bare(fromVideo)); return; }
            // The original URL is passed here, whereas AddIdAsync passes null.
            var via = await NavAsync(() => _page.VideoToDramaIdAsync(vid.Groups[1].Value, url, ct));
            if (via != null) Add(res, seen, Bare(via)); else res.Failed++;
            return;
        }
        // @handle profile
        var profile = Regex.Match(path, @"^/@([A-Za-z0-9_.\-]+)");
        // Profiles are scanned only on tiktok.com hosts, not on tiktokw.us.
        if (profile.Success && TikTokUrls.IsCookieHost(TikTokUrls.SafeIdnHost(u)))
        {
            string handle = profile.Groups[1].Value;
            log?.Report($"Scanning @{handle} for dramas…");
            var list = await NavAsync(() => _page.ScanProfileAsync(handle, log, ct));
            // An empty scan counts as one failure; dramas the scan does return are added as
            // returned, not as Bare entries.
            if (list.Count > 0)
            {
                res.AnyProfile = true;
                foreach (var d in list) Add(res, seen, d);
            }
            else res.Failed++;
            return;
        }

        // As a last resort, a drama id is pulled from the whole URL and run through the id lookup
        // chain.
        var dramaId = Resolver.ParseDramaId(url);
        if (dramaId != null) await AddIdAsync(dramaId, res, seen, log, ct);
        else res.Failed++;
    }

    // ---- helpers ----

    static void Add(ExpandResult res, HashSet<string> seen, CartDrama d)
    {
        // HashSet.Add returns false for an id already present, so the first entry for each id
        // wins.
        if (seen.Add(d.DramaId)) res.Dramas.Add(d);
    }

    /// <summary>
    /// Builds an entry carrying only the id, named "Drama " plus the id; for example, id 123 gives
    /// "Drama 123".
    /// </summary>
    static CartDrama Bare(string id) => new() { DramaId = id, Name = "Drama " + id };

    /// <summary>
    /// This is a loose substring test: any token containing either root anywhere, or starting with
    /// http(s), counts, and ExpandUrlAsync does the real checks.
    /// </summary>
    static bool LooksLikeUrl(string t)
        => t.Contains("tiktok.com", StringComparison.OrdinalIgnoreCase)
        || t.Contains("tiktokw.us", StringComparison.OrdinalIgnoreCase)
        || t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    static bool IsShortLink(Uri u)
    {
        string h = (TikTokUrls.SafeIdnHost(u) ?? "").ToLowerInvariant();
        // A short link is a vm. or vt. host, or any path starting with /t/.
        return h is "vm.tiktok.com" or "vt.tiktok.com" || u.AbsolutePath.StartsWith("/t/", StringComparison.OrdinalIgnoreCase);
    }

    // PineDrama pages live on both .tiktokw.us and shortdrama.tiktok.com.
    static bool IsPineDramaHost(Uri u)
    {
        // The trailing dot is trimmed so that a fully qualified host such as "tiktokw.us." still
        // matches.
        string h = (TikTokUrls.SafeIdnHost(u) ?? "").TrimEnd('.').ToLowerInvariant();
        return h is "shortdrama.tiktok.com" or "tiktokw.us"
            || h.EndsWith(".tiktokw.us", StringComparison.Ordinal);
    }
}
