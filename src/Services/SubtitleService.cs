using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// Languages TikTok has actually attached to an episode, read from a single
/// yt-dlp "--list-subs" run over the episode page.
/// </summary>
public static class SubtitleService
{
    public static async Task<List<string>> GetLangsAsync(
        string episodeId, CancellationToken ct = default)
    {
        string? yt = ToolLocator.YtDlpPath;
        // With no yt-dlp or a malformed id, returns an empty list instead of throwing, so callers
        // treat it as "no subtitles".
        if (yt == null || !DownloadJob.IsValidId(episodeId)) return new();

        var psi = MediaTools.Psi(yt);
        // --ignore-config and --no-plugin-dirs keep user yt-dlp settings out of the output being
        // parsed. The "@_" handle stands in for any account, since the video id alone locates the
        // episode.
        foreach (var a in new[] {
            "--ignore-config", "--no-plugin-dirs",
            $"https://www.tiktok.com/@_/video/{episodeId}",
            "--list-subs", "--skip-download", "--no-warnings", "--no-color",
        }) psi.ArgumentList.Add(a);

        // Use the user's site session when there is one.
        using var cookies = CookieStore.ForTool();
        // The cookie file is disposed when the method ends, after yt-dlp has finished with it.
        if (cookies != null)
        {
            psi.ArgumentList.Add("--cookies");
            psi.ArgumentList.Add(cookies.Path);
        }

        // Exit code and stderr are ignored; a failed run gives an output with no table, and so an
        // empty list.
        var (_, stdout, _) = await MediaTools.RunAsync(psi, ct);
        return Parse(stdout);
    }

    /// <summary>
    /// The table under "Available subtitles" is the episode's list of caption
    /// languages; reading stops at the end of that table.
    /// </summary>
    private static List<string> Parse(string text)
    {
        var langs = new List<string>();
        bool inSubs = false;
        foreach (var raw in text.Split('\n'))
        {
            string line = raw.Trim();
            // Automatic captions are listed under a different header, so only the manual table is
            // read.
            if (line.Contains("Available subtitles for", StringComparison.Ordinal))
            {
                inSubs = true;
                continue;
            }
            if (!inSubs) continue;
            // A blank line, a "[" log line or the automatic-captions header ends the table.
            if (line.Length == 0 || line.StartsWith('[')
                || line.StartsWith("Available automatic", StringComparison.Ordinal))
                break;                      // past the table

            var col = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Skips the "Language" header row. The first column is the code; duplicates across
            // format rows are kept once, in order.
            if (col.Length == 0 || col[0] == "Language") continue;
            if (!langs.Contains(col[0])) langs.Add(col[0]);
        }
        return langs;
    }
}
