using System.Text.Json;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover;

/// <summary>
/// The first page of each listing as last loaded, one JSON file a listing in the lists folder, so
/// a listing that can't be loaded shows what it had last time.
/// </summary>
public sealed class SavedLists(string folder, Action<string> log)
{
    /// <summary>Keeps <paramref name="cards"/> as the listing's first page.</summary>
    public void Save(string name, IReadOnlyList<DramaCard> cards)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(PathOf(name), JsonSerializer.Serialize(cards));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"Lists: {name} couldn't be saved: {ex.Message}");
        }
    }

    /// <summary>The listing's first page as last saved; null when there is none.</summary>
    public IReadOnlyList<DramaCard>? Load(string name)
    {
        try
        {
            return File.Exists(PathOf(name)) ? JsonSerializer.Deserialize<List<DramaCard>>(File.ReadAllText(PathOf(name))) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log($"Lists: {name} couldn't be read: {ex.Message}");
            return null;
        }
    }

    private string PathOf(string name) => Path.Combine(folder, string.Concat(name.Where(char.IsLetterOrDigit)) + ".json");
}
