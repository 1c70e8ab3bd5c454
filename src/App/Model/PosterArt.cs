/*
 * Makes poster backgrounds from a single hue: a dark diagonal gradient whose three stops keep that
 * hue and drop in lightness and chroma from the top toward the bottom. The hue is rounded to a
 * whole degree and the brush is cached under it, so every caller asking for that degree shares one
 * brush instance. FromOklch turns each stop's lightness, chroma and hue into an opaque sRGB color.
 */
#pragma warning disable CA1416

using Microsoft.UI.Xaml.Media;

namespace DaltaNex.App.Model;

/// <summary>The poster picture as a WinUI brush: a diagonal three-stop gradient in the given hue,
/// cached per whole degree.</summary>
public static class PosterArt {
    private static readonly Dictionary<int, LinearGradientBrush> Cache = [];

    public static Brush For(double hue) {
        // A hue of 359.6 rounds to 360 and wraps to 0, so it shares the brush for 0.
        int degree = (int)Math.Round(hue) % 360;
        if (!Cache.TryGetValue(degree, out var brush)) {
            brush = new LinearGradientBrush {
                StartPoint = new Windows.Foundation.Point(0.37, 0),
                EndPoint = new Windows.Foundation.Point(0.63, 1),
            };
            // The stops step down in lightness and chroma together, giving the same hue at 0, 0.52
            // and 1 along the diagonal.
            brush.GradientStops.Add(new GradientStop { Color = FromOklch(0.47, 0.075, degree), Offset = 0 });
            brush.GradientStops.Add(new GradientStop { Color = FromOklch(0.31, 0.05, degree), Offset = 0.52 });
            brush.GradientStops.Add(new GradientStop { Color = FromOklch(0.17, 0.025, degree), Offset = 1 });
            Cache[degree] = brush;
        }
        return brush;
    }

    /// <summary>OKLCH → the closest sRGB Color:
    /// lightness/chroma/hue → OKLab → linear sRGB → gamma.</summary>
    public static Windows.UI.Color FromOklch(double lightness, double chroma, double hueDegrees) {
        // Channels that fall out of gamut are clamped to 0–1 before the sRGB transfer curve is
        // applied, so a linear 1 encodes to 1.055 − 0.055 = 1, or 255.
        byte Encode(double linear) {
            double c = Math.Clamp(linear, 0, 1);
            c = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
            return (byte)Math.Round(c * 255);
        }
        double hue = hueDegrees * Math.PI / 180;
        // Polar chroma and hue become the Cartesian a and b axes of OKLab.
        double a = chroma * Math.Cos(hue), b = chroma * Math.Sin(hue);
        // Each LMS cone response is cubed from OKLab before the linear sRGB mix is applied.
        double l = Math.Pow(lightness + 0.3963377774 * a + 0.2158037573 * b, 3);
        double m = Math.Pow(lightness - 0.1055613458 * a - 0.0638541728 * b, 3);
        double s = Math.Pow(lightness - 0.0894841775 * a - 1.2914855480 * b, 3);
        double red = 4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s;
        double green = -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s;
        double blue = -0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s;
        return Windows.UI.Color.FromArgb(255, Encode(red), Encode(green), Encode(blue));
    }
}
