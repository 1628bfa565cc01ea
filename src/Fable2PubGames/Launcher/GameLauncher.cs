/*
 * Starts the game executable beside the launcher with command-line flags built from the settings,
 * and blocks until it exits. When save sync is on, it calls the Fable 2 save sync once before the
 * start and once after the exit, both against the saves folder beside the launcher.
 */
using System.Diagnostics;

namespace Fable2PubGames.Launcher;

internal static class GameLauncher
{
    private static string GamePath => Path.Combine(AppContext.BaseDirectory, "Fable2PubGames.exe");

    /// <summary>
    /// The game's own saves root, beside the launcher.
    /// </summary>
    private static string SavesRoot => Path.Combine(AppContext.BaseDirectory, "saves");

    /// <summary>
    /// Blocks until the game exits. Both results are null when save sync is off.
    /// </summary>
    public static (SaveSyncResult? BeforeLaunch, SaveSyncResult? AfterExit) Launch(LauncherSettings settings)
    {
        var beforeLaunch = settings.SyncFable2Saves
            ? Fable2SaveSync.PrepareForLaunch(settings.Fable2SavesPath, SavesRoot)
            : null;

        // The windowed flag is put in front and the other flags are appended, so settings of
        // 800×600, windowed and detailed logs give "--windowed --width 800 --height 600
        // --detailed-logs".
        var arguments = $"--width {settings.Width} --height {settings.Height}";
        if (settings.Windowed)
            arguments = "--windowed " + arguments;
        if (settings.DetailedLogs)
            arguments += " --detailed-logs";
        if (settings.ReliableTextRendering)
            arguments += " --reliable-text-rendering";

        // Waiting here keeps the after-exit sync from running while the game is still writing its
        // saves.
        using (var game = Process.Start(new ProcessStartInfo(GamePath, arguments) { UseShellExecute = false })!)
            game.WaitForExit();

        var afterExit = settings.SyncFable2Saves
            ? Fable2SaveSync.SyncAfterExit(settings.Fable2SavesPath, SavesRoot)
            : null;

        return (beforeLaunch, afterExit);
    }
}
