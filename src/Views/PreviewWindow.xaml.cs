using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace DaltaNex.Views;

public partial class PreviewWindow : Window
{
    private readonly string _path;
    private bool _playing;
    /// <summary>
    /// Set on Closing so MediaEnded and MediaFailed do nothing once the window is going away.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// True if the in-app player failed and the file was handed to the default video
    /// player instead - the owner must then forget it is open here, or a still-open
    /// Preview window would hold a write lock on it for the rest of the download.
    /// </summary>
    public bool HandedOff { get; private set; }

    public PreviewWindow(string title, string filePath)
    {
        InitializeComponent();
        DarkTitleBar.Apply(this);
        Title = title;
        _path = filePath;
        Loaded += (_, _) =>
        {
            Player.Source = new Uri(_path);
            Player.Play();
            _playing = true;
        };
        // Closing detaches the failure path so the player's shutdown (it can still
        // raise MediaFailed while tearing down) doesn't go hunting for the file again.
        Closing += (_, _) =>
        {
            _closing = true;
            Player.MediaFailed -= Player_MediaFailed;
        };
        Closed += (_, _) =>
        {
            try { Player.Stop(); Player.Close(); } catch { /* ignore */ }
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
    }

    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (_closing) return;
        // Rewinding and replaying on end is what makes the preview loop.
        Player.Position = TimeSpan.Zero;
        Player.Play();
    }

    private void Player_Click(object sender, MouseButtonEventArgs e)
    {
        if (_playing) { Player.Pause(); Hint.Text = "paused · click to play"; }
        else { Player.Play(); Hint.Text = "click to pause · loops"; }
        _playing = !_playing;
    }

    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (_closing) return;   // late failure during shutdown - nothing to play, nothing to tell the user
        // Windows can't decode H.265 without the "HEVC Video Extensions" add-on, so a
        // player that fails to open has often just been handed a file it can't decode,
        // not a broken one. Hand it to whatever `.mp4` player IS installed.
        var exists = File.Exists(_path);
        // The codec is sniffed only for the message; the file is handed off whether it is HEVC or
        // not.
        var hevc = exists && IsHevc(_path);
        if (exists)
        {
            // HandedOff is set only when Process.Start succeeds, so a missing handler leaves it
            // false.
            try { Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true }); HandedOff = true; }
            catch { /* no handler either - nothing left to try */ }
        }

        var how = HandedOff
            ? "Opened the preview in your default video player instead."
            : hevc ? "Install it, then try Preview again." : "Please try Preview again.";
        MessageBox.Show(this, hevc
            ? "Couldn't play H.265 in-app (Windows needs the free \"HEVC Video Extensions\" from the Microsoft Store).\n\n" + how
            : "Couldn't play the preview in the app.\n\n" + how,
            "Preview", MessageBoxButton.OK, MessageBoxImage.Information);
        // Closed in every case, so the window never remains with a player that failed.
        Close();
    }

    /// <summary>
    /// True if the file's first video track is HEVC (hvc1/hev1 sample entry). Just walks
    /// the container's atoms far enough to read that one tag.
    /// </summary>
    internal static bool IsHevc(string path)
    {
        try
        {
            // FileShare.ReadWrite | Delete lets the probe read a file that is still being written
            // or may be removed.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return HasHevcEntry(f, 0, f.Length, 0);
        }
        catch { return false; }
    }

    private static bool HasHevcEntry(Stream s, long start, long end, int depth)
    {
        var header = new byte[16];
        // Walks sibling boxes in [start, end); each needs at least an 8-byte header. Example: a
        // 0x20-byte "moov" at 0 is searched over [8, 32).
        for (var pos = start; pos + 8 <= end; )
        {
            s.Position = pos;
            s.ReadExactly(header, 0, 8);
            long size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header);
            var type = System.Text.Encoding.ASCII.GetString(header, 4, 4);
            var header_len = 8;
            // size 1 means a 64-bit size follows, making the header 16 bytes.
            if (size == 1) { s.ReadExactly(header, 8, 8); size = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8)); header_len = 16; }
            else if (size == 0) size = end - pos;   // runs to the end of the file
            // A size smaller than its header or running past the parent stops the scan, so bad
            // data cannot loop or overrun.
            if (size < header_len || size > end - pos) return false;

            if (type == "stsd")
            {
                // version+flags (4) + entry count (4), then the first sample entry's
                // 4CC is right there for a video track - that's what picks the codec.
                if (size >= header_len + 16)
                {
                    // Skips version+flags (4), entry count (4) and the entry's own size (4) to
                    // reach its 4CC.
                    s.Position = pos + header_len + 12;
                    s.ReadExactly(header, 0, 4);
                    var codec = System.Text.Encoding.ASCII.GetString(header, 0, 4);
                    if (codec is "hvc1" or "hev1") return true;
                }
            }
            else if (depth < 6 && type is "moov" or "trak" or "mdia" or "minf" or "stbl")
            {
                // Descends only through the boxes that lead to stsd, capped at depth 6.
                if (HasHevcEntry(s, pos + header_len, pos + size, depth + 1)) return true;
            }
            pos += size;
        }
        return false;
    }
}
