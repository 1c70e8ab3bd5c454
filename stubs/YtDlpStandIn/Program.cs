// Stand-in for the yt-dlp command, for tests. It takes the options DownloadEngine and
// SubtitleService pass and does their work against the TikTok stand-in server that
// TSD_TIKTOK_ORIGIN names: lists formats (-F) and captions (--list-subs), picks a format from a
// -f chain in -S order, downloads the episode's real media to the -o template printing
// --progress-template lines (in place with --no-part, over an existing file with --force-overwrites),
// cuts --download-sections and embeds captions ("all" or listed languages) with the ffmpeg in
// --ffmpeg-location. Errors go to stderr as "ERROR: ..." with exit code 1, as yt-dlp does.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaltaNex.Stubs;

/// <summary>
/// Options such as --retries, --fragment-retries, --concurrent-fragments, --downloader,
/// --downloader-args, --cookies and --merge-output-format are read here and then ignored, unlike
/// yt-dlp, which acts on them.
/// </summary>
internal static class YtDlp
{
    private sealed record Format(string Id, string Url, int Width, int Height, string VCodec);

    private static readonly HttpClient Http = new();

    private static readonly HashSet<string> WithValue = new()
    {
        "-S", "-f", "-o", "--progress-template", "--sub-langs", "--cookies", "--ffmpeg-location", "--downloader",
        "--downloader-args", "--merge-output-format", "--retries", "--fragment-retries", "--concurrent-fragments",
        "--download-sections", "--print",
    };

    private static async Task<int> Main(string[] args)
    {
        var opts = new Dictionary<string, string>();
        var flags = new HashSet<string>();
        string? url = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (WithValue.Contains(args[i]) && i + 1 < args.Length) opts[args[i]] = args[++i];
            else if (args[i].StartsWith('-')) flags.Add(args[i]);
            else url = args[i];
        }
        var m = Regex.Match(url ?? "", @"/video/(\d+)");
        if (!m.Success) return Fail("ERROR: Unsupported URL: " + url);
        var id = m.Groups[1].Value;
        var origin = Environment.GetEnvironmentVariable("TSD_TIKTOK_ORIGIN");
        if (string.IsNullOrEmpty(origin)) return Fail("ERROR: [TikTok] nothing to reach: TSD_TIKTOK_ORIGIN is not set");

        JsonElement video;
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(origin.TrimEnd('/') + "/api/item/detail/?itemId=" + id));
            if (!doc.RootElement.TryGetProperty("itemInfo", out var info)) return Fail($"ERROR: [TikTok] {id}: Video not available");
            video = info.GetProperty("itemStruct").GetProperty("video").Clone();
        }
        catch (Exception ex) { return Fail($"ERROR: [TikTok] {id}: Unable to download webpage: {ex.Message}"); }
        var formats = video.GetProperty("formats").EnumerateArray().Select(f => new Format(
            f.GetProperty("id").GetString()!, f.GetProperty("url").GetString()!,
            f.GetProperty("width").GetInt32(), f.GetProperty("height").GetInt32(), f.GetProperty("vcodec").GetString()!)).ToList();
        var subs = video.GetProperty("subtitles").EnumerateArray()
            .ToDictionary(s => s.GetProperty("language").GetString()!, s => s.GetProperty("url").GetString()!);

        if (flags.Contains("--list-subs"))
        {
            if (subs.Count == 0) Console.WriteLine($"{id} has no subtitles");
            else
            {
                Console.WriteLine($"[info] Available subtitles for {id}:");
                Console.WriteLine("Language Formats");
                foreach (var lang in subs.Keys) Console.WriteLine($"{lang,-8} vtt");
            }
            return 0;
        }
        if (flags.Contains("-F"))
        {
            Console.WriteLine($"[info] Available formats for {id}:");
            Console.WriteLine("ID                EXT RESOLUTION VCODEC");
            foreach (var f in formats) Console.WriteLine($"{f.Id,-17} mp4 {f.Width + "x" + f.Height,-10} {f.VCodec}");
            return 0;
        }

        var chosen = Select(formats, opts.GetValueOrDefault("-f", "b"), opts.GetValueOrDefault("-S", ""));
        if (chosen == null) return Fail($"ERROR: [TikTok] {id}: Requested format is not available");
        if (flags.Contains("--simulate"))
        {
            if (opts.TryGetValue("--print", out var print))
                Console.WriteLine(print.Replace("%(height)s", chosen.Height.ToString()).Replace("%(vcodec)s", chosen.VCodec));
            return 0;
        }

        // Only %(id)s and %(ext)s are filled in the -o template, with ext always mp4, whereas
        // yt-dlp fills any field it knows.
        var final = opts.GetValueOrDefault("-o", "%(id)s.%(ext)s").Replace("%(id)s", id).Replace("%(ext)s", "mp4");
        if (File.Exists(final) && !flags.Contains("--force-overwrites"))
        {
            Console.WriteLine($"[download] {final} has already been downloaded");
            return 0;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(final))!);
        // Here --ffmpeg-location must be a folder that holds ffmpeg.exe, while yt-dlp also accepts
        // the path of the binary itself.
        var ffmpeg = opts.TryGetValue("--ffmpeg-location", out var dir) ? Path.Combine(dir, "ffmpeg.exe") : null;
        Console.WriteLine($"[info] {id}: Downloading 1 format(s): {chosen.Id}");
        Console.WriteLine($"[download] Destination: {final}");
        try
        {
            // --no-part writes the file in place as it comes in.
            var writing = flags.Contains("--no-part") ? final : final + ".part";
            await DownloadAsync(chosen.Url, writing, opts.GetValueOrDefault("--progress-template"));
            if (opts.TryGetValue("--download-sections", out var sections))
            {
                // Only one "*start-end" range in whole seconds is accepted, whereas yt-dlp also
                // takes timestamps such as 1:30.
                var s = Regex.Match(sections, @"^\*(\d+)-(\d+)$");
                if (!s.Success) return Fail("ERROR: invalid --download-sections " + sections);
                if (ffmpeg == null) return Fail("ERROR: ffmpeg is not installed; it is needed to download sections");
                var from = int.Parse(s.Groups[1].Value);
                await FfmpegAsync(ffmpeg, "-ss", from.ToString(), "-i", final + ".part", "-t", (int.Parse(s.Groups[2].Value) - from).ToString(),
                                  "-map", "0", "-c", "copy", "-f", "mp4", final);
                File.Delete(final + ".part");
            }
            else if (writing != final) File.Move(writing, final, overwrite: true);

            if (flags.Contains("--write-subs"))
            {
                var wanted = opts.GetValueOrDefault("--sub-langs", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (wanted.Contains("all")) wanted = subs.Keys.ToArray();
                var written = new List<(string Lang, string Path)>();
                foreach (var lang in wanted.Where(subs.ContainsKey))
                {
                    var path = Path.ChangeExtension(final, lang + ".vtt");
                    Console.WriteLine($"[info] Writing video subtitles to: {path}");
                    await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(subs[lang]));
                    written.Add((lang, path));
                }
                if (flags.Contains("--embed-subs") && ffmpeg != null && written.Count > 0)
                {
                    Console.WriteLine($"[EmbedSubtitle] Embedding subtitles in \"{final}\"");
                    var args2 = new List<string> { "-i", final };
                    foreach (var w in written) args2.AddRange(new[] { "-i", w.Path });
                    args2.AddRange(new[] { "-map", "0" });
                    for (var i = 0; i < written.Count; i++) args2.AddRange(new[] { "-map", (i + 1).ToString() });
                    args2.AddRange(new[] { "-c", "copy", "-c:s", "mov_text" });
                    for (var i = 0; i < written.Count; i++) args2.AddRange(new[] { $"-metadata:s:s:{i}", "language=" + written[i].Lang });
                    args2.AddRange(new[] { "-f", "mp4", final + ".temp" });
                    await FfmpegAsync(ffmpeg, args2.ToArray());
                    File.Move(final + ".temp", final, overwrite: true);
                    foreach (var w in written) File.Delete(w.Path);
                }
            }
        }
        catch (Exception ex) { return Fail($"ERROR: [download] {ex.Message}"); }
        return 0;
    }

    /// <summary>The first alternative of the -f chain that some format passes, best first by -S.</summary>
    private static Format? Select(List<Format> formats, string chain, string sort)
    {
        // -S is reduced to its direction: a leading + picks the smallest height and anything else
        // the largest, whereas yt-dlp sorts by every field it lists.
        foreach (var alt in chain.Split('/'))
        {
            var filters = Regex.Matches(alt, @"\[(\w+)(<=|\*=|\^=)([^\]]+)\]");
            var ok = formats.Where(f => filters.All(x => Passes(f, x.Groups[1].Value, x.Groups[2].Value, x.Groups[3].Value))).ToList();
            // "+res" sorts smallest first; "res" (and no order) largest first.
            if (ok.Count > 0) return sort.StartsWith('+') ? ok.MinBy(f => f.Height) : ok.MaxBy(f => f.Height);
        }
        return null;
    }

    /// <summary>
    /// Only these three filters are known; any other field or operator fails every format for that
    /// alternative, whereas yt-dlp evaluates it.
    /// </summary>
    private static bool Passes(Format f, string field, string op, string value) => (field, op) switch
    {
        ("height", "<=") => f.Height <= int.Parse(value),
        ("vcodec", "*=") => f.VCodec.Contains(value, StringComparison.Ordinal),
        ("vcodec", "^=") => f.VCodec.StartsWith(value, StringComparison.Ordinal),
        _ => false,
    };

    private static async Task DownloadAsync(string url, string path, string? template)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? -1;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(path);
        var buffer = new byte[64 * 1024];
        var clock = Stopwatch.StartNew();
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buffer)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n));
            done += n;
            var speed = done / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
            var eta = total > 0 ? (long)((total - done) / speed) : 0;
            Console.WriteLine(template is { } t && t.StartsWith("download:", StringComparison.Ordinal)
                ? t["download:".Length..]
                    .Replace("%(progress.downloaded_bytes)s", done.ToString())
                    .Replace("%(progress.total_bytes)s", total >= 0 ? total.ToString() : "NA")
                    .Replace("%(progress.total_bytes_estimate)s", "NA")
                    .Replace("%(progress.speed)s", speed.ToString("0.0", CultureInfo.InvariantCulture))
                    .Replace("%(progress.eta)s", eta.ToString())
                : $"[download] {done} bytes");
        }
    }

    private static async Task FfmpegAsync(string ffmpeg, params string[] args)
    {
        var psi = new ProcessStartInfo(ffmpeg) { RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in new[] { "-y", "-hide_banner", "-loglevel", "error" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + err.Trim());
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }
}
