using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover;

/// <summary>
/// Browse: the catalog's dramas under the filter chips, or, while the search box has text, the
/// dramas that text finds. A pasted link isn't searched: the page offers to open it in Links.
/// </summary>
public sealed class BrowseViewModel : FeedViewModel
{
    private readonly ICatalogService _catalog;
    private readonly AppSettingsStore _settings;
    private readonly SavedLists? _lists;
    private readonly Func<string, bool> _looksLikeLink;
    private IReadOnlyList<FilterPill> _rows = Array.Empty<FilterPill>();

    /// <summary>
    /// Browse over <paramref name="catalog"/>, its picks kept in <paramref name="settings"/>;
    /// <paramref name="looksLikeLink"/> tells a pasted link from words (null: anything naming
    /// tiktok.com or starting with http). A sign-in through <paramref name="gate"/> reloads a
    /// listing that wanted one.
    /// </summary>
    public BrowseViewModel(ICatalogService catalog, AppSettingsStore settings, Action<string> log, TimeProvider? time,
        Func<string, bool>? looksLikeLink, SignInGate gate, SavedLists? lists) : base(log, time)
    {
        _catalog = catalog;
        _settings = settings;
        _lists = lists;
        _looksLikeLink = looksLikeLink ?? LooksLikeLink;
        gate.Account.SignedIn += (_, _) =>
        {
            if (Feed.NeedsSignIn) ShowFeed();
        };
        ShowFeed(load: false);
    }

    /// <summary>The filter rows with their picks.</summary>
    public IReadOnlyList<FilterPill> Rows { get => _rows; private set { _rows = value; Raise(nameof(Rows), nameof(AnyFilterSet)); } }

    /// <summary>The words searched, or the link pasted; "" on the chips.</summary>
    public string Query { get; private set; } = "";

    /// <summary>Whether the cards are a search's.</summary>
    public bool IsSearching => Query.Length > 0 && !ShowsLinkHint;

    /// <summary>Whether the search box holds a link, which Links opens.</summary>
    public bool ShowsLinkHint { get; private set; }

    /// <summary>The page's heading.</summary>
    public string Title => ShowsLinkHint ? "Open a link" : IsSearching ? $"Results for “{Query}”" : "Browse";

    /// <summary>Whether a chip other than each row's first is picked.</summary>
    public bool AnyFilterSet => Rows.Any(row => row.Options.Count > 0 && !row.Options[0].IsSelected);

    /// <summary>A line above a search's cards; null on the chips.</summary>
    public string? SearchNote => !IsSearching ? null
        : Feed.State == FeedState.Loading ? $"Searching TikTok for “{Query}”…"
        : Feed.State == FeedState.Ready ? (Feed.AtEnd ? Units.Count(Feed.Cards.Count, "drama") + " found" : "Dramas whose titles match")
        : null;

    /// <inheritdoc/>
    protected override GridMessage EmptyMessage => IsSearching
        ? new GridMessage("No dramas found", $"Nothing on TikTok matches “{Query}”. Try other words.", null)
        : new GridMessage("No dramas here", "No drama fits these filters.", "Reset filters");

    /// <summary>The search box's text: words search, a link shows the Links hint, nothing goes back to the chips.</summary>
    public void Search(string text)
    {
        text = (text ?? "").Trim();
        if (text == Query) return;
        Query = text;
        ShowsLinkHint = text.Length > 0 && _looksLikeLink(text);
        ShowFeed();
    }

    /// <summary>Back to the chips.</summary>
    public void ClearSearch() => Search("");

    /// <summary>Picks option <paramref name="id"/> of row <paramref name="type"/>; the pick is kept.</summary>
    public void Pick(string type, string id)
    {
        if (_catalog.Filters.FirstOrDefault(r => r.Type == type) is not { } row || row.Options.All(o => o.Id != id)) return;
        var picks = new Dictionary<string, string>(_settings.Current.BrowseFilters) { [type] = id };
        _settings.Update(s => s with { BrowseFilters = picks });
        ShowFeed();
    }

    /// <summary>Every row back to its first option.</summary>
    public void ResetFilters()
    {
        _settings.Update(s => s with { BrowseFilters = new Dictionary<string, string>() });
        if (!IsSearching && !ShowsLinkHint) ShowFeed();
        else Rows = PillsFor(Picks());
    }

    /// <inheritdoc/>
    public override Task RunMessageActionAsync()
    {
        if (Feed.State == FeedState.Empty && !IsSearching)
        {
            ResetFilters();
            return Task.CompletedTask;
        }
        return base.RunMessageActionAsync();
    }

    /// <summary>Each row's picked option id, the first where none is kept.</summary>
    private Dictionary<string, string> Picks()
        => _catalog.Filters.ToDictionary(row => row.Type, row =>
            _settings.Current.BrowseFilters.TryGetValue(row.Type, out var id) && row.Options.Any(o => o.Id == id) ? id : row.Options[0].Id);

    private IReadOnlyList<FilterPill> PillsFor(IReadOnlyDictionary<string, string> picks)
        => _catalog.Filters.Select(row => new FilterPill(row.Type, row.Name,
            row.Options.Select(o => new FilterOption(o.Id, o.Label, picks[row.Type] == o.Id)).ToList())).ToList();

    /// <summary>A new feed for the picks or the search; it starts loading unless <paramref name="load"/> is false.</summary>
    private void ShowFeed(bool load = true)
    {
        var picks = Picks();
        Rows = PillsFor(picks);
        var query = Query;
        Feed = IsSearching
            ? CardFeed.Of((cursor, ct) => _catalog.SearchAsync(query, cursor, ct), Log, Time)
            : CardFeed.Of((cursor, ct) => _catalog.BrowseAsync(picks, cursor, ct), Log, Time, lists: _lists,
                          listName: "browse " + string.Join(" ", picks.Values));
        Feed.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(CardFeed.State) or nameof(CardFeed.AtEnd)) Raise(nameof(SearchNote));
        };
        Raise(nameof(Query), nameof(IsSearching), nameof(ShowsLinkHint), nameof(Title), nameof(SearchNote));
        if (load && !ShowsLinkHint) _ = Feed.EnsureLoadedAsync();
    }

    private static bool LooksLikeLink(string text)
        => text.Contains("tiktok.com", StringComparison.OrdinalIgnoreCase) || text.Contains("tiktokw.us", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}
