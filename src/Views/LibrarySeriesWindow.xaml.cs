/*
 * A window for one series already in the library: it shows the cover, the saved details and the
 * episode files, and lets the user play, open the folder, merge, convert to H.264, check online or
 * delete. Merge and convert are not run here; QueueTask hands them to the DownloadEngine as
 * library jobs, so their progress and cancelling live in the Queue tab. Update instead awaits
 * LibraryRepair in place, with SetBusy locking the action buttons meanwhile. Changed becomes true
 * when work is queued, when a repair requeues episodes, or when the series is deleted, so the
 * opener knows to refresh its list.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DaltaNex.Models;
using DaltaNex.Services;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;

namespace DaltaNex.Views;

public partial class LibrarySeriesWindow : FluentWindow
{
    private readonly DaltaNex.Models.LibrarySeries _series;
    private readonly DownloadEngine _engine;
    private readonly Resolver _resolver;
    /// <summary>
    /// True only while Update_Click is awaiting the repair; Update and Delete return early while it
    /// is set.
    /// </summary>
    private bool _busy;

    /// <summary>True if something was queued or the series was deleted (so the library should refresh).</summary>
    public bool Changed { get; private set; }

    public LibrarySeriesWindow(DaltaNex.Models.LibrarySeries series, DownloadEngine engine, Resolver resolver)
    {
        InitializeComponent();
        _series = series;
        _engine = engine;
        _resolver = resolver;

        Title = series.Name;
        TitleText.Text = series.Name;
        MetaText.Text = series.DetailMeta;
        // Play is only offered when the series has a play path; the merge button reads "Re-merge"
        // once merged output exists.
        PlayBtn.IsEnabled = series.PlayPath != null;
        MergeBtn.Content = series.HasMerged ? "Re-merge" : "Merge";
        LoadCover();

        Loaded += (_, _) =>
        {
            // Both lists are read from the series folder on disk, and the episode list is read
            // again after an update.
            RefreshEpisodes();
            RefreshH264();
        };
        // Escape acts as Close.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    private void LoadCover()
    {
        // With no cover file the fallback glyph from the markup stays visible.
        if (!_series.HasCover || !File.Exists(_series.CoverPath)) return;
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(_series.CoverPath);
            // OnLoad reads the whole image into memory at EndInit, so the bitmap does not keep the
            // cover file open, which would otherwise get in the way of deleting the folder.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            CoverBox.Background = new System.Windows.Media.ImageBrush(bmp) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            CoverGlyph.Visibility = Visibility.Collapsed;
        }
        catch { /* keep the fallback glyph */ }
    }

    /// <summary>
    /// The Tag string of the chosen speed item, or "quality" when nothing is selected or the tag is
    /// not a string.
    /// </summary>
    private string Speed =>
        (ConvertSpeed.SelectedItem as ComboBoxItem)?.Tag as string ?? "quality";

    /// <summary>
    /// The "Merge H.264" button only appears when this series has H.264 copies to merge.
    /// </summary>
    private void RefreshH264()
    {
        MergeH264Btn.Visibility = LibraryService.H264Count(_series.FolderPath) > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void MergeH264_Click(object sender, RoutedEventArgs e)
    {
        if (!ToolLocator.HasFfmpeg) { StatusText.Text = "ffmpeg not found - add it in the Queue tab."; return; }
        // Same as Merge_Click except that "H264" is passed where that passes null.
        QueueTask(JobKind.Merge, (log, pct, ct) => LibraryService.MergeAsync(_series, log, ct, "H264", pct));
        StatusText.Text = "Merging H.264 - follow it in the Queue tab (you can cancel it there).";
    }

    private void RefreshEpisodes()
    {
        var files = LibraryService.ListEpisodeFiles(_series.FolderPath);
        EpisodeList.ItemsSource = files;
        EpisodesEmpty.Visibility = files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_series.PlayPath == null) { StatusText.Text = "No playable file found."; return; }
        LibraryService.Play(_series);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(_series.FolderPath) { UseShellExecute = true }); }
        catch { /* ignore */ }
    }

    private void Merge_Click(object sender, RoutedEventArgs e)
    {
        if (!ToolLocator.HasFfmpeg) { StatusText.Text = "ffmpeg not found - add it in the Queue tab."; return; }
        QueueTask(JobKind.Merge, (log, pct, ct) => LibraryService.MergeAsync(_series, log, ct, null, pct));
        StatusText.Text = "Merging - follow it in the Queue tab (you can cancel it there).";
    }

    /// <summary>
    /// Checks this series online and runs the library repair on it, then refreshes the
    /// episode list.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // The guards run in order and each reports on StatusText and returns before SetBusy, so a
        // refused update never leaves the buttons disabled.
        if (_busy) return;
        if (string.IsNullOrEmpty(_series.DramaId))
        {
            StatusText.Text = "No drama id saved — this series can't be checked online.";
            return;
        }
        if (!CookieStore.IsLoggedIn())
        {
            StatusText.Text = "Log in to TikTok first — see Settings ▸ Account.";
            return;
        }
        if (!ToolLocator.Ready)
        {
            StatusText.Text = "Get the downloader tools first (Queue tab).";
            return;
        }
        SetBusy(true);
        // Progress created on the UI thread posts each message back to it, so the repair's log
        // lines can set StatusText.
        var log = new Progress<string>(m => StatusText.Text = m);
        try
        {
            // There is no cancel for an update; the finally block re-enables the buttons whether
            // it succeeds or throws.
            var outcome = await LibraryRepair.RunAsync(_series, _resolver, _engine, log, CancellationToken.None);
            StatusText.Text = outcome.Message;
            // Only a repair that requeued episodes marks the library as needing a refresh.
            if (outcome.Requeued > 0) Changed = true;
            RefreshEpisodes();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Update failed: " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var result = MessageBox.Show(
            $"Move “{_series.Name}” to the Recycle Bin?\n\n{_series.DetailMeta}",
            "Delete series", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (result != MessageBoxResult.OK) return;

        // On failure the window stays open so the user can close whatever holds the files and try
        // again.
        if (LibraryService.Delete(_series))
        {
            Changed = true;
            Close();
        }
        else
        {
            StatusText.Text = "Couldn't delete the folder (a file may be open or playing).";
        }
    }

    private void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (!ToolLocator.HasFfmpeg) { StatusText.Text = "ffmpeg not found - add it in the Queue tab."; return; }
        var confirm = MessageBox.Show(
            $"Convert “{_series.Name}” to H.264?" + Environment.NewLine + Environment.NewLine +
            "Makes H.264 copies in a \"H264\" subfolder. Your originals are kept in place, so this roughly doubles the space this series uses, and it can take a while.",
            "Convert to H.264", MessageBoxButton.OKCancel, MessageBoxImage.Information);
        if (confirm != MessageBoxResult.OK) return;

        // Read into a local so the queued job uses the speed chosen when the user confirmed, even
        // if the combo box changes before the job runs.
        var speed = Speed;
        QueueTask(JobKind.Convert, (log, pct, ct) => LibraryService.ConvertToH264Async(_series, speed, "auto", log, ct, pct));
        StatusText.Text = "Converting - follow it in the Queue tab (you can cancel it there).";
    }

    private void QueueTask(JobKind kind, Func<IProgress<string>?, IProgress<double>?, CancellationToken, Task<string>> work)
    {
        Changed = true;
        // A series without a drama id is keyed by its folder path instead; the job has Number 0
        // and its EpisodeId is the kind's name, for example "Convert".
        _engine.EnqueueLibraryTask(new DownloadJob
        {
            DramaId = _series.DramaId.Length > 0 ? _series.DramaId : _series.FolderPath,
            DramaName = _series.Name,
            Number = 0,
            EpisodeId = kind.ToString(),
            Kind = kind,
            CoverUrl = _series.CoverPath
        }, work);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Play, Open and Close are left enabled while busy; every other action, the speed choice
        // included, is switched together.
        MergeBtn.IsEnabled = UpdateBtn.IsEnabled = ConvertBtn.IsEnabled = DeleteBtn.IsEnabled = ConvertSpeed.IsEnabled = MergeH264Btn.IsEnabled = !busy;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
