/*
 * Mirrors two shared view models, one for settings and one for updates, onto a WinUI settings
 * page, and passes each user change back to them. Whenever either model raises PropertyChanged,
 * Show or ShowUpdates rewrites every control from the model's current state. While they do so,
 * _syncing is set, so the Toggled and SelectionChanged handlers those writes fire do not send the
 * values back as if the user had changed them. The folder picker and the bug report are awaited
 * here, and their failures are logged and shown as a toast instead of escaping the handler.
 */
using System;
using DaltaNex.Presentation.Updates;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System.ComponentModel;
using DaltaNex.Presentation.Settings;
using Windows.Storage.Pickers;
using WinRT.Interop;
using CommunityToolkit.WinUI.Controls;

namespace DaltaNex.App.Pages;

/// <summary>
/// The settings page. Every control here reflects the settings view model's state and every change goes straight back to it.
/// </summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Both models are shared instances taken from the app object rather than created per page, so
    /// this page reads and writes the same state as the rest of the app.
    /// </summary>
    private readonly SettingsViewModel _settings = App.Current.SettingsView;
    private readonly UpdatesViewModel _updates = App.Current.Updates;
    /// <summary>
    /// True only while Show or ShowUpdates is writing controls. Every Toggled and SelectionChanged
    /// handler checks it first.
    /// </summary>
    private bool _syncing;

    public SettingsPage()
    {
        InitializeComponent();
        // Required keeps one page instance across navigations, so the subscriptions below are made
        // once, and per-visit work goes in OnNavigatedTo.
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;
        MergeCard.Description = "Joins a finished drama into one file, \"Drama name (merged).mp4\". The sound is re-encoded to AAC; the picture is copied unless an episode's size differs";
        DeleteCard.Description = "Once a whole drama is merged and the file checks out, its episodes go to the Recycle Bin. On a drive without one they stay. Needs merging on";

        _settings.PropertyChanged += OnSettingsChanged;
        _updates.PropertyChanged += (_, _) => ShowUpdates();
        // Fills every control once before any change event has arrived.
        Show();
        ShowUpdates();
    }

    /// <summary>
    /// Any property change repaints every settings control, whichever property it was, so the
    /// handler needs no per-property cases.
    /// </summary>
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e) => Show();

    /// <summary>The cache's size is gathered off the main thread, so it is asked for here rather than being waited on.</summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The task is not awaited. New cache figures reach the page through PropertyChanged and
        // then Show.
        _ = _settings.RefreshCacheAsync();
    }

    /// <summary>Scrolls the updates section to the top of the page.</summary>
    public void ShowUpdatesSection()
    {
        // A ratio of 0 aligns the section to the top of the viewport, and the -24 offset leaves 24
        // pixels of space above it. The jump is instant.
        UpdatesTop.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0, AnimationDesired = false, VerticalOffset = -24 });
    }

    private void ShowUpdates()
    {
        _syncing = true;
        VersionCard.Description = _updates.StatusText;
        RestartButton.Visibility = _updates.ShowsRestart ? Visibility.Visible : Visibility.Collapsed;
        RestartButton.IsEnabled = _updates.CanRestart;
        CheckButton.Visibility = _updates.ShowsCheck ? Visibility.Visible : Visibility.Collapsed;
        CheckButton.IsEnabled = _updates.CanCheck;
        NotesCard.Visibility = _updates.ShowsNotes ? Visibility.Visible : Visibility.Collapsed;
        NotesCard.Header = _updates.NotesHeader;
        NotesCard.Description = _updates.NotesText;
        AutoCheckCard.Visibility = _updates.ShowsAutoCheck ? Visibility.Visible : Visibility.Collapsed;
        AutoCheckSwitch.IsOn = _updates.ChecksAutomatically;
        _syncing = false;
    }

    private void Show()
    {
        _syncing = true;
        SaveTo.Text = _settings.SaveFolderText;
        // The tooltip carries SaveFolder, while the visible text comes from SaveFolderText.
        ToolTipService.SetToolTip(SaveTo, _settings.SaveFolder);
        QualityChoice.SelectedIndex = _settings.QualityIndex;
        DramasValue.Text = _settings.DramasText;
        DramasUnit.Text = _settings.DramasUnit;
        AutomationProperties.SetName(DramasPill, _settings.DramasName);
        EpisodesValue.Text = _settings.EpisodesText;
        EpisodesUnit.Text = _settings.EpisodesUnit;
        AutomationProperties.SetName(EpisodesPill, _settings.EpisodesName);
        AtOnceCard.Description = _settings.AtOnceDescription;
        ToolTipService.SetToolTip(EpisodesPill, _settings.EpisodesTip);
        AutomationProperties.SetHelpText(EpisodesPill, _settings.EpisodesTip);
        SubtitlesSwitch.IsOn = _settings.Subtitles;
        MergeSwitch.IsOn = _settings.Merge;
        DeleteSwitch.IsOn = _settings.DeleteAfterMerge;
        // Whether the switch can be used comes only from the model's CanDeleteAfterMerge, not from
        // MergeSwitch on this page.
        DeleteSwitch.IsEnabled = _settings.CanDeleteAfterMerge;
        H264Switch.IsOn = _settings.H264Copy;
        OverwriteSwitch.IsOn = _settings.Overwrite;
        LibraryCard.Description = _settings.LibraryLine;
        CacheCard.Description = _settings.CacheLine;
        ClearCacheButton.IsEnabled = _settings.CanClearCache;
        ThemeChoice.SelectedIndex = _settings.ThemeIndex;
        _syncing = false;
    }

    // The folder text is kept to a share of the card's width, so it is trimmed rather than running past the card's edge.
    private void SaveToCard_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e) =>
        SaveTo.MaxWidth = Math.Max(120, e.NewSize.Width * 0.45);

    private async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        // A null result is the cancel rather than a failure, and changes nothing.
        try
        {
            // The picker is given a single wildcard filter entry and opens in the Videos library.
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary, FileTypeFilter = { "*" } };
            // A desktop WinUI app has to tie the picker to its window handle before showing it.
            InitializeWithWindow.Initialize(picker, MainWindow.Instance.Handle);
            var chosen = await picker.PickSingleFolderAsync();
            if (chosen is not null)
            {
                _settings.ChangeFolder(chosen.Path);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException is logged with its type name and
            // message, and the user gets a toast. Out-of-memory still propagates.
            App.Current.Log.Warn("Settings: Change folder failed: " + ex.GetType().Name + ": " + ex.Message);
            App.Current.Toasts.ShowProblem("Couldn't open the folder picker. Try again.");
        }
    }

    private void QualityChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and that case is skipped, as are writes
        // made by Show.
        if (!_syncing && QualityChoice.SelectedIndex >= 0)
        {
            _settings.ChooseQuality(QualityChoice.SelectedIndex);
        }
    }

    /// <summary>
    /// The pills need no _syncing check, because Click is raised only by the user. The model cycles
    /// its own value, and the repaint arrives through PropertyChanged.
    /// </summary>
    private void DramasPill_Click(object sender, RoutedEventArgs e) => _settings.CycleDramas();

    private void EpisodesPill_Click(object sender, RoutedEventArgs e) => _settings.CycleEpisodes();

    private void SubtitlesSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
        {
            _settings.SetSubtitles(SubtitlesSwitch.IsOn);
        }
    }

    private void MergeSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
        {
            _settings.SetMerge(MergeSwitch.IsOn);
        }
    }

    private void DeleteSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
        {
            _settings.SetDeleteAfterMerge(DeleteSwitch.IsOn);
        }
    }

    private void H264Switch_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
        {
            _settings.SetH264Copy(H264Switch.IsOn);
        }
    }

    private void OverwriteSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
        {
            _settings.SetOverwrite(OverwriteSwitch.IsOn);
        }
    }

    private void OpenLibrary_Click(object sender, RoutedEventArgs e) => _settings.OpenLibraryFolder();

    /// <summary>
    /// Not awaited, so the button enabled state is updated when the model reports CanClearCache
    /// through PropertyChanged.
    /// </summary>
    private void ClearCache_Click(object sender, RoutedEventArgs e) => _ = _settings.ClearCacheAsync();

    private void CancelReset_Click(object sender, RoutedEventArgs e) => ResetFlyout.Hide();

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // The flyout closes first, and the reset then runs without being awaited. Any new values
        // come back through OnSettingsChanged.
        ResetFlyout.Hide();
        _ = _settings.ResetAsync();
    }

    private void ThemeChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_syncing && ThemeChoice.SelectedIndex >= 0)
        {
            _settings.ChooseTheme(ThemeChoice.SelectedIndex);
        }
    }

    private void Check_Click(object sender, RoutedEventArgs e) => _updates.CheckNow();

    private void Restart_Click(object sender, RoutedEventArgs e) => _updates.RestartNow();

    private void AutoCheckSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
        {
            // This is a plain property set on the updates model. Its change event then runs
            // ShowUpdates again.
            _updates.ChecksAutomatically = AutoCheckSwitch.IsOn;
        }
    }

    private async void BugReport_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the model offers no report delegate or the sender is not a Button.
        if (sender is not Button b || _settings.ReportBug is not { } report)
        {
            return;
        }
        // The button is disabled and relabelled while the report is made, so it cannot be started
        // twice. The finally block restores both even when the report throws.
        b.IsEnabled = false;
        b.Content = "Making the report…";
        try
        {
            await report();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Current.Log.Warn("Report a bug failed: " + ex.GetType().Name + ": " + ex.Message);
            App.Current.Toasts.ShowProblem("Couldn't make the bug report. Try again.");
        }
        finally
        {
            b.Content = "Report a bug";
            b.IsEnabled = true;
        }
    }

    /// <summary>
    /// The null-conditional call makes this a no-op when the model has set no OpenLicences action.
    /// </summary>
    private void Licences_Click(object sender, RoutedEventArgs e) => _settings.OpenLicences?.Invoke();
}
