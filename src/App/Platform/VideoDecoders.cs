using FFmpegInteropX;

namespace DaltaNex.App.Platform;

/// <summary>Which decoder the player uses.</summary>
public enum VideoDecoder { FFmpeg, Windows }

/// <summary>The player's decoders: FFmpeg's by default, Windows' own on request (<c>--decoder=windows</c>).</summary>
public static class VideoDecoders
{
    /// <summary>Windows' own decoder (Media Foundation).</summary>
    public const VideoDecoder Windows = VideoDecoder.Windows;

    /// <summary>The decoder the command line asks for (<c>--decoder=ffmpeg|windows</c>); null when it asks for none.</summary>
    public static VideoDecoder? FromCommandLine(string[] args)
    {
        foreach (var arg in args)
            if (arg.StartsWith("--decoder=", StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse<VideoDecoder>(arg["--decoder=".Length..], ignoreCase: true, out var decoder))
                return decoder;
        return null;
    }

    /// <summary>FFmpeg's settings for a decoder: the graphics card's when it can, else the processor's.</summary>
    public static MediaSourceConfig FFmpegConfig(VideoDecoder decoder)
        => new() { VideoDecoderMode = decoder == VideoDecoder.FFmpeg ? VideoDecoderMode.Automatic : VideoDecoderMode.ForceSystemDecoder };
}
