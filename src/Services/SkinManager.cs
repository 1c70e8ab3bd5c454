/*
 * Switches the application between a dark and a light look by writing brushes into the
 * application's resource dictionary and giving a window a flat, opaque frame. Apply calls
 * ApplyResources, then ApplyChrome. ApplyResources records Current, lets Wpf.Ui set its base
 * theme, and then overwrites the neutral, accent-fill and accent-text brushes from the fixed
 * tables below. ApplyChrome stops system theme tracking, removes any backdrop, installs a plain
 * WindowChrome and paints the window background. Most library and chrome failures are swallowed,
 * so a failed step leaves whatever was already in place.
 */
using System.Windows.Media;
using System.Windows.Shell;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace DaltaNex.Services;

public enum Skin { Dark, Light }

/// <summary>
/// Dark / light switch. "Light" is the user's "Window" choice and maps to Skin.Light.
/// </summary>
public static class SkinManager
{
    /// <summary>
    /// Stays Dark until ApplyResources runs. It is set before any other step, so it holds the
    /// requested skin even when later steps fail silently.
    /// </summary>
    public static Skin Current { get; private set; } = Skin.Dark;

    /// <summary>
    /// Matching ignores case, and anything else gives Dark, including null or empty. For example,
    /// "window" gives Light and "Auto" gives Dark.
    /// </summary>
    public static Skin Parse(string s) =>
        string.Equals(s, "Light", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(s, "Window", StringComparison.OrdinalIgnoreCase) ? Skin.Light : Skin.Dark;

    public static void Apply(Skin skin, FluentWindow window)
    {
        ApplyResources(skin);
        ApplyChrome(skin, window);
    }

    /// <summary>Theme resources used by dialogs too, not only the main window.</summary>
    public static void ApplyResources(Skin skin)
    {
        Current = skin;

        var theme = skin == Skin.Light ? ApplicationTheme.Light : ApplicationTheme.Dark;
        // The custom brushes are written after this call, so they replace any values the theme
        // library stored under the same keys.
        try { ApplicationThemeManager.Apply(theme, WindowBackdropType.None, updateAccent: false); } catch { }

        SetBrushes(skin == Skin.Light ? LightNeutral : DarkNeutral, on: true);
        // TikTok pink. The text brushes keep their own light/dark value
        // in both themes, or readable text goes dark on dark.
        SetBrushes(AccentFill, on: true);
        // Only the two accent text keys change with the skin. AccentFill is written with the same
        // values in both skins.
        SetBrushes(skin == Skin.Light ? AccentTextLight : AccentTextDark, on: true);
    }

    public static void ApplyChrome(Skin skin, FluentWindow w)
    {
        // No system theme watcher — it would re-apply the system accent and wipe the pink.
        try { SystemThemeWatcher.UnWatch(w); } catch { }

        // RemoveBackdrop runs next even when SetBackdrop returned early because the property was
        // already None.
        SetBackdrop(w, WindowBackdropType.None);
        try { WindowBackdrop.RemoveBackdrop(w); } catch { }

        ForceSolidChrome(w);

        // These match ApplicationBackgroundBrush in each neutral table: 244,245,247 is #F4F5F7 and
        // 32,32,32 is #202020.
        w.Background = new SolidColorBrush(skin == Skin.Light
            ? Color.FromRgb(244, 245, 247) : Color.FromRgb(32, 32, 32));

    }

    private static void SetBackdrop(FluentWindow w, WindowBackdropType type)
    {
        // Returns without touching the window when it already has this backdrop type.
        if (w.WindowBackdropType == type) return;
        try { w.WindowBackdropType = type; }
        catch
        {
            // This fallback runs only when the property setter threw. It drives WindowBackdrop
            // directly, and any error from it is dropped too.
            try
            {
                if (type == WindowBackdropType.None) WindowBackdrop.RemoveBackdrop(w);
                else WindowBackdrop.ApplyBackdrop(w, type);
            }
            catch
            {
            }
        }
    }

    private static void ForceSolidChrome(FluentWindow w)
    {
        try
        {
            // CaptionHeight 0 gives no caption drag area. Windows that can't be resized, such as
            // those set to NoResize, get a zero resize border.
            var chrome = new WindowChrome
            {
                CaptionHeight = 0,
                CornerRadius = new System.Windows.CornerRadius(0),
                GlassFrameThickness = new System.Windows.Thickness(0.00001),
                ResizeBorderThickness = w.ResizeMode == System.Windows.ResizeMode.CanResize
                    ? new System.Windows.Thickness(4)
                    : new System.Windows.Thickness(0),
                UseAeroCaptionButtons = false,
            };
            chrome.Freeze();
            WindowChrome.SetWindowChrome(w, chrome);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each key is overwritten in the application-wide dictionary, so dialogs pick up the change as
    /// well. With on false the keys are removed instead, but every call here passes true. A
    /// malformed hex string would throw from ConvertFromString, and nothing here catches it.
    /// </summary>
    private static void SetBrushes((string Key, string Hex)[] list, bool on)
    {
        var resources = System.Windows.Application.Current.Resources;
        foreach (var (key, hex) in list)
        {
            if (on)
                resources[key] = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(hex)!);
            else
                resources.Remove(key);
        }
    }

    // Just the neutral chrome.
    private static readonly (string Key, string Hex)[] DarkNeutral = new[]
    {
        ("ApplicationBackgroundBrush", "#202020"),
        ("CardBackgroundFillColorDefaultBrush", "#2A2A2A"),
        ("CardBackgroundFillColorSecondaryBrush", "#252525"),
        ("ControlFillColorDefaultBrush", "#2C2C2C"),
        ("ControlFillColorSecondaryBrush", "#333333"),
        ("ControlFillColorTertiaryBrush", "#3A3A3A"),
        ("CardStrokeColorDefaultBrush", "#383838"),
        ("ControlStrokeColorDefaultBrush", "#383838"),
    };

    /// <summary>
    /// Uses the same eight keys as DarkNeutral, so switching skins replaces every neutral brush
    /// rather than leaving some from the other skin.
    /// </summary>
    private static readonly (string Key, string Hex)[] LightNeutral = new[]
    {
        ("ApplicationBackgroundBrush", "#F4F5F7"),
        ("CardBackgroundFillColorDefaultBrush", "#FFFFFF"),
        ("CardBackgroundFillColorSecondaryBrush", "#FAFAFC"),
        ("ControlFillColorDefaultBrush", "#EFEFF3"),
        ("ControlFillColorSecondaryBrush", "#E7E7EC"),
        ("ControlFillColorTertiaryBrush", "#DFDFE6"),
        ("CardStrokeColorDefaultBrush", "#E5E5EA"),
        ("ControlStrokeColorDefaultBrush", "#D7D7DE"),
    };

    /// <summary>
    /// Each accent control has a rest colour plus lighter pointer-over and darker pressed variants,
    /// for example ToggleSwitchFillOn and its PointerOver and Pressed entries.
    /// </summary>
    private static readonly (string Key, string Hex)[] AccentFill = new[]
    {
        ("AccentFillColorDefaultBrush", "#FF4D82"),
        ("AccentFillColorSecondaryBrush", "#ED4576"),
        ("AccentFillColorTertiaryBrush", "#D63A68"),
        ("TextOnAccentFillColorPrimaryBrush", "#FFFFFF"),
        ("SystemAccentColorBrush", "#FF4D82"),
        ("SystemAccentColorPrimaryBrush", "#FF4D82"),
        ("SystemAccentColorSecondaryBrush", "#FF4D82"),
        ("SystemAccentColorTertiaryBrush", "#FF6398"),
        ("RadioButtonOuterEllipseCheckedStroke", "#FF4D82"),
        ("RadioButtonOuterEllipseCheckedStrokePointerOver", "#FF6398"),
        ("ToggleSwitchFillOn", "#FF4D82"),
        ("ToggleSwitchFillOnPointerOver", "#FF6398"),
        ("ToggleSwitchFillOnPressed", "#D63A68"),
        ("ToggleSwitchStrokeOn", "#FF4D82"),
        ("ToggleSwitchStrokeOnPointerOver", "#FF6398"),
        ("ToggleSwitchStrokeOnPressed", "#D63A68"),
        ("CheckBoxCheckBackgroundFillChecked", "#FF4D82"),
        ("CheckBoxCheckBackgroundFillCheckedPointerOver", "#FF6398"),
        ("CheckBoxCheckBackgroundFillCheckedPressed", "#D63A68"),
        // Wpf.Ui's own accent button skips the accent-text rule → blue normally.
        ("AccentButtonBackground", "#FF4D82"),
        ("AccentButtonBackgroundPointerOver", "#FF6398"),
        ("AccentButtonBackgroundPressed", "#D63A68"),
        ("AccentButtonBorderBrush", "#FF4D82"),
        ("AccentButtonForeground", "#FFFFFF"),
        ("AccentButtonForegroundPointerOver", "#FFFFFF"),
        ("AccentButtonForegroundPressed", "#F2E4EA"),
    };

    /// <summary>WCAG AA on dark elevated / light page.</summary>
    private static readonly (string Key, string Hex)[] AccentTextDark = new[]
    {
        ("AccentTextFillColorPrimaryBrush", "#26DDE3"),
        ("AccentTextFillColorSecondaryBrush", "#26DDE3"),
    };

    /// <summary>
    /// Uses the same two keys as AccentTextDark, so each skin overwrites the other's accent text
    /// colour.
    /// </summary>
    private static readonly (string Key, string Hex)[] AccentTextLight = new[]
    {
        ("AccentTextFillColorPrimaryBrush", "#0A757A"),
        ("AccentTextFillColorSecondaryBrush", "#0A757A"),
    };
}
