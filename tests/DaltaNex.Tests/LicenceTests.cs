/*
 * Exercises LicenceClient and Purchases against local licence and payment servers, whose origins
 * are set in environment variables for each test and cleared in Dispose. The licence server gives
 * a free allowance of 2 that is already used up and refuses the key tried here. The tests check
 * each refusal reason: a key not found, the free daily limit, and "offline" once the server is
 * gone. QueueBehindTheGate wires a client's CheckDownloadAsync into a DownloadEngine as its gate
 * and waits until the queued jobs are held. The checkout test waits on a purchase until it is
 * marked paid and shows the licence is still not granted.
 */
using System.Collections.Concurrent;
using DaltaNex.Models;
using DaltaNex.Services;
using DaltaNex.Services.Licensing;
using DaltaNex.Stubs;
using static DaltaNex.Tests.StandIns;

namespace DaltaNex.Tests;

[Collection(StandIns.Name)]
public sealed class LicenceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own pair of servers.
    /// </summary>
    private readonly LicenceServerStandIn _server = new();
    private readonly PaymentStandIn _store = new(new[]
    {
        new PlanOffer("month", "Monthly", "$4.99", "month"), new PlanOffer("life", "Lifetime", "$29.99", "once"),
    });

    public LicenceTests()
    {
        // Both variables are set before any client is made, so every LicenceClient below reaches
        // these servers.
        Environment.SetEnvironmentVariable("TSD_LICENCE_SERVER", _server.Origin);
        Environment.SetEnvironmentVariable("TSD_STORE_SERVER", _store.Origin);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TSD_LICENCE_SERVER", null);
        Environment.SetEnvironmentVariable("TSD_STORE_SERVER", null);
        _server.Dispose();
        _store.Dispose();
    }

    [Fact]
    public async Task AnyKeyIsRefusedAndTheStatusSaysWhy()
    {
        var client = new LicenceClient();
        Thread? raisedOn = null;
        client.Changed += (_, _) => raisedOn = Thread.CurrentThread;
        // Start runs on a UiThread so the handler above can record which thread raised Changed.
        using var ui = new UiThread();
        await ui.Run(client.Start);

        Assert.Same(ui.Thread, raisedOn);
        // Checked, not licensed and not offline, with the free allowance of 2 already used in full
        // today.
        Assert.Equal((true, false, false, 2, 2), (client.Status.Checked, client.Status.Licensed, client.Status.Offline,
                                                   client.Status.FreeLimit, client.Status.FreeUsedToday));
        // The key is passed with spaces around it, and the outcome is still the server's not_found
        // refusal.
        var result = await client.ActivateAsync("  ABCD-EFGH-2345-6789 ");
        Assert.Equal(new LicenceResult(false, "not_found"), result);
        Assert.Equal("not_found", client.Status.Reason);
        Assert.False(client.Status.Licensed);
        // A refused key leaves HasKey false and the plan name at "Free plan".
        Assert.False(client.Status.HasKey);
        Assert.Equal("Free plan", client.Status.PlanName);
    }

    [Fact]
    public async Task RefusedFreeSlotHoldsTheDramasJobs()
    {
        var (engine, jobs, blocked) = await QueueBehindTheGate();
        Assert.All(jobs, j => Assert.Equal("Free daily limit reached", j.StatusText));
        Assert.Equal("FREE LIMIT", engine.Groups[0].StatusText);
        Assert.All(blocked, held => Assert.Equal(("limit", 2, 2), (held.Reason, held.FreeUsed, held.FreeLimit)));
    }

    [Fact]
    public async Task UnreachableServerHoldsTheJobsAsOffline()
    {
        // Stopping the server before any check makes every check fail to connect, which the holds
        // report as "offline" rather than as a limit.
        _server.Dispose();
        var (_, jobs, blocked) = await QueueBehindTheGate();
        Assert.All(jobs, j => Assert.Equal("Can't reach the licence server", j.StatusText));
        Assert.All(blocked, held => Assert.Equal("offline", held.Reason));
    }

    /// <summary>
    /// Two episodes of a drama queued behind the licence client's gate, once it has refused them,
    /// and the holds it raised (one for each check: a job queued after a refusal is checked again).
    /// </summary>
    private static async Task<(DownloadEngine, DownloadJob[], GateResult[])> QueueBehindTheGate()
    {
        var client = new LicenceClient();
        await client.Start();
        var engine = DownloadEngineTests.NewEngine();
        // CheckDownloadAsync becomes the gate that queued jobs pass through before they download.
        engine.DownloadGate = client.CheckDownloadAsync;
        var blocked = new ConcurrentQueue<GateResult>();
        // DramaBlocked may fire off the test's thread, so the holds are collected in a concurrent
        // queue.
        engine.DramaBlocked += (_, _, r) => blocked.Enqueue(r);
        var jobs = new[] { 1, 2 }.Select(n => new DownloadJob { DramaId = A, DramaName = "Moonlit Vows", Number = n, EpisodeId = EpisodeId(A, n) }).ToArray();
        foreach (var j in jobs) engine.Enqueue(j);
        // Error alone isn't enough: a job still showing "Checking licence…" hasn't yet reached its
        // final status text.
        await DownloadEngineTests.Until(() => blocked.Count > 0
            && jobs.All(j => j.Status == DownloadStatus.Error && j.StatusText != "Checking licence…"));
        Assert.All(jobs, j => Assert.True(j.BlockedByLicence));
        Assert.False(client.Status.Licensed);
        return (engine, jobs, blocked.ToArray());
    }

    [Fact]
    public async Task CheckoutWaitsUnpaidAndAPaidOneIsStillRefused()
    {
        var client = new LicenceClient();
        var purchases = new Purchases(client);
        // Plans come back in the store's order, and the unknown plan id "forever" is refused as
        // "unavailable".
        Assert.Equal(new[] { "month", "life" }, (await purchases.GetPlansAsync())!.Select(p => p.Id));
        Assert.Equal("unavailable", (await purchases.StartCheckoutAsync("forever")).Error);

        var checkout = await purchases.StartCheckoutAsync("month");
        Assert.StartsWith(_store.Origin + "/pay/", checkout.Url);
        var steps = new List<string>();
        // The wait polls every 50 ms, so half a second without a payment leaves it still running.
        var waiting = purchases.WaitAndActivateAsync(checkout.PurchaseId!, new SyncProgress<string>(steps), default, TimeSpan.FromMilliseconds(50));
        await Task.Delay(500);
        Assert.False(waiting.IsCompleted);
        Assert.Contains("Waiting for the payment to go through…", steps);

        // Once the purchase is paid, the wait tries to activate, and the licence server's
        // not_found comes back joined to paid_not_activated.
        _store.MarkPaid(checkout.PurchaseId!);
        Assert.Equal("paid_not_activated:not_found", (await waiting).Reason);
        Assert.False(client.Status.Licensed);

        // Stopping a wait ends it.
        using var stop = new CancellationTokenSource();
        // Cancelling right after the start ends the wait with OperationCanceledException or a
        // subclass of it, which ThrowsAnyAsync accepts.
        var second = purchases.WaitAndActivateAsync((await purchases.StartCheckoutAsync("life")).PurchaseId!, null, stop.Token, TimeSpan.FromMilliseconds(50));
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second);
    }
}
