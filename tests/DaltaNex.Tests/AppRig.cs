/*
 * Builds a full set of app parts for one test, with settings, downloads and paths in fresh folders
 * of its own and licence and store servers that belong to this rig. StartAsync sets the
 * environment variables that point at those servers, then runs Build on the rig's UI thread, so
 * every view model is created there. Hooks that would open pages, copy text or show plans are
 * replaced by lists and a counter that the tests read. TestAccount takes its signed-in state from
 * the cookie jar, so the session the test stores in advance decides the outcome of a sign-in.
 * Dispose stops the UI thread and clears the environment variables before it shuts the servers
 * down.
 */
using DaltaNex.Bridge;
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
using DaltaNex.Services;
using DaltaNex.Services.Licensing;
using DaltaNex.Stubs;

namespace DaltaNex.Tests;

/// <summary>
/// The app's parts joined as App.xaml.cs joins them for a real run, on a UI thread of the test's
/// own, over the TikTok stand-ins, the licence server stand-in (which refuses) and the store
/// stand-in (which stays unpaid).
/// </summary>
internal sealed class AppRig : IDisposable
{
    public LicenceServerStandIn LicenceServer { get; } = new();

    public UiThread Ui { get; } = new();
    /// <summary>
    /// These two offers are the whole catalog that the plan view loads from the store.
    /// </summary>
    public PaymentStandIn Store { get; } = new(new[]
    {
        new PlanOffer("month", "Monthly", "$4.99", "month"), new PlanOffer("life", "Lifetime", "$29.99", "once"),
    });
    public Presentation.AppPaths Paths { get; } = new(TestData.NewFolder());
    /// <summary>
    /// Gathers the log lines of every part, and tests search it to prove that something did or
    /// didn't happen.
    /// </summary>
    public List<string> Log { get; } = new();
    public AppSettingsStore Settings { get; private set; } = null!;
    public ShellViewModel Shell { get; private set; } = null!;
    public ToastViewModel Toasts { get; private set; } = null!;
    public EngineHost Host { get; private set; } = null!;
    public ILicence Licence { get; private set; } = null!;
    public TestAccount Account { get; private set; } = null!;
    public SignInGate Gate { get; private set; } = null!;
    public DownloadsViewModel Downloads { get; private set; } = null!;
    public LibraryViewModel Library { get; private set; } = null!;
    public ICardMarks Marks { get; private set; } = null!;
    public SettingsViewModel SettingsView { get; private set; } = null!;
    public CoverLoader Covers { get; private set; } = null!;
    public DramaSheetViewModel Sheet { get; private set; } = null!;
    public BrowseViewModel Browse { get; private set; } = null!;
    public LatestViewModel Latest { get; private set; } = null!;
    public LinksViewModel Links { get; private set; } = null!;
    public List<DramaHeldEventArgs> Held { get; } = new();
    public PlanViewModel Plan { get; private set; } = null!;
    public AccountViewModel AccountView { get; private set; } = null!;
    public PlayerViewModel Player { get; private set; } = null!;
    public List<string> Opened { get; } = new();
    public List<string> Copied { get; } = new();
    /// <summary>
    /// A field rather than a property, so the SeePlans lambda can increment it in place.
    /// </summary>
    public int PlansShown;

    private AppRig() { }

    /// <summary>Starts the app's parts on the rig's UI thread, over a settings file that <paramref name="settings"/> wrote.</summary>
    public static async Task<AppRig> StartAsync(StandIns tiktok, Func<Presentation.AppSettings, Presentation.AppSettings>? settings = null)
    {
        var rig = new AppRig();
        // The environment variables are set before Build runs, so they are already in place when
        // the parts are created.
        Environment.SetEnvironmentVariable("TSD_LICENCE_SERVER", rig.LicenceServer.Origin);
        Environment.SetEnvironmentVariable("TSD_STORE_SERVER", rig.Store.Origin);
        await rig.Ui.Run(() => { rig.Build(tiktok, settings); return Task.CompletedTask; });
        return rig;
    }

    private void Build(StandIns tiktok, Func<Presentation.AppSettings, Presentation.AppSettings>? settings)
    {
        // List<string> isn't safe for concurrent writers, so each append takes the lock.
        Action<string> log = line => { lock (Log) Log.Add(line); };
        Settings = AppSettingsStore.Load(Paths.SettingsFile, new AppLog(Paths.LogsFolder, 1 << 20));
        // The caller's change is applied once, right after loading and before any part reads
        // Settings.Current, so the player and the shell start from it.
        if (settings is not null) Settings.Update(settings);
        Shell = new ShellViewModel(Settings);
        Toasts = new ToastViewModel();
        Host = EngineHost.Start(Ui, Settings, tiktok.Page, log);
        // Downloads go to a folder of the test's own, never the user's Videos.
        Host.Options.Update(o => o with { SaveFolder = TestData.NewFolder() });
        Account = new TestAccount(tiktok.Page);
        // The licence starts only after the host exists, since the host creates it.
        Licence = Host.StartLicence(Ui);
        Host.DramaHeld += (_, held) => Held.Add(held);
        Gate = new SignInGate(Account, Toasts);
        // CopyText records the text and always reports success.
        Plan = new PlanViewModel(Licence, Toasts, log) { OpenPage = Opened.Add, CopyText = text => { Copied.Add(text); return true; } };
        AccountView = new AccountViewModel(Account, Toasts, Plan, log);
        Downloads = new DownloadsViewModel(Host.Queue, Toasts, log, Gate) { SignIn = Gate.LogIn };
        Library = new LibraryViewModel(Host.Library, Downloads, Toasts, log);
        Marks = new CardMarks(Library, Downloads);
        var prefs = Settings.Current;
        // The player starts from the settings as they stand after the caller's change, with null
        // subtitles read as "", and writes its prefs and the free dramas it takes back through
        // Settings.Update, so tests can read them from Settings.Current.
        Player = new PlayerViewModel(Host.Episodes, () => Task.FromResult(true), null, () => Account.IsSignedIn, log, false,
            new PlayerPrefs(prefs.PlayerVolume, prefs.PlayerMuted, prefs.PlayerRate, prefs.PlayerSubtitles ?? ""),
            p => Settings.Update(s => s with { PlayerVolume = p.Volume, PlayerMuted = p.Muted, PlayerRate = p.Rate, PlayerSubtitles = p.Subtitles }),
            prefs.PlayerFreeDramas, taken => Settings.Update(s => s with { PlayerFreeDramas = taken }))
        {
            SignIn = Account.SignInAsync, SeePlans = () => PlansShown++, FetchAhead = true,
        };
        Sheet = new DramaSheetViewModel(Host.Details, Host.Options, Downloads, Toasts, log) { SignIn = Gate.LogIn };
        SettingsView = new SettingsViewModel(Host.Options, Shell, Settings, Library, Host.Cache, Toasts, "1.0.0")
        {
            ResetApp = () => { Host.ResetSettings(); return Task.CompletedTask; },
        };
        Covers = new CoverLoader(Host.Catalog, log, 12);
        // Browse and Latest share this one SavedLists.
        var lists = new SavedLists(Host.ListsFolder, log);
        Browse = new BrowseViewModel(Host.Catalog, Settings, log, null, null, Gate, lists) { SignIn = Gate.LogIn };
        Latest = new LatestViewModel(Host.Catalog, log, null, lists) { SignIn = Gate.LogIn };
        Links = new LinksViewModel(Host.Catalog, log, Gate)
        {
            DownloadAll = dramas => Downloads.DownloadAllAsync(dramas),
            DownloadVideos = videos => Downloads.DownloadVideosAsync(videos),
            DownloadProfile = profile => Downloads.DownloadProfileAsync(profile),
            SignIn = Gate.LogIn,
        };
    }

    /// <summary>The card a catalog drama of the stand-ins would have.</summary>
    public static DramaCard Card(string id, string title) => new(id, title);

    public void Dispose()
    {
        // The UI thread stops first, then the variables are cleared so a later rig never sees this
        // rig's origins, and then the servers close.
        Ui.Dispose();
        Environment.SetEnvironmentVariable("TSD_LICENCE_SERVER", null);
        Environment.SetEnvironmentVariable("TSD_STORE_SERVER", null);
        LicenceServer.Dispose();
        Store.Dispose();
    }
}

/// <summary>
/// The TikTok account as the app's EngineTikTokAccount keeps it, over the stand-in page: who is
/// signed in is read from the cookie jar, and TikTok's sign-in window is the test's own storing
/// of a session before it signs in.
/// </summary>
internal sealed class TestAccount(StandInPage page) : ITikTokAccount
{
    /// <summary>
    /// Read from the cookie jar on every call rather than cached, so a session stored or cleared
    /// elsewhere shows up at once.
    /// </summary>
    public bool IsSignedIn => CookieStore.IsLoggedIn();

    /// <summary>
    /// Signed in with a saved profile gives that profile, with an empty avatar URL turned into
    /// null; signed in without one gives a blank user; signed out gives null.
    /// </summary>
    public TikTokUser? User => IsSignedIn && ProfileStore.Load() is { } p ? new TikTokUser(p.Nickname, p.UniqueId, p.AvatarUrl.Length > 0 ? p.AvatarUrl : null)
        : IsSignedIn ? new TikTokUser("", "", null) : null;

    public event EventHandler? Changed;
    public event EventHandler? SignedIn;

    /// <summary>
    /// No window is opened: the call succeeds only if a session is already in the cookie jar, and
    /// then the profile is captured and saved. Changed is always raised, but SignedIn only on
    /// success.
    /// </summary>
    public async Task<bool> SignInAsync()
    {
        if (IsSignedIn && await page.CaptureProfileAsync() is { } profile) ProfileStore.Save(profile);
        Changed?.Invoke(this, EventArgs.Empty);
        if (IsSignedIn) SignedIn?.Invoke(this, EventArgs.Empty);
        return IsSignedIn;
    }

    /// <summary>
    /// The wipe goes through the same Maintenance.LogoutAsync as the app, and only Changed is
    /// raised, never SignedIn.
    /// </summary>
    public async Task<bool> SignOutAsync()
    {
        var wiped = await Maintenance.LogoutAsync(page);
        Changed?.Invoke(this, EventArgs.Empty);
        return wiped;
    }
}
