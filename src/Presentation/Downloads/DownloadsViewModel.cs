using System.Collections.ObjectModel;
using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Downloads;

/// <summary>
/// The Downloads page: a row for each drama in the queue under four tabs, the speed and the
/// buttons for all of them; and the queueing every other page does through it.
/// </summary>
public sealed class DownloadsViewModel : Observable
{
    private readonly IDownloadQueue _queue;
    private readonly ToastViewModel _toasts;
    private readonly Action<string> _log;
    private readonly SignInGate _gate;
    private readonly Dictionary<string, DownloadRow> _rows = new();
    private string _queuedShown = "";

    /// <summary>Downloads over <paramref name="queue"/>; queueing wants a TikTok session from <paramref name="gate"/>.</summary>
    public DownloadsViewModel(IDownloadQueue queue, ToastViewModel toasts, Action<string> log, SignInGate gate)
    {
        _queue = queue;
        _toasts = toasts;
        _log = log;
        _gate = gate;
        queue.Changed += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>The gate queueing signs in through.</summary>
    internal SignInGate Gate => _gate;
    /// <summary>Opens a folder in the file manager; the second argument hears whether it could.</summary>
    public Action<string, Action<bool>>? OpenFolder { get; init; }
    /// <summary>TikTok's sign-in.</summary>
    public Action? SignIn { get; init; }
    /// <summary>Shows the plans.</summary>
    public Action? SeePlans { get; init; }
    /// <summary>Shows where a key goes, for a key the licence server turned down.</summary>
    public Action? OutOfFree { get; init; }

    /// <summary>The rows of the tab showing.</summary>
    public ObservableCollection<DownloadRow> Rows { get; } = new();

    /// <summary>Raised when a drama joined or left the queue, or started or stopped going.</summary>
    public event EventHandler? QueueChanged;

    private DownloadFilter _filter;
    /// <summary>The tab showing.</summary>
    public DownloadFilter Filter { get => _filter; private set => Set(ref _filter, value); }

    /// <summary>Dramas in the queue.</summary>
    public int AllCount => _rows.Count;
    /// <summary>Dramas on the Active tab.</summary>
    public int ActiveTabCount => _rows.Values.Count(r => r.Tab == DownloadFilter.Active);
    /// <summary>Dramas finished.</summary>
    public int DoneCount => _rows.Values.Count(r => r.Tab == DownloadFilter.Done);
    /// <summary>Dramas that failed.</summary>
    public int FailedCount => _rows.Values.Count(r => r.Tab == DownloadFilter.Failed);
    /// <summary>Dramas downloading or waiting to (the badge).</summary>
    public int ActiveCount => _queue.Entries.Count(e => e.IsGoing);
    /// <summary>Dramas going (downloading or waiting), tasks aside.</summary>
    public int GoingCount => _queue.Entries.Count(e => e.IsGoing && !e.IsTask);
    /// <summary>Dramas transferring now.</summary>
    public int TransferringCount => _queue.Entries.Count(e => e.Running > 0);
    /// <summary>Whether the queue is empty.</summary>
    public bool IsEmpty => AllCount == 0;
    /// <summary>Everything's speed together.</summary>
    public string Speed => Units.Size(_queue.Entries.Sum(e => e.BytesPerSecond)) + "/s";
    /// <summary>Pause all, or Resume all when everything is paused.</summary>
    public string PauseAllLabel => GoingCount > 0 ? "Pause all" : "Resume all";
    /// <summary>Whether Pause all shows.</summary>
    public bool ShowPauseAll => _queue.Entries.Any(e => !e.IsTask && (e.IsGoing || e.Paused > 0));
    /// <summary>Whether Stop all shows.</summary>
    public bool ShowStopAll => _queue.Entries.Any(e => e.IsGoing || e.Paused > 0 || e.Held > 0);
    /// <summary>Stop all's question.</summary>
    public string StopAllQuestion
    {
        get
        {
            var n = _queue.Entries.Count(e => e.IsGoing || e.Paused > 0 || e.Held > 0);
            return $"Stop {Units.Count(n, "drama")}? What hasn't finished leaves the queue; finished episodes stay on this PC.";
        }
    }
    /// <summary>Whether anything finished to clear.</summary>
    public bool CanClearFinished => DoneCount > 0;

    /// <summary>Shows a tab.</summary>
    public void Choose(DownloadFilter filter)
    {
        Filter = filter;
        Refresh();
    }

    /// <summary>Pauses everything going, or resumes everything paused.</summary>
    public void PauseAll()
    {
        if (GoingCount > 0) PauseGoing();
        else if (AllowsResume()) ResumeDramas(_queue.Entries.Where(e => e.Paused > 0).Select(e => e.DramaId).ToList());
    }

    /// <summary>Pauses every drama going; the ones it paused.</summary>
    public IReadOnlyList<string> PauseGoing()
    {
        var going = _queue.Entries.Where(e => e.IsGoing && !e.IsTask).Select(e => e.DramaId).ToList();
        foreach (var id in going) _queue.Pause(id);
        return going;
    }

    /// <summary>Resumes these dramas.</summary>
    public void ResumeDramas(IReadOnlyList<string> dramaIds)
    {
        foreach (var id in dramaIds) _queue.Resume(id);
    }

    /// <summary>Whether downloads may go on now: they want a TikTok session, asked for when missing.</summary>
    public bool AllowsResume()
    {
        if (_gate.Account.IsSignedIn) return true;
        _toasts.ShowProblem("Log in to TikTok to download", "Log in", () => SignIn?.Invoke());
        return false;
    }

    /// <summary>Stops everything.</summary>
    public void StopAll() => _queue.StopAll();

    /// <summary>Takes the finished dramas away.</summary>
    public void ClearFinished() => _queue.ClearFinished();

    /// <summary>Pauses or resumes a drama.</summary>
    public void TogglePause(DownloadRow row)
    {
        if (!row.IsPaused) _queue.Pause(row.DramaId);
        else if (AllowsResume()) _queue.Resume(row.DramaId);
    }

    /// <summary>Takes a drama out of the queue.</summary>
    public void Remove(DownloadRow row) => _queue.Remove(row.DramaId);

    /// <summary>The row's action: retry, the plans, or the key.</summary>
    public void RunRowAction(DownloadRow row)
    {
        switch (row.Action)
        {
            case RowAction.Retry when AllowsResume(): _queue.Retry(row.DramaId); break;
            case RowAction.SeePlans: SeePlans?.Invoke(); break;
            case RowAction.FixKey: OutOfFree?.Invoke(); break;
        }
    }

    /// <summary>Opens a drama's folder.</summary>
    public void ShowFolder(DownloadRow row)
    {
        if (row.Entry.Folder is not { } folder) return;
        OpenFolder?.Invoke(folder, opened =>
        {
            if (!opened) _toasts.ShowProblem("Couldn't open the folder of " + row.Title);
        });
    }

    /// <summary>Whether the drama is queued and not finished.</summary>
    public bool IsQueued(string dramaId) => _queue.Entries.Any(e => e.DramaId == dramaId && (e.IsGoing || e.Paused > 0 || e.Held > 0));

    /// <summary>▼ on a card: every episode of the drama.</summary>
    public Task QuickAsync(DramaCard drama) => DownloadAllAsync(new[] { drama });

    /// <summary>Every episode of each drama.</summary>
    public async Task DownloadAllAsync(IReadOnlyList<DramaCard> dramas)
    {
        if (dramas.Count == 0 || !AllowsResume()) return;
        int queued = 0, already = 0, dramasQueued = 0;
        var problems = new List<string>();
        foreach (var drama in dramas)
        {
            var result = await RunAsync(() => _queue.EnqueueAsync(new DownloadRequest(drama)), drama.Title);
            queued += result.Queued;
            already += result.Already;
            if (result.Queued > 0) dramasQueued++;
            if (result.Problem is { } problem) problems.Add(problem);
        }
        Say(queued, already, problems, dramas.Count == 1 ? dramas[0].Title : Units.Count(dramasQueued, "drama"));
    }

    /// <summary>Queues the episodes the drama dialog picked.</summary>
    public async Task<QueueResult> DownloadAsync(DownloadRequest request)
    {
        if (!AllowsResume()) return new QueueResult(0, 0, "Log in to TikTok to download");
        var result = await RunAsync(() => _queue.EnqueueAsync(request), request.Drama.Title);
        Say(result.Queued, result.Already, result.Problem is { } p ? new[] { p } : Array.Empty<string>(), request.Drama.Title);
        return result;
    }

    /// <summary>TikTok videos of no drama.</summary>
    public async Task DownloadVideosAsync(IReadOnlyList<VideoCard> videos)
    {
        if (videos.Count == 0 || !AllowsResume()) return;
        var result = await RunAsync(() => _queue.EnqueueVideosAsync(videos), "the videos");
        Say(result.Queued, result.Already, result.Problem is { } p ? new[] { p } : Array.Empty<string>(), Units.Count(videos.Count, "video"));
    }

    /// <summary>A profile's videos, as one download.</summary>
    public async Task DownloadProfileAsync(ProfileCard profile)
    {
        if (!AllowsResume()) return;
        var result = await RunAsync(() => _queue.EnqueueProfileAsync(profile), profile.Title);
        Say(result.Queued, result.Already, result.Problem is { } p ? new[] { p } : Array.Empty<string>(), profile.Title);
    }

    private async Task<QueueResult> RunAsync(Func<Task<QueueResult>> enqueue, string what)
    {
        try { return await enqueue(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"Downloads: {what} couldn't be queued: {ex.Message}");
            return new QueueResult(0, 0, $"Couldn't queue {what}: {ex.Message}");
        }
    }

    private void Say(int queued, int already, IReadOnlyList<string> problems, string what)
    {
        if (problems.Count > 0) _toasts.ShowProblem(problems[0]);
        else if (queued > 0) _toasts.Show($"Queued {Units.Count(queued, "episode")} of {what}");
        else if (already > 0) _toasts.ShowInfo($"{what} is already in Downloads");
    }

    private void Refresh()
    {
        var entries = _queue.Entries;
        foreach (var gone in _rows.Keys.Except(entries.Select(e => e.DramaId)).ToList()) _rows.Remove(gone);
        foreach (var entry in entries)
        {
            if (_rows.TryGetValue(entry.DramaId, out var row)) row.Show(entry);
            else _rows[entry.DramaId] = new DownloadRow(entry);
        }
        var shown = entries.Select(e => _rows[e.DramaId]).Where(r => Filter == DownloadFilter.All || r.Tab == Filter).ToList();
        for (var i = Rows.Count - 1; i >= 0; i--)
            if (!shown.Contains(Rows[i])) Rows.RemoveAt(i);
        for (var i = 0; i < shown.Count; i++)
        {
            var at = Rows.IndexOf(shown[i]);
            if (at < 0) Rows.Insert(i, shown[i]);
            else if (at != i) Rows.Move(at, i);
        }
        Raise(nameof(AllCount), nameof(ActiveTabCount), nameof(DoneCount), nameof(FailedCount), nameof(ActiveCount), nameof(GoingCount),
              nameof(TransferringCount), nameof(IsEmpty), nameof(Speed), nameof(PauseAllLabel), nameof(ShowPauseAll), nameof(ShowStopAll),
              nameof(StopAllQuestion), nameof(CanClearFinished));
        // The cards' marks only care which dramas are queued, not how far they are.
        var queued = string.Join("|", entries.Where(e => IsQueued(e.DramaId)).Select(e => e.DramaId));
        if (queued == _queuedShown) return;
        _queuedShown = queued;
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }
}
