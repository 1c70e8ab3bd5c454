/*
 * Drives the Browse, Latest and Links pages and the cover loader through an AppRig started on the
 * shared StandIns fixture, reading every page value through rig.Ui so the pages are touched only
 * by the rig's UI runner. The constructor first adds drama E and a creator's video to the
 * fixture's catalog. The Browse and Latest orders and the Links counts therefore include them.
 * Tests that sign in clear CookieStore at the end, because the cookie jar is global and other
 * tests expect to start signed out.
 */
using System.Reflection;
using DaltaNex.Bridge;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Discover;
using DaltaNex.Services;
using DaltaNex.Stubs;
using static DaltaNex.Tests.StandIns;

namespace DaltaNex.Tests;

/// <summary>Browse, Latest, Links and the covers, over EngineHost's catalog on the TikTok stand-in.</summary>
[Collection(StandIns.Name)]
public sealed class DiscoverTests
{
    /// <summary>A drama newer and more watched than the others, and a creator's video of no drama.</summary>
    public const string E = "7400000000000000005", MakersVideo = "7420000000000000002";

    private readonly StandIns _tiktok;

    public DiscoverTests(StandIns tiktok)
    {
        _tiktok = tiktok;
        // Every test instance shares one fixture, so this runs for each test, and the guard in
        // AddExtras keeps the catalog from growing.
        AddExtras(tiktok);
    }

    /// <summary>Adds drama E and the creator's video to the stand-ins' catalog, once.</summary>
    internal static void AddExtras(StandIns tiktok)
    {
        // DownloadsTests also calls AddExtras on the same fixture. Finding E already present means
        // both extras are in, so nothing is added twice.
        if (tiktok.Catalog.Dramas.Any(d => d.Id == E)) return;
        tiktok.Catalog.Dramas.Add(new CatalogDrama
        {
            Id = E, Name = "Harbor Lights", NumWatched = 5_000_000, CreateTime = 1_760_000_000,
            Episodes = { tiktok.Episode("7450000000000000001") },
        });
        var video = tiktok.Episode(MakersVideo);
        video.Author = "maker";
        tiktok.Catalog.Videos.Add(video);
    }

    /// <summary>
    /// Projects a feed's cards to their titles inside rig.Ui.Get. Assertions then compare plain
    /// string arrays instead of reading the feed from the test's thread.
    /// </summary>
    private static Task<string[]> Titles(AppRig rig, Func<CardFeed> feed) => rig.Ui.Get(() => feed().Cards.Select(c => c.Title).ToArray());

    [Fact]
    public async Task BrowsePagesThroughAShelfAndItsChips()
    {
        using var rig = await AppRig.StartAsync(_tiktok);
        await rig.Ui.Run(rig.Browse.ActivateAsync);
        Assert.Equal(new[] { "Moonlit Vows", "Ocean Heart" }, await Titles(rig, () => rig.Browse.Feed));
        // The first page holds only two cards. LoadMoreAsync is repeated until AtEnd, so the full
        // list below also includes Harbor Lights, added by AddExtras.
        while (!await rig.Ui.Get(() => rig.Browse.Feed.AtEnd))
            await rig.Ui.Run(() => rig.Browse.Feed.LoadMoreAsync());
        Assert.Equal(new[] { "Moonlit Vows", "Ocean Heart", "Moon River Bride", "Slow Burn", "Harbor Lights" }, await Titles(rig, () => rig.Browse.Feed));

        // Picking the Trending shelf counts as a filter and is stored in
        // AppSettings.Current.BrowseShelf. Harbor Lights comes first because E has the highest
        // NumWatched.
        await rig.Ui.Run(() => { rig.Browse.Pick("shelf", nameof(CatalogShelf.Trending)); return rig.Browse.Feed.EnsureLoadedAsync(); });
        Assert.Equal("Harbor Lights", (await Titles(rig, () => rig.Browse.Feed))[0]);
        Assert.True(await rig.Ui.Get(() => rig.Browse.AnyFilterSet));
        Assert.Equal(nameof(CatalogShelf.Trending), AppSettings.Current.BrowseShelf);

        // ResetFilters brings back the default order and clears AnyFilterSet. EnsureLoadedAsync is
        // needed to refill the feed after the reset.
        await rig.Ui.Run(() => { rig.Browse.ResetFilters(); return rig.Browse.Feed.EnsureLoadedAsync(); });
        Assert.Equal("Moonlit Vows", (await Titles(rig, () => rig.Browse.Feed))[0]);
        Assert.False(await rig.Ui.Get(() => rig.Browse.AnyFilterSet));
    }

    [Fact]
    public async Task SearchListsTheKeywordsDramasOrAsksToLogIn()
    {
        using var rig = await AppRig.StartAsync(_tiktok);
        SignIn();
        await rig.Ui.Run(() => { rig.Browse.Search("moon"); return rig.Browse.Feed.EnsureLoadedAsync(); });
        // Only the two titles containing "moon" match. SearchNote counts them as "2 dramas found".
        Assert.Equal(new[] { "Moonlit Vows", "Moon River Bride" }, await Titles(rig, () => rig.Browse.Feed));
        Assert.Equal(("Results for “moon”", true, "2 dramas found"),
            await rig.Ui.Get(() => (rig.Browse.Title, rig.Browse.IsSearching, rig.Browse.SearchNote)));

        // Without a session, the same kind of search yields the log-in message, with its action
        // label, instead of results.
        CookieStore.Clear();
        await rig.Ui.Run(() => { rig.Browse.Search("moonlit"); return rig.Browse.Feed.EnsureLoadedAsync(); });
        var message = await rig.Ui.Get(() => rig.Browse.Message);
        Assert.Equal(("Log in to TikTok", "Log in"), (message?.Title, message?.ActionLabel));

        // A pasted link isn't searched: the page offers Links; Clear goes back to the chips.
        await rig.Ui.Run(() => { rig.Browse.Search("https://www.tiktok.com/@maker"); return Task.CompletedTask; });
        // A link in the search box sets ShowsLinkHint and leaves IsSearching false, so no search
        // request is made.
        Assert.Equal((true, false), await rig.Ui.Get(() => (rig.Browse.ShowsLinkHint, rig.Browse.IsSearching)));
        await rig.Ui.Run(() => { rig.Browse.ClearSearch(); return Task.CompletedTask; });
        Assert.Equal(("Browse", false), await rig.Ui.Get(() => (rig.Browse.Title, rig.Browse.ShowsLinkHint)));
    }

    [Fact]
    public async Task LatestListsTheNewestDramasFirst()
    {
        using var rig = await AppRig.StartAsync(_tiktok);
        await rig.Ui.Run(rig.Latest.ActivateAsync);
        Assert.Equal(new[] { "Harbor Lights", "Moonlit Vows" }, await Titles(rig, () => rig.Latest.Feed));
        Assert.Null(await rig.Ui.Get(() => rig.Latest.Message));
    }

    [Fact]
    public async Task LinksFindDramasVideosAndProfilesAndSayWhatWasLeftOut()
    {
        using var rig = await AppRig.StartAsync(_tiktok);
        SignIn();
        // This same episode link is pasted twice in the text below. Links counts it once and
        // reports the repeat.
        var episode = $"https://www.tiktok.com/@maker/video/{EpisodeId(A, 2)}";
        await rig.Ui.Run(() =>
        {
            // The input mixes \r\n and \n line breaks and includes a link to another site. The
            // checks below show that the split handles both breaks and that the foreign link is
            // reported in Problems rather than dropped silently.
            rig.Links.Text = $"{episode}\r\nhttps://www.tiktok.com/@someone/video/{PlainVideo}\nhttps://www.tiktok.com/@maker\n{episode}\nhttps://example.com/watch?v=1";
            return rig.Links.FindAsync();
        });
        var links = rig.Links;
        Assert.Equal((LinkState.Found, 2, 1, 1), await rig.Ui.Get(() => (links.State, links.FoundCount, links.VideoCount, links.ProfileCount)));
        await rig.Ui.Run(() => links.Results!.EnsureLoadedAsync());
        Assert.Equal(new[] { "Moonlit Vows", "Moon River Bride" }, await Titles(rig, () => links.Results!));
        Assert.Equal(PlainVideo, (await rig.Ui.Get(() => links.Videos)).Single().Id);
        var profile = (await rig.Ui.Get(() => links.Profiles)).Single();
        Assert.Equal(("@maker", "Maker"), (profile.Title, profile.Name));
        Assert.Equal(MakersVideo, profile.Videos.Single().Id);
        Assert.Equal("1 link was pasted twice and counts once.", await rig.Ui.Get(() => links.Repeats));
        Assert.Equal(new[] { "Only TikTok links work here: “example.com” isn't one, so it was left out." }, await rig.Ui.Get(() => links.Problems.ToArray()));

        // Stop ends a find that is still going; what it finds isn't shown.
        await rig.Ui.Run(() =>
        {
            // Clear resets the page before the second find. The find is started without awaiting,
            // so CanStop can be checked and Stop called while it is still running. The task is
            // then returned so Run waits for it to settle.
            links.Clear();
            links.Text = $"https://vm.tiktok.com/ZMabc/ {B}";
            var finding = links.FindAsync();
            Assert.True(links.CanStop);
            links.Stop();
            return finding;
        });
        // After Stop, the state is back at Idle with no count, even though the find itself ran to
        // its end.
        Assert.Equal((LinkState.Idle, 0, false), await rig.Ui.Get(() => (links.State, links.FoundCount, links.CanStop)));

        // A link whose lookup throws (the page timing out) counts as failed; the other link's drama is kept.
        var timedOut = DispatchProxy.Create<ITikTokPage, TikTokAccessTests.TimedOutPage>();
        var found = await new EngineCatalog(timedOut, new Resolver(timedOut), DownloadEngineTests.NewEngine(), TestData.NewFolder(), _ => { })
            .FindAsync($"https://www.tiktok.com/shortdrama/episode/{B} https://www.tiktok.com/@maker", null, default);
        // Only the drama link's result survives, and Failed counts the one lookup that threw.
        Assert.Equal(new[] { B }, found.Dramas.Select(d => d.Id));
        Assert.Equal(1, found.Failed);
        CookieStore.Clear();
    }

    [Fact]
    public async Task CoverIsFetchedOnceForTwoRequests()
    {
        using var rig = await AppRig.StartAsync(_tiktok);
        // Wraps the rig's catalog so cover fetches can be counted while every other call goes
        // straight through.
        var counting = new CountingCatalog(rig.Host.Catalog);
        var covers = new CoverLoader(counting, _ => { }, 2);
        var url = $"{_tiktok.Server.Origin}/cover/{C}.jpg";
        // Two requests for the same URL are started together. Both must resolve to the same cached
        // file path.
        var both = await Task.WhenAll(covers.GetAsync(url), covers.GetAsync(url));
        Assert.Equal(both[0], both[1]);
        // The cached file holds exactly the bytes of the catalog's third drama's cover.
        Assert.Equal(await File.ReadAllBytesAsync(_tiktok.Catalog.Dramas[2].CoverFile!), await File.ReadAllBytesAsync(both[0]!));
        // A third request after the first two finish returns the same path. Fetches staying at 1
        // shows that neither it nor the concurrent second request reached the catalog.
        Assert.Equal(both[0], await covers.GetAsync(url));
        Assert.Equal(1, counting.Fetches);
    }

    /// <summary>The catalog, counting the covers it is asked to fetch.</summary>
    private sealed class CountingCatalog(ICatalogService inner) : ICatalogService
    {
        public int Fetches;
        public IReadOnlyList<FilterRow> Filters => inner.Filters;
        public string CoverFolder => inner.CoverFolder;
        public Task<CardPage> BrowseAsync(IReadOnlyDictionary<string, string> f, string? c, CancellationToken ct) => inner.BrowseAsync(f, c, ct);
        public Task<CardPage> RankingAsync(string? c, CancellationToken ct) => inner.RankingAsync(c, ct);
        public Task<CardPage> LatestAsync(string? c, CancellationToken ct) => inner.LatestAsync(c, ct);
        public Task<CardPage> SearchAsync(string k, string? c, CancellationToken ct) => inner.SearchAsync(k, c, ct);
        public Task<LinkFinding> FindAsync(string t, IProgress<string>? p, CancellationToken ct) => inner.FindAsync(t, p, ct);
        /// <summary>
        /// Interlocked is used because the two concurrent GetAsync calls could reach CoverAsync on
        /// different threads.
        /// </summary>
        public Task<byte[]> CoverAsync(string url, CancellationToken ct) { Interlocked.Increment(ref Fetches); return inner.CoverAsync(url, ct); }
    }
}
