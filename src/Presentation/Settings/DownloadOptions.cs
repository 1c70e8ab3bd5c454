namespace DaltaNex.Presentation.Settings;

/// <summary>How downloads are made.</summary>
public sealed record DownloadOptions
{
    /// <summary>The qualities a download can ask for, best first.</summary>
    public static IReadOnlyList<string> Qualities { get; } = new[] { "1080p", "720p", "540p" };

    /// <summary>The most downloads at once: dramas times episodes.</summary>
    public const int MostAtOnce = 16;

    /// <summary>The folder dramas are saved under; null for the default.</summary>
    public string? SaveFolder { get; init; }
    /// <summary>The quality asked for, one of <see cref="Qualities"/>.</summary>
    public string Quality { get; init; } = Qualities[0];
    /// <summary>Dramas downloaded at once.</summary>
    public int DramasAtOnce { get; init; } = 2;
    /// <summary>Episodes of each drama downloaded at once.</summary>
    public int EpisodesAtOnce { get; init; } = 4;
    /// <summary>Whether episodes come with their subtitles.</summary>
    public bool Subtitles { get; init; }
    /// <summary>Whether a drama's episodes are joined into one file once all are in.</summary>
    public bool Merge { get; init; }
    /// <summary>Whether the episodes go once their merge checked out.</summary>
    public bool DeleteAfterMerge { get; init; }
    /// <summary>Whether an H.264 copy of each episode is made, for players without HEVC.</summary>
    public bool H264Copy { get; init; }
    /// <summary>Whether a file already there is downloaded again instead of kept.</summary>
    public bool Overwrite { get; init; }
}

/// <summary>The download options, kept where the downloads read them.</summary>
public interface IDownloadOptions
{
    /// <summary>The options as they are now (with the save folder in use filled in).</summary>
    DownloadOptions Current { get; }

    /// <summary>Raised after the options changed.</summary>
    event EventHandler? Changed;

    /// <summary>Changes the options with <paramref name="change"/>; they apply and are kept.</summary>
    void Update(Func<DownloadOptions, DownloadOptions> change);
}

/// <summary>The cover pictures kept on this PC.</summary>
public interface IAppCache
{
    /// <summary>How much room they take.</summary>
    Task<long> SizeAsync();

    /// <summary>Deletes them; they are fetched again when shown.</summary>
    void Clear();
}
