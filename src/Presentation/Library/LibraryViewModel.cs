using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Library;

/// <summary>The Library page's two tabs: every drama on this PC, and those missing episodes.</summary>
public enum LibraryTab { OnThisPc = 0, Missing = 1 }

/// <summary>
/// The Library page: the dramas in the save folder as cards, two tabs, and what can be done to
/// a pick of them (merge, update, delete); the cards' "on this PC" marks come from here too.
/// </summary>
public sealed class LibraryViewModel : Observable
{
    private readonly ILibrary _library;
    private readonly DownloadsViewModel _downloads;
    private readonly ToastViewModel _toasts;
    private readonly Action<string> _log;
    private readonly HashSet<string> _picked = new();
    private IReadOnlyList<LibraryItem> _items = Array.Empty<LibraryItem>();
    private Task? _scan;
    private bool _again;
    private bool _updating;

    /// <summary>The Library over <paramref name="library"/>; it reads the folder again when a download finishes.</summary>
    public LibraryViewModel(ILibrary library, DownloadsViewModel downloads, ToastViewModel toasts, Action<string> log)
    {
        _library = library;
        _downloads = downloads;
        _toasts = toasts;
        _log = log;
        _feed = NewFeed();
        library.Changed += (_, _) => _ = ActivateAsync();
        downloads.QueueChanged += (_, _) => { if (_scan is not null) _ = ActivateAsync(); };
    }

    /// <summary>Opens a folder in the file manager; the second argument hears whether it could.</summary>
    public Action<string, Action<bool>>? OpenFolder { get; init; }
    /// <summary>Plays a drama from its files here.</summary>
    public Func<LibraryItem, Task>? Play { get; init; }

    /// <summary>Raised when picking starts or stops, or the pick changes.</summary>
    public event EventHandler? SelectionChanged;
    /// <summary>Raised after the folder was read again.</summary>
    public event EventHandler? ItemsChanged;

    /// <summary>The dramas here.</summary>
    public IReadOnlyList<LibraryItem> Items => _items;
    /// <summary>The save folder.</summary>
    public string Folder => _library.Folder;
    /// <summary>Dramas here.</summary>
    public int AllCount => _items.Count;
    /// <summary>Dramas here missing episodes.</summary>
    public int MissingCount => _items.Count(i => i.Missing > 0 && !i.FolderOnly);
    /// <summary>Room the dramas take.</summary>
    public long Bytes => _items.Sum(i => i.Bytes);

    private LibraryTab _tab;
    /// <summary>The tab showing.</summary>
    public LibraryTab Tab { get => _tab; private set => Set(ref _tab, value); }

    private CardFeed _feed;
    /// <summary>The cards of the tab showing.</summary>
    public CardFeed Feed { get => _feed; private set { _feed = value; Raise(nameof(Feed), nameof(Message)); } }

    /// <summary>What the grid says in place of cards.</summary>
    public GridMessage? Message => Feed.State switch
    {
        FeedState.Error => new GridMessage("Couldn't read the save folder", Feed.Problem ?? "", "Try again"),
        FeedState.Empty when Tab == LibraryTab.Missing => new GridMessage("Nothing missing", "Every drama here has all its episodes.", null),
        FeedState.Empty => new GridMessage("No dramas on this PC yet", "Dramas you download go to " + PathText.Shorten(Folder) + ".", null),
        _ => null,
    };

    /// <summary>Whether Update and Select show.</summary>
    public bool ShowTools => AllCount > 0;
    /// <summary>Whether Update all shows.</summary>
    public bool ShowUpdateAll => Tab == LibraryTab.Missing && MissingCount > 0;
    /// <summary>Whether Update all can run now.</summary>
    public bool CanUpdateAll => !_updating;

    private bool _isSelecting;
    /// <summary>Whether cards are being picked.</summary>
    public bool IsSelecting { get => _isSelecting; private set { if (Set(ref _isSelecting, value)) SelectionChanged?.Invoke(this, EventArgs.Empty); } }
    /// <summary>Dramas picked.</summary>
    public int PickedCount => _picked.Count;
    /// <summary>The words after the picked count.</summary>
    public string PickedText => PickedCount == 1 ? "drama picked" : "dramas picked";
    /// <summary>Whether a delete runs.</summary>
    public bool IsDeleting { get; private set; }
    /// <summary>What the strip says while a delete runs.</summary>
    public string DeletingText => $"Deleting {Units.Count(PickedCount, "drama")}…";
    /// <summary>Whether Merge, Update and Delete can act on the pick.</summary>
    public bool CanActOnPicked => PickedCount > 0 && !IsDeleting;
    /// <summary>Delete's question.</summary>
    public string DeleteQuestion => $"Delete {Units.Count(PickedCount, "drama")}?";
    /// <summary>What Delete does.</summary>
    public string DeleteDetail => OperatingSystem.IsWindows()
        ? "Their folders go to the Recycle Bin, with every episode in them."
        : "Their folders are deleted, with every episode in them.";
    /// <summary>Delete's button.</summary>
    public string DeleteButtonText => "Delete " + Units.Count(PickedCount, "drama");

    /// <summary>The drama of this id here; null when it isn't.</summary>
    public LibraryItem? ItemOf(string dramaId) => _items.FirstOrDefault(i => i.DramaId == dramaId);

    /// <summary>Whether the drama has episodes or a merged copy here.</summary>
    public bool IsDownloaded(string dramaId) => ItemOf(dramaId) is { } item && (item.Downloaded > 0 || item.HasMerged);

    /// <summary>Reads the save folder again (one read at a time; a call during one reads once more after).</summary>
    public Task ActivateAsync()
    {
        if (_scan is { IsCompleted: false })
        {
            _again = true;
            return _scan;
        }
        return _scan = ScanAsync();
    }

    /// <summary>Shows a tab.</summary>
    public void Choose(LibraryTab tab)
    {
        Tab = tab;
        ShowCards();
    }

    /// <summary>Opens the save folder.</summary>
    public void OpenSaveFolder()
    {
        try { Directory.CreateDirectory(Folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _log("Library: the save folder can't be made: " + ex.Message); }
        Open(Folder, "the save folder");
    }

    /// <summary>Opens a drama's folder.</summary>
    public void OpenDramaFolder(string dramaId)
    {
        if (ItemOf(dramaId) is { } item) Open(item.Folder, "the folder of " + item.Title);
    }

    /// <summary>Plays a drama from its files here.</summary>
    public void PlayDrama(string dramaId)
    {
        if (ItemOf(dramaId) is { } item && Play is { } play) _ = play(item);
    }

    /// <summary>Starts picking.</summary>
    public void StartSelecting()
    {
        _picked.Clear();
        IsSelecting = true;
        RaisePick();
    }

    /// <summary>Stops picking; the pick is dropped.</summary>
    public void StopSelecting()
    {
        _picked.Clear();
        IsSelecting = false;
        RaisePick();
    }

    /// <summary>Picks or unpicks a drama.</summary>
    public void TogglePicked(string dramaId)
    {
        if (!IsSelecting || IsDeleting || ItemOf(dramaId) is null) return;
        if (!_picked.Remove(dramaId)) _picked.Add(dramaId);
        RaisePick();
    }

    /// <summary>Whether a drama is picked.</summary>
    public bool IsPicked(string dramaId) => _picked.Contains(dramaId);

    /// <summary>Picks every card of the tab.</summary>
    public void PickAll()
    {
        if (!IsSelecting || IsDeleting) return;
        foreach (var card in Feed.Cards) _picked.Add(card.Id);
        RaisePick();
    }

    /// <summary>Queues a merge of each picked drama, and stops picking.</summary>
    public void MergePicked()
    {
        if (!CanActOnPicked) return;
        var items = Picked();
        var queued = items.Select(_library.Merge).ToList();
        if (queued.FirstOrDefault(r => r.Problem is not null)?.Problem is { } problem) _toasts.ShowProblem(problem);
        else _toasts.Show($"Merging {Units.Count(queued.Count(r => r.Queued > 0), "drama")} · follow it in Downloads");
        StopSelecting();
    }

    /// <summary>Queues again what the picked dramas are missing, and stops picking.</summary>
    public async Task UpdatePickedAsync()
    {
        if (!CanActOnPicked) return;
        var items = Picked();
        StopSelecting();
        await UpdateAsync(items);
    }

    /// <summary>Queues again what every drama here is missing.</summary>
    public Task UpdateAllAsync() => UpdateAsync(_items.Where(i => !i.FolderOnly).ToList());

    /// <summary>Deletes the picked dramas' folders, and stops picking.</summary>
    public async Task DeletePickedAsync()
    {
        if (!CanActOnPicked) return;
        var items = Picked();
        IsDeleting = true;
        RaisePick();
        var deleted = 0;
        foreach (var item in items)
            if (await _library.DeleteAsync(item)) deleted++;
        IsDeleting = false;
        StopSelecting();
        if (deleted == items.Count) _toasts.Show($"Deleted {Units.Count(deleted, "drama")}");
        else _toasts.ShowProblem($"Deleted {deleted} of {Units.Count(items.Count, "drama")}: a file may be open or playing");
        await ActivateAsync();
    }

    /// <summary>The message's button: read the folder again.</summary>
    public Task RunMessageActionAsync() => ActivateAsync();

    private async Task UpdateAsync(IReadOnlyList<LibraryItem> items)
    {
        // Its downloads want a TikTok session, as every other download does.
        if (_updating || items.Count == 0 || !_downloads.AllowsResume()) return;
        _updating = true;
        Raise(nameof(CanUpdateAll));
        try
        {
            int queued = 0;
            string? problem = null;
            foreach (var item in items)
            {
                try
                {
                    var result = await _library.UpdateAsync(item, CancellationToken.None);
                    queued += result.Queued;
                    problem ??= result.Problem;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _log($"Library: {item.Title} couldn't be updated: {ex.Message}");
                    problem ??= $"Couldn't update {item.Title}: {ex.Message}";
                }
            }
            if (problem is not null) _toasts.ShowProblem(problem);
            else if (queued > 0) _toasts.Show($"Queued {Units.Count(queued, "missing episode")} · see Downloads");
            else _toasts.ShowInfo(items.Count == 1 ? $"{items[0].Title} has every episode" : "Every drama has all its episodes");
        }
        finally
        {
            _updating = false;
            Raise(nameof(CanUpdateAll));
        }
    }

    private List<LibraryItem> Picked() => _items.Where(i => _picked.Contains(i.DramaId)).ToList();

    private async Task ScanAsync()
    {
        do
        {
            _again = false;
            try
            {
                _items = await _library.ScanAsync(CancellationToken.None);
                _picked.IntersectWith(_items.Select(i => i.DramaId));
                _problem = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log("Library: the save folder couldn't be read: " + ex.Message);
                _problem = ex.Message;
            }
            ShowCards();
            ItemsChanged?.Invoke(this, EventArgs.Empty);
        } while (_again);
    }

    private string? _problem;

    private CardFeed NewFeed()
    {
        var problem = _problem;
        var items = Tab == LibraryTab.Missing ? _items.Where(i => i.Missing > 0 && !i.FolderOnly).ToList() : _items.ToList();
        return new CardFeed((_, _) => problem is not null
            ? Task.FromException<(IReadOnlyList<CardModel>, string?)>(new IOException(problem))
            : Task.FromResult<(IReadOnlyList<CardModel>, string?)>((items.Select(Card).ToList(), null)), _log);
    }

    private static CardModel Card(LibraryItem item) => new(new DramaCard(item.DramaId, item.Title)
    {
        CoverUrl = item.CoverUrl,
        Episodes = item.Episodes > 0 ? item.Episodes : item.Downloaded,
    }, item.Folder, item.FolderOnly);

    private void ShowCards()
    {
        _feed.Stop();
        Feed = NewFeed();
        _ = Feed.EnsureLoadedAsync();
        Raise(nameof(Items), nameof(Folder), nameof(AllCount), nameof(MissingCount), nameof(Bytes), nameof(ShowTools), nameof(ShowUpdateAll));
    }

    private void RaisePick()
    {
        Raise(nameof(PickedCount), nameof(PickedText), nameof(IsDeleting), nameof(DeletingText), nameof(CanActOnPicked),
              nameof(DeleteQuestion), nameof(DeleteButtonText));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Open(string folder, string what)
        => OpenFolder?.Invoke(folder, opened => { if (!opened) _toasts.ShowProblem($"Couldn't open {what}"); });
}
