/*
 * These tests run the real launch from start to end with sync on and with sync off. Each test
 * checks three things: whether the hero file was mirrored under the launcher's saves folder, the
 * last line the game appended to game-arguments.log, and the sync results.
 */
using Xunit;

// Under Mono, test classes run in parallel now and then miss the launcher's dllmap for DestroyIcon
// (EntryPointNotFoundException), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fable2PubGames.Launcher.Tests;

public class GameLauncherTests
{
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "game-arguments.log");

    /// <summary>
    /// A saves root with one hero under a new xuid, so earlier runs can't satisfy the checks.
    /// </summary>
    private static (string SavesRoot, string MirroredBridge) MakeHero()
    {
        var savesRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var xuid = Path.GetRandomFileName();
        // The hero sits at xuid/4D5307F1/hero1. The mirrored path is the same relative path under
        // the launcher's own saves folder.
        var heroFolder = Path.Combine(savesRoot, xuid, "4D5307F1", "hero1");
        Directory.CreateDirectory(heroFolder);
        File.WriteAllText(Path.Combine(heroFolder, "Fable2PubInfo.xml"), "<FablePubCharacter />");
        return (savesRoot, Path.Combine(AppContext.BaseDirectory, "saves", xuid, "4D5307F1", "hero1", "Fable2PubInfo.xml"));
    }

    [Fact]
    public void LaunchWithSyncMirrorsTheHeroesAndPassesTheSettings()
    {
        var (savesRoot, mirroredBridge) = MakeHero();
        var settings = new LauncherSettings
        {
            Width = 800,
            Height = 600,
            DetailedLogs = true,
            ReliableTextRendering = false,
            SyncFable2Saves = true,
            Fable2SavesPath = savesRoot
        };

        var (beforeLaunch, afterExit) = GameLauncher.Launch(settings);

        Assert.True(File.Exists(mirroredBridge));
        // Windowed is never set here, yet "--windowed" appears, so it defaults to true. Because
        // ReliableTextRendering is false, its flag is left out.
        Assert.Equal("--windowed --width 800 --height 600 --detailed-logs", File.ReadAllLines(LogPath).Last());
        // Both sync passes return the same result for the single hero.
        Assert.Equal(new SaveSyncResult(1, 0, 0), beforeLaunch);
        Assert.Equal(new SaveSyncResult(1, 0, 0), afterExit);
    }

    [Fact]
    public void LaunchWithoutSyncMirrorsNothing()
    {
        var (savesRoot, mirroredBridge) = MakeHero();
        // Only Windowed is overridden here. The logged line shows the defaults: 1280×720, reliable
        // text rendering on, detailed logs off and sync off.
        var settings = new LauncherSettings { Windowed = false, Fable2SavesPath = savesRoot };

        var (beforeLaunch, afterExit) = GameLauncher.Launch(settings);

        // The xuid is new, so an earlier run cannot have left this file behind. Its absence
        // therefore shows that no sync ran.
        Assert.False(File.Exists(mirroredBridge));
        Assert.Equal("--width 1280 --height 720 --reliable-text-rendering", File.ReadAllLines(LogPath).Last());
        Assert.Null(beforeLaunch);
        Assert.Null(afterExit);
    }
}
