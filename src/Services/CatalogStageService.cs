namespace DaltaNex.Services;

/// <summary>
/// Explicit values; keep them fixed when adding members.
/// </summary>
public enum CatalogShelf { Trending = 7, NewReleases = 8, Latest = 9, All = 10 }

public enum Skin { Dark, Light }

/// <summary>The catalog's shelves (TikTok's drama channels), listed a page at a time through the page.</summary>
public static class CatalogStageService
{
    /// <summary>
    /// One page of a shelf's dramas in a store region: "auto" for the account's own, or a region
    /// chip as the settings name it ("od:US"). Throws when TikTok gives no listing.
    /// </summary>
    public static async Task<(List<Models.CartDrama> Dramas, string? Next)> ShelfAsync(ITikTokPage page, CatalogShelf shelf,
        string region, string cursor, CancellationToken ct)
    {
        var body = await page.DramaApiAsync("/api/drama/channel/drama_list/", new Dictionary<string, string>
        {
            ["channelId"] = ((int)shelf).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["storeRegion"] = region.StartsWith("od:", StringComparison.Ordinal) ? region[3..] : ITikTokPage.AutoStoreRegion,
            ["cursor"] = cursor,
            ["count"] = "20",
        }, ct);
        var dramas = new List<Models.CartDrama>();
        var (raw, hasMore, next) = SearchService.ParseDramaList(body, new HashSet<string>(), dramas);
        if (raw == 0 && !body.Contains("\"dramaList\"", StringComparison.Ordinal))
            throw new InvalidOperationException("TikTok didn't list this shelf — try again.");
        // A page that gives the same cursor back would loop; it ends the shelf.
        return (dramas, hasMore && !string.IsNullOrEmpty(next) && next != cursor ? next : null);
    }
}
