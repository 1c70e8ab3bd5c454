using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using DaltaNex.Services;
using DaltaNex.Services.Licensing;
using Button = Wpf.Ui.Controls.Button;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace DaltaNex.Views;

/// <summary>
/// The upgrade window — modal, Windows-11-dark:
/// buy a day / month / year pass, or paste a key. Buying goes through checkout in
/// the browser; the window then polls until the purchase is confirmed and unlocks
/// this PC in place.
///
/// Only one instance can be open at a time (a second open would have two copies
/// polling the same purchase), and the same window serves upgrading the free plan
/// and renewing an expired subscription — the reason banner says which.
/// </summary>
public partial class UpgradeWindow : FluentWindow
{
    /// <summary>
    /// The open instance, or null; ShowFor reuses it instead of opening a second window, and it is
    /// cleared only after ShowDialog returns.
    /// </summary>
    private static UpgradeWindow? _open;

    /// <summary>
    /// Cancels the current checkout wait; replaced on each new purchase and cancelled by Stop
    /// waiting, by activating a key and on close.
    /// </summary>
    private CancellationTokenSource? _wait;
    private string? _checkoutUrl;
    /// <summary>
    /// Guards against overlapping async handlers: _busy covers a checkout in progress, _activating
    /// a key activation, and each handler refuses to start while the other is set.
    /// </summary>
    private bool _busy, _activating;
    private readonly object _oldSubLabel;

    /// <summary>Show the upgrade window — or bring the open one forward and focus its key box.</summary>
    /// <param name="reason">Optional banner shown above the plans (e.g. "subscription expired").</param>
    /// <param name="focusKey">Put the cursor in the key box — set by the license button,
    /// so it's one click from the banner to a pasted key.</param>
    public static void ShowFor(Window owner, string? reason = null, bool focusKey = false)
    {
        // Already open: update the banner, restore and raise the existing window rather than
        // stacking a second dialog.
        if (_open is not null)
        {
            _open.SetReason(reason);
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            if (focusKey) _open.KeyBox.Focus();
            return;
        }
        var w = new UpgradeWindow();
        // An owner that is not loaded cannot parent the dialog, so the window centres on screen
        // instead.
        if (owner is not null && owner.IsLoaded) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.SetReason(reason);
        // Focus is deferred to Loaded because the key box cannot take focus before the window is
        // shown.
        if (focusKey) w.Loaded += (_, _) => w.KeyBox.Focus();
        // Set before ShowDialog because ShowDialog blocks until close; the finally clears it even
        // if the dialog throws.
        _open = w;
        try { w.ShowDialog(); }
        finally { _open = null; }
    }

    public UpgradeWindow()
    {
        InitializeComponent();
        // Captured here — the button's original label, put back whenever the
        // reminder handoff is shown again after "Hide reminder" replaced it.
        _oldSubLabel = OldSubBtn.Content;
        Title = "Upgrade — " + AppPaths.ProductName;
        PlanCards.ItemsSource = PurchaseService.DefaultPlans;
        RefreshPlanLine();
        // Keeps the plan line current while the window is open; unsubscribed in Closed so the
        // long-lived service does not keep this window alive.
        LicenseService.Instance.StatusChanged += OnStatus;
        Closed += (_, _) =>
        {
            LicenseService.Instance.StatusChanged -= OnStatus;
            // Stops a pending purchase poll so it cannot update or close a window that is already
            // gone.
            _wait?.Cancel();
        };
        // The built-in plan cards stay as the fallback until the fetched plans arrive.
        Loaded += async (_, _) => PlanCards.ItemsSource = await PurchaseService.GetPlansAsync();
        // Loaded (not in the constructor): the title bar's template is only there once
        // the window has been through layout.
        Loaded += (_, _) => NameCloseButton();
        // Esc closes the window.
        PreviewKeyDown += (_, e) =>
        {
            // Handled in PreviewKeyDown so Esc closes the window even when a focused control would
            // otherwise consume the key.
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        // Pasting is the common way to enter a key, so the pasted text is reduced
        // to the bare key before it reaches the box.
        DataObject.AddPastingHandler(KeyBox, KeyBox_Pasting);
    }

    /// <summary>The close button belongs to the window chrome, not this XAML —
    /// find it and give it an accessible name.</summary>
    private void NameCloseButton()
    {
        WindowTitleBar.ApplyTemplate();
        if (WindowTitleBar.Template?.FindName("PART_CloseButton", WindowTitleBar)
            is System.Windows.DependencyObject close)
            System.Windows.Automation.AutomationProperties.SetName(close, "Close");
    }

    /// <summary>The license key carried on a clipboard payload — the unicode (then the
    /// plain) text.  null when there is no plausible key.</summary>
    internal static string? PastedKey(IDataObject data)
    {
        string? text = null;
        try
        {
            // Unicode text is preferred over plain text; the true argument also accepts data that
            // can be converted to these formats.
            if (data.GetDataPresent(DataFormats.UnicodeText, true))
                text = data.GetData(DataFormats.UnicodeText, true) as string;
            else if (data.GetDataPresent(DataFormats.Text, true))
                text = data.GetData(DataFormats.Text, true) as string;
        }
        catch { return null; }   // a clipboard another thread has mid-change
        // Returns null for missing or non-key text; a null result lets the original paste go
        // through unchanged.
        return LicenseService.ExtractKey(text);
    }

    /// <summary>The clipboard is read ourselves, reduced to the key inside, and the
    /// paste replaced with exactly that.</summary>
    private void KeyBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        string? key = PastedKey(e.SourceDataObject);
        // The paste is replaced only when a key was found; otherwise the original paste proceeds
        // untouched.
        if (key == null) return;                 // not a key — let the paste do what it would
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, key);
        data.SetData(DataFormats.Text, key);
        e.DataObject = data;
        // Both formats are set so the box gets the bare key whichever format it applies.
        e.FormatToApply = DataFormats.UnicodeText;
    }

    private void SetReason(string? reason)
    {
        ReasonText.Text = reason ?? "";
        // A null or empty reason hides the banner, so reopening without a reason clears one left
        // by an earlier call.
        ReasonBanner.Visibility = string.IsNullOrEmpty(reason) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnStatus() => RefreshPlanLine();

    private void RefreshPlanLine()
    {
        var s = LicenseService.Instance.Status;
        PlanLine.Text = s.Licensed
            ? "You're on " + LicenseText.Summary(s) + ". Every plan unlocks unlimited dramas on this PC." +
              // A pass is one period; only a subscription ever ticks on.
              (s.Plan is "month" or "year"
                  ? " Your " + s.PlanName + " subscription keeps billing until you cancel it in Settings ▸ Manage subscription — buying another plan doesn't cancel it."
                  : "")
            : (s.FreeCountUnknown
                ? $"You're on the Free plan — {s.FreeLimit} new dramas a day (today's count can't be checked while offline). "
                : $"You're on the Free plan — {s.FreeUsedToday} of {s.FreeLimit} new dramas used today (resets at {LicenseText.ResetTime()}). ")
            + "Upgrade for unlimited new dramas every day — the free plan already includes every episode in every quality.";
    }

    private async void Choose_Click(object sender, RoutedEventArgs e)
    {
        // The plan id comes from the clicked card's Tag; clicks without a string Tag, or during a
        // checkout or activation, are ignored.
        if (_busy || _activating || (sender as FrameworkElement)?.Tag is not string plan) return;
        // Runs before _busy is set, so a declined prompt leaves the window idle.
        if (!ConfirmSecondPlan(plan)) return;
        _busy = true;
        KeyStatus.Text = "";
        OldSubBox.Visibility = Visibility.Collapsed;   // a fresh purchase supersedes the last one's handoff
        SetBuyBusy("Opening secure checkout in your browser…", waiting: true);
        try
        {
            var (url, pid, err) = await PurchaseService.StartCheckoutAsync(plan);
            // Both the URL and the purchase id are needed to continue; err picks the message, and
            // unknown codes fall to the generic text.
            if (url is null || pid is null)
            {
                SetBuyDone(err switch
                {
                    "rate_limited" => "Too many checkout attempts — wait a minute and try again.",
                    "network" => "Couldn't reach the store — check your connection and try again.",
                    "unavailable" => "Card checkout isn't available right now. Please try again later, or contact support@vendor.example.",
                    _ => "Couldn't start checkout. Please try again."
                });
                return;
            }
            _checkoutUrl = url;
            ReopenBtn.Visibility = Visibility.Visible;

            SetBuyBusy("Finish paying in the browser tab that just opened — this window unlocks this PC automatically when it's done.", waiting: true);
            // Any earlier wait is cancelled before its token source is replaced, so only one poll
            // runs at a time.
            _wait?.Cancel();
            _wait = new CancellationTokenSource();
            // Progress posts back on the UI thread, so the poll's status text can be written
            // straight into BuyText.
            var progress = new Progress<string>(t => BuyText.Text = t);
            try
            {
                var result = await PurchaseService.WaitAndActivateAsync(pid, progress, _wait.Token);
                if (result.Ok)
                {
                    SetBuyDone("Payment received — unlimited downloads unlocked on this PC!", success: true);
                    // The old subscription's handoff is shown while this window is still open.
                    if (ShowOldSubscriptionHelp()) return;
                    await Task.Delay(1500);
                    Close();
                }
                else
                {
                    SetBuyDone(result.Reason switch
                    {
                        "still_waiting" => "Still waiting for the payment. When you finish, your key is emailed to you — paste it below.",
                        "refunded" => "That payment was refunded, so no key was issued.",
                        "expired_check_email" => "Your key was emailed to you — paste it below to activate.",
                        var r when r.StartsWith("paid_not_activated:") =>
                            "Payment received, but this PC couldn't be activated (" + LicenseText.Reason(r[19..]) + "). Your key was emailed to you — paste it below.",
                        _ => "Something went wrong — if you paid, your key was emailed to you. Paste it below."
                    });
                }
            }
            catch (OperationCanceledException) { /* user hit Stop */ }
        }
        finally { _busy = false; }
    }

    /// <summary>A purchase is additive, not a replacement. Anyone who picks up a new
    /// plan while still on a subscription is warned before going to the store that
    /// the old subscription keeps billing.</summary>
    private bool ConfirmSecondPlan(string plan)
    {
        var s = LicenseService.Instance.Status;
        // Only an active month or year subscription keeps billing; free users and pass holders go
        // straight to checkout.
        if (!s.Licensed || s.Plan is not ("month" or "year")) return true;
        var bought = LicenseText.PlanName(plan) ?? "new";
        return System.Windows.MessageBox.Show(this,
            $"Your {s.PlanName} subscription keeps billing until you cancel it in Manage subscription — buying the {bought} plan doesn't cancel it.\n\nAfter you buy, this window shows how to cancel the old subscription (you can also do it later in Settings ▸ Plan & licence).\n\nContinue to checkout?",
            "Buy another plan?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>Surface the reminder handoff when there's an earlier subscription
    /// to hand off — the window stays open, and the button becomes the "done".
    /// Returns true when the handoff is on screen.</summary>
    private bool ShowOldSubscriptionHelp()
    {
        var prev = LicenseText.PlanName(LicenseService.Instance.Status.PrevSubPlan);
        // No earlier subscription plan name means there is nothing to remind about.
        if (prev is null) return false;
        OldSubText.Text = "Your earlier " + prev
            + " subscription is still active and keeps billing until you cancel it. We can email its billing link to the address used for that purchase — open it and choose Cancel plan. You can also do this later in Settings ▸ Plan & licence ▸ Cancel old subscription.";
        // Restores the original label in case "Hide reminder" replaced it on an earlier showing.
        OldSubBtn.Content = _oldSubLabel;
        OldSubBtn.IsEnabled = true;
        OldSubBox.Visibility = Visibility.Visible;
        OldSubBtn.Focus();
        return true;
    }

    private async void OldSub_Click(object sender, RoutedEventArgs e)
    {
        if (PurchaseService.PreviousLinkUnavailableHere)
        {
            // Nothing to send, so asking would only raise a false alarm.
            PurchaseService.HidePreviousReminder();
            OldSubBox.Visibility = Visibility.Collapsed;
            return;
        }
        OldSubBtn.IsEnabled = false;
        OldSubText.Text = "Sending the billing link…";
        var reason = await PurchaseService.OpenBillingForPreviousAsync();
        OldSubText.Text = LicenseText.Billing(reason, notFound: true);
        // Nothing left that can be sent ⇒ the reminder is dismissed, not retried.
        if (reason is "prev_not_included" or "no_key") OldSubBtn.Content = "Hide reminder";
        // The button is re-enabled only when the service reports the reminder is not finished,
        // allowing a retry.
        if (!PurchaseService.PreviousReminderDone(reason)) OldSubBtn.IsEnabled = true;
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Reopen_Click(object sender, RoutedEventArgs e)
    {
        if (_checkoutUrl is not null) PurchaseService.OpenInBrowser(_checkoutUrl);
    }

    private void StopWait_Click(object sender, RoutedEventArgs e)
    {
        _wait?.Cancel();
        // Cancelling the wait ends the checkout session here, so reopening its page is no longer
        // offered.
        ReopenBtn.Visibility = Visibility.Collapsed;
        SetBuyDone("Stopped waiting. If you paid, your key was emailed to you — paste it below to activate.");
    }

    // — Buy-box state —

    private void SetBuyBusy(string text, bool waiting)
    {
        BuyBox.Visibility = Visibility.Visible;
        BuyRing.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        StopWaitBtn.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        BuyText.Text = text;
    }

    private void SetBuyDone(string text, bool success = false)
    {
        BuyBox.Visibility = Visibility.Visible;

        BuyRing.Visibility = Visibility.Collapsed;
        StopWaitBtn.Visibility = Visibility.Collapsed;
        if (success) ReopenBtn.Visibility = Visibility.Collapsed;   // nothing left to pay for
        BuyText.Text = text;
    }

    // — Activate a key —

    private void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Routed through the same handler as the button, so the _activating guard covers Enter
        // too.
        if (e.Key == Key.Return) { e.Handled = true; Activate_Click(sender, e); }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_activating) return;          // a double Enter must not activate twice
        _activating = true;
        // Stops the checkout poll so it cannot report over the activation result or close the
        // window.
        _wait?.Cancel();                  // a pasted key wins over the checkout wait
        BuyBox.Visibility = Visibility.Collapsed;
        OldSubBox.Visibility = Visibility.Collapsed;      // nothing left to remind about
        ActivateBtn.IsEnabled = false;
        KeyStatus.Text = "Activating…";
        try
        {
            var r = await LicenseService.Instance.ActivateAsync(KeyBox.Text);
            if (r.Ok)
            {
                KeyStatus.Text = "Activated — unlimited downloads unlocked on this PC!";
                KeyBox.Text = "";
                if (ShowOldSubscriptionHelp()) return;
                await Task.Delay(1200);
                Close();
            }
            else KeyStatus.Text = LicenseText.Reason(r.Reason);
        }
        finally { _activating = false; ActivateBtn.IsEnabled = true; }
    }

    private void Terms_Click(object sender, RoutedEventArgs e) =>
        PurchaseService.OpenInBrowser("https://www.vendor.example/terms/");
    private void Privacy_Click(object sender, RoutedEventArgs e) =>
        PurchaseService.OpenInBrowser("https://www.vendor.example/privacy/");
    private void Refund_Click(object sender, RoutedEventArgs e) =>
        PurchaseService.OpenInBrowser("https://www.vendor.example/refund-policy/");
}
