using System;
using System.Collections.Concurrent;
using System.Threading;
using YggdrasilExchange;

// dotnet run --project example -- <folder> [--world NAME] [--character NAME] [--listen PORT | --connect ADDRESS:PORT]
// Reads the player's actions from standard input, one a line, and prints what the game shows.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Example <folder> [--world NAME] [--character NAME] [--listen PORT | --connect ADDRESS:PORT]");
    return 2;
}
string world = "Midgard", character = "Ragnar", connect = null;
int listen = -1;
for (int i = 1; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--world") world = args[i + 1];
    else if (args[i] == "--character") character = args[i + 1];
    else if (args[i] == "--listen") listen = int.Parse(args[i + 1]);
    else if (args[i] == "--connect") connect = args[i + 1];
}

var host = new Host(args[0], world, character);
if (connect != null)
{
    int colon = connect.LastIndexOf(':');
    if (!host.Join(connect.Substring(0, colon), int.Parse(connect.Substring(colon + 1))))
    {
        Console.Error.WriteLine("No host answered at " + connect + ".");
        return 1;
    }
    Console.WriteLine("Joined " + ZNet.instance.GetWorldName() + " as " + character + ".");
}
else
{
    host.Enter();
    if (listen >= 0)
    {
        ZNet.instance.Listen(listen);
        Console.WriteLine("Hosting on port " + ZNet.instance.GetListenPort() + ".");
    }
    Console.WriteLine("World " + world + ", character " + character + ". Type 'quit' to save and leave.");
}
// Lines are read aside, so that between actions the network is still served while world time
// stands still. The prompt tells whoever types (or a program driving this one) that the last
// action is done.
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string l;
    while ((l = Console.ReadLine()) != null) lines.Add(l);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
Prompt();
while (host.Running && !lines.IsCompleted)
{
    if (!lines.TryTake(out var line, 50)) { ZNet.instance?.Poll(); continue; }
    string shown = host.Do(line);
    if (shown != "") Console.WriteLine(shown.TrimEnd());
    Prompt();
}
host.Quit();
return 0;

static void Prompt() { Console.Write("> "); Console.Out.Flush(); }
