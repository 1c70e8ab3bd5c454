/*
 * Adapts the licence client and its Purchases helper to the UI's licence interface, mapping each
 * client result into a presentation record. The client's Changed event is reposted through the UI
 * dispatcher before Changed fires here. Cooldown times from the client are read as UTC.
 */
using DaltaNex.Presentation.Licensing;
using DaltaNex.Services.Licensing;

namespace DaltaNex.Bridge;

/// <summary>The plan, from the engine's licence client and the store.</summary>
internal sealed class EngineLicence : ILicence
{
    private readonly LicenceClient _client;
    private readonly Purchases _purchases;

    public EngineLicence(LicenceClient client, Presentation.IUiDispatcher ui)
    {
        _client = client;
        _purchases = new Purchases(client);
        // Changed is raised from the posted action, so subscribers run wherever the dispatcher
        // runs posted work.
        client.Changed += (_, _) => ui.Post(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public LicenceFacts? Facts
    {
        get
        {
            // Each read builds a new record from the client's current status, so Facts is never
            // null here.
            var s = _client.Status;
            return new LicenceFacts(s.Checked, s.Licensed, s.FreeLimit)
            {
                FreeUsed = s.FreeUsedToday, HasKey = s.HasKey, KeyMasked = s.KeyMasked, Plan = s.Plan, PlanName = s.PlanName,
                Reason = s.Reason, Offline = s.Offline, PcName = s.DeviceLabel,
                CooldownUntil = s.CooldownUntil is { } until ? new DateTimeOffset(DateTime.SpecifyKind(until, DateTimeKind.Utc)) : null,
            };
        }
    }

    /// <inheritdoc/>
    public string? Key => LicenceClient.StoredKey();

    /// <inheritdoc/>
    public Task RefreshAsync() => _client.RefreshAsync();

    /// <inheritdoc/>
    public async Task<KeyAnswer> ActivateAsync(string key) => Answer(await _client.ActivateAsync(key));

    /// <inheritdoc/>
    public async Task<KeyAnswer> ReactivateAsync() => Answer(await _client.ReactivateAsync());

    /// <inheritdoc/>
    public async Task<KeyAnswer> MoveOffAsync() => Answer(await _client.DeactivateAsync());

    /// <inheritdoc/>
    public async Task<IReadOnlyList<PlanPrice>?> PlansAsync(CancellationToken ct)
        => (await _purchases.GetPlansAsync(ct))?.Select(p => new PlanPrice(p.Id, p.Name, p.Price, p.Period)).ToList();

    /// <inheritdoc/>
    public async Task<CheckoutStart> StartCheckoutAsync(string planId)
    {
        // The checkout's URL, purchase id and error pass through unchanged.
        var checkout = await _purchases.StartCheckoutAsync(planId);
        return new CheckoutStart(checkout.Url, checkout.PurchaseId, checkout.Error);
    }

    /// <inheritdoc/>
    public async Task<KeyAnswer> WaitForPaymentAsync(string purchaseId, IProgress<string>? progress, CancellationToken ct)
        => Answer(await _purchases.WaitAndActivateAsync(purchaseId, progress, ct));

    /// <inheritdoc/>
    public Task<(string? Url, string? Problem)> BillingPageAsync() => _purchases.BillingPageAsync();

    /// <summary>
    /// The cooldown is marked UTC before conversion, so a time of unspecified kind isn't read as
    /// local. For example, 12:00 becomes 12:00 +00:00.
    /// </summary>
    private static KeyAnswer Answer(LicenceResult result) => new(result.Ok, result.Reason)
    {
        CooldownUntil = result.CooldownUntil is { } until ? new DateTimeOffset(DateTime.SpecifyKind(until, DateTimeKind.Utc)) : null,
    };
}
