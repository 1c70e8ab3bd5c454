using Windows.UI.ViewManagement;

namespace DaltaNex.App.Theme;

/// <summary>The system's text size setting (Settings › Accessibility › Text size), read once at start.</summary>
public static class TextScaling
{
    /// <summary>How much larger text is drawn: 1 to 2.25; 1 when it can't be read.</summary>
    public static double Factor { get; } = Read();

    private static double Read()
    {
        try { return Math.Clamp(new UISettings().TextScaleFactor, 1, 2.25); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return 1; }
    }
}
