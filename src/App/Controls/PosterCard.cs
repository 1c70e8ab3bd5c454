using System;
using System.Globalization;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using DaltaNex.App.Model;
using DaltaNex.App.Views;
using DaltaNex.App.Theme;
using DaltaNex.Presentation.Discover;

namespace DaltaNex.App.Controls;

/// <summary>
///     The catalogue's card: a cover poster on a 156-point floor above a 64-point title row,
///     lifting on hover with a translate and fading its cover in.
/// </summary>
public sealed partial class PosterCard : UserControl
{
    // Read once: whether the system wants animations at all.
    private static readonly bool Animate = new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
    public const double MinCardWidth = 156;
    /// <summary>
    /// The text row scales with the text factor while the 244 base stays fixed. For example, a
    /// factor of 1.5 gives 244 + 64 × 1.5 = 340.
    /// </summary>
    public static double MinCardHeight => 244 + TextRowHeight * DaltaNex.App.Theme.TextScaling.Factor;
    internal const double TextRowHeight = 64;
    private const double TextGap = 10;

    private static readonly SolidColorBrush White = new(Colors.White);
    private static readonly SolidColorBrush Black = new(Colors.Black);
    private static readonly SolidColorBrush Glass = new(Windows.UI.Color.FromArgb(0x8C, 0, 0, 0));
    private static readonly SolidColorBrush Cyan = new(Windows.UI.Color.FromArgb(0xFF, 0x25, 0xF4, 0xEE));
    private static readonly SolidColorBrush Red = new(Windows.UI.Color.FromArgb(0xFF, 0xFE, 0x2C, 0x55));
    private static readonly SolidColorBrush NewTeal = new(Windows.UI.Color.FromArgb(0xFF, 0x10, 0xA2, 0xC5));
    private static readonly SolidColorBrush HotRed = new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x3B, 0x5C));
    private static readonly SolidColorBrush RankOne = new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x3B, 0x5C));
    private static readonly SolidColorBrush RankTwo = new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x4C, 0x3A));
    private static readonly SolidColorBrush RankThree = new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x84, 0x2C));
    private static readonly SolidColorBrush RankGlass = new(Windows.UI.Color.FromArgb(0x99, 0, 0, 0));

    private bool _hover;
    private string? _shown;
    private CardModel? _card;
    private CancellationTokenSource? _coverAsk;
    // One timer serves every card - there is one hover at a time.
    private static Microsoft.UI.Dispatching.DispatcherQueueTimer? s_prefetch;
    private static PosterCard? s_resting;

    /// Whether this card shows a drama that has a folder on this PC.
    private bool IsLocal => _card?.Folder != null;

    public PosterCard()
    {
        InitializeComponent();
        // The hover lift and the fades are assigned in code, and only when the system animates.
        if (Animate)
        {
            Poster.TranslationTransition = new Vector3Transition
            {
                Duration = TimeSpan.FromMilliseconds(180)
            };
            Quick.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(150) };
            Cover.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(160) };
        }
        Poster.Shadow = new ThemeShadow();
        DataContextChanged += (_, e) => Show(e.NewValue as CardModel);
        // Keyboard focus reveals the quick control just as the pointer does.
        Quick.GotFocus += (_, _) =>
        {
            ShowQuick(true);
            DescribeQuick();
        };
        Quick.LostFocus += (_, _) => ShowQuick(_hover);
        // The same two wakings for the loaded state's own pairs - the pointer reveals
        // both at once, keyboard focus one button at a time.
        LocalFolder.GotFocus += (_, _) => ShowLocal(true);
        LocalPlay.GotFocus += (_, _) => ShowLocal(true);
        LocalFolder.LostFocus += (_, _) => ShowLocal(_hover);
        LocalPlay.LostFocus += (_, _) => ShowLocal(_hover);
        Loaded += (_, _) =>
        {
            // This must match MinCardHeight, so the row height is scaled by the same factor.
            TextRow.Height = new GridLength(TextRowHeight * DaltaNex.App.Theme.TextScaling.Factor);
            // Loaded can fire more than once per instance, for example after navigation. Removing
            // the handler first keeps it subscribed exactly once.
            App.Current.Marks.Changed -= OnMarksChanged;
            App.Current.Marks.Changed += OnMarksChanged;
            // Selection has two faces - pickable while a selection is open, loaded with
            // actions until then - and toggling it either way asks for the swap.
            App.Current.Library.SelectionChanged -= OnSelectionChanged;
            App.Current.Library.SelectionChanged += OnSelectionChanged;
            // A card that returns after a navigation repaints its selection face and flag.
            ShowLocal();
        };
        // Unsubscribed as a pair, so repeated load cycles accrete no delegates.
        Unloaded += (_, _) =>
        {
            App.Current.Marks.Changed -= OnMarksChanged;
            App.Current.Library.SelectionChanged -= OnSelectionChanged;
        };
    }

    // Enter and Space open the card, but only while the card itself holds focus - a key
    // bubbling from one of its buttons is about that button.
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys bubbling from Quick or the local buttons must not also open the card, so only keys
        // raised on the card itself count.
        if (!ReferenceEquals(e.OriginalSource, this) || e.Key is not (VirtualKey.Enter or VirtualKey.Space))
        {
            return;
        }
        Open();
        e.Handled = true;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new CardAutomationPeer(this);
    }

    // Announces the card as a button that can be invoked, under its own class name.
    private sealed class CardAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly PosterCard owner;

        public CardAutomationPeer(PosterCard owner) : base(owner) => this.owner = owner;

        /// The peer answers for the card as Invoke.
        public void Invoke() => owner.Open();

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Button;

        protected override string GetClassNameCore() => "PosterCard";

        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);
    }

    /// Paints a new card model; a returning card with the same cover keeps the cover it has.
    private void Show(CardModel? card)
    {
        // A null model, or the same instance again, is a no-op. Selection and flag state are then
        // refreshed by the Loaded handler, not here.
        if (card is null || ReferenceEquals(card, _card))
        {
            return;
        }
        // Computed before _shown and _card are overwritten, since it compares the incoming card
        // against the one still shown. A card re-bound to the same drama with the same cover URL
        // skips the reset and the refetch, so the cover does not blink.
        var sameCover = card.Id == _shown && card.CoverUrl == _card?.CoverUrl;
        _shown = card.Id;
        _card = card;
        if (!sameCover)
        {
            Poster.Background = PosterArt.For(card.Hue);
            // The old cover is cleared before the new fetch starts, so a recycled card never shows
            // the previous drama's image.
            Cover.Source = null;
            Cover.Opacity = 0;
        }
        CardTitle.Text = card.Title;
        EpisodesRun.Text = card.Episodes.ToString(CultureInfo.InvariantCulture);
        EpisodesBadge.Visibility = card.Episodes > 0 ? Visibility.Visible : Visibility.Collapsed;
        Meta.Text = card.Meta;
        ViewsText.Text = card.Views;
        ViewsBand.Visibility = card.Views.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(LocalFolder, $"Open folder: {card.Title}");
        AutomationProperties.SetName(LocalPlay, $"Play {card.Title} from this PC");
        ShowLocal();
        if (!sameCover)
        {
            _ = ShowCoverAsync(card);
        }
    }

    /// The marks change while the discover view is up, so the flag is repainted on the UI thread.
    private void OnMarksChanged(object? sender, EventArgs e)
        => DispatcherQueue.TryEnqueue(ShowFlag);

    /// Entering or leaving the selection mode swaps the card's face - the checkmark or
    /// the quick action - on every card.
    private void OnSelectionChanged(object? sender, EventArgs e) => ShowLocal();

    /// The local card's controls: the checkmark while selecting, the local actions otherwise,
    /// and the quick download for catalogue cards.
    private void ShowLocal()
    {
        if (_card is not { } card)
        {
            return;
        }

        var local = IsLocal;
        // Selecting only applies to cards with a local folder; catalogue cards ignore selection
        // mode.
        var selecting = local && App.Current.Library.IsSelecting;
        var picked = selecting && App.Current.Library.IsPicked(card.Id);
        Quick.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        LocalActions.Visibility = local && !selecting ? Visibility.Visible : Visibility.Collapsed;
        // A hovered card keeps its actions shown through a selection toggle. Otherwise they are
        // hidden until the next hover or focus.
        if (!_hover)
        {
            ShowLocal(false);
        }
        PickMark.Visibility = selecting ? Visibility.Visible : Visibility.Collapsed;
        PickFill.Visibility = picked ? Visibility.Visible : Visibility.Collapsed;
        PickRing.Visibility = picked ? Visibility.Visible : Visibility.Collapsed;
        if (selecting)
        {
            // While selecting, the accessible name carries the pick state. ShowFlag is skipped so
            // it cannot overwrite that name.
            AutomationProperties.SetName(this, $"{card.AccessibleName}{(picked ? ", selected" : ", not selected")}");
        }
        else
        {
            ShowFlag();
        }
    }

    private void ShowFlag()
    {
        if (_card is not { } card)
        {
            return;
        }
        var flag = card.FlagWith(App.Current.Marks);
        // A ranked card shows its rank in the tab; otherwise the tab carries New or Hot,
        // and the status flag shows only where the tab is empty.
        var (tab, tabBack) = card.ShowsRank
            && card.Rank is { } rank
            ? (rank.ToString(CultureInfo.InvariantCulture), rank switch
            {
                1 => RankOne,
                2 => RankTwo,
                3 => RankThree,
                _ => RankGlass
            })
            : flag switch
            {
                CardFlag.New => ("New", NewTeal),
                CardFlag.Hot => ("Hot", HotRed),
                _ => ((string?)null, (SolidColorBrush?)null)
            };
        Tab.Visibility = tab is null ? Visibility.Collapsed : Visibility.Visible;
        if (tab is not null)
        {
            TabText.Text = tab;
            Tab.Background = tabBack;
        }
        // The flag badge appears only where no rank or New/Hot tab is shown. New and Hot therefore
        // never reach the badge; they fall to the default arm below only while the badge is
        // collapsed.
        var badged = tab is null && flag is not CardFlag.None;
        Flag.Visibility = badged ? Visibility.Visible : Visibility.Collapsed;
        (FlagText.Text, Flag.Background) = flag switch
        {
            CardFlag.Downloaded => ("Downloaded", Cyan),
            CardFlag.Queued => ("Queued", White),
            _ => ("Free now", Red)
        };
        var note = flag switch
        {
            CardFlag.Downloaded => ", downloaded",
            CardFlag.Queued => ", queued",
            CardFlag.New => ", new",
            CardFlag.Hot => ", hot",
            CardFlag.FreeNow => ", free now",
            _ => ""
        };
        var count = card.Views.Length > 0 ? $", {card.Views} views" : "";
        // While selecting, the name carries the pick state that ShowLocal gave it.
        if (!(IsLocal && App.Current.Library.IsSelecting))
            AutomationProperties.SetName(this, $"{card.AccessibleName}{count}{note}");
    }

    private async Task ShowCoverAsync(CardModel card)
    {
        // Only the latest request may finish. Cancelling the previous source stops an older,
        // slower fetch from landing after a newer one.
        _coverAsk?.Cancel();
        var ask = _coverAsk = new CancellationTokenSource();
        var cached = await App.Current.Covers.GetAsync(card.CoverUrl, ask.Token);
        // The card may have been handed another drama while the cover was fetched.
        if (cached is null || _shown != card.Id)
        {
            return;
        }
        // Opacity stays 0 until ImageOpened, so the cover fades in over the placeholder art rather
        // than popping in half-decoded.
        Cover.Source = new BitmapImage
        {
            DecodePixelType = DecodePixelType.Logical,
            DecodePixelWidth = 240,
            UriSource = new Uri(cached)
        };
    }

    private void Cover_ImageOpened(object sender, RoutedEventArgs e)
    {
        Cover.Opacity = 1;
    }

    private void Cover_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // A failed image is dropped while Opacity stays 0, so the poster art remains visible.
        Cover.Source = null;
    }

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        _hover = true;
        // The Z of 24 raises the poster under its ThemeShadow, and the -3 Y lift gives the hover
        // rise. With animations off, both apply instantly.
        Poster.Translation = new Vector3(0, -3, 24);
        ShowQuick(true);
        ShowLocal(true);
        DescribeQuick();
        // Warming after a short rest keeps a scroll from prefetching every card it passes.
        PrefetchSoon();
    }

    private void ShowQuick(bool shown)
    {
        Quick.Opacity = shown ? 1 : 0;
        Quick.IsHitTestVisible = shown;
    }

    /// Shared by the pointer close and the buttons' own focus changes.
    private void ShowLocal(bool shown)
    {
        LocalActions.Opacity = shown ? 1 : 0;
        LocalActions.IsHitTestVisible = shown;
    }

    // The hover warm arms on whatever card the timer finds the pointer resting over.
    // Folder-only cards carry no drama to warm.
    private void PrefetchSoon()
    {
        if (_card is not { FolderOnly: false })
        {
            return;
        }
        // The most recent hovered card wins. The shared timer reads s_resting when it fires, not
        // the card that armed it.
        s_resting = this;
        if (s_prefetch is null)
        {
            s_prefetch = DispatcherQueue.CreateTimer();
            s_prefetch.Interval = TimeSpan.FromMilliseconds(300);
            s_prefetch.IsRepeating = false;
            s_prefetch.Tick += (_, _) =>
            {
                // At tick time the card must still be hovered and still hold a catalogue drama. A
                // pointer that has moved on, or a re-bound card, warms nothing.
                if (s_resting is { _hover: true, _card: { FolderOnly: false } resting })
                {
                    App.Current.Sheet.Prefetch(resting.Drama);
                }
            };
        }
        // Stop then Start restarts the full 300 ms. A pointer sweeping across cards keeps pushing
        // the tick back until it rests.
        s_prefetch.Stop();
        s_prefetch.Start();
    }

    /// The quick action's name tracks what pressing it does while the card is downloading.
    private void DescribeQuick()
    {
        if (_card is not { } card)
        {
            return;
        }
        // The queued state is read whenever the control is revealed, so the tooltip and name match
        // what a press would do now.
        var queued = App.Current.Marks.IsQueued(card.Id);
        ToolTipService.SetToolTip(Quick, queued ? "Downloading" : "Download all episodes");
        AutomationProperties.SetName(Quick, queued
            ? $"{card.Title} is downloading"
            : card.Episodes > 0
                ? $"Download all {card.Episodes} episodes of {card.Title}"
                : $"Download all episodes of {card.Title}");
    }

    private void CardRoot_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps on the card's own buttons belong to those buttons, not to the card.
        if (e.OriginalSource is DependencyObject source && (IsWithin(source, Quick)
            || IsWithin(source, LocalFolder) || IsWithin(source, LocalPlay)))
        {
            return;
        }
        Open();
    }

    /// A local card is picked while a selection is open; otherwise the card opens its
    /// folder or the drama.
    private void Open()
    {
        if (_card is not { } card)
        {
            return;
        }
        // Selection takes precedence. While a selection is open, a local card toggles its pick
        // instead of opening.
        if (IsLocal && App.Current.Library.IsSelecting)
        {
            App.Current.Library.TogglePicked(card.Id);
            return;
        }
        // Folder-only cards have no catalogue drama to open, so they open their folder instead.
        if (card.FolderOnly)
        {
            App.Current.Library.OpenDramaFolder(card.Id);
        }
        else
        {
            App.Current.OpenDrama(card.Drama);
        }
    }

    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        if (_card is { } card)
        {
            App.Current.QuickDownload(card.Drama);
        }
    }

    private void LocalFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_card is { } card)
        {
            App.Current.Library.OpenDramaFolder(card.Id);
        }
    }

    private void LocalPlay_Click(object sender, RoutedEventArgs e)
    {
        if (_card is { } card)
        {
            App.Current.Library.PlayDrama(card.Id);
        }
    }

    private static bool IsWithin(DependencyObject element, DependencyObject container)
    {
        for (var current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, container))
            {
                return true;
            }
        }
        return false;
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        _hover = false;
        // s_resting is cleared only if it is still this card, so a neighbour that has already
        // taken it keeps its pending warm.
        if (ReferenceEquals(s_resting, this))
        {
            s_resting = null;
        }
        Poster.Translation = Vector3.Zero;
        // A control that holds keyboard focus stays shown after the pointer leaves.
        if (Quick.FocusState == FocusState.Unfocused)
        {
            ShowQuick(false);
        }
        // The local pair hides only when neither button has focus, since both share one container.
        if (LocalFolder.FocusState == FocusState.Unfocused && LocalPlay.FocusState == FocusState.Unfocused)
        {
            ShowLocal(false);
        }
    }
}
