using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using DaltaNex.App.Controls;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Discover;

namespace DaltaNex.App.Pages;

/// What this page shows - which rows are shown, what picking a chip does, what
/// header stands above the cards - is what <see cref="BrowseViewModel"/> says it is,
/// so this page carries no logic of its own.
public sealed partial class BrowsePage : Page
{
    private readonly BrowseViewModel _browse = App.Current.Browse;
    private readonly List<ChipRow> _rows = [];

    public BrowsePage()
    {
        InitializeComponent();
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;

        _browse.PropertyChanged += OnBrowseChanged;
        ShowHeader();
        ShowRows();
        Grid.Feed = _browse.Feed;
        Grid.Message = _browse.Message;
    }

    public ScrollViewer ScrollHost => Grid.ScrollHost;

    /// <summary>
    /// Activation runs on every navigation to the page and is not awaited.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e) => _browse.ActivateAsync();

    private void OnBrowseChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(BrowseViewModel.Rows): ShowRows(); break;
            // A new feed can bring its own message, so both are pushed together rather than
            // waiting for a separate Message change.
            case nameof(BrowseViewModel.Feed): Grid.Feed = _browse.Feed; Grid.Message = _browse.Message; break;
            case nameof(BrowseViewModel.Message): Grid.Message = _browse.Message; break;
            // Any other property (title, searching, link hint, filters, note) falls through to a
            // full header refresh, so a new header property needs no case of its own.
            default: ShowHeader(); break;
        }
    }

    /// Which of the header pieces are showing depends on page state - a search both
    /// hides the chips and brings "Clear" - so they are all recomputed together.
    private void ShowHeader()
    {
        TitleText.Text = _browse.Title;

        var searching = _browse.IsSearching;
        var linkHint = _browse.ShowsLinkHint;
        LinkHint.Visibility = linkHint ? Visibility.Visible : Visibility.Collapsed;
        // The hint takes the whole page: the chips have nothing to say about a link.
        Grid.CardsVisible = !linkHint;
        FilterRows.Visibility = searching || linkHint ? Visibility.Collapsed : Visibility.Visible;
        ClearSearch.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        // Reset shows only when chips are visible and at least one filter is set.
        ResetFilters.Visibility = !searching && !linkHint && _browse.AnyFilterSet ? Visibility.Visible : Visibility.Collapsed;

        var note = _browse.SearchNote;
        SearchNoteText.Text = note ?? "";
        // A null note hides the text; an empty string would still show it.
        SearchNoteText.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowRows()
    {
        var rows = _browse.Rows;
        // Chip rows are rebuilt only when the row count changes; otherwise the existing rows are
        // reused and just re-shown, keeping their Picked handlers.
        if (rows.Count != _rows.Count)
        {
            FilterRows.Children.Clear();
            _rows.Clear();
            foreach (var chipRow in rows)
            {
                var row = new ChipRow();
                row.Picked += (_, e) => _browse.Pick(e.Type, e.Id);
                FilterRows.Children.Add(row);
                _rows.Add(row);
            }
        }
        // This relies on _rows matching rows one for one, which the rebuild above guarantees
        // whenever the counts differ.
        for (var i = 0; i < rows.Count; i++) _rows[i].Show(rows[i]);
        // A pick can turn the last filter off or the first one on.
        ShowHeader();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e) => _browse.ClearSearch();

    private void ResetFilters_Click(object sender, RoutedEventArgs e) => _browse.ResetFilters();

    /// <summary>
    /// If there is no main window instance the click does nothing.
    /// </summary>
    private void OpenInLinks_Click(object sender, RoutedEventArgs e) => MainWindow.Instance?.OpenInLinks(_browse.Query);

    private void Grid_MessageAction(object? sender, EventArgs e) => _browse.RunMessageActionAsync();
}
