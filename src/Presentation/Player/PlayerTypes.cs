using System.Globalization;
using System.Text.RegularExpressions;

namespace DaltaNex.Presentation.Player;

/// <summary>Where the player is.</summary>
public enum PlayerPhase { None, Loading, Playing, Locked, Unreachable, NoHevc }

/// <summary>What to play: a drama from an episode on, its files here and whether the rest may stream.</summary>
public sealed record PlayRequest(string DramaId, string Title, string? CoverUrl, int EpisodeCount, int From)
{
    /// <summary>The placeholder's hue.</summary>
    public int Hue { get; init; }
    /// <summary>Episodes on this PC by number; null for none.</summary>
    public IReadOnlyDictionary<int, string>? LocalFiles { get; init; }
    /// <summary>Whether episodes not on this PC stream from TikTok.</summary>
    public bool StreamMissing { get; init; }
    /// <summary>Whether the one local file is the whole drama merged.</summary>
    public bool Merged { get; init; }
}

/// <summary>The player's remembered sound, speed and subtitles.</summary>
public sealed record PlayerPrefs(int Volume, bool Muted, double Rate, string Subtitles);

/// <summary>The episode lined up to play next, from its file.</summary>
public sealed record NextEpisode(int Number, string Path);

/// <summary>What a lock button does.</summary>
public enum LockAction { SignIn, SeePlans, EnterKey, Retry }

/// <summary>A lock's button.</summary>
public sealed record LockButton(string Label, LockAction Action);

/// <summary>What shows where a locked episode would play: why, and the ways on.</summary>
public sealed record LockView(string Title, string Note, LockButton? Go, string GoNote, LockButton? Alt, LockButton? Link);

/// <summary>A subtitle file of the episode playing.</summary>
public sealed record SubtitleTrack(string Language, string Path);

/// <summary>One caption of a subtitle file: when it shows and what it says.</summary>
internal sealed record Caption(TimeSpan From, TimeSpan To, string Text);

/// <summary>WebVTT subtitle files.</summary>
internal static class WebVtt
{
    private static readonly Regex Cue = new(@"^\s*(?:(\d+):)?(\d{1,2}):(\d{2})[.,](\d{3})\s*-->\s*(?:(\d+):)?(\d{1,2}):(\d{2})[.,](\d{3})");

    /// <summary>The captions of a WebVTT file, in order; none when it can't be read.</summary>
    public static List<Caption> Read(string path)
    {
        var captions = new List<Caption>();
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return captions; }
        for (var i = 0; i < lines.Length; i++)
        {
            var m = Cue.Match(lines[i]);
            if (!m.Success) continue;
            var text = new List<string>();
            while (i + 1 < lines.Length && lines[i + 1].Trim().Length > 0) text.Add(Regex.Replace(lines[++i], "<[^>]+>", "").Trim());
            captions.Add(new Caption(Time(m, 1), Time(m, 5), string.Join("\n", text)));
        }
        return captions;
    }

    private static TimeSpan Time(Match m, int at)
    {
        int Part(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
        return new TimeSpan(0, Part(at), Part(at + 1), Part(at + 2), Part(at + 3));
    }
}
