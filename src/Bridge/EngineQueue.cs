/*
 * Turns the download engine's groups of jobs into one QueueEntry per drama for the Downloads page.
 * The enqueue methods add jobs for a drama's episodes, for loose videos or for a whole profile,
 * skipping jobs already queued. The control methods find a group by drama id and call the engine.
 * Group and property changes call Post, which merges bursts into one Refresh on the UI thread.
 * Refresh rebuilds Entries from a copy of the groups and raises Changed.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Text.RegularExpressions;
using DaltaNex.Models;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// The download engine's jobs as the Downloads page's queue, one entry a drama.
/// </summary>
internal sealed class EngineQueue : IDownloadQueue
{
    private readonly DownloadEngine _engine;
    private readonly EngineOptions _options;
    private readonly Resolver _resolver;
    private readonly Presentation.IUiDispatcher _ui;
    /// <summary>
    /// Written by Held and read by EntryOf, always under its own lock.
    /// </summary>
    private readonly Dictionary<string, string> _heldReasons = new();
    /// <summary>
    /// 1 while a refresh is posted but hasn't run yet, 0 otherwise.
    /// </summary>
    private int _posted;

    public EngineQueue(DownloadEngine engine, EngineOptions options, Resolver resolver, Presentation.IUiDispatcher ui)
    {
        _engine = engine;
        _options = options;
        _resolver = resolver;
        _ui = ui;
        engine.Groups.CollectionChanged += OnGroupsChanged;
    }

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public IReadOnlyList<QueueEntry> Entries { get; private set; } = Array.Empty<QueueEntry>();

    /// <summary>The plan held a drama back, for this reason.</summary>
    public void Held(string dramaId, string reason)
    {
        lock (_heldReasons) _heldReasons[dramaId] = reason;
        Post();
    }

    /// <inheritdoc/>
    public async Task<QueueResult> EnqueueAsync(DownloadRequest request)
    {
        if (!ToolLocator.Ready) return new QueueResult(0, 0, ToolsMissing);
        var card = request.Drama;
        var episodes = request.Episodes;
        Models.Drama? drama = null;
        // Without an episode list, the drama is resolved for all of its episodes, and the resolved
        // drama also fills fields the card lacks.
        if (episodes is null)
        {
            drama = await _resolver.ResolveAsync(card.Id);
            episodes = drama.Episodes.Select(e => new EpisodeInfo(e.Number, e.Id)).ToList();
        }
        // A request without quality or subtitles takes the saved options.
        var quality = request.Quality ?? _options.Current.Quality;
        var subLangs = request.Subtitles ?? _options.SubLangs;
        var queued = 0;
        var already = 0;
        foreach (var episode in episodes)
        {
            // An episode already queued at this quality is counted as already there, not added
            // again.
            if (_engine.IsQueued(episode.Id, quality)) { already++; continue; }
            // Card values win where set: views above zero, a creation time and a non-empty
            // language. The drama size is the larger of the card's count and the list's length.
            _engine.Enqueue(new DownloadJob
            {
                DramaId = card.Id, DramaName = drama?.Name ?? card.Title, Number = episode.Number, EpisodeId = episode.Id,
                CoverUrl = card.CoverUrl ?? drama?.CoverUrl, DramaNumVideos = Math.Max(card.Episodes, episodes.Count),
                DramaNumWatched = card.Views > 0 ? card.Views : drama?.NumWatched ?? 0,
                DramaCreateTime = card.Created?.ToUnixTimeSeconds() ?? drama?.CreateTime ?? 0,
                DramaLanguage = card.Language.Length > 0 ? card.Language : drama?.Language ?? "",
                Quality = quality, Codec = AppSettings.Current.PreferredCodec, SubLangs = subLangs,
            });
            queued++;
        }
        return new QueueResult(queued, already);
    }

    /// <inheritdoc/>
    public Task<QueueResult> EnqueueVideosAsync(IReadOnlyList<VideoCard> videos)
    {
        if (!ToolLocator.Ready) return Task.FromResult(new QueueResult(0, 0, ToolsMissing));
        var queued = 0;
        var already = 0;
        // A video of no drama is a download of its own.
        foreach (var video in videos)
        {
            // A video with no title is named by author and id, for example "@abc 123". Each video
            // is its own group with number 1.
            if (Queue(video.Id, video.Title.Length > 0 ? video.Title : "@" + video.Author + " " + video.Id, 1, video)) queued++;
            else already++;
        }
        return Task.FromResult(new QueueResult(queued, already));
    }

    /// <inheritdoc/>
    public Task<QueueResult> EnqueueProfileAsync(ProfileCard profile)
    {
        if (!ToolLocator.Ready) return Task.FromResult(new QueueResult(0, 0, ToolsMissing));
        var queued = 0;
        var already = 0;
        // The whole profile is one download, its oldest video first.
        var number = 0;
        // Reverse gives the last listed video number 1. Every video shares the group id "@" plus
        // the handle.
        foreach (var video in profile.Videos.Reverse())
        {
            // The number goes up even for videos already queued, so each number stays tied to its
            // place in the list.
            if (Queue("@" + profile.Handle, profile.Title, ++number, video)) queued++;
            else already++;
        }
        return Task.FromResult(new QueueResult(queued, already));
    }

    private bool Queue(string groupId, string name, int number, VideoCard video)
    {
        if (_engine.IsQueued(video.Id, "best")) return false;
        _engine.Enqueue(new DownloadJob
        {
            DramaId = groupId, DramaName = name, Number = number, EpisodeId = video.Id, CoverUrl = video.CoverUrl, Desc = video.Title,
            Quality = _options.Current.Quality, Codec = AppSettings.Current.PreferredCodec, SubLangs = _options.SubLangs,
        });
        return true;
    }

    private const string ToolsMissing = "The download tools aren't ready yet · they're being fetched, try again in a moment";

    /// <inheritdoc/>
    public void Pause(string dramaId) => ForJobs(dramaId, _engine.Pause);

    /// <inheritdoc/>
    public void Resume(string dramaId) => ForJobs(dramaId, _engine.Resume);

    /// <inheritdoc/>
    public void Retry(string dramaId)
    {
        // Acts only on a group that exists; an unknown id does nothing.
        if (Group(dramaId) is { } group) _engine.RetryGroup(group);
    }

    /// <inheritdoc/>
    public void Remove(string dramaId)
    {
        if (Group(dramaId) is { } group) _engine.RemoveGroup(group);
    }

    /// <inheritdoc/>
    public void StopAll()
    {
        _engine.CancelAll();
        // Cancels first, then drops every unfinished group, leaving finished ones for
        // ClearFinished. ToList lets the loop remove from Groups.
        foreach (var group in _engine.Groups.Where(g => !g.IsDone).ToList()) _engine.RemoveGroup(group);
    }

    /// <inheritdoc/>
    public void ClearFinished()
    {
        foreach (var group in _engine.Groups.Where(g => g.IsDone).ToList()) _engine.RemoveGroup(group);
    }

    private DownloadGroup? Group(string dramaId) => _engine.Groups.FirstOrDefault(g => g.DramaId == dramaId);

    private void ForJobs(string dramaId, Action<DownloadJob> act)
    {
        if (Group(dramaId) is not { } group) return;
        // The jobs are copied first, so pausing or resuming can change the group's list during the
        // loop.
        foreach (var job in group.Jobs.ToList()) act(job);
    }

    private void OnGroupsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (DownloadGroup group in e.NewItems ?? Array.Empty<DownloadGroup>())
            group.PropertyChanged += (_, _) => Post();
        Post();
    }

    /// <summary>One refresh on the UI thread for any number of changes before it runs.</summary>
    private void Post()
    {
        // Only the first call after a refresh posts one; later calls find the flag set and return.
        if (Interlocked.Exchange(ref _posted, 1) == 1) return;
        _ui.Post(() =>
        {
            // The flag is cleared before Refresh runs, so a change during Refresh posts another
            // refresh and isn't lost.
            Interlocked.Exchange(ref _posted, 0);
            Refresh();
        });
    }

    private void Refresh()
    {
        var entries = new List<QueueEntry>();
        // Groups and jobs are copied, so the engine can change them while the entries are built.
        foreach (var group in _engine.Groups.ToList())
            entries.Add(EntryOf(group, group.Jobs.ToList()));
        Entries = entries;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private QueueEntry EntryOf(DownloadGroup group, List<DownloadJob> jobs)
    {
        var episodes = jobs.Where(j => j.Kind == JobKind.Episode).ToList();
        var tasks = jobs.Where(j => j.Kind != JobKind.Episode).ToList();
        // Totals count episode jobs when there are any and task jobs such as merges otherwise. For
        // example, 5 episodes and a merge give Total 5.
        var counted = episodes.Count > 0 ? episodes : tasks;
        var running = jobs.Where(j => j.IsActive).ToList();
        string? reason;
        lock (_heldReasons) _heldReasons.TryGetValue(group.DramaId, out reason);
        // Left is shown only when every running job has a readable ETA and nothing is waiting, and
        // it is the longest one. For example, "2:05" and "1m2s" give 125 seconds.
        var etas = running.Select(j => SecondsOf(j.Eta)).ToList();
        // Percent counts a done job as 100 whatever its Progress, so one done job and one at 50
        // give 75. Jobs held by the licence count as Held, not Failed. Quality "best" shows as
        // empty.
        return new QueueEntry(group.DramaId, group.Name)
        {
            CoverUrl = group.CoverUrl,
            Quality = episodes.FirstOrDefault()?.Quality is { } q && q != "best" ? q : "",
            Total = counted.Count,
            Done = counted.Count(j => j.Status == DownloadStatus.Done),
            Failed = jobs.Count(j => (j.Status == DownloadStatus.Error && !j.BlockedByLicence) || j.Status == DownloadStatus.Canceled),
            Running = running.Count,
            Waiting = jobs.Count(j => j.Status == DownloadStatus.Queued),
            Paused = jobs.Count(j => j.Status == DownloadStatus.Paused),
            Held = jobs.Count(j => j.Status == DownloadStatus.Error && j.BlockedByLicence),
            HeldReason = reason,
            Percent = jobs.Count == 0 ? 0 : jobs.Average(j => j.Status == DownloadStatus.Done ? 100 : j.Progress),
            BytesPerSecond = running.Sum(j => BytesOf(j.Speed)),
            Left = etas.Count > 0 && etas.All(s => s > 0) && !jobs.Any(j => j.Status == DownloadStatus.Queued)
                ? TimeSpan.FromSeconds(etas.Max()) : null,
            Folder = jobs.Select(j => j.OutputPath).FirstOrDefault(p => p is not null),
            Status = running.FirstOrDefault()?.StatusText ?? tasks.LastOrDefault(t => t.Status == DownloadStatus.Done)?.StatusText ?? "",
            Problem = jobs.LastOrDefault(j => j.Status == DownloadStatus.Error && !j.BlockedByLicence)?.StatusText,
            IsTask = episodes.Count == 0,
        };
    }

    /// <summary>"1.5 MB/s" back to bytes a second.</summary>
    private static long BytesOf(string speed)
    {
        // Reads a number, then an optional K, M, G or T, an optional i and then B. For example,
        // "1.5 MB/s" gives 1.5 × 1024² = 1572864; anything unreadable gives 0.
        var m = Regex.Match(speed, @"^([\d.]+)\s*([KMGT]?)i?B", RegexOptions.IgnoreCase);
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return 0;
        var unit = m.Groups[2].Value.ToUpperInvariant();
        // The unit's place in "KMGT" plus one is the power of 1024, and no unit means plain bytes.
        return (long)(v * Math.Pow(1024, unit.Length == 0 ? 0 : "KMGT".IndexOf(unit, StringComparison.Ordinal) + 1));
    }

    /// <summary>"2:05", "1h02m" or "1m2s" in seconds; 0 when it can't be read.</summary>
    private static double SecondsOf(string eta)
    {
        // The minutes-and-seconds form: "2:05" gives 2 × 60 + 5 = 125.
        var m = Regex.Match(eta, @"^(\d+):(\d{2})$");
        if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60 + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        var seconds = 0;
        // Otherwise every number-and-letter pair is added up, so "1h02m" is 3600 + 120 = 3720 and
        // "1m2s" is 62. Text with no pairs gives 0.
        foreach (Match part in Regex.Matches(eta, @"(\d+)([hms])"))
            seconds += int.Parse(part.Groups[1].Value, CultureInfo.InvariantCulture) * part.Groups[2].Value switch { "h" => 3600, "m" => 60, _ => 1 };
        return seconds;
    }
}
