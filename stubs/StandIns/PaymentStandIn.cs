// Stand-in for the store that sells plans, for tests: it lists the plans the test hands it,
// opens checkouts, and answers that a purchase is unpaid until the test itself calls MarkPaid.
// It issues no keys. The TSD_STORE_SERVER setting points the engine's Purchases at it.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using DaltaNex.Services.Licensing;

namespace DaltaNex.Stubs;

/// <summary>The payment stand-in.</summary>
public sealed class PaymentStandIn(IReadOnlyList<PlanOffer> plans) : LoopbackServer
{
    private readonly ConcurrentDictionary<string, string> _purchases = new();

    /// <summary>The test's own call: the purchase has been paid.</summary>
    public void MarkPaid(string purchaseId) => _purchases[purchaseId] = "paid";

    protected override void Route(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var path = req.Url!.AbsolutePath;
        if (path == "/v1/plans") Json(resp, plans);
        else if (path == "/v1/checkout")
        {
            using var body = JsonDocument.Parse(req.InputStream);
            var plan = body.RootElement.GetProperty("plan").GetString();
            if (plans.All(p => p.Id != plan)) { resp.StatusCode = 503; return; }
            var id = Guid.NewGuid().ToString("N");
            _purchases[id] = "pending";
            Json(resp, new { url = $"{Origin}/pay/{id}", purchaseId = id });
        }
        else if (path.StartsWith("/v1/purchases/") && _purchases.TryGetValue(path["/v1/purchases/".Length..], out var status))
            Json(resp, new { status });
        else if (path == "/v1/billing") Json(resp, new { error = "not_found" });
        else if (path.StartsWith("/pay/") && _purchases.ContainsKey(path["/pay/".Length..]))
            Write(resp, Encoding.UTF8.GetBytes("<!DOCTYPE html><html><body>Checkout</body></html>"), "text/html; charset=utf-8");
        else resp.StatusCode = 404;
    }
}
