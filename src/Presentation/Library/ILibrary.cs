using DaltaNex.Presentation.Downloads;

namespace DaltaNex.Presentation.Library;

/// <summary>A drama downloaded to this PC: its folder and what is in it.</summary>
public sealed record LibraryItem(string DramaId, string Title, string Folder)
{
    /// <summary>The cover: a local file or an address.</summary>
    public string? CoverUrl { get; init; }
    /// <summary>How many episodes the drama has; 0 when not known.</summary>
    public int Episodes { get; init; }
    /// <summary>How many whole episodes are here.</summary>
    public int Downloaded { get; init; }
    /// <summary>Whether a merged copy of the drama is here.</summary>
    public bool HasMerged { get; init; }
    /// <summary>How much room the folder takes.</summary>
    public long Bytes { get; init; }
    /// <summary>Whether the folder names no catalog drama (its id is then the folder).</summary>
    public bool FolderOnly { get; init; }
    /// <summary>The placeholder's hue.</summary>
    public int Hue => Discover.CardModel.HueOf(DramaId);
    /// <summary>Episodes the drama has that aren't here.</summary>
    public int Missing => Math.Max(0, Episodes - Downloaded);
}

/// <summary>A drama's files on this PC: a merged copy, or its episodes by number.</summary>
public sealed record EpisodeFiles(bool Merged, IReadOnlyDictionary<int, string> Files)
{
    /// <summary>No files.</summary>
    public static EpisodeFiles None { get; } = new(false, new Dictionary<int, string>());
}

/// <summary>The dramas downloaded to the save folder, and what can be done with them.</summary>
public interface ILibrary
{
    /// <summary>The save folder.</summary>
    string Folder { get; }

    /// <summary>Raised when the save folder moved.</summary>
    event EventHandler? Changed;

    /// <summary>The dramas in the save folder.</summary>
    Task<IReadOnlyList<LibraryItem>> ScanAsync(CancellationToken ct);

    /// <summary>A drama's files: its whole episodes, or its merged copy when it has no episodes left.</summary>
    Task<EpisodeFiles> EpisodeFilesAsync(LibraryItem item);

    /// <summary>Queues the joining of a drama's episodes into one file.</summary>
    QueueResult Merge(LibraryItem item);

    /// <summary>Queues again the drama's episodes that are missing or broken; what it did, in words.</summary>
    Task<QueueResult> UpdateAsync(LibraryItem item, CancellationToken ct);

    /// <summary>Deletes the drama's folder (to the Recycle Bin on Windows); false when it couldn't.</summary>
    Task<bool> DeleteAsync(LibraryItem item);
}
