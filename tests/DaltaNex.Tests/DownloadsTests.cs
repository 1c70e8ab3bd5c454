/*
 * Drives the drama sheet, Downloads, the Library and the card marks through an AppRig on the
 * shared StandIns fixture. Downloads queued here reach the rig's engine and stay held by the
 * licence, so rows end at "See plans" rather than finishing. Merges and deletes run for real on
 * series folders that SeriesFolder writes under a fresh root. Tests that sign in clear CookieStore
 * at the end, because the cookie jar is global.
 */
using System.Text.Json;
using DaltaNex.Models;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Drama;
using DaltaNex.Presentation.Library;
using DaltaNex.Services;
using static DaltaNex.Tests.StandIns;

namespace DaltaNex.Tests;

/// <summary>
/// The drama dialog, Downloads, the Library and the cards' marks, over EngineHost on the
/// stand-ins. The licence stand-in holds every drama back, so episodes wait for the plan; the
/// library's tasks run.
/// </summary>
[Collection(StandIns.Name)]
public sealed class DownloadsTests(StandIns tiktok)
{
    [Fact]
    public async Task DialogQueuesThePickedEpisodesAtItsQualityIntoItsFolder()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        SignIn();
        var sheet = rig.Sheet;
        // The card carries a placeholder name. The sheet's title comes from the drama it loads.
        await rig.Ui.Run(() => sheet.OpenAsync(new DramaCard(A, "Drama " + A)));
        // Subtitles load after the sheet opens, so the test waits for them before reading the
        // sheet.
        await rig.Ui.Until(() => sheet.Subtitles.Count > 0);
        Assert.Equal(("Moonlit Vows", SheetState.Ready, 3, "Download all 3"),
            await rig.Ui.Get(() => (sheet.Title, sheet.State, sheet.Episodes.Count, sheet.DownloadLabel)));
        // The stand-in's episodes come at 240p only: the lowest rung, in H.264.
        Assert.Equal(new[] { new QualityRung("1080p", "", false, false), new QualityRung("720p", "", false, false), new QualityRung("540p", "H.264", true, true) },
            await rig.Ui.Get(() => sheet.Rungs));
        Assert.Equal(new[] { "Off", "English" }, await rig.Ui.Get(() => sheet.Subtitles.Select(s => s.Label).ToArray()));

        var folder = TestData.NewFolder();
        await rig.Ui.Run(() =>
        {
            // SelectNone and then the first and third episodes leave only those two picked, so the
            // engine gets jobs 1 and 3.
            sheet.SelectNone();
            sheet.Episodes[0].IsSelected = sheet.Episodes[2].IsSelected = true;
            sheet.ChooseSubtitles("en");
            // The folder chosen on the sheet becomes the engine's OutputRoot, as the check below
            // shows.
            sheet.ChangeFolder(folder);
            return sheet.DownloadAsync();
        });
        Assert.False(await rig.Ui.Get(() => sheet.IsOpen));
        var jobs = rig.Host.Engine.Jobs;
        Assert.Equal(new[] { 1, 3 }, jobs.Select(j => j.Number));
        // Each job takes the one usable rung, 540p, and the English subtitle code picked above.
        Assert.All(jobs, j => Assert.Equal(("540p", "en", "Moonlit Vows"), (j.Quality, j.SubLangs, j.DramaName)));
        Assert.Equal(folder, rig.Host.Engine.OutputRoot);

        // Downloads shows the drama, held back by the plan.
        await rig.Ui.Until(() => rig.Downloads.Rows.Count == 1 && rig.Downloads.Rows[0].ActionLabel == "See plans");
        var row = await rig.Ui.Get(() => rig.Downloads.Rows[0]);
        Assert.Equal(("Moonlit Vows", "Today's free dramas are used · waits for your plan", 1, 1),
            await rig.Ui.Get(() => (row.Title, row.Sub, rig.Downloads.AllCount, rig.Downloads.ActiveTabCount)));
        CookieStore.Clear();
    }

    [Fact]
    public async Task DialogThatWantedASessionLoadsTheDramaOnceSomeoneSignsIn()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        var sheet = rig.Sheet;
        await rig.Ui.Run(() => sheet.OpenAsync(new DramaCard(D, "Slow Burn")));
        // Opened signed out, the sheet lands in Problem and asks for a sign-in instead of loading
        // episodes.
        Assert.Equal((SheetState.Problem, true), await rig.Ui.Get(() => (sheet.State, sheet.NeedsSignIn)));

        SignIn();
        // rig.Ui.Get returns the LogInAsync task itself, so Unwrap is needed to await the log-in's
        // own result.
        Assert.True(await rig.Ui.Get(() => rig.Gate.LogInAsync()).Unwrap());
        // The open sheet reloads the drama after the log-in without being opened again.
        await rig.Ui.Until(() => sheet.State == SheetState.Ready);
        Assert.Equal((false, "Download all 1"), await rig.Ui.Get(() => (sheet.NeedsSignIn, sheet.DownloadLabel)));
        CookieStore.Clear();
    }

    [Fact]
    public async Task QuickDownloadMarksTheCardQueuedAndTheLibraryMarksItDownloaded()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        var card = new CardModel(new DramaCard(C, "Moon River Bride"), DateTimeOffset.UtcNow);
        // Signed out, nothing is queued and the log-in is asked for.
        await rig.Ui.Run(() => rig.Downloads.QuickAsync(card.Drama));
        Assert.Empty(rig.Host.Engine.Jobs);
        // Signed out, QuickAsync queues nothing and posts a toast asking for the log-in.
        Assert.Equal("Log in to TikTok to download", (await rig.Ui.Get(() => rig.Toasts.Toasts.Last())).Text);

        SignIn();
        var marksChanged = 0;
        rig.Marks.Changed += (_, _) => marksChanged++;
        await rig.Ui.Run(() => rig.Downloads.QuickAsync(card.Drama));
        // QuickAsync queues every episode of the drama, two jobs here.
        Assert.Equal(2, rig.Host.Engine.Jobs.Count);
        // FlagWith reads the card's flag from rig.Marks, so queuing shows as Queued without
        // touching the card.
        Assert.Equal(CardFlag.Queued, await rig.Ui.Get(() => card.FlagWith(rig.Marks)));
        Assert.True(marksChanged > 0);

        // The drama's episodes land on this PC.
        await rig.Ui.Run(() => { rig.Downloads.StopAll(); return Task.CompletedTask; });
        // Writes a folder with both episodes of a two-episode drama, which the Library counts as
        // fully downloaded.
        SeriesFolder(rig.Host.Engine.OutputRoot, C, "Moon River Bride", 2, 1, 2);
        await rig.Ui.Run(rig.Library.ActivateAsync);
        Assert.Equal(CardFlag.Downloaded, await rig.Ui.Get(() => card.FlagWith(rig.Marks)));
        CookieStore.Clear();
    }

    [Fact]
    public async Task RowButtonsPauseResumeRetryRemoveAndStopTheEnginesJobs()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        SignIn();
        var downloads = rig.Downloads;
        await rig.Ui.Run(() => downloads.DownloadAllAsync(new[] { new DramaCard(A, "Moonlit Vows"), new DramaCard(B, "Ocean Heart") }));
        await rig.Ui.Until(() => downloads.Rows.Count == 2 && downloads.Rows.All(r => r.ActionLabel == "See plans"));
        var engine = rig.Host.Engine;
        // Rows are rebuilt as the engine changes, so each lookup finds the current row by drama id
        // instead of holding an old one.
        DownloadRow Row(string id) => downloads.Rows.Single(r => r.DramaId == id);

        // The first toggle pauses every job of the drama. The second resumes them, and the licence
        // holds them again.
        await rig.Ui.Run(() => { downloads.TogglePause(Row(A)); return Task.CompletedTask; });
        Assert.All(engine.Jobs.Where(j => j.DramaId == A), j => Assert.Equal(DownloadStatus.Paused, j.Status));
        await rig.Ui.Until(() => Row(A).IsPaused && Row(A).PauseLabel == "Resume Moonlit Vows");
        await rig.Ui.Run(() => { downloads.TogglePause(Row(A)); return Task.CompletedTask; });
        await rig.Ui.Until(() => engine.Jobs.Where(j => j.DramaId == A).All(j => j.BlockedByLicence));

        // Remove takes the drama's jobs out of the engine at once. The row disappears on a later
        // update, hence the wait.
        await rig.Ui.Run(() => { downloads.Remove(Row(B)); return Task.CompletedTask; });
        Assert.DoesNotContain(engine.Jobs, j => j.DramaId == B);
        await rig.Ui.Until(() => downloads.Rows.Count == 1);

        // With the licence server gone the drama waits as offline, and Retry asks again.
        Environment.SetEnvironmentVariable("TSD_LICENCE_SERVER", null);
        await rig.Ui.Run(() => { downloads.TogglePause(Row(A)); return Task.CompletedTask; });
        await rig.Ui.Until(() => Row(A).IsPaused);
        await rig.Ui.Run(() => { downloads.TogglePause(Row(A)); return Task.CompletedTask; });
        await rig.Ui.Until(() => rig.Held.Any(h => h.Reason == "offline") && Row(A).ActionLabel == "Retry");
        // The current count of holds is noted so that the wait below sees a new hold after Retry
        // asks again.
        var held = rig.Held.Count;
        await rig.Ui.Run(() => { downloads.RunRowAction(Row(A)); return Task.CompletedTask; });
        await rig.Ui.Until(() => rig.Held.Count > held && engine.Jobs.All(j => j.BlockedByLicence));

        // The question counts dramas, not episodes: one drama is left after the removal above.
        Assert.Equal("Stop 1 drama? What hasn't finished leaves the queue; finished episodes stay on this PC.", await rig.Ui.Get(() => downloads.StopAllQuestion));
        await rig.Ui.Run(() => { downloads.StopAll(); return Task.CompletedTask; });
        Assert.Empty(engine.Jobs);
        await rig.Ui.Until(() => downloads.IsEmpty);
        CookieStore.Clear();
    }

    [Fact]
    public async Task LibraryListsMergesUpdatesAndDeletesItsDramas()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        SignIn();
        var root = TestData.NewFolder();
        // Pointing the settings at the new root makes the Library scan it when activated.
        await rig.Ui.Run(() => { rig.SettingsView.ChangeFolder(root); return Task.CompletedTask; });
        // One whole drama, with 2 of 2 episodes, and one missing an episode, with 1 and 3 of 3.
        // That gives AllCount 2 and MissingCount 1.
        var whole = SeriesFolder(root, B, "Ocean Heart", 2, 1, 2);
        SeriesFolder(root, A, "Moonlit Vows", 3, 1, 3);
        var library = rig.Library;
        await rig.Ui.Run(library.ActivateAsync);
        Assert.Equal((2, 1), await rig.Ui.Get(() => (library.AllCount, library.MissingCount)));
        Assert.Equal((2, 3), await rig.Ui.Get(() => (library.ItemOf(A)!.Downloaded, library.ItemOf(A)!.Episodes)));
        await rig.Ui.Run(() => { library.Choose(LibraryTab.Missing); return Task.CompletedTask; });
        Assert.Equal(new[] { "Moonlit Vows" }, await rig.Ui.Get(() => library.Feed.Cards.Select(c => c.Title).ToArray()));

        // Merge: the task runs in Downloads and ends done.
        await rig.Ui.Run(() => { library.StartSelecting(); library.TogglePicked(B); library.MergePicked(); return Task.CompletedTask; });
        await rig.Ui.Until(() => rig.Downloads.DoneCount == 1, 120);
        Assert.True(File.Exists(Path.Combine(whole, "Ocean Heart (merged).mp4")));
        Assert.StartsWith("Merged 2 episodes · ", await rig.Ui.Get(() => rig.Downloads.Rows.Single().Sub));

        // Update: the missing episode is queued again (and waits for the plan).
        await rig.Ui.Run(() => { library.StartSelecting(); library.TogglePicked(A); return library.UpdatePickedAsync(); });
        Assert.Equal(EpisodeId(A, 2), rig.Host.Engine.Jobs.Single(j => j.Kind == JobKind.Episode).EpisodeId);

        // Delete, after its question.
        await rig.Ui.Run(() => { library.StartSelecting(); library.TogglePicked(B); return Task.CompletedTask; });
        Assert.Equal(("Delete 1 drama?", "Delete 1 drama"), await rig.Ui.Get(() => (library.DeleteQuestion, library.DeleteButtonText)));
        // Deleting removes the drama's folder, drops it from the Library and leaves selection
        // mode.
        await rig.Ui.Run(library.DeletePickedAsync);
        Assert.False(Directory.Exists(whole));
        Assert.Equal((1, false), await rig.Ui.Get(() => (library.AllCount, library.IsSelecting)));
        CookieStore.Clear();
    }

    [Fact]
    public async Task LibraryUpdateWantsASessionAndTakesTheSubtitlesSetting()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        var root = TestData.NewFolder();
        // The subtitles setting is switched on so that the Update below shows whether it is
        // carried into the job.
        await rig.Ui.Run(() => { rig.SettingsView.ChangeFolder(root); rig.SettingsView.SetSubtitles(true); return Task.CompletedTask; });
        SeriesFolder(root, A, "Moonlit Vows", 3, 1, 3);
        var library = rig.Library;
        await rig.Ui.Run(library.ActivateAsync);

        await rig.Ui.Run(library.UpdateAllAsync);
        // Signed out, UpdateAllAsync queues nothing and asks for the log-in through a toast.
        Assert.Empty(rig.Host.Engine.Jobs);
        Assert.Equal("Log in to TikTok to download", (await rig.Ui.Get(() => rig.Toasts.Toasts.Last())).Text);

        SignIn();
        await rig.Ui.Run(library.UpdateAllAsync);
        var job = Assert.Single(rig.Host.Engine.Jobs);
        // The subtitles setting turns into SubLangs "all" on the queued job.
        Assert.Equal((EpisodeId(A, 2), "all"), (job.EpisodeId, job.SubLangs));
        // Settings outlive the rig, so the setting is turned off again for the tests that follow.
        await rig.Ui.Run(() => { rig.SettingsView.SetSubtitles(false); return Task.CompletedTask; });
        CookieStore.Clear();
    }

    [Fact]
    public async Task LinksQueueTheirDramasVideosAndProfiles()
    {
        // The profile link needs the creator's video that AddExtras puts in the catalog.
        DiscoverTests.AddExtras(tiktok);
        using var rig = await AppRig.StartAsync(tiktok);
        SignIn();
        await rig.Ui.Run(() =>
        {
            // Bare drama ids, a plain video link and a profile link, all in one text.
            rig.Links.Text = $"{A} {B}\nhttps://www.tiktok.com/@someone/video/{PlainVideo}\nhttps://www.tiktok.com/@maker";
            return rig.Links.FindAsync();
        });
        await rig.Ui.Run(() =>
        {
            rig.Links.RunDownloadAll();
            rig.Links.RunDownloadVideos();
            rig.Links.RunDownloadProfile(rig.Links.Profiles.Single());
            return Task.CompletedTask;
        });
        // The three actions together give five groups: the dramas found, the plain video's group
        // and one for the @maker profile, each keyed by its own id.
        await rig.Ui.Until(() => rig.Host.Engine.Groups.Count == 5);
        Assert.Equal(new[] { A, B, C, PlainVideo, "@maker" }, rig.Host.Engine.Groups.Select(g => g.DramaId).Order(StringComparer.Ordinal));
        Assert.Equal(DiscoverTests.MakersVideo, rig.Host.Engine.Jobs.Single(j => j.DramaId == "@maker").EpisodeId);
        // Nine jobs across the five groups, with the profile's group holding only the creator's
        // one video.
        Assert.Equal(9, rig.Host.Engine.Jobs.Count);
        CookieStore.Clear();
    }

    /// <summary>A drama's folder with its metadata and whole episodes of the stand-in's media.</summary>
    internal string SeriesFolder(string root, string id, string name, int numVideos, params int[] episodes)
    {
        var dir = Path.Combine(root, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, SeriesMeta.FileName), JsonSerializer.Serialize(new SeriesMeta { DramaId = id, Name = name, NumVideos = numVideos }));
        foreach (var n in episodes)
            File.Copy(tiktok.Catalog.Dramas[0].Episodes[0].Formats[0].File, Path.Combine(dir, $"EP {n:00} - {EpisodeId(id, n)}.mp4"));
        return dir;
    }
}
