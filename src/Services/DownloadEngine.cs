using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// Runs downloads through a bundled yt-dlp.exe.
///
/// yt-dlp picks the matching audio and, with ffmpeg beside it, merges the streams.
///
/// Progress comes from yt-dlp's --progress-template, one machine-readable line per poll:
///     #PROG <downloaded>|<total>|<total-estimate>|<bytes-per-sec>|<eta-secs>
/// We use our own prefix so nothing else on stdout is mistaken for it.
/// </summary>
public sealed class DownloadEngine
{
    /// <summary>Where the queue's state changes run: the context the engine was created on.
    /// Null (no context) runs them inline, one at a time.</summary>
    private readonly SynchronizationContext? _context;
    private readonly object _inline = new();
    private int _running;
    private int _maxConcurrent = 4;
    private int _maxSeries = 2;

    public const int MaxConcurrentLimit = 8;
    public const int TotalParallelLimit = 16;
    private const int FragmentConnections = 8;
    private const string ProgTag = "#PROG";
    // -k1M is the minimum segment aria2 accepts — finer granularity keeps all sockets busy
    // through small files; --min-split-size avoids needless splitting when there's little left.
    internal const string Aria2Args = "aria2c:--no-conf -x8 -s8 -k1M --min-split-size=1M --file-allocation=none";
    public const int PreviewSeconds = 60;
    /// <summary>The extractor cannot prove an episode belongs to its drama.</summary>
    internal const string NotVerifiedText = "Couldn't confirm this episode is part of this drama — press Retry";
    // NTFS' MAX_PATH is 260 and counts the last component's terminator — so the usable
    // budget for the full path string is 259 chars.
    private const int MaxPathChars = 259;
    private const int PathTailChars = 91;

    public int MaxConcurrent
    {
        get => _maxConcurrent;
        set
        {
            _maxConcurrent = Math.Clamp(value, 1, MaxConcurrentLimit);
            Pump();
        }
    }

    public int MaxSeries
    {
        get => _maxSeries;
        set
        {
            _maxSeries = Math.Clamp(value, 1, MaxConcurrentLimit);
            Pump();
        }
    }

    public string OutputRoot { get; set; }

    /// <summary>Whether an episode file already there is downloaded again instead of kept.</summary>
    public bool Overwrite { get; set; }

    /// <summary>Whether a drama's episodes are joined into one file once they are all in.</summary>
    public bool MergeWhenDone { get; set; }

    /// <summary>Whether the episodes go once their merge checked out (with <see cref="MergeWhenDone"/>).</summary>
    public bool DeleteAfterMerge { get; set; }

    /// <summary>Whether an H.264 copy of each episode is made once the drama is in.</summary>
    public bool H264Copy { get; set; }

    // Each drama's episodes already given their end-of-drama task, by count.
    private readonly Dictionary<DownloadGroup, int> _finished = new();

    public ObservableCollection<DownloadJob> Jobs { get; } = new();
    public ObservableCollection<DownloadGroup> Groups { get; } = new();

    public DownloadEngine()
    {
        _context = SynchronizationContext.Current;
        OutputRoot = DefaultOutputRoot;

        // Once at launch (the engine's owner sweeps again at shutdown). Covers a process killed
        // mid-preview that never returned down the exit path.
        _ = Task.Run(() => Maintenance.SweepPreviews());
    }

    /// <summary>Runs <paramref name="action"/> on the engine's context, or inline when it has none.</summary>
    private void Post(Action action)
    {
        if (_context == null) { lock (_inline) action(); }
        else _context.Post(_ => action(), null);
    }

    public static string DefaultOutputRoot
    {
        get
        {
            var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            var named = Path.Combine(videos, "DaltaNex");
            return Directory.Exists(named) ? named : Path.Combine(videos, "TikTok ShortDrama");
        }
    }

    /// <summary>Already queued or on disk for this episode.</summary>
    public bool IsQueued(string episodeId, string quality)
    {
        // Done and Canceled jobs don't count, so an episode can be queued again after it finishes
        // or is cancelled; quality plays no part in the match.
        return Jobs.Any(j => j.Kind == JobKind.Episode
                             && j.EpisodeId == episodeId
                             && j.Status is not (DownloadStatus.Done or DownloadStatus.Canceled));
    }

    public void Enqueue(DownloadJob job)
    {
        Jobs.Add(job);
        var group = Groups.FirstOrDefault(g => g.DramaId == job.DramaId);
        if (group == null)
        {
            group = new DownloadGroup(job);
            Groups.Add(group);
        }
        group.Add(job);
        Pump();
    }

    /// <summary>Restored from the last session — listed, but not started until Resume.</summary>
    public void RestorePaused(DownloadJob job)
    {
        // A job saved with codec "auto" gets back the codec recorded for that episode, if one was
        // saved.
        if (job.Kind == JobKind.Episode && job.Codec == "auto" && QueueStore.SavedCodec(job.EpisodeId) is { } saved)
            job.RestoreCodec(saved);
        job.Status = DownloadStatus.Paused;
        job.StatusText = "Paused";
        Jobs.Add(job);
        var group = Groups.FirstOrDefault(g => g.DramaId == job.DramaId);
        if (group == null) { group = new DownloadGroup(job); Groups.Add(group); }
        group.Add(job);
    }

    public void ResumeAll()
    {
        foreach (var j in Jobs)
            if (j.Status == DownloadStatus.Paused)
            {
                j.Status = DownloadStatus.Queued;
                j.StatusText = "Queued";
            }
        Pump();
    }

    public bool HasPaused => Jobs.Any(j => j.Status == DownloadStatus.Paused);

    /// <summary>
    /// Holds a job: a waiting or licence-held one at once, a running one once its tool has
    /// stopped. It keeps its place and goes on after <see cref="Resume"/>.
    /// </summary>
    public void Pause(DownloadJob job)
    {
        if (job.Kind != JobKind.Episode) return;
        if (job.Status == DownloadStatus.Queued || IsLicenceBlocked(job))
        {
            job.BlockedByLicence = false;
            job.Status = DownloadStatus.Paused;
            job.StatusText = "Paused";
        }
        else if (job.IsActive)
        {
            job.PauseAsked = true;
            try { job.Cts?.Cancel(); } catch { }
        }
    }

    /// <summary>A paused job goes back in the queue.</summary>
    public void Resume(DownloadJob job)
    {
        if (job.Status != DownloadStatus.Paused) return;
        job.Status = DownloadStatus.Queued;
        job.StatusText = "Queued";
        Pump();
    }

    /// <summary>Stops a drama's jobs and takes the drama out of the queue.</summary>
    public void RemoveGroup(DownloadGroup group)
    {
        CancelGroup(group);
        foreach (var j in group.Jobs) Jobs.Remove(j);
        Groups.Remove(group);
    }

    public void RemovePaused()
    {
        // Goes backwards so removing an item doesn't shift the items still to be visited.
        for (var i = Jobs.Count - 1; i >= 0; i--)
            if (Jobs[i].Status == DownloadStatus.Paused) Jobs.RemoveAt(i);
        PruneGroups();
    }

    public void Cancel(DownloadJob job)
    {
        job.PauseAsked = false;
        // A job that hasn't started, or is held by the licence, is marked Canceled at once; a
        // running job only has its token cancelled and RunJobAsync sets the final status.
        if (job.Status is DownloadStatus.Queued or DownloadStatus.Paused || IsLicenceBlocked(job))
        {
            // The flag is cleared so ResumeLicenceBlocked doesn't put a cancelled job back in the
            // queue.
            job.BlockedByLicence = false;
            job.Status = DownloadStatus.Canceled;
            job.StatusText = "Canceled";
            try { job.Cts?.Cancel(); } catch { }
        }
        else
        {
            try { job.Cts?.Cancel(); } catch { }
        }
    }

    public void Retry(DownloadJob job)
    {
        if (!job.CanRetry || job.Kind != JobKind.Episode) return;
        job.BlockedByLicence = false;
        job.Progress = 0;
        job.Speed = "";
        job.Eta = "";
        job.StatusText = "Queued";
        job.Status = DownloadStatus.Queued;
        Pump();
    }

    public void ClearFinished()
    {
        for (var i = Jobs.Count - 1; i >= 0; i--)
            if (Jobs[i].Status is DownloadStatus.Done or DownloadStatus.Canceled)
                Jobs.RemoveAt(i);
        PruneGroups();
    }

    /// <summary>
    /// Failed only because the licence gate refused it; ResumeLicenceBlocked can put it
    /// back in the queue.
    /// </summary>
    private static bool IsLicenceBlocked(DownloadJob job)
        => job.BlockedByLicence && job.Status == DownloadStatus.Error;

    public void CancelAll()
    {
        // Iterates over a copy because Cancel can change job state while the loop is running.
        foreach (var j in Jobs.ToList())
            if (j.CanCancel || IsLicenceBlocked(j)) Cancel(j);
    }

    /// <summary>
    /// End everything still in flight, then empty the queue.
    /// </summary>
    public void ClearAll()
    {
        // Cancel first so running processes are killed through their tokens before the jobs leave
        // the list.
        CancelAll();
        Jobs.Clear();
        Groups.Clear();
    }

    public void CancelGroup(DownloadGroup group)
    {
        foreach (var j in group.Jobs.ToList())
            if (j.CanCancel || IsLicenceBlocked(j)) Cancel(j);
    }

    public void RetryGroup(DownloadGroup group)
    {
        foreach (var j in group.Jobs.ToList())
            if (j.CanRetry) Retry(j);
    }

    private void PruneGroups()
    {
        // A drama with no jobs left in the queue isn't a download any more.
        for (var i = Groups.Count - 1; i >= 0; i--)
            if (Groups[i].Jobs.All(j => !Jobs.Contains(j))) Groups.RemoveAt(i);
    }

    /// <summary>
    /// Downloads the first minute of one episode to the preview folder and returns the file —
    /// used by the card's hover preview.
    ///
    /// Tries a sectioned download first. If that fails, fetches the whole episode and cuts it
    /// down with ffmpeg -c copy — a stream copy has nothing to decode, so it finishes in seconds.
    /// </summary>
    public async Task<string> PreviewDownloadAsync(string episodeId, IProgress<string> log, CancellationToken ct)
    {
        if (!DownloadJob.IsValidId(episodeId))
            throw new InvalidOperationException("This episode has no valid id.");
        var ytdlp = ToolLocator.YtDlpPath
                    ?? throw new InvalidOperationException("yt-dlp.exe not found — add it in the Downloads panel.");
        // A dedicated directory: clearing it can never touch another process's file.
        var dir = Maintenance.PreviewDir;
        Directory.CreateDirectory(dir);
        // Only previews older than ten minutes are swept, so one still being shown is left alone.
        Maintenance.SweepPreviews(TimeSpan.FromMinutes(10));

        string outPath = Path.Combine(dir, $"clip_{episodeId}.mp4");
        // A clip already on disk is reused without running yt-dlp.
        if (File.Exists(outPath)) return outPath;

        // Disposed when the method ends, after both yt-dlp runs have used the cookie file.
        using var cookies = CookieStore.ForTool();

        ProcessStartInfo PreviewPsi(bool clipOnly, string outTemplate)
        {
            var psi = MediaTools.Psi(ytdlp);
            foreach (var a in PreviewArgs(episodeId, outTemplate, clipOnly))
                psi.ArgumentList.Add(a);
            if (cookies != null) { psi.ArgumentList.Add("--cookies"); psi.ArgumentList.Add(cookies.Path); }
            var ffmpegDir = ToolLocator.FfmpegDir;
            if (ffmpegDir != null) { psi.ArgumentList.Add("--ffmpeg-location"); psi.ArgumentList.Add(ffmpegDir); }
            return psi;
        }
        void Clean(string prefix)
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, prefix + episodeId + ".*"))
                    File.Delete(f);
            }
            catch { }
        }

        log?.Report("Fetching preview…");
        var (code, _, err) = await MediaTools.RunAsync(PreviewPsi(clipOnly: true, Path.Combine(dir, $"clip_{episodeId}.%(ext)s")), ct);
        if (code == 0 && File.Exists(outPath)) return outPath;
        // A partial clip must not poison the fallback below.
        Clean("clip_");

        // The sectioned download failed: fetch the whole video and cut it down with
        // ffmpeg -c copy.
        var ffmpeg = ToolLocator.FfmpegPath;
        // Without ffmpeg there is no way to cut the whole episode, so the clip attempt's own error
        // is reported.
        if (ffmpeg == null) throw new InvalidOperationException(ExtractError(err, err, code, null));

        string fullPath = Path.Combine(dir, $"whole_{episodeId}.mp4");
        try
        {
            (code, _, err) = await MediaTools.RunAsync(PreviewPsi(clipOnly: false, Path.Combine(dir, $"whole_{episodeId}.%(ext)s")), ct);
            if (code != 0 || !File.Exists(fullPath))
                throw new InvalidOperationException(ExtractError(err, err, code, null));

            var cut = MediaTools.Psi(ffmpeg);
            // -map 0: keep every stream, not just ffmpeg's automatic pick.
            foreach (var a in new[] { "-y", "-hide_banner", "-loglevel", "error",
                                      "-i", fullPath, "-t", PreviewSeconds.ToString(), "-map", "0", "-c", "copy",
                                      "-movflags", "+faststart", "-f", "mp4", outPath + ".partial" })
                cut.ArgumentList.Add(a);
            var (r2, _, e2) = await MediaTools.RunAsync(cut, ct);
            if (r2 != 0 || !File.Exists(outPath + ".partial"))
                throw new InvalidOperationException("Preview failed: " + e2.Trim());
            File.Move(outPath + ".partial", outPath, overwrite: true);
            return outPath;
        }
        finally
        {
            // The whole episode is always deleted, whether the cut worked, failed or was
            // cancelled.
            Clean("whole_");
            try { File.Delete(outPath + ".partial"); } catch { }
        }
    }

    /// <summary>
    /// yt-dlp args for the preview download: the smallest stream, muxed if possible, otherwise
    /// separate video/audio merged to mp4. With clipOnly only the first PreviewSeconds are fetched.
    /// </summary>
    internal static List<string> PreviewArgs(string episodeId, string outTemplate, bool clipOnly = true)
    {
        var args = new List<string>
        {
            "--ignore-config", "--no-plugin-dirs",
            // The author segment is a placeholder; the video id alone identifies the episode.
            "https://www.tiktok.com/@_/video/" + episodeId,
            "--no-playlist", "--no-warnings", "--no-color",
            // Smallest resolution and bitrate first — a preview doesn't need more.
            "-S", "+res,+br",
            "-f", "b/bv*+ba",
            "--merge-output-format", "mp4",
            "-o", outTemplate,
        };
        // The fallback path fetches the whole episode and cuts it afterwards.
        if (clipOnly)
            args.AddRange(new[] { "--download-sections", $"*0-{PreviewSeconds}" });
        return args;
    }

    /// <summary>
    /// Downloads a whole episode to <paramref name="target"/> for the player, which plays the file
    /// as it grows: the best single muxed format, written in place (no .part), with its captions
    /// beside it. <paramref name="progress"/> hears the share done (0 to 1) and the expected size.
    /// </summary>
    public async Task WatchAsync(string episodeId, string target, Action<double, long>? progress, CancellationToken ct)
    {
        if (!DownloadJob.IsValidId(episodeId))
            throw new InvalidOperationException("This episode has no valid id.");
        var ytdlp = ToolLocator.YtDlpPath
                    ?? throw new InvalidOperationException("yt-dlp.exe not found — add it in Settings.");
        using var cookies = CookieStore.ForTool();
        var psi = MediaTools.Psi(ytdlp);
        foreach (var a in new[] { "--ignore-config", "--no-plugin-dirs", "https://www.tiktok.com/@_/video/" + episodeId,
                                  "--no-playlist", "--newline", "--no-color", "--no-warnings", "--no-part", "--force-overwrites",
                                  "-S", "res,br", "-f", "b", "-o", target, "--write-subs", "--sub-langs", "all",
                                  "--progress-template", $"download:{ProgTag} %(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.eta)s" })
            psi.ArgumentList.Add(a);
        if (cookies != null) { psi.ArgumentList.Add("--cookies"); psi.ArgumentList.Add(cookies.Path); }
        if (ToolLocator.FfmpegDir is { } ffmpegDir) { psi.ArgumentList.Add("--ffmpeg-location"); psi.ArgumentList.Add(ffmpegDir); }
        var (code, _, err) = await MediaTools.RunAsync(psi, ct, line =>
        {
            if (progress == null || !line.StartsWith(ProgTag, StringComparison.Ordinal)) return;
            var parts = line[ProgTag.Length..].Trim().Split('|');
            if (parts.Length < 3) return;
            var total = ParseLong(parts[1]) is > 0 and var exact ? exact : ParseLong(parts[2]);
            if (total > 0) progress(Math.Clamp(ParseLong(parts[0]) / (double)total, 0, 1), total);
        });
        if (code != 0 || !File.Exists(target))
            throw new InvalidOperationException(ExtractError(err, err, code, null));
        progress?.Invoke(1, new FileInfo(target).Length);
    }

    /// <summary>
    /// The highest format height this episode's manifest offers, as a short label with its
    /// codec — drawn on an episode card before anyone has downloaded it. Null on any failure
    /// rather than an error, so a card just shows no figure.
    /// </summary>
    public async Task<string?> QueryBestLabelAsync(string episodeId, CancellationToken ct)
    {
        var ytdlp = ToolLocator.YtDlpPath;
        if (ytdlp == null || !DownloadJob.IsValidId(episodeId)) return null;
        var psi = MediaTools.Psi(ytdlp);
        foreach (var a in new[] { "--ignore-config", "--no-plugin-dirs",
                                  "https://www.tiktok.com/@_/video/" + episodeId,
                                  "--no-playlist", "--no-warnings", "--simulate", "-S", "res,br",
                                  "-f", "bv*+ba/b", "--print", "%(height)s|%(vcodec)s" })
            psi.ArgumentList.Add(a);
        using var cookies = CookieStore.ForTool();
        if (cookies != null) { psi.ArgumentList.Add("--cookies"); psi.ArgumentList.Add(cookies.Path); }
        try
        {
            var (_, stdout, _) = await MediaTools.RunAsync(psi, ct);
            // Only the first output line holding a '|' is read, which is the line written by the
            // --print template.
            var heights = stdout.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Contains('|'));
            if (heights == null) return null;
            var parts = heights.Split('|');
            if (!int.TryParse(parts[0], out var h)) return null;
            var codec = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
            // Heights map onto the tier labels: 1800 and up read as 1080p, 1200 and up as 720p,
            // 900 and up as 540p; anything lower is shown as its raw height, e.g. 640 gives
            // "640p".
            var res = h >= 1800 ? "1080p" : h >= 1200 ? "720p" : h >= 900 ? "540p" : $"{h}p";
            var fmt = codec.Contains("hev") || codec.Contains("265") ? "HEVC"
                    : codec.Contains("264") || codec.Contains("avc") ? "H.264" : codec.ToUpperInvariant();
            return fmt.Length > 0 ? $"up to {res} · {fmt}" : $"up to {res}";
        }
        catch { return null; }
    }

    /// <summary>Checks the licence for a drama before its first download. Null means no gate.</summary>
    public Func<string, Task<Licensing.GateResult>>? DownloadGate { get; set; }

    /// <summary>A drama hit its limit while downloading — the view raises the paywall.</summary>
    public event Action<string, string, Licensing.GateResult>? DramaBlocked;

    // Per-drama result of the gate, checked once and shared by every episode the user
    // queues afterwards.
    private readonly Dictionary<string, bool> _entitled = new();
    private readonly HashSet<string> _gateChecking = new();
    internal EpisodeOwnerCheck OwnerCheck { get; set; } = new();

    private bool Entitled(string dramaId)
    {
        // With no gate every drama is entitled; once a drama has a cached result, refused or not,
        // it passes here and never starts a second check.
        if (DownloadGate == null || _entitled.ContainsKey(dramaId)) return true;
        StartGateCheck(dramaId);
        return false;
    }

    private void StartGateCheck(string dramaId)
    {
        // The set stops a second check for a drama that already has one in flight.
        if (!_gateChecking.Add(dramaId)) return;
        foreach (var j in Jobs)
            if (j.DramaId == dramaId && j.Kind == JobKind.Episode && j.Status == DownloadStatus.Queued)
                j.StatusText = "Checking licence…";
        _ = RunGateAsync(dramaId);
    }

    private async Task RunGateAsync(string dramaId)
    {
        Licensing.GateResult r;
        try { r = await DownloadGate!(dramaId); }
        catch { r = new Licensing.GateResult(false, false, "offline", 0, 2); }
        // The job lists and _entitled are changed only on the engine's context, so the result is
        // applied there.
        Post(() =>
        {
            _gateChecking.Remove(dramaId);
            var waiting = Jobs.Where(j => j.DramaId == dramaId && j.Kind == JobKind.Episode
                                          && j.Status == DownloadStatus.Queued).ToList();
            if (r.Allowed)
            {
                // Stores whether the drama is licensed, not just allowed; PumpCore reads false to
                // mean a free-plan run.
                _entitled[dramaId] = r.Licensed;
                foreach (var j in waiting) j.StatusText = "Queued";
                PumpCore();
            }
            else
            {
                var text = r.Reason == "offline" ? "Can't reach the licence server"
                           : r.Reason.StartsWith("offline_", StringComparison.Ordinal)
                               ? "Can't check your licence right now"
                               : "Free daily limit reached";
                foreach (var j in waiting)
                {
                    j.BlockedByLicence = true;
                    j.Status = DownloadStatus.Error;
                    j.StatusText = text;
                }
                // Raised once per check, named after the first waiting job, and only if some job
                // was actually blocked.
                if (waiting.Count > 0)
                    DramaBlocked?.Invoke(dramaId, waiting[0].DramaName, r);
            }
        });
    }

    /// <summary>Dramas refused by an earlier gate check get another try, and their blocked jobs go back in the queue.</summary>
    public void ResumeLicenceBlocked()
    {
        // Only refusals are dropped, so licensed and free dramas already passed are not checked
        // again.
        foreach (var id in _entitled.Where(kv => !kv.Value).Select(kv => kv.Key).ToList())
            _entitled.Remove(id);
        var requeued = false;
        foreach (var j in Jobs)
            if (j.BlockedByLicence && j.Status == DownloadStatus.Error)
            {
                // Un-block the job too, or the UI keeps showing a licence error
                // next to a queued job that actually runs.
                j.BlockedByLicence = false;
                j.Progress = 0;
                j.Status = DownloadStatus.Queued;
                j.StatusText = "Queued";
                requeued = true;
            }
        if (requeued) Pump();
    }

    public void ForgetLicensedEntitlements()
    {
        // Dropping only licensed entries makes those dramas go through the gate again on their
        // next job.
        foreach (var id in _entitled.Where(kv => kv.Value).Select(kv => kv.Key).ToList())
            _entitled.Remove(id);
    }

    private void Pump()
    {
        // Already on the engine's context: run now, as before.
        if (_context != null && SynchronizationContext.Current == _context) PumpCore();
        else Post(PumpCore);
    }

    private void PumpCore()
    {
        // Total slots are series times episodes per series, capped at TotalParallelLimit; e.g. 2
        // series × 4 = 8, while 4 × 8 = 32 is held to 16.
        var cap = Math.Min(_maxSeries * _maxConcurrent, TotalParallelLimit);
        while (_running < cap)
        {
            // Rebuilt on every pass, because the job started on the previous pass changes the
            // per-series counts.
            var perSeries = Jobs.Where(j => j.Kind == JobKind.Episode
                                          && j.Status is DownloadStatus.Downloading or DownloadStatus.Merging)
                                .GroupBy(j => j.DramaId)
                                .ToDictionary(g => g.Key, g => g.Count());
            // A drama already running may add episodes up to _maxConcurrent; a drama not yet
            // running may start only while fewer than _maxSeries dramas are active.
            var next = Jobs.FirstOrDefault(j => j.Kind == JobKind.Episode
                                                && j.Status == DownloadStatus.Queued
                                                && Entitled(j.DramaId)
                                                && (perSeries.TryGetValue(j.DramaId, out var c)
                                                    ? c < _maxConcurrent
                                                    : perSeries.Count < _maxSeries));
            if (next == null) break;

            // Counted here on the engine's context and given back only in JobFinished, also on
            // it, so _running is never touched from two threads.
            _running++;
            next.Status = DownloadStatus.Downloading;
            next.StatusText = "Starting…";
            // The plan is fixed when the job starts.
            // The plan is read from the cached gate result: only a drama that passed the gate
            // without a licence counts as free, which adds the episode ownership check.
            var freePlan = DownloadGate != null && _entitled.TryGetValue(next.DramaId, out var lic) && !lic;
            var cts = new CancellationTokenSource();
            next.Cts = cts;
            _ = Task.Run(() => RunJobAsync(next, cts, freePlan));
        }
    }

    /// <summary>
    /// Looks for the exact mp4 name first, then any finished video for the episode under the
    /// path-safe id; an empty string means the quality couldn't be measured.
    /// </summary>
    internal static async Task<string> DetectActualQualityAsync(string dir, DownloadJob job)
    {
        try
        {
            var path = Path.Combine(dir, $"EP {job.Number:00} - {job.EpisodeId}.mp4");
            var probeTarget = File.Exists(path)
                ? path
                : Directory.EnumerateFiles(dir, $"EP {job.Number:00} - {SafeNames.IdForPath(job.EpisodeId)}.*")
                           .FirstOrDefault(LibraryService.IsFinalVideo);
            if (probeTarget == null) return "";
            var mi = await MediaTools.ProbeAsync(probeTarget, CancellationToken.None);
            return mi == null ? "" : DownloadJob.TierFor(mi.Width, mi.Height);
        }
        catch { return ""; }
    }

    public void EnqueueLibraryTask(DownloadJob job,
        Func<IProgress<string>, IProgress<double>, CancellationToken, Task<string>> work)
    {
        Jobs.Add(job);
        var group = Groups.FirstOrDefault(g => g.DramaId == job.DramaId);
        if (group == null)
        {
            group = new DownloadGroup(job);
            Groups.Add(group);
        }
        group.Add(job);
        _ = Task.Run(() => RunLibraryTaskAsync(job, work));
    }

    private async Task RunLibraryTaskAsync(DownloadJob job,
        Func<IProgress<string>, IProgress<double>, CancellationToken, Task<string>> work)
    {
        var cts = new CancellationTokenSource();
        job.Cts = cts;
        // Shown until the library gate frees up.
        job.StatusText = "Waiting…";
        // The wait happens before the status changes, so a job cancelled while waiting ends here
        // as Canceled instead of starting.
        await LibraryGate.WaitAsync();
        try
        {
            if (cts.IsCancellationRequested || job.Status == DownloadStatus.Canceled)
            {
                job.Status = DownloadStatus.Canceled;
                job.StatusText = "Canceled";
                return;
            }
            job.Status = DownloadStatus.Downloading;
            job.StatusText = "Starting…";
            var progress = new Progress<string>(m => job.StatusText = m);
            var percent = new Progress<double>(v => job.Progress = Math.Clamp(v, 0, 100));
            var result = await work(progress, percent, cts.Token);
            job.Progress = 100;
            job.Status = DownloadStatus.Done;
            job.StatusText = result;
        }
        catch (OperationCanceledException)
        {
            job.Status = DownloadStatus.Canceled;
            job.StatusText = "Canceled";
        }
        catch (Exception ex)
        {
            job.Status = DownloadStatus.Error;
            job.StatusText = ex.Message;
        }
        finally
        {
            // Clears job.Cts only if it still holds this run's source, so a source put there by a
            // later run survives.
            Interlocked.CompareExchange(ref job.Cts, null, cts);
            cts.Dispose();
            LibraryGate.Release();
        }
    }

    private void JobFinished(DownloadJob job)
    {
        Post(() =>
        {
            // Kept from going below zero even if finishes outnumber starts.
            _running = Math.Max(0, _running - 1);
            FinishDrama(job);
            PumpCore();
        });
    }

    /// <summary>
    /// A drama whose episodes are all in gets what the options ask for, once for those episodes:
    /// H.264 copies, then the merge, then the episodes' removal once the merge checked out.
    /// </summary>
    private void FinishDrama(DownloadJob finished)
    {
        if (!MergeWhenDone && !H264Copy) return;
        var group = Groups.FirstOrDefault(g => g.Jobs.Contains(finished));
        var episodes = group?.Jobs.Where(j => j.Kind == JobKind.Episode).ToList();
        if (group == null || episodes!.Any(j => j.Status != DownloadStatus.Done)
            || (_finished.TryGetValue(group, out var seen) && seen >= episodes!.Count)) return;
        _finished[group] = episodes!.Count;
        var folder = finished.OutputPath;
        if (folder == null || ToolLocator.FfmpegPath == null) return;
        bool merge = MergeWhenDone, delete = DeleteAfterMerge, h264 = H264Copy;
        EnqueueLibraryTask(new DownloadJob
        {
            DramaId = group.DramaId, DramaName = group.Name, Number = 0, CoverUrl = group.CoverUrl, OutputPath = folder,
            EpisodeId = merge ? nameof(JobKind.Merge) : nameof(JobKind.Convert), Kind = merge ? JobKind.Merge : JobKind.Convert,
        }, async (log, percent, ct) =>
        {
            var series = LibraryService.Scan(Path.GetDirectoryName(folder)!).FirstOrDefault(s => s.FolderPath == folder)
                         ?? throw new InvalidOperationException("The drama's folder is gone.");
            var said = new List<string>();
            if (h264) said.Add(await LibraryService.ConvertToH264Async(series, "quality", "auto", log, ct, percent));
            if (merge)
            {
                said.Add(await LibraryService.MergeAsync(series, log, ct, progress: percent));
                if (delete)
                {
                    var removed = LibraryService.DeleteEpisodes(series);
                    said.Add(removed == 1 ? "1 episode removed" : $"{removed} episodes removed");
                }
            }
            return string.Join(" · ", said);
        });
    }

    private async Task RunJobAsync(DownloadJob job, CancellationTokenSource cts, bool freePlan)
    {
        var err = new StringBuilder();
        var full = new StringBuilder();
        try
        {
            // Checked before anything slow, so a job cancelled between being picked and this
            // thread starting does no work.
            cts.Token.ThrowIfCancellationRequested();
            if (freePlan)
            {
                job.StatusText = "Checking episode…";
                // Only free-plan runs check that the episode belongs to the drama; a failure ends
                // the job with NotVerifiedText.
                if (!await OwnerCheck.BelongsAsync(job.DramaId, job.EpisodeId, cts.Token))
                    throw new InvalidOperationException(NotVerifiedText);
                job.StatusText = "Starting…";
            }
            var ytdlp = ToolLocator.YtDlpPath
                        ?? throw new InvalidOperationException("yt-dlp.exe not found — add it in Settings.");
            var outDir = SeriesFolderFor(job);
            await SaveSeriesMetaAsync(job, outDir);
            cts.Token.ThrowIfCancellationRequested();

            if (!DownloadJob.IsValidId(job.EpisodeId))
                throw new InvalidOperationException("This episode has no valid id — add the drama again.");

            var psi = MediaTools.Psi(ytdlp);
            using var cookies = CookieStore.ForTool();
            foreach (var a in BuildArgs(job, outDir, cookies?.Path))
                psi.ArgumentList.Add(a);

            using var proc = new Process { StartInfo = psi };
            ChildProcessJob.Start(proc);

            // yt-dlp's stdout and stderr are distinct pipes and must both be drained.
            // Reading synchronously on the calling thread would serialise them, so
            // we pump each in the background and report lines as they arrive.
            var sync = new object();
            var outTask = PumpAsync(proc.StandardOutput, line =>
            {
                // Progress lines are left out of the full log to keep it readable; every stderr
                // line goes in, marked with "!".
                lock (sync) { if (!line.Contains(ProgTag, StringComparison.Ordinal)) full.AppendLine(line); }
                HandleLine(job, line);
            });
            var errTask = PumpAsync(proc.StandardError, line =>
            {
                lock (sync) { err.AppendLine(line); full.AppendLine("! " + line); }
                HandleLine(job, line);
            });

            // Killing the whole tree also stops aria2c and ffmpeg started by yt-dlp.
            using (cts.Token.Register(() =>
            {
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            }))
            {
                // Waits without the token, so the exit code and the drained output are still read
                // after a cancel.
                await proc.WaitForExitAsync(CancellationToken.None);
            }

            // The pipes can fault once the process tree is killed; a failed drain must not
            // keep the job from reaching a terminal state.
            try { await Task.WhenAll(outTask, errTask); }
            catch { /* best-effort stream drain only */ }

            MediaTools.EndRunTemp(psi);

            // A non-zero exit while ChildProcessJob is ending counts as cancelled rather than
            // failed.
            if (cts.IsCancellationRequested || (proc.ExitCode != 0 && ChildProcessJob.Ending))
            {
                EndCanceled(job);
                return;
            }

            if (proc.ExitCode == 0)
            {
                job.Progress = 100;
                job.Speed = "";
                job.Eta = "";
                job.OutputPath = outDir;
                job.Status = DownloadStatus.Done;
                // Measured from the finished file; a failed probe leaves it empty.
                job.ActualQuality = await DetectActualQualityAsync(outDir, job);
                job.StatusText = job.QualityNote.Length > 0 ? "Done · " + job.QualityNote : "Done";
                return;
            }

            // The log is written only for failed runs, and its path goes into the error text when
            // nothing better is found.
            var logPath = WriteLog(job, psi, full.ToString(), proc.ExitCode);
            job.Status = DownloadStatus.Error;
            job.StatusText = ExtractError(err.ToString(), full.ToString(), proc.ExitCode, logPath);
        }
        catch (Exception ex)
        {
            // Anything thrown after a cancel, such as a broken pipe or killed process, is shown as
            // Canceled instead of as an error.
            if (cts.IsCancellationRequested) EndCanceled(job);
            else
            {
                job.Status = DownloadStatus.Error;
                job.StatusText = ex.Message;
            }
        }
        finally
        {
            // Only clear the job's source if it is still this one.
            Interlocked.CompareExchange(ref job.Cts, null, cts);
            cts.Dispose();
            // Always runs, so the slot is freed and the next queued job can start whatever
            // happened.
            JobFinished(job);
        }
    }

    /// <summary>A stopped job ends paused when a pause stopped it, else cancelled.</summary>
    private static void EndCanceled(DownloadJob job)
    {
        var paused = job.PauseAsked;
        job.PauseAsked = false;
        job.Status = paused ? DownloadStatus.Paused : DownloadStatus.Canceled;
        job.StatusText = paused ? "Paused" : "Canceled";
    }

    private static readonly HttpClient CoverHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Serializes the exists-then-create below so two jobs for the same series agree on
    // one folder.
    private static readonly object FolderLock = new();

    // "001.67MB/9.73MB"  "001.52MB"  "394.0KiB/s(0%)"
    static readonly Regex Aria2SizeRx = new(@"([\d.]+[KMGT]?i?B)/([\d.]+[KMGT]?i?B)(?:\((\d+)%\))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // aria2's download rate, e.g. [DL:459KiB].
    static readonly Regex Aria2DlRx = new(@"DL:([\d.]+[KMGT]?i?B)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // "ETA:1m2s" inside aria2's "(0%) CN:0 DL:… ETA:…".
    static readonly Regex Aria2EtaRx = new(@"ETA:(\d+(?:[hms]\d+)*[hms])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Aria2UnitRx = new(@"^([\d.]+)([KMGT]?)i?B$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal string SeriesFolderFor(DownloadJob job)
    {
        lock (FolderLock)
        {
            // The last six characters of the drama id tell same-named series apart.
            var idPart = SafeNames.IdForPath(job.DramaId);
            // The suffix holds at most six characters, e.g. an id ending "…482913" gives "
            // [482913]"; shorter ids are used whole.
            var suffix = " [" + (idPart.Length > 6 ? idPart.Substring(idPart.Length - 6) : idPart) + "]";
            // The folder name gets what's left of MaxPathChars after the root and the files inside.
            var cap = Math.Clamp(MaxPathChars - OutputRoot.Length - PathTailChars, 16, 120);
            var bare = SafeNames.Component(job.DramaName, cap);
            // A folder from the older naming scheme is reused if it's already there.
            // Reserved device names (CON/NUL/con.txt) never are.
            var rebuiltBare = bare != SafeNames.Legacy(job.DramaName) && !SafeNames.IsReserved(SafeNames.Legacy(job.DramaName));
            if (rebuiltBare && (Directory.Exists(Path.Combine(OutputRoot, SafeNames.Legacy(job.DramaName))) ||
                                Directory.Exists(Path.Combine(OutputRoot, SafeNames.Legacy(job.DramaName) + suffix))))
                bare = SafeNames.Legacy(job.DramaName);
            var bareDir = Path.Combine(OutputRoot, bare);
            var idDir = bareDir + suffix;
            // The id-suffixed folder is ours only if its metadata says so. Otherwise the bare
            // name is used when it's free or already ours, and the id-suffixed one when not.
            string outDir;
            // A missing id-suffixed folder gives a default owner whose Known is false, so the
            // bare-name branch decides.
            var owner = Directory.Exists(idDir) ? ReadFolderOwner(idDir) : default;
            if (owner.Known && owner.Id == job.DramaId) outDir = idDir;
            else
            {
                var bareOwner = ReadFolderOwner(bareDir);
                // The bare folder is used when it doesn't exist, or its metadata names this drama
                // or no drama; unreadable metadata sends the job to the id-suffixed folder.
                outDir = !bareOwner.Exists || (bareOwner.Known && (bareOwner.Id == null || bareOwner.Id == job.DramaId))
                    ? bareDir : idDir;
            }
            Directory.CreateDirectory(outDir);
            var metaPath = Path.Combine(outDir, SeriesMeta.FileName);
            // Written inside the lock, so the next job sees this folder as taken by this drama.
            if (!File.Exists(metaPath))
            {
                try
                {
                    File.WriteAllText(metaPath, JsonSerializer.Serialize(new SeriesMeta
                    {
                        DramaId = job.DramaId,
                        Name = job.DramaName,
                        NumVideos = job.DramaNumVideos,
                        NumWatched = job.DramaNumWatched,
                        Language = job.DramaLanguage,
                        CreateTime = job.DramaCreateTime,
                    }));
                }
                catch { }
            }
            return outDir;
        }
    }

    // One retry on a transient open failure, then gives up: a persistent read error here
    // must not strand every job queued behind this one.
    private static FolderOwner ReadFolderOwner(string dir)
    {
        var metaPath = Path.Combine(dir, SeriesMeta.FileName);
        // No metadata file: the folder counts as free and known, with no owner id.
        if (!File.Exists(metaPath)) return new FolderOwner(false, true);
        for (var tries = 0; tries < 2; tries++)
        {
            try
            {
                var meta = JsonSerializer.Deserialize<SeriesMeta>(File.ReadAllText(metaPath));
                var id = meta?.DramaId;
                // An empty drama id is stored as null, which SeriesFolderFor treats as a folder
                // anyone may reuse.
                return new FolderOwner(true, true, string.IsNullOrEmpty(id) ? null : id);
            }
            catch (IOException) when (tries == 0)
            {
                // A concurrent metadata write can hold the file briefly; one short wait
                // clears almost every such transient.
                System.Threading.Thread.Sleep(100);
            }
            catch
            {
                return new FolderOwner(true, false); // exists, but its owner can't be read
            }
        }
        return new FolderOwner(true, false);
    }

    private static async Task SaveSeriesMetaAsync(DownloadJob job, string outDir)
    {
        try
        {
            var metaPath = Path.Combine(outDir, SeriesMeta.FileName);
            if (!File.Exists(metaPath))
            {
                var meta = new SeriesMeta
                {
                    DramaId = job.DramaId,
                    Name = job.DramaName,
                    NumVideos = job.DramaNumVideos,
                    NumWatched = job.DramaNumWatched,
                    Language = job.DramaLanguage,
                    CreateTime = job.DramaCreateTime,
                };
                await File.WriteAllTextAsync(metaPath, JsonSerializer.Serialize(meta));
            }
            // Format-independent, like the metadata above, so a second quality reuses it.
            var coverPath = Path.Combine(outDir, SeriesMeta.CoverName);
            // The cover is fetched only once per folder; any network or write failure is swallowed
            // and the download goes on without it.
            if (!File.Exists(coverPath) && !string.IsNullOrEmpty(job.CoverUrl))
            {
                var bytes = await CoverHttp.GetByteArrayAsync(job.CoverUrl);
                await File.WriteAllBytesAsync(coverPath, bytes);
            }
        }
        catch { }
    }

    internal IEnumerable<string> BuildArgs(DownloadJob job, string outDir, string? cookiesFile = null)
    {
        var fmt = BuildFormatSelector(job.Quality, job.Codec);
        // The "00" format pads episode numbers, e.g. 7 gives "EP 07 - <id>.mp4", so files sort in
        // order.
        var output = Path.Combine(outDir, $"EP {job.Number:00} - %(id)s.%(ext)s");

        var args = new List<string>
        {
            // No user/system config file and no plugin discovery outside the app.
            "--ignore-config", "--no-plugin-dirs",
            // The author segment is a placeholder; the video id alone identifies the episode.
            "https://www.tiktok.com/@_/video/" + job.EpisodeId,
            "--no-playlist", "--newline", "--no-color", "--no-warnings",
            "--retries", "3", "--fragment-retries", "3",
            // DASH chunks are small — fetching several at once is the real speed lever.
            "--concurrent-fragments", FragmentConnections.ToString(),
            // Highest resolution first, then bitrate.
            "-S", "res,br",
            "-f", fmt,
            "--merge-output-format", "mp4",
            "-o", output,
            "--progress-template", $"download:{ProgTag} %(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.eta)s",
        };

        if (!string.IsNullOrWhiteSpace(job.SubLangs))
        {
            args.Add("--write-subs");
            args.Add("--sub-langs");
            args.Add(job.SubLangs);
            args.Add("--embed-subs");
        }

        if (cookiesFile != null) { args.Add("--cookies"); args.Add(cookiesFile); }

        if (Overwrite) args.Add("--force-overwrites");

        // TikTok's DASH variants are separate video-only and audio-only streams;
        // yt-dlp can only merge them when ffmpeg is present.
        var ffmpegDir = ToolLocator.FfmpegDir;
        if (ffmpegDir != null)
        {
            args.Add("--ffmpeg-location");
            args.Add(ffmpegDir);
        }

        var aria2 = ToolLocator.Aria2Path;
        if (aria2 != null)
        {
            args.Add("--downloader");
            args.Add(aria2);
            args.Add("--downloader-args");
            args.Add(Aria2Args);
        }

        return args;
    }

    static string BuildFormatSelector(string quality, string codec)
    {
        // Height and codec caps together first, then the height cap alone, then the codec
        // cap alone, and finally plain "best".
        var heightCap = quality switch
        {
            "1080p" => "[height<=2048]",
            "720p" => "[height<=1440]",
            "540p" => "[height<=1152]",
            _ => "",
        };
        var codecCap = codec switch
        {
            "hevc" => "[vcodec*=265]",
            "h264" => "[vcodec^=h264]",
            _ => "",
        };

        // With quality "720p" and codec "hevc" the chain is
        // bv*[height<=1440][vcodec*=265]+ba/b[height<=1440][vcodec*=265], then
        // /bv*[height<=1440]+ba/b[height<=1440], then /bv*[vcodec*=265]+ba/b[vcodec*=265], then
        // /bv*+ba/b, so a download always finds some format.
        var chain = $"bv*{heightCap}{codecCap}+ba/b{heightCap}{codecCap}";
        if (heightCap.Length > 0)
            chain += $"/bv*{heightCap}+ba/b{heightCap}";
        if (codecCap.Length > 0)
            chain += $"/bv*{codecCap}+ba/b{codecCap}";
        return chain + "/bv*+ba/b";
    }

    public sealed record QualityTier(string Res, int Height, bool Hevc, bool H264);

    private readonly record struct FolderOwner(bool Exists, bool Known, string? Id = null);

    /// <summary>Resolutions this episode offers, best first, by codec availability.</summary>
    public async Task<List<QualityTier>> QueryTiersAsync(string episodeId, CancellationToken ct)
    {
        var result = new List<QualityTier>();
        var ytdlp = ToolLocator.YtDlpPath;
        if (ytdlp == null || !DownloadJob.IsValidId(episodeId)) return result;
        var psi = MediaTools.Psi(ytdlp);
        foreach (var a in new[] { "--ignore-config", "--no-plugin-dirs",
                                  "https://www.tiktok.com/@_/video/" + episodeId,
                                  "--no-playlist", "--no-warnings", "-F" })
            psi.ArgumentList.Add(a);
        using var cookies = CookieStore.ForTool();
        if (cookies != null) { psi.ArgumentList.Add("--cookies"); psi.ArgumentList.Add(cookies.Path); }
        try
        {
            var (_, stdout, _) = await MediaTools.RunAsync(psi, ct);
            // Accumulate across same-height duplicates — H.264 and HEVC can both offer a height.
            var byHeight = new Dictionary<int, (bool Hevc, bool H264)>();
            // Format ids look like h264_720p or bytevc1_1080p.
            foreach (Match m in
                     Regex.Matches(stdout, @"\b(h264|bytevc1)_(\d+)p(?![a-zA-Z0-9])"))
            {
                var height = int.Parse(m.Groups[2].Value);
                var hevc = m.Groups[1].Value == "bytevc1";
                byHeight.TryGetValue(height, out var seen);
                byHeight[height] = (seen.Hevc || hevc, seen.H264 || !hevc);
            }
            foreach (var h in byHeight.Keys.OrderByDescending(h => h))
                result.Add(new QualityTier($"{h}p", h, byHeight[h].Hevc, byHeight[h].H264));
        }
        catch { /* unknown — no tiers listed */ }
        return result;
    }

    private static async Task PumpAsync(StreamReader reader, Action<string> onLine)
    {
        var sb = new StringBuilder();
        var buf = new char[2048];
        int n;
        while ((n = await reader.ReadAsync(buf, 0, buf.Length)) > 0)
        {
            for (var i = 0; i < n; i++)
            {
                var ch = buf[i];
                if (ch == '\n' || ch == '\r')
                {
                    // Both '\r' and '\n' end a line, so CRLF and bare CR updates split the same
                    // way; the empty pieces between them are skipped.
                    if (sb.Length > 0) { onLine(sb.ToString()); sb.Clear(); }
                }
                else sb.Append(ch);
            }
        }
        // Any text left over without a line ending is still passed on once the stream closes.
        if (sb.Length > 0) onLine(sb.ToString());
    }

    private static void HandleLine(DownloadJob job, string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;

        if (line.StartsWith(ProgTag, StringComparison.Ordinal))
        {
            ParseProgress(job, line[ProgTag.Length..].Trim());
            // A progress line after a retry puts the status back to Downloading, but doesn't undo
            // Merging.
            if (job.Status != DownloadStatus.Downloading && job.Status != DownloadStatus.Merging)
                job.Status = DownloadStatus.Downloading;
        }
        else if (line.StartsWith("[#", StringComparison.Ordinal))
        {
            ParseAria2Progress(job, line);
            if (job.Status != DownloadStatus.Downloading && job.Status != DownloadStatus.Merging)
                job.Status = DownloadStatus.Downloading;
        }
        else if (line.Contains("[Merger]", StringComparison.Ordinal) ||
                 line.Contains("Merging formats", StringComparison.Ordinal))
        {
            job.Status = DownloadStatus.Merging;
            job.StatusText = "Merging…";
            job.Speed = "";
            job.Eta = "";
        }
        else if (line.Contains("has already been downloaded", StringComparison.Ordinal))
        {
            job.Progress = 100;
            job.StatusText = "Already downloaded";
        }
    }

    /// <summary>
    /// Parses yt-dlp's machine-readable progress line. The exact total is used when yt-dlp
    /// knows it, otherwise its estimate.
    /// </summary>
    private static void ParseProgress(DownloadJob job, string payload)
    {
        var parts = payload.Split('|');
        if (parts.Length < 5) return;

        var downloaded = ParseLong(parts[0]);
        var total = ParseLong(parts[1]);
        // When the exact total is unknown (-1 or 0) the estimate is used; if both are unknown only
        // the byte count is shown.
        if (total <= 0)
            total = ParseLong(parts[2]);
        var speed = ParseDouble(parts[3]);
        var eta = ParseLong(parts[4]);

        if (total > 0 && downloaded >= 0)
        {
            job.Progress = Math.Clamp(downloaded * 100.0 / total, 0, 100);
            job.StatusText = FormatBytes(downloaded) + " / " + FormatBytes(total);
        }
        else if (downloaded > 0)
        {
            job.StatusText = FormatBytes(downloaded);
        }

        job.Speed = speed > 0 ? FormatBytes((long)speed) + "/s" : "";
        job.Eta = eta > 0 ? FormatEta(eta) : "";
    }

    private static void ParseAria2Progress(DownloadJob job, string line)
    {
        var m = Aria2SizeRx.Match(line);
        if (!m.Success) return;
        var downloaded = ParseAria2Size(m.Groups[1].Value);
        var total = ParseAria2Size(m.Groups[2].Value);
        if (total > 0)
        {
            // aria2's own percentage wins when the line carries one; otherwise it is worked out
            // from the two sizes, e.g. 1.5MiB of 6MiB gives 25.
            job.Progress = m.Groups[3].Success && double.TryParse(m.Groups[3].Value, out var pct)
                ? Math.Clamp(pct, 0, 100)
                : Math.Clamp(downloaded * 100.0 / total, 0, 100);
            job.StatusText = FormatBytes(downloaded) + " / " + FormatBytes(total);
        }
        else if (downloaded > 0)
        {
            job.StatusText = FormatBytes(downloaded);
        }

        // Speed and ETA come from aria2's own line.
        var dlm = Aria2DlRx.Match(line);
        var speed = dlm.Success ? ParseAria2Size(dlm.Groups[1].Value) : 0L;
        job.Speed = speed > 0 ? FormatBytes(speed) + "/s" : "";
        var etam = Aria2EtaRx.Match(line);
        // The ETA is shown exactly as aria2 printed it, e.g. "1m2s", not reformatted through
        // FormatEta.
        job.Eta = etam.Success ? etam.Groups[1].Value : "";
    }

    private static long ParseAria2Size(string s)
    {
        // Returns 0 for anything the unit pattern doesn't match, which the callers treat as
        // "unknown" rather than as an empty file.
        var m = Aria2UnitRx.Match(s);
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return 0;
        var unit = m.Groups[2].Value.ToUpperInvariant();
        // Multipliers are binary, so "1.5MiB" and "1.5MB" both give 1572864 bytes; an unknown or
        // missing unit counts as plain bytes.
        var mult = unit switch { "K" => 1024d, "M" => 1024.0 * 1024, "G" => 1024.0 * 1024 * 1024, "T" => 1024.0 * 1024 * 1024 * 1024, _ => 1 };
        return (long)(v * mult);
    }

    private static long ParseLong(string s) =>
        long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : -1;

    private static double ParseDouble(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : -1;

    // Binary multiples (1 KB = 1024 B); this only displays a progress string.
    private static string FormatBytes(long b)
    {
        if (b < 0) return "";
        string[] units = { "B", "KB", "MB", "GB" };
        double v = b;
        var i = 0;
        // Stops at GB; e.g. 1536 bytes gives "1.5 KB" and 5 TB is shown as about 5120 GB.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }

    private static string FormatEta(long secs)
    {
        var t = TimeSpan.FromSeconds(secs);
        // Under an hour the ETA is m:ss, e.g. 125 gives "2:05"; from an hour up it's e.g. 3725 →
        // "1h02m".
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}h{t.Minutes:00}m"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    private static string ExtractError(string stderr, string full, int exitCode, string? logPath)
    {
        // Messages are kept to 180 characters plus an ellipsis so they fit the status line.
        string Trunc(string s) => s.Length <= 180 ? s : s[..180] + "…";

        var lines = stderr.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        // The last "ERROR:" line is preferred, then the last stderr line, then the last line of
        // any output.
        var errLine = lines.LastOrDefault(l => l.StartsWith("ERROR:", StringComparison.Ordinal));
        if (errLine != null) return Trunc(errLine);

        if (lines.Count > 0) return Trunc(lines[^1]);

        // Nothing on stderr — fall back to the last line of any output.
        var anyLine = full.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
        if (!string.IsNullOrEmpty(anyLine)) return Trunc(anyLine);

        var hint = logPath != null ? " — see " + logPath : "";
        return $"Failed (exit {exitCode}), no output{hint}";
    }

    /// <summary>
    /// Writes yt-dlp's command line and output to the app's logs folder; returns the path,
    /// or null if it couldn't be written.
    /// </summary>
    internal static string? WriteLog(DownloadJob job, ProcessStartInfo psi, string output, int exitCode)
    {
        try
        {
            var dir = Path.Combine(CookieStore.DataDir, "logs");
            Directory.CreateDirectory(dir);
            // One log per episode number and drama, so a later failure of the same episode
            // overwrites the earlier log.
            var path = Path.Combine(dir, $"EP{job.Number:00}-{SafeNames.IdForPath(job.DramaId)}.log");
            var sb = new StringBuilder();
            sb.AppendLine($"# {DateTime.Now:yyyy-MM-dd HH:mm:ss}  exit={exitCode}");
            sb.AppendLine($"# {psi.FileName}");
            foreach (var a in psi.ArgumentList) sb.AppendLine("#   " + a);
            sb.AppendLine("# signed in: " + CookieStore.IsLoggedIn().ToString());
            sb.AppendLine("# ffmpeg: " + (ToolLocator.FfmpegPath ?? "(none)"));
            sb.AppendLine("----- output -----");
            sb.Append(output);
            File.WriteAllText(path, sb.ToString());
            return path;
        }
        catch { return null; }
    }

    // Library tasks run one at a time.
    static readonly SemaphoreSlim LibraryGate = new(1, 1);
}
