namespace DaltaNex.Presentation;

/// <summary>How a status line reads: plain, good news or a problem.</summary>
public enum Tone { Plain, Accent, Danger }

/// <summary>The UI thread, for work that must touch what the window shows.</summary>
public interface IUiDispatcher
{
    /// <summary>Runs <paramref name="action"/> on the UI thread, later.</summary>
    void Post(Action action);
}

/// <summary>Counts in words.</summary>
public static class Units
{
    /// <summary>"1 drama", "3 dramas".</summary>
    public static string Count(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";

    /// <summary>A size as "0 MB", "512 KB", "1.4 GB".</summary>
    public static string Size(long bytes)
    {
        if (bytes <= 0) return "0 MB";
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        var i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }
}

/// <summary>Language codes as names.</summary>
public static class Languages
{
    /// <summary>"en" as "English"; a code the system doesn't know, upper-cased.</summary>
    public static string Name(string code)
    {
        try
        {
            var name = System.Globalization.CultureInfo.GetCultureInfo(code).EnglishName;
            return name.StartsWith("Unknown", StringComparison.Ordinal) ? code.ToUpperInvariant() : name;
        }
        catch (System.Globalization.CultureNotFoundException) { return code.ToUpperInvariant(); }
    }
}

/// <summary>Paths as a line of text has room for them.</summary>
public static class PathText
{
    /// <summary>
    /// A long path with its middle left out: the root, "…" and the last two folders, e.g.
    /// "C:\…\Videos\TikTok ShortDrama". Short paths stay whole.
    /// </summary>
    public static string Shorten(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length <= 48) return path ?? "";
        var separator = path.Contains('\\') ? '\\' : '/';
        var parts = path.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 3) return path;
        var root = path.StartsWith(separator) ? separator + parts[0] : parts[0];
        return string.Join(separator, root, "…", parts[^2], parts[^1]);
    }
}
