/*
 * Mirrors a DramaSheetViewModel on screen and sends the user's actions back to it as calls. The
 * view model's PropertyChanged decides how much is redrawn: a named property redraws its own
 * section, and any other property runs Show, which redraws everything. Show opens or closes the
 * dialog from IsOpen. When the sheet is open, Show fills the header, the load state and the hint,
 * then the subtitle chips, the quality ladder, the selection line and the folder. The ladder is
 * built once from DownloadOptions.Qualities, and each rung gets a transparent tip border on a
 * canvas so a disabled rung can still show a tooltip. Opening remembers the focused element, and
 * closing tries to hand focus back to it.
 */
using System.ComponentModel;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Drama;
using DaltaNex.Presentation.Settings;
using CommunityToolkit.WinUI.Controls;
using Windows.Storage.Pickers;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace DaltaNex.App.Controls;

// The drama dialog. The fields only ever say what DramaSheetViewModel decided.
public sealed partial class DramaSheet : UserControl
{
    // Moving a few pixels, never scaling.
    private static readonly Vector3 Raised = new(0, 0, 48);
    /// <summary>
    /// Sits 8 pixels lower than Raised on the y axis with the same z, so Present only slides the
    /// dialog upward.
    /// </summary>
    private static readonly Vector3 Lowered = new(0, 8, 48);

    /// <summary>
    /// Read from the app when the control is constructed; every section below draws from this one
    /// instance.
    /// </summary>
    private readonly DramaSheetViewModel _sheet = App.Current.Sheet;

    // The system's animation switch: off, the dialog appears in place.
    private readonly bool _animate = new UISettings().AnimationsEnabled;
    /// <summary>
    /// One name text block and one tip border per entry in DownloadOptions.Qualities, indexed like
    /// the ladder's items; BuildLadder fills both arrays.
    /// </summary>
    private readonly TextBlock[] _names = new TextBlock[DownloadOptions.Qualities.Count];
    private readonly Border[] _tips = new Border[DownloadOptions.Qualities.Count];
    /// <summary>
    /// The element that had focus when Present ran; Hide tries to return focus to it, then clears
    /// it.
    /// </summary>
    private DependencyObject? _returnFocus;
    /// <summary>
    /// True while ShowLadder sets SelectedIndex, so QualityLadder_SelectionChanged ignores
    /// selections made by code.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// The languages the subtitle row was last built from, joined with "|"; null at first, so the
    /// first ShowSubtitles always rebuilds.
    /// </summary>
    private string? _subtitleLanguages;

    public DramaSheet()
    {
        // Runs first because the handlers and BuildLadder below use the named XAML elements.
        InitializeComponent();

        // The rungs' widths aren't known until they are in the visual tree.
        QualityLadder.Loaded += (_, _) => ShowLadder();

        // The tips follow the ladder's layout.
        LadderTips.SizeChanged += (_, _) => PlaceTips();
        // Must come before the first Show, since ShowLadder and PlaceTips cast
        // QualityLadder.Items[i] and index _names and _tips.
        BuildLadder();
        Chips.ItemsSource = _sheet.Episodes;

        _sheet.PropertyChanged += OnSheetChanged;

        // Draws the current state at once, so a sheet that is already open appears without waiting
        // for a change.
        Show();
    }

    // Only what changed.
    private void OnSheetChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or unlisted property name falls to default and redraws the whole dialog.
        switch (e.PropertyName)
        {
            case nameof(DramaSheetViewModel.Rungs):
            case nameof(DramaSheetViewModel.Quality):
                ShowLadder();
                break;
            case nameof(DramaSheetViewModel.Subtitles):
                ShowSubtitles();
                break;
            case nameof(DramaSheetViewModel.SelectedCount):
            case nameof(DramaSheetViewModel.DownloadLabel):
            case nameof(DramaSheetViewModel.CanDownload):
                ShowSelection();
                break;
            case nameof(DramaSheetViewModel.FolderPath):
                ShowFolder();
                break;
            default:
                Show();
                break;
        }
    }

    private void Show()
    {
        // A closed sheet hides the control only if it is visible, so Hide and its focus return run
        // once per close.
        if (!_sheet.IsOpen)
        {
            if (Visibility == Visibility.Visible)
            {
                Hide();
            }

            return;
        }

        // Present runs only on the switch from collapsed, so updates while open don't restart the
        // animation or overwrite _returnFocus.
        if (Visibility == Visibility.Collapsed)
        {
            Present();
        }

        AutomationProperties.SetName(Dialog, _sheet.Title);
        Poster.Hue = _sheet.Hue;
        Poster.CoverUrl = _sheet.CoverUrl;
        TitleText.Text = _sheet.Title;

        // Each detail line is hidden when its text is null or empty.
        EpisodesValue.Value = _sheet.EpisodeCount;
        ShowIf(EpisodesValue, _sheet.EpisodeCount);
        ViewsValue.Value = _sheet.Views;
        ShowIf(ViewsValue, _sheet.Views);
        LanguageText.Text = _sheet.Language;
        ShowIf(LanguageText, _sheet.Language);
        CreatorText.Text = _sheet.Creator;
        ShowIf(CreatorText, _sheet.Creator);
        FreeNowTag.Visibility = _sheet.IsFreeNow ? Visibility.Visible : Visibility.Collapsed;
        SynopsisText.Text = _sheet.Synopsis;
        ShowIf(SynopsisText, _sheet.Synopsis);

        // Only Ready counts as listed: Loading shows the ring, Problem shows the error block, and
        // the chips, selection buttons and Play appear only when the list is ready.
        bool listed = _sheet.State == SheetState.Ready;
        LoadingRing.IsActive = _sheet.State == SheetState.Loading;
        LoadingRing.Visibility = LoadingRing.IsActive ? Visibility.Visible : Visibility.Collapsed;
        LoadProblem.Visibility = _sheet.State == SheetState.Problem ? Visibility.Visible : Visibility.Collapsed;
        // When sign-in is needed, the problem text stands alone and the button logs in; otherwise
        // it follows a fixed prefix and the button retries, and a null problem leaves just the
        // prefix.
        LoadProblemText.Text = _sheet.NeedsSignIn
            ? _sheet.Problem ?? ""
            : "Couldn't load the episodes. " + _sheet.Problem;
        LoadProblemAction.Content = _sheet.NeedsSignIn ? "Log in" : "Retry";
        ChipScroller.Visibility = listed ? Visibility.Visible : Visibility.Collapsed;
        SelectButtons.Visibility = listed ? Visibility.Visible : Visibility.Collapsed;
        PlayButton.IsEnabled = listed;

        HintText.Text = _sheet.Hint ?? "";
        // Hidden only when Hint is null; an empty hint still shows the line.
        HintLine.Visibility = _sheet.Hint is null ? Visibility.Collapsed : Visibility.Visible;

        // These four run last and are the same sections the switch can also redraw on their own.
        ShowSubtitles();
        ShowLadder();
        ShowSelection();
        ShowFolder();
    }

    // The selection line and the download button.
    private void ShowSelection()
    {
        bool listed = _sheet.State == SheetState.Ready;
        SelectionText.Visibility = listed ? Visibility.Visible : Visibility.Collapsed;
        SelectedRun.Text = _sheet.SelectedCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Both counts use the invariant culture; with 3 of 12 picked, the runs read "3" and " of
        // 12 selected".
        OfRun.Text = " of " + _sheet.Episodes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " selected";
        DownloadText.Text = _sheet.DownloadLabel;
        DownloadButton.IsEnabled = _sheet.CanDownload;
    }

    private void ShowSubtitles()
    {
        var choices = _sheet.Subtitles;
        SubtitlesPanel.Visibility = choices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // A key for the row; choices of off, English and Spanish give "-|English|Spanish", since a
        // null language is written as "-".
        string languages = string.Join("|", choices.Select(choice => choice.Language ?? "-"));
        // The chips are built again only when the key or the chip count differs; otherwise the
        // loop below only moves the check marks.
        bool rebuild = languages != _subtitleLanguages || SubtitleRow.Children.Count != choices.Count;

        if (rebuild)
        {
            _subtitleLanguages = languages;
            SubtitleRow.Children.Clear();

            foreach (var choice in choices)
            {
                // Each chip keeps its own choice, because foreach gives every iteration a fresh
                // variable for the lambda below to capture.
                var chip = new ToggleButton { Content = choice.Label, IsChecked = choice.IsSelected, Style = (Style)Application.Current.Resources["TdChipStyle"] };
                AutomationProperties.SetName(chip, choice.Language is null ? "Subtitles off" : choice.Language + " subtitles");
                // Forcing IsChecked back to true stops a click on the chosen chip from unchecking
                // it; the view model's Subtitles change then clears the others through the loop
                // below.
                chip.Click += (_, _) => { chip.IsChecked = true; _sheet.ChooseSubtitles(choice.Language); };
                SubtitleRow.Children.Add(chip);
            }

            return;
        }

        // Same languages, same chips: only the selection moves.
        for (int i = 0; i < choices.Count; i++)
        {
            // Children that aren't toggle buttons are skipped.
            if (SubtitleRow.Children[i] is ToggleButton chip)
            {
                chip.IsChecked = choices[i].IsSelected;
            }
        }
    }

    // Each rung shows its name and its codec; an unavailable one gets a tip laid over it.
    private void BuildLadder()
    {
        for (int i = 0; i < DownloadOptions.Qualities.Count; i++)
        {
            _names[i] = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var codec = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Style = (Style)Application.Current.Resources["TdCaptionTextStyle"],
            };

            var cell = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { _names[i], codec },
            };

            // The tag carries the codec text block, so ShowLadder can reach it from _names[i]
            // alone.
            _names[i].Tag = codec;

            var item = new SegmentedItem { Content = cell, Padding = new Thickness(14, 0, 14, 0) };

            // The tips follow each rung's size.
            item.SizeChanged += (_, _) => PlaceTips();
            QualityLadder.Items.Add(item);

            // The transparent background makes the border take pointer input over the disabled
            // rung, and the Raw view keeps it out of the automation tree, where the rung's own
            // name already says it is unavailable.
            _tips[i] = new Border { Background = new SolidColorBrush(Colors.Transparent), Visibility = Visibility.Collapsed };
            ToolTipService.SetToolTip(_tips[i], "Not available for this drama");
            AutomationProperties.SetAccessibilityView(_tips[i], Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            LadderTips.Children.Add(_tips[i]);
        }
    }

    private void ShowLadder()
    {
        _syncing = true;

        var rungs = _sheet.Rungs;
        var dead = (Style)Application.Current.Resources["TdUnavailableSegmentedItemStyle"];
        bool ready = _sheet.State == SheetState.Ready;
        int select = -1;

        // Bounded by both counts: extra rungs are ignored, and extra ladder items keep their last
        // state.
        for (int i = 0; i < _names.Length && i < rungs.Count; i++)
        {
            var rung = rungs[i];
            var item = (SegmentedItem)QualityLadder.Items[i]!;
            // A rung counts as unavailable only once the list is ready; while loading, every rung
            // is disabled but keeps the normal style.
            bool unavailable = ready && !rung.IsAvailable;

            // An unavailable rung wears its own style; the others drop it again.
            if (unavailable)
            {
                // The style is assigned only when it differs, so an unavailable rung isn't
                // restyled on every redraw.
                if (item.Style != dead)
                {
                    item.Style = dead;
                }
            }
            else
            {
                item.ClearValue(FrameworkElement.StyleProperty);
            }

            item.IsEnabled = ready && rung.IsAvailable;
            _names[i].Text = rung.Id;
            _names[i].FontWeight = unavailable ? FontWeights.Normal : FontWeights.SemiBold;
            ((TextBlock)_names[i].Tag!).Text = rung.Codec;
            AutomationProperties.SetName(item, rung.Id + " " + rung.Codec + (unavailable ? ", not available for this drama" : ""));

            // If several rungs are selected, the last one wins; if none are, -1 clears the
            // ladder's selection.
            if (rung.IsSelected)
            {
                select = i;
            }
        }

        QualityLadder.SelectedIndex = select;
        _syncing = false;
        // Runs after IsEnabled is set, because PlaceTips reads it to pick which rungs get a tip.
        PlaceTips();
    }

    // Over the rung the tap would have landed on, so a hover says why it does nothing.
    private void PlaceTips()
    {
        for (int i = 0; i < _tips.Length; i++)
        {
            var item = (SegmentedItem)QualityLadder.Items[i]!;
            // A width of 0 means the rung isn't laid out yet; its SizeChanged handler calls this
            // again once it is.
            bool dead = !item.IsEnabled && _sheet.State == SheetState.Ready && item.ActualWidth > 0;
            _tips[i].Visibility = dead ? Visibility.Visible : Visibility.Collapsed;

            if (dead)
            {
                // The rung's top-left corner in the canvas's coordinates; the tip is then sized to
                // cover the rung exactly.
                var offset = item.TransformToVisual(LadderTips).TransformPoint(default);
                Canvas.SetLeft(_tips[i], offset.X);
                Canvas.SetTop(_tips[i], offset.Y);
                _tips[i].Width = item.ActualWidth;
                _tips[i].Height = item.ActualHeight;
            }
        }
    }

    private void ShowFolder()
    {
        string path = _sheet.FolderPath;
        FolderText.Text = PathText.Shorten(path);
        ToolTipService.SetToolTip(FolderText, path);
        AutomationProperties.SetName(FolderText, "Saves to " + path);
    }

    // Fades in and slides up.
    private void Present()
    {
        // Read before the dialog shows and moves focus to the close button.
        _returnFocus = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
        Visibility = Visibility.Visible;

        if (_animate)
        {
            // The transitions are removed so the start values apply instantly; restored on the
            // next dispatcher turn, they animate the change to opacity 1 and Raised over 220 ms.
            Dialog.OpacityTransition = null;
            Dialog.TranslationTransition = null;
            Dialog.Opacity = 0;
            Dialog.Translation = Lowered;

            DispatcherQueue.TryEnqueue(() =>
            {
                Dialog.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(220) };
                Dialog.TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(220) };
                Dialog.Opacity = 1;
                Dialog.Translation = Raised;
            });
        }

        // The close button, not the quality ladder: opening that by keyboard picks a preference straight away.
        DispatcherQueue.TryEnqueue(() => CloseButton.Focus(FocusState.Programmatic));
    }

    private void Hide()
    {
        Visibility = Visibility.Collapsed;

        // Focus goes back only to an element still attached to a XAML root; the attempt isn't
        // awaited.
        if (_returnFocus is UIElement target && target.XamlRoot is not null)
        {
            _ = FocusManager.TryFocusAsync(target, FocusState.Programmatic);
        }

        _returnFocus = null;
    }

    private static void ShowIf(UIElement element, string? text)
        => element.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    private void Chip_Toggled(object sender, RoutedEventArgs e)
    {
        // Chips whose tag isn't an int are ignored, and so is a number that matches no episode.
        if (sender is ToggleButton chip && chip.Tag is int number)
        {
            var picked = _sheet.Episodes.FirstOrDefault(candidate => candidate.Number == number);
            if (picked is not null)
            {
                picked.IsSelected = chip.IsChecked == true;
            }
        }
    }

    private void QualityLadder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips code-driven changes, changes before the ladder has loaded, and a cleared selection
        // of -1.
        if (_syncing || !QualityLadder.IsLoaded || QualityLadder.SelectedIndex < 0)
        {
            return;
        }

        // The index maps straight into DownloadOptions.Qualities, because BuildLadder added one
        // item per entry in that order.
        _sheet.ChooseQuality(DownloadOptions.Qualities[QualityLadder.SelectedIndex]);
    }

    private void CopyTitle_Click(object sender, RoutedEventArgs e)
        => _sheet.CopyTitle(CopyText);

    /// <summary>
    /// Handed to the view model as a delegate; a clipboard refusal is logged with its HRESULT as
    /// eight hex digits and returns false.
    /// </summary>
    private static bool CopyText(string text)
    {
        try
        {
            var content = new DataPackage();
            content.SetText(text);
            Clipboard.SetContent(content);
            return true;
        }
        catch (Exception error) when (error is COMException or UnauthorizedAccessException)
        {
            App.Current.Log.Warn("Drama dialog: the clipboard refused the title (0x" + error.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ").");
            return false;
        }
    }

    private async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The "*" filter is there because a folder picker needs at least one file type entry.
            var picker = new FolderPicker
            {
                SuggestedStartLocation = PickerLocationId.VideosLibrary,
                FileTypeFilter = { "*" },
            };

            // In a desktop app the picker has to be tied to the window handle before it is shown.
            InitializeWithWindow.Initialize(picker, MainWindow.Instance.Handle);
            var folder = await picker.PickSingleFolderAsync();

            // A null folder means the picker was cancelled, and the folder stays as it was.
            if (folder is not null)
            {
                _sheet.ChangeFolder(folder.Path);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            App.Current.Log.Warn("Drama dialog: Change folder failed: " + error.GetType().Name + ": " + error.Message);
            App.Current.Toasts.ShowProblem("Couldn't open the folder picker. Try again.");
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => _sheet.SelectAll();
    private void SelectNone_Click(object sender, RoutedEventArgs e) => _sheet.SelectNone();

    private void Download_Click(object sender, RoutedEventArgs e)
        => _sheet.DownloadAsync();

    private void Play_Click(object sender, RoutedEventArgs e) => _sheet.RunPlay();
    private void OpenOnTikTok_Click(object sender, RoutedEventArgs e) => _sheet.RunOpenOnTikTok();

    private void LoadProblemAction_Click(object sender, RoutedEventArgs e)
    {
        if (_sheet.NeedsSignIn)
        {
            // When no SignIn action is set, the click does nothing.
            _sheet.SignIn?.Invoke();
            return;
        }

        _sheet.RetryAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => _sheet.Close();
    private void Outside_Tapped(object sender, TappedRoutedEventArgs e) => _sheet.Close();

    private void Escape_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // While the player is open, Escape is left unhandled and the sheet stays open.
        if (App.Current.Player.IsOpen)
        {
            return;
        }

        _sheet.Close();
        args.Handled = true;
    }
}
