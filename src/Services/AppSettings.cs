using System.IO;
using System.Text.Json;

namespace DaltaNex.Services;

/// <summary>User preferences — a small JSON file beside cookies.json and the window
/// state, in the app's data folder.</summary>
public sealed class Settings
{
    /// <summary>Folder new downloads are saved under; null/empty = the bundled
    /// downloads\ folder.</summary>
    public string? DownloadRoot { get; set; }
    /// <summary>Videos downloaded at once.</summary>
    public int MaxConcurrent { get; set; } = 4;
    /// <summary>Dramas downloaded at once.</summary>
    public int MaxSeries { get; set; } = 2;

    public string Skin { get; set; } = "Dark";        // "Dark" | "Light"
    /// <summary>Preferred download quality: "480p" | "720p" | "1080p" | "2k" | "best".</summary>
    public string PreferredQuality { get; set; } = "1080p";
    /// <summary>Preferred codec: "auto" | "hevc" | "h264".</summary>
    public string PreferredCodec { get; set; } = "hevc";

    /// <summary>Last shelf viewed in Browse.</summary>
    public string BrowseShelf { get; set; } = "All";
    /// <summary>Last region chip: "auto" | "od:US" | "od:UK" | ….</summary>
    public string BrowseRegion { get; set; } = "auto";

    /// <summary>Episodes come with their subtitles.</summary>
    public bool Subtitles { get; set; }
    /// <summary>A drama's episodes are joined into one file once all are in.</summary>
    public bool MergeWhenDone { get; set; }
    /// <summary>The episodes go once their merge checked out.</summary>
    public bool DeleteAfterMerge { get; set; }
    /// <summary>An H.264 copy of each episode is made once the drama is in.</summary>
    public bool H264Copy { get; set; }
    /// <summary>A file already there is downloaded again instead of kept.</summary>
    public bool Overwrite { get; set; }
}

public static class AppSettings
{
    /// <summary>
    /// Placed in the data folder beside cookies.json; initialised once when the class is first
    /// used.
    /// </summary>
    internal static readonly string FilePath =
        Path.Combine(CookieStore.DataDir, "settings.json");

    public static Settings Current { get; } = Load();

    private static Settings Load()
    {
        // A missing, unreadable or malformed file, or JSON null, all fall back to defaults; errors
        // never reach the caller.
        try {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        } catch { }
        return new Settings();
    }

    public static void Save()
    {
        // Write failures are swallowed, so a save can silently fail and the file keeps its
        // previous contents.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Current)); } catch { }
    }

    public static void Reset()
    {
        // These values repeat the property initialisers in Settings, so a changed default must be
        // changed in both places.
        Current.DownloadRoot = null;
        Current.MaxConcurrent = 4;
        Current.MaxSeries = 2;
        Current.Skin = "Dark";
        Current.PreferredQuality = "1080p";
        Current.PreferredCodec = "hevc";
        Current.BrowseShelf = "All";
        Current.BrowseRegion = "auto";
        Current.Subtitles = false;
        Current.MergeWhenDone = false;
        Current.DeleteAfterMerge = false;
        Current.H264Copy = false;
        Current.Overwrite = false;
        // The file is deleted rather than rewritten; the next load with no file yields the same
        // defaults.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
