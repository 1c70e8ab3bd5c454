namespace DaltaNex.Presentation.Licensing;

/// <summary>What the licence server last said about this PC.</summary>
public sealed record LicenceFacts(bool Checked, bool Licensed, int FreeLimit)
{
    /// <summary>Free dramas taken today.</summary>
    public int FreeUsed { get; init; }
    /// <summary>Whether a key is stored on this PC.</summary>
    public bool HasKey { get; init; }
    /// <summary>The key with its middle hidden.</summary>
    public string KeyMasked { get; init; } = "";
    /// <summary>The plan's id: "life", "life3", "month", "year", "day"; "" for the free plan.</summary>
    public string Plan { get; init; } = "";
    /// <summary>The plan's name.</summary>
    public string PlanName { get; init; } = "Free plan";
    /// <summary>Why the key isn't in force, as the server's code; "" when nothing is wrong.</summary>
    public string Reason { get; init; } = "";
    /// <summary>Whether the server couldn't be reached.</summary>
    public bool Offline { get; init; }
    /// <summary>Until when the key can't move again.</summary>
    public DateTimeOffset? CooldownUntil { get; init; }
    /// <summary>This PC's name.</summary>
    public string PcName { get; init; } = "";
}

/// <summary>What the licence server said to a key, a move or a payment.</summary>
public sealed record KeyAnswer(bool Ok, string Reason)
{
    /// <summary>Until when the key can't move again, when the server said.</summary>
    public DateTimeOffset? CooldownUntil { get; init; }
}

/// <summary>A plan the store sells.</summary>
public sealed record PlanPrice(string Id, string Name, string Price, string Period);

/// <summary>A checkout the store opened: its page and purchase, or why it couldn't.</summary>
public sealed record CheckoutStart(string? Url, string? PurchaseId, string? Problem);

/// <summary>The plan this PC is on, from the licence server and the store.</summary>
public interface ILicence
{
    /// <summary>What the server last said; null before anything is known.</summary>
    LicenceFacts? Facts { get; }

    /// <summary>Raised on the UI thread after <see cref="Facts"/> changed.</summary>
    event EventHandler? Changed;

    /// <summary>The whole key stored on this PC; null when there is none.</summary>
    string? Key { get; }

    /// <summary>Asks the server again.</summary>
    Task RefreshAsync();

    /// <summary>Activates a key on this PC.</summary>
    Task<KeyAnswer> ActivateAsync(string key);

    /// <summary>Activates this PC's key again after it moved.</summary>
    Task<KeyAnswer> ReactivateAsync();

    /// <summary>Moves the key off this PC, so another can take it.</summary>
    Task<KeyAnswer> MoveOffAsync();

    /// <summary>The plans on sale; null when the store can't be reached.</summary>
    Task<IReadOnlyList<PlanPrice>?> PlansAsync(CancellationToken ct);

    /// <summary>Opens a checkout for a plan.</summary>
    Task<CheckoutStart> StartCheckoutAsync(string planId);

    /// <summary>Waits for a checkout to be paid, then activates this PC with it.</summary>
    Task<KeyAnswer> WaitForPaymentAsync(string purchaseId, IProgress<string>? progress, CancellationToken ct);

    /// <summary>The page where the subscription is managed, or why there is none.</summary>
    Task<(string? Url, string? Problem)> BillingPageAsync();
}
