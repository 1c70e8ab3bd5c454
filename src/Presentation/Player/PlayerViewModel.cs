using System.Globalization;

namespace DaltaNex.Presentation.Player;

/// <summary>
/// The player: a drama's episodes from this PC first, the others streamed from TikTok as they
/// download; next and previous, the episode list and auto-advance; speed, sound and subtitles
/// kept for next time; and the free plan's locks, which the licence server decides.
/// </summary>
public sealed class PlayerViewModel : Observable
{
    /// <summary>Microsoft's HEVC Video Extensions in the Store.</summary>
    public const string HevcStore = "ms-windows-store://pdp/?ProductId=9NMZLZ57R3T7";

    /// <summary>Episodes of every drama anyone may watch: the free preview.</summary>
    public const int PreviewEpisodes = 5;

    private static readonly double[] Rates = { 1, 1.25, 1.5, 2, 0.75 };

    private readonly IPlayerEpisodes _episodes;
    private readonly Func<Task<bool>> _hasHevcDecoder;
    private readonly TimeProvider _time;
    private readonly Func<bool> _isSignedIn;
    private readonly Action<string> _log;
    private readonly bool _useWindowsDecoder;
    private readonly Action<PlayerPrefs> _savePrefs;
    private readonly Action<FreeDramas> _saveFreeDramas;
    private readonly Dictionary<int, StreamedEpisode> _streams = new();
    private readonly Dictionary<string, PlayAccess> _access = new();
    private FreeDramas _freeDramas;
    private PlayRequest? _request;
    private CancellationTokenSource? _loading;
    private string _subtitlesWanted;
    private List<Caption> _captions = new();

    /// <summary>
    /// A player over <paramref name="episodes"/>. The remembered <paramref name="prefs"/> and
    /// today's <paramref name="freeDramas"/> come in, and go back through the callbacks when they change.
    /// </summary>
    public PlayerViewModel(IPlayerEpisodes episodes, Func<Task<bool>> hasHevcDecoder, TimeProvider? time, Func<bool> isSignedIn,
        Action<string> log, bool useWindowsDecoder, PlayerPrefs prefs, Action<PlayerPrefs> savePrefs,
        FreeDramas freeDramas, Action<FreeDramas> saveFreeDramas)
    {
        _episodes = episodes;
        _hasHevcDecoder = hasHevcDecoder;
        _time = time ?? TimeProvider.System;
        _isSignedIn = isSignedIn;
        _log = log;
        _useWindowsDecoder = useWindowsDecoder;
        _savePrefs = savePrefs;
        _saveFreeDramas = saveFreeDramas;
        _freeDramas = freeDramas;
        _volume = Math.Clamp(prefs.Volume, 0, 100);
        _muted = prefs.Muted;
        _rate = Rates.Contains(prefs.Rate) ? prefs.Rate : 1;
        _subtitlesWanted = prefs.Subtitles;
    }

    /// <summary>TikTok's sign-in; true when someone is signed in afterwards.</summary>
    public Func<Task<bool>>? SignIn { get; init; }
    /// <summary>Shows the plans.</summary>
    public Action? SeePlans { get; init; }
    /// <summary>Shows where a key goes.</summary>
    public Action? EnterKey { get; init; }
    /// <summary>Whether the next episode is fetched while one plays.</summary>
    public bool FetchAhead { get; init; }

    private PlayerPhase _phase;
    /// <summary>Closed, loading, playing, locked, or a problem.</summary>
    public PlayerPhase Phase { get => _phase; private set { if (Set(ref _phase, value)) Raise(nameof(IsOpen)); } }
    /// <summary>Whether the player shows.</summary>
    public bool IsOpen => Phase != PlayerPhase.None;

    /// <summary>The drama's title.</summary>
    public string Title => _request?.Title ?? "";
    /// <summary>The cover's address.</summary>
    public string? CoverUrl => _request?.CoverUrl;
    /// <summary>The placeholder's hue.</summary>
    public int Hue => _request?.Hue ?? 0;
    /// <summary>The drama's episodes.</summary>
    public int EpisodeCount => _request?.EpisodeCount ?? 0;

    private int _episode;
    /// <summary>The episode showing, 1 first.</summary>
    public int Episode { get => _episode; private set { if (Set(ref _episode, value)) Raise(nameof(EpisodeText), nameof(IsFirst), nameof(IsLast)); } }
    /// <summary>"Episode 3 of 40".</summary>
    public string EpisodeText => _request?.Merged == true ? "All episodes" : $"Episode {Episode} of {EpisodeCount}";
    /// <summary>Whether there is no episode before.</summary>
    public bool IsFirst => Episode <= 1;
    /// <summary>Whether there is no episode after.</summary>
    public bool IsLast => Episode >= EpisodeCount;

    private bool _isPreview;
    /// <summary>Whether the episode plays as part of the free preview.</summary>
    public bool IsPreview { get => _isPreview; private set => Set(ref _isPreview, value); }
    /// <summary>The preview's tag.</summary>
    public string PreviewText => "Free preview";

    private string _quality = "";
    /// <summary>The picture's quality, e.g. "720p"; "" until known.</summary>
    public string Quality { get => _quality; private set => Set(ref _quality, value); }

    private double _rate;
    /// <summary>The speed.</summary>
    public double Rate { get => _rate; private set { if (Set(ref _rate, value)) Raise(nameof(RateLabel)); } }
    /// <summary>The speed as a label, e.g. "1.25×".</summary>
    public string RateLabel => Rate.ToString("0.##", CultureInfo.InvariantCulture) + "×";

    private double _progress;
    /// <summary>How much of the episode being fetched is in, 0 to 1.</summary>
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    private LockView? _lockView;
    /// <summary>The lock showing in place of the episode; null when none.</summary>
    public LockView? LockView { get => _lockView; private set => Set(ref _lockView, value); }

    private string? _problem;
    /// <summary>Why the episode can't play.</summary>
    public string? Problem { get => _problem; private set => Set(ref _problem, value); }

    private string? _filePath;
    /// <summary>The episode's file.</summary>
    public string? FilePath { get => _filePath; private set => Set(ref _filePath, value); }

    private Func<Stream>? _openStream;
    /// <summary>For an episode still coming in, a stream that waits for the rest of it; null for a whole file.</summary>
    public Func<Stream>? OpenStream { get => _openStream; private set => Set(ref _openStream, value); }

    private NextEpisode? _next;
    /// <summary>The next episode, ready in a file to be lined up; null while it isn't.</summary>
    public NextEpisode? Next { get => _next; private set => Set(ref _next, value); }

    private int _volume;
    /// <summary>The volume, 0 to 100.</summary>
    public int Volume { get => _volume; private set => Set(ref _volume, value); }
    private bool _muted;
    /// <summary>Whether the sound is off.</summary>
    public bool Muted { get => _muted; private set => Set(ref _muted, value); }

    private bool _episodesOpen;
    /// <summary>Whether the episode list shows.</summary>
    public bool EpisodesOpen { get => _episodesOpen; set => Set(ref _episodesOpen, value); }

    /// <summary>The episode's subtitle files.</summary>
    public IReadOnlyList<SubtitleTrack> Subtitles { get; private set; } = Array.Empty<SubtitleTrack>();
    /// <summary>Whether the episode has subtitles.</summary>
    public bool HasSubtitles => Subtitles.Count > 0;
    /// <summary>The subtitles showing; null when off.</summary>
    public SubtitleTrack? SubtitleShown { get; private set; }
    /// <summary>The subtitles button's name.</summary>
    public string SubtitlesLabel => SubtitleShown is { } shown ? "Subtitles: " + LabelOf(shown) : "Subtitles off";
    /// <summary>Whether captions show on the picture.</summary>
    public bool HasCaptions => SubtitleShown is not null && _captions.Count > 0;

    /// <summary>A subtitle language's name.</summary>
    public string LabelOf(SubtitleTrack track) => Languages.Name(track.Language);

    /// <summary>The caption at <paramref name="at"/>; null when none shows then.</summary>
    public string? CaptionAt(TimeSpan at) => _captions.FirstOrDefault(c => c.From <= at && at < c.To)?.Text;

    /// <summary>Whether today's free plan already let this drama through the player.</summary>
    public bool TookFree(string dramaId) => Today().DramaIds.Contains(dramaId);

    /// <summary>Whether an episode is behind a lock now.</summary>
    public bool IsLocked(int episode)
    {
        if (_request is not { } request || Local(episode) is not null) return false;
        if (!request.StreamMissing || !_isSignedIn()) return true;
        return episode > PreviewEpisodes && _access.TryGetValue(request.DramaId, out var access) && !access.Allowed;
    }

    /// <summary>Opens the player on a drama.</summary>
    public async Task OpenAsync(PlayRequest request)
    {
        ForgetStreams();
        _request = request;
        _access.Remove(request.DramaId);
        Raise(nameof(Title), nameof(CoverUrl), nameof(Hue), nameof(EpisodeCount));
        await PlayEpisodeAsync(Math.Clamp(request.From, 1, Math.Max(1, request.EpisodeCount)));
    }

    /// <summary>Plays an episode: from this PC, streamed, or behind its lock.</summary>
    public async Task PlayEpisodeAsync(int episode)
    {
        if (_request is not { } request) return;
        episode = Math.Clamp(episode, 1, Math.Max(1, request.EpisodeCount));
        _loading?.Cancel();
        var loading = _loading = new CancellationTokenSource();
        Episode = episode;
        LockView = null;
        Problem = null;
        Next = null;
        Progress = 0;
        IsPreview = false;
        Phase = PlayerPhase.Loading;
        if (Local(episode) is { } file)
        {
            Play(file, null);
            return;
        }
        if (!request.StreamMissing)
        {
            Fail(PlayerPhase.Unreachable, $"Episode {episode} isn't on this PC.");
            return;
        }
        if (!_isSignedIn())
        {
            Lock(new LockView("Log in to TikTok to watch", "Episodes that aren't on this PC stream from TikTok with your account.",
                new LockButton("Log in", LockAction.SignIn), "", null, null));
            return;
        }
        if (episode > PreviewEpisodes)
        {
            var access = await AccessAsync(request.DramaId);
            if (loading.IsCancellationRequested) return;
            if (!access.Allowed)
            {
                Lock(LockFor(access));
                return;
            }
        }
        else IsPreview = !TookFree(request.DramaId) && !(_access.TryGetValue(request.DramaId, out var known) && known.Licensed);
        try
        {
            var stream = await StreamAsync(episode, loading.Token);
            if (loading.IsCancellationRequested) return;
            Play(stream.Path, stream.Done.IsCompleted ? null : stream.Open);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (loading.IsCancellationRequested) return;
            _log($"Player: episode {episode} couldn't be fetched: {ex.Message}");
            Fail(PlayerPhase.Unreachable, "This episode couldn't be reached. Check your connection, then try again.");
        }
    }

    /// <summary>The episode before.</summary>
    public Task PreviousAsync() => IsFirst ? Task.CompletedTask : PlayEpisodeAsync(Episode - 1);

    /// <summary>The episode ended: the next one plays.</summary>
    public Task EndedAsync() => IsLast || _request?.Merged == true ? Task.CompletedTask : PlayEpisodeAsync(Episode + 1);

    /// <summary>The picture moved on to the lined-up episode by itself; false when it wasn't the one lined up.</summary>
    public bool MovedOn(int episode)
    {
        if (Next is not { } next || next.Number != episode) return false;
        Episode = episode;
        LockView = null;
        IsPreview = false;
        Next = null;
        FilePath = next.Path;
        OpenStream = null;
        LoadSubtitles(next.Path);
        FetchNext();
        return true;
    }

    /// <summary>The picture couldn't be played: a missing HEVC decoder, or a broken or unreachable episode.</summary>
    public async Task PlaybackFailedAsync(string detail)
    {
        _log($"Player: episode {Episode} couldn't be played: {detail}");
        if (_useWindowsDecoder && !await _hasHevcDecoder()) Fail(PlayerPhase.NoHevc, null);
        else Fail(PlayerPhase.Unreachable, "This episode couldn't be played.");
    }

    /// <summary>Tries the episode again.</summary>
    public Task RetryAsync() => PlayEpisodeAsync(Episode);

    /// <summary>A lock's button.</summary>
    public async Task RunLockAsync(LockAction action)
    {
        switch (action)
        {
            case LockAction.SignIn when SignIn is { } signIn:
                if (await signIn()) await RetryAsync();
                break;
            case LockAction.SeePlans: SeePlans?.Invoke(); break;
            case LockAction.EnterKey: EnterKey?.Invoke(); break;
            case LockAction.Retry:
                if (_request is { } request) _access.Remove(request.DramaId);
                await RetryAsync();
                break;
        }
    }

    /// <summary>Closes the player.</summary>
    public Task CloseAsync()
    {
        _loading?.Cancel();
        ForgetStreams();
        EpisodesOpen = false;
        Phase = PlayerPhase.None;
        FilePath = null;
        OpenStream = null;
        Next = null;
        return Task.CompletedTask;
    }

    /// <summary>The next speed, round from 2× to 0.75×; kept.</summary>
    public void CycleRate()
    {
        Rate = Rates[(Array.IndexOf(Rates, Rate) + 1) % Rates.Length];
        SavePrefs();
    }

    /// <summary>Sets the volume and the sound on or off; kept.</summary>
    public void SetVolume(int volume, bool mute)
    {
        Volume = Math.Clamp(volume, 0, 100);
        Muted = mute;
        SavePrefs();
    }

    /// <summary>Sound off or on; kept.</summary>
    public void ToggleMute() => SetVolume(Volume, !Muted);

    /// <summary>Subtitles off, or on in the last language shown.</summary>
    public void ToggleSubtitles()
        => ChooseSubtitles(SubtitleShown is not null ? "" : Subtitles.FirstOrDefault(t => Same(t.Language, _subtitlesWanted))?.Language
                                                             ?? Subtitles.FirstOrDefault()?.Language ?? "");

    /// <summary>Shows the subtitles in <paramref name="language"/>; "" for none. Kept for the next episodes.</summary>
    public void ChooseSubtitles(string language)
    {
        _subtitlesWanted = language;
        ShowSubtitles();
        SavePrefs();
    }

    /// <summary>The episode list opens or closes.</summary>
    public void ToggleEpisodes() => EpisodesOpen = !EpisodesOpen;

    /// <summary>Where the picture is: past half way, the next episode is fetched.</summary>
    public void UpdatePosition(TimeSpan position, TimeSpan length)
    {
        if (length > TimeSpan.Zero && position >= length / 2) FetchNext();
    }

    /// <summary>The picture's size: it tells the quality.</summary>
    public void VideoSized(int width, int height)
    {
        var side = Math.Min(width, height);
        Quality = side >= 1000 ? "1080p" : side >= 700 ? "720p" : side >= 500 ? "540p" : side > 0 ? side + "p" : "";
    }

    private void Play(string path, Func<Stream>? open)
    {
        FilePath = path;
        OpenStream = open;
        LoadSubtitles(path);
        Phase = PlayerPhase.Playing;
        if (Local(Episode + 1) is { } next) Next = new NextEpisode(Episode + 1, next);
    }

    private void Lock(LockView view)
    {
        LockView = view;
        Phase = PlayerPhase.Locked;
    }

    private void Fail(PlayerPhase phase, string? problem)
    {
        Problem = problem;
        Phase = phase;
    }

    private LockView LockFor(PlayAccess access) => access.Reason switch
    {
        "limit" => new LockView($"Today's {Units.Count(access.FreeLimit, "free drama")} {(access.FreeLimit == 1 ? "is" : "are")} used",
            $"Episodes 1 to {PreviewEpisodes} of every drama stay free. A plan unlocks every episode.",
            new LockButton("See plans", LockAction.SeePlans), "Unlimited dramas on this PC", null, new LockButton("I have a key", LockAction.EnterKey)),
        { } reason when reason.StartsWith("offline", StringComparison.Ordinal) || reason == "network"
            => new LockView("Your plan can't be checked", "The licence server couldn't be reached. Check your connection, then try again.",
                new LockButton("Try again", LockAction.Retry), "", null, null),
        var reason => new LockView("This episode is locked", Licensing.LicenceWords.KeyProblem(reason),
            new LockButton("See plans", LockAction.SeePlans), "", new LockButton("Enter key", LockAction.EnterKey), null),
    };

    private async Task<PlayAccess> AccessAsync(string dramaId)
    {
        if (_access.TryGetValue(dramaId, out var known)) return known;
        PlayAccess access;
        try { access = await _episodes.AccessAsync(dramaId); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("Player: the plan couldn't be checked: " + ex.Message);
            access = new PlayAccess(false, false, "offline", 0, 0);
        }
        _access[dramaId] = access;
        if (access is { Allowed: true, Licensed: false })
        {
            var today = Today();
            _freeDramas = today with { DramaIds = today.DramaIds.Append(dramaId).ToList() };
            _saveFreeDramas(_freeDramas);
        }
        return access;
    }

    private FreeDramas Today()
    {
        var today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);
        return _freeDramas.Day == today ? _freeDramas : new FreeDramas(today, Array.Empty<string>());
    }

    private async Task<StreamedEpisode> StreamAsync(int episode, CancellationToken ct)
    {
        if (_streams.TryGetValue(episode, out var kept) && !kept.Done.IsFaulted && !kept.Done.IsCanceled) return kept;
        // Reported on the thread that opened the episode.
        var progress = new Progress<double>(p => { if (Episode == episode) Progress = p; });
        var stream = await _episodes.StreamAsync(_request!.DramaId, episode, progress, ct);
        _streams[episode] = stream;
        return stream;
    }

    /// <summary>Fetches the next episode while this one plays, and lines it up once it is in.</summary>
    private void FetchNext()
    {
        if (!FetchAhead || _request is not { StreamMissing: true } request || Phase != PlayerPhase.Playing) return;
        var next = Episode + 1;
        if (next > request.EpisodeCount || Next is not null || Local(next) is not null || IsLocked(next) || _streams.ContainsKey(next)) return;
        if (next > PreviewEpisodes && !(_access.TryGetValue(request.DramaId, out var access) && access.Allowed)) return;
        var ct = _loading?.Token ?? CancellationToken.None;
        _ = FetchAsync();

        async Task FetchAsync()
        {
            try
            {
                var stream = await _episodes.StreamAsync(request.DramaId, next, null, ct);
                _streams[next] = stream;
                await stream.Done;
                if (_request == request && Episode == next - 1 && Phase == PlayerPhase.Playing) Next = new NextEpisode(next, stream.Path);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _streams.Remove(next);
                _log($"Player: episode {next} couldn't be fetched ahead: {ex.Message}");
            }
        }
    }

    private string? Local(int episode) => _request?.LocalFiles is { } files && files.TryGetValue(episode, out var path) ? path : null;

    private void LoadSubtitles(string path)
    {
        var folder = System.IO.Path.GetDirectoryName(path);
        var stem = System.IO.Path.GetFileNameWithoutExtension(path);
        Subtitles = folder is null || !Directory.Exists(folder) ? Array.Empty<SubtitleTrack>()
            : Directory.EnumerateFiles(folder, stem + ".*.vtt")
                .Select(f => new SubtitleTrack(System.IO.Path.GetExtension(System.IO.Path.GetFileNameWithoutExtension(f)).TrimStart('.'), f))
                .OrderBy(t => t.Language, StringComparer.Ordinal).ToList();
        ShowSubtitles();
    }

    private void ShowSubtitles()
    {
        SubtitleShown = _subtitlesWanted.Length == 0 ? null : Subtitles.FirstOrDefault(t => Same(t.Language, _subtitlesWanted));
        _captions = SubtitleShown is { } shown ? WebVtt.Read(shown.Path) : new List<Caption>();
        Raise(nameof(Subtitles), nameof(HasSubtitles), nameof(SubtitleShown), nameof(SubtitlesLabel), nameof(HasCaptions));
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void SavePrefs() => _savePrefs(new PlayerPrefs(Volume, Muted, Rate, _subtitlesWanted));

    private void ForgetStreams()
    {
        foreach (var stream in _streams.Values) _episodes.Forget(stream);
        _streams.Clear();
    }
}
