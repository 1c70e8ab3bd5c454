using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNex.App.Controls;

// A progress bar whose done part is filled with a gradient brush. Pausing swaps
// the done fill for a static one.
public sealed partial class GradientProgress : UserControl
{
    public GradientProgress()
    {
        InitializeComponent();
        // Sets the columns and the automation name for the default Value and IsPaused, since the
        // change callbacks only run once a value changes.
        Update();
    }

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public bool IsPaused { get => (bool)GetValue(IsPausedProperty); set => SetValue(IsPausedProperty, value); }

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(GradientProgress), new PropertyMetadata(0.0, (d, _) => ((GradientProgress)d).Update()));

    public static readonly DependencyProperty IsPausedProperty =
        DependencyProperty.Register(
            nameof(IsPaused), typeof(bool), typeof(GradientProgress), new PropertyMetadata(false, (d, _) => ((GradientProgress)d).Update()));

    private void Update()
    {
        // Value is a percentage; out-of-range input is clamped so neither star width goes
        // negative. For example, 140 gives 100* and 0*, and -5 gives 0* and 100*.
        var v = Math.Clamp(Value, 0, 100);
        DoneColumn.Width = new GridLength(v, GridUnitType.Star);
        RestColumn.Width = new GridLength(100 - v, GridUnitType.Star);

        DoneFill.Visibility = IsPaused ? Visibility.Collapsed : Visibility.Visible;
        PausedFill.Visibility = IsPaused ? Visibility.Visible : Visibility.Collapsed;

        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, IsPaused ? $"Paused at {v:0} percent" : $"{v:0} percent");
    }

    // The gradient is in absolute units and spans the whole track, so it is
    // stretched again whenever the track changes size.
    private void Track_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Kept at least 1 wide so the start and end points never coincide while the track has no
        // width yet.
        DoneBrush.EndPoint = new Windows.Foundation.Point(Math.Max(Track.ActualWidth, 1), 0);
    }
}
