using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DaltaNex.App.Controls;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Downloads;

namespace DaltaNex.App.Pages;

/// <summary>
/// The downloads manager. Filter pills, a progress bar per row, and a
/// highlight on the row under the pointer.
/// </summary>
public sealed partial class DownloadsPage : Page
{
    private readonly DownloadsViewModel _downloads = App.Current.Downloads;
    private bool _syncing;

    public DownloadsPage()
    {
        InitializeComponent();
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;
        Rows.ItemsSource = _downloads.Rows;
        // Every property change redraws the whole header, counts and filter.
        _downloads.PropertyChanged += OnDownloadsChanged;
        Show();
    }

    private void OnDownloadsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        Show();

    private void Show()
    {
        SpeedValue.Value = _downloads.Speed;
        ActiveValue.Value = _downloads.ActiveCount
            .ToString(CultureInfo.InvariantCulture);
        PauseAllButton.Content = _downloads.PauseAllLabel;
        PauseAllButton.Visibility = _downloads.ShowPauseAll
            ? Visibility.Visible : Visibility.Collapsed;
        StopAllButton.Visibility = _downloads.ShowStopAll
            ? Visibility.Visible : Visibility.Collapsed;
        StopAllQuestion.Text = _downloads.StopAllQuestion;
        // Closes an open confirmation once stopping all no longer applies, so its button cannot
        // act on a stale question.
        if (!_downloads.ShowStopAll) { StopAllFlyout.Hide(); }
        ClearButton.IsEnabled = _downloads.CanClearFinished;

        AllCount.Text = _downloads.AllCount.ToString(CultureInfo.InvariantCulture);
        ActiveCount.Text = _downloads.ActiveTabCount.ToString(CultureInfo.InvariantCulture);
        DoneCount.Text = _downloads.DoneCount.ToString(CultureInfo.InvariantCulture);
        FailedCount.Text = _downloads.FailedCount.ToString(CultureInfo.InvariantCulture);

        // Setting SelectedIndex raises SelectionChanged; the flag keeps that echo from being sent
        // back to the view model as a user choice.
        _syncing = true;
        // The filter's numeric value is the pill index, so DownloadFilter's order must match the
        // pill order: All, Active, Done, Failed.
        Tabs.SelectedIndex = (int)_downloads.Filter;
        _syncing = false;
        Empty.Visibility = _downloads.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means no pill is selected, which maps to no filter.
        if (_syncing || Tabs.SelectedIndex < 0) { return; }
        _downloads.Choose((DownloadFilter)Tabs.SelectedIndex);
    }

    private void PauseAll_Click(object sender, RoutedEventArgs e) => _downloads.PauseAll();
    private void ClearFinished_Click(object sender, RoutedEventArgs e) => _downloads.ClearFinished();

    /// <summary>
    /// Tools first, while the title still fits; otherwise the tools drop to
    /// a line of their own, aligned with the title's leading edge, so a
    /// narrow window never lets the buttons collide with the heading.
    /// </summary>
    private void Header_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitHeader();
    }

    private void FitHeader()
    {
        // Usable width excludes the column's side padding; e.g. ActualWidth 800 with 32 each side
        // leaves 736 for title and tools.
        double width = Column.ActualWidth - Column.Padding.Left - Column.Padding.Right;
        // Title and tools sit in columns 0 and 2 with the star column between, so two column
        // spacings (2 × 16 = 32) separate them when side by side.
        bool side = HeaderTitle.DesiredSize.Width
            + 2 * Header.ColumnSpacing + HeaderTools.DesiredSize.Width <= width;
        // Returns when the tools already sit in the wanted row, so repeated SizeChanged events
        // cause no re-layout; moving the tools fires another SizeChanged, and this guard stops
        // that from looping.
        if (Grid.GetRow(HeaderTools) == (side ? 0 : 1)) { return; }
        Grid.SetRow(HeaderTools, side ? 0 : 1);
        Grid.SetColumn(HeaderTools, side ? 2 : 0);
        // On the second row the tools span all three columns, starting at the title's leading
        // edge.
        Grid.SetColumnSpan(HeaderTools, side ? 1 : 3);
        HeaderTools.Margin = side ? new Thickness(0) : new Thickness(0, 8, 0, 0);
    }

    private void StopAll_Click(object sender, RoutedEventArgs e)
    {
        // The flyout closes before stopping, so it is gone whatever StopAll does.
        StopAllFlyout.Hide();
        _downloads.StopAll();
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) { _downloads.TogglePause(row); }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) { _downloads.Remove(row); }
    }

    private void RowAction_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) { _downloads.RunRowAction(row); }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) { _downloads.ShowFolder(row); }
    }

    private void Row_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        ((Grid)sender).Style = (Style)Application.Current.Resources["TdCardRowHoverStyle"];
    }

    private void Row_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        ((Grid)sender).Style = (Style)Application.Current.Resources["TdCardRowStyle"];
    }

    private DownloadRow? RowOf(object sender)
    {
        // Row buttons carry the drama id in Tag; a missing or non-string tag, or an id no longer
        // in Rows, yields null and the click does nothing.
        if ((sender as FrameworkElement)?.Tag is not string id) { return null; }
        return _downloads.Rows.FirstOrDefault(row => row.DramaId == id);
    }

    /// <summary>
    /// The status line's colour, by the row's current condition. Derived
    /// here rather than stored in the view model, which holds no XAML.
    /// </summary>
    public static Style SubStyle(Tone tone) => (Style)Application.Current.Resources[tone switch
    {
        Tone.Accent => "TdSuccessCaptionTextStyle",
        Tone.Danger => "TdDangerCaptionTextStyle",
        _ => "TdCaptionTextStyle",
    }];

    /// <summary>
    /// The glyph a paused row shows in place of the pause glyph, so the
    /// button reads as the play command it becomes rather than merely
    /// switched off.
    /// </summary>
    public static string PauseGlyph(bool paused) => paused ? "\uE768" : "\uE769";
}
