using System.Text.Json;

namespace DraleTro.Launcher.Wheel;

/// <summary>
/// What the wheel screen remembers between runs, kept as JSON in
/// LocalApplicationData/DraleTro/wheel-settings.json.
/// </summary>
public sealed class WheelSettings
{
    /// <summary>Card key to whether the player left it open.</summary>
    public Dictionary<string, bool> ExpandedCards { get; set; } = [];

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleTro", "wheel-settings.json");

    /// <summary>A missing or unreadable file loads as empty settings.</summary>
    public static WheelSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<WheelSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Advisory only, as the bindings record is.
        }
    }
}
