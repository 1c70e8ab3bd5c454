using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Account;

/// <summary>What the account panel opens on.</summary>
public enum AccountOpening { ShowMine, Plans, Key, Keys }

/// <summary>The sidebar's account row: who is signed in, and the plan or today's free meter.</summary>
public sealed record AccountRowModel(bool SignedIn, string Initials, string Title, string Detail)
{
    /// <summary>The row of nobody signed in.</summary>
    public static AccountRowModel SignedOut { get; } = new(false, "", "Log in to TikTok", "Free plan")
    {
        AccessibleName = "Account: not logged in to TikTok, free plan", ToolTip = "Log in to TikTok and see your plan",
    };

    /// <summary>Whether the plan is a paid one.</summary>
    public bool ShowsTick { get; init; }
    /// <summary>Whether the plan wants attention.</summary>
    public bool ShowsAttentionMark { get; init; }
    /// <summary>Whether today's free meter shows instead of the detail line.</summary>
    public bool ShowsMeter { get; init; }
    /// <summary>The free dramas a day.</summary>
    public int FreeLimit { get; init; }
    /// <summary>Those taken today.</summary>
    public int MeterUsed { get; init; }
    /// <summary>What a screen reader says.</summary>
    public string AccessibleName { get; init; } = "";
    /// <summary>The row's tooltip.</summary>
    public string ToolTip { get; init; } = "";
    /// <summary>The profile picture's address.</summary>
    public string? AvatarUrl { get; init; }
    /// <summary>Whether the detail reads in the accent colour (a paid plan).</summary>
    public bool DetailIsAccent { get; init; }
}

/// <summary>The account panel: the TikTok account (log in, switch, log out) above the plan.</summary>
public sealed class AccountViewModel : Observable
{
    private readonly ITikTokAccount _account;
    private readonly ToastViewModel _toasts;
    private readonly Action<string> _log;
    private readonly ILicence _licence;

    /// <summary>The panel over <paramref name="account"/> and <paramref name="plan"/>.</summary>
    public AccountViewModel(ITikTokAccount account, ToastViewModel toasts, PlanViewModel plan, Action<string> log)
    {
        _account = account;
        _toasts = toasts;
        _log = log;
        Plan = plan;
        account.Changed += (_, _) => RaiseAll();
        _licence = plan.Licence;
        _licence.Changed += (_, _) => Raise(nameof(Row));
    }

    /// <summary>The plan behind the account.</summary>
    public PlanViewModel? Plan { get; }

    private bool _isOpen;
    /// <summary>Whether the panel shows.</summary>
    public bool IsOpen { get => _isOpen; private set => Set(ref _isOpen, value); }

    private bool _isBusy;
    /// <summary>Whether a sign-in or sign-out is under way.</summary>
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    /// <summary>The panel's title.</summary>
    public string Title => "Account";
    /// <summary>The line under it.</summary>
    public string Subtitle => "Your TikTok account and your plan on this PC";
    /// <summary>Whether someone is signed in to TikTok.</summary>
    public bool IsSignedIn => _account.IsSignedIn;
    /// <summary>Their name.</summary>
    public string Name => _account.User is { Name.Length: > 0 } user ? user.Name : "TikTok account";
    /// <summary>Their handle, "@name".</summary>
    public string Handle => _account.User is { Handle.Length: > 0 } user ? "@" + user.Handle : "Logged in";
    /// <summary>Their initials for the placeholder picture.</summary>
    public string Initials => InitialsOf(_account.User?.Name is { Length: > 0 } name ? name : _account.User?.Handle ?? "");
    /// <summary>Their picture's address.</summary>
    public string? AvatarUrl => _account.User?.AvatarUrl;
    /// <summary>What a screen reader says for the TikTok row.</summary>
    public string TikTokAccessibleName => IsSignedIn ? $"TikTok: logged in as {Name}, {Handle}" : "TikTok: not logged in";

    /// <summary>The sidebar's row.</summary>
    public AccountRowModel? Row
    {
        get
        {
            var facts = _licence.Facts;
            var licensed = facts is { Checked: true, Licensed: true };
            var free = facts is { Checked: true, Licensed: false, Offline: false };
            var attention = facts is { Checked: true, Licensed: false } && (facts.Offline || facts.HasKey && facts.Reason.Length > 0);
            var plan = licensed ? facts!.PlanName : free ? $"Free · {Math.Min(facts!.FreeUsed, facts.FreeLimit)} of {facts.FreeLimit} today" : "Free plan";
            if (!IsSignedIn)
                return AccountRowModel.SignedOut with { Detail = plan, ShowsTick = licensed, ShowsAttentionMark = attention, DetailIsAccent = licensed };
            return new AccountRowModel(true, Initials, Name, plan)
            {
                ShowsTick = licensed,
                ShowsAttentionMark = attention,
                ShowsMeter = free,
                FreeLimit = facts?.FreeLimit ?? 0,
                MeterUsed = Math.Min(facts?.FreeUsed ?? 0, facts?.FreeLimit ?? 0),
                AccessibleName = $"Account: {Name}, {Handle}, {plan}",
                ToolTip = $"{Name} · {plan}",
                AvatarUrl = AvatarUrl,
                DetailIsAccent = licensed,
            };
        }
    }

    /// <summary>Opens the panel on a part.</summary>
    public void Open(AccountOpening opening)
    {
        IsOpen = true;
        switch (opening)
        {
            case AccountOpening.Plans: Plan?.ShowPlans(); break;
            case AccountOpening.Key: Plan?.FocusKey(); break;
            case AccountOpening.Keys: Plan?.FocusProof(); break;
        }
    }

    /// <summary>Closes the panel.</summary>
    public void Close() => IsOpen = false;

    /// <summary>TikTok's sign-in.</summary>
    public Task LogInAsync() => BusyAsync(async () =>
    {
        if (await _account.SignInAsync()) _toasts.Show(_account.User is { Handle.Length: > 0 } u ? $"Logged in to TikTok as @{u.Handle}" : "Logged in to TikTok");
    });

    /// <summary>Signs out, then into another account.</summary>
    public Task SwitchAccountAsync() => BusyAsync(async () =>
    {
        if (!await _account.SignOutAsync())
        {
            _toasts.ShowProblem("The last account couldn't be cleared fully. Restart the app, then switch.");
            return;
        }
        if (await _account.SignInAsync()) _toasts.Show(_account.User is { Handle.Length: > 0 } u ? $"Switched to @{u.Handle}" : "Switched TikTok accounts");
    });

    /// <summary>Signs out of TikTok.</summary>
    public Task LogOutAsync() => BusyAsync(async () =>
    {
        if (await _account.SignOutAsync()) _toasts.Show("Logged out of TikTok");
        else _toasts.ShowProblem("Logged out, but the browser's copy of the session is still in use. Restart the app to finish.");
    });

    private async Task BusyAsync(Func<Task> work)
    {
        if (IsBusy) return;
        IsBusy = true;
        try { await work(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("Account: " + ex.Message);
            _toasts.ShowProblem("That didn't work: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
            RaiseAll();
        }
    }

    private void RaiseAll() => Raise(nameof(IsSignedIn), nameof(Name), nameof(Handle), nameof(Initials), nameof(AvatarUrl),
        nameof(TikTokAccessibleName), nameof(Row));

    private static string InitialsOf(string name)
    {
        var words = name.TrimStart('@').Split(new[] { ' ', '_', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
    }
}
