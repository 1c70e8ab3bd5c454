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

/// <summary>The sample run's cache: the covers it drew, counted in memory.</summary>
public sealed class FakeAppCache : IAppCache
{
    private long _bytes = 3 * 1024 * 1024;

    /// <inheritdoc/>
    public Task<long> SizeAsync() => Task.FromResult(_bytes);

    /// <inheritdoc/>
    public void Clear() => _bytes = 0;
}
