using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DaltaNex.Services;
using DaltaNex.Services.Licensing;

namespace DaltaNex.Views;

/// <summary>
/// The "are you allowed to download these?" check, used wherever a batch of
/// series gets queued. Kept out of each dialog so the messages stay consistent.
/// </summary>
public static class DownloadPermission
{
    /// <summary>
    /// Keeps the series the plan allows to download and refuses the rest,
    /// explaining once at the end. The limit is asked per series, so the series
    /// named in the message is the one that actually hit it.
    /// </summary>
    public static async Task<List<T>> FilterAsync<T>(
        Window owner, IReadOnlyList<T> items, Func<T, string> dramaId, Func<T, string> name)
    {
        var allowed = new List<T>();
        var refused = new List<string>();
        // Only the latest refusal's reason is kept, so one message covers every refused series.
        // With an empty list nothing is checked and nothing is shown.
        GateResult? last = null;

        foreach (var it in items)
        {
            // Series are checked one at a time, each awaited before the next, so each plan check
            // sees the outcome of the one before.
            var check = await LicenseService.Instance.CheckDownloadAsync(dramaId(it));
            if (check.Allowed) { allowed.Add(it); continue; }
            refused.Add(name(it));
            last = check;
        }

        if (refused.Count > 0 && last is not null)
            Explain(owner, refused, last);
        return allowed;
    }

    /// <summary>
    /// Tells the user which series didn't start and why: the upgrade sheet when
    /// the daily free limit is used up, a plain message otherwise.
    /// </summary>
    public static void Explain(Window? owner, IReadOnlyList<string> names, GateResult r)
    {
        // Up to three names are quoted in full; five names give the first three plus "and 2 more".
        string named = names.Count <= 3
            ? string.Join(", ", names.Select(n => $"“{n}”"))
            : $"{string.Join(", ", names.Take(3).Select(n => $"“{n}”"))} and {names.Count - 3} more";

        // "limit" is the only reason that opens the upgrade sheet; every other reason gets a plain
        // message box.
        if (r.Reason == "limit")
        {
            UpgradeWindow.ShowFor(owner,
                $"You've used today's {r.FreeLimit} free dramas, so {named} didn't start. " +
                $"Upgrade for unlimited downloads — or come back after {LicenseText.ResetTime()} for {r.FreeLimit} more free dramas.");
            return;
        }

        string why = r.Reason is "offline" or "network"
            ? "The licence server couldn't be reached, so free downloads can't be counted right now. Check your internet connection and try again."
            : LicenseText.Reason(r.Reason);

        // With no owner the message is parented to the main window.
        MessageBox.Show(owner ?? Application.Current.MainWindow,
            $"{named} didn't start.\n\n{why}", "TikTok ShortDrama Downloader",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
