/*
 * Checks how a DownloadGroup derives its status text, progress and episode count from its jobs,
 * changing job fields directly with no engine involved.
 */
using DaltaNex.Models;

namespace DaltaNex.Tests;

public class DownloadGroupTests
{
    private static DownloadJob Job(int n) => new()
    {
        DramaId = "7300000000000000001", DramaName = "Moonlit Vows", Number = n, EpisodeId = "73000000000000001" + n,
    };

    [Fact]
    public void StatusAndProgressRollUpFromJobs()
    {
        var (a, b) = (Job(1), Job(2));
        var group = new DownloadGroup(a);
        group.Add(a);
        group.Add(b);
        Assert.Equal("QUEUED", group.StatusText);

        a.Status = DownloadStatus.Downloading;
        a.Progress = 50;
        Assert.Equal("DOWNLOADING", group.StatusText);
        // The group's progress averages its jobs: one at 50 and one at 0 give 25.
        Assert.Equal(25, group.Progress, 1);

        // A done job counts as 100 whatever it last reported.
        a.Status = DownloadStatus.Done;
        b.Status = DownloadStatus.Error;
        Assert.Equal("ERROR", group.StatusText);
        // A done job counts as 100 and an errored one as 0, giving (100 + 0) / 2 = 50 and "1/2
        // episodes".
        Assert.Equal(50, group.Progress, 1);
        Assert.Equal("1/2 episodes", group.EpisodesText);
        Assert.True(group.CanRetry);

        b.BlockedByLicence = true;
        b.Status = DownloadStatus.Paused;
        b.Status = DownloadStatus.Error;
        // An error on a job blocked by the licence shows as FREE LIMIT instead of ERROR.
        Assert.Equal("FREE LIMIT", group.StatusText);

        b.Status = DownloadStatus.Done;
        Assert.Equal("DONE", group.StatusText);
        Assert.Equal(100, group.Progress, 1);
        Assert.True(group.IsDone);
    }
}
