using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using DaltaNex.App.Model;

namespace DaltaNex.App.Controls;

/// <summary>
/// A poster's picture (a placeholder behind it, so a poster with no picture still reads as one).
///
/// DecodeWidth is the width the picture is decoded at, so full-size frames are not kept in memory
/// for small tiles.
/// </summary>
public sealed partial class CoverArt : Microsoft.UI.Xaml.Controls.UserControl
{
    public static readonly DependencyProperty CoverUrlProperty = DependencyProperty.Register(
        nameof(CoverUrl), typeof(string), typeof(CoverArt),
        new PropertyMetadata(null, (d, _) => ((CoverArt)d).ShowCover()));

    public static readonly DependencyProperty HueProperty = DependencyProperty.Register(
        nameof(Hue), typeof(int), typeof(CoverArt),
        new PropertyMetadata(0, (d, _) => ((CoverArt)d).ShowArt()));

    public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(
        nameof(Radius), typeof(double), typeof(CoverArt),
        new PropertyMetadata(12.0, (d, _) => ((CoverArt)d).ShowArt()));

    /// <summary>
    /// Read only when a cover is built, so a change affects the next cover, not the one shown.
    /// </summary>
    public int DecodeWidth { get; set; } = 240;

    private string? _shown;

    public CoverArt()
    {
        InitializeComponent();
        // The placeholder is painted here because the Hue and Radius callbacks only run when those
        // values change from their defaults.
        ShowArt();
    }

    public string? CoverUrl { get => (string?)GetValue(CoverUrlProperty); set => SetValue(CoverUrlProperty, value); }
    public int Hue { get => (int)GetValue(HueProperty); set => SetValue(HueProperty, value); }
    public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }

    private void ShowArt()
    {
        Root.Background = PosterArt.For(Hue);
        Root.CornerRadius = new CornerRadius(Radius);
    }

    private async void ShowCover()
    {
        string? url = CoverUrl;
        // Setting the same URL again does nothing, which avoids a second fetch and a flicker.
        if (url == _shown)
        {
            return;
        }
        _shown = url;
        // The old cover is cleared and hidden at once, so a recycled tile never shows the previous
        // poster while the new one loads.
        Cover.Source = null;
        Cover.Opacity = 0;
        try
        {
            // The await can finish after CoverUrl has changed, so the result is checked against
            // _shown and dropped if stale; otherwise an older cover could replace a newer one.
            string? path = await App.Current.Covers.GetAsync(url);
            if (path is null || _shown != url)
            {
                return;
            }
            Cover.Source = new BitmapImage
            {
                DecodePixelType = DecodePixelType.Logical,
                DecodePixelWidth = DecodeWidth,
                UriSource = new Uri(path),
            };
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A missing cover is recoverable (the placeholder remains), but it is logged:
            App.Current.Log.Warn($"Cover {url}: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// The cover stays transparent until it has decoded, so the placeholder shows until then.
    /// </summary>
    private void Cover_ImageOpened(object sender, RoutedEventArgs e) => Cover.Opacity = 1;

    /// <summary>
    /// A cover that fails to load (expired, a CDN 403, a URL that moved) leaves the placeholder
    /// behind it showing.
    /// </summary>
    private void Cover_ImageFailed(object sender, ExceptionRoutedEventArgs e) => Cover.Source = null;
}
