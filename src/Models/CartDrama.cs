using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaltaNex.Models;

/// <summary>A series in the browse cart; <see cref="Episodes"/> are filled in once it is resolved.</summary>
public sealed class CartDrama : INotifyPropertyChanged
{
    public required string DramaId { get; init; }
    public required string Name { get; init; }
    public int NumVideos { get; set; }
    public long NumWatched { get; set; }
    public long CreateTime { get; set; }
    public bool IsLimitedFree { get; set; }
    /// <summary>Portrait poster.</summary>
    public string? CoverUrl { get; set; }
    /// <summary>Landscape frame; the grid falls back to CoverUrl.</summary>
    public string? ThumbUrl { get; set; }

    /// <summary>Link to the first episode's page. An unknown or unusable author handle is
    /// replaced by "_"; no link without a valid first episode id.</summary>
    public string? WebUrl
    {
        get
        {
            // Rejects empty ids and ids over 25 characters or with any non-digit, so the link is
            // built only from a plain numeric id.
            if (FirstEpisodeId.Length is 0 or > 25 || !FirstEpisodeId.All(char.IsAsciiDigit))
                return null;
            // The handle goes into the URL path unescaped, so only letters, digits, '.' and '_' up
            // to 64 characters pass; anything else, including an empty handle, becomes "_".
            var handle = AuthorHandle.Length is > 0 and <= 64
                && AuthorHandle.All(c => char.IsAsciiLetterOrDigit(c) || c == '.' || c == '_')
                ? AuthorHandle : "_";
            return "https://www.tiktok.com/@" + handle + "/video/" + FirstEpisodeId;
        }
    }
    /// <summary>Prefer the feed frame if it has one, else the catalog cover.</summary>
    public string GridCoverUrl => ThumbUrl ?? CoverUrl ?? "";
    /// <summary>
    /// Resolution is judged only by whether episodes were filled in; a series that resolves to zero
    /// episodes stays unresolved.
    /// </summary>
    public bool IsResolved => Episodes.Count > 0;
    public bool HasCover => !string.IsNullOrEmpty(CoverUrl);

    /// <summary>Checkbox state only.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnChanged(); } }
    }
    private bool _isSelected;

    /// <summary>Status chip for the card. Empty = no chip shown.</summary>
    public string Badge
    {
        get => _badge;
        // HasBadge is derived from the badge text, so it is raised alongside it.
        set { if (_badge != value) { _badge = value; OnChanged(); OnChanged(nameof(HasBadge)); } }
    }
    private string _badge = "";
    public bool HasBadge => _badge.Length > 0;
    /// <summary>1-based rank within the current catalog surface; 0 = no rank. A rank is
    /// prepended as "#n" to <see cref="GridMeta"/>.</summary>
    public int Rank { get; set; }

    /// <summary>Grid-only meta line: rank, episode count and views.</summary>
    public string GridMeta
    {
        get
        {
            // Views are left out when the count is zero or negative, e.g. "31 eps" versus "31 eps
            // · 2.4M".
            var meta = NumWatched > 0 ? $"{NumVideos} eps · {ViewsText}" : $"{NumVideos} eps";
            return Rank > 0 ? $"#{Rank} · {meta}" : meta;
        }
    }

    public string Language { get; set; } = "";
    public string LangText => string.IsNullOrWhiteSpace(Language) ? "" : Language.ToUpperInvariant();
    public string ViewsText => FormatCount(NumWatched);
    public string Description { get; set; } = "";

    /// <summary>Card meta line: "31 eps" plus lang and views when known.</summary>
    public string Meta
    {
        get
        {
            var parts = new List<string> { $"{NumVideos} eps" };
            if (LangText.Length > 0) parts.Add(LangText);
            if (NumWatched > 0) parts.Add(ViewsText + " views");
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// One decimal at most, and a trailing ".0" is dropped: 1_250_000 gives "1.3M", 1_000 gives
    /// "1K", 999 gives "999".
    /// </summary>
    public static string FormatCount(long n) =>
        n >= 1_000_000_000 ? $"{n / 1e9:0.#}B" : n >= 1_000_000 ? $"{n / 1e6:0.#}M"
        : n >= 1_000 ? $"{n / 1e3:0.#}K" : n.ToString();

    public string AuthorUid { get; set; } = "";
    public string AuthorHandle { get; set; } = "";
    public string FirstEpisodeId { get; set; } = "";
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>Re-raise the display props after NumVideos/NumWatched are changed in place.</summary>
    public void RaiseMeta()
    {
        OnChanged(nameof(NumVideos));
        OnChanged(nameof(Meta));
        OnChanged(nameof(ViewsText));
        OnChanged(nameof(LangText));
        OnChanged(nameof(GridMeta));
    }
    public List<Episode> Episodes { get; set; } = new();
}
