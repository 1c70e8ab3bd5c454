using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// The one TikTok page the engine reaches TikTok through: a browser page in the app that carries
/// the signed-in session. The app's page host implements it; calls take turns on the one page.
/// </summary>
public interface ITikTokPage
{
    /// storeRegion value that the page resolves itself from the logged-in account.
    const string AutoStoreRegion = "auto";

    /// <summary>GET a TikTok URL from inside the page, with its cookies. The body, or "".</summary>
    Task<string> FetchAsync(string url, CancellationToken ct = default);

    /// <summary>
    /// GET a /api/drama/* endpoint with the web client's parameters; a storeRegion of
    /// <see cref="AutoStoreRegion"/> is resolved from the account. The body, or "".
    /// </summary>
    Task<string> DramaApiAsync(string path, IReadOnlyDictionary<string, string> query, CancellationToken ct = default);

    /// <summary>Load a video or share URL and read the drama id from where it lands; (null, url) when none.</summary>
    Task<(string? DramaId, string FinalUrl)> NavResolveVideoAsync(string url, CancellationToken ct = default);

    /// <summary>The drama a video belongs to, or null; <paramref name="fullUrl"/> is the link it came from, if any.</summary>
    Task<string?> VideoToDramaIdAsync(string videoId, string? fullUrl, CancellationToken ct = default);

    /// <summary>Every drama on a creator's profile, newest first; empty when none or on failure.</summary>
    Task<List<CartDrama>> ScanProfileAsync(string handle, IProgress<string>? log = null, CancellationToken ct = default);

    /// <summary>The signed-in account as the page shows it, or null.</summary>
    Task<TikTokProfile?> CaptureProfileAsync(CancellationToken ct = default);

    /// <summary>Reload the TikTok home page.</summary>
    Task ReloadAsync();

    /// <summary>Drop the page's cookies and shut it down; every call fails until <see cref="EndSignOut"/>.</summary>
    Task SignOutAndShutdownAsync();

    /// <summary>Let the page start again after a sign-out.</summary>
    void EndSignOut();
}
