using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Updates;

/// <summary>The Settings page's updates: the version, the check, the notes and the restart.</summary>
public sealed class UpdatesViewModel : Observable
{
    /// <summary>Where a copy that can't update itself is downloaded.</summary>
    public const string DownloadPage = "https://downloads.example/download/";

    private readonly AppUpdater _updater;
    private readonly ToastViewModel _toasts;
    private readonly TimeProvider _time;
    private readonly Action<bool, DateTimeOffset?> _save;
    private readonly Func<bool> _defer;
    private readonly Action<string> _openPage;
    private bool _asked;

    /// <summary>
    /// Updates through <paramref name="updater"/>; the choices are kept through
    /// <paramref name="save"/>, and a check's result is said in a toast unless
    /// <paramref name="defer"/> says the update prompt speaks for it.
    /// </summary>
    public UpdatesViewModel(AppUpdater updater, ToastViewModel toasts, TimeProvider time, Action<bool, DateTimeOffset?> save,
        Func<bool> defer, Action<string> openPage)
    {
        _updater = updater;
        _toasts = toasts;
        _time = time;
        _save = save;
        _defer = defer;
        _openPage = openPage;
        updater.Changed += (_, _) => OnUpdaterChanged();
    }

    /// <summary>The version line.</summary>
    public string StatusText => _updater.Stage switch
    {
        UpdateStage.Off => $"Version {_updater.Version} · this copy isn't installed, so it doesn't update itself",
        UpdateStage.Checking => $"Version {_updater.Version} · checking for updates…",
        UpdateStage.UpToDate => $"Version {_updater.Version} · up to date",
        UpdateStage.Downloading => $"Downloading version {_updater.NewVersion}… {_updater.Percent} %",
        UpdateStage.Ready => $"Version {_updater.NewVersion} is ready · restart to update",
        UpdateStage.Failed => $"Version {_updater.Version} · couldn't check for updates: {_updater.Problem}",
        _ => $"Version {_updater.Version}" + (_updater.LastCheck is { } last ? " · last checked " + Ago(last) : ""),
    };

    /// <summary>The notes' heading.</summary>
    public string NotesHeader => $"What's new in {_updater.NewVersion}";
    /// <summary>The notes.</summary>
    public string NotesText => _updater.Notes ?? "";
    /// <summary>Whether the notes show.</summary>
    public bool ShowsNotes => _updater.Stage is UpdateStage.Downloading or UpdateStage.Ready && !string.IsNullOrWhiteSpace(_updater.Notes);
    /// <summary>Whether Restart now shows.</summary>
    public bool ShowsRestart => _updater.Stage == UpdateStage.Ready;
    /// <summary>Whether Restart now can be pressed.</summary>
    public bool CanRestart => ShowsRestart;
    /// <summary>Whether Check for updates shows.</summary>
    public bool ShowsCheck => _updater.Stage is not (UpdateStage.Off or UpdateStage.Ready);
    /// <summary>Whether Check for updates can be pressed.</summary>
    public bool CanCheck => _updater.Stage is UpdateStage.Idle or UpdateStage.UpToDate or UpdateStage.Failed;
    /// <summary>Whether the automatic check's switch shows.</summary>
    public bool ShowsAutoCheck => _updater.Stage != UpdateStage.Off;

    /// <summary>Whether updates are looked for at every start; kept.</summary>
    public bool ChecksAutomatically
    {
        get => _updater.ChecksAutomatically;
        set
        {
            if (value == _updater.ChecksAutomatically) return;
            _updater.ChecksAutomatically = value;
            _save(value, _updater.LastCheck);
            Raise(nameof(ChecksAutomatically));
        }
    }

    /// <summary>Looks for an update now; the result is said.</summary>
    public void CheckNow()
    {
        _asked = true;
        _ = _updater.CheckAsync();
    }

    /// <summary>Restarts into the downloaded version.</summary>
    public void RestartNow()
    {
        if (!_updater.Restart()) _toasts.ShowProblem("The update waits for the downloads to finish");
    }

    /// <summary>"Update app": restarts into a downloaded version or looks for one; false when this copy can't update itself.</summary>
    public bool Update()
    {
        switch (_updater.Stage)
        {
            case UpdateStage.Off: return false;
            case UpdateStage.Ready: RestartNow(); return true;
            case UpdateStage.Failed: _openPage(DownloadPage); return true;
            default: CheckNow(); return true;
        }
    }

    private void OnUpdaterChanged()
    {
        if (_updater.Stage is UpdateStage.UpToDate or UpdateStage.Ready or UpdateStage.Failed && _updater.LastCheck is { } last)
            _save(_updater.ChecksAutomatically, last);
        if (_asked && _updater.Stage is UpdateStage.UpToDate or UpdateStage.Failed)
        {
            _asked = false;
            if (!_defer())
            {
                if (_updater.Stage == UpdateStage.UpToDate) _toasts.ShowInfo($"Version {_updater.Version} is the newest");
                else _toasts.ShowProblem("Couldn't check for updates: " + _updater.Problem, "Download page", () => _openPage(DownloadPage));
            }
        }
        Raise(nameof(StatusText), nameof(NotesHeader), nameof(NotesText), nameof(ShowsNotes), nameof(ShowsRestart), nameof(CanRestart),
              nameof(ShowsCheck), nameof(CanCheck), nameof(ShowsAutoCheck));
    }

    private string Ago(DateTimeOffset when)
    {
        var ago = _time.GetUtcNow() - when;
        return ago < TimeSpan.FromMinutes(1) ? "just now"
             : ago < TimeSpan.FromHours(1) ? Units.Count((int)ago.TotalMinutes, "minute") + " ago"
             : ago < TimeSpan.FromDays(1) ? Units.Count((int)ago.TotalHours, "hour") + " ago"
             : Units.Count((int)ago.TotalDays, "day") + " ago";
    }
}

/// <summary>The prompt that offers a downloaded update: restart now, or later (it then goes in when the app quits).</summary>
public sealed class UpdatePromptViewModel : Observable
{
    private readonly AppUpdater _updater;
    private string? _offered;

    /// <summary>The prompt for <paramref name="updater"/>'s downloads.</summary>
    public UpdatePromptViewModel(AppUpdater updater)
    {
        _updater = updater;
        updater.Changed += (_, _) =>
        {
            if (updater.Stage == UpdateStage.Ready && updater.NewVersion != _offered)
            {
                _offered = updater.NewVersion;
                IsOpen = true;
            }
        };
    }

    private bool _isOpen;
    /// <summary>Whether the prompt shows.</summary>
    public bool IsOpen { get => _isOpen; private set => Set(ref _isOpen, value); }

    private bool _isUpdating;
    /// <summary>Whether the restart into the new version is under way.</summary>
    public bool IsUpdating { get => _isUpdating; private set => Set(ref _isUpdating, value); }

    /// <summary>The prompt's words.</summary>
    public string Text => $"Version {_updater.NewVersion} is ready. Restart to update, or it goes in when you close the app.";

    /// <summary>Restart now; false when the restart has to wait (downloads are running).</summary>
    public bool Accept()
    {
        IsUpdating = true;
        if (_updater.Restart()) return true;
        IsUpdating = false;
        return false;
    }

    /// <summary>Not now: the update goes in when the app quits.</summary>
    public void Later() => IsOpen = false;
}
