using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Player;

namespace DaltaNex.FakeServices;

/// <summary>The sample run's TikTok account: a sample viewer, signed in and out in memory.</summary>
public sealed class FakeTikTokAccount(bool signedIn) : ITikTokAccount
{
    private bool _signedIn = signedIn;

    /// <inheritdoc/>
    public bool IsSignedIn => _signedIn;

    /// <inheritdoc/>
    public TikTokUser? User => _signedIn ? new TikTokUser("Sample Viewer", "sample.viewer", null) : null;

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public event EventHandler? SignedIn;

    /// <inheritdoc/>
    public Task<bool> SignInAsync()
    {
        _signedIn = true;
        Changed?.Invoke(this, EventArgs.Empty);
        SignedIn?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    /// <inheritdoc/>
    public Task<bool> SignOutAsync()
    {
        _signedIn = false;
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }
}

/// <summary>The sample run's player episodes: the sample dramas have none to stream, and the plan lets none past the preview.</summary>
public sealed class FakePlayerEpisodes : IPlayerEpisodes
{
    /// <inheritdoc/>
    public Task<PlayAccess> AccessAsync(string dramaId) => Task.FromResult(new PlayAccess(false, false, "limit", 0, FakeLicence.FreeLimit));

    /// <inheritdoc/>
    public Task<StreamedEpisode> StreamAsync(string dramaId, int episode, IProgress<double>? progress, CancellationToken ct)
        => Task.FromException<StreamedEpisode>(new InvalidOperationException("The sample dramas have no episodes to stream."));

    /// <inheritdoc/>
    public void Forget(StreamedEpisode episode) { }
}

/// <summary>
/// The sample tour's licence: it shows the screens of the plan it is named after (free when none),
/// in the sample run only. There is no engine behind it, so it unlocks nothing, and it makes or
/// accepts no key: every key, move and payment is turned down.
/// </summary>
public sealed class FakeLicence : ILicence
{
    /// <summary>The free plan's dramas a day in the tour.</summary>
    public const int FreeLimit = 2;

    private static readonly Dictionary<string, string> PlanNames = new()
    {
        ["day"] = "Day pass", ["month"] = "Monthly", ["year"] = "Yearly", ["life"] = "Lifetime", ["life3"] = "Lifetime · 3 PCs",
    };

    private FakeLicence(LicenceFacts facts) => Facts = facts;

    /// <summary>The tour of <paramref name="plan"/> ("month", "life", …); the free plan when null or unknown.</summary>
    public static ILicence ForTour(string? plan)
        => new FakeLicence(plan is not null && PlanNames.TryGetValue(plan, out var name)
            ? new LicenceFacts(true, true, FreeLimit) { Plan = plan, PlanName = name, PcName = Environment.MachineName }
            : new LicenceFacts(true, false, FreeLimit) { FreeUsed = 1, PcName = Environment.MachineName });

    /// <inheritdoc/>
    public LicenceFacts? Facts { get; }

    /// <inheritdoc/>
    public event EventHandler? Changed { add { } remove { } }

    /// <inheritdoc/>
    public string? Key => null;

    /// <inheritdoc/>
    public Task RefreshAsync() => Task.CompletedTask;

    /// <inheritdoc/>
    public Task<KeyAnswer> ActivateAsync(string key) => Task.FromResult(new KeyAnswer(false, "not_found"));

    /// <inheritdoc/>
    public Task<KeyAnswer> ReactivateAsync() => Task.FromResult(new KeyAnswer(false, "not_found"));

    /// <inheritdoc/>
    public Task<KeyAnswer> MoveOffAsync() => Task.FromResult(new KeyAnswer(false, "not_found"));

    /// <inheritdoc/>
    public Task<IReadOnlyList<PlanPrice>?> PlansAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<PlanPrice>?>(new[]
    {
        new PlanPrice("month", "Monthly", "$4.99", "month"), new PlanPrice("year", "Yearly", "$29.99", "year"),
        new PlanPrice("life", "Lifetime", "$49.99", "once"),
    });

    /// <inheritdoc/>
    public Task<CheckoutStart> StartCheckoutAsync(string planId) => Task.FromResult(new CheckoutStart(null, null, "unavailable"));

    /// <inheritdoc/>
    public Task<KeyAnswer> WaitForPaymentAsync(string purchaseId, IProgress<string>? progress, CancellationToken ct)
        => Task.FromResult(new KeyAnswer(false, "still_waiting"));

    /// <inheritdoc/>
    public Task<(string? Url, string? Problem)> BillingPageAsync() => Task.FromResult<(string?, string?)>((null, "no_key"));
}
