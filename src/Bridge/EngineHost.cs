using DaltaNex.Models;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Library;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Player;
using DaltaNex.Presentation.Settings;
using DaltaNex.Services;
using DaltaNex.Services.Licensing;

namespace DaltaNex.Bridge;

/// <summary>A drama the plan held back: the licence server's reason, the free limit and the drama's title.</summary>
public sealed class DramaHeldEventArgs(string reason, int freeLimit, string title) : EventArgs
{
    /// <summary>"limit" (today's free dramas are used), "offline…" (they couldn't be counted), or a key problem.</summary>
    public string Reason { get; } = reason;
    /// <summary>The free plan's dramas a day.</summary>
    public int FreeLimit { get; } = freeLimit;
    /// <summary>The drama's title.</summary>
    public string Title { get; } = title;
}

/// <summary>
/// The engine (src/Services) behind the view models' services: one download engine, the
/// licence client, and the TikTok page the app hands it.
/// </summary>
public sealed class EngineHost
{
    private readonly DownloadEngine _engine;
    private readonly LicenceClient _licence = new();
    private readonly EngineOptions _options;
    private readonly Action<string> _log;
    private bool _wasLicensed;

    private EngineHost(Presentation.IUiDispatcher ui, ITikTokPage page, Action<string> log)
    {
        _log = log;
        _engine = new DownloadEngine();
        // Nothing downloads before the licence server had its say on the drama.
        _engine.DownloadGate = _licence.CheckDownloadAsync;
        _options = new EngineOptions(_engine);
        var resolver = new Resolver(page);
        Tools = new DownloadTools(log);
        Cache = new CoverCache(CoversFolder);
        var queue = new EngineQueue(_engine, _options, resolver, ui);
        Queue = queue;
        Library = new EngineLibrary(_engine, _options, resolver);
        var catalog = new EngineCatalog(page, resolver, _engine, CoversFolder, log);
        Catalog = catalog;
        Details = catalog;
        Episodes = new EngineEpisodes(_engine, resolver, _licence);
        _engine.DramaBlocked += (dramaId, title, result) =>
        {
            queue.Held(dramaId, result.Reason);
            DramaHeld?.Invoke(this, new DramaHeldEventArgs(result.Reason, result.FreeLimit, title));
        };
    }

    /// <summary>The download engine, for tests that read its state.</summary>
    internal DownloadEngine Engine => _engine;

    /// <summary>The engine's data folder: cookies, settings, tools, logs.</summary>
    public static string DataFolder => AppPaths.DataDir;

    /// <summary>The 1.5.x settings' colours ("Dark" or "Light") when those settings exist; null otherwise.</summary>
    public static string? OldTheme => File.Exists(AppSettings.FilePath) ? AppSettings.Current.Skin : null;

    /// <summary>
    /// Starts the engine on the caller's thread (its queue changes run there) with the saved
    /// options, reaching TikTok through <paramref name="page"/>.
    /// </summary>
    public static EngineHost Start(Presentation.IUiDispatcher ui, Presentation.AppSettingsStore settings, ITikTokPage page, Action<string> log)
    {
        ChildProcessJob.Ending = false;
        CookieStore.CleanupOldProfiles();
        var host = new EngineHost(ui, page, log);
        log($"Engine: saving to {host._engine.OutputRoot}; {host._engine.MaxSeries} dramas × {host._engine.MaxConcurrent} episodes at once.");
        return host;
    }

    /// <summary>The drama catalog.</summary>
    public ICatalogService Catalog { get; }
    /// <summary>The drama dialog's details.</summary>
    public IDramaDetails Details { get; }
    /// <summary>The download options.</summary>
    public IDownloadOptions Options => _options;
    /// <summary>The download queue.</summary>
    public IDownloadQueue Queue { get; }
    /// <summary>The dramas downloaded.</summary>
    public ILibrary Library { get; }
    /// <summary>The cover pictures kept.</summary>
    public IAppCache Cache { get; }
    /// <summary>The player's episodes.</summary>
    public IPlayerEpisodes Episodes { get; }
    /// <summary>yt-dlp and ffmpeg.</summary>
    public DownloadTools Tools { get; }
    /// <summary>Where the listings' first pages are kept.</summary>
    public string ListsFolder => Path.Combine(DataFolder, "lists");

    private static string CoversFolder => Path.Combine(DataFolder, "covers");

    /// <summary>Raised on the engine's thread when the plan held a drama back.</summary>
    public event EventHandler<DramaHeldEventArgs>? DramaHeld;

    /// <summary>
    /// Asks the licence server about this PC and follows its answers: downloads the licence held
    /// back go on when a licence comes, and what it let through is asked again when it goes.
    /// </summary>
    public ILicence StartLicence(Presentation.IUiDispatcher ui)
    {
        var licence = new EngineLicence(_licence, ui);
        licence.Changed += (_, _) =>
        {
            var licensed = _licence.Status.Licensed;
            if (licensed && !_wasLicensed) _engine.ResumeLicenceBlocked();
            if (!licensed && _wasLicensed) _engine.ForgetLicensedEntitlements();
            _wasLicensed = licensed;
        };
        _ = _licence.Start();
        return licence;
    }

    /// <summary>The download options back to their defaults; the save folder stays.</summary>
    public void ResetSettings() => _options.Reset();

    /// <summary>
    /// The app is closing: the unfinished jobs are kept for the next start, the running tools
    /// stop (counted as stopped, not failed), and the previews go.
    /// </summary>
    public void Shutdown()
    {
        QueueStore.Save(_engine.Jobs);
        ChildProcessJob.Ending = true;
        _engine.CancelAll();
        Maintenance.SweepPreviews();
        _log("Engine: shut down; the queue was kept.");
    }

    /// <summary>Last run's unfinished jobs come back paused; how many dramas they are.</summary>
    public int RestoreQueue()
    {
        var saved = QueueStore.Load();
        foreach (var job in saved) _engine.RestorePaused(job.ToJob());
        return saved.Select(s => s.DramaId).Distinct().Count();
    }

    /// <summary>Every paused job goes on.</summary>
    public void ResumeAll() => _engine.ResumeAll();
}
