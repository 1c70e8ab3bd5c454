using DaltaNex.Presentation.Account;
using DaltaNex.Services;

namespace DaltaNex.App.TikTok;

/// <summary>
/// The TikTok account the Presentation layer sees.
///
/// <para>The wording of this is deliberate: <em>account</em>, not <em>session</em>. There is exactly one
/// thing behind it — the cookie jar in <see cref="CookieStore"/>.</para>
///
/// <para>Signing in is a sign-in window; signing out goes through <see cref="Maintenance"/>; and either
/// one triggers a re-read of who's logged in.</para>
/// </summary>
public sealed class EngineTikTokAccount : ITikTokAccount
{
    private readonly TikTokPageHost _page;
    private readonly Func<Task> _showSignInWindow;
    private readonly Action<string>? _log;
    private Task<bool>? _signingIn;
    private bool _signedIn;
    private TikTokUser? _user;

    public EngineTikTokAccount(TikTokPageHost page, Func<Task> showSignInWindow, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(showSignInWindow);

        _page = page;
        _showSignInWindow = showSignInWindow;
        _log = log;
        // The constructor raises nothing, since no handler can be attached yet.
        Read(raise: false);
    }

    public event EventHandler? Changed;
    public event EventHandler? SignedIn;

    public bool IsSignedIn => _signedIn;
    public TikTokUser? User => _signedIn ? _user : null;

    public Task<bool> SignInAsync()
    {
        var signingIn = _signingIn ??= SignInCoreAsync();
        // A window that finished before its first await ran the finally before the task was
        // held, so it is let go here instead.
        if (signingIn.IsCompleted) _signingIn = null;
        return signingIn;
    }

    public async Task<bool> SignOutAsync()
    {
        var wiped = await Maintenance.LogoutAsync(_page);

        _log?.Invoke(wiped
            ? "TikTok: logged out."
            : "TikTok: logged out; the old browser profile was still in use.");

        // Re-read even when the wipe failed, so listeners see whatever state the cookie jar now
        // holds.
        Read();
        return wiped;
    }

    public async Task WarmUpAsync(bool atStart = false)
    {
        // Only asked once someone is signed in.
        if (!CookieStore.IsLoggedIn()) return;

        try
        {
            // At the start the profile is read from the page as it stands; later the page is reloaded
            // and the profile captured afresh.
            TikTokProfile? profile;
            if (atStart)
                profile = await _page.ReadProfileAsync();
            else
            {
                await _page.ReloadAsync();
                profile = await _page.CaptureProfileAsync();
            }
            if (profile is null) return;   // the probe never said who the viewer was — nothing to update
            ProfileStore.Save(profile);
            Read();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Invoke("TikTok: the name and picture couldn't be read (" + ex.GetType().Name + "): " + ex.Message);
        }
    }

    private async Task<bool> SignInCoreAsync()
    {
        try
        {
            await _showSignInWindow();
            Read();

            _log?.Invoke(_signedIn
                ? "TikTok: signed in."
                : "TikTok: the sign-in window closed without a sign-in.");

            if (_signedIn)
            {
                SignedIn?.Invoke(this, EventArgs.Empty);
                // Not awaited: the sign-in result is returned at once, and WarmUpAsync catches and
                // logs its own failures.
                _ = WarmUpAsync();
            }

            return _signedIn;
        }
        finally
        {
            // Cleared even when the window throws, so a failed or abandoned sign-in never blocks
            // the next attempt.
            _signingIn = null;
        }
    }

    /// <summary>Re-reads <see cref="CookieStore"/> + <see cref="ProfileStore"/> and raises
    /// <see cref="Changed"/>. Always raised, even unchanged.</summary>
    private void Read(bool raise = true)
    {
        _signedIn = CookieStore.IsLoggedIn();
        var cached = _signedIn ? ProfileStore.Load() : null;
        // A signed-out or uncached user becomes empty strings rather than null; User still returns
        // null while signed out.
        _user = cached is null
            ? new TikTokUser("", "", null)
            : new TikTokUser(cached.Nickname, cached.UniqueId, cached.AvatarUrl.Length > 0 ? cached.AvatarUrl : null);

        if (raise) Changed?.Invoke(this, EventArgs.Empty);
    }
}
