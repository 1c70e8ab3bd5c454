using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Licensing;
using Windows.Foundation;
using Windows.System;
using Windows.UI.ViewManagement;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using VM = DaltaNex.Presentation.Account.AccountViewModel;

namespace DaltaNex.App.Controls.Account;

/// The account and plan view: a centered card inside a scrim that covers
/// the window, with focus carried in and back out. Each part of the view
/// arrives whole from the plan and shows or hides by what it carries;
/// nothing here decides a message, a title or a spinner. The card fits its
/// own window and stops at 620 wide. Follows VM.IsOpen; closes with the X,
/// Escape, a tap on the scrim or Done, and restores focus to whatever
/// opened it. A close that lands mid-animation wins.
public sealed partial class AccountPopup : UserControl
{
    private const double CardWidth = 620;

    private VM? _account;
    private PlanViewModel? _plan;
    private bool _shown;
    private bool _drawQueued;
    private DependencyObject? _returnFocus;
    private string? _copiedSaid;

    public AccountPopup()
    {
        InitializeComponent();
        SizeChanged += (_, e) => Fit(e.NewSize);
        Header.SizeChanged += (_, _) => FitBody();
    }

    /// The picture loader the shell registers for the subscriber picture.
    /// It answers with the cached file path, null if it cannot, so the view
    /// stays in its initials.
    public Func<string, Task<string?>>? LoadPicture { get; set; }

    /// Follow the signed-in account and the plan behind it. The rows
    /// update where they sit and draw again under the popup.
    public void Follow(VM account)
    {
        // Unhooks the previous account and plan before taking the new ones, so that a second
        // Follow does not leave two sources redrawing this card.
        if (_account is not null)
            _account.PropertyChanged -= OnChanged;
        if (_plan is not null)
            _plan.PropertyChanged -= OnChanged;

        _account = account;
        _plan = account.Plan;
        account.PropertyChanged += OnChanged;
        if (_plan is not null)
        {
            _plan.PropertyChanged += OnChanged;
            // The request counters are seeded from the plan's current values, so a request raised
            // before Follow is not served again on the first draw.
            _focusRequest = _plan.FocusRequest;
            _plansRequest = _plan.ShowPlansRequest;
        }
        // Emptying the card cache forces the plan cards to be rebuilt for the new plan even when
        // its options compare equal.
        _cards = [];
        Show();
    }

    // one redraw per burst of changes, on the UI thread
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any number of property changes before the queued callback runs produce a single Show.
        // The flag is cleared inside the callback before drawing, so a change raised during Show
        // queues the next pass.
        if (_drawQueued)
            return;
        _drawQueued = true;
        var queued = DispatcherQueue.TryEnqueue(() =>
        {
            _drawQueued = false;
            Show();
        });
        // TryEnqueue fails when the dispatcher queue is shutting down. In that case the flag is
        // cleared and Show runs right away so the view is not stuck waiting for a draw that will
        // never come.
        if (!queued)
        {
            _drawQueued = false;
            Show();
        }
    }

    private void Show()
    {
        var account = _account;
        if (account is null)
            return;
        Present(account.IsOpen);
        // When closed nothing below is updated, and the last content stays on screen for the
        // fade-out.
        if (!account.IsOpen)
            return; // the transition finishes under the popup, then stays

        TitleText.Text = account.Title;
        SubtitleText.Text = account.Subtitle;
        SubtitleText.Visibility = Vis(account.Subtitle.Length > 0);

        ShowTikTok(account);

        var plan = _plan;
        if (plan is null)
        {
            // no plan behind the account: only the TikTok part
            NoticesPart.Visibility = Visibility.Collapsed;
            // Without a plan the TikTok section is shown from a fixed slot. Every plan section
            // gets null, which ShowPlanParts would otherwise give from the plan.
            TikTokSection.Show(new AccountSectionSlot(AccountPart.TikTok, "TikTok", true, true));
            CheckingPart.Visibility = Visibility.Collapsed;
            CheckingRing.IsActive = false;
            PlanSection.Show(null);
            SubscriptionSection.Show(null);
            TodaySection.Show(null);
            ActivateSection.Show(null);
            BuySection.Show(null);
            ThisPcPart.Visibility = Visibility.Collapsed;
            return;
        }

        ShowPlanParts(plan);
    }

    private void ShowTikTok(VM account)
    {
        var signedIn = account.IsSignedIn;
        Avatar.Visibility = Vis(signedIn);
        PersonCircle.Visibility = Vis(!signedIn);
        SignedInLinks.Visibility = Vis(signedIn);
        LogInButton.Visibility = Vis(!signedIn);
        NameText.Text = signedIn ? account.Name : "Not signed in";
        HandleText.Text = signedIn ? account.Handle : "Sign in once to enable search and downloads.";
        HandleText.Visibility = Vis(HandleText.Text.Length > 0);
        InitialsText.Text = account.Initials;
        ShowPicture(signedIn ? account.AvatarUrl : null);
        AutomationProperties.SetName(TikTokRow, account.TikTokAccessibleName);
        // All three account buttons follow the same busy flag, so a sign-out cannot start while a
        // sign-in is still waiting.
        var available = !account.IsBusy; // sign-in and sign-out wait together
        SwitchButton.IsEnabled = available;
        LogOutButton.IsEnabled = available;
        LogInButton.IsEnabled = available;
    }

    private void ShowPlanParts(PlanViewModel plan)
    {
        ShowNotices(plan);

        TikTokSection.Show(plan.Slot(AccountPart.TikTok));

        var checking = plan.Shows(AccountPart.PlanChecking);
        CheckingPart.Visibility = Vis(checking);
        CheckingRing.IsActive = checking;
        CheckingText.Text = "Checking your plan…";

        PlanSection.Show(plan.Slot(AccountPart.Plan));
        if (plan.Shows(AccountPart.Plan))
            ShowPlan(plan);
        else
            TileWaiting.Show(null);

        SubscriptionSection.Show(plan.Slot(AccountPart.Subscription));
        if (plan.Shows(AccountPart.Subscription))
            ShowSubscription(plan);

        TodaySection.Show(plan.Slot(AccountPart.Today));
        if (plan.Shows(AccountPart.Today))
            ShowToday(plan);

        ActivateSection.Show(plan.Slot(AccountPart.Activate));
        if (plan.Shows(AccountPart.Activate))
            ShowActivate(plan);

        BuySection.Show(plan.Slot(AccountPart.Buy));
        if (plan.Shows(AccountPart.Buy))
            ShowBuy(plan);
        else
            BuyWaiting.Show(null);

        AskedToMove(plan);

        // This PC
        ThisPcPart.Visibility = Visibility.Visible;
        ThisPcLabelText.Text = plan.ThisPcLabel;
        PcNameText.Text = plan.PcName;
        AutomationProperties.SetName(ThisPcRow, plan.ThisPcLabel + " " + plan.PcName);

        CopySupportLink.Content = plan.CopySupportLabel;
        CopySupportLink.Visibility = Vis(plan.SupportCopied is null);
        SupportCopiedText.Text = plan.SupportCopied ?? "";
        SupportCopiedText.Visibility = Vis(plan.SupportCopied is not null);
        var copied = plan.SupportCopied;
        // Announced only when the copied text changes. Redraws that carry the same text stay
        // silent, and clearing it lets the next copy be announced again.
        if (copied is not null && copied != _copiedSaid)
            AccountAnnouncer.Say(SupportCopiedText, copied, "Copied", false);
        _copiedSaid = copied;

        ServeRequests(plan);
    }

    private void ShowNotices(PlanViewModel plan)
    {
        NoticesPart.Visibility = Vis(plan.Shows(AccountPart.Notices));
        SuccessNotice.Show(plan.SuccessNotice);
        ProblemNoticeView.Show(plan.ProblemNotice);
        FixRow.Visibility = Vis(plan.ProblemFix is not null || plan.ProblemLink is not null);
        ShowCommand(FixButton, plan.ProblemFix);
        ShowCommand(ProblemLinkButton, plan.ProblemLink);
    }

    private void ShowPlan(PlanViewModel plan)
    {
        TilePlanText.Text = plan.TilePlanName;
        StatusPill.Show(plan.StatusPill, plan.StatusPillAttention);
        var headline = plan.Headline;
        HeadBefore.Text = headline.Before;
        HeadAccent.Text = headline.Accent;
        HeadAfter.Text = headline.After;
        AutomationProperties.SetName(HeadlineText, headline.Text);
        DetailText.Text = plan.DetailLine;
        DetailText.Visibility = Vis(plan.DetailLine.Length > 0);

        ShowCommand(MainButton, plan.MainButton);
        MainHintText.Show(plan.MainButtonHint);

        TileWaiting.Visibility = Vis(plan.ShowsTileWaiting);
        TileWaiting.Show(plan.ShowsTileWaiting ? plan.Waiting : null);
        BillingResultText.Show(plan.BillingResult);
        ShowLinks(TileLinks, plan.TileLinks);

        MoveConfirm.Visibility = Vis(plan.ShowsMoveConfirm);
        MoveQuestionText.Text = "Move your key off this PC?";
        MoveDetailText.Text = "This PC goes back to the free plan right away. "
            + "You'll paste the key on the other PC: copy it first if you don't have it. "
            + "You can move a key once every 7 days.";
        MovePauses.Visibility = Vis(plan.MovePausesDownloads);
        MovePausesText.Text = "Downloads in progress will pause";
        MoveKeyButton.Content = plan.MoveKeyLabel;
        MoveKeyButton.IsEnabled = plan.MoveCardEnabled;
        CopyKeyButton.IsEnabled = plan.MoveCardEnabled;
        KeepButton.IsEnabled = plan.MoveCardEnabled;

        KeyRow.Visibility = Vis(plan.ShowsKeyRow);
        KeyText.Text = plan.KeyRowText;
        AutomationProperties.SetName(KeyText, plan.RevealLabel == "Hide" ? "Your key" : "Your key, hidden");
        KeyMoveLink.Visibility = Vis(plan.ShowsKeyRowMoveLink);
        KeyMoveLink.Content = plan.MoveLabel;
        KeyMoveLink.IsEnabled = plan.CanMove;
        RevealButton.Content = plan.RevealLabel;
        KeyRowNoteText.Show(plan.KeyRowNote);
    }

    // The move question is announced once when it opens, and the keyboard
    // goes to Keep on the dispatcher queue, once the card has drawn.
    private bool _asking;
    private void AskedToMove(PlanViewModel plan)
    {
        // _asking follows whether the question is visible. The announcement and the move of focus
        // to Keep happen on the draw where it first appears, and again only after it has closed.
        var asked = plan.ShowsMoveConfirm && plan.Shows(AccountPart.Plan);
        if (asked && !_asking)
        {
            var said = "Move your key off this PC? This PC goes back to the "
                + "free plan right away. You'll paste the key on the other PC: "
                + "copy it first if you don't have it. You can move a key once "
                + "every 7 days." + (plan.MovePausesDownloads ? " Downloads in "
                + "progress will pause." : "");
            AccountAnnouncer.Say(MoveQuestionText, said, "Move", false);
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                var account = _account;
                // The queued focus runs after the draw, so the popup may have closed or the
                // question been answered in between; each of these is checked again here.
                if (account is not null && account.IsOpen
                    && _plan is { } p && p.ShowsMoveConfirm && KeepButton.IsEnabled)
                    _ = KeepButton.Focus(FocusState.Programmatic);
            });
        }
        _asking = asked;
    }


    private void ShowSubscription(PlanViewModel plan)
    {
        ShowCommand(SubscriptionButton, plan.ManageButton);
        SubscriptionResult.Show(plan.BillingResult);
        ShowLinks(SubscriptionLinks, plan.SubscriptionLinks);
    }

    private void ShowToday(PlanViewModel plan)
    {
        ResetText.Text = plan.ResetText ?? "";
        ToolTipService.SetToolTip(ResetText, plan.ResetText is null
            ? null : "Free downloads reset every day at midnight UTC");
        TodayMeter.Visibility = Vis(plan.ShowsUsage);
        TodayMeter.Segments = plan.UsageSegments;
        TodayMeter.Used = plan.UsageUsed;
        TodayMeter.Describe("Free dramas today", plan.UsageCount + " used");
        UsageLine.Visibility = Vis(plan.ShowsUsage);
        UsageCountRun.Text = plan.UsageCount;
        UsageTailRun.Text = plan.UsageTail;
        UsageLeftText.Text = plan.UsageLeft ?? "";
        UsedUpText.Show(plan.UsedUp);
        TodayProblemRow.Visibility = Vis(plan.TodayProblem is not null);
        TodayProblemText.Show(plan.TodayProblem);
        ShowCommand(TodayRetryButton, plan.TodayRetry);
        KeyUnlocksText.Text = "A key unlocks unlimited downloads on this PC.";
    }

    private void ShowActivate(PlanViewModel plan)
    {
        KeyBox.PlaceholderText = "TSD-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";
        KeyBox.IsReadOnly = !plan.KeyBoxEnabled;
        // _syncing stops the echo. Writing the view model's cleaned text into the box raises
        // TextChanged, which would otherwise send that text back as new input.
        _syncing = true;
        // The text is written only when it differs, so the caret is not reset on redraws that
        // leave the text unchanged.
        if (KeyBox.Text != plan.KeyInput)
            KeyBox.Text = plan.KeyInput;
        _syncing = false;
        ActivateButton.Content = plan.ActivateLabel;
        ActivateButton.IsEnabled = plan.ActivateEnabled;
        KeyMessageText.Show(plan.KeyMessage);
    }

    private void ShowBuy(PlanViewModel plan)
    {
        BuyWaiting.Visibility = Vis(plan.ShowsBuyWaiting);
        BuyWaiting.Show(plan.ShowsBuyWaiting ? plan.Waiting : null);
        PlanCards.Visibility = Vis(plan.ShowsPlanCards);
        if (plan.ShowsPlanCards)
            ShowPlanCards(plan.PlanOptions);
        PlansLoading.Visibility = Vis(plan.ShowsPlansLoading);
        PlansLoadingText.Text = "Loading prices…";
        PlansFailedRow.Visibility = Vis(plan.PlansFailed is not null);
        PlansFailedText.Show(plan.PlansFailed);
        BuyNoticeRow.Visibility = Vis(plan.BuyNotice is not null);
        BuyNoticeText.Show(plan.BuyNotice);
        ReopenButton.Visibility = Vis(plan.ShowsReopenCheckout);
        ReopenButton.Content = plan.ReopenCheckoutLabel;
        AlreadyBoughtText.Text = "Already bought?";
        PasteKeyLink.Content = "Paste your key above.";
        PasteKeyLink.Visibility = Vis(plan.Shows(AccountPart.Activate));
        CheckoutNoteText.Text = "Checkout runs in your browser — the app never sees your card.";
        SmallPrintText.Text = "One key per PC · All sales are final";
    }

    /// The store's cards side by side, one column per plan. Rebuilt only
    /// when the options change, so a card keeps its hover and focus across
    /// redraws.
    private IReadOnlyList<AccountPlanOption> _cards = [];
    private void ShowPlanCards(IReadOnlyList<AccountPlanOption> cards)
    {
        // SequenceEqual compares the options one by one with their own equality. The same options
        // in a new list skip the rebuild.
        if (cards.SequenceEqual(_cards))
            return;
        _cards = cards;
        // The old cards are unhooked before they are removed, so cards that are gone cannot fire
        // purchases.
        foreach (var old in PlanCards.Children.OfType<AccountPlanCardView>())
            old.BuyRequested -= Card_BuyRequested;
        PlanCards.Children.Clear();
        PlanCards.ColumnDefinitions.Clear();
        for (var i = 0; i < cards.Count; i++)
        {
            PlanCards.ColumnDefinitions.Add(new()
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            var card = new AccountPlanCardView();
            card.Show(cards[i]);
            card.BuyRequested += Card_BuyRequested;
            Grid.SetColumn(card, i);
            PlanCards.Children.Add(card);
        }
    }

    /// Trimmed support links under a section, one per command.
    private void ShowLinks(StackPanel row, IReadOnlyList<AccountCommand> links)
    {
        row.Visibility = Vis(links.Count > 0);
        // The last list drawn is kept in the row's Tag to compare against. The row's visibility is
        // still set on every pass, above the early return.
        if (row.Tag is IReadOnlyList<AccountCommand> seen && seen.SequenceEqual(links))
            return; // an unrelated change does not rebuild them
        row.Tag = links;
        row.Children.Clear();
        foreach (var command in links)
        {
            var link = new Button
            {
                Content = command.Label,
                Tag = command.Action,
                IsEnabled = command.Enabled,
                FontSize = 12,
                Style = (Style)Application.Current.Resources["TdLinkButtonStyle"],
            };
            link.Click += Command_Click;
            row.Children.Add(link);
        }
    }

    private static void ShowCommand(Button button, AccountCommand? command)
    {
        button.Visibility = Vis(command is not null);
        if (command is null)
            return;
        button.Content = command.Label;
        button.IsEnabled = command.Enabled;
        button.Tag = command.Action;
    }

    private string? _picture;
    private async void ShowPicture(string? url)
    {
        // The same URL, null included, leaves the current picture in place. A new one hides the
        // old picture first, so the initials show until the new file arrives.
        if (url == _picture)
            return;
        _picture = url;
        Picture.Visibility = Visibility.Collapsed;
        if (url is null || LoadPicture is null)
            return;
        var path = await LoadPicture(url);
        // A load that finishes after the URL has changed is dropped, so an older answer cannot
        // replace a newer picture. A null path keeps the initials.
        if (path is null || url != _picture)
            return; // not the picture being shown any more
        Picture.Fill = new ImageBrush
        {
            ImageSource = new BitmapImage(new Uri(path)),
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        };
        Picture.Visibility = Visibility.Visible;
    }

    private int _focusRequest, _plansRequest;

    /// Handle the requests the plan carries: move the keyboard, or bring the
    /// buy section into view.
    private void ServeRequests(PlanViewModel plan)
    {
        // Each request is a counter that the plan increments, so repeating the same target still
        // gets served. Focus is moved at low priority, after the parts have been laid out.
        if (plan.FocusRequest != _focusRequest)
        {
            _focusRequest = plan.FocusRequest;
            var target = plan.FocusTarget;
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => FocusOn(target));
        }
        if (plan.ShowPlansRequest != _plansRequest)
        {
            _plansRequest = plan.ShowPlansRequest;
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                var account = _account;
                // The buy section may have been hidden, or the popup closed, before the queued
                // scroll runs; in either case it does nothing.
                if (account is null || !account.IsOpen || BuySection.Visibility != Visibility.Visible)
                    return;
                BuySection.StartBringIntoView(new BringIntoViewOptions
                {
                    VerticalAlignmentRatio = 0,
                    AnimationDesired = false,
                    VerticalOffset = -12,
                });
            });
        }
    }

    /// The keyboard to the part's own control, once that part is showing;
    /// Done otherwise.
    private void FocusOn(AccountFocus target)
    {
        var account = _account;
        if (account is null || !account.IsOpen)
            return;
        // Focus falls back to Done whenever the requested part is not visible, so focus never
        // lands on a collapsed control.
        Control to = target == AccountFocus.Key && ActivateSection.Visibility == Visibility.Visible
            ? KeyBox
            : target == AccountFocus.Proof && FixButton.Visibility == Visibility.Visible
            ? FixButton : DoneButton;
        if (to != DoneButton)
            to.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false, VerticalOffset = -24 });
        _ = to.Focus(FocusState.Programmatic);
    }

    private static readonly TimeSpan OpenDuration = TimeSpan.FromSeconds(.22);
    private static readonly TimeSpan PlainDuration = TimeSpan.FromSeconds(.12);

    /// Animations are read once, when the class first loads; a change during
    /// a session lasts until the next launch.
    public static bool AnimationsOn { get; } = ReadAnimations();

    private double _maxHeight = double.PositiveInfinity;

    /// Fit the card's own window: leave a little everywhere, cap the width
    /// at 620, and keep the header above the body.
    private void Fit(Size size)
    {
        if (size.Width <= 0 || size.Height <= 0)
            return;
        // Keeps 24 on each side and the width between 320 and 620. At 500 wide the card is 452; at
        // 900 it stops at 620.
        Card.Width = Math.Min(CardWidth, Math.Max(320, size.Width - 48));
        // Keeps 40 above and below, never below 320. At 700 high the card may be 620 tall.
        _maxHeight = Math.Max(320, size.Height - 80);
        Card.MaxHeight = _maxHeight;
        FitBody();
    }

    // the body takes what the card has left below its header, so the footer
    // stays inside the card's rounded corners on a longer list
    private void FitBody()
    {
        // Does nothing until the first Fit has given a real height.
        if (double.IsInfinity(_maxHeight))
            return;
        // Before the header has been measured, 86 stands in for its height. At a 620 maximum, with
        // a 1-pixel border at top and bottom, the body gets 620 − 2 − 86 − 1 = 531, and never less
        // than 120.
        var header = Header.ActualHeight > 0 ? Header.ActualHeight : 86;
        Scroller.MaxHeight = Math.Max(120, _maxHeight - Card.BorderThickness.Top
            - Card.BorderThickness.Bottom - header - 1);
    }

    // the storyboard still playing; a newer transition replaces it, so only
    // the latest one finishes
    private Storyboard? _running;

    /// The scrim fades in as the card rises 12 pixels; the scroller goes
    /// back to the top each time. Without system animations only the fade
    /// runs, at PlainDuration. Whatever comes last wins.
    private void Present(bool open)
    {
        // Re-entry with the same state is ignored, so a redraw while open neither restarts the
        // fade nor re-captures the focus to return to.
        if (open == _shown)
            return;
        _shown = open;
        // The previous storyboard is stopped before the new one is built, and the new one starts
        // from the current Opacity and Rise.Y when closing. A close that lands halfway through the
        // open fades from wherever the open had reached instead of jumping to full. Both are read
        // before Stop, which puts them back to their base values.
        var opacity = Overlay.Opacity;
        var rise = Rise.Y;
        _running?.Stop();
        _running = null;

        if (open)
        {
            // Focus is captured before anything inside the popup can take it. Capturing later
            // could record one of the popup's own buttons as the place to return to.
            _returnFocus = XamlRoot is null ? null : FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            // Each open starts the body at the top, without animation, so the first frame is not a
            // scroll.
            Scroller.ChangeView(null, 0, null, disableAnimation: true);
            Visibility = Visibility.Visible;
            // Hit testing is switched on at the start of the open and off at the start of the
            // close. Taps during the fade-out then fall through to the window instead of reaching
            // the scrim again.
            Overlay.IsHitTestVisible = true;
            if (_plan is null)
                _ = DispatcherQueue.TryEnqueue(() => DoneButton.Focus(FocusState.Programmatic));
            // else the plan said it wants the keyboard (FocusRequest) and the
            // card moves it to that part's action once the part has drawn
        }
        else
        {
            Overlay.IsHitTestVisible = false;
            // Focus goes back at the start of the close, not when the fade ends. Keyboard input
            // then never stays in a card that is disappearing.
            ReturnFocus();
        }

        var animated = AnimationsOn;
        var duration = animated ? OpenDuration : PlainDuration;
        // A factory rather than one shared spline, so that each keyframe gets a KeySpline of its
        // own.
        Func<KeySpline> spline = animated
            ? () => new() { ControlPoint1 = new(.2, .8), ControlPoint2 = new(.2, 1) }
            : () => new() { ControlPoint1 = new(0, 0), ControlPoint2 = new(.58, 1) };

        var storyboard = new Storyboard();
        storyboard.Children.Add(Track(Overlay, nameof(Opacity),
            open ? 0 : opacity, open ? 1 : 0, duration, spline));
        if (animated)
            storyboard.Children.Add(Track(Rise, nameof(TranslateTransform.Y),
                open ? 12 : rise, open ? 0 : 12, duration, spline));
        else
            Rise.Y = 0;
        storyboard.Completed += (_, _) =>
        {
            // Stop does not always keep an old storyboard from reporting completion, so only the
            // storyboard still held in _running may settle the final state. An earlier one
            // finishing late would otherwise collapse a popup that has since reopened.
            if (ReferenceEquals(_running, storyboard))
                Finish(_shown);
        };
        _running = storyboard;
        storyboard.Begin();
    }

    /// The state the close or open ended in, no matter what the animation
    /// did: hidden means collapsed, so tab and accessibility stop seeing it.
    private void Finish(bool open)
    {
        // Opacity and offset are written outright. When the storyboard ends they drop back to
        // their local values, which could still be the starting ones.
        Overlay.Opacity = open ? 1 : 0;
        Rise.Y = 0;
        // Collapsing happens only here, once the fade is done; tab order and UI Automation see the
        // card until then.
        Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _running = null;
    }

    /// Return focus where the popup was opened; if that is gone, leave it be.
    private void ReturnFocus()
    {
        var returnTo = _returnFocus;
        _returnFocus = null;
        if (returnTo is UIElement element && element.XamlRoot is not null && !IsInside(element))
            _ = FocusManager.TryFocusAsync(element, FocusState.Programmatic);
    }

    private bool IsInside(DependencyObject element)
    {
        for (DependencyObject? n = element; n is not null; n = VisualTreeHelper.GetParent(n))
            if (ReferenceEquals(n, this))
                return true;
        return false;
    }

    /// Hold the starting value, then reach the end in one keyframe: the curve
    /// finishes at 1, so the tail needs no interval of its own.
    private static DoubleAnimationUsingKeyFrames Track(
        DependencyObject target, string property, double from, double to,
        TimeSpan duration, Func<KeySpline> spline)
    {
        var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = false };
        // The discrete frame at zero sets the start value outright. A close then begins from the
        // opacity and offset at the moment of the call, not from what the property last settled
        // on.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = from });
        animation.KeyFrames.Add(new SplineDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(duration), Value = to, KeySpline = spline() });
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }

    /// Whether animations are on; on if the settings cannot be read, since a
    /// toolkit that cannot be asked is not license to take motion away.
    private static bool ReadAnimations()
    {
        // UISettings may throw in some hosting contexts. Any failure other than running out of
        // memory counts as animations on.
        try { return new UISettings().AnimationsEnabled; }
        catch (Exception e) when (e is not OutOfMemoryException) { return true; }
    }

    private static Visibility Vis(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    // ---- events: presentation only ---------------------------------------

    private void Done_Click(object sender, RoutedEventArgs e) => _account?.Close();
    private void Scrim_Tapped(object sender, TappedRoutedEventArgs e) => _account?.Close();

    // Escape closes; the accelerator lives on the overlay grid, so it fires
    // only while the popup is in the tree.
    private void Escape_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        var account = _account;
        if (account is null || !account.IsOpen)
            return;
        account.Close();
        args.Handled = true;
    }

    // Return closes the card; a button keeps its own Enter, and the key box
    // and any selector keep theirs.
    private void Card_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter || e.Handled)
            return;
        if (_account is null || !_account.IsOpen)
            return;
        // Enter that comes from a button, the key box or a selector is left to that control. Only
        // Enter on anything else in the card closes it.
        if (e.OriginalSource is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase or TextBox or Microsoft.UI.Xaml.Controls.Primitives.Selector)
            return;
        e.Handled = true;
        _account.Close();
    }

    private void LogIn_Click(object sender, RoutedEventArgs e) => _account?.LogInAsync();
    private void Switch_Click(object sender, RoutedEventArgs e) => _account?.SwitchAccountAsync();
    private void LogOut_Click(object sender, RoutedEventArgs e) => _account?.LogOutAsync();

    // the action waits in the button's Tag, so the one handler serves the
    // main button, every row's link and the retry and fix buttons
    private void Command_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds an AccountAction do anything. ShowCommand leaves a stale
        // Tag on a hidden button, but a hidden button cannot be clicked.
        if (sender is Button { Tag: AccountAction action } && _plan is { } plan)
            plan.RunAsync(action);
    }

    private void AskMove_Click(object sender, RoutedEventArgs e) => _plan?.AskMove();
    private void MoveKey_Click(object sender, RoutedEventArgs e) => _plan?.MoveOffAsync();
    private void CopyKey_Click(object sender, RoutedEventArgs e) => _plan?.CopyKey();

    private void Keep_Click(object sender, RoutedEventArgs e)
    {
        _plan?.KeepItHere();
        // The Move button was what opened the question, and it goes now:
        // the keyboard lands where the answer took effect.
        _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // Queued at low priority so the check reads the buttons after KeepItHere has been
            // drawn. Focus goes to the main button only when it now shows ViewTrace, otherwise to
            // the move link, and to Done if neither is visible.
            var focus = MainButton.Visibility == Visibility.Visible
                && MainButton.Tag is AccountAction.ViewTrace
                    ? (Control)MainButton
                    : KeyMoveLink.Visibility == Visibility.Visible
                    ? KeyMoveLink : DoneButton;
            _ = focus.Focus(FocusState.Programmatic);
        });
    }

    private void Reveal_Click(object sender, RoutedEventArgs e) => _plan?.ToggleKey();

    private void Waiting_ReopenRequested(object sender, EventArgs e) => _plan?.ReopenCheckout();
    private void Waiting_CancelRequested(object sender, EventArgs e) => _plan?.StopWaiting();
    private void Reopen_Click(object sender, RoutedEventArgs e) => _plan?.ReopenCheckout();

    private void Card_BuyRequested(object? sender, string planId) => _plan?.BuyAsync(planId);

    private void PlansRetry_Click(object sender, RoutedEventArgs e) => _plan?.LoadPlansAsync();

    private void PasteKey_Click(object sender, RoutedEventArgs e) => _plan?.FocusKey();

    private void Terms_Click(object sender, RoutedEventArgs e) => _plan?.OpenLink("https://www.product.example/terms/");
    private void Privacy_Click(object sender, RoutedEventArgs e) => _plan?.OpenLink("https://www.product.example/privacy/");
    private void Refunds_Click(object sender, RoutedEventArgs e) => _plan?.OpenLink("https://www.product.example/refund-policy/");

    private void CopySupport_Click(object sender, RoutedEventArgs e) => _plan?.CopySupportInfo();

    private void Activate_Click(object sender, RoutedEventArgs e) => _plan?.ActivateAsync();

    // Return in the box activates; dashes, spaces and upper-casing are the
    // view model's job and it hands back the cleaned text.
    private bool _syncing;
    private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only edits made by the user reach the view model. Text written by ShowActivate is
        // skipped while _syncing is set.
        if (!_syncing && _plan is not null)
            _plan.KeyInput = KeyBox.Text;
    }

    private void KeyBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
            return;
        // Enter is marked handled here so that Card_KeyDown does not also close the card once the
        // event bubbles up.
        e.Handled = true;
        _plan?.ActivateAsync();
    }
}
