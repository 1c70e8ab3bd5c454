/*
 * Shows a feed's cards in one vertical scroller with an optional header above them and a footer or
 * message panel below, and asks the feed for its next page as the reader nears the end. Setting
 * Feed subscribes to the feed's PropertyChanged, points the item collection at it and scrolls back
 * to the top. Feed changes, scrolling, resizing, loading and reshowing all lead to Update, which
 * redraws the message and footer, or to AskForMoreIfNearEnd, which decides whether to load. That
 * check is often queued at low dispatcher priority so that it reads the scroller's sizes after
 * layout has caught up.
 */
#pragma warning disable CA1416

using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using DaltaNex.Presentation.Discover;

namespace DaltaNex.App.Controls;

/// <summary>Every card the feed has, scrolling the whole list. More cards are asked for as the
/// viewport nears the end; the footer shows progress, the end of the list or a retry.</summary>
[ContentProperty(Name = "Header")]
public sealed partial class CardGrid : UserControl {
    /// <summary>The threshold is this many viewports from the end, measured in content rather than items.</summary>
    private const double ScreensAhead = 4;
    /// <summary>
    /// Floor for the threshold in pixels: a 600-pixel viewport gives max(2000, 2400) = 2400, while
    /// a 400-pixel one gives max(2000, 1600) = 2000.
    /// </summary>
    private const double MinAhead = 2000;

    /// <summary>
    /// Whatever is assigned, including XAML content through ContentProperty, is copied straight
    /// into HeaderHost by the change callback.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(CardGrid),
        new PropertyMetadata(null, (d, e) => ((CardGrid)d).HeaderHost.Content = e.NewValue));
    public object? Header {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }
    private readonly GridItems _items = new();
    private CardFeed? _feed;
    private bool _cardsVisible = true;
    private GridMessage? _message;
    private bool _showEndOfList = true;

    public CardGrid() {
        InitializeComponent();
        Layout.MinItemWidth = PosterCard.MinCardWidth;
        Layout.MinItemHeight = PosterCard.MinCardHeight;
        Items.ItemsSource = _items;
        // ElementsPrepared counts every realization, including recycled ones. Skeleton
        // placeholders pulse only while they are realized and stop when they are cleared.
        Items.ElementPrepared += (_, e) => {
            ElementsPrepared++;
            if (e.Element is SkeletonCard skeleton) skeleton.Pulse(true);
        };
        Items.ElementClearing += (_, e) => {
            if (e.Element is SkeletonCard skeleton) skeleton.Pulse(false);
        };
        // Queued at low priority so the first page has been laid out before the check, which lets
        // a short first page trigger the next load.
        Loaded += (_, _) => DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, AskForMoreIfNearEnd);
        // The extent grows as cards arrive and the viewport changes on resize, and either can
        // bring the end within the threshold without any scrolling.
        Items.SizeChanged += (_, _) => AskForMoreIfNearEnd();
    }

    /// <summary>The whole feed: every card it has fetched, scrolling as one. Assigning it picks up the
    /// cards already fetched and then the ones that arrive.</summary>
    public CardFeed? Feed {
        get => _feed;
        set {
            // Assigning the same feed again does nothing, so the scroll position is kept.
            if (ReferenceEquals(value, _feed)) return;
            // Unsubscribing first stops the old feed from redrawing this grid.
            if (_feed is not null) _feed.PropertyChanged -= OnFeedChanged;
            _feed = value;
            if (_feed is not null) _feed.PropertyChanged += OnFeedChanged;
            _items.Follow(_feed);
            // Jumps to the top without animation, because the old offset means nothing in the new
            // list.
            Scroller.ChangeView(null, 0, null, true);
            Update();
        }
    }
    public GridMessage? Message {
        get => _message;
        set { _message = value; Update(); }
    }
    public bool CardsVisible {
        get => _cardsVisible;
        set {
            // Only a hidden-to-shown change queues a check, since collapsed items had no layout to
            // measure.
            bool shown = value && !_cardsVisible;
            _cardsVisible = value;
            Update();
            if (shown) DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, AskForMoreIfNearEnd);
        }
    }
    public bool ShowEndOfList {
        get => _showEndOfList;
        set { _showEndOfList = value; Update(); }
    }
    public event EventHandler? MessageAction;
    public ScrollViewer ScrollHost => Scroller;
    public int ElementsPrepared { get; private set; }

    private void OnFeedChanged(object? sender, PropertyChangedEventArgs e) {
        Update();
        // The check is only rerun when the feed's state or loading flag changes, because those are
        // what can end a blocked load.
        if (e.PropertyName is nameof(CardFeed.State) or nameof(CardFeed.LoadingMore))
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, AskForMoreIfNearEnd);
    }
    private void Update() {
        // With no feed the grid counts as Loading, so the standalone message stays hidden.
        var state = _feed?.State ?? FeedState.Loading;
        Items.Visibility = _cardsVisible ? Visibility.Visible : Visibility.Collapsed;
        // The message panel needs visible cards, a message, and an Empty or Error state; `or`
        // binds inside the pattern here.
        bool standalone = _cardsVisible && _message is not null && state is FeedState.Empty or FeedState.Error;
        MessagePanel.Visibility = standalone ? Visibility.Visible : Visibility.Collapsed;
        if (standalone) {
            var message = _message!;
            MessageTitle.Text = message.Title;
            MessageText.Text = message.Text;
            MessageButton.Content = message.ActionLabel;
            MessageButton.Visibility = message.ActionLabel is null ? Visibility.Collapsed : Visibility.Visible;
        }
        // A failure only shows once any retry has stopped loading.
        bool failed = _feed is { MoreFailed: true, LoadingMore: false };
        // The end and loading notes need at least one card; a null list counts as none. An empty
        // feed is left to the message panel.
        bool atEnd = _showEndOfList && _feed?.AtEnd == true && _feed.Cards?.Count > 0;
        bool adding = _feed?.LoadingMore == true && _feed.Cards?.Count > 0;
        Footer.Visibility = _cardsVisible && (failed || atEnd || adding) ? Visibility.Visible : Visibility.Collapsed;
        // When several apply, failure wins over loading, and loading wins over end.
        FooterText.Text = failed ? "Couldn't load more." : adding ? "Loading more…" : "End of the list";
        FooterRetry.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        FooterRing.IsActive = adding && _cardsVisible;
        FooterRing.Visibility = adding ? Visibility.Visible : Visibility.Collapsed;
        ToolTipService.SetToolTip(FooterText, failed ? _feed!.Problem : null);
    }

    private void Scroller_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e) =>
        AskForMoreIfNearEnd();
    /// <summary>Asks the feed for more once the viewport comes within the threshold of the end,
    /// also after a short first page.</summary>
    private void AskForMoreIfNearEnd() {
        if (!IsLoaded || !_cardsVisible) return;
        // Only a ready feed with more to fetch, no load running and no unretried failure is asked.
        if (_feed is not { State: FeedState.Ready, HasMore: true, LoadingMore: false, MoreFailed: false }) return;
        double ahead = Math.Max(MinAhead, Scroller.ViewportHeight * ScreensAhead);
        // With a 600 viewport the threshold is 2400, so over a 5000 extent offset 1000 returns
        // (1600 < 2600), while offset 2000 loads (2600 is not below 2600). A 500 extent loads
        // right away, because 600 is not below -1500.
        if (Scroller.VerticalOffset + Scroller.ViewportHeight < Scroller.ExtentHeight - ahead) return;
        _feed.LoadMoreAsync();   // the failed flag keeps this from looping; the footer reopens it
    }
    private void MessageButton_Click(object sender, RoutedEventArgs e) => MessageAction?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Retry goes through the feed, whose flag changes then redraw the footer and rerun the check.
    /// </summary>
    private void FooterRetry_Click(object sender, RoutedEventArgs e) => _feed?.RetryAsync();
}
