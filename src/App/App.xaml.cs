using System.Reflection;
using System.Windows.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using DaltaNex.App.Platform;
using DaltaNex.App.Platform.Updates;
using DaltaNex.App.TikTok;
using DaltaNex.Bridge;
using DaltaNex.FakeServices;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Diagnostics;
using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Drama;
using DaltaNex.Presentation.Library;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Player;
using DaltaNex.Presentation.Settings;
using DaltaNex.Presentation.Shell;
using DaltaNex.Presentation.Updates;
using UiDispatcher = DaltaNex.App.Platform.DispatcherQueueUiDispatcher;

namespace DaltaNex.App;

public partial class App : Microsoft.UI.Xaml.Application
{
    private MainWindow? _window;
    private ITikTokAccount? _tiktok;
    private IAppCache? _cache;
    private ILibrary? _library;

    public App()
    {
        Log = new AppLog(Paths.LogsFolder, 1024 * 1024);
        UnhandledException += (_, e) => Log.Crash("UI thread", e.Exception, Version);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Only real exceptions reach the crash log; any other thrown object is not logged.
            if (e.ExceptionObject is Exception ex)
            {
                Log.Crash("background thread", ex, Version);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error($"A background task failed and nobody waited for it: {e.Exception}");
            // Marking the exception observed keeps an unawaited task's failure from escalating
            // after it has been logged.
            e.SetObserved();
        };
        InitializeComponent();
    }

    public static new App Current => (App)Microsoft.UI.Xaml.Application.Current;

    /// <summary>The app's version: the informational version without its build
    /// metadata, else the assembly's version, else the 0.0.0 placeholder.</summary>
    public static string Version { get; } = typeof(App)
        .Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion.Split('+')[0]
        ?? typeof(App).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    public AppPaths Paths { get; } = new(EngineHost.DataFolder);
    public AppLog Log { get; }
    public AppSettingsStore Settings { get; private set; } = null!;
    /// <summary>The window's thread, for every ViewModel that must touch the UI.</summary>
    public IUiDispatcher Ui { get; private set; } = null!;
    public ShellViewModel Shell { get; private set; } = null!;
    public ToastViewModel Toasts { get; private set; } = null!;
    /// <summary>The engine itself, in a real run; null in a Sample run.</summary>
    public EngineHost? Engine { get; private set; }
    /// <summary>The drama catalog: the engine's in a real run, the sample's in a
    /// Sample run.</summary>
    public ICatalogService Catalog { get; private set; } = null!;
    /// <summary>The ✓/↓ corner marks, shared by every page.</summary>
    public ICardMarks Marks { get; private set; } = null!;
    /// <summary>The cover loader, shared per run.</summary>
    public CoverLoader Covers { get; private set; } = null!;
    public BrowseViewModel Browse { get; private set; } = null!;
    public RankingViewModel Ranking { get; private set; } = null!;
    public LatestViewModel Latest { get; private set; } = null!;
    public LinksViewModel Links { get; private set; } = null!;
    public DownloadsViewModel Downloads { get; private set; } = null!;
    public LibraryViewModel Library { get; private set; } = null!;
    public IDownloadOptions DownloadSettings { get; private set; } = null!;
    public DramaSheetViewModel Sheet { get; private set; } = null!;
    public PlayerViewModel Player { get; private set; } = null!;
    public SettingsViewModel SettingsView { get; private set; } = null!;
    public AccountViewModel Account { get; private set; } = null!;
    /// <summary>The plan: owned by the app, so a licence check is already
    /// running before anyone opens the Active page.</summary>
    public PlanViewModel Plan { get; private set; } = null!;
    public SignInGate Gate { get; private set; } = null!;
    /// <summary>The window's TikTok page host; null in a Sample run.</summary>
    public TikTokPageHost? Page { get; private set; }
    public UpdatesViewModel Updates { get; private set; } = null!;
    public UpdatePromptViewModel UpdatePrompt { get; private set; } = null!;
    /// <summary>The player's video decoder: FFmpeg unless the command line picks another.</summary>
    public VideoDecoder Decoder { get; private set; } = VideoDecoder.FFmpeg;
    /// <summary>The one updater: off until launch creates the real one.</summary>
    public AppUpdater Updater { get; private set; } = AppUpdater.Off(AppUpdates.Version);

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        AppLog log = Log;
        log.Info($"DaltaNex {Version} starting{(Program.SampleMode ? " with the sample dramas" : "")}.");

        // This must be read before Load, which writes the file; read afterwards it would always
        // exist and no install would count as new.
        bool isNewInstall = !File.Exists(Paths.SettingsFile); // before Load, which writes the file
        Settings = AppSettingsStore.Load(Paths.SettingsFile, log);
        // One-off: a new real install takes over a 1.5.x Light theme. Not in a Sample run.
        if (isNewInstall && !Program.SampleMode && EngineHost.OldTheme == "Light")
        {
            Settings.Update(s => s with { Theme = ThemeMode.Light });
            log.Info("Settings: 1.5.x's Light theme came over.");
        }
        UiDispatcher dispatcher = new(DispatcherQueue.GetForCurrentThread());
        Ui = dispatcher;
        Shell = new ShellViewModel(Settings);
        Toasts = new ToastViewModel();

        ICatalogService catalog;
        IDramaDetails sheetDetails;
        IDownloadQueue queue;
        ILibrary library;
        IAppCache cache;
        ITikTokAccount tiktok;
        ILicence licence;
        if (Program.SampleMode)
        {
            FakeCatalog fake = new();
            catalog = fake; sheetDetails = fake; // the fake answers both APIs over one sheet
            DownloadSettings = new FakeDownloadOptions();
            queue = new FakeDownloadQueue();
            library = new FakeLibrary();
            cache = new FakeAppCache();
            tiktok = new FakeTikTokAccount(true);
            // TSD_SAMPLE_PLAN picks the sample's plan for the tour.
            licence = FakeLicence.ForTour(Environment.GetEnvironmentVariable("TSD_SAMPLE_PLAN"));
        }
        else
        {
            // The one TikTok page: the engine's fetches and the dialog's
            // page share it.
            Page = new TikTokPageHost();
            // Engine is set in the same statement so that every later step, and the Player's
            // episode source, sees the real engine.
            EngineHost engine = Engine = EngineHost.Start(dispatcher, Settings, Page, log.Info);
            catalog = engine.Catalog;
            sheetDetails = engine.Details;
            DownloadSettings = engine.Options;
            queue = engine.Queue;
            library = engine.Library;
            cache = engine.Cache;
            tiktok = new EngineTikTokAccount(Page, ShowSignInWindowAsync, log.Info);
            // Started before Shell's first render, so the plan's answer is on its way from the start.
            licence = engine.StartLicence(dispatcher);
            // A drama that no longer fits today's free downloads: a held card and one
            // toast, never a failure.
            engine.DramaHeld += (_, held) => DramaHeld(held);
        }
        Catalog = catalog;
        _tiktok = tiktok;
        _cache = cache;
        _library = library;
        Gate = new SignInGate(tiktok, Toasts);
        // The plan menu's actions are the app's.
        Plan = new PlanViewModel(licence, Toasts, log.Info);
        Plan.CopyText = ClipboardText.TryCopy;
        Plan.UpdateApp = UpdateApp;
        Plan.OpenPage = url => Launch.Link(url);
        // Downloads is created after the plan, so these callbacks tolerate a null view model
        // should the plan call them first.
        Plan.DownloadsRunning = () => Downloads?.GoingCount > 0;
        Plan.PauseDownloads = () => Downloads?.PauseGoing() ?? Array.Empty<string>();
        Plan.ResumeDownloads = dramas => Downloads?.ResumeDramas(dramas);
        Plan.ShowAccount = OpenAccount;
        Account = new AccountViewModel(tiktok, Toasts, Plan, log.Info);
        Downloads = new DownloadsViewModel(queue, Toasts, log.Info, Gate)
        {
            OpenFolder = (folder, opened) => Launch.Folder(folder, opened),
            SignIn = Gate.LogIn,
            SeePlans = SeePlans,
            OutOfFree = () => Account.Open(AccountOpening.Keys)
        };
        Library = new LibraryViewModel(library, Downloads, Toasts, log.Info)
        {
            OpenFolder = (folder, opened) => Launch.Folder(folder, opened),
            Play = item => PlayFromLibraryAsync(item)
        };
        Marks = new CardMarks(Library, Downloads);
        Sheet = new DramaSheetViewModel(sheetDetails, DownloadSettings, Downloads, Toasts, log.Info)
        {
            Play = _ => PlayFromDialogAsync(),
            OpenOnTikTok = OpenOnTikTok,
            SignIn = Gate.LogIn,
            FreePlanHint = FreePlanHint
        };
        Decoder = VideoDecoders.FromCommandLine(Environment.GetCommandLineArgs()) ?? VideoDecoder.FFmpeg;
        AppSettings saved = Settings.Current; // the player's own remembered prefs seed it
        Player = new PlayerViewModel(
            Engine?.Episodes ?? (IPlayerEpisodes)new FakePlayerEpisodes(),
            Codecs.HasHevcDecoderAsync,
            null,
            // At the open, not earlier: an account read at Init's time isn't settled yet.
            () => tiktok.IsSignedIn,
            log.Info,
            Decoder == VideoDecoder.Windows,
            new PlayerPrefs(saved.PlayerVolume, saved.PlayerMuted, saved.PlayerRate, saved.PlayerSubtitles ?? ""),
            prefs => Settings.Update(s => s with
            {
                PlayerVolume = prefs.Volume, PlayerMuted = prefs.Muted, PlayerRate = prefs.Rate,
                PlayerSubtitles = prefs.Subtitles
            }),
            saved.PlayerFreeDramas,
            taken => Settings.Update(s => s with { PlayerFreeDramas = taken }))
        {
            SignIn = tiktok.SignInAsync,
            SeePlans = SeePlans,
            EnterKey = () => Account.Open(AccountOpening.Key),
            // Prefetch the next episodes while watching.
            FetchAhead = true
        };
        // Closing the player refreshes the dialog's free-plan hint.
        Player.PropertyChanged += (_, e) =>
        {
            // Only the change to closed refreshes the hint, because watching may have used one of
            // today's free dramas.
            if (e.PropertyName == nameof(Player.IsOpen) && !Player.IsOpen)
            {
                Sheet.RefreshHint();
            }
        };
        SettingsView = new SettingsViewModel(DownloadSettings, Shell, Settings, Library, cache, Toasts, Version)
        {
            ResetApp = ResetAsync,
            ReportBug = () => BugReporter.ReportAsync(),
            OpenLicences = () => Launch.TextFile(
                Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"), "the licence notices")
        };
        // 12 covers in flight.
        Covers = new CoverLoader(Catalog, log.Info, 12);
        // The saved-lists store sits in the engine's lists folder; the Sample wires none.
        SavedLists? lists = Engine is not null ? new SavedLists(Engine.ListsFolder, log.Info) : null;
        Browse = new BrowseViewModel(Catalog, Settings, log.Info, null, null, Gate, lists)
        {
            SignIn = Gate.LogIn
        };
        Ranking = new RankingViewModel(Catalog, log.Info, null, lists)
        {
            SignIn = Gate.LogIn
        };
        Latest = new LatestViewModel(Catalog, log.Info, null, lists)
        {
            SignIn = Gate.LogIn
        };
        Links = new LinksViewModel(Catalog, log.Info, Gate)
        {
            DownloadAll = dramas => Downloads.DownloadAllAsync(dramas),
            DownloadVideos = videos => Downloads.DownloadVideosAsync(videos),
            DownloadProfile = profile => Downloads.DownloadProfileAsync(profile),
            // The Profiles tab's plan-aware intro: on the free plan a whole profile
            // counts as one of today's free dramas.
            ProfilePlanNote = () =>
            {
                LicenceFacts? facts = licence.Facts;
                // The note shows only once the licence has been checked and found unlicensed;
                // before the check, or on a paid plan, there is no note.
                return facts is { Checked: true, Licensed: false }
                    ? $"Free plan: a whole profile counts as 1 of today's {facts.FreeLimit} free dramas."
                    : null;
            },
            SignIn = Gate.LogIn
        };
        // The Links page follows the plan.
        licence.Changed += (_, _) => Links.PlanChanged();
        // The shell starts from the current count, and the handler below keeps it in step with
        // every later change.
        Shell.ActiveDownloads = Downloads.ActiveCount;
        // ActiveCount is a live count
        Downloads.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Downloads.ActiveCount))
            {
                Shell.ActiveDownloads = Downloads.ActiveCount;
            }
        };
        // The updater is told whether any download is transferring and is given a graceful close,
        // so an update can wait for downloads and shut the window properly.
        Updater = AppUpdates.Create(Program.SampleMode, () => Downloads.TransferringCount > 0,
            () => _window?.CloseGracefullyAsync(), log);
        Updater.Restore(Settings.Current.CheckUpdatesAutomatically, Settings.Current.LastUpdateCheck);
        UpdatePrompt = new UpdatePromptViewModel(Updater);
        Updates = new UpdatesViewModel(
            Updater, Toasts, TimeProvider.System,
            (automatic, lastCheck) => Settings.Update(s => s with { CheckUpdatesAutomatically = automatic, LastUpdateCheck = lastCheck }),
            defer: () => UpdatePrompt.IsOpen || UpdatePrompt.IsUpdating,
            openPage: url => Launch.Link(url));
        _window = new MainWindow(Shell, Settings);
        _window.Activate();
        if (Page is { } page)
        {
            // The first load's a whole site: after the window is up, so its create never
            // blocks the window's appearance.
            _ = page.StartAsync();
        }
        SingleInstance.AnotherLaunch += (_, _) =>
            _window.DispatcherQueue.TryEnqueue(_window.BringToFront);
        Updater.Start();
        // A leftover older install is removed quietly in the background.
        if (!Program.SampleMode && InstallerHooks.LooksInstalled(AppContext.BaseDirectory, File.Exists))
        {
            // The removal runs on a pool thread with a 90-second limit, so it never delays launch.
            _ = Task.Run(() => OldInstall.RemoveQuietly(TimeSpan.FromSeconds(90), log.Info));
        }
        _ = Library.ActivateAsync();
        if (Engine is { } host)
        {
            // Restoring the queue and starting the tools is queued behind the launch, so both run
            // after the window has appeared instead of delaying it.
            DispatcherQueue.GetForCurrentThread().TryEnqueue(() =>
            {
                RestoreQueue(host);
                _ = StartToolsAsync(host.Tools);
            });
            if (tiktok is EngineTikTokAccount real)
            {
                _ = WarmUpAsync(real);
            }
        }
    }

    /// <summary>The download tools: resolve-or-download off the startup path,
    /// then bring yt-dlp up to its latest release once.</summary>
    private static async Task StartToolsAsync(DownloadTools tools)
    {
        if (await tools.EnsureAsync())
        {
            await tools.FetchLatestYtDlpAsync();
        }
    }

    /// <summary>Warms up a signed-in account soon after start: when the Browse page is
    /// showing, its cards load first (waiting at most 30 s), so the two fetches don't
    /// compete.</summary>
    private async Task WarmUpAsync(EngineTikTokAccount account)
    {
        if (!account.IsSignedIn)
        {
            return;
        }
        // The warm-up waits for Browse's first cards only when Browse is showing, and for at most
        // 30 seconds, so a feed that never loads cannot hold it up.
        await Task.WhenAny(Shell.CurrentPage == "browse" ? Browse.Feed.EnsureLoadedAsync() : Task.CompletedTask,
            Task.Delay(TimeSpan.FromSeconds(30)));
        await account.WarmUpAsync(true);
    }

    /// <summary>TikTok's own sign-in, in its own window over the main one;
    /// the main window comes back to the front afterwards.</summary>
    private async Task ShowSignInWindowAsync()
    {
        if (_window is null)
        {
            return;
        }
        SignInWindow dialog = new(_window.Handle, _window.ContentTheme);
        await dialog.ShowAsync();
        _window.BringToFront();
    }

    /// <summary>Signs out, restores the settings, and clears the cover images: the
    /// Appearance tab's Reset app (confirmed there first).</summary>
    private async Task ResetAsync()
    {
        // Sign-out is awaited before anything is cleared, so a failed sign-out leaves the settings
        // and cache untouched.
        await _tiktok!.SignOutAsync();
        _cache!.Clear();
        AppSettings defaults = new();
        Browse.ResetFilters();
        // The theme immediately, not after a restart; the rest with that restart
        Shell.Theme = defaults.Theme;
        // The window placement and the last page survive the reset; every other setting returns to
        // its default.
        Settings.Update(s => defaults with { Window = s.Window, LastPage = s.LastPage });
        // A real run's download options live with the engine, so the engine resets them;
        // a Sample run keeps only its save folder.
        if (Engine is { } engine)
        {
            engine.ResetSettings();
        }
        else
        {
            // Only the save folder is kept, so downloads still go where the user chose.
            DownloadSettings.Update(current => new DownloadOptions { SaveFolder = current.SaveFolder });
        }
        Log.Info("Settings: DaltaNex was reset.");
        Toasts.Show("DaltaNex was reset");
    }

    /// <summary>Finishes and disposes the updater when the app quits.</summary>
    internal void FinishUpdates() { Updater.FinishOnQuit(); Updater.Dispose(); }

    /// <summary>Update app: <see cref="UpdatesViewModel.Update"/> handles it where it
    /// can; otherwise the download page opens in the browser.</summary>
    private void UpdateApp()
    {
        if (!Updates.Update())
        {
            Launch.Link("https://downloads.example/download/");
        }
    }

    /// <summary>The account panel: on the account itself, or on the plans.</summary>
    public void OpenAccount() => Account.Open(AccountOpening.ShowMine);
    public void SeePlans() => Account.Open(AccountOpening.Plans);

    /// <summary>Shut the engine down from <see cref="MainWindow"/> (its Closed).</summary>
    public void ShutdownEngine() { try { Engine?.Shutdown(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { Log.Warn("The engine's shutdown failed: " + ex.Message); } }

    /// <summary>A drama was held back: one toast. The catalog's "limit" means today's
    /// free dramas are used, "offline…" that the free count couldn't be checked, and any
    /// other reason is a key problem.</summary>
    private void DramaHeld(DramaHeldEventArgs held)
    {
        if (held.Reason == "limit")
        {
            Toasts.ShowProblem($"Today's {held.FreeLimit} free dramas are used · {held.Title} waits in Active", "See plans", SeePlans);
            return;
        }
        // Any reason beginning with "offline" counts here, so variants of the offline reason share
        // one toast with a retry.
        if (held.Reason.StartsWith("offline", StringComparison.Ordinal))
        {
            Toasts.ShowProblem("Free · today's free count can't be checked while offline",
                "Try again", () => Plan.RunAsync(AccountAction.Refresh));
            return;
        }
        Toasts.ShowProblem(LicenceWords.KeyProblem(held.Reason));
    }

    /// <summary>Opens the drama dialog, from any page.</summary>
    public void OpenDrama(DramaCard drama) => Sheet.OpenAsync(drama);

    /// <summary>▼ on a card: the drama's quick download.</summary>
    public void QuickDownload(DramaCard drama) => Downloads.QuickAsync(drama);

    /// <summary>Last run's unfinished downloads come back paused; one toast offers to
    /// resume them all.</summary>
    private void RestoreQueue(EngineHost engine)
    {
        int resumed = engine.RestoreQueue();
        // Nothing came back from last run, so no toast is shown.
        if (resumed == 0)
        {
            return;
        }
        Toasts.Show($"{Units.Count(resumed, "drama")} from last time {(resumed == 1 ? "is" : "are")} paused",
            "Resume all", () =>
            {
                // Resume all checks again when pressed, because the plan or the sign-in state may
                // have changed since the toast appeared.
                if (Downloads.AllowsResume())
                {
                    engine.ResumeAll();
                }
            });
    }

    private void OpenOnTikTok(DramaCard drama)
    {
        if (Program.SampleMode)
        {
            Toasts.ShowInfo("Open on TikTok works with real dramas, not the sample"); // the Sample's own voice
            return;
        }
        // The drama's first episode on TikTok's site
        if (Launch.Link("https://www.tiktok.com/shortdrama/episode/" + Uri.EscapeDataString(drama.Id) + "/1"))
        {
            Toasts.Show("Opened " + drama.Title + " on TikTok in your browser");
        }
    }

    /// <summary>▶ from the dialog: the episodes already on this PC play from disk,
    /// the rest stream.</summary>
    private async Task PlayFromDialogAsync()
    {
        string id = Sheet.Card.Id;
        int from = Sheet.PlayFrom;
        LibraryItem? item = Library.ItemOf(id);
        EpisodeFiles files = item is not null ? await _library!.EpisodeFilesAsync(item) : EpisodeFiles.None;
        // The dialog can close or switch to another drama while the library read is awaited, so
        // the id is checked again; playing now would open the wrong drama or one nobody asked for.
        if (!Sheet.IsOpen || Sheet.Card.Id != id)
        {
            return; // the dialog changed under the await
        }
        // Only a folder of separate episode files plays from disk: a merged copy is one file for
        // the whole drama, so it streams instead, and an empty folder leaves nothing local.
        IReadOnlyDictionary<int, string>? local = files.Merged || files.Files.Count == 0 ? null : files.Files; // a folder
        // The episode count covers the highest of the sheet's list and the highest local episode,
        // and is never below 1; with 40 listed and episode 42 on disk it is 42.
        int count = Math.Max(1, Math.Max(Sheet.Episodes.Count, local?.Keys.Max() ?? 0));
        await Player.OpenAsync(new PlayRequest(id, Sheet.Title, Sheet.CoverUrl, count, from)
        {
            Hue = Sheet.Hue,
            LocalFiles = local,
            StreamMissing = true
        });
    }

    /// <summary>▶ by double-click on a Library card: that drama's own copy, merged
    /// or the episodes it has here. A drama with nothing here can't play at all.</summary>
    private async Task PlayFromLibraryAsync(LibraryItem item)
    {
        EpisodeFiles files = await _library!.EpisodeFilesAsync(item);
        // A drama with no files on this PC cannot stream from here, so it stops at one toast.
        if (files.Files.Count == 0)
        {
            Toasts.ShowProblem("This drama has no episode on this PC to play.");
            return;
        }
        // A merged copy is one file, so it plays as a single episode; otherwise the last episode
        // is the larger of the library's count and the highest file, so 30 listed with episode 31
        // on disk gives 31.
        int lastEp = files.Merged ? 1 : Math.Max(item.Episodes, files.Files.Keys.Max());
        // Playback starts at the lowest episode on disk, so a folder holding only episodes 5 to 9
        // opens on 5.
        await Player.OpenAsync(new PlayRequest(item.DramaId, item.Title, item.CoverUrl, lastEp, files.Files.Keys.Min())
        {
            Hue = item.Hue,
            LocalFiles = files.Files,
            Merged = files.Merged
        });
    }

    /// <summary>The dialog's free plan's notice: whether watching uses one of today's
    /// free dramas; none for a downloaded drama or one already taken.</summary>
    private string? FreePlanHint(string dramaId)
    {
        AccountRowModel? row = Account.Row;
        // There is no notice without an account row that shows the meter, for a drama already
        // downloaded, or for one the player has already counted as free today.
        if (row is null || !row.ShowsMeter ||
            Library.IsDownloaded(dramaId) || Player.TookFree(dramaId))
        {
            return null;
        }
        // At or above the limit the notice says the free dramas are used; with a limit of 3 and 3
        // used, that is "Today's 3 free dramas are used".
        return row.MeterUsed >= row.FreeLimit
            ? $"Today's {row.FreeLimit} free dramas are used"
            : $"Uses 1 of today's {row.FreeLimit} free dramas";
    }
}
