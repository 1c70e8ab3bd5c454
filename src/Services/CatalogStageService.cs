namespace DaltaNex.Services;

/// <summary>
/// Explicit values; keep them fixed when adding members.
/// </summary>
public enum CatalogShelf { Trending = 7, NewReleases = 8, Latest = 9, All = 10 }
