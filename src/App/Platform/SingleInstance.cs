using Microsoft.Windows.AppLifecycle;

namespace DaltaNex.App.Platform;

/// <summary>One copy of the app at a time: a second launch hands over to the first and ends.</summary>
public static class SingleInstance
{
    private const string Key = "DaltaNex.App.Main";

    /// <summary>Raised in the running copy when another launch handed over to it.</summary>
    public static event EventHandler? AnotherLaunch;

    /// <summary>
    /// True when a copy is already running: this launch's activation went to it, and this one
    /// should end. Otherwise this copy registers as the one, and hears later launches.
    /// </summary>
    public static bool HandOffToRunningApp()
    {
        var main = AppInstance.FindOrRegisterForKey(Key);
        if (main.IsCurrent)
        {
            main.Activated += (_, _) => AnotherLaunch?.Invoke(null, EventArgs.Empty);
            return false;
        }
        // The hand-over is waited for here, before WinUI starts, on a thread of its own.
        var args = AppInstance.GetCurrent().GetActivatedEventArgs();
        Task.Run(() => main.RedirectActivationToAsync(args).AsTask()).Wait();
        return true;
    }
}
