/*
 * Keeps the page in step with the shared links view model. Text typed in the box goes into the
 * model, and each PropertyChanged from the model calls Show to redraw the page. Show resets
 * labels, styles, counts and notes on every call. It rebuilds the video and profile rows only when
 * the model returns a different list object, or when the profile button's primary flag changes.
 * Rows are built in code, and their download buttons call back into the model. The _syncing flag
 * stops a model-to-box write from echoing back into the model through TextChanged.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNex.App.Pages;

/// <summary>Finds dramas, videos and profiles in pasted links and offers them for download.</summary>
public sealed partial class LinksPage : Page
{
    /// <summary>
    /// The grid shows this when the state is Found but no videos and no profiles were recognized,
    /// whatever FoundCount says; otherwise Grid.Message is cleared to null.
    /// </summary>
    static readonly Presentation.Discover.GridMessage NothingFound = new("Nothing found",
        "None of these links named a TikTok drama or video.", null);

    /// <summary>
    /// This is the app-wide instance, so text, state and results outlive the page and are shared
    /// with anything else that reads App.Current.Links.
    /// </summary>
    readonly Presentation.Discover.LinksViewModel _links = App.Current.Links;

    // Last shown, so a redraw that changes nothing keeps the rows as they are.
    bool _syncing;
    /// <summary>
    /// Starts null, so the first Show always rebuilds, because even an empty array is a different
    /// reference from null.
    /// </summary>
    IReadOnlyList<Presentation.Catalog.VideoCard>? _videosShown;
    IReadOnlyList<Presentation.Catalog.ProfileCard>? _profilesShown;
    /// <summary>
    /// Starts false, matching the first Show's value unless a lone profile is already found; the
    /// list comparison forces that first build anyway.
    /// </summary>
    bool _profilePrimary;

    public LinksPage()
    {
        InitializeComponent();
        // Required caching reuses this instance when navigating back, so the constructor's
        // subscription and built rows are kept rather than recreated.
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;
        _links.PropertyChanged += OnLinksChanged;
        // Draws once from the model's current state so the page is correct before any change event
        // arrives.
        Show();
    }

    static Style PrimaryStyle => (Style)Application.Current.Resources["TdPrimaryButtonStyle"];
    static Style SecondaryStyle => (Style)Application.Current.Resources["TdSecondaryButtonStyle"];

    void OnLinksChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Show();

    void Show()
    {
        // Line endings are normalized before comparing, so a box holding "a\r\nb" against a model
        // holding "a\nb" counts as equal and is not rewritten, which would move the caret.
        if (LinkBox.Text.ReplaceLineEndings("\n") != _links.Text)
        {
            // Without this flag, setting the box raises TextChanged, which writes the same text
            // back into the model and can raise PropertyChanged again.
            _syncing = true;
            LinkBox.Text = _links.Text;
            _syncing = false;
        }

        var working = _links.State == Presentation.Discover.LinkState.Working;
        // "found" counts dramas only; videos and profiles have their own flags, and all three
        // require the Found state.
        var found = _links.State == Presentation.Discover.LinkState.Found && _links.FoundCount > 0;
        var videos = _links.State == Presentation.Discover.LinkState.Found && _links.VideoCount > 0;
        var profiles = _links.State == Presentation.Discover.LinkState.Found && _links.ProfileCount > 0;

        // Find becomes Stop while working rather than sitting disabled under it.
        FindButton.IsEnabled = _links.CanFind || _links.CanStop;

        var find = working ? "Stop" : "Find";
        // Content is compared first so a redraw with no change in state leaves the button
        // untouched.
        if (!Equals(FindButton.Content, find)) FindButton.Content = find;
        AutomationProperties.SetName(FindButton, working ? "Stop finding" : "Find");

        // Find is primary only when idle with nothing found; once anything is found or a search
        // runs, it steps back to secondary.
        var findStyle = working || found || videos || profiles ? SecondaryStyle : PrimaryStyle;
        if (FindButton.Style != findStyle) FindButton.Style = findStyle;

        // The videos download gives up the primary style whenever dramas were found.
        var downloadStyle = found ? SecondaryStyle : PrimaryStyle;
        if (DownloadVideos.Style != downloadStyle) DownloadVideos.Style = downloadStyle;

        // A lone profile with nothing else found makes its download the primary action.
        var profilePrimary = !found && !videos && _links.ProfileCount == 1;

        Busy.IsActive = working;
        Busy.Visibility = working ? Visibility.Visible : Visibility.Collapsed;

        ResultsBar.Visibility = found ? Visibility.Visible : Visibility.Collapsed;
        FoundCount.Value = _links.FoundCount.ToString(CultureInfo.InvariantCulture);
        FoundCount.Unit = _links.FoundCount == 1 ? "drama found" : "dramas found";
        DownloadAllText.Text = _links.DownloadAllText;

        // Notes are cheap and carry no state, so unlike the rows they are cleared and rebuilt on
        // every redraw.
        Notes.Children.Clear();
        if (_links.State == Presentation.Discover.LinkState.Failed)
        {
            // A lapsed session and an unreachable server want opposite actions.
            if (_links.NeedsSignIn)
                Notes.Children.Add(Note(_links.Error ?? "Log in to TikTok to find these dramas.",
                    "Log in", () => _links.SignIn?.Invoke()));
            else
                Notes.Children.Add(Note("Couldn't load those links: " + _links.Error,
                    "Retry", () => _ = _links.FindAsync()));
        }

        // What was set aside is worth saying, even alongside what was found.
        foreach (var problem in _links.Problems)
            Notes.Children.Add(Note(problem));

        if (_links.Repeats is { } repeats)
            Notes.Children.Add(Caption(repeats));

        VideosPanel.Visibility = videos ? Visibility.Visible : Visibility.Collapsed;
        VideoCount.Value = _links.VideoCount.ToString(CultureInfo.InvariantCulture);
        VideoCount.Unit = _links.VideoCount == 1 ? "TikTok video found" : "TikTok videos found";
        DownloadVideosText.Text = _links.DownloadVideosText;

        // Replace the rows only when a different list arrives — a worker can fire
        // PropertyChanged for anything, and clearing and rebuilding the panel each time
        // makes a download flicker.
        var videosShown = videos ? _links.Videos : Array.Empty<Presentation.Catalog.VideoCard>();
        // Reference comparison: if the model hands back the same list object, nothing is rebuilt;
        // a new list with equal contents still rebuilds, and so does a switch to the empty array
        // when videos drop out.
        if (videosShown != _videosShown)
        {
            _videosShown = videosShown;
            VideoRows.Children.Clear();
            foreach (var video in videosShown)
                VideoRows.Children.Add(VideoRow(video));
        }

        ProfilesPanel.Visibility = profiles ? Visibility.Visible : Visibility.Collapsed;
        ProfileCount.Value = _links.ProfileCount.ToString(CultureInfo.InvariantCulture);
        ProfileCount.Unit = _links.ProfileCount == 1 ? "TikTok profile found" : "TikTok profiles found";

        // The plan note is a callback, called on each redraw but only while profiles are shown;
        // null or empty text collapses the line.
        var planNote = profiles ? _links.ProfilePlanNote?.Invoke() : null;
        ProfilePlanNote.Text = planNote ?? "";
        ProfilePlanNote.Visibility = string.IsNullOrEmpty(planNote) ? Visibility.Collapsed : Visibility.Visible;

        var profilesShown = profiles ? _links.Profiles : Array.Empty<Presentation.Catalog.ProfileCard>();
        // The primary or secondary style is set on each button when the row is built, so a change
        // in profilePrimary forces a rebuild even when the list is the same.
        if (profilesShown != _profilesShown || profilePrimary != _profilePrimary)
        {
            _profilesShown = profilesShown;
            _profilePrimary = profilePrimary;
            ProfileRows.Children.Clear();
            foreach (var profile in profilesShown)
                ProfileRows.Children.Add(ProfileRow(profile, profilePrimary));
        }

        // The grid takes whatever the model holds as results; only its empty-state message is
        // decided here.
        Grid.Feed = _links.Results;
        Grid.Message = _links.State == Presentation.Discover.LinkState.Found && !videos && !profiles
            ? NothingFound : null;
    }

    /// <summary>One recognized TikTok profile, with a button to download it.</summary>
    UIElement ProfileRow(Presentation.Catalog.ProfileCard profile, bool primary)
    {
        var row = new Grid
        {
            Style = (Style)Application.Current.Resources["TdCardRowStyle"],
            ColumnSpacing = 12,
        };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        row.Children.Add(new Controls.CoverArt
        {
            CoverUrl = profile.AvatarUrl,
            Hue = Presentation.Discover.CardModel.HueOf(profile.Id),
            Radius = 28,
            Width = 56,
            Height = 56,
            DecodeWidth = 112,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = profile.Title,
            Style = (Style)Application.Current.Resources["TdBodyStrongTextStyle"],
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var details = new List<string>();
        // The display name is left out when it is empty or matches the handle ignoring case, e.g.
        // Name "Ann" with Handle "ann".
        if (profile.Name.Length > 0 && !string.Equals(profile.Name, profile.Handle, StringComparison.OrdinalIgnoreCase))
            details.Add(profile.Name);
        // The count is always added last, so details is never empty and details[^1] below is
        // always this count text.
        details.Add(profile.Videos.Count == 1
            ? "1 video" : profile.Videos.Count.ToString(CultureInfo.InvariantCulture) + " videos");
        text.Children.Add(Caption(string.Join(" · ", details)));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var download = new Button
        {
            Style = primary ? PrimaryStyle : SecondaryStyle,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        label.Children.Add(new FontIcon { Glyph = "\uE896", FontSize = 16 });
        label.Children.Add(new TextBlock { Text = "Download profile" });
        download.Content = label;
        AutomationProperties.SetName(download, "Download profile " + profile.Title + ", " + details[^1]);
        // The lambda captures this row's profile, so each button downloads its own profile even
        // after other rows are rebuilt.
        download.Click += (_, _) => _links.RunDownloadProfile(profile);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(download, 2);
        row.Children.Add(download);

        AutomationProperties.SetName(row, profile.Title + ", TikTok profile, " + details[^1]);
        return row;
    }

    /// <summary>One TikTok video to download.</summary>
    UIElement VideoRow(Presentation.Catalog.VideoCard video)
    {
        var row = new Grid
        {
            Style = (Style)Application.Current.Resources["TdCardRowStyle"],
            ColumnSpacing = 12,
        };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // Portrait, as a phone view is, not square.
        row.Children.Add(new Controls.CoverArt
        {
            CoverUrl = video.CoverUrl,
            Hue = Presentation.Discover.CardModel.HueOf(video.Id),
            Radius = 6,
            Width = 45,
            Height = 80,
            DecodeWidth = 90,
        });

        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = video.Title,
            Style = (Style)Application.Current.Resources["TdBodyStrongTextStyle"],
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The author always appears; duration is added only when non-empty and views only when
        // Plays is above zero, so a bare row reads "@author".
        var line = new List<string> { "@" + video.Author };
        if (video.Length.Length > 0) line.Add(video.Length);
        if (video.Plays > 0) line.Add(Presentation.Discover.Counts.Views(video.Plays) + " views");
        text.Children.Add(Caption(string.Join(" · ", line)));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // Video buttons are always secondary; unlike profiles, no case promotes one to primary.
        var download = new Button { Style = SecondaryStyle, VerticalAlignment = VerticalAlignment.Center };
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        label.Children.Add(new FontIcon { Glyph = "\uE896", FontSize = 16 });
        label.Children.Add(new TextBlock { Text = "Download" });
        download.Content = label;
        AutomationProperties.SetName(download, "Download " + video.Title + " free");
        download.Click += (_, _) => _links.RunDownloadVideo(video);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(download, 2);
        row.Children.Add(download);

        AutomationProperties.SetName(row, video.Title + ", TikTok video by @" + video.Author);
        return row;
    }

    /// <summary>One notice, optionally with an action that resolves it.</summary>
    UIElement Note(string text, string? action = null, Action? run = null)
    {
        // Grid, not StackPanel: the button lost its width here, and its short action wrapped to
        // one letter per line once the panel was asked to lay the row out.
        var row = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // DangerIconStyle is looked up in this page's own Resources, not the application's, unlike
        // the other styles here.
        row.Children.Add(new FontIcon
        {
            Glyph = "\uE7BA",
            FontSize = 14,
            Style = (Style)Resources["DangerIconStyle"],
            VerticalAlignment = VerticalAlignment.Center,
        });

        var caption = Caption(text);
        // Trimmed lines would cut off exactly what the notice exists to say.
        caption.TextTrimming = TextTrimming.None;
        caption.TextWrapping = TextWrapping.Wrap;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(caption, 1);
        row.Children.Add(caption);

        // A button appears only when both a label and a callback are given; Problems notes pass
        // neither and show text alone.
        if (action is not null && run is not null)
        {
            var button = new Button { Content = action, Style = (Style)Application.Current.Resources["TdLinkButtonStyle"], FontSize = 12 };
            // Failure notes pass "Retry", which starts FindAsync without awaiting it, or "Log in",
            // which calls SignIn only if it is set.
            button.Click += (_, _) => run();
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(button, 2);
            row.Children.Add(button);
        }

        return row;
    }

    /// <summary>
    /// Captions trim to one line by default; Note turns that off for its own text.
    /// </summary>
    static TextBlock Caption(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["TdCaptionTextStyle"],
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    void LinkBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits reach the model only when the user typed them, not when Show is copying the
        // model's text into the box.
        if (!_syncing) _links.Text = LinkBox.Text;
    }

    void Find_Click(object sender, RoutedEventArgs e)
    {
        // CanStop is checked first, so a click while a search runs stops it; otherwise a new
        // search starts and its task is discarded.
        if (_links.CanStop) _links.Stop();
        else _ = _links.FindAsync();
    }

    void DownloadAll_Click(object sender, RoutedEventArgs e) => _links.RunDownloadAll();

    void DownloadVideos_Click(object sender, RoutedEventArgs e) => _links.RunDownloadVideos();

    void Clear_Click(object sender, RoutedEventArgs e) => _links.Clear();
}
