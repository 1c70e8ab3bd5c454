using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DaltaNex.Services.Licensing;

/// <summary>A plan on sale: id ("life", "month", …), name, price and period as the store words them.</summary>
public sealed record PlanOffer(string Id, string Name, string Price, string Period);

/// <summary>A started checkout: its page and purchase id, or the error ("rate_limited", "network", "unavailable").</summary>
public sealed record Checkout(string? Url, string? PurchaseId, string? Error);

/// <summary>
/// Buying a plan at the store (the TSD_STORE_SERVER setting): the plans, a checkout in the
/// browser, waiting for the payment and then activating this PC with the licence server, and
/// the billing page of the key's subscription.
/// </summary>
public sealed class Purchases(LicenceClient licence)
{
    /// <summary>How long a checkout is waited for before giving up with "still_waiting".</summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(30);

    private static string? Store => Environment.GetEnvironmentVariable("TSD_STORE_SERVER");

    /// <summary>The plans on sale; null when the store can't be reached.</summary>
    public async Task<IReadOnlyList<PlanOffer>?> GetPlansAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(Store)) return null;
        try { return await LicenceClient.Http.GetFromJsonAsync<List<PlanOffer>>(Store.TrimEnd('/') + "/v1/plans", JsonSerializerOptions.Web, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>Starts a checkout for <paramref name="planId"/>.</summary>
    public async Task<Checkout> StartCheckoutAsync(string planId)
    {
        if (string.IsNullOrWhiteSpace(Store)) return new Checkout(null, null, "network");
        try
        {
            using var resp = await LicenceClient.Http.PostAsJsonAsync(Store.TrimEnd('/') + "/v1/checkout",
                new { plan = planId, deviceId = DeviceIdentity.DeviceId }, JsonSerializerOptions.Web);
            if (resp.StatusCode == HttpStatusCode.TooManyRequests) return new Checkout(null, null, "rate_limited");
            if (!resp.IsSuccessStatusCode) return new Checkout(null, null, "unavailable");
            var started = await resp.Content.ReadFromJsonAsync<Checkout>(JsonSerializerOptions.Web);
            return started is { Url: not null, PurchaseId: not null } ? started : new Checkout(null, null, started?.Error ?? "unavailable");
        }
        catch { return new Checkout(null, null, "network"); }
    }

    /// <summary>
    /// Waits for the purchase to be paid, then activates this PC with it. Fails with "refunded",
    /// "expired_check_email" (the key was emailed), "still_waiting" after a long wait, or
    /// "paid_not_activated:&lt;reason&gt;" when the licence server refuses the paid purchase.
    /// Cancelling stops the wait.
    /// </summary>
    public async Task<LicenceResult> WaitAndActivateAsync(string purchaseId, IProgress<string>? progress, CancellationToken ct,
        TimeSpan? every = null)
    {
        if (string.IsNullOrWhiteSpace(Store)) return new LicenceResult(false, "network");
        var giveUp = DateTime.UtcNow + MaxWait;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            string? status = null;
            try
            {
                status = (await LicenceClient.Http.GetFromJsonAsync<PurchaseState>(
                    Store.TrimEnd('/') + "/v1/purchases/" + Uri.EscapeDataString(purchaseId), JsonSerializerOptions.Web, ct))?.Status;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* asked again on the next round */ }
            switch (status)
            {
                case "paid":
                    progress?.Report("Payment received — activating this PC…");
                    var activated = await licence.ActivatePurchaseAsync(purchaseId);
                    return activated.Ok ? activated : activated with { Reason = "paid_not_activated:" + activated.Reason };
                case "refunded":
                    return new LicenceResult(false, "refunded");
                case "expired":
                    return new LicenceResult(false, "expired_check_email");
            }
            if (DateTime.UtcNow > giveUp) return new LicenceResult(false, "still_waiting");
            progress?.Report("Waiting for the payment to go through…");
            await Task.Delay(every ?? TimeSpan.FromSeconds(5), ct);
        }
    }

    /// <summary>The billing page of the key's subscription, or why there is none ("no_key", "network", …).</summary>
    public async Task<(string? Url, string? Error)> BillingPageAsync()
    {
        if (LicenceClient.StoredKey() is not { } key) return (null, "no_key");
        var page = await LicenceClient.PostAsync<BillingPage>(Store, "/v1/billing", new { key, deviceId = DeviceIdentity.DeviceId });
        return page == null ? (null, "network") : (page.Url, page.Url == null ? page.Error ?? "not_found" : null);
    }

    private sealed record PurchaseState(string? Status);
    private sealed record BillingPage(string? Url, string? Error);
}
