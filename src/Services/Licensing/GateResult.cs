namespace DaltaNex.Services.Licensing;

/// <summary>
/// The licence's answer before a drama's first download.
/// </summary>
/// <param name="Allowed">The drama may be downloaded.</param>
/// <param name="Licensed">A paid plan allows it (false: a free-plan slot).</param>
/// <param name="Reason">Why not, when refused: "limit", "offline", "offline_…" or a key problem; "" when allowed.</param>
/// <param name="FreeUsed">Free dramas used today.</param>
/// <param name="FreeLimit">Free dramas a day.</param>
public sealed record GateResult(bool Allowed, bool Licensed, string Reason, int FreeUsed, int FreeLimit);
