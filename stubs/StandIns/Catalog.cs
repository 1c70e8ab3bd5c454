// Stand-in data: the dramas, videos, profiles and account the TikTok stand-in server serves.
// A test builds one and hands it to TikTokServer.
namespace DaltaNex.Stubs;

/// <summary>Everything the TikTok stand-in knows.</summary>
public sealed class Catalog
{
    /// <summary>Dramas, each with its episodes in order.</summary>
    public List<CatalogDrama> Dramas { get; set; } = new();
    /// <summary>Videos that belong to no drama.</summary>
    public List<CatalogVideo> Videos { get; set; } = new();
    /// <summary>Creators' profiles.</summary>
    public List<CatalogProfile> Profiles { get; set; } = new();
    /// <summary>Path on TikTok (e.g. "/ZMabc/" of vm.tiktok.com) to the URL it redirects to.</summary>
    public Dictionary<string, string> Redirects { get; set; } = new();
    /// <summary>Who any session cookie signs in as.</summary>
    public CatalogAccount Account { get; set; } = new();
    /// <summary>The most items one list page holds, whatever count is asked for.</summary>
    public int PageSize { get; set; } = 20;
}

/// <summary>One drama.</summary>
public sealed class CatalogDrama
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Language { get; set; } = "en";
    public long NumWatched { get; set; }
    public long CreateTime { get; set; }
    public bool IsLimitedFree { get; set; }
    /// <summary>Whether TikTok returns its details only to a signed-in visitor.</summary>
    public bool NeedsSession { get; set; }
    /// <summary>A JPEG file served as the cover; none when null.</summary>
    public string? CoverFile { get; set; }
    /// <summary>The store regions it is offered in ("US", "UK", …); everywhere when empty.</summary>
    public List<string> Regions { get; set; } = new();
    /// <summary>Episode 1 first.</summary>
    public List<CatalogVideo> Episodes { get; set; } = new();
}

/// <summary>One video: an episode, or a video of no drama.</summary>
public sealed class CatalogVideo
{
    public string Id { get; set; } = "";
    public string Desc { get; set; } = "";
    public long CreateTime { get; set; }
    public string Author { get; set; } = "_";
    /// <summary>How many seconds it lasts; 0 when not said.</summary>
    public int Duration { get; set; }
    /// <summary>The encodings offered, each a muxed media file.</summary>
    public List<CatalogFormat> Formats { get; set; } = new();
    /// <summary>Caption language to a WebVTT file.</summary>
    public Dictionary<string, string> Subtitles { get; set; } = new();
}

/// <summary>One encoding of a video, e.g. "h264_720p".</summary>
public sealed class CatalogFormat
{
    public string Id { get; set; } = "";
    public string File { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>"h264" or "h265".</summary>
    public string VCodec { get; set; } = "h264";
    /// <summary>How fast the media is sent; 0 for as fast as it goes.</summary>
    public int BytesPerSecond { get; set; }
}

/// <summary>A creator and the dramas on their profile, newest first.</summary>
public sealed class CatalogProfile
{
    public string Handle { get; set; } = "";
    public string SecUid { get; set; } = "";
    public string Nickname { get; set; } = "";
    public List<string> DramaIds { get; set; } = new();
}

/// <summary>The signed-in account.</summary>
public sealed class CatalogAccount
{
    public string Nickname { get; set; } = "";
    public string UniqueId { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
}
