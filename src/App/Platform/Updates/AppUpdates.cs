using System.Reflection;
using DaltaNex.Presentation.Diagnostics;
using DaltaNex.Presentation.Updates;
using Velopack;

namespace DaltaNex.App.Platform.Updates;

/// <summary>
/// The app's updates through Velopack, from the feed the TSD_UPDATE_FEED setting names (the
/// product's release feed when unset). A copy that isn't installed, or the sample run, doesn't update.
/// </summary>
public sealed class AppUpdates : AppUpdater
{
    private const string DefaultFeed = "https://downloads.example/releases/";

    private readonly UpdateManager _manager;
    private readonly Func<bool> _transferring;
    private readonly Func<Task?> _closeGracefully;
    private readonly AppLog _log;
    private UpdateInfo? _found;
    private bool _restarting;

    private AppUpdates(UpdateManager manager, Func<bool> transferring, Func<Task?> closeGracefully, AppLog log) : base(Version)
    {
        _manager = manager;
        _transferring = transferring;
        _closeGracefully = closeGracefully;
        _log = log;
    }

    /// <summary>The running version.</summary>
    public static string Version { get; } = typeof(AppUpdates).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// The updater for this run: Velopack's in an installed copy, otherwise the one that is off.
    /// <paramref name="transferring"/> holds a restart back while downloads run, and
    /// <paramref name="closeGracefully"/> closes the window before it.
    /// </summary>
    public static AppUpdater Create(bool sample, Func<bool> transferring, Func<Task?> closeGracefully, AppLog log)
    {
        if (sample) return Off(Version);
        try
        {
            var feed = Environment.GetEnvironmentVariable("TSD_UPDATE_FEED") is { Length: > 0 } set ? set : DefaultFeed;
            var manager = new UpdateManager(feed);
            return manager.IsInstalled ? new AppUpdates(manager, transferring, closeGracefully, log) : Off(Version);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Warn("Updates: off, the updater couldn't start: " + ex.Message);
            return Off(Version);
        }
    }

    /// <inheritdoc/>
    protected override async Task<(string Version, string? Notes)?> FindAsync()
    {
        _found = await _manager.CheckForUpdatesAsync();
        if (_found is null) return null;
        _log.Info($"Updates: version {_found.TargetFullRelease.Version} is out.");
        return (_found.TargetFullRelease.Version.ToString(), _found.TargetFullRelease.NotesMarkdown);
    }

    /// <inheritdoc/>
    protected override Task DownloadAsync(Action<int> percent) => _manager.DownloadUpdatesAsync(_found!, percent);

    /// <inheritdoc/>
    public override bool Restart()
    {
        if (_found is null || Stage != UpdateStage.Ready || _transferring()) return false;
        _restarting = true;
        _ = RestartAsync();
        return true;
    }

    private async Task RestartAsync()
    {
        if (_closeGracefully() is { } closing) await closing;
        _log.Info($"Updates: restarting into version {_found!.TargetFullRelease.Version}.");
        _manager.ApplyUpdatesAndRestart(_found.TargetFullRelease);
    }

    /// <inheritdoc/>
    public override void FinishOnQuit()
    {
        if (_found is null || Stage != UpdateStage.Ready || _restarting) return;
        _log.Info($"Updates: version {_found.TargetFullRelease.Version} goes in as the app quits.");
        _manager.WaitExitThenApplyUpdates(_found.TargetFullRelease, silent: true, restart: false);
    }
}
