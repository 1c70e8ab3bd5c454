/*
 * Checks CookieStore's whole cycle: with nothing saved there is no session and no cookie file for
 * the tool. Saving a jar counts as logged in, and ForTool then writes a Netscape cookie file that
 * is deleted on dispose. Clear ends the session again.
 */
using DaltaNex.Services;

namespace DaltaNex.Tests;

public class CookieStoreTests
{
    [Fact]
    public void LoggedInJarGivesToolACookiesFileUntilDisposed()
    {
        CookieStore.Clear();
        Assert.False(CookieStore.IsLoggedIn());
        Assert.Null(CookieStore.ForTool());

        var expires = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        CookieStore.Save(new[]
        {
            new BrowserCookie("sessionid", "abc123", ".tiktok.com", "/", expires, true, true),
            new BrowserCookie("tt_csrf", "x", "www.tiktok.com", "/", null, false, false),
        });
        Assert.True(CookieStore.IsLoggedIn());

        string path;
        using (var cookies = CookieStore.ForTool())
        {
            Assert.NotNull(cookies);
            path = cookies.Path;
            var lines = File.ReadAllLines(path);
            Assert.Equal("# Netscape HTTP Cookie File", lines[0]);
            // The expiry of 2030-01-01 UTC is written as 1893456000 Unix seconds. The null expiry
            // of tt_csrf on the next line is written as 0.
            Assert.Contains("#HttpOnly_.tiktok.com\tTRUE\t/\tTRUE\t1893456000\tsessionid\tabc123", lines);
            Assert.Contains("www.tiktok.com\tFALSE\t/\tFALSE\t0\ttt_csrf\tx", lines);
        }
        Assert.False(File.Exists(path));

        CookieStore.Clear();
        Assert.Null(CookieStore.ForTool());
    }
}
