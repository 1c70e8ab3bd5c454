namespace DaltaNex.Presentation.Licensing;

/// <summary>The licence server's and the store's reason codes, in the user's words.</summary>
public static class LicenceWords
{
    /// <summary>What a refused key, check or purchase means, and what to do.</summary>
    public static string KeyProblem(string reason) => reason switch
    {
        "not_found" => "That key wasn't found. Check it and try again.",
        "revoked" => "That key was turned off. Write to support if you think that's wrong.",
        "expired" => "Your plan has ended. Renew it to download without limits again.",
        "device_moved" or "not_bound_here" => "Your key is active on another PC. Move it here to use it on this one.",
        "needs_reactivate" => "Your key needs activating again on this PC.",
        "cooldown" => "This key was moved lately; it can move again in 7 days.",
        "limit" => "Today's free dramas are used. Upgrade for unlimited downloads.",
        "network" or "offline" => "The licence server couldn't be reached. Check your connection and try again.",
        "rate_limited" => "Too many tries in a row. Wait a minute, then try again.",
        "unavailable" => "Checkout isn't available right now. Try again later.",
        "refunded" => "That purchase was refunded, so it has no key.",
        "still_waiting" => "The payment hasn't come through yet. If you paid, your key is on its way by email.",
        "expired_check_email" => "That checkout ran out. If you paid, your key is on its way by email.",
        "no_key" => "There's no key on this PC.",
        "update_required" => "This version of the app is too old for the licence server. Update the app to go on.",
        _ when reason.StartsWith("paid_not_activated:", StringComparison.Ordinal)
            => "Your payment went through, but this PC couldn't be activated: " + KeyProblem(reason["paid_not_activated:".Length..]),
        _ when reason.StartsWith("offline", StringComparison.Ordinal)
            => "Your plan can't be checked right now. Check your connection and try again.",
        _ => $"The licence server said no ({reason}). Try again, or write to support.",
    };
}
