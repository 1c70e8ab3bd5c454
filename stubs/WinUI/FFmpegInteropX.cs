// Stand-in for FFmpegInteropX's media source (FFmpegInteropX.FFmpegMediaSource), which no package
// registry here serves: with only the members the player uses, it hands the stream to Windows' own
// MediaSource, so the picture is decoded by Windows (Media Foundation) and not by FFmpeg.
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace FFmpegInteropX;

/// <summary>Which decoder the media source asks for.</summary>
public enum VideoDecoderMode { Automatic, ForceFFmpegSoftwareDecoder, ForceSystemDecoder }

/// <summary>How the media source decodes.</summary>
public sealed class MediaSourceConfig
{
    /// <summary>The video decoder asked for.</summary>
    public VideoDecoderMode VideoDecoderMode { get; set; }
}

/// <summary>The video stream being played and who decodes it.</summary>
public sealed class VideoStreamInfo(string decoderEngine, string hardwareDecoderStatus)
{
    /// <summary>Who decodes the picture.</summary>
    public string DecoderEngine { get; } = decoderEngine;
    /// <summary>Whether the graphics card decodes it.</summary>
    public string HardwareDecoderStatus { get; } = hardwareDecoderStatus;
}

/// <summary>A media source over a stream.</summary>
public sealed class FFmpegMediaSource : IDisposable
{
    private readonly IRandomAccessStream _stream;
    private MediaSource? _source;

    private FFmpegMediaSource(IRandomAccessStream stream) => _stream = stream;

    /// <summary>A media source reading <paramref name="stream"/>.</summary>
    public static Task<FFmpegMediaSource> CreateFromStreamAsync(IRandomAccessStream stream, MediaSourceConfig config)
        => Task.FromResult(new FFmpegMediaSource(stream));

    /// <summary>The video stream and its decoder, once an item plays.</summary>
    public VideoStreamInfo? CurrentVideoStream => _source is null ? null : new VideoStreamInfo("Windows (Media Foundation)", "system decoder");

    /// <summary>A playback item of the stream, decoded by Windows.</summary>
    public MediaPlaybackItem CreateMediaPlaybackItem() => new(_source = MediaSource.CreateFromStream(_stream, "video/mp4"));

    /// <inheritdoc/>
    public void Dispose()
    {
        _source?.Dispose();
        _stream.Dispose();
    }
}
