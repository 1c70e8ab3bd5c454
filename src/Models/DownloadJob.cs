using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DaltaNex.Models;

public enum DownloadStatus { Queued, Downloading, Merging, Done, Error, Canceled, Paused }
/// <summary>Episode = one downloaded episode file. Merge = one merged file produced from the
/// episode files. Convert = an H.264 conversion.</summary>
public enum JobKind { Episode, Merge, Convert }

/// <summary>One unit of work: one episode of one drama, or a merge/convert job.</summary>
public sealed class DownloadJob : INotifyPropertyChanged
{
    /// <summary>
    /// Internal so the queue can cancel a single job; null while no run owns it.
    /// </summary>
    internal CancellationTokenSource? Cts;

    /// <summary>Set when a pause stopped the running job, so it ends paused rather than cancelled.</summary>
    internal bool PauseAsked;

    public required string DramaId { get; init; }
    public required string DramaName { get; init; }
    public required int Number { get; init; }
    public required string EpisodeId { get; init; }

    /// <summary>An all-digit id of 6 to 25 characters.</summary>
    public static bool IsValidId(string? id) => id is { Length: >= 6 and <= 25 } && id.All(char.IsAsciiDigit);
    public string? CoverUrl { get; init; }
    public int DramaNumVideos { get; init; }
    public long DramaNumWatched { get; init; }
    public long DramaCreateTime { get; init; }

    /// <summary>Transport codec: "auto"/"h264"/"hevc".</summary>
    public string Codec { get => _codec; init => _codec = value; }
    private string _codec = "auto";

    /// <summary>Save-restore rehydration only.</summary>
    internal void RestoreCodec(string codec) { _codec = codec; }

    public JobKind Kind { get; init; } = JobKind.Episode;
    public string Title => Kind switch { JobKind.Merge => DramaName + " · Merge", JobKind.Convert => DramaName + " · Convert to H.264", _ => $"{DramaName} · EP {Number:00}" };

    private string _actualQuality = "";
    /// <summary>The tier actually secured (see <see cref="TierFor"/>), or "" when unknown.</summary>
    public string ActualQuality
    {
        get => _actualQuality;
        set { if (_actualQuality != value) { _actualQuality = value; OnChanged(); OnChanged(nameof(QualityNote)); } }
    }
    /// <summary>Display note (e.g. "540p (1080p n/a)"); empty while nothing resolved yet.</summary>
    public string QualityNote
    {
        get
        {
            if (_actualQuality.Length == 0) return "";
            var want = Quality;
            // "best" or an empty request matches any tier, so no "n/a" suffix is appended.
            return (want is "best" or "" || _actualQuality == Quality) ? _actualQuality : _actualQuality + " (" + Quality + " n/a)";
        }
    }

    /// <summary>Tier label from the shorter side of the video.</summary>
    public static string TierFor(int width, int height)
    {
        var m = Math.Min(width, height);
        // Thresholds sit below the nominal sizes so slightly cropped encodes keep their tier, e.g.
        // 1080x1920 gives "1080p" and 704x1280 gives "720p"; below 340 the raw side is shown, e.g.
        // "240p".
        return m >= 1000 ? "1080p" : m >= 700 ? "720p" : m >= 500 ? "540p" : m >= 340 ? "360p" : m + "p";
    }

    private DownloadStatus _status = DownloadStatus.Queued;
    public DownloadStatus Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                // Every derived flag is raised here because they all read Status and have no
                // setters of their own.
                OnChanged(); OnChanged(nameof(IsActive)); OnChanged(nameof(CanCancel)); OnChanged(nameof(CanRetry)); OnChanged(nameof(IsDone)); OnChanged(nameof(StatusColorKey));
            }
        }
    }

    private double _progress;
    /// <summary>Notifies only when the value moves by more than 0.05.</summary>
    public double Progress
    {
        get => _progress;
        set { if (Math.Abs(_progress - value) > 0.05) { _progress = value; OnChanged(); } }
    }

    private string _statusText = "Queued";
    public string StatusText { get => _statusText; set { if (_statusText != value) { _statusText = value; OnChanged(); } } }

    private string _speed = "";
    public string Speed { get => _speed; set { if (_speed != value) { _speed = value; OnChanged(); } } }

    private string _eta = "";
    public string Eta { get => _eta; set { if (_eta != value) { _eta = value; OnChanged(); } } }

    public string? OutputPath { get; set; }
    public string Desc { get; init; } = "";
    public bool BlockedByLicence { get; set; }
    public string Quality { get; init; } = "best";

    public string SubLangs { get; init; } = "";
    public string DramaLanguage { get; init; } = "";

    public bool IsActive => Status is DownloadStatus.Downloading or DownloadStatus.Merging;
    public bool CanCancel => Status is DownloadStatus.Queued or DownloadStatus.Downloading or DownloadStatus.Merging or DownloadStatus.Paused;
    public bool CanRetry => Status is DownloadStatus.Error or DownloadStatus.Canceled;
    public bool IsDone => Status == DownloadStatus.Done;
    /// <summary>Badge color resource key per state.</summary>
    public string StatusColorKey => Status switch
    {
        DownloadStatus.Done => "Good",
        DownloadStatus.Error => "Accent",
        DownloadStatus.Canceled => "InkFaint",
        _ => "InkSoft"
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
