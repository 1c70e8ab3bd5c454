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
        // A video of no drama is a download of its own, and a profile's ("@handle") are its creator's.
        if (dramaId == episodeId || dramaId.StartsWith('@')) return await VideoBelongsAsync(dramaId, episodeId, ct);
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

    /// <summary>Whether a video is of no drama and, for a profile, is that creator's.</summary>
    private static async Task<bool> VideoBelongsAsync(string owner, string videoId, CancellationToken ct)
    {
        var body = await Resolver.GetAsync(Resolver.ItemDetailUrl(videoId), ct);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("itemInfo", out var info) || !info.TryGetProperty("itemStruct", out var item)
                || Resolver.ExtractDramaId(item.GetRawText()) != null) return false;
            return !owner.StartsWith('@') || (item.TryGetProperty("author", out var author) && author.TryGetProperty("uniqueId", out var handle)
                                              && string.Equals(handle.GetString(), owner[1..], StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    private static async Task<HashSet<string>> LoadAsync(string dramaId)
        => (await Resolver.EpisodesAsync(Resolver.GetApiAsync, dramaId, CancellationToken.None)).Select(e => e.Id).ToHashSet();
}
