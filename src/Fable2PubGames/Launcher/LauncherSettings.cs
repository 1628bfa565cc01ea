/*
 * Persists launcher options as indented JSON in launcher-settings.json beside the executable; Load
 * falls back to defaults on a missing, null or unreadable file, while Save lets write errors
 * propagate.
 */
using System.Text.Json;

namespace Fable2PubGames.Launcher;

internal sealed class LauncherSettings
{
    /// <summary>
    /// Defaults apply when the file omits a property, since deserialization starts from these
    /// initializers.
    /// </summary>
    public bool Windowed { get; set; } = true;

    public int Width { get; set; } = 1280;

    public int Height { get; set; } = 720;

    public bool DetailedLogs { get; set; }

    public bool ReliableTextRendering { get; set; } = true;

    public bool SyncFable2Saves { get; set; }

    public string Fable2SavesPath { get; set; } = string.Empty;
}

internal static class LauncherSettingsStore
{
    private static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return new LauncherSettings();

            var json = File.ReadAllText(SettingsPath);
            // A file holding only the JSON literal null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();
        }
        catch
        {
            return new LauncherSettings();
        }
    }

    public static void Save(LauncherSettings settings)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, options));
    }
}
