using System.Collections.ObjectModel;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Settings;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Drama;

/// <summary>Where the drama dialog's episode list is.</summary>
public enum SheetState { Loading, Ready, Problem }

/// <summary>One episode chip of the drama dialog: picked for download or not.</summary>
public sealed class EpisodeChip(int number, Action changed) : Observable
{
    /// <summary>The episode's number.</summary>
    public int Number { get; } = number;
    /// <summary>What the chip says.</summary>
    public string Label { get; } = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>What a screen reader says.</summary>
    public string AccessibleName => "Episode " + Label;

    private bool _isSelected = true;
    /// <summary>Whether the episode is picked.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (Set(ref _isSelected, value)) changed(); }
    }
}

/// <summary>A rung of the quality ladder: its name, the codec it comes in, and whether this drama has it.</summary>
public sealed record QualityRung(string Id, string Codec, bool IsAvailable, bool IsSelected);

/// <summary>A subtitle choice: a language, or off (null).</summary>
public sealed record SubtitleChoice(string? Language, string Label, bool IsSelected);

/// <summary>
/// The drama dialog: a drama's details and episodes, which of them to download, at what quality
/// and with which subtitles, into which folder; and play, TikTok and the title.
/// </summary>
public sealed class DramaSheetViewModel : Observable
{
    private readonly IDramaDetails _details;
    private readonly IDownloadOptions _options;
    private readonly DownloadsViewModel _downloads;
    private readonly ToastViewModel _toasts;
    private readonly Action<string> _log;
    private readonly Dictionary<string, Task<DramaDetails>> _fetched = new();
    private IReadOnlyList<EpisodeInfo> _episodeList = Array.Empty<EpisodeInfo>();
    private IReadOnlyList<QualityOffer>? _offers;
    private IReadOnlyList<string> _languages = Array.Empty<string>();
    private string? _subtitle;
    private int _opening;
    private bool _downloading;

    /// <summary>
    /// The dialog over <paramref name="details"/>; its downloads go through <paramref name="downloads"/>, and
    /// a drama that wanted a session loads again once its gate signs in.
    /// </summary>
    public DramaSheetViewModel(IDramaDetails details, IDownloadOptions options, DownloadsViewModel downloads, ToastViewModel toasts, Action<string> log)
    {
        _details = details;
        _options = options;
        _downloads = downloads;
        _toasts = toasts;
        _log = log;
        _quality = options.Current.Quality;
        options.Changed += (_, _) => Raise(nameof(FolderPath));
        downloads.Gate.Account.SignedIn += (_, _) =>
        {
            if (IsOpen && NeedsSignIn) _ = RetryAsync();
        };
    }

    /// <summary>Plays the drama.</summary>
    public Func<DramaCard, Task>? Play { get; init; }
    /// <summary>Opens the drama on TikTok.</summary>
    public Action<DramaCard>? OpenOnTikTok { get; init; }
    /// <summary>TikTok's sign-in.</summary>
    public Action? SignIn { get; init; }
    /// <summary>The free plan's word on a drama, by id; null for none.</summary>
    public Func<string, string?>? FreePlanHint { get; init; }

    /// <summary>The drama showing.</summary>
    public DramaCard Card { get; private set; } = new("", "");

    private bool _isOpen;
    /// <summary>Whether the dialog shows.</summary>
    public bool IsOpen { get => _isOpen; private set => Set(ref _isOpen, value); }

    private SheetState _state;
    /// <summary>Loading, ready, or a problem.</summary>
    public SheetState State { get => _state; private set => Set(ref _state, value); }

    /// <summary>The episode chips.</summary>
    public ObservableCollection<EpisodeChip> Episodes { get; } = new();

    /// <summary>The title.</summary>
    public string Title => Card.Title;
    /// <summary>The cover's address.</summary>
    public string? CoverUrl => Card.CoverUrl;
    /// <summary>The placeholder's hue.</summary>
    public int Hue => Discover.CardModel.HueOf(Card.Id);
    /// <summary>"40 episodes"; "" when not known.</summary>
    public string EpisodeCount => Card.Episodes > 0 ? Units.Count(Card.Episodes, "episode") : "";
    /// <summary>"1.2M views"; "" when not known.</summary>
    public string Views => Card.Views > 0 ? Discover.Counts.Views(Card.Views) + " views" : "";
    /// <summary>The language's code, e.g. "EN".</summary>
    public string? Language => Card.Language.Length > 0 ? Card.Language.ToUpperInvariant() : null;
    /// <summary>Who made it.</summary>
    public string? Creator { get; private set; }
    /// <summary>What it is about.</summary>
    public string? Synopsis => Card.Synopsis.Length > 0 ? Card.Synopsis : null;
    /// <summary>Whether TikTok offers it free for now.</summary>
    public bool IsFreeNow => Card.IsFreeNow;
    /// <summary>Whether the episodes need a TikTok session.</summary>
    public bool NeedsSignIn { get; private set; }
    /// <summary>Why the episodes didn't load.</summary>
    public string? Problem { get; private set; }
    /// <summary>The free plan's word on this drama.</summary>
    public string? Hint => IsOpen ? FreePlanHint?.Invoke(Card.Id) : null;

    /// <summary>The episode to play from: the first picked.</summary>
    public int PlayFrom => Episodes.FirstOrDefault(e => e.IsSelected)?.Number ?? 1;

    private string _quality;
    /// <summary>The quality picked, one of <see cref="DownloadOptions.Qualities"/>.</summary>
    public string Quality { get => _quality; private set { if (Set(ref _quality, value)) Raise(nameof(Rungs)); } }

    /// <summary>The quality ladder, best first.</summary>
    public IReadOnlyList<QualityRung> Rungs => DownloadOptions.Qualities.Select(q =>
    {
        var offers = OffersAt(q);
        return new QualityRung(q, offers is null ? "" : offers.Any(o => o.Hevc) ? "HEVC" : offers.Count > 0 ? "H.264" : "",
            offers is null || offers.Count > 0, q == Quality);
    }).ToList();

    /// <summary>The subtitle choices: off, then the episodes' languages.</summary>
    public IReadOnlyList<SubtitleChoice> Subtitles => _languages.Count == 0 ? Array.Empty<SubtitleChoice>()
        : _languages.Select(l => new SubtitleChoice(l, Languages.Name(l), l == _subtitle)).Prepend(new SubtitleChoice(null, "Off", _subtitle is null)).ToList();

    /// <summary>Episodes picked.</summary>
    public int SelectedCount => Episodes.Count(e => e.IsSelected);
    /// <summary>The download button.</summary>
    public string DownloadLabel => SelectedCount == 0 ? "Download" : SelectedCount == Episodes.Count ? $"Download all {SelectedCount}" : "Download " + Units.Count(SelectedCount, "episode");
    /// <summary>Whether the download button works now.</summary>
    public bool CanDownload => State == SheetState.Ready && SelectedCount > 0 && !_downloading;
    /// <summary>The folder the episodes go to.</summary>
    public string FolderPath => _options.Current.SaveFolder ?? "";

    /// <summary>Starts reading a drama's details before it is opened (a card the pointer rests on).</summary>
    public void Prefetch(DramaCard drama) => _ = Fetch(drama.Id).ContinueWith(_ => { }, TaskScheduler.Default);

    /// <summary>Opens the dialog on a drama and lists its episodes.</summary>
    public async Task OpenAsync(DramaCard drama)
    {
        var opening = ++_opening;
        Card = drama;
        Creator = null;
        _offers = null;
        _languages = Array.Empty<string>();
        _subtitle = null;
        _quality = _options.Current.Quality;
        Episodes.Clear();
        IsOpen = true;
        RaiseCard();
        await LoadAsync(opening);
    }

    /// <summary>Reads the drama again after a problem.</summary>
    public Task RetryAsync()
    {
        lock (_fetched) _fetched.Remove(Card.Id);
        return LoadAsync(_opening);
    }

    /// <summary>The free plan's word may have changed (the player took a free drama).</summary>
    public void RefreshHint() => Raise(nameof(Hint));

    /// <summary>Picks a quality; one this drama doesn't have isn't picked.</summary>
    public void ChooseQuality(string quality)
    {
        if (DownloadOptions.Qualities.Contains(quality) && OffersAt(quality) is not { Count: 0 }) Quality = quality;
    }

    /// <summary>Picks the subtitles' language; null for none.</summary>
    public void ChooseSubtitles(string? language)
    {
        _subtitle = language is not null && _languages.Contains(language) ? language : null;
        Raise(nameof(Subtitles));
    }

    /// <summary>Picks every episode.</summary>
    public void SelectAll() => SelectEach(true);

    /// <summary>Picks none.</summary>
    public void SelectNone() => SelectEach(false);

    /// <summary>Downloads go to <paramref name="folder"/> from now on.</summary>
    public void ChangeFolder(string folder) => _options.Update(o => o with { SaveFolder = folder });

    /// <summary>Copies the title with <paramref name="copy"/> and says whether it could.</summary>
    public void CopyTitle(Func<string, bool> copy)
    {
        if (copy(Title)) _toasts.Show("Copied the title");
        else _toasts.ShowProblem("Couldn't copy the title. Try again.");
    }

    /// <summary>Queues the picked episodes at the picked quality and subtitles; the dialog closes when they went in.</summary>
    public async Task DownloadAsync()
    {
        if (!CanDownload) return;
        _downloading = true;
        Raise(nameof(CanDownload));
        try
        {
            var picked = Episodes.Where(e => e.IsSelected).Select(e => e.Number).ToHashSet();
            var result = await _downloads.DownloadAsync(new DownloadRequest(Card)
            {
                Episodes = _episodeList.Where(e => picked.Contains(e.Number)).ToList(),
                Quality = Quality,
                Subtitles = _subtitle ?? "",
            });
            if (result.Queued > 0 || result.Already > 0) Close();
        }
        finally
        {
            _downloading = false;
            Raise(nameof(CanDownload));
        }
    }

    /// <summary>Plays the drama from the first picked episode.</summary>
    public void RunPlay()
    {
        if (Play is { } play) _ = play(Card);
    }

    /// <summary>Opens the drama on TikTok.</summary>
    public void RunOpenOnTikTok() => OpenOnTikTok?.Invoke(Card);

    /// <summary>Closes the dialog.</summary>
    public void Close()
    {
        _opening++;
        IsOpen = false;
    }

    private Task<DramaDetails> Fetch(string dramaId)
    {
        lock (_fetched)
        {
            if (!_fetched.TryGetValue(dramaId, out var task) || task.IsFaulted || task.IsCanceled)
                _fetched[dramaId] = task = _details.DetailsAsync(dramaId, CancellationToken.None);
            return task;
        }
    }

    private async Task LoadAsync(int opening)
    {
        State = SheetState.Loading;
        NeedsSignIn = false;
        Problem = null;
        DramaDetails details;
        try { details = await Fetch(Card.Id); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (opening != _opening) return;
            _log($"Drama dialog: {Card.Id} couldn't be loaded: {ex.Message}");
            NeedsSignIn = ex is SignInNeededException;
            Problem = ex.Message;
            State = SheetState.Problem;
            Raise(nameof(NeedsSignIn), nameof(Problem), nameof(CanDownload));
            return;
        }
        if (opening != _opening) return;
        // The listing's card stays; the details fill in what it lacks.
        Card = details.Card with
        {
            Title = Card.Title.Length > 0 && !Card.Title.StartsWith("Drama ", StringComparison.Ordinal) ? Card.Title : details.Card.Title,
            CoverUrl = Card.CoverUrl ?? details.Card.CoverUrl,
        };
        Creator = details.Creator.Length > 0 ? details.Creator : null;
        _episodeList = details.Episodes;
        Episodes.Clear();
        foreach (var episode in details.Episodes) Episodes.Add(new EpisodeChip(episode.Number, OnPicked));
        State = SheetState.Ready;
        RaiseCard();
        OnPicked();
        _ = LoadChoicesAsync(opening, details.Episodes.Select(e => e.Id).ToList());
    }

    /// <summary>The qualities and subtitle languages the episodes come in, once known.</summary>
    private async Task LoadChoicesAsync(int opening, IReadOnlyList<string> episodeIds)
    {
        if (episodeIds.Count == 0) return;
        try
        {
            var offers = _details.QualitiesAsync(episodeIds, CancellationToken.None);
            var languages = _details.SubtitlesAsync(episodeIds[0], CancellationToken.None);
            var found = await offers;
            if (opening != _opening) return;
            _offers = found.Count > 0 ? found : null;
            // A quality the drama doesn't have gives way to the best one it has.
            if (OffersAt(Quality) is { Count: 0 })
                Quality = DownloadOptions.Qualities.FirstOrDefault(q => OffersAt(q) is not { Count: 0 }) ?? Quality;
            Raise(nameof(Rungs));
            _languages = await languages;
            if (opening != _opening) return;
            _subtitle = _options.Current.Subtitles ? _languages.FirstOrDefault(l => l == Card.Language) ?? _languages.FirstOrDefault() : null;
            Raise(nameof(Subtitles));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"Drama dialog: the qualities and subtitles couldn't be read: {ex.Message}");
        }
    }

    /// <summary>The offers a rung stands for; null while they aren't known.</summary>
    private List<QualityOffer>? OffersAt(string rung)
        => _offers?.Where(o => rung switch
        {
            "1080p" => o.Height >= 1080,
            "720p" => o.Height is >= 720 and < 1080,
            _ => o.Height < 720,
        }).ToList();

    private void SelectEach(bool picked)
    {
        foreach (var episode in Episodes) episode.IsSelected = picked;
    }

    private void OnPicked() => Raise(nameof(SelectedCount), nameof(DownloadLabel), nameof(CanDownload), nameof(PlayFrom));

    private void RaiseCard() => Raise(nameof(Card), nameof(Title), nameof(CoverUrl), nameof(Hue), nameof(EpisodeCount), nameof(Views),
        nameof(Language), nameof(Creator), nameof(Synopsis), nameof(IsFreeNow), nameof(Hint), nameof(Rungs), nameof(Quality),
        nameof(Subtitles), nameof(FolderPath));
}
