/*
 * Drives the app's host pieces against the shared StandIns fixture. It covers settings that
 * AppSettingsStore writes and reads back, and settings-page choices reaching the running
 * DownloadEngine. It also covers a held queue saved at Shutdown and restored paused, tools
 * installed from release folders served by ReleaseServerStandIn, update progress raised on the
 * window's thread, and installer-hook detection. Tests that sign in clear CookieStore (and
 * QueueStore) at their end, because that state outlives a single rig. The tool test moves
 * ToolLocator.ToolsDir aside and sets an environment variable, then restores both in a finally
 * block so later tests find the original tools.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using DaltaNex.Bridge;
using DaltaNex.Models;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Diagnostics;
using DaltaNex.Presentation.Updates;
using DaltaNex.Services;
using DaltaNex.Stubs;
using static DaltaNex.Tests.StandIns;

namespace DaltaNex.Tests;

/// <summary>The app's start, its settings and the engine behind them, joined as App.xaml.cs joins them.</summary>
[Collection(StandIns.Name)]
public sealed class EngineHostTests(StandIns tiktok)
{
    [Fact]
    public void SettingsSurviveARestartAndADamagedFileGivesTheDefaults()
    {
        var paths = new Presentation.AppPaths(TestData.NewFolder());
        var log = new AppLog(paths.LogsFolder, 1 << 20);
        var store = AppSettingsStore.Load(paths.SettingsFile, log);
        // No explicit save follows Update, yet the next line loads a second store from the same
        // file, so Update itself has to write the settings to disk for the restart to see them.
        store.Update(s => s with { Theme = ThemeMode.Light, PlayerVolume = 40, LastPage = "library", Window = new WindowPlacement(10, 20, 800, 600, false) });

        var again = AppSettingsStore.Load(paths.SettingsFile, log).Current;
        Assert.Equal((ThemeMode.Light, 40, "library"), (again.Theme, again.PlayerVolume, again.LastPage));
        Assert.Equal(new WindowPlacement(10, 20, 800, 600, false), again.Window);

        // A truncated JSON object: Load has to fall back to a default AppSettings rather than
        // throw, and must record the fallback in the log file that is checked below.
        File.WriteAllText(paths.SettingsFile, "{ \"Theme\": ");
        // The default is taken from a freshly constructed AppSettings, so the check holds whatever
        // Theme's default happens to be.
        Assert.Equal(new Presentation.AppSettings().Theme, AppSettingsStore.Load(paths.SettingsFile, log).Current.Theme);
        Assert.Contains("couldn't be read, so the defaults are used", File.ReadAllText(log.File));
    }

    [Fact]
    public async Task SettingsPageOptionsReachTheEngineAndResetBringsBackTheDefaults()
    {
        // AppRig runs the host with a UI thread of its own, and rig.Ui.Run executes the page
        // actions on that thread, as clicks in the window would.
        using var rig = await AppRig.StartAsync(tiktok);
        // The session lives in CookieStore rather than in the rig, so the test clears it at its
        // end.
        SignIn();
        var folder = TestData.NewFolder();
        await rig.Ui.Run(() =>
        {
            var page = rig.SettingsView;
            page.ChangeFolder(folder);
            // Index 1 is the quality the queued jobs carry as 720p below; after the reset the
            // option reads 1080p again.
            page.ChooseQuality(1);
            page.CycleDramas();
            page.CycleEpisodes();
            page.SetSubtitles(true);
            page.SetMerge(true);
            page.SetDeleteAfterMerge(true);
            page.SetH264Copy(true);
            page.SetOverwrite(true);
            // Returning QuickAsync's task lets Run await the queuing of drama A on the UI thread
            // before the engine is inspected.
            return rig.Downloads.QuickAsync(AppRig.Card(A, "Moonlit Vows"));
        });
        var engine = rig.Host.Engine;
        // Three dramas, then eight episodes each: the dramas gave way to stay within 16 at once.
        Assert.Equal((folder, 2, 8), (engine.OutputRoot, engine.MaxSeries, engine.MaxConcurrent));
        Assert.True(engine.MergeWhenDone && engine.DeleteAfterMerge && engine.H264Copy && engine.Overwrite);
        // 2 dramas times 8 episodes gives 16, the same cap that pushed the dramas down from three.
        Assert.Equal("2 dramas × 8 episodes · 16 downloads at once, at most 16", await rig.Ui.Get(() => rig.SettingsView.AtOnceDescription));
        // With subtitles on, every queued job asks for all subtitle languages at the chosen
        // quality.
        Assert.All(engine.Jobs, j => Assert.Equal(("720p", "all"), (j.Quality, j.SubLangs)));
        Assert.Equal(3, engine.Jobs.Count);

        await rig.Ui.Run(rig.SettingsView.ResetAsync);
        var options = rig.Host.Options.Current;
        // Reset keeps the chosen save folder, while the quality and both counts return to 1080p, 2
        // and 4.
        Assert.Equal((folder, "1080p", 2, 4), (options.SaveFolder, options.Quality, options.DramasAtOnce, options.EpisodesAtOnce));
        Assert.False(options.Subtitles || options.Merge || options.DeleteAfterMerge || options.H264Copy || options.Overwrite);
        // The reset reaches the already running engine too, not only the stored options.
        Assert.False(engine.MergeWhenDone || engine.H264Copy || engine.Overwrite);
        CookieStore.Clear();
    }

    [Fact]
    public async Task HeldDramaIsKeptAtShutdownAndComesBackPaused()
    {
        // Signing in before the first rig starts means both hosts below share the same session.
        SignIn();
        using (var rig = await AppRig.StartAsync(tiktok))
        {
            await rig.Ui.Run(() => rig.Downloads.QuickAsync(AppRig.Card(B, "Ocean Heart")));
            // The licence stand-in refuses every drama, which shows the gate is in place.
            await rig.Ui.Until(() => rig.Held.Count > 0);
            Assert.Equal(("limit", 2, "Ocean Heart"), (rig.Held[0].Reason, rig.Held[0].FreeLimit, rig.Held[0].Title));
            await rig.Ui.Until(() => rig.Host.Engine.Jobs.All(j => j.BlockedByLicence));
            // Shutdown runs inside the using block, before the rig is disposed, so the held drama
            // is written while the host is still live.
            rig.Host.Shutdown();
        }

        // A second rig on the same fixture plays the part of the app's next launch.
        using var next = await AppRig.StartAsync(tiktok);
        // The count is 1 while two jobs come back, episodes 1 and 2 of B, so RestoreQueue counts
        // the drama rather than its episodes.
        Assert.Equal(1, await next.Ui.Get(next.Host.RestoreQueue));
        var jobs = next.Host.Engine.Jobs;
        Assert.Equal(new[] { EpisodeId(B, 1), EpisodeId(B, 2) }, jobs.Select(j => j.EpisodeId));
        Assert.All(jobs, j => Assert.Equal(DownloadStatus.Paused, j.Status));

        // Resuming sends the restored jobs through the licence gate again, and they are held a
        // second time.
        await next.Ui.Run(() => { next.Host.ResumeAll(); return Task.CompletedTask; });
        await next.Ui.Until(() => next.Held.Count > 0 && jobs.All(j => j.BlockedByLicence));
        // Both stores persist across rigs, so they are cleared for the tests that follow.
        QueueStore.Clear();
        CookieStore.Clear();
    }

    [Fact]
    public async Task ToolsComeFromTheirReleasesAndABadChecksumIsRefused()
    {
        var releases = TestData.NewFolder();
        // 1,100,000 zero bytes stand as the yt-dlp file, and the installed copy is checked below
        // by that length.
        var ytdlp = Release(releases, "yt-dlp/yt-dlp/2026.11.30", "yt-dlp.exe", new byte[1_100_000], "SHA2-256SUMS");
        var zip = Path.Combine(TestData.NewFolder(), "ffmpeg-master-latest-win64-gpl.zip");
        // Two executables under bin and a readme under doc, all inside a top folder, show that
        // only the bin tools are taken out and placed flat in the tools folder.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var tool in new[] { "bin/ffmpeg.exe", "bin/ffprobe.exe", "doc/readme.txt" })
                using (var entry = new StreamWriter(archive.CreateEntry("ffmpeg-master/" + tool).Open())) entry.Write(tool);
        Release(releases, "BtbN/FFmpeg-Builds/latest", Path.GetFileName(zip), File.ReadAllBytes(zip), "checksums.sha256");
        using var server = new ReleaseServerStandIn(releases);
        // Moving the real tools folder aside lets EnsureAsync start from nothing; the finally
        // block puts it back.
        var aside = ToolLocator.ToolsDir + ".aside";
        Directory.Move(ToolLocator.ToolsDir, aside);
        // TSD_RELEASES_ORIGIN makes DownloadTools fetch from the local server's origin.
        Environment.SetEnvironmentVariable("TSD_RELEASES_ORIGIN", server.Origin);
        try
        {
            var log = new List<string>();
            // EnsureAsync returns true once every tool is in place and reports its steps through
            // the log callback.
            Assert.True(await new DownloadTools(log.Add).EnsureAsync());
            Assert.Equal(1_100_000, new FileInfo(Path.Combine(ToolLocator.ToolsDir, "yt-dlp.exe")).Length);
            // Each archive entry holds its own path as text, so this content proves the bin entry
            // landed under a flat name.
            Assert.Equal("bin/ffprobe.exe", File.ReadAllText(Path.Combine(ToolLocator.ToolsDir, "ffprobe.exe")));
            Assert.False(File.Exists(Path.Combine(ToolLocator.ToolsDir, "readme.txt")));

            // A file that doesn't match its published checksum isn't installed.
            Directory.Delete(ToolLocator.ToolsDir, true);
            // The checksum file still names the hash of the 1,100,000 bytes, so the 1,200,000-byte
            // file served now can't match it.
            File.WriteAllBytes(ytdlp, new byte[1_200_000]);
            Assert.False(await new DownloadTools(log.Add).EnsureAsync());
            Assert.False(File.Exists(Path.Combine(ToolLocator.ToolsDir, "yt-dlp.exe")));
            Assert.Contains(log, l => l.Contains("didn't match its published checksum"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TSD_RELEASES_ORIGIN", null);
            // Whatever this test installed is removed first, because Directory.Move throws when
            // the target folder already exists.
            if (Directory.Exists(ToolLocator.ToolsDir)) Directory.Delete(ToolLocator.ToolsDir, true);
            Directory.Move(aside, ToolLocator.ToolsDir);
        }
    }

    /// <summary>A release's file and the checksum list that names it.</summary>
    private static string Release(string root, string release, string name, byte[] bytes, string sums)
    {
        var dir = Path.Combine(root, release);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, name), bytes);
        // One line in the common sha256sum shape: lowercase hex digest, two spaces, the file name,
        // then a newline.
        File.WriteAllText(Path.Combine(dir, sums), $"{Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()}  {name}\n");
        return Path.Combine(dir, name);
    }

    [Fact]
    public async Task AnUpdatesDownloadProgressIsRaisedOnTheWindowsThread()
    {
        using var rig = await AppRig.StartAsync(tiktok);
        var threads = new List<int>();
        var (updater, updates) = await rig.Ui.Get(() =>
        {
            // The feed and the view model are both created inside rig.Ui.Get, on the window's
            // thread; the handler records the managed id of the thread each Changed event runs on.
            var feed = new FeedUpdater();
            feed.Changed += (_, _) => threads.Add(Environment.CurrentManagedThreadId);
            // The view model gets the feed, the rig's toasts and the system clock, while its
            // remaining delegates do nothing or return false.
            return (feed, new UpdatesViewModel(feed, rig.Toasts, TimeProvider.System, (_, _) => { }, () => false, _ => { }));
        });
        await rig.Ui.Run(updater.CheckAsync);
        // Percent reaching 100 marks the last of DownloadAsync's two reports.
        await rig.Ui.Until(() => updater.Percent == 100);
        Assert.Equal("Version 2.0.0 is ready · restart to update", await rig.Ui.Get(() => updates.StatusText));
        // The list is copied on the UI thread before the check, and every recorded id must equal
        // the UI thread's own.
        Assert.All(await rig.Ui.Get(() => threads.ToList()), id => Assert.Equal(rig.Ui.Thread.ManagedThreadId, id));
    }

    /// <summary>An update feed with version 2.0.0, whose download reports from a thread of its own, as Velopack's does.</summary>
    private sealed class FeedUpdater() : AppUpdater("1.0.0")
    {
        public override bool Restart() => false;
        public override void FinishOnQuit() { }
        protected override Task<(string Version, string? Notes)?> FindAsync() => Task.FromResult<(string, string?)?>(("2.0.0", null));
        /// <summary>
        /// Task.Run puts both reports on a pool thread, so Changed arriving on the UI thread shows
        /// that AppUpdater moved it there.
        /// </summary>
        protected override Task DownloadAsync(Action<int> percent) => Task.Run(() => { percent(50); percent(100); });
    }

    [Fact]
    public void InstallerHooksTellTheInstallersCallFromANormalStart()
    {
        // The set plays the file system: only Update.exe in the folder above baseDir exists, and
        // LooksInstalled answers true for that layout.
        var installed = new HashSet<string> { Path.Combine("/apps/dramas", "Update.exe") };
        var baseDir = Path.Combine("/apps/dramas", "current") + Path.DirectorySeparatorChar;
        Assert.True(InstallerHooks.LooksInstalled(baseDir, installed.Contains));
        // A --veloapp- argument from an installed layout runs the hooks; neither an unrelated
        // argument nor a hook argument from a build folder with no Update.exe above it does.
        Assert.True(InstallerHooks.ShouldRun(new[] { "--veloapp-install", "2.0.0" }, baseDir, installed.Contains));
        Assert.False(InstallerHooks.ShouldRun(new[] { "--sample" }, baseDir, installed.Contains));
        Assert.False(InstallerHooks.ShouldRun(new[] { "--veloapp-updated" }, "/home/me/build/", installed.Contains));
        Assert.False(InstallerHooks.LooksInstalled("/home/me/build/", installed.Contains));
    }
}
