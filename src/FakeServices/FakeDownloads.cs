/*
 * Imitates the download queue and the local library in memory. FakeDownloadQueue keeps a list of
 * items, each with a total and a done count. A timer moves the first two unpaused, unfinished
 * items forward by one episode every half second, and every change rebuilds the Entries snapshot
 * and raises Changed. Ticks are posted to the synchronization context captured when the queue was
 * built, so on a UI thread the ticks and the UI's own calls share that thread. FakeLibrary starts
 * from the first three sample dramas, with the second one four episodes short, and changes only
 * when an update fills an item or a delete removes it.
 */
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Library;

namespace DaltaNex.FakeServices;

/// <summary>
/// The sample run's queue: what is queued goes through its episodes on a clock, two dramas at a
/// time, with nothing downloaded. Changes are told on the thread that made the queue.
/// </summary>
public sealed class FakeDownloadQueue : IDownloadQueue, IDisposable
{
    private const int AtOnce = 2;
    /// <summary>
    /// Captured at construction. It is null when the queue is built off a UI thread, and then ticks
    /// run on a pool thread under a lock on _items.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly List<Item> _items = new();
    private readonly Timer _clock;

    /// <summary>A queue whose clock ticks every half second.</summary>
    public FakeDownloadQueue() => _clock = new Timer(_ => Tell(Tick), null, 500, 500);

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public IReadOnlyList<QueueEntry> Entries { get; private set; } = Array.Empty<QueueEntry>();

    /// <inheritdoc/>
    public Task<QueueResult> EnqueueAsync(DownloadRequest request)
    {
        // An explicit episode list sets the total. Otherwise the sample catalog's count for the id
        // is used, then the request's own count, and never less than 1, so Percent always has a
        // non-zero divisor.
        var total = request.Episodes?.Count ?? Math.Max(1, FakeCatalog.Dramas.FirstOrDefault(d => d.Id == request.Drama.Id)?.Episodes ?? request.Drama.Episodes);
        // Quality falls back to "1080p" when none was asked for.
        return Task.FromResult(Add(request.Drama.Id, request.Drama.Title, request.Drama.CoverUrl, total, request.Quality ?? "1080p"));
    }

    /// <inheritdoc/>
    public Task<QueueResult> EnqueueVideosAsync(IReadOnlyList<VideoCard> videos)
        => Task.FromResult(new QueueResult(videos.Sum(v => Add(v.Id, v.Title, v.CoverUrl, 1, "").Queued), 0));

    /// <inheritdoc/>
    public Task<QueueResult> EnqueueProfileAsync(ProfileCard profile)
        => Task.FromResult(Add(profile.Id, profile.Title, profile.AvatarUrl, Math.Max(1, profile.Videos.Count), ""));

    /// <inheritdoc/>
    public void Pause(string dramaId) => Change(dramaId, i => { if (i.Done < i.Total) i.Paused = true; });

    /// <inheritdoc/>
    public void Resume(string dramaId) => Change(dramaId, i => i.Paused = false);

    /// <inheritdoc/>
    public void Retry(string dramaId) => Change(dramaId, i => i.Paused = false);

    /// <inheritdoc/>
    public void Remove(string dramaId) => Change(dramaId, i => _items.Remove(i));

    /// <inheritdoc/>
    public void StopAll()
    {
        // Drops every unfinished item, paused or not; finished items stay.
        _items.RemoveAll(i => i.Done < i.Total);
        Publish();
    }

    /// <inheritdoc/>
    public void ClearFinished()
    {
        _items.RemoveAll(i => i.Done == i.Total);
        Publish();
    }

    /// <summary>Stops the clock.</summary>
    public void Dispose() => _clock.Dispose();

    private QueueResult Add(string id, string title, string? cover, int total, string quality)
    {
        // An unfinished item with the same id is refused: nothing is queued, and the whole total
        // goes in the second count.
        if (_items.Any(i => i.Id == id && i.Done < i.Total)) return new QueueResult(0, total);
        // A finished item with the same id is replaced, so queuing it again restarts it from zero.
        _items.RemoveAll(i => i.Id == id);
        _items.Add(new Item(id, title, cover, total, quality));
        Publish();
        return new QueueResult(total, 0);
    }

    private void Change(string id, Action<Item> change)
    {
        // An unknown id changes nothing, but the queue still republishes.
        if (_items.FirstOrDefault(i => i.Id == id) is { } item) change(item);
        Publish();
    }

    /// <summary>The dramas first in line that aren't paused get one episode further.</summary>
    private void Tick()
    {
        // List order decides which items run: only the first two unpaused, unfinished items move,
        // so a third waits until one ahead finishes or is paused.
        var going = _items.Where(i => i.Done < i.Total && !i.Paused).Take(AtOnce).ToList();
        // With nothing moving, no Changed is raised, so an idle queue stays quiet.
        if (going.Count == 0) return;
        foreach (var item in going) item.Done++;
        Publish();
    }

    private void Publish()
    {
        // Makes the same choice as Tick, so Running marks the items that will move on the next
        // tick.
        var going = _items.Where(i => i.Done < i.Total && !i.Paused).Take(AtOnce).ToHashSet();
        // A moving item has one episode running: 10 total with 3 done gives Running 1 and Waiting
        // 6, and Left is 7 × 0.5 = 3.5 seconds. An unpaused item beyond the first two has all 7
        // waiting, and a paused item counts them under Paused instead.
        Entries = _items.Select(i => new QueueEntry(i.Id, i.Title)
        {
            CoverUrl = i.Cover, Quality = i.Quality, Total = i.Total, Done = i.Done,
            Running = going.Contains(i) ? 1 : 0,
            Waiting = i.Done < i.Total && !i.Paused && !going.Contains(i) ? i.Total - i.Done : going.Contains(i) ? i.Total - i.Done - 1 : 0,
            Paused = i.Paused ? i.Total - i.Done : 0,
            Percent = 100.0 * i.Done / i.Total,
            BytesPerSecond = going.Contains(i) ? 2_400_000 : 0,
            Left = going.Contains(i) ? TimeSpan.FromSeconds((i.Total - i.Done) * 0.5) : null,
            Status = going.Contains(i) ? $"Episode {i.Done + 1}" : "",
        }).ToList();
        // Raised on whichever thread made the change; ticks reach it through Tell.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs a tick on the captured context, or directly under a lock on _items when there was none.
    /// </summary>
    private void Tell(Action action)
    {
        if (_ui is null) lock (_items) action();
        else _ui.Post(_ => action(), null);
    }

    /// <summary>
    /// One queued drama, video or profile; Done counts finished episodes and rises from 0 to Total.
    /// </summary>
    private sealed class Item(string id, string title, string? cover, int total, string quality)
    {
        public string Id { get; } = id;
        public string Title { get; } = title;
        public string? Cover { get; } = cover;
        public int Total { get; } = total;
        public string Quality { get; } = quality;
        public int Done { get; set; }
        public bool Paused { get; set; }
    }
}

/// <summary>The sample run's library: three sample dramas listed as on this PC, with no files behind them.</summary>
public sealed class FakeLibrary : ILibrary
{
    /// <summary>
    /// The item at index 1 is listed four episodes short and the others are complete; sizes assume
    /// 38 MiB per episode, so 62 episodes give 62 × 38 MiB.
    /// </summary>
    private readonly List<LibraryItem> _items = FakeCatalog.Dramas.Take(3).Select((d, n) =>
        new LibraryItem(d.Id, d.Title, Path.Combine(Path.GetTempPath(), "DaltaNex sample", d.Title))
        {
            CoverUrl = d.CoverUrl, Episodes = d.Episodes, Downloaded = n == 1 ? d.Episodes - 4 : d.Episodes,
            Bytes = d.Episodes * 38L * 1024 * 1024,
        }).ToList();

    /// <inheritdoc/>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "DaltaNex sample");

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public Task<IReadOnlyList<LibraryItem>> ScanAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<LibraryItem>>(_items.ToList());

    /// <inheritdoc/>
    public Task<EpisodeFiles> EpisodeFilesAsync(LibraryItem item) => Task.FromResult(EpisodeFiles.None);

    /// <inheritdoc/>
    public QueueResult Merge(LibraryItem item) => new(0, 0, "The sample's dramas have no files to merge");

    /// <inheritdoc/>
    public Task<QueueResult> UpdateAsync(LibraryItem item, CancellationToken ct)
    {
        var at = _items.FindIndex(i => i.DramaId == item.DramaId);
        // An item that is not in the list gives zero counts and no event.
        if (at < 0) return Task.FromResult(new QueueResult(0, 0));
        // Read before the entry is replaced, so the count reported is what this call fills in.
        var missing = _items[at].Missing;
        // LibraryItem is a record, and with builds a copy, so the list slot is swapped rather than
        // changed in place.
        _items[at] = _items[at] with { Downloaded = _items[at].Episodes };
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(new QueueResult(missing, 0));
    }

    /// <inheritdoc/>
    public Task<bool> DeleteAsync(LibraryItem item) => Task.FromResult(_items.RemoveAll(i => i.DramaId == item.DramaId) > 0);
}
