// Starts the karaoke program on the stand-in engine: the data folder is "karaoke-data" in the current folder (or the
// first argument); typed commands are read from the input (help lists them) while the frames run in real time.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

static class Launcher
{
    static void Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : "karaoke-data";
        var host = Host.Start(folder, Console.Error);
        Console.WriteLine($"Караоке запущено, данные в {Path.GetFullPath(folder)}. help — список команд, quit — выход.");
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        Console.Write("> ");
        while (!host.quit)
        {
            if (lines.TryTake(out var line, 0))
            {
                string answer = host.Run(line);
                if (answer.Length > 0) Console.WriteLine(answer);
                if (!host.quit) Console.Write("> ");
            }
            else if (lines.IsCompleted) host.Quit();
            else host.Step();
        }
    }
}
