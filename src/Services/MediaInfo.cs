namespace DaltaNex.Services;

/// <summary>
/// Container shape of a file: codecs, frame size and duration.
/// </summary>
public sealed record MediaInfo(
    string VideoCodec, string AudioCodec, int Width, int Height, double Duration)
{
    /// <summary>
    /// An empty AudioCodec means the file has no audio track.
    /// </summary>
    public bool HasAudio => AudioCodec.Length > 0;
    /// <summary>
    /// Example: codec "h264" at 1080x1920 gives "h264:1080x1920".
    /// </summary>
    public string Shape => $"{VideoCodec}:{Width}x{Height}";
}
