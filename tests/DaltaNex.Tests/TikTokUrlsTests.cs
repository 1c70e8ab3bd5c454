using DaltaNex.Services;

namespace DaltaNex.Tests;

public class TikTokUrlsTests
{
    [Fact]
    public void PastedLinkIsRecognisedAndNormalised()
    {
        // A link inside prose is cut out and upgraded to https.
        Assert.Equal("https://www.tiktok.com/@maker/video/7301234567890",
            TikTokUrls.Parse("watch this http://www.tiktok.com/@maker/video/7301234567890")?.AbsoluteUri);
        // A bare host gets its scheme.
        Assert.Equal("https://vm.tiktok.com/ZMabc/", TikTokUrls.Parse("vm.tiktok.com/ZMabc/")?.AbsoluteUri);
        // Foreign hosts, look-alike hosts, user info and other ports are refused.
        Assert.Null(TikTokUrls.Parse("https://example.com/@maker/video/1"));
        Assert.Null(TikTokUrls.Parse("https://tiktok.com.example.com/x"));
        Assert.Null(TikTokUrls.Parse("https://user@www.tiktok.com/x"));
        Assert.Null(TikTokUrls.Parse("https://www.tiktok.com:8443/x"));
        Assert.Equal("example.com", TikTokUrls.HostForMessage("https://example.com/a"));
    }
}
