/*
 * Checks LibraryService against real media files that ffmpeg generates into fresh folders. It
 * covers scanning a drama folder written with SeriesMeta, telling whole episodes from cut ones,
 * deleting, merging episodes of matching or mixed shapes, making H.264 copies, and LibraryRepair
 * queuing only the episodes missing on disk. Episode files follow the "EP nn - id.mp4" pattern,
 * and SeriesFolder writes the metadata file that makes a folder count as a drama. The repair test
 * runs a DownloadEngine against the shared StandIns fixture and waits for its one download to
 * finish.
 */
using System.Text.Json;
using DaltaNex.Models;
using DaltaNex.Services;
using static DaltaNex.Tests.StandIns;

namespace DaltaNex.Tests;

[Collection(StandIns.Name)]
public class LibraryTests(StandIns tiktok)
{
    /// <summary>A one-second episode file made by ffmpeg, named as DownloadEngine names it.</summary>
    private static string Episode(string folder, int number, string size = "160x284", string codec = "libx264", bool sound = true)
    {
        // Number 3, for example, gives "EP 03 - 7490000000000000003.mp4": a two-digit number, and
        // an id that ends in the number.
        var path = Path.Combine(folder, $"EP {number:00} - 749000000000000000{number}.mp4");
        // lavfi's testsrc makes one second of test pattern at the given size and 15 frames a
        // second, and the optional sine input adds one second of AAC sound.
        var args = new List<string> { "-f", "lavfi", "-i", $"testsrc=size={size}:rate=15:duration=1" };
        if (sound) args.AddRange(new[] { "-f", "lavfi", "-i", "sine=duration=1", "-c:a", "aac" });
        // -shortest ends the output with the shorter input, so when sound is present both streams
        // stop at one second.
        args.AddRange(new[] { "-c:v", codec, "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-shortest", path });
        Ffmpeg(args.ToArray());
        return path;
    }

    /// <summary>
    /// NumVideos sets the episode total that the scan reports, however many files are actually in
    /// the folder.
    /// </summary>
    private static string SeriesFolder(string root, string id = "7490000000000000000", int numVideos = 3)
    {
        var dir = Path.Combine(root, "Moonlit Vows");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, SeriesMeta.FileName),
            JsonSerializer.Serialize(new SeriesMeta { DramaId = id, Name = "Moonlit Vows", NumVideos = numVideos, NumWatched = 1200 }));
        return dir;
    }

    /// <summary>
    /// The null-forgiving operator is used because every call here probes a file the test has just
    /// made.
    /// </summary>
    private static async Task<MediaInfo> Probe(string path) => (await MediaTools.ProbeAsync(path, default))!;

    [Fact]
    public void ScanReportsEpisodesSizesAndCoverAndDeleteRemovesTheFolder()
    {
        var root = TestData.NewFolder();
        var dir = SeriesFolder(root, numVideos: 5);
        var cover = Path.Combine(dir, SeriesMeta.CoverName);
        // A three-byte file saved under CoverName is enough for the scan to report it as
        // CoverPath.
        File.WriteAllBytes(cover, new byte[] { 0xFF, 0xD8, 0xFF });
        var first = Episode(dir, 1);
        Episode(dir, 2);
        // A download cut short, and yt-dlp's leftover of another.
        using (var cut = File.OpenWrite(Episode(dir, 3))) cut.SetLength(cut.Length / 2);
        // Neither this .part file nor the halved episode 3 above counts toward DownloadedCount
        // below.
        File.WriteAllText(Path.Combine(dir, "EP 04 - 7490000000000000004.mp4.part"), "partial");
        // A folder without SeriesMeta's file is skipped, so Scan returns exactly one series.
        Directory.CreateDirectory(Path.Combine(root, "not a drama"));

        var s = Assert.Single(LibraryService.Scan(root));
        // Two whole episodes are counted as downloaded, while the total of 5 comes from NumVideos.
        Assert.Equal(("7490000000000000000", "Moonlit Vows", 2, 5), (s.DramaId, s.Name, s.DownloadedCount, s.TotalEpisodes));
        // TotalBytes sums every file in the folder, including the cover, the cut episode and the
        // .part leftover.
        Assert.Equal(Directory.GetFiles(dir).Sum(f => new FileInfo(f).Length), s.TotalBytes);
        Assert.Equal(cover, s.CoverPath);
        // With no merged file present, PlayPath falls back to the first episode.
        Assert.Equal(first, s.PlayPath);
        Assert.False(s.HasMerged);
        Assert.True(s.MaybeIncomplete);

        var files = LibraryService.ListEpisodeFiles(dir);
        // The cut episode 3 is listed but marked unhealthy, and the .part file isn't listed at
        // all.
        Assert.Equal(new[] { 1, 2, 3 }, files.Select(f => f.Number));
        Assert.Equal(new[] { true, true, false }, files.Select(f => f.Healthy));
        Assert.EndsWith(" · incomplete", files[2].StateText);

        Assert.True(LibraryService.Delete(s));
        Assert.False(Directory.Exists(dir));
        Assert.Empty(LibraryService.Scan(root));
    }

    /// <summary>Merges three episodes made as asked; the log, the percentages and the merged file's shape.</summary>
    private static async Task<(List<string> Log, List<double> Percents, MediaInfo Merged, string Path)> Merge(params (string Size, bool Sound)[] episodes)
    {
        // Each call gets its own root, so the several merges in one test never see each other's
        // output.
        var dir = SeriesFolder(TestData.NewFolder());
        for (var n = 1; n <= episodes.Length; n++) Episode(dir, n, episodes[n - 1].Size, sound: episodes[n - 1].Sound);
        var (log, percents) = (new List<string>(), new List<double>());
        var text = await LibraryService.MergeAsync(LibraryService.Scan(Path.GetDirectoryName(dir)!)[0], new SyncProgress<string>(log), default,
                                                   progress: new SyncProgress<double>(percents));
        Assert.StartsWith($"Merged {episodes.Length} episodes · ", text);
        var merged = Path.Combine(dir, "Moonlit Vows (merged).mp4");
        return (log, percents, await Probe(merged), merged);
    }

    [Fact]
    public async Task MergeMakesOneFileAsLongAsTheEpisodes()
    {
        // Same shape: the picture is copied.
        var (log, percents, info, path) = await Merge(("160x284", true), ("160x284", true), ("160x284", true));
        // Matching shapes give the "Joining" message; the mixed sizes below give "Re-encoding"
        // instead.
        Assert.Contains("Joining 3 episodes…", log);
        // Three one-second episodes should add to about three seconds, within 0.3.
        Assert.Equal(3.0, info.Duration, 0.3);
        Assert.Equal("h264:160x284", info.Shape);
        Assert.Equal(100, percents[^1]);
        // Two GetDirectoryName steps go from the merged file to the drama folder and then to the
        // root that Scan takes.
        var rescanned = LibraryService.Scan(Path.GetDirectoryName(Path.GetDirectoryName(path))!)[0];
        Assert.True(rescanned.HasMerged);
        Assert.Equal(path, rescanned.PlayPath);

        // Another frame size: re-encoded to the first episode's size.
        (log, _, info, _) = await Merge(("160x284", true), ("240x426", true), ("160x284", true));
        Assert.Contains(log, l => l.StartsWith("Re-encoding 3 episodes"));
        Assert.Equal(3.0, info.Duration, 0.3);
        // The 240x426 episode is scaled, so the merged shape stays at the first episode's 160x284.
        Assert.Equal("h264:160x284", info.Shape);

        // An episode without sound gets silence, so the sound stays as long as the picture.
        (_, _, info, _) = await Merge(("160x284", true), ("160x284", false), ("160x284", true));
        Assert.Equal(3.0, info.Duration, 0.3);
        Assert.True(info.HasAudio);
    }

    [Fact]
    public async Task ConversionWritesH264CopiesThatMergeToo()
    {
        var dir = SeriesFolder(TestData.NewFolder());
        // libx265 makes HEVC episodes, which ffprobe reports as "hevc".
        Episode(dir, 1, codec: "libx265");
        Episode(dir, 2, codec: "libx265");
        var series = LibraryService.Scan(Path.GetDirectoryName(dir)!)[0];

        // The copies go into the H264Folder subfolder, and the originals stay HEVC, as the
        // PlayPath probe below shows.
        Assert.Equal("Converted 2 episodes to H.264", await LibraryService.ConvertToH264Async(series, "fast", "auto", null, default, null));
        Assert.Equal(2, LibraryService.H264Count(dir));
        foreach (var copy in Directory.GetFiles(Path.Combine(dir, LibraryService.H264Folder)))
            Assert.Equal("h264", (await Probe(copy)).VideoCodec);
        Assert.Equal("hevc", (await Probe(series.PlayPath!)).VideoCodec);

        // Passing H264Folder merges the copies rather than the originals, and the merged file is
        // written inside that subfolder.
        await LibraryService.MergeAsync(series, null, default, LibraryService.H264Folder);
        Assert.Equal(2.0, (await Probe(Path.Combine(dir, "H264", "Moonlit Vows (merged).mp4"))).Duration, 0.3);
    }

    [Fact]
    public async Task RepairQueuesExactlyTheMissingEpisode()
    {
        var engine = DownloadEngineTests.NewEngine();
        var dir = SeriesFolder(engine.OutputRoot, A);
        // Episodes 1 and 3 are copies of a fixture file, leaving episode 2 as the only gap.
        foreach (var n in new[] { 1, 3 })
            File.Copy(tiktok.Catalog.Dramas[0].Episodes[0].Formats[0].File, Path.Combine(dir, $"EP {n:00} - {EpisodeId(A, n)}.mp4"));
        var series = LibraryService.Scan(engine.OutputRoot)[0];

        // RunAsync compares the folder with the resolved drama and enqueues on the given engine
        // only what is missing.
        var outcome = await LibraryRepair.RunAsync(series, new Resolver(tiktok.Page), engine, null);
        Assert.Equal(1, outcome.Requeued);
        var job = Assert.Single(engine.Jobs);
        Assert.Equal((2, EpisodeId(A, 2)), (job.Number, job.EpisodeId));
        // Waiting for Done makes the second run see episode 2 on disk.
        await DownloadEngineTests.Until(() => job.Status == DownloadStatus.Done);
        Assert.True(File.Exists(Path.Combine(dir, $"EP 02 - {EpisodeId(A, 2)}.mp4")));

        // On a fresh scan nothing is missing, so nothing is queued and the message reports the
        // drama complete.
        outcome = await LibraryRepair.RunAsync(LibraryService.Scan(engine.OutputRoot)[0], new Resolver(tiktok.Page), engine, null);
        Assert.Equal(("Moonlit Vows is complete — all 3 episodes are here.", 0), (outcome.Message, outcome.Requeued));
    }
}
