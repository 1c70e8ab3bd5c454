using System.Text.Json;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// The download queue kept across runs (queue.json in the data folder): unfinished episode jobs
/// are saved when the app closes and come back paused at the next start.
/// </summary>
public static class QueueStore
{
    private static string FilePath => Path.Combine(CookieStore.DataDir, "queue.json");

    /// <summary>One saved episode job: the job's own fields.</summary>
    public sealed class SavedJob
    {
        public string DramaId { get; set; } = "";
        public string DramaName { get; set; } = "";
        public int Number { get; set; }
        public string EpisodeId { get; set; } = "";
        public string? CoverUrl { get; set; }
        public int DramaNumVideos { get; set; }
        public long DramaNumWatched { get; set; }
        public long DramaCreateTime { get; set; }
        public string Codec { get; set; } = "auto";
        public string Desc { get; set; } = "";
        public string Quality { get; set; } = "best";
        public string SubLangs { get; set; } = "";
        public string DramaLanguage { get; set; } = "";

        /// <summary>A new queued job with the saved fields.</summary>
        public DownloadJob ToJob() => new()
        {
            DramaId = DramaId, DramaName = DramaName, Number = Number, EpisodeId = EpisodeId, CoverUrl = CoverUrl,
            DramaNumVideos = DramaNumVideos, DramaNumWatched = DramaNumWatched, DramaCreateTime = DramaCreateTime,
            Codec = Codec, Desc = Desc, Quality = Quality, SubLangs = SubLangs, DramaLanguage = DramaLanguage,
        };
    }

    /// <summary>Saves the episode jobs that haven't finished or been cancelled; the rest are dropped.</summary>
    public static void Save(IEnumerable<DownloadJob> jobs)
    {
        var keep = jobs.Where(j => j.Kind == JobKind.Episode && j.Status is not (DownloadStatus.Done or DownloadStatus.Canceled))
            .Select(j => new SavedJob
            {
                DramaId = j.DramaId, DramaName = j.DramaName, Number = j.Number, EpisodeId = j.EpisodeId, CoverUrl = j.CoverUrl,
                DramaNumVideos = j.DramaNumVideos, DramaNumWatched = j.DramaNumWatched, DramaCreateTime = j.DramaCreateTime,
                Codec = j.Codec, Desc = j.Desc, Quality = j.Quality, SubLangs = j.SubLangs, DramaLanguage = j.DramaLanguage,
            }).ToList();
        try
        {
            if (keep.Count == 0) Clear();
            else File.WriteAllText(FilePath, JsonSerializer.Serialize(keep));
        }
        catch { }
    }

    /// <summary>The saved jobs with a valid episode id; empty when none or unreadable.</summary>
    public static IReadOnlyList<SavedJob> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return (JsonSerializer.Deserialize<List<SavedJob>>(File.ReadAllText(FilePath)) ?? new())
                    .Where(s => DownloadJob.IsValidId(s.EpisodeId) && s.DramaId.Length > 0).ToList();
        }
        catch { }
        return Array.Empty<SavedJob>();
    }

    /// <summary>Forgets the saved queue.</summary>
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    /// <summary>The codec saved for this episode when it is a fixed one ("h264", "hevc"); null otherwise.</summary>
    public static string? SavedCodec(string episodeId)
        => Load().FirstOrDefault(s => s.EpisodeId == episodeId)?.Codec is { } codec && codec != "auto" ? codec : null;
}
