using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// The downloaded dramas on disk: one folder a drama (with its <see cref="SeriesMeta"/> sidecar
/// and cover), one "EP nn - &lt;id&gt;.mp4" file an episode, as DownloadEngine names them; and what
/// the library does with them: merge, H.264 copies, delete, play.
/// </summary>
public static class LibraryService
{
    private static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".webm", ".mov", ".m4v" };

    /// <summary>Where the H.264 copies of a drama's episodes go, inside its folder.</summary>
    public const string H264Folder = "H264";

    /// <summary>A merged drama is "&lt;drama name&gt; (merged).mp4".</summary>
    private const string MergedSuffix = " (merged).mp4";

    private static readonly Regex EpisodeFile = new(@"^EP (\d+) - .+\.[^.]+$", RegexOptions.Compiled);

    /// <summary>
    /// True for a finished video: a video extension, and not one of yt-dlp's leftovers
    /// (.part, .ytdl, a ".f&lt;format&gt;." stream before merging, a ".temp." file).
    /// </summary>
    public static bool IsFinalVideo(string path)
    {
        var name = Path.GetFileName(path);
        return VideoExtensions.Contains(Path.GetExtension(name).ToLowerInvariant())
               && !Regex.IsMatch(name, @"\.(f[\w-]+|temp|part)\.[^.]+$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Every drama folder under <paramref name="root"/>: a folder with a sidecar, episode files
    /// or a merged file. Reads the disk, so callers run it off the UI thread.
    /// </summary>
    public static List<LibrarySeries> Scan(string root)
    {
        var found = new List<LibrarySeries>();
        if (!Directory.Exists(root)) return found;
        foreach (var dir in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var meta = ReadMeta(dir);
                var episodes = ListEpisodeFiles(dir);
                var merged = Directory.EnumerateFiles(dir, "*" + MergedSuffix).FirstOrDefault(IsFinalVideo);
                if (meta == null && episodes.Count == 0 && merged == null) continue;
                var cover = Path.Combine(dir, SeriesMeta.CoverName);
                found.Add(new LibrarySeries
                {
                    DramaId = meta?.DramaId ?? "",
                    Name = meta?.Name is { Length: > 0 } name ? name : Path.GetFileName(dir),
                    DownloadedCount = episodes.Where(e => e.Healthy).Select(e => e.Number).Distinct().Count(),
                    TotalEpisodes = meta?.NumVideos ?? 0,
                    TotalBytes = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length),
                    NumWatched = meta?.NumWatched ?? 0,
                    CreateTime = meta?.CreateTime ?? 0,
                    FolderPath = dir,
                    CoverPath = File.Exists(cover) ? cover : null,
                    PlayPath = merged ?? episodes.FirstOrDefault(e => e.Healthy)?.Path,
                    HasMerged = merged != null,
                });
            }
            catch { /* a folder that can't be read is left out */ }
        }
        return found;
    }

    private static SeriesMeta? ReadMeta(string dir)
    {
        try
        {
            var path = Path.Combine(dir, SeriesMeta.FileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<SeriesMeta>(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    /// <summary>The episode files in a folder, by episode number; each says whether it is whole.</summary>
    public static List<LibraryEpisodeFile> ListEpisodeFiles(string folder)
    {
        if (!Directory.Exists(folder)) return new();
        return Directory.EnumerateFiles(folder)
            .Where(IsFinalVideo)
            .Select(f => (Path: f, Match: EpisodeFile.Match(Path.GetFileName(f))))
            .Where(x => x.Match.Success)
            .Select(x => new LibraryEpisodeFile
            {
                Number = int.Parse(x.Match.Groups[1].Value, CultureInfo.InvariantCulture),
                Path = x.Path,
                Bytes = new FileInfo(x.Path).Length,
                Healthy = IsWhole(x.Path),
            })
            .OrderBy(e => e.Number).ThenBy(e => e.Path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// False for an empty file, and for an MP4 whose boxes don't add up to the file or lack the
    /// movie header or media data, as a download cut short leaves it.
    /// </summary>
    private static bool IsWhole(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            if (fs.Length == 0) return false;
            if (Path.GetExtension(path).ToLowerInvariant() is not (".mp4" or ".m4v" or ".mov")) return true;
            Span<byte> head = stackalloc byte[16];
            bool moov = false, mdat = false;
            for (long at = 0; at < fs.Length;)
            {
                fs.Position = at;
                if (fs.Read(head[..8]) < 8) return false;
                long size = BinaryPrimitives.ReadUInt32BigEndian(head);
                var type = Encoding.ASCII.GetString(head[4..8]);
                if (size == 1)
                {
                    if (fs.Read(head[8..16]) < 8) return false;
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
                }
                else if (size == 0) size = fs.Length - at;
                if (size < 8 || at + size > fs.Length) return false;
                moov |= type == "moov";
                mdat |= type == "mdat";
                at += size;
            }
            return moov && mdat;
        }
        catch { return false; }
    }

    /// <summary>
    /// Joins the drama's whole episodes, in order, into "&lt;name&gt; (merged).mp4" with ffmpeg
    /// (in <paramref name="subfolder"/>, e.g. <see cref="H264Folder"/>, when given, from the
    /// episodes there). The picture is copied when every episode has the same codec and size and
    /// all or none have sound; otherwise it is re-encoded to the first episode's size. The sound
    /// is re-encoded to AAC. Returns the finished job's status text.
    /// </summary>
    public static async Task<string> MergeAsync(LibrarySeries series, IProgress<string>? log, CancellationToken ct,
        string? subfolder = null, IProgress<double>? progress = null)
    {
        var folder = subfolder == null ? series.FolderPath : Path.Combine(series.FolderPath, subfolder);
        var episodes = ListEpisodeFiles(folder).Where(e => e.Healthy).DistinctBy(e => e.Number).ToList();
        if (episodes.Count == 0) throw new InvalidOperationException("No whole episodes to merge.");
        var ffmpeg = ToolLocator.FfmpegPath ?? throw new InvalidOperationException("ffmpeg not found — add it in Settings.");

        log?.Report("Checking episodes…");
        var infos = new List<MediaInfo>();
        foreach (var e in episodes)
            infos.Add(await MediaTools.ProbeAsync(e.Path, ct) ?? throw new InvalidOperationException($"EP {e.Number:00} can't be read."));
        var total = infos.Sum(i => i.Duration);
        var anyAudio = infos.Any(i => i.HasAudio);
        var copy = infos.All(i => i.Shape == infos[0].Shape && i.HasAudio == infos[0].HasAudio && i.VideoCodec.Length > 0);

        var output = Path.Combine(folder, SafeNames.Component(series.Name, 120) + MergedSuffix);
        var partial = Path.ChangeExtension(output, ".part.mp4");
        var list = Path.Combine(Path.GetTempPath(), "daltanex-merge-" + Guid.NewGuid().ToString("N") + ".txt");
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostats", "-progress", "pipe:1" };
        if (copy)
        {
            log?.Report($"Joining {episodes.Count} episodes…");
            // The concat demuxer's list quotes each path; a quote inside one is closed and escaped.
            await File.WriteAllLinesAsync(list, episodes.Select(e => "file '" + e.Path.Replace("'", @"'\''") + "'"), ct);
            args.AddRange(new[] { "-f", "concat", "-safe", "0", "-i", list, "-map", "0:v:0", "-c:v", "copy" });
            args.AddRange(anyAudio ? new[] { "-map", "0:a:0", "-c:a", "aac", "-b:a", "192k" } : new[] { "-an" });
        }
        else
        {
            log?.Report($"Re-encoding {episodes.Count} episodes (their picture sizes differ)…");
            var (w, h) = (infos[0].Width, infos[0].Height);
            var graph = new StringBuilder();
            for (var i = 0; i < episodes.Count; i++)
            {
                args.AddRange(new[] { "-i", episodes[i].Path });
                graph.Append(
                    $"[{i}:v:0]scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2,setsar=1[v{i}];");
                // An episode without sound gets silence of its own length, so the sound stays in step.
                if (anyAudio)
                    graph.Append(infos[i].HasAudio
                        ? $"[{i}:a:0]aformat=sample_rates=48000:channel_layouts=stereo[a{i}];"
                        : $"anullsrc=r=48000:cl=stereo,atrim=duration={infos[i].Duration.ToString("0.###", CultureInfo.InvariantCulture)}[a{i}];");
            }
            for (var i = 0; i < episodes.Count; i++) graph.Append($"[v{i}]").Append(anyAudio ? $"[a{i}]" : "");
            graph.Append($"concat=n={episodes.Count}:v=1:a={(anyAudio ? 1 : 0)}[v]").Append(anyAudio ? "[a]" : "");
            args.AddRange(new[] { "-filter_complex", graph.ToString(), "-map", "[v]", "-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-pix_fmt", "yuv420p" });
            args.AddRange(anyAudio ? new[] { "-map", "[a]", "-c:a", "aac", "-b:a", "192k" } : new[] { "-an" });
        }
        args.AddRange(new[] { "-movflags", "+faststart", "-f", "mp4", partial });
        try
        {
            // Made only now, so nothing before the run can leave its temp folder behind.
            var psi = MediaTools.Psi(ffmpeg);
            foreach (var a in args) psi.ArgumentList.Add(a);
            var (code, _, err) = await MediaTools.RunAsync(psi, ct, line => ReportTime(line, total, progress));
            if (code != 0 || !File.Exists(partial))
                throw new InvalidOperationException("Merge failed: " + LastLine(err));
            File.Move(partial, output, overwrite: true);
        }
        finally
        {
            try { File.Delete(list); } catch { }
            try { File.Delete(partial); } catch { }
        }
        progress?.Report(100);
        return $"Merged {episodes.Count} episode{(episodes.Count == 1 ? "" : "s")} · {LibrarySeries.FormatSize(new FileInfo(output).Length)}";
    }

    /// <summary>Turns ffmpeg's "-progress" lines into a percentage of <paramref name="total"/> seconds.</summary>
    private static void ReportTime(string line, double total, IProgress<double>? progress, double done = 0, double share = 1)
    {
        if (progress == null || total <= 0 || !line.StartsWith("out_time_us=", StringComparison.Ordinal)) return;
        if (long.TryParse(line.AsSpan(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out var us))
            progress.Report(Math.Clamp(done + share * us / 1e6 / total * 100, 0, 100));
    }

    private static string LastLine(string text)
        => text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "no output from ffmpeg";

    /// <summary>
    /// Makes H.264 copies of the drama's whole episodes in its <see cref="H264Folder"/> subfolder,
    /// keeping the originals and skipping copies already made. <paramref name="speed"/> is
    /// "fast" or "quality"; <paramref name="encoder"/> "auto" picks the first H.264 encoder this
    /// ffmpeg can run. Returns the finished job's status text.
    /// </summary>
    public static async Task<string> ConvertToH264Async(LibrarySeries series, string speed, string encoder,
        IProgress<string>? log, CancellationToken ct, IProgress<double>? progress)
    {
        var ffmpeg = ToolLocator.FfmpegPath ?? throw new InvalidOperationException("ffmpeg not found — add it in Settings.");
        var episodes = ListEpisodeFiles(series.FolderPath).Where(e => e.Healthy).DistinctBy(e => e.Number).ToList();
        if (episodes.Count == 0) throw new InvalidOperationException("No whole episodes to convert.");
        if (encoder == "auto")
        {
            log?.Report("Choosing an H.264 encoder…");
            encoder = await PickEncoderAsync(ffmpeg, ct);
        }
        var outDir = Path.Combine(series.FolderPath, H264Folder);
        Directory.CreateDirectory(outDir);
        var made = 0;
        for (var i = 0; i < episodes.Count; i++)
        {
            var e = episodes[i];
            var output = Path.Combine(outDir, Path.ChangeExtension(Path.GetFileName(e.Path), ".mp4"));
            if (File.Exists(output) && IsWhole(output)) continue;
            log?.Report($"Converting EP {e.Number:00} ({i + 1}/{episodes.Count})…");
            var length = (await MediaTools.ProbeAsync(e.Path, ct))?.Duration ?? 0;
            var partial = Path.ChangeExtension(output, ".part.mp4");
            var psi = MediaTools.Psi(ffmpeg);
            var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostats", "-progress", "pipe:1",
                                          "-i", e.Path, "-map", "0:v:0", "-map", "0:a?", "-c:v", encoder, "-pix_fmt", "yuv420p" };
            if (encoder == "libx264")
                args.AddRange(speed == "fast" ? new[] { "-preset", "veryfast", "-crf", "23" } : new[] { "-preset", "medium", "-crf", "18" });
            args.AddRange(new[] { "-c:a", "copy", "-movflags", "+faststart", "-f", "mp4", partial });
            foreach (var a in args) psi.ArgumentList.Add(a);
            try
            {
                var (code, _, err) = await MediaTools.RunAsync(psi, ct,
                    line => ReportTime(line, length, progress, 100.0 * i / episodes.Count, 1.0 / episodes.Count));
                if (code != 0 || !File.Exists(partial))
                    throw new InvalidOperationException($"EP {e.Number:00} couldn't be converted: " + LastLine(err));
                File.Move(partial, output, overwrite: true);
                made++;
            }
            finally { try { File.Delete(partial); } catch { } }
        }
        progress?.Report(100);
        return made == episodes.Count ? $"Converted {made} episodes to H.264"
             : $"Converted {made} episodes to H.264 · {episodes.Count - made} already done";
    }

    /// <summary>The first of the hardware encoders, then libx264, that encodes a test frame here.</summary>
    private static async Task<string> PickEncoderAsync(string ffmpeg, CancellationToken ct)
    {
        foreach (var candidate in new[] { "h264_nvenc", "h264_qsv", "h264_amf" })
        {
            var psi = MediaTools.Psi(ffmpeg);
            foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=size=256x256:duration=0.1",
                                      "-frames:v", "1", "-c:v", candidate, "-f", "null", "-" })
                psi.ArgumentList.Add(a);
            if ((await MediaTools.RunAsync(psi, ct)).ExitCode == 0) return candidate;
        }
        return "libx264";
    }

    /// <summary>How many H.264 copies a drama folder holds.</summary>
    public static int H264Count(string folder) => ListEpisodeFiles(Path.Combine(folder, H264Folder)).Count;

    /// <summary>
    /// Removes the series' episode files once they are merged (to the Recycle Bin on Windows); how
    /// many went. The merged file, the cover and the H.264 copies stay.
    /// </summary>
    public static int DeleteEpisodes(LibrarySeries series)
    {
        var removed = 0;
        foreach (var episode in ListEpisodeFiles(series.FolderPath))
        {
            try
            {
                if (OperatingSystem.IsWindows())
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(episode.Path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else
                    File.Delete(episode.Path);
                if (!File.Exists(episode.Path)) removed++;
            }
            catch { /* a file in use stays */ }
        }
        return removed;
    }

    /// <summary>
    /// Removes the drama's folder: to the Recycle Bin on Windows, deleted elsewhere. False when
    /// it couldn't be removed (a file open or playing).
    /// </summary>
    public static bool Delete(LibrarySeries series)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(series.FolderPath,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                Directory.Delete(series.FolderPath, recursive: true);
            return !Directory.Exists(series.FolderPath);
        }
        catch { return false; }
    }

    /// <summary>Opens the drama's <see cref="LibrarySeries.PlayPath"/> in the system's player.</summary>
    public static void Play(LibrarySeries series)
    {
        if (series.PlayPath is not { } path) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
        catch { }
    }
}
