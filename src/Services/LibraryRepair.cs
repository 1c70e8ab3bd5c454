using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// The library's "Update": checks a downloaded drama against TikTok and queues again every
/// episode that is missing on disk or whose file is broken.
/// </summary>
public static class LibraryRepair
{
    /// <summary>What a repair did: the text to show, and how many episodes it queued.</summary>
    public sealed record Outcome(string Message, int Requeued);

    /// <summary>
    /// Resolves the drama, compares its episode list with the whole files in the series folder,
    /// and queues the rest on <paramref name="engine"/> (those already queued are left alone).
    /// A broken file is deleted first so the download starts over.
    /// </summary>
    public static async Task<Outcome> RunAsync(LibrarySeries series, Resolver resolver, DownloadEngine engine,
        IProgress<string>? log, CancellationToken ct = default)
    {
        if (series.DramaId.Length == 0)
            return new Outcome("No drama id saved — this series can't be checked online.", 0);
        log?.Report($"Checking {series.Name} on TikTok…");
        var drama = await resolver.ResolveAsync(series.DramaId, ct);
        var files = LibraryService.ListEpisodeFiles(series.FolderPath);
        var whole = files.Where(f => f.Healthy).Select(f => f.Number).ToHashSet();
        var quality = AppSettings.Current.PreferredQuality;
        var queued = 0;
        foreach (var episode in drama.Episodes.Where(e => !whole.Contains(e.Number)))
        {
            if (engine.IsQueued(episode.Id, quality)) continue;
            foreach (var broken in files.Where(f => f.Number == episode.Number))
                try { File.Delete(broken.Path); } catch { }
            engine.Enqueue(new DownloadJob
            {
                // The saved name, so the job finds this folder again even if TikTok renamed the drama.
                DramaId = drama.DramaId, DramaName = series.Name, Number = episode.Number, EpisodeId = episode.Id,
                CoverUrl = drama.CoverUrl, DramaNumVideos = drama.NumVideos, DramaNumWatched = drama.NumWatched,
                DramaCreateTime = drama.CreateTime, DramaLanguage = drama.Language, Desc = episode.Desc,
                Quality = quality, Codec = AppSettings.Current.PreferredCodec, SubLangs = AppSettings.Current.Subtitles ? "all" : "",
            });
            queued++;
        }
        return queued == 0
            ? new Outcome($"{series.Name} is complete — all {drama.Episodes.Count} episodes are here.", 0)
            : new Outcome($"Queued {queued} missing episode{(queued == 1 ? "" : "s")} of {series.Name} — see Downloads.", queued);
    }
}
