namespace DaltaNex.Presentation.Catalog;

/// <summary>A drama as the catalog lists it.</summary>
public sealed record DramaCard(string Id, string Title)
{
    /// <summary>The cover picture's address; null when it has none.</summary>
    public string? CoverUrl { get; init; }
    /// <summary>How many episodes it has; 0 when not known yet.</summary>
    public int Episodes { get; init; }
    /// <summary>How many times it was watched.</summary>
    public long Views { get; init; }
    /// <summary>Its language code, e.g. "en"; "" when not known.</summary>
    public string Language { get; init; } = "";
    /// <summary>What it is about.</summary>
    public string Synopsis { get; init; } = "";
    /// <summary>When it came out; null when not known.</summary>
    public DateTimeOffset? Created { get; init; }
    /// <summary>Whether TikTok offers it free for a limited time.</summary>
    public bool IsFreeNow { get; init; }
}

/// <summary>A TikTok video that belongs to no drama.</summary>
public sealed record VideoCard(string Id, string Title, string Author, string Length)
{
    /// <summary>Its picture's address; null when it has none.</summary>
    public string? CoverUrl { get; init; }
    /// <summary>How many times it was played.</summary>
    public long Plays { get; init; }
}

/// <summary>A TikTok creator's profile and its videos.</summary>
public sealed record ProfileCard(string Id, string Title, string Name, string Handle)
{
    /// <summary>The profile picture's address; null when it has none.</summary>
    public string? AvatarUrl { get; init; }
    /// <summary>The profile's videos, newest first.</summary>
    public IReadOnlyList<VideoCard> Videos { get; init; } = Array.Empty<VideoCard>();
}

/// <summary>One episode of a drama.</summary>
public sealed record EpisodeInfo(int Number, string Id);

/// <summary>A drama with its episode list.</summary>
public sealed record DramaDetails(DramaCard Card, IReadOnlyList<EpisodeInfo> Episodes)
{
    /// <summary>Who made it; "" when not known.</summary>
    public string Creator { get; init; } = "";
}

/// <summary>One height an episode is offered at, with its codecs.</summary>
public sealed record QualityOffer(int Height, bool Hevc, bool H264);

/// <summary>A page of a listing; <see cref="Next"/> asks for the page after it, null at the end.</summary>
public sealed record CardPage(IReadOnlyList<DramaCard> Cards, string? Next);

/// <summary>One option of a filter row.</summary>
public sealed record FilterChoice(string Id, string Label);

/// <summary>A filter row Browse offers: its type, its name and its options, the default first.</summary>
public sealed record FilterRow(string Type, string Name, IReadOnlyList<FilterChoice> Options);

/// <summary>What pasted links lead to.</summary>
public sealed record LinkFinding(IReadOnlyList<DramaCard> Dramas, IReadOnlyList<VideoCard> Videos, IReadOnlyList<ProfileCard> Profiles)
{
    /// <summary>Links that led to nothing.</summary>
    public int Failed { get; init; }
    /// <summary>Links to other sites than TikTok.</summary>
    public int Foreign { get; init; }
    /// <summary>The site of the first such link.</summary>
    public string? ForeignHost { get; init; }
}

/// <summary>TikTok answered that it wants a signed-in account for this.</summary>
public sealed class SignInNeededException(string message) : Exception(message);
