using System.Diagnostics;

namespace DaltaNex.App.Platform;

/// <summary>What the app opens outside itself: web pages, folders, text files and the Store.</summary>
public static class Launch
{
    /// <summary>Opens a web page in the default browser; false when it couldn't.</summary>
    public static bool Link(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            App.Current.Log.Warn($"Couldn't open {url}: {ex.Message}");
            App.Current.Toasts.ShowProblem("Couldn't open the page in your browser.");
            return false;
        }
    }

    /// <summary>Opens a folder in File Explorer; <paramref name="opened"/> hears whether it could.</summary>
    public static void Folder(string folder, Action<bool> opened)
    {
        if (!Directory.Exists(folder))
        {
            opened(false);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true })?.Dispose();
            opened(true);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            App.Current.Log.Warn($"Couldn't open {folder}: {ex.Message}");
            opened(false);
        }
    }

    /// <summary>Opens a text file in the default editor, else Notepad; <paramref name="what"/> names it in a problem.</summary>
    public static void TextFile(string path, string what)
    {
        foreach (var start in new[] { new ProcessStartInfo(path) { UseShellExecute = true }, new ProcessStartInfo("notepad.exe", $"\"{path}\"") { UseShellExecute = true } })
        {
            try
            {
                if (!File.Exists(path)) break;
                Process.Start(start)?.Dispose();
                return;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                App.Current.Log.Warn($"Couldn't open {path}: {ex.Message}");
            }
        }
        App.Current.Toasts.ShowProblem($"Couldn't open {what}.");
    }

    /// <summary>Opens a Store page (an ms-windows-store: address).</summary>
    public static async Task StoreAsync(string uri)
    {
        if (!await Windows.System.Launcher.LaunchUriAsync(new Uri(uri)))
            App.Current.Toasts.ShowProblem("Couldn't open the Microsoft Store.");
    }
}
