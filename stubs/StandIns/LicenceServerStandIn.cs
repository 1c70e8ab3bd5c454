// Stand-in for the product's licence server, for tests: it refuses everything. No key activates,
// re-activates or moves, no drama gets a free slot ("limit"), and this PC is never licensed. The
// TSD_LICENCE_SERVER setting points the engine's LicenceClient at it.
using System.Net;

namespace DaltaNex.Stubs;

/// <summary>The licence server stand-in.</summary>
public sealed class LicenceServerStandIn(int freeLimit = 2) : LoopbackServer
{
    protected override void Route(HttpListenerRequest req, HttpListenerResponse resp)
    {
        switch (req.Url!.AbsolutePath)
        {
            case "/v1/check":
                Json(resp, new { licensed = false, reason = "", freeLimit, freeUsed = freeLimit });
                break;
            case "/v1/gate":
                Json(resp, new { allowed = false, licensed = false, reason = "limit", freeUsed = freeLimit, freeLimit });
                break;
            case "/v1/activate" or "/v1/reactivate" or "/v1/deactivate":
                Json(resp, new { ok = false, reason = "not_found" });
                break;
            default:
                resp.StatusCode = 404;
                break;
        }
    }
}
