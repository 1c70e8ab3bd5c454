using System.Net.Http.Json;
using System.Text.Json;

namespace DaltaNex.Services.Licensing;

/// <summary>The licence as the server last told it, for this PC.</summary>
public sealed record LicenceStatus
{
    /// <summary>The server has answered (or been found unreachable) at least once.</summary>
    public bool Checked { get; init; }
    /// <summary>A paid plan is active on this PC.</summary>
    public bool Licensed { get; init; }
    /// <summary>A key is activated on this PC (it may have expired or moved).</summary>
    public bool HasKey { get; init; }
    /// <summary>The key with its middle hidden, "ABCD…WXYZ"; "" without one.</summary>
    public string KeyMasked { get; init; } = "";
    /// <summary>Plan id: "life", "life3", "month", "year", "day"; "" on the free plan.</summary>
    public string Plan { get; init; } = "";
    /// <summary>Why the key doesn't license this PC ("expired", "device_moved", …), or the last refusal; "" when none.</summary>
    public string Reason { get; init; } = "";
    /// <summary>When the key may move to another PC again (UTC), after a move.</summary>
    public DateTime? CooldownUntil { get; init; }
    /// <summary>The server couldn't be reached at the last try.</summary>
    public bool Offline { get; init; }
    /// <summary>New dramas a day on the free plan.</summary>
    public int FreeLimit { get; init; } = LicenceClient.DefaultFreeLimit;
    /// <summary>Free dramas used today.</summary>
    public int FreeUsedToday { get; init; }

    /// <summary>The plan's name as the user reads it.</summary>
    public string PlanName => Plan switch
    {
        "life" => "Lifetime",
        "life3" => "Lifetime · 3 PCs",
        "month" => "Monthly",
        "year" => "Yearly",
        "day" => "Day pass",
        _ => "Free plan",
    };

    /// <summary>This PC's name, as the plan shows it.</summary>
    public string DeviceLabel => DeviceIdentity.DeviceLabel;
}

/// <summary>The outcome of a key action: <paramref name="Reason"/> says why it failed.</summary>
public sealed record LicenceResult(bool Ok, string Reason, DateTime? CooldownUntil = null);

/// <summary>
/// The licence client. One online check at start, then the server is asked before each drama's
/// first download and for every key action; the server alone decides. Its address is the
/// TSD_LICENCE_SERVER setting; without one, or when it can't be reached, nothing is licensed and
/// downloads wait with "offline".
/// </summary>
public sealed class LicenceClient
{
    /// <summary>Free dramas a day until the server says otherwise.</summary>
    public const int DefaultFreeLimit = 2;

    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string KeyFile => Path.Combine(CookieStore.DataDir, "licence.json");

    private readonly object _sync = new();
    private SynchronizationContext? _context;
    private DateOnly _day;
    // Dramas the server let through today: asked again, they take no second free slot.
    private readonly Dictionary<string, GateResult> _allowedToday = new();

    /// <summary>The latest status.</summary>
    public LicenceStatus Status { get; private set; } = new();

    /// <summary>The status changed; raised on the context <see cref="Start"/> was called on.</summary>
    public event EventHandler? Changed;

    private static string? Server => Environment.GetEnvironmentVariable("TSD_LICENCE_SERVER");

    /// <summary>Runs the one online check at start; <see cref="Changed"/> follows on the caller's context.</summary>
    public Task Start()
    {
        _context = SynchronizationContext.Current;
        return RefreshAsync();
    }

    /// <summary>Asks the server for this PC's licence again.</summary>
    public async Task RefreshAsync()
    {
        var key = StoredKey();
        var reply = await PostAsync<CheckReply>(Server, "/v1/check", new { deviceId = DeviceIdentity.DeviceId, key });
        Set(reply == null
            ? Status with { Checked = true, Licensed = false, Offline = true }
            : new LicenceStatus
            {
                Checked = true, Licensed = reply.Licensed, HasKey = key != null, KeyMasked = Mask(key), Plan = reply.Plan ?? "",
                Reason = reply.Reason ?? "", CooldownUntil = reply.CooldownUntil, FreeLimit = reply.FreeLimit, FreeUsedToday = reply.FreeUsed,
            });
    }

    /// <summary>
    /// Whether a drama may start downloading: licensed, a free slot, or why not ("limit",
    /// "offline" when the server can't be reached, or a key problem). A drama let through today
    /// is let through again without taking another free slot.
    /// </summary>
    public async Task<GateResult> CheckDownloadAsync(string dramaId)
    {
        lock (_sync)
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            if (today != _day) { _allowedToday.Clear(); _day = today; }
            if (_allowedToday.TryGetValue(dramaId, out var earlier)) return earlier;
        }
        var reply = await PostAsync<GateReply>(Server, "/v1/gate", new { deviceId = DeviceIdentity.DeviceId, key = StoredKey(), dramaId });
        if (reply == null)
        {
            Set(Status with { Offline = true });
            return new GateResult(false, false, "offline", Status.FreeUsedToday, Status.FreeLimit);
        }
        var result = new GateResult(reply.Allowed, reply.Licensed, reply.Reason ?? "", reply.FreeUsed, reply.FreeLimit);
        if (result.Allowed) lock (_sync) _allowedToday[dramaId] = result;
        Set(Status with { Offline = false, FreeUsedToday = reply.FreeUsed, FreeLimit = reply.FreeLimit });
        return result;
    }

    /// <summary>Activates <paramref name="key"/> on this PC; on success it is kept and the licence re-checked.</summary>
    public Task<LicenceResult> ActivateAsync(string key)
    {
        key = key.Trim();
        return key.Length == 0
            ? Task.FromResult(Refused(new LicenceResult(false, "not_found")))
            : KeyActionAsync("/v1/activate", new { key, deviceId = DeviceIdentity.DeviceId, deviceLabel = DeviceIdentity.DeviceLabel }, key);
    }

    /// <summary>Activates the key a paid purchase was issued, as the server looks it up.</summary>
    internal Task<LicenceResult> ActivatePurchaseAsync(string purchaseId)
        => KeyActionAsync("/v1/activate", new { purchaseId, deviceId = DeviceIdentity.DeviceId, deviceLabel = DeviceIdentity.DeviceLabel }, null);

    /// <summary>Binds this PC's key to it again (after "device_moved", "needs_reactivate", "not_bound_here").</summary>
    public Task<LicenceResult> ReactivateAsync()
        => StoredKey() is { } key
            ? KeyActionAsync("/v1/reactivate", new { key, deviceId = DeviceIdentity.DeviceId, deviceLabel = DeviceIdentity.DeviceLabel }, key)
            : Task.FromResult(Refused(new LicenceResult(false, "not_found")));

    /// <summary>
    /// Moves the key off this PC so it can be activated on another; this PC goes back to the free
    /// plan. A key the server no longer binds here is forgotten here too.
    /// </summary>
    public async Task<LicenceResult> DeactivateAsync()
    {
        if (StoredKey() is not { } key) return Refused(new LicenceResult(false, "not_found"));
        var reply = await PostAsync<ActionReply>(Server, "/v1/deactivate", new { key, deviceId = DeviceIdentity.DeviceId });
        if (reply == null) return Refused(new LicenceResult(false, "network"));
        if (reply.Ok || reply.Reason is "not_found" or "not_bound_here" or "revoked")
        {
            ForgetKey();
            await RefreshAsync();
        }
        var result = new LicenceResult(reply.Ok, reply.Reason ?? "", reply.CooldownUntil);
        return reply.Ok ? result : Refused(result);
    }

    private async Task<LicenceResult> KeyActionAsync(string path, object body, string? key)
    {
        var reply = await PostAsync<ActionReply>(Server, path, body);
        if (reply == null) return Refused(new LicenceResult(false, "network"));
        if (!reply.Ok) return Refused(new LicenceResult(false, reply.Reason ?? "not_found", reply.CooldownUntil));
        // The server's key: the one sent, or the one a purchase was issued.
        if ((reply.Key ?? key) is { } kept)
            try { File.WriteAllText(KeyFile, JsonSerializer.Serialize(new StoredLicence(kept))); } catch { }
        await RefreshAsync();
        return new LicenceResult(true, "", reply.CooldownUntil);
    }

    /// <summary>Records a refusal in the status, so it says why, and passes it on.</summary>
    private LicenceResult Refused(LicenceResult result)
    {
        Set(Status with { Reason = result.Reason, CooldownUntil = result.CooldownUntil ?? Status.CooldownUntil, Offline = result.Reason == "network" });
        return result;
    }

    private void Set(LicenceStatus status)
    {
        if (status == Status) return;
        // What the licence let through goes with it; what the free plan let through stays.
        if (Status.Licensed && !status.Licensed)
            lock (_sync)
                foreach (var id in _allowedToday.Where(kv => kv.Value.Licensed).Select(kv => kv.Key).ToList())
                    _allowedToday.Remove(id);
        Status = status;
        if (_context == null) Changed?.Invoke(this, EventArgs.Empty);
        else _context.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
    }

    /// <summary>The key activated on this PC, or null.</summary>
    internal static string? StoredKey()
    {
        try
        {
            return File.Exists(KeyFile) ? JsonSerializer.Deserialize<StoredLicence>(File.ReadAllText(KeyFile))?.Key : null;
        }
        catch { return null; }
    }

    private static void ForgetKey()
    {
        try { File.Delete(KeyFile); } catch { }
    }

    private static string Mask(string? key)
        => key == null ? "" : key.Length <= 8 ? new string('•', key.Length) : key[..4] + "…" + key[^4..];

    /// <summary>POSTs JSON to the server; the reply, or null when it can't be reached or fails.</summary>
    internal static async Task<T?> PostAsync<T>(string? server, string path, object body) where T : class
    {
        if (string.IsNullOrWhiteSpace(server)) return null;
        try
        {
            using var resp = await Http.PostAsJsonAsync(server.TrimEnd('/') + path, body, JsonSerializerOptions.Web);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web) : null;
        }
        catch { return null; }
    }

    private sealed record StoredLicence(string Key);
    private sealed record CheckReply(bool Licensed, string? Plan, string? Reason, DateTime? CooldownUntil, int FreeLimit, int FreeUsed);
    private sealed record GateReply(bool Allowed, bool Licensed, string? Reason, int FreeUsed, int FreeLimit);
    private sealed record ActionReply(bool Ok, string? Reason, DateTime? CooldownUntil, string? Key);
}
