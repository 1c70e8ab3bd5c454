using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DaltaNex.App.Controls;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Library;

namespace DaltaNex.App.Pages;

/// <summary>
/// Library — the Dramas saved in the folder. One tab lists what's there; the other lists what
/// isn't. <see cref="LibraryViewModel"/> decides the tabs, counts and Cards; this code only holds
/// the two tabs in step with it.
/// </summary>
public sealed partial class LibraryPage : Page
{
    private readonly LibraryViewModel _library = App.Current.Library;
    private bool _syncing;

    public LibraryPage()
    {
        InitializeComponent();
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;

        // The tooltip is set here because its text holds quotes, which are awkward to write in the
        // markup.
        ToolTipService.SetToolTip(MergeButton, "Join each picked drama into one file, \"Drama name (merged).mp4\". Its episodes stay");

        _library.PropertyChanged += OnLibraryChanged;
        // The first Show fills the page from the view model's current state, before any change
        // arrives.
        Show();
    }

    /// <summary>The page comes on screen — start the Cards once.</summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) => _ = _library.ActivateAsync();

    /// <summary>Counts, the tab, the folder, the picking — every change re-shows the bar.</summary>
    private void OnLibraryChanged(object sender, PropertyChangedEventArgs e) => Show();

    /// <summary>Tabs, counts, the folder, the buttons, the Cards and the pick strip.</summary>
    private void Show()
    {
        // The tab counts.
        AllCount.Text = _library.AllCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        MissingCount.Text = _library.MissingCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Setting SelectedIndex raises Tabs_SelectionChanged; the flag keeps that echo from
        // calling Choose back into the view model, which would raise PropertyChanged and re-enter
        // Show.
        _syncing = true;
        Tabs.SelectedIndex = (int)_library.Tab;
        _syncing = false;

        // The folder shows its own (shortened) path; hover it for the whole thing.
        var folder = _library.Folder;
        FolderText.Text = PathText.Shorten(folder);
        // An empty folder gets no tooltip at all rather than an empty one.
        ToolTipService.SetToolTip(FolderText, folder.Length > 0 ? folder : null);

        // Narrator reads that, not the label.
        AutomationProperties.SetName(FolderText, folder.Length > 0 ? "Save folder " + folder : "");

        // Open needs a folder; Update and Select show only when the tools apply.
        OpenFolderButton.IsEnabled = folder.Length > 0;
        UpdateButton.Visibility = _library.ShowTools ? Visibility.Visible : Visibility.Collapsed;
        SelectButton.Visibility = _library.ShowTools ? Visibility.Visible : Visibility.Collapsed;

        // Update all — shown and enabled as the view model says.
        UpdateAllButton.Visibility = _library.ShowUpdateAll ? Visibility.Visible : Visibility.Collapsed;
        UpdateAllButton.IsEnabled = _library.CanUpdateAll;

        Grid.Feed = _library.Feed;
        Grid.Message = _library.Message;

        // The pick strip — only while picking; a delete swaps the picked line for the
        // deleting line.
        var picking = _library.IsSelecting;
        var deleting = _library.IsDeleting;
        SelectBar.Visibility = picking ? Visibility.Visible : Visibility.Collapsed;
        // The pick strip and the tabs take turns in the same row, so exactly one of them is
        // visible.
        TabsRow.Visibility = picking ? Visibility.Collapsed : Visibility.Visible;
        PickedCountRun.Text = _library.PickedCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PickedTextRun.Text = _library.PickedText;
        PickedLine.Visibility = deleting ? Visibility.Collapsed : Visibility.Visible;
        DeletingLine.Visibility = deleting ? Visibility.Visible : Visibility.Collapsed;
        DeletingLine.Text = _library.DeletingText;
        // While a delete runs, Done and Select all are off, so the pick cannot change under it.
        SelectAllButton.IsEnabled = !deleting;
        DoneButton.IsEnabled = !deleting;
        // Merge, Update and Delete share one rule, so they enable and disable together.
        MergeButton.IsEnabled = _library.CanActOnPicked;
        UpdatePickedButton.IsEnabled = _library.CanActOnPicked;
        DeleteButton.IsEnabled = _library.CanActOnPicked;
        DeleteQuestion.Text = _library.DeleteQuestion;
        DeleteDetail.Text = _library.DeleteDetail;
        DeleteConfirmButton.Content = _library.DeleteButtonText;
        // An open Delete flyout would otherwise still offer to confirm after the pick is emptied
        // or a delete has started.
        if (!_library.CanActOnPicked) DeleteFlyout.Hide();
    }

    /// <summary>Update — updates every Drama.</summary>
    private void Update_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        _ = _library.UpdateAllAsync();

    /// <summary>Update every Drama.</summary>
    private void UpdateAll_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        _ = _library.UpdateAllAsync();

    /// <summary>Select — picking the Dramas to act on as a bunch.</summary>
    private void Select_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => _library.StartSelecting();

    /// <summary>Select all — everything on the Grid.</summary>
    private void SelectAll_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => _library.PickAll();

    /// <summary>Merge — every picked Drama, joined into one file each.</summary>
    private void Merge_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => _library.MergePicked();

    /// <summary>Update — the picked Dramas.</summary>
    private void UpdatePicked_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        _ = _library.UpdatePickedAsync();

    /// <summary>Done — leaving the picking state.</summary>
    private void Done_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => _library.StopSelecting();

    /// <summary>Cancel on the Delete question — back to the pick, nothing deleted.</summary>
    private void CancelDelete_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => DeleteFlyout.Hide();

    /// <summary>Delete, on the confirm line.</summary>
    private void Delete_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The flyout closes before the delete starts, so it cannot be clicked twice while the
        // delete runs.
        DeleteFlyout.Hide();
        _ = _library.DeletePickedAsync();
    }

    /// <summary>The tab the person picked — the program holds the choice.</summary>
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means nothing is selected, and it has no LibraryTab to map to. The cast
        // relies on the tab order in the markup matching the LibraryTab values.
        if (!_syncing && Tabs.SelectedIndex >= 0) _library.Choose((LibraryTab)Tabs.SelectedIndex);
    }

    /// <summary>Save folder — open the library folder.</summary>
    private void OpenFolder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => _library.OpenSaveFolder();

    /// <summary>The caption's button.</summary>
    private void Grid_MessageAction(object sender, System.EventArgs e) => _ = _library.RunMessageActionAsync();
}
