using System.Collections.Concurrent;
using DaltaNex.Presentation;

namespace DaltaNex.Tests;

/// <summary>A thread with a context that runs posted work one at a time, as a UI thread does.</summary>
internal sealed class UiThread : SynchronizationContext, IUiDispatcher, IDisposable
{
    private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = new();
    public Thread Thread { get; }

    public UiThread()
    {
        Thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (work, state) in _queue.GetConsumingEnumerable()) work(state);
        }) { IsBackground = true };
        Thread.Start();
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        if (!_queue.IsAddingCompleted) _queue.Add((d, state));
    }

    public void Post(Action action) => Post(_ => action(), null);

    /// <summary>Runs <paramref name="work"/> on this thread, and then what it posted meanwhile.</summary>
    public Task Run(Func<Task> work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ =>
        {
            try { await work(); Post(_ => done.SetResult(), null); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }

    /// <summary>Reads <paramref name="read"/> on this thread.</summary>
    public Task<T> Get<T>(Func<T> read)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { done.SetResult(read()); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }

    /// <summary>Waits until <paramref name="done"/> holds when read on this thread.</summary>
    public async Task Until(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Get(done))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The app didn't get there in time.");
            await Task.Delay(50);
        }
    }

    public void Dispose() => _queue.CompleteAdding();
}
