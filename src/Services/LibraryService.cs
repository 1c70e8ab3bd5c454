using System.Text.RegularExpressions;

namespace DaltaNex.Services;

/// <summary>The downloaded dramas on disk: one folder a drama, one file an episode.</summary>
public static class LibraryService
{
    private static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".webm", ".mov", ".m4v" };

    /// <summary>
    /// True for a finished video: a video extension, and not one of yt-dlp's leftovers
    /// (.part, .ytdl, a ".f&lt;format&gt;." stream before merging, a ".temp." file).
    /// </summary>
    public static bool IsFinalVideo(string path)
    {
        var name = Path.GetFileName(path);
        return VideoExtensions.Contains(Path.GetExtension(name).ToLowerInvariant())
               && !Regex.IsMatch(name, @"\.(f[\w-]+|temp|part)\.[^.]+$", RegexOptions.IgnoreCase);
    }
}
