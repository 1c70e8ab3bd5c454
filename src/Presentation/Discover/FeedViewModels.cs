using System.ComponentModel;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover;

/// <summary>A page of cards: its feed, what the grid says when it has none, and that message's button.</summary>
public abstract class FeedViewModel : Observable
{
    private CardFeed _feed = null!;

    /// <summary>The log.</summary>
    protected Action<string> Log { get; }

    /// <summary>The clock that tells new dramas from old.</summary>
    protected TimeProvider Time { get; }

    /// <summary>A page with the given log and clock (the system's when null).</summary>
    protected FeedViewModel(Action<string> log, TimeProvider? time)
    {
        Log = log;
        Time = time ?? TimeProvider.System;
    }

    /// <summary>TikTok's sign-in, for a listing that needs a session.</summary>
    public Action? SignIn { get; init; }

    /// <summary>The cards showing.</summary>
    public CardFeed Feed
    {
        get => _feed;
        protected set
        {
            if (_feed is not null)
            {
                _feed.PropertyChanged -= OnFeedChanged;
                _feed.Stop();
            }
            _feed = value;
            _feed.PropertyChanged += OnFeedChanged;
            Raise(nameof(Feed), nameof(Message));
        }
    }

    /// <summary>What the grid says when the feed has no cards; null while it has or is loading.</summary>
    public GridMessage? Message => Feed.State switch
    {
        FeedState.Error when Feed.NeedsSignIn => new GridMessage("Log in to TikTok", Feed.Problem ?? "TikTok wants you logged in for this.", "Log in"),
        FeedState.Error => new GridMessage("Couldn't load dramas", Feed.Problem ?? "Check your connection, then try again.", "Try again"),
        FeedState.Empty => EmptyMessage,
        _ => null,
    };

    /// <summary>What the grid says when the listing has no dramas.</summary>
    protected virtual GridMessage EmptyMessage => new("Nothing here yet", "TikTok listed no dramas here.", "Try again");

    /// <summary>The page came on screen: its first cards load once.</summary>
    public Task ActivateAsync() => Feed.EnsureLoadedAsync();

    /// <summary>The message's button: log in, or ask again.</summary>
    public virtual Task RunMessageActionAsync()
    {
        if (Feed.State == FeedState.Error && Feed.NeedsSignIn)
        {
            SignIn?.Invoke();
            return Task.CompletedTask;
        }
        return Feed.RetryAsync();
    }

    private void OnFeedChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CardFeed.State) or nameof(CardFeed.Problem)) Raise(nameof(Message));
    }
}

/// <summary>The most watched dramas, each card with its place.</summary>
public sealed class RankingViewModel : FeedViewModel
{
    /// <summary>The ranking from <paramref name="catalog"/>; the first page is kept in <paramref name="lists"/>.</summary>
    public RankingViewModel(ICatalogService catalog, Action<string> log, TimeProvider? time, SavedLists? lists) : base(log, time)
        => Feed = CardFeed.Of(catalog.RankingAsync, log, Time, ranked: true, lists, "ranking");
}

/// <summary>Latest: the newest dramas.</summary>
public sealed class LatestViewModel : FeedViewModel
{
    /// <summary>The newest dramas from <paramref name="catalog"/>; the first page is kept in <paramref name="lists"/>.</summary>
    public LatestViewModel(ICatalogService catalog, Action<string> log, TimeProvider? time, SavedLists? lists) : base(log, time)
        => Feed = CardFeed.Of(catalog.LatestAsync, log, Time, lists: lists, listName: "latest");
}
