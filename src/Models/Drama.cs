/*
 * Holds a series' catalog fields and its episodes as init-only values that raise no change events;
 * Episodes starts as an empty list rather than null.
 */
using System.Collections.Generic;

namespace DaltaNex.Models;

public sealed class Drama
{
    public string DramaId { get; init; } = "";
    public string Name { get; init; } = "";
    public int NumVideos { get; init; }
    public bool IsLimitedFree { get; init; }
    public long NumWatched { get; init; }
    public long CreateTime { get; init; }
    public string? CoverUrl { get; init; }
    public string Language { get; init; } = "";
    public string Description { get; init; } = "";
    public List<Episode> Episodes { get; init; } = new();
}
