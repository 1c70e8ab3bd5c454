/*
 * Shows one filter row as a single-choice segmented control and raises Picked with the row's type
 * and option id when the user chooses a different option. Show rebuilds the chips only when the
 * option ids or labels change, and it always re-marks the model's selected option. A syncing flag
 * and a ready flag keep programmatic selection, and selection made before load, from raising
 * Picked. Arrow buttons and edge fades track the horizontal scroll position.
 */
#pragma warning disable CA1416

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DaltaNex.Presentation.Discover;

namespace DaltaNex.App.Controls;

public sealed class ChipPickedEventArgs(string type, string id) : EventArgs {
    public string Type { get; } = type;
    public string Id { get; } = id;
}

/// <summary>One row of a single-choice filter bar, scrollable sideways with arrow buttons and edge
/// fades when it is wider than the available width.</summary>
public sealed partial class ChipRow : UserControl {
    /// <summary>
    /// Read once per process from application resources, so those resources must be loaded before
    /// the first ChipRow exists.
    /// </summary>
    private static readonly Style ChipStyle = (Style)Application.Current.Resources["TdChipItemStyle"];

    private FilterPill? _row;
    private bool _syncing;
    private bool _ready;
    /// <summary>
    /// Signature of the last built options. An empty option list also yields "", so it never
    /// triggers a build.
    /// </summary>
    private string _shape = "";

    public ChipRow() {
        InitializeComponent();
        // Before Loaded, SelectionChanged is ignored; after it, the model's choice is applied and
        // the arrows are sized.
        Chips.Loaded += (_, _) => { _ready = true; ShowChoice(); ShowArrows(); };
    }

    /// <summary>The chip clicked, as the row's type and the option's id.</summary>
    public event EventHandler<ChipPickedEventArgs>? Picked;

    /// <summary>Builds the chips only when the options change — same shape, the row stays put — and always
    /// marks the choice.</summary>
    public void Show(FilterPill row) {
        ArgumentNullException.ThrowIfNull(row);
        _row = row;
        AutomationProperties.SetName(Chips, row.Name);
        // Options (a, All) and (b, Drama) give "a\tAll\nb\tDrama", so a relabel rebuilds the chips
        // just as an added option does.
        string shape = string.Join("\n", row.Options.Select(option => option.Id + "\t" + option.Label));
        if (shape != _shape) {
            _shape = shape;
            // Clearing and refilling changes the selection, and the flag keeps that from being
            // reported as a pick.
            _syncing = true;
            Chips.Items.Clear();
            foreach (var option in row.Options)
                Chips.Items.Add(new CommunityToolkit.WinUI.Controls.SegmentedItem { Content = option.Label, Style = ChipStyle });
            _syncing = false;
            Scroller.ChangeView(0, null, null, true);
        }
        ShowChoice();
        // Queued so the arrows read the scroller's width after the new chips are measured.
        DispatcherQueue.TryEnqueue(ShowArrows);
    }

    private void ShowChoice() {
        var row = _row;
        if (row is null) return;
        // If no option is selected, FindIndex gives -1 and the first chip is marked.
        int index = Math.Max(0, row.Options.ToList().FindIndex(option => option.IsSelected));
        if (Chips.SelectedIndex == index) return;
        _syncing = true;
        Chips.SelectedIndex = index;
        _syncing = false;
    }

    private void Chips_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (_syncing || !_ready || _row is not { } row) return;
        int index = Chips.SelectedIndex;
        // Clicking the already selected option, or an index outside the options, raises nothing.
        // The row never changes its model itself; the new choice only shows once Show is called
        // again.
        if (index < 0 || index >= row.Options.Count || row.Options[index].IsSelected) return;
        Picked?.Invoke(this, new ChipPickedEventArgs(row.Type, row.Options[index].Id));
    }

    private void ShowArrows() {
        // The one-pixel margin hides the arrows when rounding leaves the offset just off either
        // end.
        bool before = Scroller.HorizontalOffset > 1;
        bool after = Scroller.HorizontalOffset < Scroller.ScrollableWidth - 1;
        PreviousButton.Visibility = StartFade.Visibility = before ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = EndFade.Visibility = after ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Scroller_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e) =>
        ShowArrows();
    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e) => ShowArrows();
    private void Chips_SizeChanged(object sender, SizeChangedEventArgs e) => ShowArrows();
    private void Previous_Click(object sender, RoutedEventArgs e) => ScrollBy(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => ScrollBy(1);

    private void ScrollBy(int direction) {
        // Each step moves three quarters of a viewport, so a 400-pixel viewport moves 300 pixels,
        // clamped to the scrollable range.
        double target = Scroller.HorizontalOffset + direction * Scroller.ViewportWidth * 0.75;
        Scroller.ChangeView(Math.Clamp(target, 0, Scroller.ScrollableWidth), null, null);
    }
}
