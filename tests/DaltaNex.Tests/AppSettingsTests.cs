using System.Reflection;
using DaltaNex.Services;

namespace DaltaNex.Tests;

public class AppSettingsTests
{
    /// <summary>What the app reads at its next start.</summary>
    private static Settings LoadFromDisk()
        => (Settings)typeof(AppSettings).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        AppSettings.Current.DownloadRoot = "/videos/dramas";
        AppSettings.Current.MaxSeries = 3;
        AppSettings.Current.PreferredCodec = "h264";
        AppSettings.Save();
        Assert.StartsWith(TestData.Root, CookieStore.DataDir);

        var loaded = LoadFromDisk();
        Assert.Equal("/videos/dramas", loaded.DownloadRoot);
        Assert.Equal(3, loaded.MaxSeries);
        Assert.Equal("h264", loaded.PreferredCodec);

        // A reset removes the file, so the next start reads the defaults.
        AppSettings.Reset();
        Assert.Null(LoadFromDisk().DownloadRoot);
        Assert.Equal(2, AppSettings.Current.MaxSeries);
    }
}
