/*
 * Checks LauncherSettingsStore by writing through it and reading back, and by planting bad
 * contents in the settings file next to the test binaries. Settings are compared through their
 * JSON serialization, so every property is checked in one assertion.
 */
using System.Text.Json;
using Xunit;

namespace Fable2PubGames.Launcher.Tests;

public class LauncherSettingsStoreTests
{
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");

    [Fact]
    public void SaveThenLoadGivesBackTheSavedValues()
    {
        var saved = new LauncherSettings
        {
            Windowed = false,
            Width = 1920,
            Height = 1080,
            DetailedLogs = true,
            ReliableTextRendering = false,
            SyncFable2Saves = true,
            Fable2SavesPath = "/home/player/saves"
        };

        LauncherSettingsStore.Save(saved);

        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(LauncherSettingsStore.Load()));
    }

    [Theory]
    [InlineData("{ \"Width\": ")]
    [InlineData("null")]
    public void CorruptOrNullFileLoadsTheDefaults(string content)
    {
        File.WriteAllText(SettingsPath, content);

        Assert.Equal(JsonSerializer.Serialize(new LauncherSettings()), JsonSerializer.Serialize(LauncherSettingsStore.Load()));
    }
}
