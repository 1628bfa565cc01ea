/*
 * Runs LauncherForm as the main window on an STA thread.
 */
namespace Fable2PubGames.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm());
    }
}
