namespace DaltaNex.Services;

/// <summary>
/// Whether an episode really is part of the drama it was queued under, from the drama's episode
/// list (read once per drama over plain HTTP and kept). Free-plan downloads are checked.
/// </summary>
public sealed class EpisodeOwnerCheck
{
    private readonly Dictionary<string, Task<HashSet<string>>> _episodes = new();
    private readonly object _sync = new();

    /// <summary>True when <paramref name="episodeId"/> is in the episode list of <paramref name="dramaId"/>.</summary>
    public async Task<bool> BelongsAsync(string dramaId, string episodeId, CancellationToken ct)
    {
        Task<HashSet<string>> list;
        lock (_sync)
        {
            if (!_episodes.TryGetValue(dramaId, out list!))
                _episodes[dramaId] = list = LoadAsync(dramaId);
        }
        try { return (await list.WaitAsync(ct)).Contains(episodeId); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            // A list that couldn't be read isn't kept, so the next check asks again.
            lock (_sync) { if (_episodes.TryGetValue(dramaId, out var held) && held == list) _episodes.Remove(dramaId); }
            return false;
        }
    }

    private static async Task<HashSet<string>> LoadAsync(string dramaId)
        => (await Resolver.EpisodesAsync(Resolver.GetApiAsync, dramaId, CancellationToken.None)).Select(e => e.Id).ToHashSet();
}
