using System.Globalization;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover;

/// <summary>The mark in a card's corner.</summary>
public enum CardFlag { None, New, Hot, Downloaded, Queued, FreeNow }

/// <summary>Which dramas are on this PC and which are downloading, for the cards' corner marks.</summary>
public interface ICardMarks
{
    /// <summary>Raised when a drama was downloaded, queued or left the queue.</summary>
    event EventHandler? Changed;

    /// <summary>Whether the drama is queued or downloading.</summary>
    bool IsQueued(string dramaId);

    /// <summary>Whether the drama is on this PC.</summary>
    bool IsDownloaded(string dramaId);
}

/// <summary>What one poster card shows.</summary>
public sealed class CardModel
{
    /// <summary>A drama's views at and above which its card says Hot.</summary>
    public const long HotViews = 10_000_000;
    private static readonly TimeSpan NewFor = TimeSpan.FromDays(14);

    /// <summary>The card of a catalog drama; <paramref name="now"/> tells New from old.</summary>
    public CardModel(DramaCard drama, DateTimeOffset now, int? rank = null)
    {
        Drama = drama;
        Rank = rank;
        IsNew = drama.Created is { } created && now - created < NewFor;
    }

    /// <summary>The card of a drama folder on this PC; <paramref name="folderOnly"/> when it has no catalog id.</summary>
    public CardModel(DramaCard drama, string folder, bool folderOnly)
    {
        Drama = drama;
        Folder = folder;
        FolderOnly = folderOnly;
    }

    /// <summary>A drama's hue, 0 to 359, the same for its id at every start.</summary>
    public static int HueOf(string id)
    {
        uint hash = 2166136261;
        foreach (var c in id ?? "") hash = (hash ^ c) * 16777619;
        return (int)(hash % 360);
    }

    /// <summary>The drama the card stands for.</summary>
    public DramaCard Drama { get; }
    /// <summary>The drama's id (a library folder's path for a folder with none).</summary>
    public string Id => Drama.Id;
    /// <summary>The drama's title.</summary>
    public string Title => Drama.Title;
    /// <summary>The cover's address.</summary>
    public string? CoverUrl => Drama.CoverUrl;
    /// <summary>The placeholder's hue.</summary>
    public int Hue => HueOf(Drama.Id);
    /// <summary>The episode count on the badge; 0 hides it.</summary>
    public int Episodes => Drama.Episodes;
    /// <summary>The line under the title.</summary>
    public string Meta => string.Join(" · ", new[]
    {
        Drama.Episodes > 0 ? Units.Count(Drama.Episodes, "episode") : "",
        Drama.Language.ToUpperInvariant(),
    }.Where(part => part.Length > 0));
    /// <summary>The views on the cover, e.g. "1.2M"; "" when none are known.</summary>
    public string Views => Drama.Views > 0 ? Counts.Views(Drama.Views) : "";
    /// <summary>What a screen reader says for the card.</summary>
    public string AccessibleName => Drama.Episodes > 0 ? $"{Drama.Title}, {Units.Count(Drama.Episodes, "episode")}" : Drama.Title;
    /// <summary>The drama's folder on this PC; null for a catalog card.</summary>
    public string? Folder { get; }
    /// <summary>A folder on this PC with no catalog drama behind it.</summary>
    public bool FolderOnly { get; }
    /// <summary>Whether the card shows its place in a ranking.</summary>
    public bool ShowsRank => Rank is not null;
    /// <summary>The card's place in a ranking, 1 first.</summary>
    public int? Rank { get; }
    /// <summary>Whether the drama came out lately.</summary>
    public bool IsNew { get; }

    /// <summary>The corner mark: on this PC, then downloading, then free now, new and hot.</summary>
    public CardFlag FlagWith(ICardMarks marks)
        => FolderOnly ? CardFlag.None
         : marks.IsDownloaded(Id) ? CardFlag.Downloaded
         : marks.IsQueued(Id) ? CardFlag.Queued
         : Drama.IsFreeNow ? CardFlag.FreeNow
         : IsNew ? CardFlag.New
         : Drama.Views >= HotViews ? CardFlag.Hot
         : CardFlag.None;
}

/// <summary>Counts as the cards show them.</summary>
public static class Counts
{
    /// <summary>"999", "1.2K", "3.4M", "1.1B".</summary>
    public static string Views(long n) =>
        n >= 1_000_000_000 ? (n / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + "B"
        : n >= 1_000_000 ? (n / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + "M"
        : n >= 1_000 ? (n / 1e3).ToString("0.#", CultureInfo.InvariantCulture) + "K"
        : n.ToString(CultureInfo.InvariantCulture);
}

/// <summary>What a card grid says in place of cards, and the button under it.</summary>
public sealed record GridMessage(string Title, string Text, string? ActionLabel);

/// <summary>One option of a filter row, as the chips show it.</summary>
public sealed record FilterOption(string Id, string Label, bool IsSelected);

/// <summary>A filter row as the chips show it.</summary>
public sealed record FilterPill(string Type, string Name, IReadOnlyList<FilterOption> Options);
