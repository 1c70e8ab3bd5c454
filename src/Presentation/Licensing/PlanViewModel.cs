using System.Reflection;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Licensing;

/// <summary>
/// The plan in the account panel: what the licence server says about this PC, today's free
/// dramas, the key (activate, show, copy, move off), the plans on sale and their checkout. Every
/// answer comes from the licence server or the store.
/// </summary>
public sealed class PlanViewModel : Observable
{
    private static readonly string[] Names = typeof(PlanViewModel).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name).ToArray();

    private readonly ILicence _licence;
    private readonly ToastViewModel _toasts;
    private readonly Action<string> _log;
    private IReadOnlyList<PlanPrice>? _plans;
    private bool _plansLoading;
    private bool _plansFailed;
    private CancellationTokenSource? _waiting;
    private string? _checkoutUrl;
    private bool _activating;
    private LicenceFacts? _succeededOn;
    private bool _moving;
    private bool _revealed;

    /// <summary>The plan over <paramref name="licence"/>; it follows the licence's changes.</summary>
    public PlanViewModel(ILicence licence, ToastViewModel toasts, Action<string> log)
    {
        _licence = licence;
        _toasts = toasts;
        _log = log;
        licence.Changed += (_, _) =>
        {
            // A notice of success stands until the licence moves on from what it was then.
            if (Facts != _succeededOn) SuccessNotice = "";
            RaiseAll();
        };
    }

    /// <summary>Copies text; false when the clipboard refused.</summary>
    public Func<string, bool>? CopyText { get; set; }
    /// <summary>Updates the app.</summary>
    public Action? UpdateApp { get; set; }
    /// <summary>Opens a web page.</summary>
    public Action<string>? OpenPage { get; set; }
    /// <summary>Whether downloads are running.</summary>
    public Func<bool>? DownloadsRunning { get; set; }
    /// <summary>Pauses the running downloads; the dramas it paused.</summary>
    public Func<IReadOnlyList<string>>? PauseDownloads { get; set; }
    /// <summary>Resumes these dramas.</summary>
    public Action<IReadOnlyList<string>>? ResumeDownloads { get; set; }
    /// <summary>Opens the account panel.</summary>
    public Action? ShowAccount { get; set; }

    /// <summary>The licence the plan reads.</summary>
    public ILicence Licence => _licence;

    private LicenceFacts Facts => _licence.Facts ?? new LicenceFacts(false, false, 0);
    private bool Checked => Facts.Checked;
    private bool Licensed => Facts is { Checked: true, Licensed: true };
    private bool Subscribed => Licensed && Facts.Plan is "month" or "year";
    private bool KeyProblem => Checked && !Licensed && Facts.HasKey && Facts.Reason.Length > 0 && !Facts.Offline;

    /// <summary>Counts up each time the panel should move the keyboard to <see cref="FocusTarget"/>.</summary>
    public int FocusRequest { get; private set; }
    /// <summary>Counts up each time the panel should scroll to the plans.</summary>
    public int ShowPlansRequest { get; private set; }
    /// <summary>Where the keyboard should go.</summary>
    public AccountFocus FocusTarget { get; private set; }

    /// <summary>Whether a part shows now.</summary>
    public bool Shows(AccountPart part) => part switch
    {
        AccountPart.Notices => SuccessNotice.Length > 0 || ProblemNotice.Length > 0,
        AccountPart.TikTok => true,
        AccountPart.PlanChecking => !Checked,
        AccountPart.Plan => Checked,
        AccountPart.Subscription => Subscribed,
        AccountPart.Today => Checked && !Licensed,
        AccountPart.Activate => Checked && !Licensed,
        AccountPart.Buy => Checked && !Licensed,
        _ => false,
    };

    /// <summary>A section's slot; null when it doesn't show.</summary>
    public AccountSectionSlot? Slot(AccountPart part)
    {
        var sections = new[] { AccountPart.TikTok, AccountPart.Plan, AccountPart.Subscription, AccountPart.Today, AccountPart.Activate, AccountPart.Buy }
            .Where(Shows).ToList();
        var at = sections.IndexOf(part);
        return at < 0 ? null : new AccountSectionSlot(part, part switch
        {
            AccountPart.TikTok => "TikTok",
            AccountPart.Plan => "Your plan",
            AccountPart.Subscription => "Subscription",
            AccountPart.Today => "Today",
            AccountPart.Activate => "Have a key?",
            _ => "Plans",
        }, at == 0, at == sections.Count - 1);
    }

    /// <summary>"This PC".</summary>
    public string ThisPcLabel => "This PC";
    /// <summary>This PC's name.</summary>
    public string PcName => Facts.PcName;
    /// <summary>The support link.</summary>
    public string CopySupportLabel => "Copy support info";
    /// <summary>What the panel says once the support info was copied.</summary>
    public string? SupportCopied { get; private set; }

    /// <summary>Good news.</summary>
    public string SuccessNotice { get; private set; } = "";
    /// <summary>A problem with the plan.</summary>
    public string ProblemNotice => _problem ?? (KeyProblem ? LicenceWords.KeyProblem(Facts.Reason) : "");
    private string? _problem;
    /// <summary>What fixes the problem.</summary>
    public AccountCommand? ProblemFix => ProblemNotice.Length == 0 ? null
        : Facts.Reason is "device_moved" or "needs_reactivate" or "not_bound_here" ? new AccountCommand("Use my key on this PC", AccountAction.Reactivate, !_activating)
        : Facts.Reason == "update_required" ? new AccountCommand("Update app", AccountAction.UpdateApp)
        : Facts.Reason == "expired" ? new AccountCommand("See plans", AccountAction.SeePlans)
        : new AccountCommand("Check again", AccountAction.Refresh);
    /// <summary>A second way out of the problem.</summary>
    public AccountCommand? ProblemLink => ProblemNotice.Length == 0 ? null : new AccountCommand("Enter another key", AccountAction.EnterKey);

    /// <summary>The plan's name on its tile.</summary>
    public string TilePlanName => Licensed ? Facts.PlanName : "Free plan";
    /// <summary>The tile's pill.</summary>
    public string StatusPill => !Checked ? "Checking" : Facts.Offline ? "Can't check" : Licensed ? "Active" : KeyProblem ? "Needs attention" : "Free";
    /// <summary>Whether the pill asks for attention.</summary>
    public bool StatusPillAttention => Checked && (Facts.Offline || KeyProblem);
    /// <summary>The tile's headline.</summary>
    public AccountHeadline Headline => Licensed
        ? new AccountHeadline("", "Unlimited dramas", " on this PC")
        : new AccountHeadline("", Units.Count(Facts.FreeLimit, "new drama"), " a day, free");
    /// <summary>The line under the headline.</summary>
    public string DetailLine => Licensed
        ? Facts.Plan is "month" or "year" ? $"{Facts.PlanName} subscription · billed until you cancel" : Facts.PlanName + " · yours to keep"
        : "Episodes 1 to 5 of every drama are free to watch. A plan unlocks every drama.";
    /// <summary>The tile's main button.</summary>
    public AccountCommand? MainButton => !Checked ? null
        : Licensed ? new AccountCommand("View purchase", AccountAction.ViewTrace)
        : new AccountCommand("See plans", AccountAction.SeePlans);
    /// <summary>A line under the main button.</summary>
    public AccountInlineMessage? MainButtonHint => MainButton?.Action == AccountAction.ViewTrace
        ? new AccountInlineMessage("Opens your purchase on the store's site.", false) : null;
    /// <summary>Whether the tile shows the checkout being waited for.</summary>
    public bool ShowsTileWaiting => Waiting is not null && !Shows(AccountPart.Buy);
    /// <summary>The checkout being waited for; null when none is.</summary>
    public AccountWaiting? Waiting { get; private set; }
    /// <summary>What opening the billing page came to.</summary>
    public AccountInlineMessage? BillingResult { get; private set; }
    /// <summary>The tile's links.</summary>
    public IReadOnlyList<AccountCommand> TileLinks => !Checked || Subscribed ? Array.Empty<AccountCommand>() : CheckAgain;

    /// <summary>Whether the move question shows.</summary>
    public bool ShowsMoveConfirm { get; private set; }
    /// <summary>Whether moving the key pauses running downloads.</summary>
    public bool MovePausesDownloads => ShowsMoveConfirm && DownloadsRunning?.Invoke() == true;
    /// <summary>Whether the move question's buttons work.</summary>
    public bool MoveCardEnabled => !_moving;
    /// <summary>Whether the key row shows.</summary>
    public bool ShowsKeyRow => Licensed && Facts.HasKey;
    /// <summary>Whether the key row offers the move.</summary>
    public bool ShowsKeyRowMoveLink => ShowsKeyRow && !ShowsMoveConfirm;
    /// <summary>Whether the key can move now (not within its cooldown).</summary>
    public bool CanMove => ShowsKeyRow && !_moving && !(Facts.CooldownUntil > DateTimeOffset.UtcNow);
    /// <summary>The move question's button.</summary>
    public string MoveKeyLabel => _moving ? "Moving…" : "Move key";
    /// <summary>The key as shown: hidden or whole.</summary>
    public string KeyRowText => _revealed && _licence.Key is { } key ? key : Facts.KeyMasked;
    /// <summary>Show, or Hide when the key shows whole.</summary>
    public string RevealLabel => _revealed ? "Hide" : "Show";
    /// <summary>The key row's move link.</summary>
    public string MoveLabel => "Move to another PC";
    /// <summary>A line under the key row.</summary>
    public AccountInlineMessage? KeyRowNote { get; private set; }

    /// <summary>The subscription's billing button.</summary>
    public AccountCommand? ManageButton => Subscribed ? new AccountCommand("Manage subscription", AccountAction.ManageBilling) : null;
    /// <summary>The subscription's links.</summary>
    public IReadOnlyList<AccountCommand> SubscriptionLinks => Subscribed ? CheckAgain : Array.Empty<AccountCommand>();

    private static readonly AccountCommand[] CheckAgain = { new("Check again", AccountAction.Refresh) };

    /// <summary>When today's free dramas come back.</summary>
    public string? ResetText
    {
        get
        {
            if (!Shows(AccountPart.Today)) return null;
            var left = DateTime.Today.AddDays(1) - DateTime.Now;
            return left.TotalHours >= 1 ? $"Resets in {(int)left.TotalHours} h {left.Minutes} min" : $"Resets in {Math.Max(1, left.Minutes)} min";
        }
    }
    /// <summary>Whether today's meter shows.</summary>
    public bool ShowsUsage => Shows(AccountPart.Today) && !Facts.Offline;
    /// <summary>The meter's segments: the free dramas a day.</summary>
    public int UsageSegments => Facts.FreeLimit;
    /// <summary>The segments used.</summary>
    public int UsageUsed => Math.Min(Facts.FreeUsed, Facts.FreeLimit);
    /// <summary>"1 of 2".</summary>
    public string UsageCount => $"{UsageUsed} of {Facts.FreeLimit}";
    /// <summary>The words after it.</summary>
    public string UsageTail => " free dramas used today";
    /// <summary>"1 left"; null when none are.</summary>
    public string? UsageLeft => Facts.FreeLimit - UsageUsed is > 0 and var left ? $"{left} left" : null;
    /// <summary>The line when today's free dramas are used.</summary>
    public AccountInlineMessage? UsedUp => ShowsUsage && UsageUsed >= Facts.FreeLimit && Facts.FreeLimit > 0
        ? new AccountInlineMessage("Today's free dramas are used. Dramas you queue wait until they reset, or until a plan unlocks them.", false) : null;
    /// <summary>Why today's count can't be shown.</summary>
    public AccountInlineMessage? TodayProblem => Shows(AccountPart.Today) && Facts.Offline
        ? new AccountInlineMessage("Today's free count can't be checked while the licence server can't be reached.", true) : null;
    /// <summary>Asks the server again.</summary>
    public AccountCommand? TodayRetry => TodayProblem is null ? null : new AccountCommand("Try again", AccountAction.Refresh);

    /// <summary>Whether the key box takes typing.</summary>
    public bool KeyBoxEnabled => !_activating;
    private string _keyInput = "";
    /// <summary>The key typed or pasted, cleaned: upper case, no spaces.</summary>
    public string KeyInput
    {
        get => _keyInput;
        set
        {
            _keyInput = string.Concat((value ?? "").Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
            KeyMessage = null;
            Raise(nameof(KeyInput), nameof(ActivateEnabled), nameof(KeyMessage));
        }
    }
    /// <summary>The activate button.</summary>
    public string ActivateLabel => _activating ? "Activating…" : "Activate";
    /// <summary>Whether Activate works now.</summary>
    public bool ActivateEnabled => !_activating && KeyInput.Length > 0;
    /// <summary>What the server said to the key.</summary>
    public AccountInlineMessage? KeyMessage { get; private set; }

    /// <summary>Whether the plans section shows the checkout being waited for.</summary>
    public bool ShowsBuyWaiting => Waiting is not null && Shows(AccountPart.Buy);
    /// <summary>Whether the plan cards show.</summary>
    public bool ShowsPlanCards => _plans is { Count: > 0 };
    /// <summary>Whether the prices are loading.</summary>
    public bool ShowsPlansLoading => _plansLoading;
    /// <summary>Whether the checkout can be opened again.</summary>
    public bool ShowsReopenCheckout => _checkoutUrl is not null && Waiting is null && BuyNotice is not null;
    /// <summary>The plan cards.</summary>
    public IReadOnlyList<AccountPlanOption> PlanOptions => (_plans ?? Array.Empty<PlanPrice>()).Select(p => new AccountPlanOption(
        p.Id, p.Name, p.Id is "life" or "year" ? "Best value" : null, p.Price, p.Period is "once" or "" ? "once" : "a " + p.Period,
        p.Id.StartsWith("life", StringComparison.Ordinal) ? "Pay once, unlimited dramas on this PC for good" : "Unlimited dramas while it runs",
        p.Id is "life" or "year", Waiting is null ? "Buy" : "Waiting…", Waiting is null, $"Buy the {p.Name} plan for {p.Price}")).ToList();
    /// <summary>Why the prices didn't load.</summary>
    public AccountInlineMessage? PlansFailed => _plansFailed ? new AccountInlineMessage("Prices couldn't be loaded. Check your connection, then try again.", true) : null;
    /// <summary>What the last checkout came to.</summary>
    public AccountInlineMessage? BuyNotice { get; private set; }
    /// <summary>The reopen button.</summary>
    public string ReopenCheckoutLabel => "Open checkout again";

    /// <summary>Runs a button's action.</summary>
    public async Task RunAsync(AccountAction action)
    {
        switch (action)
        {
            case AccountAction.Refresh:
                _problem = null;
                await _licence.RefreshAsync();
                break;
            case AccountAction.SeePlans:
                ShowPlans();
                break;
            case AccountAction.EnterKey:
                FocusKey();
                break;
            case AccountAction.UpdateApp:
                UpdateApp?.Invoke();
                break;
            case AccountAction.Reactivate:
                await KeyActionAsync(() => _licence.ReactivateAsync(), "Your key is in use on this PC again.");
                break;
            case AccountAction.ViewTrace or AccountAction.ManageBilling:
                var (url, problem) = await _licence.BillingPageAsync();
                BillingResult = url is not null ? null : new AccountInlineMessage(LicenceWords.KeyProblem(problem ?? "network"), true);
                if (url is not null) OpenPage?.Invoke(url);
                break;
        }
        RaiseAll();
    }

    /// <summary>The plans: shown and scrolled to, loaded once.</summary>
    public void ShowPlans()
    {
        ShowPlansRequest++;
        ShowAccount?.Invoke();
        if (_plans is null && !_plansLoading) _ = LoadPlansAsync();
        RaiseAll();
    }

    /// <summary>The keyboard to the key box.</summary>
    public void FocusKey() => Focus(AccountFocus.Key);

    /// <summary>The keyboard to the problem's fix, when there is one; else to the key box.</summary>
    public void FocusProof() => Focus(ProblemFix is not null ? AccountFocus.Proof : AccountFocus.Key);

    /// <summary>Loads the plans on sale.</summary>
    public async Task LoadPlansAsync()
    {
        _plansLoading = true;
        _plansFailed = false;
        RaiseAll();
        try { _plans = await _licence.PlansAsync(CancellationToken.None); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("Plan: the prices couldn't be loaded: " + ex.Message);
            _plans = null;
        }
        _plansLoading = false;
        _plansFailed = _plans is null;
        RaiseAll();
    }

    /// <summary>Opens a checkout for a plan in the browser and waits for it to be paid.</summary>
    public async Task BuyAsync(string planId)
    {
        if (Waiting is not null) return;
        BuyNotice = null;
        var checkout = await _licence.StartCheckoutAsync(planId);
        if (checkout.Url is null || checkout.PurchaseId is null)
        {
            BuyNotice = new AccountInlineMessage(LicenceWords.KeyProblem(checkout.Problem ?? "unavailable"), true);
            RaiseAll();
            return;
        }
        _checkoutUrl = checkout.Url;
        OpenPage?.Invoke(checkout.Url);
        var waiting = _waiting = new CancellationTokenSource();
        Waiting = new AccountWaiting("Waiting for your payment", "Finish paying in the browser tab that opened; this PC unlocks by itself when it's done.",
            "Open checkout again", "Stop waiting");
        RaiseAll();
        try
        {
            var answer = await _licence.WaitForPaymentAsync(checkout.PurchaseId,
                new Progress<string>(step => { Waiting = Waiting is null ? null : Waiting with { Detail = step }; RaiseAll(); }), waiting.Token);
            if (answer.Ok) Succeed("Payment received · unlimited dramas are on for this PC.");
            else BuyNotice = new AccountInlineMessage(LicenceWords.KeyProblem(answer.Reason), true);
        }
        catch (OperationCanceledException) when (waiting.IsCancellationRequested)
        {
            BuyNotice = new AccountInlineMessage("Stopped waiting. If you paid, your key comes by email: paste it above.", false);
        }
        finally
        {
            if (_waiting == waiting) { _waiting = null; Waiting = null; }
            RaiseAll();
        }
    }

    /// <summary>Stops waiting for the checkout.</summary>
    public void StopWaiting() => _waiting?.Cancel();

    /// <summary>Opens the checkout again.</summary>
    public void ReopenCheckout()
    {
        if (_checkoutUrl is not null) OpenPage?.Invoke(_checkoutUrl);
    }

    /// <summary>Activates the key typed on this PC.</summary>
    public async Task ActivateAsync()
    {
        if (!ActivateEnabled) return;
        _waiting?.Cancel();
        var key = KeyInput;
        _activating = true;
        RaiseAll();
        try
        {
            var answer = await _licence.ActivateAsync(key);
            if (answer.Ok)
            {
                _keyInput = "";
                Succeed("Your key is active · unlimited dramas on this PC.");
            }
            else KeyMessage = new AccountInlineMessage(LicenceWords.KeyProblem(answer.Reason), true);
        }
        finally
        {
            _activating = false;
            RaiseAll();
        }
    }

    /// <summary>Asks whether to move the key off this PC.</summary>
    public void AskMove()
    {
        if (Facts.CooldownUntil is { } until && until > DateTimeOffset.UtcNow)
            KeyRowNote = new AccountInlineMessage($"This key moved lately; it can move again on {until.ToLocalTime():MMM d, h:mm tt}.", false);
        else ShowsMoveConfirm = true;
        RaiseAll();
    }

    /// <summary>Keeps the key here.</summary>
    public void KeepItHere()
    {
        ShowsMoveConfirm = false;
        RaiseAll();
    }

    /// <summary>Moves the key off this PC (running downloads pause for it, and go on if the move is refused).</summary>
    public async Task MoveOffAsync()
    {
        var paused = MovePausesDownloads ? PauseDownloads?.Invoke() ?? Array.Empty<string>() : Array.Empty<string>();
        _moving = true;
        RaiseAll();
        try
        {
            var answer = await _licence.MoveOffAsync();
            ShowsMoveConfirm = false;
            if (answer.Ok)
            {
                _revealed = false;
                Succeed("Your key left this PC · paste it on the other PC to activate it there.");
            }
            else
            {
                Fail(answer.Reason == "cooldown" && answer.CooldownUntil is { } until
                    ? $"This key moved lately; it can move again on {until.ToLocalTime():MMM d, h:mm tt}."
                    : LicenceWords.KeyProblem(answer.Reason));
                if (paused.Count > 0) ResumeDownloads?.Invoke(paused);
            }
        }
        finally
        {
            _moving = false;
            RaiseAll();
        }
    }

    /// <summary>Copies the whole key.</summary>
    public void CopyKey()
    {
        if (_licence.Key is not { } key) return;
        KeyRowNote = CopyText?.Invoke(key) == true ? new AccountInlineMessage("Copied your key.", false)
            : new AccountInlineMessage("Couldn't copy your key. Try again.", true);
        RaiseAll();
    }

    /// <summary>Shows the key whole, or hides it again.</summary>
    public void ToggleKey()
    {
        _revealed = !_revealed;
        RaiseAll();
    }

    /// <summary>Opens a web page.</summary>
    public void OpenLink(string url) => OpenPage?.Invoke(url);

    /// <summary>Copies what support needs to know about this PC's plan.</summary>
    public void CopySupportInfo()
    {
        var info = $"PC: {Facts.PcName}\nPlan: {TilePlanName} ({StatusPill})\nKey: {(Facts.HasKey ? Facts.KeyMasked : "none")}\n" +
                   $"Reason: {(Facts.Reason.Length > 0 ? Facts.Reason : "none")}\nFree today: {Facts.FreeUsed} of {Facts.FreeLimit}";
        SupportCopied = CopyText?.Invoke(info) == true ? "Copied · paste it into your email to support." : null;
        if (SupportCopied is null) _toasts.ShowProblem("Couldn't copy the support info. Try again.");
        RaiseAll();
    }

    private async Task KeyActionAsync(Func<Task<KeyAnswer>> act, string success)
    {
        _activating = true;
        RaiseAll();
        try
        {
            var answer = await act();
            if (answer.Ok) Succeed(success);
            else Fail(LicenceWords.KeyProblem(answer.Reason));
        }
        finally { _activating = false; }
    }

    private void Succeed(string notice)
    {
        _problem = null;
        SuccessNotice = notice;
        _succeededOn = Facts;
        _toasts.Show(notice);
    }

    private void Fail(string problem)
    {
        _problem = problem;
        SuccessNotice = "";
    }

    private void Focus(AccountFocus target)
    {
        FocusTarget = target;
        FocusRequest++;
        ShowAccount?.Invoke();
        RaiseAll();
    }

    private void RaiseAll() => Raise(Names);
}
