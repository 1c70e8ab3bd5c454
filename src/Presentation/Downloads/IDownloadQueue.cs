using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Downloads;

/// <summary>What to download of a drama, and how.</summary>
public sealed record DownloadRequest(DramaCard Drama)
{
    /// <summary>The episodes to download; null for all of them.</summary>
    public IReadOnlyList<EpisodeInfo>? Episodes { get; init; }
    /// <summary>The quality, one of <see cref="Settings.DownloadOptions.Qualities"/>; null for the settings' one.</summary>
    public string? Quality { get; init; }
    /// <summary>The subtitle language; "" for none, null for what the settings say.</summary>
    public string? Subtitles { get; init; }
}

/// <summary>What queueing did: how many episodes went in, how many were there already, or why none could.</summary>
public sealed record QueueResult(int Queued, int Already, string? Problem = null);

/// <summary>One drama (or library task) in the queue, as it is now.</summary>
public sealed record QueueEntry(string DramaId, string Title)
{
    /// <summary>The cover's address.</summary>
    public string? CoverUrl { get; init; }
    /// <summary>The quality asked for, e.g. "720p"; "" for a task.</summary>
    public string Quality { get; init; } = "";
    /// <summary>Its episodes, or 1 for a task.</summary>
    public int Total { get; init; }
    /// <summary>Finished.</summary>
    public int Done { get; init; }
    /// <summary>Failed.</summary>
    public int Failed { get; init; }
    /// <summary>Transferring or being joined now.</summary>
    public int Running { get; init; }
    /// <summary>Waiting their turn.</summary>
    public int Waiting { get; init; }
    /// <summary>Paused.</summary>
    public int Paused { get; init; }
    /// <summary>Held back by the plan.</summary>
    public int Held { get; init; }
    /// <summary>Why the plan holds them back (the licence server's reason), when it does.</summary>
    public string? HeldReason { get; init; }
    /// <summary>How far it is, 0 to 100.</summary>
    public double Percent { get; init; }
    /// <summary>Bytes a second it transfers now.</summary>
    public long BytesPerSecond { get; init; }
    /// <summary>How long it has left; null when not known.</summary>
    public TimeSpan? Left { get; init; }
    /// <summary>The folder its files go to; null until known.</summary>
    public string? Folder { get; init; }
    /// <summary>What it is doing, or what it made.</summary>
    public string Status { get; init; } = "";
    /// <summary>Why the last of its failures failed.</summary>
    public string? Problem { get; init; }
    /// <summary>A merge or H.264 task rather than episodes.</summary>
    public bool IsTask { get; init; }

    /// <summary>Whether any of it still runs or waits to.</summary>
    public bool IsGoing => Running + Waiting > 0;
}

/// <summary>The download queue: dramas, their episodes and the library's tasks.</summary>
public interface IDownloadQueue
{
    /// <summary>Raised on the UI thread when anything in the queue moved.</summary>
    event EventHandler? Changed;

    /// <summary>Each drama in the queue, first queued first.</summary>
    IReadOnlyList<QueueEntry> Entries { get; }

    /// <summary>Queues the episodes of a drama that aren't queued already.</summary>
    Task<QueueResult> EnqueueAsync(DownloadRequest request);

    /// <summary>Queues videos that belong to no drama.</summary>
    Task<QueueResult> EnqueueVideosAsync(IReadOnlyList<VideoCard> videos);

    /// <summary>Queues a profile's videos as one download.</summary>
    Task<QueueResult> EnqueueProfileAsync(ProfileCard profile);

    /// <summary>Stops the drama's running episodes and holds the waiting ones.</summary>
    void Pause(string dramaId);

    /// <summary>Lets the drama's paused episodes go on.</summary>
    void Resume(string dramaId);

    /// <summary>Tries the drama's failed episodes again.</summary>
    void Retry(string dramaId);

    /// <summary>Stops the drama and takes it out of the queue.</summary>
    void Remove(string dramaId);

    /// <summary>Stops everything and empties the queue of what didn't finish.</summary>
    void StopAll();

    /// <summary>Takes the finished dramas out of the queue.</summary>
    void ClearFinished();
}
