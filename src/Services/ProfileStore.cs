using System.Text.Json;

namespace DaltaNex.Services;

/// <summary>The signed-in TikTok account as last read from the page.</summary>
public sealed class TikTokProfile
{
    /// <summary>Display name.</summary>
    public string Nickname { get; set; } = "";
    /// <summary>The @handle without the @.</summary>
    public string UniqueId { get; set; } = "";
    /// <summary>Avatar image URL; empty when unknown.</summary>
    public string AvatarUrl { get; set; } = "";
}

/// <summary>Keeps the last <see cref="TikTokProfile"/> in profile.json in the data folder.</summary>
public static class ProfileStore
{
    private static string FilePath => Path.Combine(CookieStore.DataDir, "profile.json");

    /// <summary>Stores the profile; a failed write keeps the previous one.</summary>
    public static void Save(TikTokProfile profile)
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(profile)); } catch { }
    }

    /// <summary>The stored profile, or null when none is stored or it can't be read.</summary>
    public static TikTokProfile? Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<TikTokProfile>(File.ReadAllText(FilePath));
        }
        catch { }
        return null;
    }

    /// <summary>Forgets the stored profile.</summary>
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
