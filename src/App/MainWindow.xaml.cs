using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using DaltaNex.Presentation.Account;
using DaltaNex.App.Pages;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Shell;
using WinRT.Interop;

namespace DaltaNex.App;

/// <summary>
/// The app's window: the pages behind a navigation pane, the search box, the account row and the
/// downloads badge; over them the drama dialog, the account panel, the player, the toasts and the
/// update prompt; and, out of sight, the TikTok page.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static readonly Dictionary<string, Type> PageTypes = new()
    {
        ["browse"] = typeof(BrowsePage), ["latest"] = typeof(LatestPage), ["links"] = typeof(LinksPage),
        ["downloads"] = typeof(DownloadsPage), ["library"] = typeof(LibraryPage), ["settings"] = typeof(SettingsPage),
    };

    private readonly ShellViewModel _shell;
    private readonly AppSettingsStore _settings;
    private readonly TaskCompletionSource _closed = new();
    private bool _searching;

    /// <summary>The window, once it is up.</summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>The window over the shell's page and theme, its place kept in <paramref name="settings"/>.</summary>
    public MainWindow(ShellViewModel shell, AppSettingsStore settings)
    {
        _shell = shell;
        _settings = settings;
        InitializeComponent();
        Instance = this;
        Title = Services.AppPaths.ProductName + (Program.SampleMode ? " · sample" : "");
        AppTitle.Text = Title;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        Place(settings.Current.Window);

        var app = App.Current;
        ShowTheme();
        ShowBadge();
        shell.PropertyChanged += OnShellChanged;
        ToastStack.Follow(app.Toasts);
        app.UpdatePrompt.PropertyChanged += (_, _) => ShowUpdatePrompt();
        ShowUpdatePrompt();
        AccountPanel.LoadPicture = url => app.Covers.GetAsync(url);
        AccountPanel.Follow(app.Account);
        AccountRow.LoadPicture = url => app.Covers.GetAsync(url);
        app.Account.PropertyChanged += OnAccountChanged;
        app.Browse.PropertyChanged += OnBrowseChanged;
        AccountRow.Show(app.Account.Row ?? AccountRowModel.SignedOut);
        app.Page?.Attach(PageHost);

        Root.Loaded += (_, _) => CaptionSpace.Width = new GridLength(CaptionButtonsWidth);
        Nav.SelectedItem = ItemOf(shell.CurrentPage);
        Closed += OnClosed;
    }

    /// <summary>The window's handle, for pickers and owned windows.</summary>
    public nint Handle => WindowNative.GetWindowHandle(this);

    /// <summary>The colours the window's content shows in.</summary>
    public ElementTheme ContentTheme => Root.ActualTheme;

    /// <summary>The width the window's own minimize, maximize and close buttons take, in view pixels.</summary>
    public double CaptionButtonsWidth => AppWindow.TitleBar.RightInset / (Root.XamlRoot?.RasterizationScale ?? 1);

    /// <summary>Whether the window fills the screen.</summary>
    public bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;

    /// <summary>Fills the screen, or goes back.</summary>
    public void SetFullScreen(bool full)
    {
        if (full == IsFullScreen) return;
        AppWindow.SetPresenter(full ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
    }

    /// <summary>The player's drag strip is the title bar while it shows; null gives the title bar back.</summary>
    public void ShowPlayerChrome(UIElement? dragStrip)
    {
        SetTitleBar(dragStrip ?? TitleBar);
        TitleBar.Visibility = dragStrip is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Brings the window up and to the front (a second launch asked for it).</summary>
    public void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
        Activate();
        SetForegroundWindow(Handle);
    }

    /// <summary>Closes the window the way its close button does; done once it closed.</summary>
    public Task CloseGracefullyAsync()
    {
        DispatcherQueue.TryEnqueue(Close);
        return _closed.Task;
    }

    /// <summary>Links with the text in its box, finding what it leads to.</summary>
    public void OpenInLinks(string text)
    {
        var links = App.Current.Links;
        links.Text = text;
        SearchBox.Text = "";
        App.Current.Browse.ClearSearch();
        Nav.SelectedItem = ItemOf("links");
        _ = links.FindAsync();
    }

    private NavigationViewItem? ItemOf(string page)
        => Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>().FirstOrDefault(i => (string)i.Tag == page);

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is not NavigationViewItem { Tag: string page } || !PageTypes.TryGetValue(page, out var type)) return;
        _shell.CurrentPage = page;
        // Each page caches itself (NavigationCacheMode), so one page per key follows its view model.
        if (Pages.CurrentSourcePageType != type) Pages.Navigate(type);
    }

    private void SearchBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        var text = args.QueryText.Trim();
        if (text.Length == 0) return;
        _searching = true;
        App.Current.Browse.Search(text);
        Nav.SelectedItem = ItemOf("browse");
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Emptying the box goes back to Browse's chips.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput && sender.Text.Length == 0 && _searching)
        {
            _searching = false;
            App.Current.Browse.ClearSearch();
        }
    }

    private void AccountRow_Opened(object? sender, EventArgs e) => App.Current.OpenAccount();

    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(App.Current.Account.Row))
            DispatcherQueue.TryEnqueue(() => AccountRow.Show(App.Current.Account.Row ?? AccountRowModel.SignedOut));
    }

    private void OnBrowseChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Browse's Clear empties the search box too.
        if (e.PropertyName != nameof(App.Current.Browse.Query) || App.Current.Browse.Query.Length > 0) return;
        _searching = false;
        SearchBox.Text = "";
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ShellViewModel.Theme): ShowTheme(); break;
            case nameof(ShellViewModel.ActiveDownloads): ShowBadge(); break;
            case nameof(ShellViewModel.CurrentPage) when ItemOf(_shell.CurrentPage) is { } item && Nav.SelectedItem != item:
                Nav.SelectedItem = item;
                break;
        }
    }

    private void ShowTheme() => Root.RequestedTheme = _shell.Theme switch
    {
        ThemeMode.Light => ElementTheme.Light,
        ThemeMode.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    private void ShowBadge()
    {
        DownloadsBadge.Value = _shell.ActiveDownloads;
        DownloadsBadge.Visibility = _shell.ActiveDownloads > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowUpdatePrompt()
    {
        var prompt = App.Current.UpdatePrompt;
        UpdateBar.IsOpen = prompt.IsOpen;
        UpdateBar.Message = prompt.Text;
        RestartButton.IsEnabled = !prompt.IsUpdating;
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        if (!App.Current.UpdatePrompt.Accept()) App.Current.Toasts.ShowProblem("The update waits for the downloads to finish");
    }

    private void UpdateBar_Closed(InfoBar sender, InfoBarClosedEventArgs args) => App.Current.UpdatePrompt.Later();

    private void WhatsNew_Click(object sender, RoutedEventArgs e)
    {
        Nav.SelectedItem = ItemOf("settings");
        DispatcherQueue.TryEnqueue(() => (Pages.Content as SettingsPage)?.ShowUpdatesSection());
    }

    /// <summary>Puts the window where it was last time, when that is still on a screen.</summary>
    private void Place(WindowPlacement? placement)
    {
        if (placement is null || placement.Width < 400 || placement.Height < 300) return;
        var area = DisplayArea.GetFromRect(new Windows.Graphics.RectInt32(placement.X, placement.Y, placement.Width, placement.Height), DisplayAreaFallback.None);
        if (area is null) return;
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(placement.X, placement.Y, placement.Width, placement.Height));
        if (placement.Maximized && AppWindow.Presenter is OverlappedPresenter presenter) presenter.Maximize();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        SetFullScreen(false);
        var maximized = AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized };
        if (AppWindow.Presenter is OverlappedPresenter { State: not OverlappedPresenterState.Minimized } || maximized)
            _settings.Update(s => s with
            {
                Window = maximized && s.Window is { } kept ? kept with { Maximized = true }
                    : new WindowPlacement(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height, maximized),
            });
        App.Current.ShutdownEngine();
        _closed.TrySetResult();
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hwnd);
}
