using System.Security.Cryptography;
using System.Text;

namespace DaltaNex.Presentation.Catalog;

/// <summary>
/// Cover pictures as local files: each address is fetched once, kept in the catalog's cover
/// folder, and at most <c>maxInFlight</c> fetches run at a time.
/// </summary>
public sealed class CoverLoader(ICatalogService catalog, Action<string> log, int maxInFlight)
{
    private readonly SemaphoreSlim _slots = new(maxInFlight, maxInFlight);
    private readonly Dictionary<string, Task<string?>> _fetching = new();
    private readonly object _sync = new();

    /// <summary>The local file of the picture at <paramref name="url"/>; null when there is none or it can't be had.</summary>
    public async Task<string?> GetAsync(string? url, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(url)) return null;
        // A cover already on this PC (a downloaded drama's) is its own file.
        if (Path.IsPathFullyQualified(url)) return File.Exists(url) ? url : null;
        var file = Path.Combine(catalog.CoverFolder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32] + ".img");
        if (File.Exists(file)) return file;
        Task<string?> fetch;
        lock (_sync)
        {
            if (!_fetching.TryGetValue(url, out fetch!))
                _fetching[url] = fetch = FetchAsync(url, file);
        }
        // One caller giving up doesn't stop the fetch the others wait for.
        return await fetch.WaitAsync(ct);
    }

    private async Task<string?> FetchAsync(string url, string file)
    {
        await _slots.WaitAsync();
        try
        {
            var bytes = await catalog.CoverAsync(url, CancellationToken.None);
            Directory.CreateDirectory(catalog.CoverFolder);
            var partial = file + "." + Guid.NewGuid().ToString("N")[..8];
            await File.WriteAllBytesAsync(partial, bytes);
            File.Move(partial, file, overwrite: true);
            return file;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log($"Cover {url} couldn't be fetched: {ex.Message}");
            return null;
        }
        finally
        {
            _slots.Release();
            lock (_sync) _fetching.Remove(url);
        }
    }
}
