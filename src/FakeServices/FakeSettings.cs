using DaltaNex.Presentation.Settings;

namespace DaltaNex.FakeServices;

/// <summary>The sample run's download options, kept in memory for the run.</summary>
public sealed class FakeDownloadOptions : IDownloadOptions
{
    /// <inheritdoc/>
    public DownloadOptions Current { get; private set; } = new()
    {
        SaveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TikTok ShortDrama"),
    };

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public void Update(Func<DownloadOptions, DownloadOptions> change)
    {
        Current = change(Current);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>The sample run's cache: the sample's cover folder.</summary>
public sealed class FakeAppCache : IAppCache
{
    /// <inheritdoc/>
    public Task<long> SizeAsync() => Task.FromResult(Directory.Exists(FakeCatalog.Covers)
        ? Directory.EnumerateFiles(FakeCatalog.Covers).Sum(f => new FileInfo(f).Length) : 0L);

    /// <inheritdoc/>
    public void Clear()
    {
        if (Directory.Exists(FakeCatalog.Covers)) Directory.Delete(FakeCatalog.Covers, true);
    }
}
