// Stand-in for the release pages the tools are fetched from (GitHub releases), for tests: it
// serves, from a folder the test hands it laid out as <owner>/<repo>/<tag>/<file>, the
// latest-release redirect, each release page, and its files (assets and checksum lists). The
// TSD_RELEASES_ORIGIN setting points ToolBootstrapper's requests at it.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DaltaNex.Stubs;

/// <summary>The release server stand-in.</summary>
public sealed class ReleaseServerStandIn(string folder) : LoopbackServer
{
    protected override void Route(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
        Match m;
        if ((m = Regex.Match(path, @"^/([\w.-]+)/([\w.-]+)/releases/latest$")).Success
            && Directory.Exists(Path.Combine(folder, m.Groups[1].Value, m.Groups[2].Value)))
        {
            var latest = Directory.GetDirectories(Path.Combine(folder, m.Groups[1].Value, m.Groups[2].Value))
                .Select(Path.GetFileName).Order(StringComparer.Ordinal).LastOrDefault();
            if (latest is null) { resp.StatusCode = 404; return; }
            resp.StatusCode = 302;
            resp.RedirectLocation = $"/{m.Groups[1].Value}/{m.Groups[2].Value}/releases/tag/{Uri.EscapeDataString(latest)}";
        }
        else if ((m = Regex.Match(path, @"^/([\w.-]+)/([\w.-]+)/releases/tag/([^/]+)$")).Success
                 && Directory.Exists(Path.Combine(folder, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value)))
            Write(resp, Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><body>Release {m.Groups[3].Value}</body></html>"), "text/html");
        else if ((m = Regex.Match(path, @"^/([\w.-]+)/([\w.-]+)/releases/download/([^/]+)/([^/]+)$")).Success
                 && File.Exists(Path.Combine(folder, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value)))
            Write(resp, File.ReadAllBytes(Path.Combine(folder, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value)),
                  "application/octet-stream");
        else resp.StatusCode = 404;
    }
}
