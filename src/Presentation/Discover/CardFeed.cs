using System.Collections.ObjectModel;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover;

/// <summary>How far a feed's first page is.</summary>
public enum FeedState { Loading, Ready, Empty, Error }

/// <summary>
/// A grid's cards, fetched a page at a time: the first page when the grid first shows, the
/// next ones as it scrolls near the end, until a page says there are no more.
/// </summary>
public sealed class CardFeed : Observable
{
    private readonly Func<string?, CancellationToken, Task<(IReadOnlyList<CardModel> Cards, string? Next)>> _load;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _stop = new();
    private Task? _first;
    private Task? _more;
    private string? _next;

    /// <summary>A feed of the pages <paramref name="load"/> gives for a cursor (null for the first).</summary>
    public CardFeed(Func<string?, CancellationToken, Task<(IReadOnlyList<CardModel> Cards, string? Next)>> load, Action<string> log)
    {
        _load = load;
        _log = log;
    }

    /// <summary>A feed of catalog pages turned into cards; ranked cards show their place.</summary>
    public static CardFeed Of(Func<string?, CancellationToken, Task<CardPage>> pages, Action<string> log,
        TimeProvider time, bool ranked = false, SavedLists? lists = null, string? listName = null)
    {
        var shown = 0;
        return new CardFeed(async (cursor, ct) =>
        {
            CardPage page;
            try
            {
                page = await pages(cursor, ct);
                if (cursor is null && listName is not null) lists?.Save(listName, page.Cards);
            }
            catch (Exception ex) when (cursor is null && listName is not null && ex is not (OperationCanceledException or SignInNeededException)
                                       && lists?.Load(listName) is { Count: > 0 } saved)
            {
                // Offline at the first page: the list saved last time stands in for it.
                log($"{listName}: the list couldn't be loaded, so the one saved last time shows ({ex.Message}).");
                page = new CardPage(saved, null);
            }
            if (cursor is null) shown = 0;
            var now = time.GetUtcNow();
            var cards = page.Cards.Select(d => new CardModel(d, now, ranked ? ++shown : null)).ToList();
            return (cards, page.Next);
        }, log);
    }

    /// <summary>The cards fetched so far.</summary>
    public ObservableCollection<CardModel> Cards { get; } = new();

    private FeedState _state;
    /// <summary>Whether the first page is loading, showed cards, showed none or failed.</summary>
    public FeedState State { get => _state; private set => Set(ref _state, value); }

    private bool _loadingMore;
    /// <summary>Whether a page after the first is loading.</summary>
    public bool LoadingMore { get => _loadingMore; private set => Set(ref _loadingMore, value); }

    private bool _moreFailed;
    /// <summary>Whether the last page after the first failed; <see cref="RetryAsync"/> asks again.</summary>
    public bool MoreFailed { get => _moreFailed; private set => Set(ref _moreFailed, value); }

    private bool _atEnd;
    /// <summary>Whether the last page said there are no more.</summary>
    public bool AtEnd { get => _atEnd; private set { if (Set(ref _atEnd, value)) Raise(nameof(HasMore)); } }

    /// <summary>Whether more pages can come.</summary>
    public bool HasMore => !AtEnd;

    private string? _problem;
    /// <summary>Why the last page failed, in words.</summary>
    public string? Problem { get => _problem; private set => Set(ref _problem, value); }

    private bool _needsSignIn;
    /// <summary>Whether the first page failed for want of a TikTok session.</summary>
    public bool NeedsSignIn { get => _needsSignIn; private set => Set(ref _needsSignIn, value); }

    /// <summary>Starts the first page once; the task ends when it is in.</summary>
    public Task EnsureLoadedAsync() => _first ??= LoadFirstAsync();

    /// <summary>The next page, unless one is loading, the first isn't in or there are no more.</summary>
    public Task LoadMoreAsync()
    {
        if (_first is null) return EnsureLoadedAsync();
        if (State != FeedState.Ready || AtEnd || _more is { IsCompleted: false }) return _more ?? Task.CompletedTask;
        return _more = LoadNextAsync();
    }

    /// <summary>Asks again for the page that failed.</summary>
    public Task RetryAsync()
    {
        if (State == FeedState.Error) return _first = LoadFirstAsync();
        MoreFailed = false;
        return LoadMoreAsync();
    }

    /// <summary>Stops what is loading; the feed is no longer shown.</summary>
    public void Stop() => _stop.Cancel();

    private async Task LoadFirstAsync()
    {
        State = FeedState.Loading;
        Problem = null;
        NeedsSignIn = false;
        try
        {
            var (cards, next) = await _load(null, _stop.Token);
            Cards.Clear();
            foreach (var card in cards) Cards.Add(card);
            _next = next;
            AtEnd = next is null;
            State = cards.Count > 0 ? FeedState.Ready : next is null ? FeedState.Empty : FeedState.Ready;
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("Cards: the first page failed: " + ex.Message);
            Problem = ex.Message;
            NeedsSignIn = ex is SignInNeededException;
            State = FeedState.Error;
        }
    }

    private async Task LoadNextAsync()
    {
        LoadingMore = true;
        MoreFailed = false;
        try
        {
            var (cards, next) = await _load(_next, _stop.Token);
            var seen = Cards.Select(c => c.Id).ToHashSet();
            foreach (var card in cards.Where(c => seen.Add(c.Id))) Cards.Add(card);
            // A page that brings the same cursor back would loop; it ends the list.
            AtEnd = next is null || next == _next;
            _next = next;
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("Cards: a page failed: " + ex.Message);
            Problem = ex.Message;
            MoreFailed = true;
        }
        finally { LoadingMore = false; }
    }
}
