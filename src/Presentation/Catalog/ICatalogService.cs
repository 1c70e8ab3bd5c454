namespace DaltaNex.Presentation.Catalog;

/// <summary>What Browse, Ranking, Latest, Links and the covers need from the drama catalog.</summary>
public interface ICatalogService
{
    /// <summary>Browse's filter rows.</summary>
    IReadOnlyList<FilterRow> Filters { get; }

    /// <summary>A page of the dramas that fit the picked filters (row type to option id).</summary>
    Task<CardPage> BrowseAsync(IReadOnlyDictionary<string, string> filters, string? cursor, CancellationToken ct);

    /// <summary>The most watched dramas, a page at a time, first first.</summary>
    Task<CardPage> RankingAsync(string? cursor, CancellationToken ct);

    /// <summary>The newest dramas, a page at a time.</summary>
    Task<CardPage> LatestAsync(string? cursor, CancellationToken ct);

    /// <summary>A page of the dramas a keyword finds; throws <see cref="SignInNeededException"/> without a session.</summary>
    Task<CardPage> SearchAsync(string keyword, string? cursor, CancellationToken ct);

    /// <summary>The dramas, videos and profiles the links in <paramref name="text"/> lead to.</summary>
    Task<LinkFinding> FindAsync(string text, IProgress<string>? progress, CancellationToken ct);

    /// <summary>The folder the covers are kept in once fetched.</summary>
    string CoverFolder { get; }

    /// <summary>A cover picture's bytes.</summary>
    Task<byte[]> CoverAsync(string url, CancellationToken ct);
}

/// <summary>What the drama dialog needs to know about a drama.</summary>
public interface IDramaDetails
{
    /// <summary>The drama and its episodes.</summary>
    Task<DramaDetails> DetailsAsync(string dramaId, CancellationToken ct);

    /// <summary>The heights and codecs these episodes are offered at.</summary>
    Task<IReadOnlyList<QualityOffer>> QualitiesAsync(IReadOnlyList<string> episodeIds, CancellationToken ct);

    /// <summary>The subtitle languages of an episode.</summary>
    Task<IReadOnlyList<string>> SubtitlesAsync(string episodeId, CancellationToken ct);
}
