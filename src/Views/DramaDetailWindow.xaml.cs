using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.Views;

/// <summary>
/// Detail view for one drama: title, episode count, description, and an
/// interactive episode grid for selecting which episodes to download.
/// </summary>
public partial class DramaDetailWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly CartDrama _drama;
    private readonly Resolver _resolver;
    private readonly DownloadEngine _engine;
    private bool _resolving;
    private readonly Action<CartDrama>? _moreLikeThis;
    private bool _wiring;

    // The show's real name, filled in once resolve has read it from the
    // page — the search listing only knows the placeholder "Drama {id}".
    private string ShowName => _resolvedName.Length > 0 ? _resolvedName : _drama.Name;
    private string _resolvedName = "";

    // Which renditions the series actually has (from a probe), so the picker can
    // switch off an impossible choice up front. Null until we know.
    private HashSet<int>? _availableTiers;
    // The sub-language buttons for this drama's first episode (probed on open).
    private List<SubLangItem> _subItems = new();

    public DramaDetailWindow(
        CartDrama drama,
        Resolver resolver,
        DownloadEngine engine,
        Action<CartDrama>? moreLikeThis = null)
    {
        InitializeComponent();
        _drama = drama;
        _resolver = resolver;
        _engine = engine;
        _moreLikeThis = moreLikeThis;
        MoreBtn.Visibility = moreLikeThis == null ? Visibility.Collapsed : Visibility.Visible;

        Title = drama.Name;
        TitleText.Text = drama.Name;
        MetaText.Text = drama.Meta;
        DescText.Text = string.IsNullOrWhiteSpace(drama.Description)
            ? "(No description.)" : drama.Description;

        LoadCover();
        InitQualityPicker();

        // Esc = close, matching the other dialogs.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
        // Episodes must be resolved before the grid is filled. The tier probe is not awaited, so
        // it runs alongside the subtitle lookup.
        Loaded += async (_, _) =>
        {
            await EnsureResolvedAsync();
            PopulateGrid();
            // Started only after resolve has run, since the probe reads the episode list.
            _ = ProbeTiersAsync();    // greys out renditions this series doesn't have
            await LoadSubtitlesAsync();
        };
    }

    // Asks which caption languages the first episode has, so they can be
    // ticked for download.
    private async Task LoadSubtitlesAsync()
    {
        if (_drama.Episodes.Count == 0) { SubStatus.Text = "—"; return; }
        if (!ToolLocator.Ready || !CookieStore.IsLoggedIn())
        { SubStatus.Text = "(log in + tools to detect)"; return; }

        SubStatus.Text = "Checking…";
        try
        {
            // Ordered by number so the lookup uses the first episode a viewer watches, matching
            // the preview.
            var first = _drama.Episodes.OrderBy(x => x.Number).First();
            var langs = await SubtitleService.GetLangsAsync(first.Id);
            // Clearing _subItems keeps languages from an earlier lookup out of the queued jobs.
            if (langs.Count == 0) { SubStatus.Text = "None available"; _subItems = new(); SubLangList.ItemsSource = null; return; }
            _subItems = langs.Select(l => new SubLangItem { Code = l }).ToList();
            SubStatus.Text = "tick to include:"; SubLangList.ItemsSource = _subItems;
        }
        catch { SubStatus.Text = "—"; }
    }

    private void LoadCover()
    {
        if (!_drama.HasCover) return;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(_drama.CoverUrl);
            bmp.CacheOption = BitmapCacheOption.OnLoad; // avoids holding the file lock
            bmp.EndInit();
            // UniformToFill fills the 150×220 box and crops any overflow.
            CoverBox.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            CoverGlyph.Visibility = Visibility.Collapsed;
        }
        catch { /* fall back to the placeholder */ }
    }

    /// <summary>Renders the episode buttons from the (already resolved) episode list.</summary>
    private void PopulateGrid()
    {
        if (_drama.Episodes.Count == 0) return;
        EpisodeGrid.ItemsSource = _drama.Episodes;
        EpisodesLoading.Visibility = Visibility.Collapsed;
    }
    private string Quality => Q1080.IsChecked == true ? "1080p" : Q720.IsChecked == true ? "720p" : "540p";
    private string Codec => CH264.IsChecked == true ? "h264" : "hevc";

    private void InitQualityPicker()
    {
        // _wiring keeps Quality_Changed from running for the initial check; codec options are set
        // once at the end.
        _wiring = true;
        // Start on the stored preferred quality.
        var rb = AppSettings.Current.PreferredQuality switch
        {
            "720p" => Q720, "540p" => Q540, _ => Q1080
        };
        rb.IsChecked = true;
        _wiring = false;
        UpdateCodecOptions();
    }

    /// <summary>
    /// Finds out which renditions this series actually has and greys the rest
    /// out. Without this a 5-episode show would offer 1080p and let every
    /// episode quietly fall back to 540p.
    /// </summary>
    private async Task ProbeTiersAsync()
    {
        var eps = _drama.Episodes;
        if (eps.Count == 0 || !ToolLocator.HasYtDlp) return;

        // Only a couple of episodes — qualities are uniform within a series, and
        // each probe is a TikTok round trip. Including one near the end and the
        // middle catches a series that drops down to a lower rendition past a
        // free-episode cutoff, so the picker isn't offering one the end doesn't get.
        var sample = new List<string> { eps[0].Id };
        // For 1 episode the sample is [first]; for 2 it is [first, last]; from 3 up it is first,
        // middle (Count / 2) and last.
        if (eps.Count > 2) sample.Add(eps[eps.Count / 2].Id);
        if (eps.Count > 1) sample.Add(eps[^1].Id);
        try
        {
            // Union rather than intersection: episodes in the same series can
            // legitimately differ slightly (a watermarked cut-down, say), and
            // offering an option the odd episode lacks beats hiding one because of it.
            // There are only three possible heights, so this is trivial once we know.
            var found = (await Task.WhenAll(sample.Distinct().Select(id => _engine.QueryTiersAsync(id))))
                .SelectMany(l => l).Select(t => t.Height).ToHashSet();
            // With an empty result _availableTiers stays null, so ApplyTierAvailability is never
            // reached and every quality stays enabled.
            if (found.Count == 0) return;   // nothing returned — leave the picker alone
            _availableTiers = found;
            ApplyTierAvailability();
        }
        catch { /* probing is best-effort; the picker just stays fully enabled */ }
    }

    private void ApplyTierAvailability()
    {
        if (_availableTiers is null or { Count: 0 }) return;

        bool has1080 = _availableTiers.Contains(1080);
        bool has720 = _availableTiers.Contains(720);
        // Any height of 576 or below counts as the 540p tier, not only exactly 540.
        bool has540 = _availableTiers.Any(h => h <= 576);

        Q1080.IsEnabled = has1080;  Q720.IsEnabled = has720;  Q540.IsEnabled = has540;
        Q1080.ToolTip = has1080 ? null : "This drama has no 1080p version";
        Q720.ToolTip  = has720  ? null : "This drama has no 720p version";
        Q540.ToolTip  = has540  ? null : "This drama has no 540p version";

        // If the preferred choice isn't available, move to what is, so the picker
        // never shows an option the user can't actually pick.
        bool current = (Q1080.IsChecked == true && has1080) || (Q720.IsChecked == true && has720)
                       || (Q540.IsChecked == true && has540);
        if (!current)
        {
            // _wiring stops Quality_Changed from reacting while the checked button is moved.
            // UpdateCodecOptions runs once afterwards instead.
            _wiring = true;
            if (has1080) Q1080.IsChecked = true;
            else if (has720) Q720.IsChecked = true;
            else if (has540) Q540.IsChecked = true;
            _wiring = false;
        }
        UpdateCodecOptions();
    }

    private void Quality_Changed(object sender, RoutedEventArgs e)
    {
        if (_wiring) return;
        UpdateCodecOptions();
    }

    private void Codec_Changed(object sender, RoutedEventArgs e) { /* read live when adding */ }

    /// <summary>
    /// H.264 only exists in the 540p renditions — which all carry a watermark —
    /// so the codec choice is only live there. At 1080p/720p the choice doesn't
    /// apply (those are always HEVC).
    /// </summary>
    private void UpdateCodecOptions()
    {
        bool is540 = Q540.IsChecked == true;
        _wiring = true;
        CH264.IsEnabled = is540;
        // The stored H.264 preference applies only at 540p. Any other quality is forced back to
        // HEVC.
        if (is540 && AppSettings.Current.PreferredCodec == "h264") CH264.IsChecked = true;
        else CHevc.IsChecked = true;
        _wiring = false;
    }

    /// <summary>Resolves episodes once; safe to call repeatedly. Returns true when ready.</summary>
    private async Task<bool> EnsureResolvedAsync()
    {
        // A second caller arriving while a resolve is in flight gets false at once instead of
        // starting another resolve.
        if (_drama.IsResolved || _resolving) return _drama.IsResolved;

        _resolving = true;
        AddBtn.IsEnabled = false;
        PreviewBtn.IsEnabled = false;
        StatusText.Text = "Resolving episodes…";
        try
        {
            var resolved = await _resolver.ResolveAsync(_drama.DramaId);
            _drama.Episodes = resolved.Episodes;
            _drama.NumVideos = resolved.NumVideos;
            // The search listing only knows the placeholder name; the page has
            // the real one.
            if (!string.IsNullOrWhiteSpace(resolved.Name) &&
                resolved.Name != _drama.Name)
            {
                _resolvedName = resolved.Name;
                // Only retitle while the window still shows the search placeholder.
                if (_drama.Name.StartsWith("Drama ", StringComparison.Ordinal))
                {
                    TitleText.Text = resolved.Name;
                    Title = resolved.Name;
                }
            }
            // Values already known are kept; the resolve only fills gaps.
            if (_drama.NumWatched == 0) _drama.NumWatched = resolved.NumWatched;
            if (string.IsNullOrEmpty(_drama.Language)) _drama.Language = resolved.Language;
            if (_drama.CreateTime == 0) _drama.CreateTime = resolved.CreateTime;
            // Fill in the cover we didn't get from search (e.g. Watch History).
            if (!_drama.HasCover && !string.IsNullOrEmpty(resolved.CoverUrl))
            {
                _drama.CoverUrl = resolved.CoverUrl; LoadCover();
            }
            // Fill in the synopsis the same way — plays and cover arrive over the
            // watch-history API, but only this page knows what a series is about.
            if (string.IsNullOrWhiteSpace(_drama.Description) &&
                !string.IsNullOrWhiteSpace(resolved.Description))
            {
                _drama.Description = resolved.Description;
                DescText.Text = resolved.Description;
            }
            MetaText.Text = _drama.Meta; // plays + cover may now be filled in
            _drama.RaiseMeta();
            StatusText.Text = $"{_drama.Episodes.Count} episodes — pick some, then Add.";
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Couldn't load episodes: {ex.Message}";
            EpisodesLoading.Text = "Couldn't load episodes.";
            return false;
        }
        finally
        {
            // Runs on failure too, so the buttons are re-enabled even when resolving threw.
            _resolving = false;
            AddBtn.IsEnabled = true;
            PreviewBtn.IsEnabled = true;
        }
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
        foreach (var ep in _drama.Episodes) ep.IsSelected = true;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        foreach (var ep in _drama.Episodes) ep.IsSelected = false;
    }

    private void ApplyRange_Click(object sender, RoutedEventArgs e)
    {
        var set = ParseRange(RangeBox.Text);
        if (set == null) { StatusText.Text = "Range not understood — try e.g. 1-20, 25, 30-32."; return; }
        foreach (var ep in _drama.Episodes) ep.IsSelected = set.Contains(ep.Number);
        StatusText.Text = $"Selected {_drama.Episodes.Count(x => x.IsSelected)} episode(s).";
    }

    /// <summary>
    /// Downloads the first episode at the chosen quality, plays it in a window,
    /// then deletes it. Nothing is added to the queue and nothing is left in the
    /// library — it is purely a look.
    /// </summary>
    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (!CookieStore.IsLoggedIn()) { PreviewStatus.Text = "Log in to TikTok first."; return; }
        if (!ToolLocator.Ready) { PreviewStatus.Text = "Get the downloader tools first (Queue tab)."; return; }

        // A failed resolve or an empty series ends the preview silently; the status line already
        // carries the resolve message.
        if (!await EnsureResolvedAsync() || _drama.Episodes.Count == 0) return;

        // Preview the first episode a viewer watches, not the first one in the
        // list (which can be the trailer when the series has one).
        var ep = _drama.Episodes.OrderBy(x => x.Number).First();

        PreviewBtn.IsEnabled = false;
        var progress = new Progress<string>(s => PreviewStatus.Text = s);
        try
        {
            var video = await _engine.PreviewDownloadAsync(ep.Id, progress);
            PreviewStatus.Text = "";   // the player window is the feedback now

            var win = new PreviewWindow($"{ShowName} · EP {ep.Number:00}", video) { Owner = this };
            win.ShowDialog();

            // A "send to Blu-ray" job now owns the file — it is a staging file,
            // not a preview, so removing it here would leave the encoder holding
            // a file that is not there. It tidies up after itself once it is done.
            if (!win.HandedOff) Maintenance.DeletePreview(video);
        }
        catch (Exception ex)
        {
            PreviewStatus.Text = "Preview failed: " + ex.Message;
        }
        finally { PreviewBtn.IsEnabled = true; }
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // Without a login the downloader can't read the pages, and every episode
        // would fail after the queue has already been spent on it.
        if (!CookieStore.IsLoggedIn())
        { StatusText.Text = "Log in to TikTok first — downloads need your session."; return; }
        if (!ToolLocator.Ready)
        { StatusText.Text = "Get the downloader tools first (Queue tab)."; return; }

        if (!await EnsureResolvedAsync() || _drama.Episodes.Count == 0) return;

        var chosen = _drama.Episodes.Where(x => x.IsSelected).ToList();
        if (chosen.Count == 0) { StatusText.Text = "No episodes selected — tap the numbers, or use All."; return; }

        AddBtn.IsEnabled = false;
        StatusText.Text = "Checking your plan…";
        // A single series is checked. An empty result means it was refused, and the refusal has
        // already been explained in a dialog.
        var allowed = await DownloadPermission.FilterAsync(this, new[] { _drama },
            x => x.DramaId, _ => ShowName);
        AddBtn.IsEnabled = true;
        if (allowed.Count == 0) { StatusText.Text = "Not added — see the message."; return; }

        var subLangs = string.Join(",", _subItems.Where(x => x.Selected).Select(x => x.Code));

        // Quality and codec are read once, so every job in this batch gets the same spec.
        string q = Quality, c = Codec;
        string spec = q + " " + (c == "h264" ? "H.264" : "HEVC");
        int added = 0, dups = 0;
        foreach (var ep in chosen)
        {
            // Duplicates are matched by episode id and quality, so the same episode at another
            // quality is still queued.
            if (_engine.IsQueued(ep.Id, q)) { dups++; continue; }
            _engine.Enqueue(new DownloadJob
            {
                DramaId = _drama.DramaId,
                DramaName = ShowName,
                Number = ep.Number,
                EpisodeId = ep.Id,
                Desc = ep.Desc,
                Quality = q,
                Codec = c,
                SubLangs = subLangs,
                CoverUrl = _drama.CoverUrl,
                DramaNumVideos = _drama.NumVideos,
                DramaNumWatched = _drama.NumWatched,
                DramaLanguage = _drama.Language,
                DramaCreateTime = _drama.CreateTime
            });
            added++;
        }
        StatusText.Text = added > 0
            ? $"Added {added} at {spec}{(subLangs.Length > 0 ? " +subs(" + subLangs + ")" : "")}{(dups > 0 ? $" ({dups} already queued)" : "")} — see the Queue tab."
            : (dups > 0 ? "Already in the queue." : "Nothing added.");
        // Only close when something was actually added — otherwise the message is lost.
        if (added > 0) Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void More_Click(object sender, RoutedEventArgs e)
    {
        var show = _moreLikeThis;
        var drama = _drama;
        Close();
        // The callback is posted to run after Close, so the new view opens once this window has
        // gone. Locals are captured so nothing reads the closed window's fields.
        if (show != null) Dispatcher.BeginInvoke(() => show(drama));
    }

    // Parses "1-20, 25, 30-32" into a set of episode numbers. Caller-facing input,
    // so it dedups and clamps wild ranges (e.g. 1-999999).
    internal static HashSet<int>? ParseRange(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var set = new HashSet<int>();
        foreach (var tok in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = tok.Trim();
            int dash = t.IndexOf('-');
            // A dash at index 0 is not a range, so "-5" falls through and parses as the single
            // number -5.
            if (dash > 0)
            {
                if (int.TryParse(t[..dash].Trim(), out int a) && int.TryParse(t[(dash + 1)..].Trim(), out int b))
                {
                    if (a > b) (a, b) = (b, a);             // tolerate "30-28"
                    // Ranges are clamped to 0 through MaxEpisodeNumber, so "1-999999" selects 1 to
                    // 10000, and a range lying wholly above the cap adds nothing. Single numbers
                    // are not clamped.
                    for (int n = Math.Max(a, 0), end = Math.Min(b, MaxEpisodeNumber); n <= end; n++) set.Add(n);
                }
                else return null;
            }
            else if (int.TryParse(t, out int n)) set.Add(n);
            else return null;
        }
        // An empty result counts as "not understood", so a lone out-of-cap range such as
        // "20000-30000" is refused rather than clearing the selection.
        return set.Count > 0 ? set : null;
    }

    // Guards against a mis-typed range producing an enormous selection.
    private const int MaxEpisodeNumber = 10_000;
}

/// <summary>One toggleable sub-language button — the Code and its checked state live together.</summary>
public sealed class SubLangItem
{
    /// <summary>Whether to include this sub-language in the download.</summary>
    public bool Selected { get; set; }
    public string Code { get; init; } = "";
}
