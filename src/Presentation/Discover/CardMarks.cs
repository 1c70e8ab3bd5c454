using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Library;

namespace DaltaNex.Presentation.Discover;

/// <summary>The cards' marks from the Library (on this PC) and Downloads (queued).</summary>
public sealed class CardMarks : ICardMarks
{
    private readonly LibraryViewModel _library;
    private readonly DownloadsViewModel _downloads;

    /// <summary>Marks that change with <paramref name="library"/> and <paramref name="downloads"/>.</summary>
    public CardMarks(LibraryViewModel library, DownloadsViewModel downloads)
    {
        _library = library;
        _downloads = downloads;
        library.ItemsChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        downloads.QueueChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public bool IsQueued(string dramaId) => _downloads.IsQueued(dramaId);

    /// <inheritdoc/>
    public bool IsDownloaded(string dramaId) => _library.IsDownloaded(dramaId);
}
