/*
 * Handles the overlay's input: keyboard shortcuts, button clicks, the lock panel's buttons, the
 * seek slider and the volume flyout. Space is caught in the preview pass so it pauses from
 * anywhere, unless a control reached by keyboard owns it. The remaining keys go through
 * Stage_KeyDown, which marks a key handled only if it knows it. Slider changes the code makes
 * itself are fenced by _syncing so they aren't read as the user's. Volume moved on the slider is
 * held in _volumeMoved and only passed to the view model when the flyout closes or the mute button
 * is pressed.
 */
using System;
using DaltaNex.Presentation.Diagnostics;
using DaltaNex.Presentation.Player;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace DaltaNex.App.Controls;

public sealed partial class PlayerOverlay
{
    /// <summary>
    /// When Control is down, the F and C cases below don't match, so the key falls to default and
    /// stays unhandled.
    /// </summary>
    private static bool ControlDown()
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    // Space pauses from anywhere on the stage, except where a keyboard-focused
    // button would turn it into its own click.
    private void Stage_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!IsPauseKey(e)) return;
        ShowBars();
        TogglePlay();
        // Marking the press handled keeps the bubbling Stage_KeyDown from toggling playback a
        // second time.
        e.Handled = true;
    }

    private void Stage_PreviewKeyUp(object sender, KeyRoutedEventArgs e)
    {
        // The release of a pause Space is swallowed too, so a focused control can't act on the
        // key-up of a press that already toggled playback.
        if (IsPauseKey(e)) e.Handled = true;
    }

    /// <summary>
    /// Focus given by a pointer or by code still counts as pause, as with the programmatic focus
    /// Present puts on PlayButton; only a control reached by keyboard keeps Space for itself.
    /// </summary>
    private bool IsPauseKey(KeyRoutedEventArgs e) =>
        e.Key == Windows.System.VirtualKey.Space
        && !(Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) is Control focused
             && focused.FocusState == FocusState.Keyboard);

    private void Stage_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Any key brings the bars back, even one that goes unhandled.
        ShowBars();
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Space: TogglePlay(); break;
            case Windows.System.VirtualKey.Left: SeekBy(-SkipBy); break;
            case Windows.System.VirtualKey.Right: SeekBy(SkipBy); break;
            case Windows.System.VirtualKey.F when !ControlDown():
                ToggleFullScreen();
                break;
            case Windows.System.VirtualKey.M: _player.ToggleMute(); break;
            case Windows.System.VirtualKey.C when !ControlDown():
                _player.ToggleSubtitles();
                break;
            case Windows.System.VirtualKey.Escape:
                // One key, three steps down: the list, then the full screen, then the video.
                if (_player.EpisodesOpen) _player.EpisodesOpen = false;
                else if (MainWindow.Instance?.IsFullScreen ?? false) ToggleFullScreen();
                else _ = _player.CloseAsync();
                break;
            // Keys with no shortcut return before Handled is set, so they keep routing.
            default: return;
        }
        e.Handled = true;
    }

    private void Picture_Tapped(object sender, TappedRoutedEventArgs e) => TogglePlay();
    private void Play_Click(object sender, RoutedEventArgs e) => TogglePlay();
    private void Previous_Click(object sender, RoutedEventArgs e) => _ = _player.PreviousAsync();

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Going through PlayEpisode lets an episode already lined up in the playlist play by
        // moving to it; the last episode has no next.
        if (!_player.IsLast) PlayEpisode(_player.Episode + 1);
    }

    private void Speed_Click(object sender, RoutedEventArgs e) => _player.CycleRate();
    private void Episodes_Click(object sender, RoutedEventArgs e) => _player.ToggleEpisodes();
    private void FullScreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();
    private void Back_Click(object sender, RoutedEventArgs e) => _ = _player.CloseAsync();
    private void Retry_Click(object sender, RoutedEventArgs e) => _ = _player.RetryAsync();

    // -------------------------------------------------------------------- lock

    // The words and what each button says are the view's; the buttons hand their
    // action back to it.
    private void ShowLock(LockView? view)
    {
        LockPanel.Visibility = view is null ? Visibility.Collapsed : Visibility.Visible;
        // A null view hides the panel and forgets the announced title, so the same lock is
        // announced again if it comes back.
        if (view is null) { _lockSaid = null; return; }

        LockTitle.Text = view.Title;
        // A lock appearing is told to the screen reader once for each lock.
        if (view.Title != _lockSaid)
        {
            _lockSaid = view.Title;
            Announce(LockTitle);
        }
        LockNote.Text = view.Note;
        // An empty note collapses its line instead of leaving a blank gap.
        LockNote.Visibility = view.Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowLockButton(LockGo, view.Go);
        LockGoPanel.Visibility = view.Go is null ? Visibility.Collapsed : Visibility.Visible;
        LockGoNote.Text = view.GoNote;
        LockGoNote.Visibility = view.GoNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowLockButton(LockAlt, view.Alt);
        ShowLockButton(LockLink, view.Link);
    }

    private static void Announce(TextBlock text)
    {
        // Nothing is raised when no automation client listens for live-region changes; otherwise
        // the element's existing peer is reused or one is created.
        if (!Microsoft.UI.Xaml.Automation.Peers.AutomationPeer.ListenerExists(
            Microsoft.UI.Xaml.Automation.Peers.AutomationEvents.LiveRegionChanged)) return;
        var peer = Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.FromElement(text)
            ?? Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(text);
        peer?.RaiseAutomationEvent(Microsoft.UI.Xaml.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }

    private static void ShowLockButton(Button button, LockButton? lockButton)
    {
        // A missing button is hidden with its label and Tag cleared, so LockButton_Click finds no
        // action on it.
        button.Visibility = lockButton is null ? Visibility.Collapsed : Visibility.Visible;
        button.Content = lockButton?.Label;
        button.Tag = lockButton?.Action;
    }

    private void LockButton_Click(object sender, RoutedEventArgs e)
    {
        // The action is the one ShowLockButton put in Tag; the view model runs it without being
        // awaited here.
        if (sender is Button { Tag: LockAction action }) _ = _player.RunLockAsync(action);
    }

    private void Store_Click(object sender, RoutedEventArgs e)
        => DaltaNex.App.Platform.Launch.StoreAsync(PlayerViewModel.HevcStore);

    // ------------------------------------------------------- volume and seeking

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        // If the slider moved since the flyout opened, the click commits its rounded level through
        // SetVolume, passing true where closing the flyout passes false, instead of toggling mute.
        if (!_volumeMoved) { _player.ToggleMute(); return; }
        _volumeMoved = false;
        _player.SetVolume((int)Math.Round(VolumeSlider.Value), true);
    }

    private void Seek_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Seeking waits until the media has opened, and slider moves made by ShowPosition are
        // skipped.
        if (_syncing || !_opened) return;
        var session = _media.PlaybackSession;
        // The slider's share of Maximum becomes the same share of the duration: a quarter of
        // Maximum in a 40:00 episode seeks to 10:00.
        session.Position = session.NaturalDuration * (e.NewValue / Seek.Maximum);
        // Clearing _ended stops TogglePlay from rewinding to the start after the user seeks away
        // from the end.
        _ended = false;
        ShowPosition();
    }

    private void VolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing) return;
        // ShowSound then plays the slider's level straight away, while the view model's volume
        // waits for the flyout to close or the mute button.
        _volumeMoved = true;
        ShowSound();
    }

    private void VolumeFlyout_Closed(object sender, object e)
    {
        if (!_volumeMoved) return;
        _volumeMoved = false;
        var to = (int)Math.Round(VolumeSlider.Value);
        // With volume 60 unmuted, a slider left at 60.4 rounds to 60 and nothing is sent; a muted
        // player always gets the level.
        if (to != _player.Volume || _player.Muted) _player.SetVolume(to, false);
    }

    /// <summary>
    /// Minutes are not wrapped into hours: 1:05:09 shows as 65:09.
    /// </summary>
    private static string Clock(TimeSpan time) =>
        $"{(int)time.TotalMinutes}:{time.Seconds:00}";
}
