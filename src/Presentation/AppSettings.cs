using System.Text.Json;
using DaltaNex.Presentation.Diagnostics;

namespace DaltaNex.Presentation;

/// <summary>The app's colours: the system's, or always light or dark.</summary>
public enum ThemeMode { System, Light, Dark }

/// <summary>The main window's place and size on the screen, in pixels.</summary>
public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized);

/// <summary>The dramas the player let a free plan watch past the preview on one day.</summary>
public sealed record FreeDramas(DateOnly Day, IReadOnlyList<string> DramaIds)
{
    /// <summary>None taken.</summary>
    public static FreeDramas None { get; } = new(DateOnly.MinValue, Array.Empty<string>());
}

/// <summary>The app's own settings, saved as JSON in <see cref="AppPaths.SettingsFile"/>.</summary>
public sealed record AppSettings
{
    /// <summary>The colours.</summary>
    public ThemeMode Theme { get; init; } = ThemeMode.System;
    /// <summary>The player's volume, 0 to 100.</summary>
    public int PlayerVolume { get; init; } = 100;
    /// <summary>Whether the player is muted.</summary>
    public bool PlayerMuted { get; init; }
    /// <summary>The player's speed.</summary>
    public double PlayerRate { get; init; } = 1;
    /// <summary>The subtitle language the player shows; null or "" for none.</summary>
    public string? PlayerSubtitles { get; init; }
    /// <summary>Today's dramas the player took from the free plan.</summary>
    public FreeDramas PlayerFreeDramas { get; init; } = FreeDramas.None;
    /// <summary>Whether updates are looked for at start.</summary>
    public bool CheckUpdatesAutomatically { get; init; } = true;
    /// <summary>When updates were last looked for.</summary>
    public DateTimeOffset? LastUpdateCheck { get; init; }
    /// <summary>The main window's placement; null before the first close.</summary>
    public WindowPlacement? Window { get; init; }
    /// <summary>The page the app shows at start.</summary>
    public string LastPage { get; init; } = "browse";
    /// <summary>Browse's picked filter of each row (row type to option id).</summary>
    public IReadOnlyDictionary<string, string> BrowseFilters { get; init; } = new Dictionary<string, string>();
}

/// <summary>The app's settings: read once at start, written at every change.</summary>
public sealed class AppSettingsStore
{
    private readonly string _path;
    private readonly AppLog _log;
    private readonly object _sync = new();

    private AppSettingsStore(string path, AppLog log, AppSettings current)
    {
        _path = path;
        _log = log;
        Current = current;
    }

    /// <summary>The settings as they are now.</summary>
    public AppSettings Current { get; private set; }

    /// <summary>Raised after <see cref="Update"/> changed the settings.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Reads the settings file; a missing or damaged one gives the defaults. The file is written
    /// back at once, so it exists from the first start on.
    /// </summary>
    public static AppSettingsStore Load(string path, AppLog log)
    {
        AppSettings settings = new();
        try
        {
            if (File.Exists(path))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            log.Warn($"Settings: {Path.GetFileName(path)} couldn't be read, so the defaults are used ({ex.Message}).");
            settings = new();
        }
        var store = new AppSettingsStore(path, log, settings);
        store.Save();
        return store;
    }

    /// <summary>Changes the settings with <paramref name="change"/> and saves them.</summary>
    public void Update(Func<AppSettings, AppSettings> change)
    {
        lock (_sync)
        {
            var next = change(Current);
            if (next == Current) return;
            Current = next;
            Save();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Current, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("Settings: couldn't be saved: " + ex.Message);
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
