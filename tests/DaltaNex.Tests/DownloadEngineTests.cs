/*
 * Runs DownloadEngine against the StandIns fixture's server and tools, checking queueing, folders,
 * cancelling, retry, saving and restoring the queue, licence holds, post-processing and overwrite.
 * Each test builds its engine with NewEngine in a new output folder and waits for progress with
 * Until, which polls the engine's state. QueueStore and ChildProcessJob.Ending are process-wide,
 * so the tests that use them clear or reset them before finishing.
 */
using DaltaNex.Models;
using DaltaNex.Services;
using DaltaNex.Services.Licensing;
using static DaltaNex.Tests.StandIns;

namespace DaltaNex.Tests;

[Collection(StandIns.Name)]
public class DownloadEngineTests(StandIns tiktok)
{
    /// <summary>An engine with no context of its own: queue changes run inline, as an owner without a UI thread has it.</summary>
    internal static DownloadEngine NewEngine(string? root = null)
    {
        // The current SynchronizationContext is removed only while the engine is constructed and
        // is restored in finally, so the caller's context is unchanged even if the constructor
        // throws.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        // Without a root, each engine gets a fresh folder from TestData, so tests never see each
        // other's files.
        try { return new DownloadEngine { OutputRoot = root ?? TestData.NewFolder() }; }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    /// <summary>
    /// Builds one episode job whose EpisodeId defaults to the fixture's id for that drama and
    /// number. Its cover URL points at the fixture server's /cover path.
    /// </summary>
    private DownloadJob Job(string drama, string name, int number, string? episodeId = null) => new()
    {
        DramaId = drama, DramaName = name, Number = number, EpisodeId = episodeId ?? EpisodeId(drama, number),
        CoverUrl = $"{tiktok.Server.Origin}/cover/{drama}.jpg",
    };

    /// <summary>
    /// Polls done every 50 ms until it holds. After the deadline, 60 seconds unless given, it
    /// throws TimeoutException so a stuck engine fails the test instead of hanging it.
    /// </summary>
    internal static async Task Until(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The engine didn't get there in time.");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task QueuedEpisodesDownloadIntoTheDramasFolder()
    {
        var engine = NewEngine();
        engine.Enqueue(Job(A, "Moonlit Vows", 1));
        engine.Enqueue(Job(A, "Moonlit Vows", 2));
        // Both jobs share a drama, so the engine files them under a single group.
        var group = Assert.Single(engine.Groups);
        await Until(() => group.IsDone);

        Assert.Equal("DONE", group.StatusText);
        Assert.Equal(100, group.Progress, 1);
        var folder = Path.Combine(engine.OutputRoot, "Moonlit Vows");
        // Directory.GetFiles gives no fixed order, so the names are sorted ordinally before being
        // compared with the expected list.
        Assert.Equal(new[] { $"EP 01 - {EpisodeId(A, 1)}.mp4", $"EP 02 - {EpisodeId(A, 2)}.mp4", SeriesMeta.CoverName, SeriesMeta.FileName },
                     Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // The finished file is probed for its tier.
        await Until(() => group.Jobs.All(j => j.StatusText.StartsWith("Done")));
        Assert.All(group.Jobs, j => Assert.Equal("Done · 240p", j.StatusText));
        Assert.All(group.Jobs, j => Assert.Equal(folder, j.OutputPath));
    }

    [Fact]
    public async Task CancellingARunningJobStopsItsProcess()
    {
        var engine = NewEngine();
        var job = Job(D, "Slow Burn", 1);
        engine.Enqueue(job);
        // Waiting for progress above zero ensures the tool is actually running before Cancel, so
        // the process check below means something.
        await Until(() => job.Progress > 0);

        engine.Cancel(job);
        await Until(() => job.Status == DownloadStatus.Canceled && job.StatusText == "Canceled");
        Assert.Equal("CANCELED", engine.Groups[0].StatusText);
        // Reads each /proc entry's cmdline. Entries that vanish or can't be read count as no
        // match, and any process still naming the episode id fails the test.
        Assert.DoesNotContain(Directory.GetDirectories("/proc"), p =>
        {
            try { return File.ReadAllText(Path.Combine(p, "cmdline")).Contains(job.EpisodeId); }
            catch { return false; }
        });
    }

    [Fact]
    public async Task FailedJobCanBeRetried()
    {
        var engine = NewEngine();
        // An id the fixture doesn't serve, so the tool reports the video as unavailable and the
        // job ends in Error.
        const string missing = "7480000000000000001";
        var job = Job(B, "Ocean Heart", 3, missing);
        engine.Enqueue(job);
        await Until(() => job.Status == DownloadStatus.Error && job.StatusText.StartsWith("ERROR"));
        Assert.Equal($"ERROR: [TikTok] {missing}: Video not available", job.StatusText);
        Assert.True(engine.Groups[0].CanRetry);

        // Adding the missing video to the catalog before RetryGroup lets the retried job reach
        // Done.
        tiktok.Catalog.Videos.Add(tiktok.Episode(missing));
        engine.RetryGroup(engine.Groups[0]);
        await Until(() => job.Status == DownloadStatus.Done);
    }

    [Fact]
    public async Task JobsSavedAtCloseComeBackPausedAndResume()
    {
        var first = NewEngine();
        var jobs = new[] { Job(C, "Moon River Bride", 1), Job(C, "Moon River Bride", 2) };
        foreach (var j in jobs) first.Enqueue(j);
        var finished = Job(B, "Ocean Heart", 1);
        finished.Status = DownloadStatus.Done;
        // The saved list also holds a job already marked Done. The Load check below shows that
        // only the two unfinished jobs are kept.
        QueueStore.Save(first.Jobs.Append(finished));
        // ClearAll cancels the first engine's jobs. Waiting for Canceled makes sure they have
        // stopped before the second engine is built over the same folder.
        first.ClearAll();
        await Until(() => jobs.All(j => j.Status == DownloadStatus.Canceled));

        var saved = QueueStore.Load();
        Assert.Equal(new[] { jobs[0].EpisodeId, jobs[1].EpisodeId }, saved.Select(s => s.EpisodeId));
        var second = NewEngine(first.OutputRoot);
        // RestorePaused brings each job back paused rather than queued, which sets HasPaused and
        // the group's PAUSED status.
        foreach (var s in saved) second.RestorePaused(s.ToJob());
        Assert.True(second.HasPaused);
        Assert.Equal("PAUSED", second.Groups.Single().StatusText);
        // The 300 ms pause gives the engine time to start anything it would start on its own. All
        // jobs still being Paused shows that restored jobs wait for ResumeAll.
        await Task.Delay(300);
        Assert.All(second.Jobs, j => Assert.Equal(DownloadStatus.Paused, j.Status));

        second.ResumeAll();
        await Until(() => second.Groups[0].IsDone);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(second.OutputRoot, "Moon River Bride"), "EP *.mp4").Length);
        // QueueStore is process-wide, so it is cleared and checked empty before the next test.
        QueueStore.Clear();
        Assert.Empty(QueueStore.Load());
    }

    [Fact]
    public async Task RefusedDramaIsHeldWithTheLicenceText()
    {
        var engine = NewEngine();
        var blocked = new List<(string Id, string Name, GateResult Result)>();
        engine.DramaBlocked += (id, name, r) => blocked.Add((id, name, r));
        // The gate waits 100 ms before refusing, so both jobs are queued by the time the answer
        // comes. The Single check below then shows that one refusal holds the whole drama and
        // raises DramaBlocked once.
        engine.DownloadGate = async _ =>
        {
            await Task.Delay(100);
            return new GateResult(false, false, "limit", 2, 2);
        };
        var jobs = new[] { Job(A, "Moonlit Vows", 1), Job(A, "Moonlit Vows", 2) };
        foreach (var j in jobs) engine.Enqueue(j);
        await Until(() => blocked.Count > 0);

        Assert.All(jobs, j => Assert.True(j.BlockedByLicence));
        Assert.All(jobs, j => Assert.Equal("Free daily limit reached", j.StatusText));
        Assert.Equal("FREE LIMIT", engine.Groups[0].StatusText);
        var (id, name, result) = Assert.Single(blocked);
        Assert.Equal((A, "Moonlit Vows", "limit"), (id, name, result.Reason));
        // A refused drama never gets its series folder.
        Assert.False(Directory.Exists(Path.Combine(engine.OutputRoot, "Moonlit Vows")));
    }

    [Fact]
    public void SeriesFoldersAreSafeNamesKeptApartByDrama()
    {
        var engine = NewEngine();
        // Returns only the folder's last segment, so the checks don't depend on the random output
        // root.
        string Folder(string drama, string name) => Path.GetFileName(engine.SeriesFolderFor(
            new DownloadJob { DramaId = drama, DramaName = name, Number = 1, EpisodeId = EpisodeId(drama, 1) }));

        // Traced: each ":" and "?" becomes "_", the double space becomes one, and the trailing "."
        // is dropped, giving "Love_ Hate_ part 2".
        Assert.Equal("Love_ Hate_ part 2", Folder(A, "Love:  Hate? part 2."));
        // The same drama asking again gets the same folder.
        Assert.Equal("Love_ Hate_ part 2", Folder(A, "Love:  Hate? part 2."));
        // Another drama of the same name gets its own folder, marked with the end of its id.
        Assert.Equal("Love_ Hate_ part 2 [000004]", Folder(D, "Love:  Hate? part 2."));
        // The reserved device name CON gets a leading underscore.
        Assert.Equal("_CON", Folder(B, "CON"));
        // A long name is cut so the episode files' full paths stay within Windows' 259 characters.
        var longName = Folder(C, new string('x', 300));
        // The full episode path, made of root, separator, folder and file name, must end between
        // 150 and 259 characters. The lower bound shows the name was cut to fit rather than cut to
        // almost nothing.
        Assert.InRange(engine.OutputRoot.Length + 1 + longName.Length + "/EP 01 - 7430000000000000001.mp4".Length, 150, 259);
    }

    [Fact]
    public async Task SubtitlesListTheEpisodesCaptionLanguages()
    {
        // An id that isn't served yields an empty list rather than an exception.
        Assert.Equal(new[] { "en" }, await SubtitleService.GetLangsAsync(EpisodeId(A, 1)));
        Assert.Empty(await SubtitleService.GetLangsAsync("7499999999999999999"));
    }

    [Fact]
    public async Task FinishedDramaGetsWhatTheOptionsAskFor()
    {
        // H.264 copies and a merge once both episodes are in; the episodes stay.
        var engine = NewEngine();
        // Both options are set, so the finished drama gets H.264 copies before the merge job runs.
        // The wait is raised to 120 seconds for that extra work.
        engine.MergeWhenDone = engine.H264Copy = true;
        engine.Enqueue(Job(A, "Moonlit Vows", 1));
        engine.Enqueue(Job(A, "Moonlit Vows", 2));
        var folder = Path.Combine(engine.OutputRoot, "Moonlit Vows");
        await Until(() => engine.Jobs.Any(j => j.Kind == JobKind.Merge && j.Status == DownloadStatus.Done), 120);
        Assert.True(File.Exists(Path.Combine(folder, "Moonlit Vows (merged).mp4")));
        Assert.Equal(2, LibraryService.H264Count(folder));
        // The two H.264 copies and the two episode files are counted separately. Both being 2
        // shows the copies sit beside the episodes instead of replacing them.
        Assert.Equal(2, LibraryService.ListEpisodeFiles(folder).Count);
        Assert.StartsWith("Converted 2 episodes to H.264 · Merged 2 episodes · ", engine.Jobs.Single(j => j.Kind == JobKind.Merge).StatusText);

        // Deleting after the merge leaves the merged file alone.
        engine = NewEngine();
        // No H.264 copy is asked for this time, so the absence of the H264 folder shows that
        // deleting doesn't create one.
        engine.MergeWhenDone = engine.DeleteAfterMerge = true;
        engine.Enqueue(Job(B, "Ocean Heart", 1));
        folder = Path.Combine(engine.OutputRoot, "Ocean Heart");
        await Until(() => engine.Jobs.Any(j => j.Kind == JobKind.Merge && j.Status == DownloadStatus.Done), 120);
        Assert.True(File.Exists(Path.Combine(folder, "Ocean Heart (merged).mp4")));
        Assert.Empty(LibraryService.ListEpisodeFiles(folder));
        Assert.False(Directory.Exists(Path.Combine(folder, LibraryService.H264Folder)));
    }

    [Fact]
    public async Task OverwriteDownloadsAgainWhatIsAlreadyThere()
    {
        var engine = NewEngine();
        var first = Job(C, "Moon River Bride", 1);
        engine.Enqueue(first);
        await Until(() => first.Status == DownloadStatus.Done);
        var file = Path.Combine(engine.OutputRoot, "Moon River Bride", $"EP 01 - {EpisodeId(C, 1)}.mp4");
        // Replacing the finished file with the text "kept" marks it, so the two later runs show
        // whether the episode was downloaded again.
        File.WriteAllText(file, "kept");

        var kept = Job(C, "Moon River Bride", 1);
        engine.Enqueue(kept);
        // Without Overwrite, the job still ends Done but leaves the existing file untouched.
        await Until(() => kept.Status == DownloadStatus.Done);
        Assert.Equal("kept", File.ReadAllText(file));

        engine.Overwrite = true;
        var again = Job(C, "Moon River Bride", 1);
        engine.Enqueue(again);
        await Until(() => again.Status == DownloadStatus.Done);
        Assert.NotEqual("kept", File.ReadAllText(file));
    }

    [Fact]
    public async Task ToolStoppedAsTheAppEndsCountsAsStoppedAndComesBackPaused()
    {
        var engine = NewEngine();
        var job = Job(D, "Slow Burn", 1);
        engine.Enqueue(job);
        await Until(() => job.Progress > 0);
        // As the app's shutdown does: the queue is kept, then the ending is marked, then the tools stop
        // (here by the system, as the job object does when the app goes).
        QueueStore.Save(engine.Jobs);
        // Ending is a static flag. The finally block resets it so later tests see a killed tool as
        // an ordinary failure again.
        ChildProcessJob.Ending = true;
        try
        {
            // Only all-digit /proc entries are processes. The matched process is killed with its
            // whole tree, so no child tool outlives it.
            foreach (var pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p!.All(char.IsDigit)))
            {
                try
                {
                    if (File.ReadAllText($"/proc/{pid}/cmdline").Contains(job.EpisodeId))
                        System.Diagnostics.Process.GetProcessById(int.Parse(pid!)).Kill(entireProcessTree: true);
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { }
            }
            await Until(() => job.Status is DownloadStatus.Canceled or DownloadStatus.Error);
            // With Ending set, the killed tool ends as Canceled rather than Error.
            Assert.Equal((DownloadStatus.Canceled, "Canceled"), (job.Status, job.StatusText));
        }
        finally { ChildProcessJob.Ending = false; }

        var next = NewEngine(engine.OutputRoot);
        // The saved job comes back Paused in a new engine over the same root, ready to resume.
        foreach (var saved in QueueStore.Load()) next.RestorePaused(saved.ToJob());
        Assert.Equal((job.EpisodeId, DownloadStatus.Paused), (next.Jobs.Single().EpisodeId, next.Jobs.Single().Status));
        QueueStore.Clear();
    }
}
