namespace DaltaNex.Presentation.Shell;

/// <summary>The window around the pages: the theme, the page showing and the downloads badge.</summary>
public sealed class ShellViewModel : Observable
{
    /// <summary>The pages, by the names <see cref="CurrentPage"/> takes.</summary>
    public static IReadOnlyList<string> Pages { get; } = new[] { "browse", "latest", "links", "downloads", "library", "settings" };

    private readonly AppSettingsStore _settings;
    private int _activeDownloads;

    /// <summary>Starts on the theme and the page the settings remember.</summary>
    public ShellViewModel(AppSettingsStore settings)
    {
        _settings = settings;
        _theme = settings.Current.Theme;
        _currentPage = Pages.Contains(settings.Current.LastPage) ? settings.Current.LastPage : Pages[0];
    }

    private ThemeMode _theme;
    /// <summary>The colours the window shows; a change is saved.</summary>
    public ThemeMode Theme
    {
        get => _theme;
        set
        {
            if (!Set(ref _theme, value)) return;
            _settings.Update(s => s with { Theme = value });
        }
    }

    private string _currentPage;
    /// <summary>The page showing, one of <see cref="Pages"/>; a change is remembered for the next start.</summary>
    public string CurrentPage
    {
        get => _currentPage;
        set
        {
            if (!Pages.Contains(value) || !Set(ref _currentPage, value)) return;
            _settings.Update(s => s with { LastPage = value });
        }
    }

    /// <summary>Dramas downloading now, shown as a badge on Downloads.</summary>
    public int ActiveDownloads
    {
        get => _activeDownloads;
        set => Set(ref _activeDownloads, Math.Max(0, value));
    }
}
