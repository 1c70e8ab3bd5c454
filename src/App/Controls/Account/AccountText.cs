using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.ViewManagement;

namespace DaltaNex.App.Controls.Account;

/// <summary>
/// An attached line height for account texts, applied at the system text scale.
/// Texts in an open window follow a change of that scale.
/// </summary>
public static class AccountText
{
    public static readonly DependencyProperty LineHeightProperty =
        DependencyProperty.RegisterAttached(
            "LineHeight", typeof(double), typeof(AccountText),
            new PropertyMetadata(0.0, OnLineHeightChanged));

    private static readonly Lock Gate = new();
    private static readonly HashSet<TextBlock> InWindow = [];

    private static readonly UISettings? Settings = Watch();

    // Written by the watcher, read by every line.
    private static double _scale = ReadScale();

    /// <summary>
    /// The text scale the line heights are applied at.
    /// </summary>
    public static double Scale => Volatile.Read(ref _scale);

    public static double GetLineHeight(DependencyObject element) => (double)element.GetValue(LineHeightProperty);

    public static void SetLineHeight(DependencyObject element, double value) =>
        element.SetValue(LineHeightProperty, value);

    private static void OnLineHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text)
        {
            return;
        }
        // Handlers are added only on the first nonzero value, so later changes do not subscribe
        // twice. Setting back to 0 and then nonzero again would add them a second time.
        if ((double)e.OldValue == 0)
        {
            // Only texts in an open window hear a changed scale: a text leaves when
            // it unloads and comes back when it loads again.
            text.Loaded += OnLoaded;
            text.Unloaded += OnUnloaded;
        }
        Apply(text);
    }

    private static void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var text = (TextBlock)sender;
        lock (Gate)
        {
            InWindow.Add(text);
        }
        Apply(text);
    }

    private static void OnUnloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        lock (Gate)
        {
            InWindow.Remove((TextBlock)sender);
        }
    }

    /// <summary>
    /// Example: a line height of 20 at scale 1.5 gives 30.
    /// </summary>
    private static void Apply(TextBlock text) => text.LineHeight = GetLineHeight(text) * Volatile.Read(ref _scale);

    private static void OnScaleChanged(UISettings sender, object args)
    {
        // Raised off the UI thread; the scale is published before the texts are queued, so each
        // Apply reads the new value.
        Volatile.Write(ref _scale, ReadScale());
        TextBlock[] open;
        lock (Gate)
        {
            // Copied under the lock, so loads and unloads during the loop do not change the set
            // being walked.
            open = [.. InWindow];
        }
        foreach (var text in open)
        {
            // Each text is updated on its own dispatcher; one that has none is skipped.
            text.DispatcherQueue?.TryEnqueue(() => Apply(text));
        }
    }

    // A watcher that cannot start leaves the line heights at their opening measure.
    private static UISettings? Watch()
    {
        try
        {
            var settings = new UISettings();
            settings.TextScaleFactorChanged += OnScaleChanged;
            return settings;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    // The accessibility text scale: 1 when unset. The ceiling bounds a mangled value.
    private static double ReadScale()
    {
        try
        {
            var factor = Settings?.TextScaleFactor ?? 1;
            // Scales at or below 1, NaN and infinities give 1; the rest is capped at 3, so 3.5
            // gives 3.
            return double.IsFinite(factor) && factor > 1 ? Math.Min(factor, 3) : 1;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return 1;
        }
    }
}
