using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DaltaNex.Services;

/// <summary>
/// Installs yt-dlp + ffmpeg (core) and optionally aria2c on first run.
/// Everything comes from a project that ships published SHA-256 checksums
/// (yt-dlp's release assets, FFmpeg-Builds' checksums.sha256) and is verified
/// before it's allowed into the tools folder. The location it picks the URLs
/// from is itself fetched over GitHub's TLS, so it's only a moving pointer,
/// never a trust anchor.
/// </summary>
public static class ToolBootstrapper
{
    private const string YtDlpReleases = "https://github.com/yt-dlp/yt-dlp/releases";
    private const string YtDlpAsset = "yt-dlp.exe";
    private const string YtDlpSums = "SHA2-256SUMS";

    private const string FfmpegReleases = "https://github.com/BtbN/FFmpeg-Builds/releases";
    private const string FfmpegAsset = "ffmpeg-master-latest-win64-gpl.zip";
    private const string FfmpegSums = "checksums.sha256";

    // aria2c is pinned to one release, verified against a fixed checksum.
    private const string Aria2ZipUrl =
        "https://github.com/aria2/aria2/releases/download/release-1.37.0/" +
        "aria2-1.37.0-win-64bit-build1.zip";
    /// <summary>
    /// Lowercase hex; the compare is case-insensitive anyway.
    /// </summary>
    private const string Aria2ZipSha256 =
        "67d015301eef0b612191212d564c5bb0a14b5b9c4796b76454276a4d28d9b288";

    public static async Task EnsureAsync(IProgress<string>? log = null,
                                         CancellationToken ct = default)
    {
        Directory.CreateDirectory(ToolLocator.ToolsDir);
        // A 10-minute timeout covers the roughly 80 MB ffmpeg zip on a slow link.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TikTokShortDramaDownloader");

        if (!ToolLocator.HasYtDlp)
        {
            log?.Report("Downloading yt-dlp…");
            string dst = Path.Combine(ToolLocator.ToolsDir, YtDlpAsset);
            await DownloadFromReleaseAsync(http, YtDlpReleases, YtDlpAsset,
                YtDlpSums, dst, log, "yt-dlp", ct);
        }

        if (!ToolLocator.HasFfmpeg)
        {
            log?.Report("Downloading ffmpeg (~80 MB)…");
            // The zip sits in the tools folder and is deleted whether or not extraction succeeds.
            string zip = Path.Combine(ToolLocator.ToolsDir, "ffmpeg.zip");
            await DownloadFromReleaseAsync(http, FfmpegReleases, FfmpegAsset,
                FfmpegSums, zip, log, "ffmpeg", ct);
            log?.Report("Extracting ffmpeg…");
            // Only ffmpeg.exe and ffprobe.exe are taken; every other entry is skipped.
            try { ExtractBinaries(zip, ToolLocator.ToolsDir, "ffmpeg.exe", "ffprobe.exe"); }
            finally { try { File.Delete(zip); } catch { } }
        }

        // Optional and failure-tolerant: if it can't be fetched, yt-dlp's
        // native downloader is used instead.
        if (!ToolLocator.HasAria2)
        {
            string zip = Path.Combine(ToolLocator.ToolsDir, "aria2.zip");
            // Any failure, checksum included, is reported and swallowed, because aria2c is
            // optional.
            try
            {
                log?.Report("Downloading aria2c (faster downloads)…");
                await DownloadAsync(http, Aria2ZipUrl, zip, Aria2ZipSha256,
                    log, "aria2c", ct);
                ExtractBinaries(zip, ToolLocator.ToolsDir, "aria2c.exe");
            }
            catch
            {
                log?.Report("aria2c unavailable — downloads will use a single connection.");
            }
            finally { try { File.Delete(zip); } catch { } }
        }

        // Checked again from disk, so a tool that failed above shows here as "still missing".
        log?.Report(ToolLocator.Ready ? "Tools ready." : "Tools still missing — check your connection.");
    }

    private static async Task DownloadFromReleaseAsync(
        HttpClient http, string releases, string asset, string sumsFile, string dst,
        IProgress<string>? log, string name, CancellationToken ct)
    {
        // A release asset can be replaced under a steady tag, so a checksum
        // mismatch is retried once with the published pair re-read.
        for (int attempt = 1; ; attempt++)
        {
            // The tag and checksum are re-read on each attempt, since the release may have moved
            // between tries.
            var (url, sha) = await PublishedAssetAsync(http, releases, asset, sumsFile, name, ct);
            try
            {
                // On a second mismatch the exception filter no longer matches and the error
                // propagates. Any other exception fails on the first try.
                await DownloadAsync(http, url, dst, sha, log, name, ct);
                return;
            }
            catch (ChecksumMismatchException) when (attempt == 1)
            {
                log?.Report($"Re-checking {name}…");
            }
        }
    }

    /// <summary>
    /// The download URL and the checksum as they exist now — re-resolved on
    /// every call, never cached.
    /// </summary>
    internal static async Task<(string url, string sha256)> PublishedAssetAsync(
        HttpClient http, string releases, string asset, string sumsFile, string name,
        CancellationToken ct)
    {
        string tag = await LatestTagAsync(http, releases, ct)
            ?? throw new InvalidOperationException($"couldn't find the current {name} release.");
        // The tag is escaped because LatestTagAsync returns it unescaped.
        string baseUrl = releases + "/download/" + Uri.EscapeDataString(tag) + "/";
        string? sha = ParseChecksum(await GetSmallTextAsync(http, baseUrl + sumsFile, ct), asset)
            ?? throw new InvalidOperationException(
                $"the {name} release publishes no checksum for {asset}.");
        return (baseUrl + asset, sha);
    }

    internal static (string releases, string asset, string sums) YtDlpSource =>
        (YtDlpReleases, YtDlpAsset, YtDlpSums);

    internal static (string releases, string asset, string sums) FfmpegSource =>
        (FfmpegReleases, FfmpegAsset, FfmpegSums);

    /// <summary>
    /// The address a release request goes to: GitHub's, or the same path on the server
    /// TSD_RELEASES_ORIGIN names when it is set.
    /// </summary>
    internal static string ForRequest(string url)
    {
        var origin = Environment.GetEnvironmentVariable("TSD_RELEASES_ORIGIN");
        return string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host != "github.com"
            ? url : origin.TrimEnd('/') + u.PathAndQuery;
    }

    /// <summary>The tag GitHub redirects /releases/latest to — not the API, so no quota.</summary>
    private static async Task<string?> LatestTagAsync(
        HttpClient http, string releases, CancellationToken ct)
    {
        using var resp = await http.GetAsync(ForRequest(releases + "/latest"),
            HttpCompletionOption.ResponseHeadersRead, ct);
        // The tag is read from the final redirected URL, e.g. ".../releases/tag/2024.01.01" gives
        // "2024.01.01". If there is no redirect to a tag, it returns null.
        var m = Regex.Match(resp.RequestMessage?.RequestUri?.AbsolutePath ?? "",
                            @"/releases/tag/([^/?#]+)$");
        return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : null;
    }

    private static async Task<string> GetSmallTextAsync(
        HttpClient http, string url, CancellationToken ct)
    {
        using var resp = await http.GetAsync(ForRequest(url), HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // The size cap applies only when a length is sent; a chunked response is read in full.
        if (resp.Content.Headers.ContentLength > 1_000_000)
            throw new InvalidOperationException("checksum file too large.");
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>"&lt;64 hex&gt;  &lt;name&gt;" → hash, for an exact name only.</summary>
    internal static string? ParseChecksum(string sums, string fileName)
    {
        foreach (string raw in sums.Split('\n'))
        {
            var m = Regex.Match(raw.Trim(),
                @"^([0-9A-Fa-f]{64})\s+\*?(.+)$");          // "  " text vs " *" binary mode
            // The name must match exactly and is case-sensitive, so "yt-dlp.exe" doesn't match
            // "yt-dlp_x86.exe".
            if (m.Success && string.Equals(m.Groups[2].Value.Trim(),
                                           fileName, StringComparison.Ordinal))
                return m.Groups[1].Value.ToLowerInvariant();
        }
        return null;
    }

    internal static async Task DownloadAsync(HttpClient http, string url, string dst,
                                             string expectedSha256,
                                             IProgress<string>? log, string name,
                                             CancellationToken ct)
    {
        using var resp = await http.GetAsync(ForRequest(url),
            HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // If the length is unknown (-1), progress is shown in MB instead of a percentage.
        long total = resp.Content.Headers.ContentLength ?? -1;

        string tmp = dst + ".part";
        string actual;
        try
        {
            // Hash what we wrote while writing it — the download is verified
            // before it can be moved into place, so a bad one can never stand
            // in as "installed".
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                long done = 0;
                DateTime last = DateTime.MinValue;
                int read;
                while ((read = await src.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, read), ct);
                    // The hash covers exactly the bytes written, in order, so it matches the file
                    // on disk.
                    sha.AppendData(buf, 0, read);
                    done += read;
                    // Progress is reported at most every 250 ms. For example, 40 MB of 80 MB
                    // reports 50%.
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 250)
                    {
                        last = DateTime.UtcNow;
                        log?.Report(total > 0
                            ? $"Downloading {name}… {done * 100 / total}%"
                            : $"Downloading {name}… {done / 1024 / 1024} MB");
                    }
                }
            }
            // Lowercase hex, matching what ParseChecksum returns.
            actual = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }
        catch
        {
            TryDelete(tmp);                 // never leave a truncated file behind
            throw;
        }

        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(tmp);
            throw new ChecksumMismatchException(
                $"the {name} download didn't match its published checksum, so it wasn't installed.");
        }

        // Delete then move is not atomic; a failure between the two leaves no installed file, and
        // the tool then counts as missing.
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(tmp, dst);
    }

    internal static bool FileMatches(string path, string expectedSha256)
    {
        using var fs = File.OpenRead(path);
        // Case-insensitive, because ToHexString returns uppercase.
        return string.Equals(Convert.ToHexString(SHA256.HashData(fs)),
                             expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Thrown when a download's bytes don't match the checksum the project
    /// published for them — distinct so the caller can re-read a pointer that
    /// may have moved instead of failing at once.
    /// </summary>
    internal sealed class ChecksumMismatchException : InvalidOperationException
    {
        public ChecksumMismatchException(string message) : base(message) { }
    }

    private static void ExtractBinaries(string zipPath, string destDir, params string[] wanted)
    {
        using var z = ZipFile.OpenRead(zipPath);
        foreach (var entry in z.Entries)
        {
            // Entries match by file name only, ignoring folders inside the zip. If two share a
            // name, the last one wins.
            if (!wanted.Any(w => string.Equals(entry.Name, w, StringComparison.OrdinalIgnoreCase)))
                continue;

            string dest = Path.Combine(destDir, entry.Name);
            entry.ExtractToFile(dest, overwrite: true);
        }
    }
}
