/*
 * Builds the item list for a card grid. GridItems copies a CardFeed's cards and keeps SkeletonItem
 * placeholders as its last entries: twelve while the feed's State is Loading, six while
 * LoadingMore is set, none otherwise. Because skeletons always sit at the end, a feed index is
 * also a GridItems index. CardTemplateSelector renders skeletons with the Skeleton template and
 * anything else with Card. SkeletonCard is the placeholder control, with an optional shimmer.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Data;
using DaltaNex.Presentation.Discover;

namespace DaltaNex.App.Controls;

// A card the feed has not arrived at yet; GridItems keeps them at the end of the
// list and CardTemplateSelector picks a placeholder template for them on render.
public sealed record SkeletonItem(int Place);

// Mirrors a feed's cards and appends skeleton items while a page is loading.
internal sealed class GridItems : ObservableCollection<object>
{
    private const int FirstPageSkeletons = 12;
    private const int MoreSkeletons = 6;

    private CardFeed _feed;
    /// <summary>
    /// How many trailing items are skeletons; Count minus this is the number of cards.
    /// </summary>
    private int _skeletons;

    /// <summary>
    /// Detaches from the previous feed first, so its later events no longer edit this list. A null
    /// feed leaves the list empty.
    /// </summary>
    public void Follow(CardFeed feed)
    {
        if (_feed is not null)
        {
            _feed.Cards.CollectionChanged -= OnCardsChanged;
            _feed.PropertyChanged -= OnFeedChanged;
        }

        _feed = feed;

        if (_feed is not null)
        {
            _feed.Cards.CollectionChanged += OnCardsChanged;
            _feed.PropertyChanged += OnFeedChanged;
        }

        Rebuild();
    }

    private void OnCardsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // For example, 20 items with 6 skeletons gives 14 cards, so an Add at index 14 lands just
        // before the first skeleton.
        var cardCount = Count - _skeletons;

        switch (e.Action)
        {
            // An index equal to cardCount appends after the last card. Items are inserted in
            // order, keeping the skeletons after them.
            case NotifyCollectionChangedAction.Add
                when e.NewItems is not null && e.NewStartingIndex >= 0 && e.NewStartingIndex <= cardCount:
            {
                var index = e.NewStartingIndex;
                foreach (var item in e.NewItems)
                    Insert(index++, item);
                return;
            }

            // Only single-item removals inside the card range are applied in place; anything else
            // falls through to Rebuild.
            case NotifyCollectionChangedAction.Remove
                when e.OldItems is { Count: 1 } && e.OldStartingIndex >= 0 && e.OldStartingIndex < cardCount:
                RemoveAt(e.OldStartingIndex);
                return;

            case NotifyCollectionChangedAction.Replace
                when e.NewItems is { Count: 1 } && e.NewStartingIndex >= 0 && e.NewStartingIndex < cardCount:
                this[e.NewStartingIndex] = e.NewItems[0];
                return;

            case NotifyCollectionChangedAction.Move
                when e.NewItems is { Count: 1 }
                     && e.OldStartingIndex >= 0 && e.OldStartingIndex < cardCount
                     && e.NewStartingIndex >= 0 && e.NewStartingIndex < cardCount:
                Move(e.OldStartingIndex, e.NewStartingIndex);
                return;
        }

        // Resets, multi-item changes and out-of-range indexes copy the feed again from scratch.
        Rebuild();
    }

    private void OnFeedChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "State" or "LoadingMore")
            SetSkeletons(Wanted());
    }

    /// <summary>
    /// Loading is tested first, so a feed that is both Loading and LoadingMore gets twelve
    /// skeletons.
    /// </summary>
    private int Wanted() => _feed switch
    {
        { State: FeedState.Loading } => FirstPageSkeletons,
        { LoadingMore: true } => MoreSkeletons,
        _ => 0,
    };

    private void Rebuild()
    {
        Clear();
        _skeletons = 0;

        if (_feed is not null)
        {
            foreach (var card in _feed.Cards)
                Add(card);
        }

        SetSkeletons(Wanted());
    }

    /// <summary>
    /// Trims or adds only at the end of the list. Each new skeleton's Place is its position among
    /// the skeletons, starting at 0.
    /// </summary>
    private void SetSkeletons(int wanted)
    {
        while (_skeletons > wanted)
        {
            RemoveAt(Count - 1);
            _skeletons--;
        }

        while (_skeletons < wanted)
        {
            Add(new SkeletonItem(_skeletons));
            _skeletons++;
        }
    }
}

public sealed class CardTemplateSelector : DataTemplateSelector
{
    public DataTemplate Card { get; set; }
    public DataTemplate Skeleton { get; set; }

    /// <summary>
    /// Any item that is not a SkeletonItem, including null, gets the Card template.
    /// </summary>
    protected override DataTemplate SelectTemplateCore(object item) => item is SkeletonItem ? Skeleton : Card;

    protected override DataTemplate SelectTemplateCore(object item, DependencyObject container) => SelectTemplateCore(item);
}

public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value == null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}

/// <summary>A card still to come: the card's shape in placeholder colour, shimmering while it waits.</summary>
public sealed partial class SkeletonCard : UserControl
{
    // Read once: whether the system wants animations at all.
    private static readonly bool Animate = new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;

    public SkeletonCard()
    {
        InitializeComponent();
        AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        // Scales PosterCard's text row by the text scaling factor, so the placeholder's height
        // matches a real card's.
        TextRow.Height = new GridLength(PosterCard.TextRowHeight * DaltaNex.App.Theme.TextScaling.Factor);
    }

    /// <summary>Starts or stops the shimmer; it only runs where the system animates.</summary>
    public void Pulse(bool on)
    {
        // The shimmer is stopped when it is turned off, and also when the system disables
        // animations.
        if (on && Animate) Shimmer.Begin();
        else Shimmer.Stop();
    }
}
