/*
 * Models a downloaded library: SeriesMeta is the sidecar record kept in a series folder,
 * LibrarySeries is one series card with totals and derived display text, and LibraryEpisodeFile is
 * one file on disk. Display text is recomputed on each read from init-only values, so IsSelected
 * is the only property here that raises change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace DaltaNex.Models;

/// <summary>Sidecar metadata stored in a series folder.</summary>
public sealed class SeriesMeta
{
    public const string FileName = "_daltanex.json";
    public const string CoverName = "_cover.jpg";

    public string DramaId { get; set; } = "";
    public string Name { get; set; } = "";
    public int NumVideos { get; set; }
    public long NumWatched { get; set; }
    public long CreateTime { get; set; }
    public string Language { get; set; } = "";
}

/// <summary>One series found in the library folder.</summary>
public sealed class LibrarySeries : INotifyPropertyChanged
{
    private bool _isSelected;

    public string DramaId { get; init; } = "";
    public string Name { get; init; } = "";
    public int DownloadedCount { get; init; }
    public int TotalEpisodes { get; init; }
    public long TotalBytes { get; init; }
    public long NumWatched { get; init; }
    public long CreateTime { get; init; }
    public string FolderPath { get; init; } = "";
    public string? CoverPath { get; init; }
    public string? PlayPath { get; init; }
    public bool HasMerged { get; init; }
    public bool HasCover => !string.IsNullOrEmpty(CoverPath);

    /// <summary>Library-card selection state.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnChanged(); } }
    }

    public string SizeText => FormatSize(TotalBytes);
    /// <summary>
    /// Zero or negative counts give an empty string, so no "0 views" appears.
    /// </summary>
    public string ViewsText => NumWatched <= 0 ? "" : FormatCount(NumWatched) + " views";
    /// <summary>
    /// With an unknown total of 0 only the downloaded count shows, e.g. "12"; with a total of 31 it
    /// reads "12/31".
    /// </summary>
    public string ProgressText => TotalEpisodes > 0 ? $"{DownloadedCount}/{TotalEpisodes}" : DownloadedCount.ToString();
    public string CardMeta => ProgressText + " · " + SizeText;
    /// <summary>
    /// False whenever the total is 0, since an unknown total can never exceed the downloaded count.
    /// </summary>
    public bool MaybeIncomplete => TotalEpisodes > DownloadedCount;

    /// <summary>"Jun 2026" from the series created time; hidden when the time is unknown (0)
    /// or out of range.</summary>
    public string DateText
    {
        get
        {
            if (CreateTime <= 0) return "";
            // FromUnixTimeSeconds throws for seconds outside its supported range; the catch turns
            // that into a hidden label.
            try { return DateTimeOffset.FromUnixTimeSeconds(CreateTime).LocalDateTime.ToString("MMM yyyy"); }
            catch { return ""; }
        }
    }
    public string DetailMeta
    {
        get
        {
            var parts = new List<string> { ProgressText + " episodes", SizeText };
            if (NumWatched > 0) parts.Add(FormatCount(NumWatched) + " views");
            if (DateText.Length > 0) parts.Add(DateText);
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>Secondary line under the name: how many files are on disk, plus popularity.</summary>
    public string Meta
    {
        get
        {
            var parts = new List<string> { $"{DownloadedCount} file{(DownloadedCount == 1 ? "" : "s")}" };
            if (NumWatched > 0) parts.Add(FormatCount(NumWatched) + " views");
            return string.Join("  ·  ", parts);
        }
    }

    public static string FormatSize(long b)
    {
        if (b <= 0) return "0 MB";
        string[] u = { "B", "KB", "MB", "GB" };
        double v = b; int i = 0;
        // Divides by 1024 until under 1024 or at GB, the last unit; 1,572,864 bytes goes 1536 KB,
        // then 1.5 MB, and 2 TB stays as "2048 GB".
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {u[i]}";
    }

    public static string FormatCount(long n) =>
        n >= 1_000_000_000 ? $"{n / 1e9:0.#}B" : n >= 1_000_000 ? $"{n / 1e6:0.#}M"
        : n >= 1_000 ? $"{n / 1e3:0.#}K" : n.ToString();

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>One on-disk episode file.</summary>
public sealed class LibraryEpisodeFile
{
    public int Number { get; init; }
    public string Label => $"EP {Number:00}";
    /// <summary>Full path of the file.</summary>
    public string Path { get; init; } = "";
    public long Bytes { get; init; }
    public string SizeText => LibrarySeries.FormatSize(Bytes);
    public bool Healthy { get; init; }
    /// <summary>
    /// Unhealthy files with no bytes read "empty", unhealthy ones with data show their size plus
    /// "incomplete", and healthy files show the size alone.
    /// </summary>
    public string StateText => !Healthy ? (Bytes <= 0 ? "empty" : SizeText + " · incomplete") : SizeText;
}
