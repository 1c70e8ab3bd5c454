using Microsoft.UI.Dispatching;
using DaltaNex.Presentation;

namespace DaltaNex.App.Platform;

/// <summary>The window's thread, for view models and the engine that must touch the UI.</summary>
public sealed class DispatcherQueueUiDispatcher(DispatcherQueue queue) : IUiDispatcher
{
    /// <inheritdoc/>
    public void Post(Action action) => queue.TryEnqueue(() => action());
}
