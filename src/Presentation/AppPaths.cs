namespace DaltaNex.Presentation;

/// <summary>Where the app keeps its own files inside the data folder.</summary>
public sealed class AppPaths(string dataFolder)
{
    /// <summary>The data folder the paths are under.</summary>
    public string DataFolder { get; } = dataFolder;

    /// <summary>The folder of the app's log files.</summary>
    public string LogsFolder => Path.Combine(DataFolder, "logs");

    /// <summary>The app's settings (theme, player, window, updates), apart from the engine's own.</summary>
    public string SettingsFile => Path.Combine(DataFolder, "app-settings.json");
}
