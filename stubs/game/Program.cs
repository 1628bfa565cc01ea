// Stand-in for the game, which can't be had here: it shows and logs the arguments the launcher
// passes, then exits.
var arguments = string.Join(" ", args);
Console.WriteLine(arguments);
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "game-arguments.log"), arguments + Environment.NewLine);

// In a terminal it runs until Enter, so saves can be changed by hand meanwhile.
if (!Console.IsInputRedirected)
{
    Console.WriteLine("Press Enter to exit.");
    Console.ReadLine();
}
