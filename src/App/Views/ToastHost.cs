/*
 * Mirrors a ToastViewModel's toast list as a stack of InfoBars. Follow stores the view model,
 * subscribes to its collection and calls Show. Show removes bars whose toast has left the list and
 * adds a bar for each new toast. Each bar keeps its toast in Tag, which is how the two are
 * matched. Closing a bar, pressing its action or its one-shot timer running out all go back to the
 * view model, and the list change that follows removes the bar.
 */
using System.Collections.Specialized;
using Microsoft.UI.Dispatching;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.App.Views;

/// <summary>The window's toasts, newest at the bottom; each goes by itself after a while, or with its action.</summary>
public sealed class ToastHost : StackPanel
{
    private static readonly TimeSpan Plain = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan WithAction = TimeSpan.FromSeconds(12);
    private ToastViewModel? _toasts;

    public ToastHost()
    {
        Spacing = 8;
        MaxWidth = 560;
    }

    /// <summary>Shows the toasts of <paramref name="toasts"/> as they come and go.</summary>
    public void Follow(ToastViewModel toasts)
    {
        _toasts = toasts;
        // Show is queued on the panel's dispatcher rather than run inside the handler, so Children
        // is only touched on that dispatcher's thread.
        toasts.Toasts.CollectionChanged += (_, _) => DispatcherQueue.TryEnqueue(Show);
        Show();
    }

    private void Show()
    {
        if (_toasts is not { } toasts) return;
        // Bars to drop are copied into a list first, because Children can't change while it is
        // being enumerated.
        foreach (var bar in Children.OfType<InfoBar>().Where(b => !toasts.Toasts.Contains((Toast)b.Tag)).ToList()) Children.Remove(bar);
        foreach (var toast in toasts.Toasts.Where(t => Children.OfType<InfoBar>().All(b => b.Tag != t)))
            Children.Add(BarOf(toasts, toast));
    }

    private InfoBar BarOf(ToastViewModel toasts, Toast toast)
    {
        var bar = new InfoBar
        {
            Message = toast.Text,
            IsOpen = true,
            Tag = toast,
            Severity = toast.Kind switch { ToastKind.Problem => InfoBarSeverity.Error, ToastKind.Info => InfoBarSeverity.Informational, _ => InfoBarSeverity.Success },
        };
        if (toast.ActionLabel is { } label)
        {
            var act = new Button { Content = label };
            act.Click += (_, _) => toasts.Act(toast);
            bar.ActionButton = act;
        }
        bar.Closed += (_, _) => toasts.Dismiss(toast);
        var timer = DispatcherQueue.CreateTimer();
        // A toast with an action stays up twice as long, 12 seconds instead of 6.
        timer.Interval = toast.ActionLabel is null ? Plain : WithAction;
        timer.IsRepeating = false;
        timer.Tick += (_, _) => toasts.Dismiss(toast);
        timer.Start();
        return bar;
    }
}
