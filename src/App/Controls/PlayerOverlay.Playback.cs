/*
 * Drives the single MediaPlayer. Each load wraps its item in a fresh MediaPlaybackList. The next
 * episode is added behind the current one so the list can move straight on to it. A failed FFmpeg
 * item is retried with Windows' decoder. The code also keeps the seek bar, clock, captions, sound,
 * subtitle menu, episode chips, layout, bars and pointer in step with the view model. MediaPlayer
 * and list events arrive off the UI thread and are reposted through DispatcherQueue. The _load
 * counter is bumped by every new load, fallback and unload; async work captures it after its own
 * bump and drops its result once it has changed. _opened marks that the current source has opened,
 * and seeking, toggling and position reads wait for it. An FFmpeg source is disposed when its item
 * is dropped or replaced.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FFmpegInteropX;
using DaltaNex.App.Platform;
using DaltaNex.Presentation.Player;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;

namespace DaltaNex.App.Controls;

public sealed partial class PlayerOverlay
{
    /// <summary>
    /// A new list is made for every source, and OnItemChanged ignores events from any list but
    /// _list, so handlers left on an old list do no harm.
    /// </summary>
    private void Begin(MediaPlaybackItem item, FFmpegMediaSource? source)
    {
        var list = new MediaPlaybackList();
        list.CurrentItemChanged += (sender, e) =>
            DispatcherQueue.TryEnqueue(() => OnItemChanged(sender, e));
        list.ItemFailed += (_, e) => DispatcherQueue.TryEnqueue(() =>
        {
            // The failed item goes along, so OnFailed can tell the lined-up episode apart from the
            // one playing.
            OnFailed(e.Item, $"{e.Error.ErrorCode}: {e.Error.ExtendedError?.Message}");
        });
        list.Items.Add(item);
        _ffmpeg = source;
        _item = item;
        _list = list;
        // The fields are set before Source, so events from the new list find them already in
        // place.
        _media.Source = list;
    }

    private void OnOpened()
    {
        // Only the first MediaOpened after a load acts: _opened is cleared only by Unload and
        // FailedAsync, and the phase must still be Playing with a source set.
        if (_player.Phase != PlayerPhase.Playing || _media.Source is null || _opened) return;
        _opened = true;
        TakeVideoShape();
        App.Current.Log.Info($"Episode {_player.Episode}{(_player.IsPreview ? " (free preview)" : "")} plays with {DecoderInUse}.");

        var session = _media.PlaybackSession;
        var length = session.NaturalDuration;
        var resume = _restartAt ?? TimeSpan.Zero;
        _restartAt = null;
        // A resume point is used only if it lies more than three seconds before the end: with a
        // 2:00 episode, a resume at 1:58 is ignored and play starts from 0:00.
        if (resume > TimeSpan.Zero && resume < length - TimeSpan.FromSeconds(3)) session.Position = resume;

        TakeDuration();
        session.PlaybackRate = _player.Rate;
        // AutoPlay is off, so playback starts here, after the position and rate are set.
        _media.Play();
        // Show runs again now that _opened is set, which takes the poster away.
        Show();
        ShowPosition();
    }

    private void TakeDuration()
    {
        var length = _opened ? _media.PlaybackSession.NaturalDuration : TimeSpan.Zero;
        if (length <= TimeSpan.Zero) return;
        // One small step is SkipBy's share of the length: a 100 s episode on a Maximum of 1000
        // gives SmallChange 50 and LargeChange 300, that is 5 s and 30 s.
        Seek.SmallChange = SkipBy / length * Seek.Maximum;
        Seek.LargeChange = 6 * Seek.SmallChange;
    }

    // ------------------------------------------------------------- next episode

    private void SyncLined()
    {
        // Show calls this on every view-model change. A lined-up episode is dropped as soon as the
        // next episode changes or the phase leaves Playing.
        var next = _player.Phase == PlayerPhase.Playing ? _player.Next : null;
        if (_lined is not null && _lined.Episode != next) DropLined();

        if (next is null || _lined is not null || _list is null || !_opened) return;
        // An episode that is already being lined up, or that failed to line up, is not tried
        // again.
        if (next == _liningUp || next == _unlinable) return;
        _ = LineUpAsync(next);
    }

    private async Task LineUpAsync(NextEpisode next)
    {
        // _liningUp marks the work in progress so SyncLined doesn't start it twice; _load is
        // captured to detect a reload during the awaits.
        _liningUp = next;
        var load = _load;
        MediaPlaybackItem? item = null;
        FFmpegMediaSource? source = null;
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(next.Path);
            // When FFmpeg fails here, only its source and stream are let go, and item stays null
            // so the Windows route below builds it from the same file.
            if (App.Current.Decoder != VideoDecoders.Windows)
            {
                Windows.Storage.Streams.IRandomAccessStream? stream = null;
                try
                {
                    stream = await file.OpenReadAsync();
                    source = await FFmpegMediaSource.CreateFromStreamAsync(stream, VideoDecoders.FFmpegConfig(App.Current.Decoder));
                    item = source.CreateMediaPlaybackItem();
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    source?.Dispose();
                    source = null;
                    stream?.Dispose();
                }
            }
            item ??= new MediaPlaybackItem(MediaSource.CreateFromStorageFile(file));
        }
        catch (Exception e) when (e is FileNotFoundException or UnauthorizedAccessException or ArgumentException
                                   or IOException or System.Runtime.InteropServices.COMException)
        {
            App.Current.Log.Warn($"Episode {next.Number} couldn't be lined up; it plays the usual way. {e.GetType().Name}: {e.Message}");
            // Marking the episode unlinable stops SyncLined from retrying it; it still plays
            // through the usual route.
            if (_liningUp == next) { _liningUp = null; _unlinable = next; }
            return;
        }

        // After the awaits the result is thrown away if another line-up started, a load or unload
        // ran, the list is gone, the phase left Playing or the next episode changed.
        if (_liningUp != next || load != _load || _list is not { } list || _player.Phase != PlayerPhase.Playing || _player.Next != next)
        {
            if (_liningUp == next) _liningUp = null;
            source?.Dispose();
            return;
        }

        _liningUp = null;
        _lined = new(next, item, source);
        // Adding the item behind the current one lets the list move on to it when the current one
        // ends.
        list.Items.Add(item);
        App.Current.Log.Info($"Episode {next.Number} is lined up behind episode {_player.Episode}.");
    }

    private void DropLined()
    {
        var lined = _lined;
        if (lined is null) return;
        _lined = null;
        // An item that has already become current is left in the list; any other lined item is
        // removed, and its source is disposed in both cases.
        if (_list is { } list && list.CurrentItem != lined.Item) list.Items.Remove(lined.Item);
        lined.Source?.Dispose();
    }

    // The playlist moves on by changing its current item, both by itself and when
    // asked to.
    private void OnItemChanged(MediaPlaybackList list, CurrentMediaPlaybackItemChangedEventArgs e)
    {
        // Events from a list that was replaced are stale.
        if (list != _list) return;
        // A move caused by an error is treated as the old item failing.
        if (e.Reason == MediaPlaybackItemChangedReason.Error) { OnFailed(e.OldItem, "The episode stopped playing."); return; }
        // Only a move onto the lined-up item needs handling.
        if (_lined is not { } lined || e.NewItem != lined.Item) return;

        var previous = _item;
        var source = _ffmpeg;
        _lined = null;
        _item = lined.Item;
        _ffmpeg = lined.Source;
        _ended = false;
        // The finished item leaves the list and its FFmpeg source is disposed, so only the playing
        // item stays.
        if (previous is not null) list.Items.Remove(previous);
        source?.Dispose();

        // If the view model won't accept the move, the episode is opened the full way instead.
        if (!_player.MovedOn(lined.Episode.Number)) { _ = _player.PlayEpisodeAsync(lined.Episode.Number); return; }
        App.Current.Log.Info($"Episode {_player.Episode}{(_player.IsPreview ? " (free preview)" : "")} plays with {DecoderInUse}, straight after the one before ({e.Reason}).");
        // MediaOpened won't run OnOpened again because _opened stays set, so rate, picture shape,
        // duration and position are taken here.
        _media.PlaybackSession.PlaybackRate = _player.Rate;
        TakeVideoShape();
        TakeDuration();
        ShowPosition();
    }

    private void PlayEpisode(int number)
    {
        // When the next episode is already waiting in the playlist, picking it is
        // moving to the next item rather than opening more.
        if (_lined is { } lined && lined.Episode.Number == number
            && _list is { } list && _item is not null && list.CurrentItem == _item)
        {
            // MoveNext switches to the lined item, which OnItemChanged then promotes; the call
            // only happens while the list still sits on the current item.
            list.MoveNext();
            _media.Play();
            return;
        }
        _ = _player.PlayEpisodeAsync(number);
    }

    private void OnEnded()
    {
        // _ended makes the next TogglePlay rewind to the start; what comes next is left to the
        // view model.
        _ended = true;
        ShowPlayState();
        _ = _player.EndedAsync();
    }

    private void OnFailed(MediaPlaybackItem? item, string detail)
    {
        // The next episode failing to line up is this overlay's own business: it
        // plays through the usual route when its turn comes.
        if (item is not null && _lined is { } lined && item == lined.Item)
        {
            App.Current.Log.Warn($"Episode {lined.Episode.Number} couldn't be lined up ({detail}); it plays the usual way.");
            _unlinable = lined.Episode;
            DropLined();
            return;
        }
        // A failure of some other item is stale. A null item counts as the current one.
        if (item is not null && item != _item) return;
        _ = FailedAsync(detail);
    }

    // When FFmpeg fails on an episode, Windows' decoder gets one try at it before
    // the failure is reported.
    private async Task FailedAsync(string detail)
    {
        // The Windows retry happens only when FFmpeg was in use and the episode is still playing
        // with a known path; any other failure goes straight to the view model.
        if (_ffmpeg is not null && _player.Phase == PlayerPhase.Playing
            && _player.FilePath is { } path)
        {
            App.Current.Log.Warn($"FFmpeg couldn't play episode {_player.Episode} ({detail}); Windows' decoder tries it.");
            // Bumping _load drops any load or line-up still pending; the opened position is kept
            // so OnOpened resumes there.
            var load = ++_load;
            if (_opened) _restartAt = _media.PlaybackSession.Position;
            _opened = false;
            DropList();
            try
            {
                // When the view model offers OpenStream, the retry reads from that stream instead
                // of the file.
                if (_player.OpenStream is { } stream)
                {
                    if (load == _load && _player.Phase == PlayerPhase.Playing)
                        Begin(new(MediaSource.CreateFromStream(stream().AsRandomAccessStream(), "video/mp4")), null);
                    return;
                }
                var file = await StorageFile.GetFileFromPathAsync(path);
                if (load == _load && _player.Phase == PlayerPhase.Playing)
                    Begin(new(MediaSource.CreateFromStorageFile(file)), null);
                return;
            }
            catch (Exception e) when (e is FileNotFoundException or UnauthorizedAccessException or ArgumentException
                                       or IOException or System.Runtime.InteropServices.COMException or ObjectDisposedException)
            {
                // An error from a retry that a newer load has replaced is dropped.
                if (load != _load) return;
                detail = e.Message;
            }
        }
        // Reached when no retry applies or the retry failed to open.
        await _player.PlaybackFailedAsync(detail);
    }

    private void Unload()
    {
        // The bump makes pending LoadAsync and LineUpAsync results stale.
        _load++;
        _opened = false;
        _ended = false;
        _restartAt = null;
        _media.Pause();
        DropList();
        // With _opened cleared, ShowPosition shows 0:00 and ShowCaption clears the caption.
        ShowPosition();
        ShowCaption();
    }

    private void DropList()
    {
        // Source is detached before the FFmpeg sources are disposed.
        _media.Source = null;
        _list = null;
        _item = null;
        _liningUp = null;
        _ffmpeg?.Dispose();
        _ffmpeg = null;
        if (_lined is { } lined)
        {
            _lined = null;
            lined.Source?.Dispose();
        }
    }

    // ------------------------------------------------------------------ controls

    private void TogglePlay()
    {
        // Nothing toggles before the media opens.
        if (!_opened) return;
        var session = _media.PlaybackSession;
        if (session.PlaybackState == MediaPlaybackState.Playing) { _media.Pause(); return; }
        // After the end, play starts again from the beginning.
        if (_ended) { session.Position = TimeSpan.Zero; _ended = false; }
        _media.Play();
    }

    private void SeekBy(TimeSpan by)
    {
        if (!_opened) return;
        var session = _media.PlaybackSession;
        var target = session.Position + by;
        // The target is clamped to the episode: at 0:03, going back 5 s lands on 0:00.
        session.Position = target < TimeSpan.Zero ? TimeSpan.Zero
            : target > session.NaturalDuration ? session.NaturalDuration
            : target;
        ShowPosition();
    }

    private void ShowPosition()
    {
        var length = _opened ? _media.PlaybackSession.NaturalDuration : TimeSpan.Zero;
        var position = _opened ? _media.PlaybackSession.Position : TimeSpan.Zero;
        // The fraction is clamped to 0..1, and a zero length gives 0.
        var fraction = length > TimeSpan.Zero ? Math.Clamp(position / length, 0.0, 1.0) : 0.0;

        // _syncing stops Seek_ValueChanged from seeking back to the value written here.
        _syncing = true;
        Seek.Value = fraction * Seek.Maximum;
        _syncing = false;
        SeekBar.Value = fraction * 100;
        // The thumb is centred on the fraction: a 600-wide area at one half with a 12-wide thumb
        // puts its left edge at 294.
        Canvas.SetLeft(SeekThumb, fraction * SeekArea.ActualWidth - SeekThumb.Width / 2);

        PositionText.Text = Clock(position);
        DurationText.Text = Clock(length);
        // The view model gets the position on every 250 ms clock tick once the media has opened.
        if (_opened) _player.UpdatePosition(position, length);
    }

    private void ShowPlayState()
    {
        var playing = _opened && _media.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;
        PlayShape.Visibility = playing ? Visibility.Collapsed : Visibility.Visible;
        PauseLeft.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
        PauseRight.Visibility = PauseLeft.Visibility;
        var label = playing ? "Pause" : "Play";
        AutomationProperties.SetName(PlayButton, label);
        ToolTipService.SetToolTip(PlayButton, label);
        // The paused mark needs opened media that isn't playing while the phase is Playing.
        PausedMark.Visibility = _opened && !playing && _player.Phase == PlayerPhase.Playing ? Visibility.Visible : Visibility.Collapsed;
        // The bars stay up whenever playback isn't running.
        if (!playing) ShowBars();
    }

    private void ShowSound()
    {
        // While the slider is moved its level plays directly and mute is off; otherwise the view
        // model's values apply. A slider at 37.6 gives a volume of 0.38.
        var from = _volumeMoved ? (int)Math.Round(VolumeSlider.Value) : _player.Volume;
        var muted = !_volumeMoved && _player.Muted;
        _media.Volume = from / 100.0;
        _media.IsMuted = muted;

        var glyph = muted || from == 0 ? "\uE74F" : "\uE767";
        VolumeIcon.Glyph = glyph;
        MuteIcon.Glyph = glyph;
        AutomationProperties.SetName(MuteButton, muted ? "Unmute" : "Mute");

        // The flyout's slider follows the view model only while the user isn't moving it.
        if (VolumeFlyout.IsOpen && !_volumeMoved) { _syncing = true; VolumeSlider.Value = muted ? 0 : from; _syncing = false; }
        // Show calls this on every change, so a new playback rate reaches the session here.
        if (_opened) _media.PlaybackSession.PlaybackRate = _player.Rate;
    }

    private void ShowSubtitles()
    {
        SubtitlesButton.Visibility = _player.HasSubtitles ? Visibility.Visible : Visibility.Collapsed;
        var label = _player.SubtitlesLabel;
        AutomationProperties.SetName(SubtitlesButton, label);
        ToolTipService.SetToolTip(SubtitlesButton, $"{label} (C)");
        SubtitlesOnMark.Visibility = _player.SubtitleShown is null ? Visibility.Collapsed : Visibility.Visible;

        var wanted = _player.HasCaptions && _player.Phase == PlayerPhase.Playing;
        // IsEnabled is checked first so a running caption timer isn't restarted on every change.
        if (wanted && !_captions.IsEnabled) _captions.Start();
        else if (!wanted) _captions.Stop();
        ShowCaption();
    }

    private void ShowCaption()
    {
        var text = _opened && _player.HasCaptions && _player.Phase == PlayerPhase.Playing
            ? _player.CaptionAt(_media.PlaybackSession.Position) : null;
        // The text and box are touched only when the caption changes; null hides the box.
        if (text == _captionShown) return;
        _captionShown = text;
        CaptionText.Text = text ?? "";
        CaptionBox.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // What's on is asked the moment the menu opens.
    private void BuildSubtitlesMenu()
    {
        SubtitlesMenu.Items.Clear();
        var shown = _player.SubtitleShown?.Language ?? "";
        // Off is checked when no subtitle track is shown, and choosing it passes an empty
        // language.
        SubtitlesMenu.Items.Add(SubtitleItem("Off", "", shown.Length == 0));
        foreach (var subtitles in _player.Subtitles)
            SubtitlesMenu.Items.Add(SubtitleItem(_player.LabelOf(subtitles), subtitles.Language,
                string.Equals(subtitles.Language, shown, StringComparison.OrdinalIgnoreCase)));
    }

    private Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem SubtitleItem(string text, string language, bool on)
    {
        // The shared GroupName keeps only one subtitle choice checked.
        var item = new Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem
        {
            Text = text,
            GroupName = "PlayerSubtitles",
            IsChecked = on,
        };
        item.Click += (_, _) => _player.ChooseSubtitles(language);
        return item;
    }

    // -------------------------------------------------------- episodes and locks

    private void BuildChips()
    {
        var total = _player.EpisodeCount;
        // The grid is rebuilt only when the episode count changes; otherwise the existing chips
        // are restyled.
        if (total != _chips.Count)
        {
            EpisodeGrid.Children.Clear();
            EpisodeGrid.RowDefinitions.Clear();
            EpisodeGrid.ColumnDefinitions.Clear();
            _chips.Clear();
            _chipLocked.Clear();

            for (var i = 0; i < ChipsPerRow; i++)
                EpisodeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Rows are rounded up: 12 episodes at 5 per row make 3 rows, and episode 7 sits in row
            // 1, column 1.
            for (var row = 0; row < (total + ChipsPerRow - 1) / ChipsPerRow; row++)
                EpisodeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (var i = 1; i <= total; i++)
            {
                var chip = new Button { Content = i.ToString(CultureInfo.InvariantCulture) };
                Grid.SetRow(chip, (i - 1) / ChipsPerRow);
                Grid.SetColumn(chip, (i - 1) % ChipsPerRow);
                AutomationProperties.SetName(chip, "Episode " + i.ToString(CultureInfo.InvariantCulture));
                // A copy per chip, so each click handler keeps its own episode number.
                var number = i;
                chip.Click += (_, _) => PlayEpisode(number);
                EpisodeGrid.Children.Add(chip);
                _chips.Add(chip);
                // New chips start as unlocked plain numbers, which is what the lock pass below
                // compares against.
                _chipLocked.Add(false);
            }
        }

        var quiet = (Style)Resources["PlayerEpisodeStyle"];
        var marked = (Style)Resources["PlayerEpisodeOnStyle"];
        for (var i = 0; i < _chips.Count; i++)
        {
            var number = i + 1;
            var current = number == _player.Episode;
            // The style is assigned only when it differs from the wanted one.
            if (_chips[i].Style != (current ? marked : quiet)) _chips[i].Style = current ? marked : quiet;

            var locked = _player.IsLocked(number);
            // Content and name are rebuilt only when a chip's lock state changes.
            if (locked == _chipLocked[i]) continue;
            _chipLocked[i] = locked;
            var text = number.ToString(CultureInfo.InvariantCulture);
            var label = "Episode " + text;
            _chips[i].Content = locked ? LockedChip(text) : text;
            AutomationProperties.SetName(_chips[i], locked ? label + ", locked" : label);
        }
    }

    private static StackPanel LockedChip(string number) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        HorizontalAlignment = HorizontalAlignment.Center,
        Children =
        {
            new FontIcon { Glyph = "\uE72E", FontSize = 11, Opacity = 0.75 },
            new TextBlock { Text = number },
        },
    };

    private void ShowEpisodesPanel()
    {
        var show = _player.EpisodesOpen;
        AutomationProperties.SetName(EpisodesButton, show ? "Hide episodes" : "Episodes");
        // The button's name is kept current, but the panel itself changes only when it opens or
        // closes.
        if (show == _episodesShown) return;
        _episodesShown = show;
        EpisodesPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ShowWindowState();

        if (!show || !_animate) return;
        // The transitions are removed before the start values are set, so the panel jumps to
        // transparent and 8 px low, then fades and slides up over 220 ms once the transitions are
        // back on the next dispatch.
        EpisodesPanel.OpacityTransition = null;
        EpisodesPanel.TranslationTransition = null;
        EpisodesPanel.Opacity = 0;
        EpisodesPanel.Translation = new(0, 8, 0);
        DispatcherQueue.TryEnqueue(() =>
        {
            EpisodesPanel.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(220) };
            EpisodesPanel.TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(220) };
            EpisodesPanel.Opacity = 1;
            EpisodesPanel.Translation = default;
        });
    }

    // ------------------------------------------------------------ appearing

    private void Present()
    {
        // The element focused before the player appeared gets focus back in Dismiss.
        _returnFocus = MainWindow.Instance?.Content.XamlRoot is { } root
            ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root) as DependencyObject : null;
        Visibility = Visibility.Visible;
        MainWindow.Instance?.ShowPlayerChrome(DragStrip);
        ShowWindowState();
        // The bars lay out after the window resizes, so the window state is asked again once
        // they have.
        DispatcherQueue.TryEnqueue(ShowWindowState);
        _clock.Start();
        ShowBars();
        if (_animate)
        {
            Stage.OpacityTransition = null;
            // The same trick as the episodes panel: the stage starts transparent without a
            // transition and fades in over 180 ms on the next dispatch.
            Stage.Opacity = 0;
            DispatcherQueue.TryEnqueue(() =>
            {
                Stage.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
                Stage.Opacity = 1;
            });
        }
        // Programmatic focus on PlayButton leaves Space as the pause key.
        DispatcherQueue.TryEnqueue(() => PlayButton.Focus(FocusState.Programmatic));
    }

    private void Dismiss()
    {
        _clock.Stop();
        _captions.Stop();
        _idle.Stop();
        // Showing the bars also shows the pointer again, so the cursor isn't left hidden.
        SetBarsShown(true);
        MainWindow.Instance?.SetFullScreen(false);
        MainWindow.Instance?.ShowPlayerChrome(null);
        Visibility = Visibility.Collapsed;
        _episodesShown = false;
        EpisodesPanel.Visibility = Visibility.Collapsed;

        if (_returnFocus is UIElement back && back.XamlRoot is not null)
            Microsoft.UI.Xaml.Input.FocusManager.TryFocusAsync(back, FocusState.Programmatic);
        _returnFocus = null;
    }

    // --------------------------------------------------- window and full screen

    private void ShowWindowState()
    {
        var window = MainWindow.Instance;
        var full = window?.IsFullScreen ?? false;
        var reservedAtWindowRight = window?.CaptionButtonsWidth ?? 0.0;
        // The episodes button sits left of the window's caption buttons.
        EpisodesButton.Margin = new(0, CornerTop, CornerGap + reservedAtWindowRight, 0);

        var width = VideoArea.ActualWidth;
        var height = VideoArea.ActualHeight;
        var grid = double.IsNaN(BarsLayer.Width) ? width : BarsLayer.Width;
        var stripHeight = double.IsNaN(BarsLayer.Height) ? height : BarsLayer.Height;
        var stripTop = Math.Max(0, (height - stripHeight) / 2);
        // The bars layer is centred, so its right edge lies half of its width right of the middle:
        // 1200 wide with 800-wide bars gives 1000.
        var gridRight = (width + grid) / 2;
        var barBottom = CornerTop + EpisodesButton.ActualHeight;
        var viewTop = barBottom + ListGap;
        var viewBottom = height - (stripTop + 124);
        EpisodesPanel.Margin = new(0, viewTop, CornerTop, stripTop + 124);

        // The title's right end clears the window's own buttons and the episodes
        // control when the bars reach up into their row, and the episodes list
        // when it overlaps the title row.
        var leaving = double.PositiveInfinity;
        if (stripTop < barBottom) leaving = width - reservedAtWindowRight - CornerGap - EpisodesButton.ActualWidth;
        if (_episodesShown && stripTop < viewBottom && stripTop + TopBar.ActualHeight > viewTop)
            leaving = Math.Min(leaving, width - CornerTop - EpisodesPanel.Width);
        // Right padding reaches from the bars' right edge to 12 before the limit: width 1200
        // full-width bars, caption buttons 138 and a 40-wide button give a limit of 1002 and
        // padding 210; with no limit it stays at CornerGap.
        TopBar.Padding = new(CornerGap, CornerTop, Math.Max(CornerGap, gridRight - (leaving - 12)), 28);

        FullScreenIcon.Glyph = full ? "\uE73F" : "\uE740";
        var label = full ? "Exit full screen" : "Full screen";
        AutomationProperties.SetName(FullScreenButton, label);
        ToolTipService.SetToolTip(FullScreenButton, $"{label} (F)");
    }

    private void ToggleFullScreen()
    {
        // Without a main window there is nothing to toggle.
        if (MainWindow.Instance is not { } window) return;
        window.SetFullScreen(!window.IsFullScreen);
        ShowWindowState();
    }

    private void VideoArea_SizeChanged(object sender, SizeChangedEventArgs e) => FitPicture();

    // The picture never leaves its own shape; the bars are at least a set width,
    // whatever the picture's.
    private void FitPicture()
    {
        var width = VideoArea.ActualWidth;
        var height = VideoArea.ActualHeight;
        // Nothing is fitted before the area has a size.
        if (width <= 0 || height <= 0) return;

        var w = width;
        var h = height;
        // Wider than the picture narrows it, taller shortens it: a 1000×500 area with a 16:9
        // picture gives about 889×500.
        if (w / h > _shape) w = h * _shape; else h = w / _shape;
        PictureFrame.Width = w;
        PictureFrame.Height = h;
        // Caption size follows picture height: 800 tall gives 20, held between 14 and 30.
        CaptionText.FontSize = Math.Clamp(h / 40, 14, 30);

        // The bars are at least BarsAtLeast wide but never wider than the area: a 450-wide picture
        // in a 1000-wide area gets 450-wide bars, a 300-wide one gets 440.
        BarsLayer.Width = Math.Min(width, Math.Max(w, BarsAtLeast));
        BarsLayer.Height = h;
        ShowWindowState();
    }

    private void TakeVideoShape()
    {
        var session = _media.PlaybackSession;
        // A zero size means no video size yet.
        if (session.NaturalVideoWidth == 0 || session.NaturalVideoHeight == 0) return;
        _player.VideoSized((int)session.NaturalVideoWidth, (int)session.NaturalVideoHeight);

        var shape = (double)session.NaturalVideoWidth / session.NaturalVideoHeight;
        // Changes under 0.001 in ratio don't refit.
        if (Math.Abs(shape - _shape) < 0.001) return;
        _shape = shape;
        FitPicture();
    }

    // ------------------------------------------------------- bars and the pointer

    private void Stage_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(Stage).Position;
        // Moves under one unit on both axes don't count, so a resting pointer doesn't keep the
        // bars up.
        if (_lastPointer is { } last && Math.Abs(point.X - last.X) < 1 && Math.Abs(point.Y - last.Y) < 1) return;
        _lastPointer = point;
        ShowBars();
    }

    private void ShowBars()
    {
        if (_shownPhase == PlayerPhase.None) return;
        SetBarsShown(true);
        _idle.Stop();
        // Stopping before starting restarts the three-second countdown.
        _idle.Start();
    }

    // Waits while the pointer or the keyboard is still on the player's own
    // controls, or anything else still needs the bars.
    private void FadeBarsIfIdle()
    {
        // Each tick stops the timer; it is restarted only while something keeps the bars up.
        _idle.Stop();
        if (_shownPhase == PlayerPhase.None) return;
        var playing = _opened && _media.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;
        var focused = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) is Control focusedControl
            && focusedControl.FocusState == FocusState.Keyboard && _bars.Any(bar => IsInside(focusedControl, bar));
        var popupOpen = XamlRoot is not null && VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Count > 0;

        // Bars stay while paused, under the pointer, with the list, volume flyout or any popup
        // open, with keyboard focus on a bar, or while a lock or problem shows.
        if (!playing || _overBars.Count > 0 || _player.EpisodesOpen || VolumeFlyout.IsOpen
            || focused || popupOpen || LockPanel.Visibility == Visibility.Visible || ProblemPanel.Visibility == Visibility.Visible)
        {
            _idle.Start();
            return;
        }
        SetBarsShown(false);
    }

    private void SetBarsShown(bool shown)
    {
        // Asking for the state already in place does nothing.
        if (shown == !_barsHidden) return;
        _barsHidden = !shown;
        foreach (var bar in _bars)
        {
            // Bars fade in over 150 ms and out over 400 ms, or switch at once with animations off.
            bar.OpacityTransition = _animate ? new ScalarTransition
            {
                Duration = TimeSpan.FromMilliseconds(shown ? 150 : 400),
            } : null;
            bar.Opacity = shown ? 1 : 0;
            // Hidden bars stop taking hit tests, so the set of bars under the pointer is emptied
            // with them.
            bar.IsHitTestVisible = shown;
        }
        DragStrip.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) _overBars.Clear();
        ShowPointer(shown);
    }

    private void ShowPointer(bool shown)
    {
        // The Win32 ShowCursor call keeps a display count, so the guard pairs each hide with
        // exactly one show.
        if (shown == !_pointerHidden) return;
        _pointerHidden = !shown;
        ShowCursor(shown);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int ShowCursor([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool show);

    private static bool IsInside(DependencyObject element, DependencyObject container)
    {
        // Walks up the visual parents from the element.
        for (DependencyObject? o = element; o is not null; o = VisualTreeHelper.GetParent(o))
            if (o == container) return true;
        return false;
    }
}
