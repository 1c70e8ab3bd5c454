using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover;

/// <summary>Where a find in Links is.</summary>
public enum LinkState { Idle, Working, Found, Failed }

/// <summary>
/// Links: pasted links (or drama numbers) become the dramas, videos and profiles they lead to,
/// with a word on what was left out; the download buttons hand them to Downloads.
/// </summary>
public sealed class LinksViewModel : Observable
{
    private static readonly char[] Separators = { '\n', '\r', '\t', ' ', ',', ';' };
    private readonly ICatalogService _catalog;
    private readonly Action<string> _log;
    private CancellationTokenSource? _finding;
    private IReadOnlyList<DramaCard> _dramas = Array.Empty<DramaCard>();

    /// <summary>Links over <paramref name="catalog"/>; a find that wanted a session runs again once <paramref name="gate"/> signs in.</summary>
    public LinksViewModel(ICatalogService catalog, Action<string> log, SignInGate gate)
    {
        _catalog = catalog;
        _log = log;
        gate.Account.SignedIn += (_, _) =>
        {
            if (State == LinkState.Failed && NeedsSignIn) _ = FindAsync();
        };
    }

    /// <summary>Queues the found dramas.</summary>
    public Func<IReadOnlyList<DramaCard>, Task>? DownloadAll { get; init; }
    /// <summary>Queues videos.</summary>
    public Func<IReadOnlyList<VideoCard>, Task>? DownloadVideos { get; init; }
    /// <summary>Queues a profile's videos.</summary>
    public Func<ProfileCard, Task>? DownloadProfile { get; init; }
    /// <summary>The line under the profiles saying what the plan makes of them; null for none.</summary>
    public Func<string?>? ProfilePlanNote { get; init; }
    /// <summary>TikTok's sign-in, for links that want a session.</summary>
    public Action? SignIn { get; init; }

    private string _text = "";
    /// <summary>The pasted text, lines ending in "\n".</summary>
    public string Text
    {
        get => _text;
        set { if (Set(ref _text, (value ?? "").ReplaceLineEndings("\n"))) Raise(nameof(CanFind)); }
    }

    private LinkState _state;
    /// <summary>Idle, finding, found or failed.</summary>
    public LinkState State { get => _state; private set { if (Set(ref _state, value)) Raise(nameof(CanFind), nameof(CanStop)); } }

    /// <summary>Whether Find has something to look at.</summary>
    public bool CanFind => State != LinkState.Working && Text.Trim().Length > 0;
    /// <summary>Whether a find is running.</summary>
    public bool CanStop => State == LinkState.Working;

    /// <summary>The dramas found.</summary>
    public int FoundCount => _dramas.Count;
    /// <summary>The videos found.</summary>
    public int VideoCount => Videos.Count;
    /// <summary>The profiles found.</summary>
    public int ProfileCount => Profiles.Count;

    /// <summary>The dramas' download button.</summary>
    public string DownloadAllText => FoundCount == 1 ? "Download drama" : $"Download all {FoundCount}";
    /// <summary>The videos' download button.</summary>
    public string DownloadVideosText => VideoCount == 1 ? "Download video" : $"Download all {VideoCount}";

    /// <summary>Why the last find failed.</summary>
    public string? Error { get; private set; }
    /// <summary>Whether it failed for want of a TikTok session.</summary>
    public bool NeedsSignIn { get; private set; }
    /// <summary>Links that were left out, and why.</summary>
    public IEnumerable<string> Problems { get; private set; } = Array.Empty<string>();
    /// <summary>A word on links pasted more than once; null when none were.</summary>
    public string? Repeats { get; private set; }
    /// <summary>The videos found (a new list only when they change).</summary>
    public IReadOnlyList<VideoCard> Videos { get; private set; } = Array.Empty<VideoCard>();
    /// <summary>The profiles found (a new list only when they change).</summary>
    public IReadOnlyList<ProfileCard> Profiles { get; private set; } = Array.Empty<ProfileCard>();
    /// <summary>The dramas found, as cards; null before a find.</summary>
    public CardFeed? Results { get; private set; }

    /// <summary>The plan changed: the profiles' note may read otherwise.</summary>
    public void PlanChanged() => Raise(nameof(ProfilePlanNote));

    /// <summary>Finds what the pasted links lead to.</summary>
    public async Task FindAsync()
    {
        if (!CanFind) return;
        _finding?.Cancel();
        var finding = _finding = new CancellationTokenSource();
        Error = null;
        NeedsSignIn = false;
        State = LinkState.Working;
        try
        {
            var found = await _catalog.FindAsync(Text, null, finding.Token);
            if (finding.IsCancellationRequested) return;
            Show(found);
            State = LinkState.Found;
        }
        catch (OperationCanceledException) when (finding.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (finding.IsCancellationRequested) return;
            _log("Links: the find failed: " + ex.Message);
            Error = ex.Message;
            NeedsSignIn = ex is SignInNeededException;
            State = LinkState.Failed;
        }
        finally
        {
            if (_finding == finding) _finding = null;
            Raise(nameof(Error), nameof(NeedsSignIn));
        }
    }

    /// <summary>Ends the find in progress; what was shown before stays.</summary>
    public void Stop()
    {
        if (_finding is not { } finding) return;
        finding.Cancel();
        State = Results is null ? LinkState.Idle : LinkState.Found;
    }

    /// <summary>Empties the box and what was found.</summary>
    public void Clear()
    {
        Stop();
        Text = "";
        Show(null);
        State = LinkState.Idle;
    }

    /// <summary>Queues every drama found.</summary>
    public void RunDownloadAll()
    {
        if (_dramas.Count > 0) _ = DownloadAll?.Invoke(_dramas);
    }

    /// <summary>Queues every video found.</summary>
    public void RunDownloadVideos()
    {
        if (Videos.Count > 0) _ = DownloadVideos?.Invoke(Videos);
    }

    /// <summary>Queues one video.</summary>
    public void RunDownloadVideo(VideoCard video) => _ = DownloadVideos?.Invoke(new[] { video });

    /// <summary>Queues a profile's videos.</summary>
    public void RunDownloadProfile(ProfileCard profile) => _ = DownloadProfile?.Invoke(profile);

    private void Show(LinkFinding? found)
    {
        _dramas = found?.Dramas ?? Array.Empty<DramaCard>();
        if (!(found?.Videos ?? Array.Empty<VideoCard>()).SequenceEqual(Videos)) Videos = found?.Videos ?? Array.Empty<VideoCard>();
        if (!(found?.Profiles ?? Array.Empty<ProfileCard>()).SequenceEqual(Profiles)) Profiles = found?.Profiles ?? Array.Empty<ProfileCard>();
        Results?.Stop();
        var dramas = _dramas;
        Results = found is null ? null : CardFeed.Of((_, _) => Task.FromResult(new CardPage(dramas, null)), _log, TimeProvider.System);
        _ = Results?.EnsureLoadedAsync();
        Problems = found is null ? Array.Empty<string>() : ProblemsOf(found);
        Repeats = found is null ? null : RepeatsIn(Text);
        Raise(nameof(FoundCount), nameof(VideoCount), nameof(ProfileCount), nameof(DownloadAllText), nameof(DownloadVideosText),
              nameof(Videos), nameof(Profiles), nameof(Results), nameof(Problems), nameof(Repeats));
    }

    private static List<string> ProblemsOf(LinkFinding found)
    {
        var problems = new List<string>();
        if (found.Foreign == 1)
            problems.Add($"Only TikTok links work here: “{found.ForeignHost}” isn't one, so it was left out.");
        else if (found.Foreign > 1)
            problems.Add($"Only TikTok links work here: {found.Foreign} links (like “{found.ForeignHost}”) weren't, so they were left out.");
        if (found.Failed > 0)
            problems.Add(found.Failed == 1 ? "1 link didn't lead to a drama, a video or a profile."
                                           : $"{found.Failed} links didn't lead to a drama, a video or a profile.");
        return problems;
    }

    /// <summary>How many links were pasted again, said once; null when none were.</summary>
    private static string? RepeatsIn(string text)
    {
        var tokens = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim().TrimEnd('.', ',', ')', ']', '}', '"', '\'', '>', '/').ToLowerInvariant()).ToList();
        var repeats = tokens.Count - tokens.Distinct().Count();
        return repeats switch
        {
            0 => null,
            1 => "1 link was pasted twice and counts once.",
            _ => $"{repeats} links were pasted again and count once each.",
        };
    }
}
