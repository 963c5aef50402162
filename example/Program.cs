// Starts the example: `host` or `join`, with --port N; typed lines go to the game until `quit`.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

// Exit codes: 2 for bad usage, 1 if the session can't start, 0 after quit.
if (args.Length == 0 || args[0] != "host" && args[0] != "join")
{
    Console.Error.WriteLine("usage: host|join [--port N]");
    return 2;
}
int at = Array.IndexOf(args, "--port");
// Port 7777 unless --port is followed by a value; a value that isn't a number from 0 to 65535
// throws.
ushort port = at >= 0 && at + 1 < args.Length ? ushort.Parse(args[at + 1]) : (ushort)7777;

Game.Load();
if (!Game.Start(args[0], port))
{
    Console.Error.WriteLine($"Couldn't {args[0]} on port {port}");
    return 1;
}

var lines = new BlockingCollection<string>();
// Reads input on its own thread so frames keep running; end of input sends quit.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.Add("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
for (long frame = 0; ; frame++)
{
    while (lines.TryTake(out string line))
        if (!Game.Do(line)) return 0;
    Game.Frame();
    // Sleeps until frame+1 is due at 60 fps; a late frame doesn't wait.
    int wait = (int)((frame + 1) * 1000 / 60 - clock.ElapsedMilliseconds);
    if (wait > 0) Thread.Sleep(wait);
}
