using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Account;

/// <summary>The pages' shared "Log in": one sign-in at a time, its outcome said in a toast.</summary>
public sealed class SignInGate(ITikTokAccount account, ToastViewModel toasts)
{
    private Task<bool>? _running;

    /// <summary>The account it signs in to.</summary>
    public ITikTokAccount Account => account;

    /// <summary>Starts TikTok's sign-in, unless one is already open.</summary>
    public void LogIn() => _ = LogInAsync();

    /// <summary>Signs in and says how it went; true when someone is signed in.</summary>
    public Task<bool> LogInAsync() => _running is { IsCompleted: false } running ? running : _running = RunAsync();

    private async Task<bool> RunAsync()
    {
        var signedIn = await account.SignInAsync();
        if (signedIn)
            toasts.Show(account.User is { Handle.Length: > 0 } user ? $"Logged in to TikTok as @{user.Handle}" : "Logged in to TikTok");
        else
            toasts.ShowProblem("You're not logged in to TikTok", "Log in", LogIn);
        return signedIn;
    }
}
