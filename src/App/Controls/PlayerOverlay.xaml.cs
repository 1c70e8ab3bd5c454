/*
 * Sets up the player overlay: its fixed sizes, the state the other parts share, the wiring of
 * events, and the phase changes. Each view-model change runs Show. When the phase has changed,
 * Show first runs OnPhase: Present on leaving None, Unload whenever the new phase isn't Playing,
 * LoadAsync on entering Playing, and Dismiss on reaching None. Show then refreshes every visible
 * part. LoadAsync tries FFmpeg unless Windows' decoder is chosen, then Windows' decoder, and both
 * end in Begin. Read-only members expose the MediaPlayer, the picture's size, whether the bars are
 * shown, and where the corner controls lie.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using DaltaNex.Presentation.Diagnostics;
using DaltaNex.Presentation.Player;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.ViewManagement;

namespace DaltaNex.App.Controls;

// The video player: a picture that never leaves its shape, locks and problems
// where the video would have been, and one MediaPlayer.
public sealed partial class PlayerOverlay : UserControl
{
    private const int ChipsPerRow = 5;
    /// <summary>
    /// The narrowest the bars get, whatever the picture's width.
    /// </summary>
    private const double BarsAtLeast = 440;
    private const double CornerTop = 16;
    private const double CornerGap = 20;
    private const double ListGap = 8;

    /// <summary>
    /// Used by the arrow keys and, through TakeDuration, by the seek slider's small step.
    /// </summary>
    private static readonly TimeSpan SkipBy = TimeSpan.FromSeconds(5);

    private readonly PlayerViewModel _player = App.Current.Player;
    /// <summary>
    /// With AutoPlay off, playback starts only in OnOpened, after the resume point and rate are
    /// set.
    /// </summary>
    private readonly MediaPlayer _media = new() { AutoPlay = false };
    /// <summary>
    /// Ticks drive ShowPosition every 250 ms, captions every 100 ms, and the idle check after 3 s
    /// without activity.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DispatcherTimer _captions = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly DispatcherTimer _idle = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Read once when the overlay is made.
    /// </summary>
    private readonly bool _animate = new UISettings().AnimationsEnabled;
    private readonly List<Button> _chips = new();
    /// <summary>
    /// Indexed by episode number minus one, in step with _chips.
    /// </summary>
    private readonly List<bool> _chipLocked = new();

    private string? _captionShown;
    /// <summary>
    /// The phase Show last acted on; compared with the view model's to detect a change.
    /// </summary>
    private PlayerPhase _shownPhase;
    private DependencyObject? _returnFocus;
    /// <summary>
    /// Width over height, portrait until the video reports its size.
    /// </summary>
    private double _shape = 9.0 / 16;
    /// <summary>
    /// Load generation: bumped by each load, fallback and unload.
    /// </summary>
    private int _load;
    private bool _opened;
    private bool _ended;
    /// <summary>
    /// Set around slider values written by code, so their ValueChanged handlers ignore them.
    /// </summary>
    private bool _syncing;
    private bool _volumeMoved;

    private string? _lockSaid;
    private bool _episodesShown;
    private FFmpegInteropX.FFmpegMediaSource? _ffmpeg;
    private MediaPlaybackList? _list;
    private MediaPlaybackItem? _item;
    /// <summary>
    /// An episode added to the playlist behind the current one, with the FFmpeg source it owns, if
    /// any.
    /// </summary>
    private sealed record Lined(NextEpisode Episode, MediaPlaybackItem Item, FFmpegInteropX.FFmpegMediaSource? Source);
    private Lined? _lined;
    /// <summary>
    /// The episode being lined up right now, and the last one that couldn't be, which SyncLined
    /// won't try again.
    /// </summary>
    private NextEpisode? _liningUp;
    private NextEpisode? _unlinable;
    private TimeSpan? _restartAt;
    private bool _barsHidden;
    private bool _pointerHidden;
    private readonly UIElement[] _bars;
    private Point? _lastPointer;
    private readonly HashSet<UIElement> _overBars = new();

    public PlayerOverlay()
    {
        InitializeComponent();
        Video.SetMediaPlayer(_media);

        // MediaPlayer events come off the UI thread and are reposted to it.
        _media.MediaOpened += (_, _) => DispatcherQueue.TryEnqueue(OnOpened);
        _media.MediaEnded += (_, _) => DispatcherQueue.TryEnqueue(OnEnded);
        _media.MediaFailed += (sender, e) =>
        {
            // The list's current item is read before posting, so the failure names the item that
            // was current when the event came.
            var failed = (sender.Source as MediaPlaybackList)?.CurrentItem;
            DispatcherQueue.TryEnqueue(() => OnFailed(failed, $"{e.Error}: {e.ErrorMessage}"));
        };
        _media.PlaybackSession.PlaybackStateChanged += (_, _) => DispatcherQueue.TryEnqueue(ShowPlayState);
        _media.PlaybackSession.NaturalDurationChanged += (_, _) => DispatcherQueue.TryEnqueue(TakeDuration);

        _clock.Tick += (_, _) => ShowPosition();
        _captions.Tick += (_, _) => ShowCaption();
        SubtitlesMenu.Opening += (_, _) => BuildSubtitlesMenu();
        _idle.Tick += (_, _) => FadeBarsIfIdle();
        _media.PlaybackSession.NaturalVideoSizeChanged += (_, _) => DispatcherQueue.TryEnqueue(TakeVideoShape);

        // Passing true also receives events that controls inside the stage have handled, so any
        // pointer activity shows the bars.
        Stage.AddHandler(PointerMovedEvent, (PointerEventHandler)Stage_PointerMoved, true);
        Stage.AddHandler(PointerPressedEvent, (PointerEventHandler)((_, _) => ShowBars()), true);
        Stage.AddHandler(PointerWheelChangedEvent, (PointerEventHandler)((_, _) => ShowBars()), true);
        // Built after InitializeComponent, once the named elements exist.
        _bars = new UIElement[] { TopBar, BottomBar, EpisodesButton };
        foreach (var bar in _bars)
        {
            bar.PointerEntered += (_, _) => _overBars.Add(bar);
            bar.PointerExited += (_, _) => _overBars.Remove(bar);
        }
        // Layout is redone on size changes only while the player is shown.
        EpisodesButton.SizeChanged += (_, _) => { if (_shownPhase != PlayerPhase.None) ShowWindowState(); };
        SeekArea.SizeChanged += (_, _) => ShowPosition();
        SizeChanged += (_, _) => { if (_shownPhase != PlayerPhase.None) ShowWindowState(); };
        VolumeFlyout.Opening += (_, _) =>
        {
            // Each opening starts unmoved, with the slider loaded from the view model under
            // _syncing.
            _volumeMoved = false;
            _syncing = true;
            VolumeSlider.Value = _player.Muted ? 0 : _player.Volume;
            _syncing = false;
        };
        ToolTipService.SetToolTip(PreviewTag, "Free preview: episodes 1 to 5 of every drama");
        // Taps on the lock panel are marked handled, so they stop routing further up.
        LockPanel.Tapped += (_, e) => e.Handled = true;

        _player.PropertyChanged += OnPlayerChanged;
        // The first Show brings the overlay in line with the phase the view model already has.
        Show();
    }

    public MediaPlayer Media => _media;
    public Size PictureSize => new(PictureFrame.ActualWidth, PictureFrame.ActualHeight);
    public bool BarsShown => !_barsHidden;
    // The episodes control's, the list's and the drag strip's places inside the
    // window, with the window's size and the width its caption buttons take.
    // Empty for whatever isn't showing.
    public (Rect Button, Rect View, Rect Drag, Size Window, double Leaving) CornerLayout => (
        BoxOf(EpisodesButton),
        BoxOf(EpisodesPanel),
        BoxOf(DragStrip),
        new Size(Stage.ActualWidth, Stage.ActualHeight),
        MainWindow.Instance?.CaptionButtonsWidth ?? 0);

    private Rect BoxOf(FrameworkElement element)
    {
        // A hidden or zero-width element gives an empty box; otherwise its bounds are mapped into
        // the stage's coordinates.
        if (element.Visibility != Microsoft.UI.Xaml.Visibility.Visible || element.ActualWidth <= 0) return default;
        return element.TransformToVisual(Stage).TransformBounds(
            new Rect(0, 0, element.ActualWidth, element.ActualHeight));
    }
    /// <summary>
    /// Names FFmpeg's decoder when an FFmpeg source has a video stream, Windows when any other
    /// source is set, and nothing otherwise; the log lines use it.
    /// </summary>
    public string DecoderInUse => _ffmpeg?.CurrentVideoStream is { } video
        ? $"FFmpeg: {video.DecoderEngine} (graphics card decoder: {video.HardwareDecoderStatus})"
        : _media.Source is not null ? "Windows (Media Foundation)" : "";

    private void OnPlayerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any property change refreshes everything.
        Show();
    }

    private void Show()
    {
        var was = _shownPhase;
        var now = _player.Phase;
        if (now != was)
        {
            _shownPhase = now;
            OnPhase(was, now);
        }
        // With no phase there is nothing to show.
        if (now == PlayerPhase.None) return;

        TitleText.Text = _player.Title;
        EpisodeText.Text = _player.EpisodeText;
        Poster.Hue = _player.Hue;
        Poster.CoverUrl = _player.CoverUrl;
        PreviousButton.IsEnabled = !_player.IsFirst;
        NextButton.IsEnabled = !_player.IsLast;
        QualityText.Text = _player.Quality;
        // Quality is hidden during a preview or when there is none.
        QualityPill.Visibility = _player.IsPreview || _player.Quality.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        PreviewTag.Visibility = _player.IsPreview ? Visibility.Visible : Visibility.Collapsed;
        PreviewText.Text = _player.PreviewText;
        SpeedText.Text = _player.RateLabel;
        AutomationProperties.SetName(SpeedButton, "Playback speed " + _player.RateLabel);

        ShowSound();
        ShowSubtitles();

        var preparing = now == PlayerPhase.Loading;
        PreparingMark.Visibility = preparing ? Visibility.Visible : Visibility.Collapsed;
        var progress = _player.Progress;
        // No progress spins the ring without end; 0.42 fills it to 42 and is read out as 42 %.
        PrepareRing.IsIndeterminate = progress <= 0;
        PrepareRing.Value = progress * 100;
        AutomationProperties.SetName(PreparingMark, progress > 0
            ? $"Getting episode {_player.Episode} ready, {Math.Round(progress * 100).ToString(CultureInfo.InvariantCulture)} %"
            : $"Getting episode {_player.Episode} ready");

        var view = _player.LockView;
        var problem = now is PlayerPhase.Unreachable or PlayerPhase.NoHevc;
        // The problem panel shows only for a problem phase with no lock view, since a lock takes
        // its place.
        var panel = problem && view is null;
        ProblemPanel.Visibility = panel ? Visibility.Visible : Visibility.Collapsed;
        ShowLock(view);
        ProblemText.Text = now == PlayerPhase.NoHevc ? "Windows needs Microsoft's HEVC Video Extensions to play these episodes." : _player.Problem ?? "";
        StoreButton.Visibility = now == PlayerPhase.NoHevc ? Visibility.Visible : Visibility.Collapsed;

        Video.Visibility = now == PlayerPhase.Playing ? Visibility.Visible : Visibility.Collapsed;
        // The poster covers the picture until the media has opened.
        Poster.Visibility = now == PlayerPhase.Playing && _opened ? Visibility.Collapsed : Visibility.Visible;

        BuildChips();
        TotalText.Text = _player.EpisodeCount.ToString(CultureInfo.InvariantCulture) + " total";
        ShowEpisodesPanel();
        ShowPlayState();
        // Lining up runs last, after the phase and source have been brought up to date.
        SyncLined();
    }

    private void OnPhase(PlayerPhase was, PlayerPhase now)
    {
        // Steps run in this order, so None to Playing presents then loads, Playing to Loading
        // unloads, and Playing to None unloads then dismisses.
        if (was == PlayerPhase.None) Present();
        if (now != PlayerPhase.Playing) Unload();
        if (now == PlayerPhase.Playing) _ = LoadAsync();
        if (now == PlayerPhase.None) Dismiss();
    }

    private async Task LoadAsync()
    {
        // The bump comes before the path check, so even a load with no path makes earlier ones
        // stale.
        var load = ++_load;
        if (_player.FilePath is not { } path) return;
        var growing = _player.OpenStream;
        StorageFile? file = null;
        try
        {
            if (App.Current.Decoder != DaltaNex.App.Platform.VideoDecoders.Windows)
            {
                Func<Task<IRandomAccessStream>> open;
                if (growing is not null)
                    open = () => Task.FromResult(growing().AsRandomAccessStream());
                else
                {
                    file = await StorageFile.GetFileFromPathAsync(path);
                    // A file opened here is kept so the Windows route below doesn't fetch it
                    // again.
                    open = async () => await file!.OpenReadAsync();
                }
                // True means FFmpeg took the episode or the load went stale; false falls through
                // to Windows' decoder.
                if (await OpenWithFFmpegAsync(open, load)) return;
            }

            // The load is checked again after the FFmpeg attempt's awaits.
            if (load != _load || _player.Phase != PlayerPhase.Playing) return;
            if (growing is not null)
            {
                Begin(new(MediaSource.CreateFromStream(growing().AsRandomAccessStream(), "video/mp4")), null);
                return;
            }
            file ??= await StorageFile.GetFileFromPathAsync(path);
            if (load == _load && _player.Phase == PlayerPhase.Playing)
                Begin(new(MediaSource.CreateFromStorageFile(file)), null);
        }
        catch (Exception e) when (e is FileNotFoundException or UnauthorizedAccessException or ArgumentException
                                   or IOException or System.Runtime.InteropServices.COMException or ObjectDisposedException)
        {
            // Errors from a load that a newer one replaced are dropped.
            if (load != _load) return;
            await _player.PlaybackFailedAsync(e.Message);
        }
    }

    // Declining leaves the episode to Windows' decoder.
    private async Task<bool> OpenWithFFmpegAsync(Func<Task<IRandomAccessStream>> open, int load)
    {
        IRandomAccessStream? stream = null;
        try
        {
            stream = await open();
            var source = await FFmpegInteropX.FFmpegMediaSource.CreateFromStreamAsync(
                stream, DaltaNex.App.Platform.VideoDecoders.FFmpegConfig(App.Current.Decoder));
            if (load != _load || _player.Phase != PlayerPhase.Playing) { source.Dispose(); return true; }
            Begin(source.CreateMediaPlaybackItem(), source);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            App.Current.Log.Warn($"FFmpeg couldn't open episode {_player.Episode}; Windows' decoder tries it. {e.GetType().Name}: {e.Message}");
            // The fallback opens the episode afresh, so this stream is let go.
            stream?.Dispose();
            return false;
        }
    }
}
