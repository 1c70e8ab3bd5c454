using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;

namespace DaltaNex.App.Platform;

/// <summary>Text to the clipboard.</summary>
public static class ClipboardText
{
    /// <summary>Copies <paramref name="text"/>; false when the clipboard refused (another app holds it).</summary>
    public static bool TryCopy(string text)
    {
        try
        {
            var content = new DataPackage();
            content.SetText(text);
            Clipboard.SetContent(content);
            return true;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
        {
            App.Current.Log.Warn("The clipboard refused the text: " + ex.Message);
            return false;
        }
    }
}
