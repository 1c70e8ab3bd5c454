/*
 * Streams an episode for the player. Each drama is resolved once and cached by id, and the
 * download engine fetches the episode into a uniquely named file in the preview folder.
 * StreamAsync returns once 256 KB are on disk or the fetch has ended. Each returned
 * StreamedEpisode is paired with a cancellation source, so Forget can stop its fetch and delete
 * its files once the fetch task ends. Play access is a licence download check.
 */
using DaltaNex.Presentation.Player;
using DaltaNex.Services;
using DaltaNex.Services.Licensing;

namespace DaltaNex.Bridge;

/// <summary>The player's episodes: fetched whole by the download engine into the preview folder, asked of the licence server.</summary>
internal sealed class EngineEpisodes(DownloadEngine engine, Resolver resolver, LicenceClient licence) : IPlayerEpisodes
{
    private const long FirstBytes = 256 * 1024;
    private readonly Dictionary<string, Task<Models.Drama>> _dramas = new();
    private readonly Dictionary<StreamedEpisode, CancellationTokenSource> _fetches = new();

    /// <inheritdoc/>
    public async Task<PlayAccess> AccessAsync(string dramaId)
    {
        var gate = await licence.CheckDownloadAsync(dramaId);
        return new PlayAccess(gate.Allowed, gate.Licensed, gate.Reason, gate.FreeUsed, gate.FreeLimit);
    }

    /// <inheritdoc/>
    public async Task<StreamedEpisode> StreamAsync(string dramaId, int episode, IProgress<double>? progress, CancellationToken ct)
    {
        Task<Models.Drama> drama;
        lock (_dramas)
            if (!_dramas.TryGetValue(dramaId, out drama!) || drama.IsFaulted) _dramas[dramaId] = drama = resolver.ResolveAsync(dramaId);
        var id = (await drama.WaitAsync(ct)).Episodes.FirstOrDefault(e => e.Number == episode)?.Id
                 ?? throw new InvalidOperationException($"TikTok lists no episode {episode} of this drama.");
        Directory.CreateDirectory(Maintenance.PreviewDir);
        // A fresh GUID per call keeps two plays of the same episode from writing to one file.
        var path = Path.Combine(Maintenance.PreviewDir, $"watch_{id}_{Guid.NewGuid():N}.mp4");
        var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        long expected = 0;
        var fetch = engine.WatchAsync(id, path, (share, total) =>
        {
            // The total is written with Interlocked and read with Interlocked.Read, since the
            // callback and the player's reads need not share a thread.
            Interlocked.Exchange(ref expected, total);
            progress?.Report(share);
        }, stop.Token);
        // The player starts once the first bytes are in, or the episode is whole.
        while (!fetch.IsCompleted && !(File.Exists(path) && new FileInfo(path).Length >= FirstBytes))
            await Task.WhenAny(fetch, Task.Delay(100, ct));
        if (fetch.IsFaulted || fetch.IsCanceled)
        {
            stop.Dispose();
            // Awaiting the ended fetch rethrows its error or cancellation to the caller.
            await fetch;
        }
        var streamed = new StreamedEpisode(path, fetch, () => Interlocked.Read(ref expected));
        lock (_fetches) _fetches[streamed] = stop;
        return streamed;
    }

    /// <inheritdoc/>
    public void Forget(StreamedEpisode episode)
    {
        CancellationTokenSource? stop;
        lock (_fetches)
            _fetches.Remove(episode, out stop);
        // Cancelling a source that was already disposed throws ObjectDisposedException, which is
        // ignored.
        try { stop?.Cancel(); } catch (ObjectDisposedException) { }
        _ = episode.Done.ContinueWith(_ =>
        {
            stop?.Dispose();
            // Every file whose name starts with the episode's base name is deleted, not only the
            // .mp4.
            foreach (var file in Directory.EnumerateFiles(Maintenance.PreviewDir, Path.GetFileNameWithoutExtension(episode.Path) + "*"))
                Maintenance.DeletePreview(file);
        }, TaskScheduler.Default);
    }
}
