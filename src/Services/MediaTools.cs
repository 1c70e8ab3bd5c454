using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DaltaNex.Services;

/// <summary>
/// Starting the command-line tools (yt-dlp, ffmpeg, ffprobe) the same way everywhere: no
/// window, both output streams read as UTF-8, and a temp folder of the run's own.
/// </summary>
public static class MediaTools
{
    private const string RunTempPrefix = "daltanex-run-";

    /// <summary>
    /// Start info for one run of <paramref name="exe"/>: no shell, no window, stdout and stderr
    /// redirected as UTF-8, and TEMP pointed at a fresh folder that <see cref="EndRunTemp"/>
    /// removes, so a killed tool leaves nothing behind in the user's temp folder.
    /// </summary>
    public static ProcessStartInfo Psi(string exe)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            // Closed at start, so ffmpeg never waits on keyboard input.
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        var temp = Path.Combine(Path.GetTempPath(), RunTempPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        foreach (var name in new[] { "TEMP", "TMP", "TMPDIR" }) psi.Environment[name] = temp;
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        return psi;
    }

    /// <summary>Removes the temp folder <see cref="Psi"/> made for this run.</summary>
    public static void EndRunTemp(ProcessStartInfo psi)
    {
        // Only a folder this class made is ever deleted.
        if (psi.Environment.TryGetValue("TEMP", out var temp) && temp != null
            && Path.GetFileName(temp).StartsWith(RunTempPrefix, StringComparison.Ordinal))
            try { Directory.Delete(temp, true); } catch { }
    }

    /// <summary>
    /// Runs the tool to the end and returns its exit code and both outputs; each stdout line is
    /// also handed to <paramref name="onLine"/> as it comes. Cancelling kills the whole process
    /// tree and throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(
        ProcessStartInfo psi, CancellationToken ct, Action<string>? onLine = null)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            using var proc = new Process { StartInfo = psi };
            ChildProcessJob.Start(proc);
            try { proc.StandardInput.Close(); } catch { }
            // Both pipes are drained at once, so neither can fill up and stall the tool.
            var outTask = ReadLinesAsync(proc.StandardOutput, onLine);
            var errTask = proc.StandardError.ReadToEndAsync(CancellationToken.None);
            using (ct.Register(() =>
            {
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            }))
            {
                await proc.WaitForExitAsync(CancellationToken.None);
            }
            var (stdout, stderr) = (await outTask, await errTask);
            ct.ThrowIfCancellationRequested();
            return (proc.ExitCode, stdout, stderr);
        }
        finally { EndRunTemp(psi); }
    }

    private static async Task<string> ReadLinesAsync(StreamReader reader, Action<string>? onLine)
    {
        var all = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line)
        {
            all.Append(line).Append('\n');
            onLine?.Invoke(line);
        }
        return all.ToString();
    }

    /// <summary>
    /// Codecs, frame size and duration of a media file, read by ffprobe from
    /// <see cref="ToolLocator.FfmpegDir"/>; null when ffprobe is missing or can't read the file.
    /// </summary>
    public static async Task<MediaInfo?> ProbeAsync(string path, CancellationToken ct)
    {
        if (ToolLocator.FfmpegDir is not { } dir) return null;
        var psi = Psi(Path.Combine(dir, "ffprobe.exe"));
        foreach (var a in new[] { "-v", "error", "-of", "json", "-show_entries",
                                  "stream=codec_type,codec_name,width,height:stream_disposition=attached_pic:format=duration",
                                  path })
            psi.ArgumentList.Add(a);
        try
        {
            var (code, stdout, _) = await RunAsync(psi, ct);
            if (code != 0) return null;
            using var doc = JsonDocument.Parse(stdout);
            string video = "", audio = "";
            int width = 0, height = 0;
            if (doc.RootElement.TryGetProperty("streams", out var streams))
                foreach (var s in streams.EnumerateArray())
                {
                    var type = s.TryGetProperty("codec_type", out var t) ? t.GetString() : null;
                    var codec = s.TryGetProperty("codec_name", out var c) ? c.GetString() ?? "" : "";
                    // Embedded cover art is a video stream too; it is not the episode's picture.
                    var cover = s.TryGetProperty("disposition", out var d)
                                && d.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1;
                    if (type == "video" && !cover && video.Length == 0)
                    {
                        video = codec;
                        width = s.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
                        height = s.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
                    }
                    else if (type == "audio" && audio.Length == 0) audio = codec;
                }
            double duration = 0;
            if (doc.RootElement.TryGetProperty("format", out var f) && f.TryGetProperty("duration", out var du))
                double.TryParse(du.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out duration);
            return video.Length == 0 && audio.Length == 0 ? null : new MediaInfo(video, audio, width, height, duration);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }
}
