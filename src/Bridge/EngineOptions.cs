/*
 * Keeps the download options in AppSettings and pushes them onto the download engine. Current
 * reads the folder and the concurrency limits back from the engine and the rest from settings.
 * Update and Reset change the settings, save, apply them to the engine and then raise Changed. The
 * constructor calls Apply once, so the engine starts with the saved values. CoverCache reports and
 * empties the covers folder.
 */
using DaltaNex.Presentation.Settings;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>The download options, kept in the engine's settings and applied to its download engine.</summary>
internal sealed class EngineOptions : IDownloadOptions
{
    private readonly DownloadEngine _engine;

    public EngineOptions(DownloadEngine engine)
    {
        _engine = engine;
        Apply();
    }

    private static Settings Saved => AppSettings.Current;

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public DownloadOptions Current => new()
    {
        SaveFolder = _engine.OutputRoot,
        Quality = DownloadOptions.Qualities.Contains(Saved.PreferredQuality) ? Saved.PreferredQuality : DownloadOptions.Qualities[0],
        DramasAtOnce = _engine.MaxSeries,
        EpisodesAtOnce = _engine.MaxConcurrent,
        Subtitles = Saved.Subtitles,
        Merge = Saved.MergeWhenDone,
        DeleteAfterMerge = Saved.DeleteAfterMerge,
        H264Copy = Saved.H264Copy,
        Overwrite = Saved.Overwrite,
    };

    /// <inheritdoc/>
    public void Update(Func<DownloadOptions, DownloadOptions> change)
    {
        // change receives a snapshot of Current and returns the options to keep; every field is
        // then written back.
        var next = change(Current);
        // A blank folder is stored as null, which Apply turns into the engine's default root.
        Saved.DownloadRoot = string.IsNullOrWhiteSpace(next.SaveFolder) ? null : next.SaveFolder;
        Saved.PreferredQuality = next.Quality;
        Saved.MaxSeries = next.DramasAtOnce;
        Saved.MaxConcurrent = next.EpisodesAtOnce;
        Saved.Subtitles = next.Subtitles;
        Saved.MergeWhenDone = next.Merge;
        // Deleting after a merge is kept only while merging is on.
        Saved.DeleteAfterMerge = next.Merge && next.DeleteAfterMerge;
        Saved.H264Copy = next.H264Copy;
        Saved.Overwrite = next.Overwrite;
        AppSettings.Save();
        Apply();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Every option back to its default but the save folder.</summary>
    public void Reset()
    {
        var folder = Saved.DownloadRoot;
        // The folder is read before the reset and written back after it, so it is the only setting
        // that survives.
        AppSettings.Reset();
        Saved.DownloadRoot = folder;
        AppSettings.Save();
        Apply();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The subtitle languages a download takes when nothing else is asked for.</summary>
    public string SubLangs => Saved.Subtitles ? "all" : "";

    private void Apply()
    {
        _engine.OutputRoot = string.IsNullOrWhiteSpace(Saved.DownloadRoot) ? DownloadEngine.DefaultOutputRoot : Saved.DownloadRoot;
        // MaxSeries is set first because the episode limit below is divided by it. For example,
        // with a total limit of 12 and 3 dramas, each drama gets at most 4 episodes, and never
        // fewer than 1.
        _engine.MaxSeries = Saved.MaxSeries;
        // Dramas times episodes stays within what the engine runs at once.
        _engine.MaxConcurrent = Math.Min(Saved.MaxConcurrent, Math.Max(1, DownloadEngine.TotalParallelLimit / _engine.MaxSeries));
        _engine.Overwrite = Saved.Overwrite;
        _engine.MergeWhenDone = Saved.MergeWhenDone;
        _engine.DeleteAfterMerge = Saved.MergeWhenDone && Saved.DeleteAfterMerge;
        _engine.H264Copy = Saved.H264Copy;
    }
}

/// <summary>The cover pictures kept in the covers folder.</summary>
internal sealed class CoverCache(string folder) : IAppCache
{
    /// <inheritdoc/>
    public Task<long> SizeAsync() => Task.Run(() => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder).Sum(f => { try { return new FileInfo(f).Length; } catch (IOException) { return 0L; } })
        : 0L);

    /// <inheritdoc/>
    public void Clear()
    {
        // Files that are in use or not permitted are skipped, so Clear removes what it can.
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder))
            try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
