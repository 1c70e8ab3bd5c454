using System.Diagnostics;
using DaltaNex.Services;
using DaltaNex.Stubs;

namespace DaltaNex.Tests;

/// <summary>
/// The TikTok stand-in server with a small catalog of real media made by ffmpeg, and the
/// stand-in page, shared by the tests that reach TikTok.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string Name = "stand-ins";

    // Drama A has three episodes, so with two items a page its list comes in two pages. Drama D's
    // media comes slowly, and its details only to a signed-in visitor.
    public const string A = "7400000000000000001", B = "7400000000000000002", C = "7400000000000000003",
                        D = "7400000000000000004";
    public const string PlainVideo = "7420000000000000001";

    public Catalog Catalog { get; }
    public TikTokServer Server { get; }
    public StandInPage Page { get; } = new();
    public string Folder { get; } = TestData.NewFolder();

    public StandIns()
    {
        InstallTools();
        var media = _media = Path.Combine(Folder, "episode.mp4");
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=240x426:rate=15:duration=1", "-f", "lavfi", "-i", "sine=duration=1",
               "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", media);
        var cover = Path.Combine(Folder, "cover.jpg");
        Ffmpeg("-f", "lavfi", "-i", "color=c=red:size=90x160", "-frames:v", "1", cover);
        File.WriteAllText(_vtt, "WEBVTT\n\n00:00.000 --> 00:01.000\nHello\n");
        CatalogDrama Drama(string id, string name, int episodes) => new()
        {
            Id = id, Name = name, CoverFile = cover, NumWatched = 1200, CreateTime = 1_750_000_000,
            Episodes = Enumerable.Range(1, episodes).Select(n => Episode(EpisodeId(id, n))).ToList(),
        };
        Catalog = new Catalog
        {
            PageSize = 2,
            Dramas = { Drama(A, "Moonlit Vows", 3), Drama(B, "Ocean Heart", 2), Drama(C, "Moon River Bride", 2), Drama(D, "Slow Burn", 1) },
            Videos = { Episode(PlainVideo) },
            Profiles = { new CatalogProfile { Handle = "maker", SecUid = "MS4wmaker", Nickname = "Maker", DramaIds = { C, A } } },
            Redirects = { ["/ZMabc/"] = $"https://www.tiktok.com/@maker/video/{EpisodeId(C, 1)}" },
            Account = new CatalogAccount { Nickname = "Viewer", UniqueId = "viewer" },
        };
        Catalog.Dramas[3].Episodes[0].Formats[0].BytesPerSecond = 4000;
        Catalog.Dramas[3].NeedsSession = true;
        Server = new TikTokServer(Catalog);
        Environment.SetEnvironmentVariable("TSD_TIKTOK_ORIGIN", Server.Origin);
    }

    private readonly string _media;
    private readonly string _vtt = Path.Combine(TestData.Root, "en.vtt");

    /// <summary>A video with the catalog's media and English captions.</summary>
    public CatalogVideo Episode(string id) => new()
    {
        Id = id, Desc = "Episode " + id[^1],
        Formats = { new CatalogFormat { Id = "h264_240p", File = _media, Width = 240, Height = 426 } },
        Subtitles = { ["en"] = _vtt },
    };

    /// <summary>
    /// Puts the tools where ToolLocator looks, under their Windows names: the machine's ffmpeg and
    /// ffprobe, and a launcher of the yt-dlp stand-in.
    /// </summary>
    private static void InstallTools()
    {
        var tools = ToolLocator.ToolsDir;
        Directory.CreateDirectory(tools);
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var link = Path.Combine(tools, tool + ".exe");
            var target = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
                .Select(dir => Path.Combine(dir, tool)).First(File.Exists);
            if (!File.Exists(link)) File.CreateSymbolicLink(link, target);
        }
        var ytdlp = Path.Combine(tools, "yt-dlp.exe");
        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        // ToolLocator takes a yt-dlp under 1 MB for a failed download, so the script ends in a
        // comment that carries it past that size.
        File.WriteAllText(ytdlp, $"#!/bin/sh\nexec \"{dotnet}\" \"{Path.Combine(AppContext.BaseDirectory, "yt-dlp.dll")}\" \"$@\"\n#"
                                 + new string(' ', 1_000_000) + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(ytdlp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>The id of episode <paramref name="number"/> of a catalog drama.</summary>
    public static string EpisodeId(string drama, int number) => "74" + drama[^1] + "00000000000000" + number;

    /// <summary>Stores a session, as the sign-in window does.</summary>
    public static void SignIn()
        => CookieStore.Save(new[] { new BrowserCookie("sessionid", "s3ss10n", ".tiktok.com", "/", null, true, true) });

    /// <summary>Runs the machine's ffmpeg and waits for it.</summary>
    public static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in new[] { "-y", "-loglevel", "error" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + err);
    }

    public void Dispose() => Server.Dispose();
}

[CollectionDefinition(StandIns.Name)]
public sealed class StandInsCollection : ICollectionFixture<StandIns>;
