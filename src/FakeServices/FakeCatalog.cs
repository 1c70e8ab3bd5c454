/*
 * Serves a fixed, in-memory list of six dramas through the catalog and drama-details interfaces,
 * so the app can browse, rank, search, resolve pasted links and open drama details without any
 * network. Every list call filters or orders the same static Dramas array and passes the result to
 * Page, which cuts it into pages of 24 cards keyed by a numeric offset cursor. Creation times are
 * fixed once, relative to the UTC time when the type is first used, so ordering by Created stays
 * the same for the whole run. Qualities and subtitles are fixed answers, and fetching a cover
 * always throws.
 */
using System.Text.RegularExpressions;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.FakeServices;

/// <summary>
/// The sample run's catalog: a handful of dramas made here, listed, searched and found by their
/// numbers as the real catalog does, with no TikTok behind them.
/// </summary>
public sealed class FakeCatalog : ICatalogService, IDramaDetails
{
    /// <summary>
    /// Declared above Dramas because static initialisers run in text order; if it were moved below,
    /// Drama would read Now as its default value and every Created would fall at the same distant
    /// date.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>The sample dramas.</summary>
    public static IReadOnlyList<DramaCard> Dramas { get; } = new[]
    {
        Drama("7600000000000000001", "The Heiress Returns", 62, 48_200_000, "en", 3, "Cast out at her wedding, she comes back owning the company."),
        Drama("7600000000000000002", "Moonlit Vows", 40, 12_500_000, "en", 20, "A contract marriage under a full moon turns real."),
        Drama("7600000000000000003", "My Alpha Bodyguard", 75, 9_100_000, "en", 45, "The bodyguard her father hired hides a secret of his own.", free: true),
        Drama("7600000000000000004", "Second Chance at Sixteen", 58, 3_400_000, "en", 8, "She wakes up in high school with all she learned since."),
        Drama("7600000000000000005", "Ocean Heart", 36, 870_000, "es", 90, "Two rival resorts, one stormy summer."),
        Drama("7600000000000000006", "The Silent Chef", 48, 2_100_000, "ko", 2, "A chef who never speaks cooks for a city that won't listen."),
    };

    /// <summary>
    /// daysOld counts back from Now, so daysOld 3 gives a Created three days before the type was
    /// first used.
    /// </summary>
    private static DramaCard Drama(string id, string title, int episodes, long views, string language, int daysOld, string synopsis, bool free = false)
        => new(id, title) { Episodes = episodes, Views = views, Language = language, Created = Now.AddDays(-daysOld), Synopsis = synopsis, IsFreeNow = free };

    /// <inheritdoc/>
    public IReadOnlyList<FilterRow> Filters { get; } = new[]
    {
        new FilterRow("shelf", "Shelf", new[] { new FilterChoice("All", "All"), new FilterChoice("Trending", "Trending"), new FilterChoice("NewReleases", "New releases") }),
        new FilterRow("language", "Language", new[] { new FilterChoice("any", "Any language"), new FilterChoice("en", "English"), new FilterChoice("es", "Spanish"), new FilterChoice("ko", "Korean") }),
    };

    /// <summary>Where the sample keeps cover pictures.</summary>
    internal static string Covers { get; } = Path.Combine(Path.GetTempPath(), "DaltaNex sample", "covers");

    /// <inheritdoc/>
    public string CoverFolder => Covers;

    /// <inheritdoc/>
    public Task<CardPage> BrowseAsync(IReadOnlyDictionary<string, string> filters, string? cursor, CancellationToken ct)
    {
        // A missing language filter counts as "any", which keeps every drama.
        var language = filters.GetValueOrDefault("language", "any");
        var dramas = Dramas.Where(d => language == "any" || d.Language == language);
        // A missing or unknown shelf keeps the array's own order; Trending ranks by views, so
        // 48,200,000 comes first and 870,000 last.
        dramas = filters.GetValueOrDefault("shelf") switch
        {
            "Trending" => dramas.OrderByDescending(d => d.Views),
            "NewReleases" => dramas.OrderByDescending(d => d.Created),
            _ => dramas,
        };
        return Page(dramas.ToList(), cursor);
    }

    /// <inheritdoc/>
    public Task<CardPage> RankingAsync(string? cursor, CancellationToken ct) => Page(Dramas.OrderByDescending(d => d.Views).ToList(), cursor);

    /// <inheritdoc/>
    public Task<CardPage> LatestAsync(string? cursor, CancellationToken ct) => Page(Dramas.OrderByDescending(d => d.Created).ToList(), cursor);

    /// <inheritdoc/>
    public Task<CardPage> SearchAsync(string keyword, string? cursor, CancellationToken ct)
        => Page(Dramas.Where(d => d.Title.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase)).ToList(), cursor);

    /// <inheritdoc/>
    public Task<LinkFinding> FindAsync(string text, IProgress<string>? progress, CancellationToken ct)
    {
        // Takes every run of exactly 19 digits that does not touch another digit, so a 20-digit
        // number yields nothing; repeated ids are looked up once.
        var ids = Regex.Matches(text, @"(?<!\d)\d{19}(?!\d)").Select(m => m.Value).Distinct().ToList();
        // Ids with no sample drama become null here, and OfType drops them.
        var found = ids.Select(id => Dramas.FirstOrDefault(d => d.Id == id)).OfType<DramaCard>().ToList();
        // Failed counts ids found in the text but not in the sample: two ids with one match give
        // one drama and Failed 1. No videos or profiles are ever found.
        return Task.FromResult(new LinkFinding(found, Array.Empty<VideoCard>(), Array.Empty<ProfileCard>()) { Failed = ids.Count - found.Count });
    }

    /// <inheritdoc/>
    public Task<byte[]> CoverAsync(string url, CancellationToken ct) => throw new InvalidOperationException("The sample dramas have no cover pictures.");

    /// <inheritdoc/>
    public Task<DramaDetails> DetailsAsync(string dramaId, CancellationToken ct)
    {
        // An unknown id throws rather than returning empty details.
        var drama = Dramas.FirstOrDefault(d => d.Id == dramaId) ?? throw new InvalidOperationException("That drama isn't in the sample.");
        // Each episode id is the drama id with its last three digits replaced by the episode
        // number, padded to three digits.
        var episodes = Enumerable.Range(1, drama.Episodes).Select(n => new EpisodeInfo(n, dramaId[..^3] + n.ToString("000"))).ToList();
        return Task.FromResult(new DramaDetails(drama, episodes) { Creator = "Sample Studio" });
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<QualityOffer>> QualitiesAsync(IReadOnlyList<string> episodeIds, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<QualityOffer>>(new[] { new QualityOffer(1080, true, false), new QualityOffer(720, true, true), new QualityOffer(540, false, true) });

    /// <inheritdoc/>
    public Task<IReadOnlyList<string>> SubtitlesAsync(string episodeId, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<string>>(new[] { "en", "es" });

    /// <summary>
    /// The cursor is the index of the first card on the page; a null or non-numeric cursor starts
    /// at 0.
    /// </summary>
    private static Task<CardPage> Page(IReadOnlyList<DramaCard> dramas, string? cursor)
    {
        const int size = 24;
        var from = int.TryParse(cursor, out var at) ? at : 0;
        // next is the following offset only while cards remain past this page; with six dramas and
        // size 24, offset 0 gives null, so every list here fits on one page.
        var next = from + size < dramas.Count ? (from + size).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        // An offset past the end gives an empty page rather than an error, for example cursor
        // "50".
        return Task.FromResult(new CardPage(dramas.Skip(from).Take(size).ToList(), next));
    }
}
