using System;
using YggdrasilExchange;

// dotnet run --project example -- <folder> [--world NAME] [--character NAME]
// Reads the player's actions from standard input, one a line, and prints what the game shows.
if (args.Length < 1) { Console.Error.WriteLine("usage: Example <folder> [--world NAME] [--character NAME]"); return 2; }
string world = "Midgard", character = "Ragnar";
for (int i = 1; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--world") world = args[i + 1];
    else if (args[i] == "--character") character = args[i + 1];
}

var host = new Host(args[0], world, character);
host.Enter();
Console.WriteLine("World " + world + ", character " + character + ". Type 'quit' to save and leave.");
string line;
while (host.Running && (line = Console.ReadLine()) != null)
{
    string shown = host.Do(line);
    if (shown != "") Console.WriteLine(shown.TrimEnd());
}
host.Quit();
return 0;
