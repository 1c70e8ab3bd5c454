/*
 * Tests the account row, the plan view and the player end to end, each test starting its own
 * AppRig over the shared StandIns fixture and disposing it at the end. SignIn and A come from the
 * static import of StandIns. Every read and action goes through rig.Ui, so view-model state is
 * only touched on the rig's UI thread, and Until is used where the result lands after the awaited
 * call returns. Tests that sign in end with CookieStore.Clear, because the cookie jar outlives the
 * rig and would otherwise start the next test in the collection signed in.
 */
using DaltaNex.Presentation;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Player;
using DaltaNex.Services;
using static DaltaNex.Tests.StandIns;

namespace DaltaNex.Tests;

/// <summary>
/// The TikTok account, the plan and the player, over EngineHost on the stand-ins: the TikTok page,
/// a licence server that refuses and a store that stays unpaid.
/// </summary>
[Collection(StandIns.Name)]
public sealed class AccountAndPlayerTests(StandIns tiktok)
{
    [Fact]
    public async Task LoggingInShowsTheUserInTheAccountRowAndLoggingOutClearsIt()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        SignIn();
        // rig.Ui.Get hands back the Task that LogInAsync started on the UI thread, so Unwrap is
        // needed to await the login itself rather than only its start.
        Assert.True(await rig.Ui.Get(() => rig.Gate.LogInAsync()).Unwrap());
        var row = (await rig.Ui.Get(() => rig.AccountView.Row))!;
        Assert.Equal((true, "Viewer", "V"), (row.SignedIn, row.Title, row.Initials));
        Assert.Equal("@viewer", await rig.Ui.Get(() => rig.AccountView.Handle));
        Assert.Equal("Logged in to TikTok as @viewer", (await rig.Ui.Get(() => rig.Toasts.Toasts.Last())).Text);

        await rig.Ui.Run(rig.AccountView.LogOutAsync);
        row = (await rig.Ui.Get(() => rig.AccountView.Row))!;
        Assert.False(row.SignedIn);
        // CookieStore is checked directly so the test proves the session is gone and not only that
        // the row changed.
        Assert.False(CookieStore.IsLoggedIn());
    }

    [Fact]
    public async Task KeysMovesAndPaidCheckoutsAreRefusedInTheUsersWords()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        var plan = rig.Plan;
        // The plan part fills in after start, so the test waits for it before reading the tile.
        await rig.Ui.Until(() => plan.Shows(AccountPart.Plan));
        Assert.Equal(("Free plan", "Free", "2 of 2"), await rig.Ui.Get(() => (plan.TilePlanName, plan.StatusPill, plan.UsageCount)));

        // The key is typed with spaces and in lower case; the expected result keeps the hyphens,
        // drops the spaces and upper-cases the letters, so " abcd-efgh 2345 " becomes
        // "ABCD-EFGH2345".
        await rig.Ui.Run(() => { plan.KeyInput = " abcd-efgh 2345 "; return plan.ActivateAsync(); });
        Assert.Equal("ABCD-EFGH2345", await rig.Ui.Get(() => plan.KeyInput));
        Assert.Equal(new AccountInlineMessage("That key wasn't found. Check it and try again.", true), await rig.Ui.Get(() => plan.KeyMessage));
        // After moving off the plan, the key's refusal is expected to stay visible as the problem
        // notice.
        await rig.Ui.Run(plan.MoveOffAsync);
        Assert.Equal("That key wasn't found. Check it and try again.", await rig.Ui.Get(() => plan.ProblemNotice));

        await rig.Ui.Run(plan.LoadPlansAsync);
        var options = await rig.Ui.Get(() => plan.PlanOptions);
        Assert.Equal(new[] { "month", "life" }, options.Select(o => o.Id));
        Assert.Equal(("$29.99", "once", true, "Best value"), (options[1].Price, options[1].Period, options[1].Featured, options[1].Badge));

        // BuyAsync is started on the UI thread but not awaited there, so the test can watch it sit
        // waiting for payment.
        var buying = await rig.Ui.Get(() => plan.BuyAsync("month"));
        await rig.Ui.Until(() => plan.ShowsBuyWaiting);
        // The half-second pause shows that the purchase doesn't end while the store stays unpaid.
        await Task.Delay(500);
        Assert.False(buying.IsCompleted);
        // The checkout page reaches the rig's Opened list instead of a browser; its last path
        // segment is the id MarkPaid takes, so ".../x/abc" gives "abc".
        var checkout = Assert.Single(rig.Opened);
        rig.Store.MarkPaid(checkout[(checkout.LastIndexOf('/') + 1)..]);
        await buying;
        // The payment is accepted, but activation still goes through the refusing licence server,
        // so the notice reports both.
        Assert.Equal("Your payment went through, but this PC couldn't be activated: That key wasn't found. Check it and try again.",
            (await rig.Ui.Get(() => plan.BuyNotice))?.Text);
        Assert.False(rig.Licence.Facts!.Licensed);

        // With the licence server down, the plan says it can't check.
        rig.LicenceServer.Dispose();
        await rig.Ui.Run(() => plan.RunAsync(AccountAction.Refresh));
        await rig.Ui.Until(() => plan.StatusPill == "Can't check");
        // Besides the pill, today's problem must be an error that offers a retry, so the user has
        // a way to check again later.
        Assert.True(await rig.Ui.Get(() => plan.StatusPillAttention && plan.TodayProblem is { IsError: true } && plan.TodayRetry is not null));
    }

    [Fact]
    public async Task PlayerPlaysLocalEpisodesThenStreamsTheMissingOneAndKeepsItsPrefs()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        SignIn();
        // One real media file from the catalog is used for both local episodes, so the streamed
        // bytes can be compared against it later.
        var media = tiktok.Catalog.Dramas[0].Episodes[0].Formats[0].File;
        var player = rig.Player;
        var local = new Dictionary<int, string> { [1] = media, [2] = media };
        await rig.Ui.Run(() => player.OpenAsync(new PlayRequest(A, "Moonlit Vows", null, 3, 1) { LocalFiles = local, StreamMissing = true }));
        // Next already points at episode 2 because it is in LocalFiles.
        Assert.Equal((PlayerPhase.Playing, 1, media, new NextEpisode(2, media)),
            await rig.Ui.Get(() => (player.Phase, player.Episode, player.FilePath, player.Next)));

        // Ending episode 1 moves to the local episode 2, which is not yet the last.
        await rig.Ui.Run(player.EndedAsync);
        Assert.Equal((2, "Episode 2 of 3", false), await rig.Ui.Get(() => (player.Episode, player.EpisodeText, player.IsLast)));

        // Episode 3 isn't here: it streams from TikTok, a free preview.
        await rig.Ui.Run(player.EndedAsync);
        await rig.Ui.Until(() => player.Phase == PlayerPhase.Playing && player.Episode == 3);
        var streamed = await rig.Ui.Get(() => player.FilePath!);
        // A streamed episode is written under the preview folder, not the downloads folder.
        Assert.StartsWith(Maintenance.PreviewDir, streamed);
        Assert.True(await rig.Ui.Get(() => player.IsPreview && player.IsLast));
        // When OpenStream is null the file on disk is read instead; either way its bytes must
        // equal the catalog file.
        await using (var stream = (await rig.Ui.Get(() => player.OpenStream))?.Invoke() ?? File.OpenRead(streamed))
        {
            var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            Assert.Equal(await File.ReadAllBytesAsync(media), copy.ToArray());
        }

        // One CycleRate step is expected to give 1.25×, and both it and the volume of 40 must
        // reach the settings through the prefs callback AppRig wired.
        await rig.Ui.Run(() => { player.CycleRate(); player.SetVolume(40, false); return Task.CompletedTask; });
        Assert.Equal(("1.25×", 40, 1.25), await rig.Ui.Get(() => (player.RateLabel, rig.Settings.Current.PlayerVolume, rig.Settings.Current.PlayerRate)));
        await rig.Ui.Run(player.CloseAsync);
        Assert.False(await rig.Ui.Get(() => player.IsOpen));
        CookieStore.Clear();
    }

    [Fact]
    public async Task EpisodesShowTheirLocksSignedOutAndPastTheFreePlan()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        var player = rig.Player;
        // With nobody signed in yet, the player opens at episode 3 of 6 with streaming allowed.
        var request = new PlayRequest(A, "Moonlit Vows", null, 6, 3) { StreamMissing = true };
        await rig.Ui.Run(() => player.OpenAsync(request));
        var view = (await rig.Ui.Get(() => player.LockView))!;
        Assert.Equal((PlayerPhase.Locked, "Log in to TikTok to watch", "Log in"), (await rig.Ui.Get(() => player.Phase), view.Title, view.Go?.Label));
        // Signed out, even episode 1 is locked, not only the one that was asked for.
        Assert.True(await rig.Ui.Get(() => player.IsLocked(1)));

        // Signed in, episode 6 is past the free preview, and the licence server has no free drama left to give.
        SignIn();
        await rig.Ui.Run(() => player.PlayEpisodeAsync(6));
        view = (await rig.Ui.Get(() => player.LockView))!;
        Assert.Equal(("Today's 2 free dramas are used", LockAction.SeePlans, LockAction.EnterKey),
            (view.Title, view.Go?.Action, view.Link?.Action));
        // Only episode 6 is locked while 5 stays open, so the lock starts where the free preview
        // ends.
        Assert.Equal((true, false), await rig.Ui.Get(() => (player.IsLocked(6), player.IsLocked(5))));
        // The refusing licence server gave out no free drama, so none is recorded as taken.
        Assert.False(await rig.Ui.Get(() => player.TookFree(A)));
        await rig.Ui.Run(() => player.RunLockAsync(LockAction.SeePlans));
        // PlansShown counts the calls to the SeePlans hook that AppRig wired.
        Assert.Equal(1, rig.PlansShown);
        await rig.Ui.Run(player.CloseAsync);
        CookieStore.Clear();
    }

    [Fact]
    public async Task ADramaListedInTodaysPlayerFreeDramasStaysLockedPastTheFreePreview()
    {
        // FreeDramas dated today and naming A is written into the settings before start, so the
        // player starts already holding A as taken.
        var today = new FreeDramas(DateOnly.FromDateTime(DateTime.Now), new[] { A });
        using var rig = await AppRig.StartAsync(tiktok, s => s with { PlayerFreeDramas = today });
        SignIn();
        var player = rig.Player;
        var media = tiktok.Catalog.Dramas[0].Episodes[0].Formats[0].File;
        var request = new PlayRequest(A, "Moonlit Vows", null, 6, 5) { LocalFiles = new Dictionary<int, string> { [5] = media }, StreamMissing = true };
        await rig.Ui.Run(() => player.OpenAsync(request));
        Assert.True(await rig.Ui.Get(() => player.TookFree(A) && player.Phase == PlayerPhase.Playing));

        // Half way through episode 5, episode 6 isn't fetched ahead, and it plays only if the licence server says so.
        await rig.Ui.Run(() => { player.UpdatePosition(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)); return player.EndedAsync(); });
        Assert.Equal((PlayerPhase.Locked, "Today's 2 free dramas are used", true),
            await rig.Ui.Get(() => (player.Phase, player.LockView?.Title, player.IsLocked(6))));
        // No log line mentions episode 6, which shows it wasn't fetched even though AppRig turns
        // FetchAhead on.
        Assert.DoesNotContain(rig.Log, line => line.Contains("episode 6"));
        await rig.Ui.Run(player.CloseAsync);
        CookieStore.Clear();
    }
}
