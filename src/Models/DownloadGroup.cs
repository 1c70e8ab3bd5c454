using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DaltaNex.Models;

/// <summary>One queue group: a series' episode jobs, or a merge. Every job's PropertyChanged
/// recomputes the aggregates.</summary>
public sealed class DownloadGroup : INotifyPropertyChanged
{
    public string DramaId { get; }
    public string Name { get; }
    public string? CoverUrl { get; }
    public List<DownloadJob> Jobs { get; } = new();
    private string _status = "QUEUED";

    public DownloadGroup(DownloadJob first)
    {
        DramaId = first.DramaId;
        Name = first.DramaName;
        CoverUrl = first.CoverUrl;
    }
    /// <summary>
    /// Each job is hooked exactly once here; adding the same job twice would double its handler and
    /// list it twice in Jobs.
    /// </summary>
    public void Add(DownloadJob job)
    {
        Jobs.Add(job);
        // Any change to any job property triggers a full recompute of every aggregate, so the cost
        // grows with the number of jobs.
        job.PropertyChanged += (_, _) => Recompute();
        Recompute();
    }

    private double _progress;
    /// <summary>Notifies only when the value moves by more than 0.05.</summary>
    public double Progress
    {
        get => _progress;
        // Changes of 0.05 or less are swallowed, so the stored value can lag the true average by
        // up to 0.05.
        set { if (Math.Abs(_progress - value) > 0.05) { _progress = value; OnChanged(); } }
    }
    public int Total => Jobs.Count;
    public int Completed => Jobs.Count(j => j.Status == DownloadStatus.Done);
    public bool HasCover => !string.IsNullOrEmpty(CoverUrl);
    /// <summary>True when no job is an episode download (merge/convert rows).</summary>
    private bool LibraryOnly => Jobs.Count > 0 && Jobs.All(j => j.Kind != JobKind.Episode);

    /// <summary>Non-episode rows read Jobs[0].StatusText, episode rows read
    /// "{Completed}/{Total} episodes".</summary>
    public string EpisodesText => LibraryOnly ? (Jobs[0].StatusText is {Length: > 0} t ? t : "Working") : $"{Completed}/{Total} episodes";
    /// <summary>The episodes' distinct actual tiers, "1080p" or a "1080p-360p" range, with
    /// " (720p n/a)" appended when the requested tier is not among them. Empty while nothing
    /// resolved yet.</summary>
    public string QualitySummary
    {
        get
        {
            // Ordering by Rank puts the lowest tier first, so a mixed set reads "360p-1080p";
            // unknown labels such as "300p" rank 0 and sort first.
            var tiers = Jobs.Select(j => j.ActualQuality).Where(q => q.Length > 0)
                .Distinct().OrderBy(Rank).ToList();
            if (tiers.Count == 0) return "";
            var range = tiers.Count == 1 ? tiers[0] : tiers[0] + "-" + tiers[^1];
            // The requested tier is taken from the first episode job only; merge and convert jobs
            // are ignored.
            var want = Jobs.FirstOrDefault(j => j.Kind == JobKind.Episode)?.Quality ?? "";
            // "best"/"" requests match anything.
            return (want is "" or "best" || tiers.Contains(want)) ? range : range + " (" + want + " n/a)";
        }
    }
    private static int Rank(string tier) => tier switch  // low → high
    {
        "1080p" => 4, "720p" => 3, "540p" => 2, "360p" => 1, _ => 0
    };
    public string MetaLine => $"{EpisodesText}  ·  {(int)Math.Round(Progress)}%" + (QualitySummary.Length > 0 ? "  ·  " + QualitySummary : "");

    /// <summary>Rolled-up badge: any active job wins (MERGING > DOWNLOADING), else DONE,
    /// PAUSED, QUEUED, CANCELED, FREE LIMIT (a blocked error), else ERROR.</summary>
    public string StatusText
    {
        get => _status;
        private set { if (_status != value) { _status = value; OnChanged(); OnChanged(nameof(StatusColorKey)); } }
    }
    /// <summary>Badge color resource key.</summary>
    public string StatusColorKey => _status switch
    {
        "DOWNLOADING" or "MERGING" => "Good",
        "DONE" => "SystemFillColorSuccessBrush",
        "ERROR" => "SystemFillColorCriticalBrush",
        "CANCELED" => "TextFillColorTertiaryBrush",
        "PAUSED" => "TextFillColorSecondaryBrush",
        "FREE LIMIT" => "SystemFillColorCautionBrush",
        _ => "TextFillColorSecondaryBrush"
    };

    /// <summary>
    /// A licence-blocked error counts as cancelable even though the job itself reports CanCancel
    /// false for Error.
    /// </summary>
    public bool CanCancel => Jobs.Any(j => j.CanCancel || (j.BlockedByLicence && j.Status == DownloadStatus.Error));
    /// <summary>
    /// Retry is offered only once nothing is running and no job was canceled.
    /// </summary>
    public bool CanRetry => Jobs.Any(j => j.Status == DownloadStatus.Error) && !Jobs.Any(j => j.IsActive)
                            && !Jobs.Any(j => j.Status == DownloadStatus.Canceled);
    public bool IsDone => Jobs.Count > 0 && Jobs.All(j => j.Status == DownloadStatus.Done);
    /// <summary>The first output file any job of the group produced.</summary>
    public string? OutputPath => Jobs.Select(j => j.OutputPath).FirstOrDefault(p => p != null);

    private void Recompute()
    {
        // Done jobs count as 100 whatever their last reported progress, e.g. two jobs at Done and
        // 40 average to 70.
        Progress = Jobs.Count == 0 ? 0 : Jobs.Average(j => j.Status == DownloadStatus.Done ? 100 : j.Progress);
        OnChanged(nameof(EpisodesText));
        OnChanged(nameof(QualitySummary));
        OnChanged(nameof(MetaLine));
        // Order sets priority: the first matching state wins. An empty group reaches "DONE"
        // because All is true on no jobs.
        StatusText = Jobs.Any(j => j.Status == DownloadStatus.Merging) ? "MERGING"
            : Jobs.Any(j => j.Status == DownloadStatus.Downloading) ? "DOWNLOADING"
            : Jobs.All(j => j.Status == DownloadStatus.Done) ? "DONE"
            : Jobs.Any(j => j.Status == DownloadStatus.Paused) ? "PAUSED"
            : Jobs.Any(j => j.Status == DownloadStatus.Queued) ? "QUEUED"
            : Jobs.Any(j => j.Status == DownloadStatus.Canceled) ? "CANCELED"
            : Jobs.Any(j => j.Status == DownloadStatus.Error && j.BlockedByLicence) ? "FREE LIMIT"
            : Jobs.Any(j => j.Status == DownloadStatus.Error) ? "ERROR"
            : "CANCELED";
        OnChanged(nameof(Completed)); OnChanged(nameof(Total));
        OnChanged(nameof(EpisodesText)); OnChanged(nameof(MetaLine));
        OnChanged(nameof(CanCancel)); OnChanged(nameof(CanRetry)); OnChanged(nameof(IsDone));
        OnChanged(nameof(OutputPath));
    }
    /// <summary>
    /// Raises the color key so bindings re-fetch the brush even though the status has not changed.
    /// </summary>
    public void RefreshColors() => OnChanged(nameof(StatusColorKey));

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
