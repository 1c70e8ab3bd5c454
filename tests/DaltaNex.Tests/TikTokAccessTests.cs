/*
 * Tests the TikTok-facing services against the fixture's page and server: LinkResolver turning
 * pasted text into dramas, Resolver, SearchService, EpisodeOwnerCheck, and signing out through
 * Maintenance. A, B and C are the fixture's drama ids and EpisodeId(drama, n) gives the id of an
 * episode, so the inputs mix links, bare ids and other text. The results are then checked for
 * order and failure counts. TimedOutPage gives a page whose every call throws, showing that one
 * failed lookup doesn't spoil the rest.
 */
using System.Reflection;
using DaltaNex.Services;
using DaltaNex.Stubs;
using static DaltaNex.Tests.StandIns;

namespace DaltaNex.Tests;

[Collection(StandIns.Name)]
public class TikTokAccessTests(StandIns tiktok)
{
    [Fact]
    public async Task PastedLinksGiveTheirDramasInInputOrder()
    {
        // Links, a bare id, a short vm link and another site's address are separated by newlines,
        // commas and spaces; with results in input order A, B, C, the short link is the one that
        // yields C.
        var text = $"https://www.tiktok.com/@maker/video/{EpisodeId(A, 2)}\n{B}, https://vm.tiktok.com/ZMabc/ "
                 + $"https://example.com/watch?v=1 https://www.tiktok.com/@someone/video/{PlainVideo}";
        var res = await new LinkResolver(tiktok.Page).ExpandAsync(text);

        Assert.Equal(new[] { A, B, C }, res.Dramas.Select(d => d.DramaId));
        Assert.True(res.AnyLink);
        Assert.False(res.AnyProfile);
        Assert.Equal(1, res.Failed);          // the video of no drama
        Assert.Equal(1, res.NotTikTok);
        Assert.Equal("example.com", res.NotTikTokHost);
    }

    [Fact]
    public async Task BareIdsAreLookedUpAndOtherTextIsNot()
    {
        var links = new LinkResolver(tiktok.Page);
        // An episode's id finds its drama; an unknown id fails.
        var res = await links.ExpandAsync($"{C} {EpisodeId(B, 1)} 7499999999999999999");
        Assert.Equal(new[] { C, B }, res.Dramas.Select(d => d.DramaId));
        Assert.Equal(1, res.Failed);
        Assert.False(res.AnyLink);
        // A title holds no ids, so the caller searches it instead.
        Assert.Empty((await links.ExpandAsync("Moonlit Vows 2")).Dramas);
        // A lookup that throws (the page timing out) fails its own id and keeps the others.
        var timedOut = await new LinkResolver(DispatchProxy.Create<ITikTokPage, TimedOutPage>()).ExpandAsync($"{C} 7499999999999999999");
        Assert.Equal(new[] { C }, timedOut.Dramas.Select(d => d.DramaId));
        Assert.Equal(1, timedOut.Failed);
    }

    /// <summary>A TikTok page whose every call times out.</summary>
    public class TimedOutPage : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => throw new TimeoutException("The page didn't answer.");
    }

    [Fact]
    public async Task ProfileLinkScansTheCreatorsDramas()
    {
        var res = await new LinkResolver(tiktok.Page).ExpandAsync("https://www.tiktok.com/@maker");
        Assert.True(res.AnyProfile);
        Assert.Equal(new[] { "Moon River Bride", "Moonlit Vows" }, res.Dramas.Select(d => d.Name));
        Assert.Equal(3, res.Dramas[1].NumVideos);
        Assert.StartsWith(tiktok.Server.Origin + "/cover/", res.Dramas[0].CoverUrl);

        // A profile that yields nothing counts as one failed input.
        Assert.Equal(1, (await new LinkResolver(tiktok.Page).ExpandAsync("https://www.tiktok.com/@nobody")).Failed);
    }

    [Fact]
    public async Task DramaResolvesWithItsEpisodesInOrder()
    {
        var resolver = new Resolver(tiktok.Page);
        var drama = await resolver.ResolveAsync(A);
        Assert.Equal("Moonlit Vows", drama.Name);
        Assert.Equal(3, drama.NumVideos);
        Assert.Equal(1200, drama.NumWatched);
        Assert.Equal(new[] { 1, 2, 3 }, drama.Episodes.Select(e => e.Number));
        Assert.Equal(Enumerable.Range(1, 3).Select(n => EpisodeId(A, n)), drama.Episodes.Select(e => e.Id));
        Assert.All(drama.Episodes, e => Assert.Equal("Moonlit Vows", e.DramaName));

        // An unknown drama id throws rather than returning an empty drama.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.ResolveAsync("7499999999999999999"));
        Assert.Contains("didn't return this drama", ex.Message);
    }

    [Fact]
    public async Task KeywordSearchNeedsASignedInPage()
    {
        var search = new SearchService(tiktok.Page);
        // The session is checked at each search rather than at construction, so signing in after
        // the service is made works, and clearing the cookies makes the next search throw.
        SignIn();
        Assert.Equal(new[] { A, C }, (await search.SearchAsync("moon")).Select(d => d.DramaId));
        Assert.Empty(await search.SearchAsync("nothing like it"));

        CookieStore.Clear();
        await Assert.ThrowsAsync<SearchService.NotLoggedInException>(() => search.SearchAsync("moon"));
    }

    [Fact]
    public async Task EpisodeOfAnotherDramaFailsTheOwnerCheck()
    {
        var check = new EpisodeOwnerCheck();
        Assert.True(await check.BelongsAsync(A, EpisodeId(A, 3), default));
        Assert.False(await check.BelongsAsync(A, EpisodeId(B, 1), default));
        Assert.False(await check.BelongsAsync("7499999999999999999", EpisodeId(A, 1), default));
    }

    [Fact]
    public async Task SignOutForgetsTheSessionAndRotatesTheBrowserFolder()
    {
        SignIn();
        // A saved profile gives the sign-out something to forget.
        ProfileStore.Save((await tiktok.Page.CaptureProfileAsync())!);
        Assert.Equal("Viewer", ProfileStore.Load()?.Nickname);
        // The old folder is recorded and given a Cookies file, so the check below shows that
        // signing out deletes it and moves to a new path.
        var old = CookieStore.WebViewDir;
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "Cookies"), "x");

        Assert.True(await Maintenance.LogoutAsync(tiktok.Page));

        // SignOuts counts the sign-outs the page received, and the sign-out asked for exactly one.
        Assert.Equal(1, tiktok.Page.SignOuts);
        Assert.False(CookieStore.IsLoggedIn());
        Assert.Null(ProfileStore.Load());
        Assert.NotEqual(old, CookieStore.WebViewDir);
        Assert.False(Directory.Exists(old));
        // The page works again once the sign-out is over.
        Assert.Equal("Moonlit Vows", (await new Resolver(tiktok.Page).ResolveAsync(A)).Name);
    }
}
