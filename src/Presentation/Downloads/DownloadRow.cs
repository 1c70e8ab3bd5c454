using DaltaNex.Presentation.Discover;

namespace DaltaNex.Presentation.Downloads;

/// <summary>Which rows the Downloads page lists; the order is the tabs'.</summary>
public enum DownloadFilter { All = 0, Active = 1, Done = 2, Failed = 3 }

/// <summary>One drama's row on the Downloads page; it changes in place as the drama goes on.</summary>
public sealed class DownloadRow : Observable
{
    /// <summary>A row for the drama <paramref name="entry"/> is about.</summary>
    public DownloadRow(QueueEntry entry)
    {
        DramaId = entry.DramaId;
        Hue = CardModel.HueOf(entry.DramaId);
        Entry = entry;
        Show(entry);
    }

    /// <summary>The queue's entry the row shows.</summary>
    public QueueEntry Entry { get; private set; }
    /// <summary>The drama's id.</summary>
    public string DramaId { get; }
    /// <summary>The placeholder's hue.</summary>
    public int Hue { get; }

    private string? _coverUrl;
    /// <summary>The cover's address.</summary>
    public string? CoverUrl { get => _coverUrl; private set => Set(ref _coverUrl, value); }
    private string _title = "";
    /// <summary>The drama's title.</summary>
    public string Title { get => _title; private set => Set(ref _title, value); }
    private string _quality = "";
    /// <summary>The quality asked for.</summary>
    public string Quality { get => _quality; private set => Set(ref _quality, value); }
    private string _sub = "";
    /// <summary>The status line.</summary>
    public string Sub { get => _sub; private set => Set(ref _sub, value); }
    private Tone _subTone;
    /// <summary>How the status line reads.</summary>
    public Tone SubTone { get => _subTone; private set => Set(ref _subTone, value); }
    private double _percent;
    /// <summary>How far it is, 0 to 100.</summary>
    public double Percent { get => _percent; private set => Set(ref _percent, value); }
    private bool _barDimmed;
    /// <summary>Whether the bar stands still (paused or held).</summary>
    public bool BarDimmed { get => _barDimmed; private set => Set(ref _barDimmed, value); }
    private bool _showBar;
    /// <summary>Whether the bar shows.</summary>
    public bool ShowBar { get => _showBar; private set => Set(ref _showBar, value); }
    private bool _isRunning;
    /// <summary>Whether it transfers now.</summary>
    public bool IsRunning { get => _isRunning; private set => Set(ref _isRunning, value); }
    private bool _showMinutesLeft;
    /// <summary>Whether the time left shows.</summary>
    public bool ShowMinutesLeft { get => _showMinutesLeft; private set => Set(ref _showMinutesLeft, value); }
    private string _speed = "";
    /// <summary>Its speed, e.g. "1.2 MB/s".</summary>
    public string Speed { get => _speed; private set => Set(ref _speed, value); }
    private string _minutesLeft = "";
    /// <summary>Its time left, e.g. "3 min left".</summary>
    public string MinutesLeft { get => _minutesLeft; private set => Set(ref _minutesLeft, value); }
    private string _openFolderLabel = "";
    /// <summary>The folder button's name.</summary>
    public string OpenFolderLabel { get => _openFolderLabel; private set => Set(ref _openFolderLabel, value); }
    private bool _canOpenFolder;
    /// <summary>Whether its folder exists to open.</summary>
    public bool CanOpenFolder { get => _canOpenFolder; private set => Set(ref _canOpenFolder, value); }
    private string _actionName = "";
    /// <summary>The action button's name for a screen reader.</summary>
    public string ActionName { get => _actionName; private set => Set(ref _actionName, value); }
    private bool _showAction;
    /// <summary>Whether the action button shows.</summary>
    public bool ShowAction { get => _showAction; private set => Set(ref _showAction, value); }
    private bool _showsRetryIcon;
    /// <summary>Whether the action is a retry.</summary>
    public bool ShowsRetryIcon { get => _showsRetryIcon; private set => Set(ref _showsRetryIcon, value); }
    private string _actionLabel = "";
    /// <summary>The action button's text.</summary>
    public string ActionLabel { get => _actionLabel; private set => Set(ref _actionLabel, value); }
    private string _pauseLabel = "";
    /// <summary>The pause button's name.</summary>
    public string PauseLabel { get => _pauseLabel; private set => Set(ref _pauseLabel, value); }
    private bool _showPause;
    /// <summary>Whether the pause button shows.</summary>
    public bool ShowPause { get => _showPause; private set => Set(ref _showPause, value); }
    private bool _isPaused;
    /// <summary>Whether it is paused (the button resumes).</summary>
    public bool IsPaused { get => _isPaused; private set => Set(ref _isPaused, value); }
    private string _removeLabel = "";
    /// <summary>The remove button's name.</summary>
    public string RemoveLabel { get => _removeLabel; private set => Set(ref _removeLabel, value); }

    /// <summary>What the row's action does.</summary>
    public RowAction Action { get; private set; }

    /// <summary>Which tab the row belongs to besides All.</summary>
    public DownloadFilter Tab { get; private set; }

    /// <summary>Shows the entry as it is now.</summary>
    public void Show(QueueEntry e)
    {
        Entry = e;
        CoverUrl = e.CoverUrl;
        Title = e.Title;
        Quality = e.Quality;
        var finished = e.Done == e.Total && e.Total > 0;
        var failed = !finished && !e.IsGoing && e.Paused == 0 && (e.Failed > 0 || e.Held > 0);
        Tab = finished ? DownloadFilter.Done : failed && e.Held == 0 ? DownloadFilter.Failed : DownloadFilter.Active;
        var episodes = e.IsTask ? "" : $"{e.Done} of {Units.Count(e.Total, "episode")}";
        (Sub, SubTone) =
            finished ? (e.IsTask ? e.Status : $"Done · {Units.Count(e.Total, "episode")}", Tone.Accent)
            : e.Held > 0 && !e.IsGoing ? (HeldText(e), Tone.Danger)
            : failed ? (e.IsTask ? e.Problem ?? "Failed" : $"{e.Failed} of {Units.Count(e.Total, "episode")} failed · {e.Problem}", Tone.Danger)
            : e.Paused > 0 && !e.IsGoing ? ("Paused · " + episodes, Tone.Plain)
            : e.Running > 0 ? (e.IsTask ? e.Status : episodes + " · " + e.Status, Tone.Plain)
            : (e.IsTask ? "Waiting…" : "Waiting · " + episodes, Tone.Plain);
        Percent = Math.Clamp(e.Percent, 0, 100);
        ShowBar = !finished && !failed;
        IsPaused = e.Paused > 0 && !e.IsGoing;
        BarDimmed = IsPaused || e.Held > 0 && !e.IsGoing;
        IsRunning = e.Running > 0 && e.BytesPerSecond > 0;
        Speed = IsRunning ? Units.Size(e.BytesPerSecond) + "/s" : "";
        ShowMinutesLeft = e.Running > 0 && e.Left is not null;
        MinutesLeft = e.Left is { } left ? (left.TotalMinutes < 1 ? "under 1 min left" : $"{Math.Ceiling(left.TotalMinutes):0} min left") : "";
        CanOpenFolder = e.Folder is { } folder && Directory.Exists(folder);
        OpenFolderLabel = "Open the folder of " + e.Title;
        Action = e.Held > 0 && !e.IsGoing
            ? e.HeldReason == "limit" ? RowAction.SeePlans : e.HeldReason?.StartsWith("offline", StringComparison.Ordinal) != false ? RowAction.Retry : RowAction.FixKey
            : failed && !e.IsTask ? RowAction.Retry : RowAction.None;
        ShowAction = Action != RowAction.None;
        ShowsRetryIcon = Action == RowAction.Retry;
        ActionLabel = Action switch { RowAction.SeePlans => "See plans", RowAction.FixKey => "Your key", RowAction.Retry => "Retry", _ => "" };
        ActionName = Action == RowAction.None ? "" : $"{ActionLabel}: {e.Title}";
        ShowPause = !e.IsTask && (e.IsGoing || IsPaused);
        PauseLabel = (IsPaused ? "Resume " : "Pause ") + e.Title;
        RemoveLabel = "Remove " + e.Title;
    }

    private static string HeldText(QueueEntry e) => e.HeldReason switch
    {
        "limit" => "Today's free dramas are used · waits for your plan",
        { } reason when reason.StartsWith("offline", StringComparison.Ordinal) => "Your plan can't be checked while offline",
        { } reason => Licensing.LicenceWords.KeyProblem(reason),
        null => "Waits for your plan",
    };
}

/// <summary>What a row's action button does.</summary>
public enum RowAction { None, Retry, SeePlans, FixKey }
