using DaltaNex.Presentation.Library;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Settings;

/// <summary>The Settings page: the download options, the library, the cache, the theme and the reset.</summary>
public sealed class SettingsViewModel : Observable
{
    private static readonly int[] DramaSteps = { 1, 2, 3, 4 };
    private static readonly int[] EpisodeSteps = { 1, 2, 4, 8 };

    private readonly IDownloadOptions _options;
    private readonly ShellViewModel _shell;
    private readonly LibraryViewModel _library;
    private readonly IAppCache _cache;
    private readonly ToastViewModel _toasts;
    private long? _cacheBytes;

    /// <summary>
    /// Settings over <paramref name="options"/>; the theme goes through <paramref name="shell"/>,
    /// which keeps it in <paramref name="settings"/>.
    /// </summary>
    public SettingsViewModel(IDownloadOptions options, ShellViewModel shell, AppSettingsStore settings, LibraryViewModel library,
        IAppCache cache, ToastViewModel toasts, string version)
    {
        _options = options;
        _shell = shell;
        _library = library;
        _cache = cache;
        _toasts = toasts;
        Version = version;
        options.Changed += (_, _) => RaiseAll();
        library.ItemsChanged += (_, _) => Raise(nameof(LibraryLine));
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ShellViewModel.Theme)) Raise(nameof(ThemeIndex)); };
        settings.Changed += (_, _) => Raise(nameof(ThemeIndex));
    }

    /// <summary>Signs out, puts the settings back and clears the cache (asked first on the page).</summary>
    public Func<Task>? ResetApp { get; init; }
    /// <summary>Makes a bug report; null where there is none.</summary>
    public Func<Task>? ReportBug { get; init; }
    /// <summary>Shows the licences of the parts the app is made of.</summary>
    public Action? OpenLicences { get; init; }

    /// <summary>The app's version.</summary>
    public string Version { get; }

    private DownloadOptions Options => _options.Current;

    /// <summary>The save folder, shortened to fit.</summary>
    public string SaveFolderText => PathText.Shorten(SaveFolder);
    /// <summary>The save folder.</summary>
    public string SaveFolder => Options.SaveFolder ?? "";
    /// <summary>The quality's place in <see cref="DownloadOptions.Qualities"/>.</summary>
    public int QualityIndex => Math.Max(0, DownloadOptions.Qualities.ToList().IndexOf(Options.Quality));
    /// <summary>Dramas at once, as a number.</summary>
    public string DramasText => Options.DramasAtOnce.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>The word after it.</summary>
    public string DramasUnit => Options.DramasAtOnce == 1 ? "drama" : "dramas";
    /// <summary>The dramas button's name.</summary>
    public string DramasName => $"{Units.Count(Options.DramasAtOnce, "drama")} at once. Press for more";
    /// <summary>Episodes at once, as a number.</summary>
    public string EpisodesText => Options.EpisodesAtOnce.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>The word after it.</summary>
    public string EpisodesUnit => Options.EpisodesAtOnce == 1 ? "episode each" : "episodes each";
    /// <summary>The episodes button's name.</summary>
    public string EpisodesName => $"{Units.Count(Options.EpisodesAtOnce, "episode")} of each drama at once. Press for more";
    /// <summary>What the episodes button counts.</summary>
    public string EpisodesTip => "Episodes downloaded at once inside each drama";
    /// <summary>The card's line: what the two make together.</summary>
    public string AtOnceDescription
        => $"{Units.Count(Options.DramasAtOnce, "drama")} × {Units.Count(Options.EpisodesAtOnce, "episode")} · {Options.DramasAtOnce * Options.EpisodesAtOnce} downloads at once, at most {DownloadOptions.MostAtOnce}";
    /// <summary>Subtitles with the episodes.</summary>
    public bool Subtitles => Options.Subtitles;
    /// <summary>Merge a drama when it is in.</summary>
    public bool Merge => Options.Merge;
    /// <summary>Delete the episodes after their merge.</summary>
    public bool DeleteAfterMerge => Options.Merge && Options.DeleteAfterMerge;
    /// <summary>Whether deleting after the merge can be picked (merging is on).</summary>
    public bool CanDeleteAfterMerge => Options.Merge;
    /// <summary>Make H.264 copies.</summary>
    public bool H264Copy => Options.H264Copy;
    /// <summary>Download over files already there.</summary>
    public bool Overwrite => Options.Overwrite;
    /// <summary>The library's line.</summary>
    public string LibraryLine => _library.AllCount == 0
        ? "No dramas downloaded yet"
        : $"{Units.Count(_library.AllCount, "drama")} on this PC · {Units.Size(_library.Bytes)}";
    /// <summary>The cache's line.</summary>
    public string CacheLine => _cacheBytes is { } bytes ? $"Cover pictures · {Units.Size(bytes)}" : "Cover pictures · measuring…";
    /// <summary>Whether there is a cache to clear.</summary>
    public bool CanClearCache => _cacheBytes > 0;
    /// <summary>The theme's place: system, light, dark.</summary>
    public int ThemeIndex => (int)_shell.Theme;

    /// <summary>Measures the cache again.</summary>
    public async Task RefreshCacheAsync()
    {
        _cacheBytes = await _cache.SizeAsync();
        Raise(nameof(CacheLine), nameof(CanClearCache));
    }

    /// <summary>Saves dramas to <paramref name="folder"/> from now on.</summary>
    public void ChangeFolder(string folder) => _options.Update(o => o with { SaveFolder = folder });

    /// <summary>Picks the quality at <paramref name="index"/> of <see cref="DownloadOptions.Qualities"/>.</summary>
    public void ChooseQuality(int index)
    {
        if (index >= 0 && index < DownloadOptions.Qualities.Count)
            _options.Update(o => o with { Quality = DownloadOptions.Qualities[index] });
    }

    /// <summary>One more drama at once, from the most back to one; episodes give way to stay within the most.</summary>
    public void CycleDramas()
    {
        var dramas = Next(DramaSteps, Options.DramasAtOnce);
        _options.Update(o => o with { DramasAtOnce = dramas, EpisodesAtOnce = Fit(EpisodeSteps, o.EpisodesAtOnce, dramas) });
    }

    /// <summary>More episodes at once, from the most back to one; dramas give way to stay within the most.</summary>
    public void CycleEpisodes()
    {
        var episodes = Next(EpisodeSteps, Options.EpisodesAtOnce);
        _options.Update(o => o with { EpisodesAtOnce = episodes, DramasAtOnce = Fit(DramaSteps, o.DramasAtOnce, episodes) });
    }

    /// <summary>Subtitles on or off.</summary>
    public void SetSubtitles(bool on) => _options.Update(o => o with { Subtitles = on });
    /// <summary>Merging on or off; off turns deleting after it off too.</summary>
    public void SetMerge(bool on) => _options.Update(o => o with { Merge = on, DeleteAfterMerge = on && o.DeleteAfterMerge });
    /// <summary>Deleting after the merge on or off (only while merging is on).</summary>
    public void SetDeleteAfterMerge(bool on) => _options.Update(o => o with { DeleteAfterMerge = on && o.Merge });
    /// <summary>H.264 copies on or off.</summary>
    public void SetH264Copy(bool on) => _options.Update(o => o with { H264Copy = on });
    /// <summary>Overwriting on or off.</summary>
    public void SetOverwrite(bool on) => _options.Update(o => o with { Overwrite = on });

    /// <summary>Opens the save folder.</summary>
    public void OpenLibraryFolder() => _library.OpenSaveFolder();

    /// <summary>Deletes the covers kept on this PC.</summary>
    public async Task ClearCacheAsync()
    {
        _cache.Clear();
        await RefreshCacheAsync();
        _toasts.Show("The cache was cleared");
    }

    /// <summary>The app's reset.</summary>
    public Task ResetAsync() => ResetApp?.Invoke() ?? Task.CompletedTask;

    /// <summary>Picks the theme at <paramref name="index"/>: system, light, dark.</summary>
    public void ChooseTheme(int index)
    {
        if (Enum.IsDefined(typeof(ThemeMode), index)) _shell.Theme = (ThemeMode)index;
    }

    private static int Next(int[] steps, int now) => steps.FirstOrDefault(s => s > now) is var next && next > 0 ? next : steps[0];

    /// <summary>The largest step up to <paramref name="now"/> that keeps <paramref name="other"/> times it within the most.</summary>
    private static int Fit(int[] steps, int now, int other)
        => steps.Where(s => s <= now && s * other <= DownloadOptions.MostAtOnce).DefaultIfEmpty(steps[0]).Max();

    private void RaiseAll() => Raise(nameof(SaveFolderText), nameof(SaveFolder), nameof(QualityIndex), nameof(DramasText), nameof(DramasUnit),
        nameof(DramasName), nameof(EpisodesText), nameof(EpisodesUnit), nameof(EpisodesName), nameof(AtOnceDescription), nameof(Subtitles),
        nameof(Merge), nameof(DeleteAfterMerge), nameof(CanDeleteAfterMerge), nameof(H264Copy), nameof(Overwrite));
}
