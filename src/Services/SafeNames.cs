using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DaltaNex.Services;

/// <summary>
/// Names that are safe as files and folders on Windows: no reserved characters or device names,
/// no trailing dots or spaces, and within a length.
/// </summary>
public static class SafeNames
{
    private const string Reserved = "<>:\"/\\|?*";

    /// <summary>Characters Windows refuses in a name become '_'.</summary>
    private static string Replace(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name) sb.Append(ch < 32 || Reserved.Contains(ch) ? '_' : ch);
        return sb.ToString();
    }

    /// <summary>
    /// An id (or, for library tasks, a folder path) as part of a file name: letters, digits, '-'
    /// and '_' stay, anything else becomes '_'; a long value keeps its last 64 characters.
    /// </summary>
    public static string IdForPath(string id)
    {
        var safe = Regex.Replace(id ?? "", "[^A-Za-z0-9_-]", "_");
        return safe.Length > 64 ? safe[^64..] : safe;
    }

    /// <summary>
    /// One path component from a display name: reserved characters replaced, spaces collapsed,
    /// no trailing dot or space, at most <paramref name="maxChars"/> (16 to 120) characters
    /// without splitting a character, and never a device name.
    /// </summary>
    public static string Component(string name, int maxChars)
    {
        maxChars = Math.Clamp(maxChars, 16, 120);
        var s = Regex.Replace(Replace(name ?? ""), @"\s+", " ").Trim().TrimEnd('.', ' ');
        if (s.Length > maxChars)
        {
            var cut = new StringBuilder();
            var parts = StringInfo.GetTextElementEnumerator(s);
            while (parts.MoveNext() && cut.Length + parts.GetTextElement().Length <= maxChars) cut.Append(parts.GetTextElement());
            s = cut.ToString().TrimEnd('.', ' ');
        }
        if (s.Length == 0) s = "Drama";
        return IsReserved(s) ? "_" + s : s;
    }

    /// <summary>
    /// The older naming, kept so folders made by earlier versions are found again: reserved
    /// characters replaced and the ends trimmed, nothing more.
    /// </summary>
    public static string Legacy(string name)
    {
        var s = Replace(name ?? "").Trim();
        return s.Length == 0 ? "Drama" : s;
    }

    /// <summary>True for a Windows device name (CON, PRN, AUX, NUL, COM1-9, LPT1-9), with or without an extension.</summary>
    public static bool IsReserved(string name)
    {
        var stem = (name ?? "").Split('.')[0].Trim().ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL" || Regex.IsMatch(stem, "^(COM|LPT)[1-9]$");
    }
}
