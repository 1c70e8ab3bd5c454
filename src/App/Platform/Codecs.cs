using Windows.Media.Core;

namespace DaltaNex.App.Platform;

/// <summary>Which video codecs Windows itself can decode.</summary>
public static class Codecs
{
    /// <summary>Whether Windows has an HEVC decoder (Microsoft's HEVC Video Extensions or a graphics driver's).</summary>
    public static async Task<bool> HasHevcDecoderAsync()
    {
        try
        {
            var found = await new CodecQuery().FindAllAsync(CodecKind.Video, CodecCategory.Decoder, CodecSubtypes.VideoFormatHevc);
            return found.Count > 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Current.Log.Warn("The HEVC decoder couldn't be looked for: " + ex.Message);
            return false;
        }
    }
}
