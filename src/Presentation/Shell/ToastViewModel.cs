using System.Collections.ObjectModel;

namespace DaltaNex.Presentation.Shell;

/// <summary>How a toast reads.</summary>
public enum ToastKind { Plain, Info, Problem }

/// <summary>One toast: its text, and at most one action.</summary>
public sealed record Toast(string Text, ToastKind Kind, string? ActionLabel, Action? Action);

/// <summary>The toasts the window shows, newest last; at most three stay.</summary>
public sealed class ToastViewModel
{
    private const int MaxShown = 3;

    /// <summary>The toasts showing.</summary>
    public ObservableCollection<Toast> Toasts { get; } = new();

    /// <summary>A plain notice.</summary>
    public void Show(string text) => Add(new Toast(text, ToastKind.Plain, null, null));

    /// <summary>A notice with one action.</summary>
    public void Show(string text, string actionLabel, Action action) => Add(new Toast(text, ToastKind.Plain, actionLabel, action));

    /// <summary>A notice that only informs.</summary>
    public void ShowInfo(string text) => Add(new Toast(text, ToastKind.Info, null, null));

    /// <summary>A problem.</summary>
    public void ShowProblem(string text) => Add(new Toast(text, ToastKind.Problem, null, null));

    /// <summary>A problem with the action that answers it.</summary>
    public void ShowProblem(string text, string actionLabel, Action action) => Add(new Toast(text, ToastKind.Problem, actionLabel, action));

    /// <summary>Runs the toast's action, and the toast goes.</summary>
    public void Act(Toast toast)
    {
        Dismiss(toast);
        toast.Action?.Invoke();
    }

    /// <summary>The toast goes.</summary>
    public void Dismiss(Toast toast) => Toasts.Remove(toast);

    private void Add(Toast toast)
    {
        // The same words again replace the older toast instead of stacking.
        foreach (var same in Toasts.Where(t => t.Text == toast.Text).ToList()) Toasts.Remove(same);
        Toasts.Add(toast);
        while (Toasts.Count > MaxShown) Toasts.RemoveAt(0);
    }
}
