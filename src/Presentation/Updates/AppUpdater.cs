namespace DaltaNex.Presentation.Updates;

/// <summary>Where an update is.</summary>
public enum UpdateStage { Off, Idle, Checking, UpToDate, Downloading, Ready, Failed }

/// <summary>
/// The app's own updates: looks for a newer version, downloads it, and puts it in place at a
/// restart or when the app quits. <see cref="Off"/> is the one that never updates.
/// </summary>
public abstract class AppUpdater : IDisposable
{
    // The thread the updater was made on (the window's): Changed is raised there.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    /// <summary>An updater for the app at <paramref name="version"/>.</summary>
    protected AppUpdater(string version) => Version = version;

    /// <summary>The running version.</summary>
    public string Version { get; }

    /// <summary>The updater that does nothing: the app isn't installed, or it is the sample run.</summary>
    public static AppUpdater Off(string version) => new OffUpdater(version);

    /// <summary>Raised after anything below changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Where the update is.</summary>
    public UpdateStage Stage { get; private set; } = UpdateStage.Idle;
    /// <summary>The version found, once one is.</summary>
    public string? NewVersion { get; private set; }
    /// <summary>What the version found brings.</summary>
    public string? Notes { get; private set; }
    /// <summary>How far its download is, 0 to 100.</summary>
    public int Percent { get; private set; }
    /// <summary>Why the last check failed.</summary>
    public string? Problem { get; private set; }
    /// <summary>Whether a check runs at every start.</summary>
    public bool ChecksAutomatically { get; set; } = true;
    /// <summary>When the last check finished.</summary>
    public DateTimeOffset? LastCheck { get; private set; }

    /// <summary>Takes the saved choices: check at start or not, and when the last check was.</summary>
    public void Restore(bool automatic, DateTimeOffset? lastCheck)
    {
        ChecksAutomatically = automatic;
        LastCheck = lastCheck;
    }

    /// <summary>The app is up: checks now when it checks automatically.</summary>
    public void Start()
    {
        if (ChecksAutomatically && Stage == UpdateStage.Idle) _ = CheckAsync();
    }

    /// <summary>Looks for a newer version and downloads it.</summary>
    public async Task CheckAsync()
    {
        if (Stage is UpdateStage.Off or UpdateStage.Checking or UpdateStage.Downloading or UpdateStage.Ready) return;
        Move(UpdateStage.Checking);
        try
        {
            var found = await FindAsync();
            LastCheck = DateTimeOffset.Now;
            if (found is null)
            {
                Move(UpdateStage.UpToDate);
                return;
            }
            NewVersion = found.Value.Version;
            Notes = found.Value.Notes;
            Move(UpdateStage.Downloading);
            // The download reports off the window's thread.
            await DownloadAsync(percent => Post(() => { Percent = percent; Changed?.Invoke(this, EventArgs.Empty); }));
            Move(UpdateStage.Ready);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Problem = ex.Message;
            Move(UpdateStage.Failed);
        }
    }

    /// <summary>Puts the downloaded version in place and starts it; false when that can't happen now.</summary>
    public abstract bool Restart();

    /// <summary>The app is quitting: a downloaded version goes in place after it.</summary>
    public abstract void FinishOnQuit();

    /// <summary>Lets go of what it holds.</summary>
    public virtual void Dispose() => GC.SuppressFinalize(this);

    /// <summary>The newer version and its notes; null when this one is the newest.</summary>
    protected abstract Task<(string Version, string? Notes)?> FindAsync();

    /// <summary>Downloads the version found, saying how far it is.</summary>
    protected abstract Task DownloadAsync(Action<int> percent);

    /// <summary>Moves to <paramref name="stage"/> and says so.</summary>
    protected void Move(UpdateStage stage)
    {
        Stage = stage;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Post(Action action)
    {
        if (_context is null) action();
        else _context.Post(_ => action(), null);
    }

    private sealed class OffUpdater : AppUpdater
    {
        public OffUpdater(string version) : base(version) => Move(UpdateStage.Off);
        public override bool Restart() => false;
        public override void FinishOnQuit() { }
        protected override Task<(string Version, string? Notes)?> FindAsync() => Task.FromResult<(string, string?)?>(null);
        protected override Task DownloadAsync(Action<int> percent) => Task.CompletedTask;
    }
}

/// <summary>Tells the installer's calls of the app from a normal start.</summary>
public static class InstallerHooks
{
    /// <summary>The arguments the installer starts the app with to let it react to an install, update or removal.</summary>
    private const string HookPrefix = "--veloapp-";

    /// <summary>Whether this start is the installer's call: one of its arguments, in an installed copy.</summary>
    public static bool ShouldRun(string[] args, string baseDir, Func<string, bool> fileExists)
        => args.Any(a => a.StartsWith(HookPrefix, StringComparison.OrdinalIgnoreCase)) && LooksInstalled(baseDir, fileExists);

    /// <summary>Whether the app runs from an installed copy: its installer's Update.exe sits one folder up.</summary>
    public static bool LooksInstalled(string baseDir, Func<string, bool> fileExists)
        => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(baseDir)) is { } root && fileExists(Path.Combine(root, "Update.exe"));
}
