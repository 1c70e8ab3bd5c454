namespace DaltaNex.Presentation.Account;

/// <summary>Who is signed in to TikTok: a name, a handle and a picture.</summary>
public sealed record TikTokUser(string Name, string Handle, string? AvatarUrl);

/// <summary>The TikTok account the app searches and downloads with.</summary>
public interface ITikTokAccount
{
    /// <summary>Whether a TikTok session is stored.</summary>
    bool IsSignedIn { get; }

    /// <summary>Who is signed in; null when nobody is.</summary>
    TikTokUser? User { get; }

    /// <summary>Raised whenever the account was read again, changed or not.</summary>
    event EventHandler? Changed;

    /// <summary>Raised when a sign-in succeeded.</summary>
    event EventHandler? SignedIn;

    /// <summary>TikTok's own sign-in; true when someone is signed in afterwards.</summary>
    Task<bool> SignInAsync();

    /// <summary>Forgets the session; true when nothing of it is left behind.</summary>
    Task<bool> SignOutAsync();
}
