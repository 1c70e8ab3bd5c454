using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>The tools downloads run on: yt-dlp and ffmpeg, fetched from their releases when missing.</summary>
public sealed class DownloadTools(Action<string> log)
{
    private readonly IProgress<string> _progress = new LogProgress(log);
    private bool _fetchedLatest;

    /// <summary>Fetches the tools that are missing; whether both are there afterwards.</summary>
    public async Task<bool> EnsureAsync()
    {
        if (ToolLocator.Ready) return true;
        try { await ToolBootstrapper.EnsureAsync(_progress); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log("Tools: couldn't be fetched: " + ex.Message);
        }
        return ToolLocator.Ready;
    }

    /// <summary>
    /// Once a run: yt-dlp is brought up to its latest release (TikTok changes under it often),
    /// unless it already is; a failure only goes to the log.
    /// </summary>
    public async Task FetchLatestYtDlpAsync()
    {
        if (_fetchedLatest || ToolLocator.YtDlpPath is not { } path) return;
        _fetchedLatest = true;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TikTokShortDramaDownloader");
            var (releases, asset, sums) = ToolBootstrapper.YtDlpSource;
            var (url, sha) = await ToolBootstrapper.PublishedAssetAsync(http, releases, asset, sums, "yt-dlp", CancellationToken.None);
            if (ToolBootstrapper.FileMatches(path, sha))
            {
                log("Tools: yt-dlp is the latest release.");
                return;
            }
            await ToolBootstrapper.DownloadAsync(http, url, path, sha, _progress, "yt-dlp", CancellationToken.None);
            log("Tools: yt-dlp was brought up to its latest release.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log("Tools: yt-dlp's latest release couldn't be fetched: " + ex.Message);
        }
    }

    /// <summary>Reports straight into the log, on the thread that reports.</summary>
    private sealed class LogProgress(Action<string> log) : IProgress<string>
    {
        public void Report(string value) => log("Tools: " + value);
    }
}
