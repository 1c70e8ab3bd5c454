/*
 * Presents the engine's output folder as the library. ScanAsync lists what LibraryService.Scan
 * finds there. The other operations find a series again by rescanning the parent of the item's
 * folder. When an options change moves the output root, Changed fires so the view can rescan.
 * Merges go on the engine's queue as a library task, updates go through LibraryRepair, and deletes
 * go to LibraryService.
 */
using DaltaNex.Models;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Library;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>The dramas in the engine's save folder, read by the library service.</summary>
internal sealed class EngineLibrary : ILibrary
{
    private readonly DownloadEngine _engine;
    private readonly Resolver _resolver;
    private string _folder;

    public EngineLibrary(DownloadEngine engine, EngineOptions options, Resolver resolver)
    {
        _engine = engine;
        _resolver = resolver;
        _folder = engine.OutputRoot;
        options.Changed += (_, _) =>
        {
            // _folder holds the last root seen, so Changed fires only when the root really moved,
            // not on every options change.
            if (_folder == engine.OutputRoot) return;
            _folder = engine.OutputRoot;
            Changed?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <inheritdoc/>
    public string Folder => _engine.OutputRoot;

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public async Task<IReadOnlyList<LibraryItem>> ScanAsync(CancellationToken ct)
    {
        var root = Folder;
        // The scan runs on the thread pool; the token can only stop it from starting.
        var found = await Task.Run(() => LibraryService.Scan(root), ct);
        // A series with no drama id uses its folder path as its id and is marked FolderOnly.
        return found.Select(s => new LibraryItem(s.DramaId.Length > 0 ? s.DramaId : s.FolderPath, s.Name, s.FolderPath)
        {
            CoverUrl = s.CoverPath, Episodes = s.TotalEpisodes, Downloaded = s.DownloadedCount, HasMerged = s.HasMerged,
            Bytes = s.TotalBytes, FolderOnly = s.DramaId.Length == 0,
        }).ToList();
    }

    /// <inheritdoc/>
    public async Task<EpisodeFiles> EpisodeFilesAsync(LibraryItem item)
    {
        var series = await Task.Run(() => SeriesOf(item));
        if (series is null) return EpisodeFiles.None;
        // Only healthy files count, keyed by episode number, with the first file kept for each
        // number.
        var files = await Task.Run(() => LibraryService.ListEpisodeFiles(series.FolderPath).Where(f => f.Healthy)
            .DistinctBy(f => f.Number).ToDictionary(f => f.Number, f => f.Path));
        // With no episode files but a merged file, the merged file is offered as episode 1 and the
        // flag is set.
        if (files.Count == 0 && series is { HasMerged: true, PlayPath: { } merged })
            return new EpisodeFiles(true, new Dictionary<int, string> { [1] = merged });
        return new EpisodeFiles(false, files);
    }

    /// <inheritdoc/>
    public QueueResult Merge(LibraryItem item)
    {
        if (!ToolLocator.HasFfmpeg) return new QueueResult(0, 0, "ffmpeg isn't there yet · it's being fetched, try again in a moment");
        if (SeriesOf(item) is not { } series) return new QueueResult(0, 0, $"{item.Title}'s folder is gone");
        // The job has number 0 and episode id "Merge", which sets it apart from episode jobs. Its
        // delegate runs the merge with the engine's log, progress and token.
        _engine.EnqueueLibraryTask(new DownloadJob
        {
            DramaId = item.DramaId, DramaName = item.Title, Number = 0, EpisodeId = nameof(JobKind.Merge), Kind = JobKind.Merge,
            CoverUrl = item.CoverUrl, OutputPath = series.FolderPath,
        }, (log, percent, ct) => LibraryService.MergeAsync(series, log, ct, progress: percent));
        return new QueueResult(1, 0);
    }

    /// <inheritdoc/>
    public async Task<QueueResult> UpdateAsync(LibraryItem item, CancellationToken ct)
    {
        if (item.FolderOnly) return new QueueResult(0, 0, $"{item.Title} has no drama number saved, so it can't be checked on TikTok");
        if (!ToolLocator.Ready) return new QueueResult(0, 0, "The download tools aren't ready yet · they're being fetched, try again in a moment");
        if (SeriesOf(item) is not { } series) return new QueueResult(0, 0, $"{item.Title}'s folder is gone");
        // The result counts the episodes LibraryRepair put back on the queue.
        var outcome = await LibraryRepair.RunAsync(series, _resolver, _engine, null, ct);
        return new QueueResult(outcome.Requeued, 0);
    }

    /// <inheritdoc/>
    public Task<bool> DeleteAsync(LibraryItem item)
        => Task.Run(() => SeriesOf(item) is { } series && LibraryService.Delete(series));

    /// <summary>
    /// Rescans the parent folder and matches by exact path. Gives null if the folder has no parent
    /// or the series is gone.
    /// </summary>
    private LibrarySeries? SeriesOf(LibraryItem item)
        => Path.GetDirectoryName(item.Folder) is { } root
            ? LibraryService.Scan(root).FirstOrDefault(s => s.FolderPath == item.Folder)
            : null;
}
