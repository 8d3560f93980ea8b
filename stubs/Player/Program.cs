// Host stand-in: runs the game as the Unity player would, with the console for screen and input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine.StandIn;

namespace Player
{
    public static class Program
    {
        // dotnet run --project stubs/Player -- [--data DIR] [--seed N] [--quiet]
        public static int Main(string[] args)
        {
            string dataDir = "data";
            int? seed = null;
            bool quiet = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data" when i + 1 < args.Length: dataDir = args[++i]; break;
                    case "--seed" when i + 1 < args.Length && int.TryParse(args[i + 1], out var s): seed = s; i++; break;
                    case "--quiet": quiet = true; break;
                    default:
                        Console.Error.WriteLine("usage: Player [--data DIR] [--seed N] [--quiet]");
                        return 2;
                }
            }

            Host.PrintLogs = !quiet;
            PlayerHost host;
            try { host = PlayerHost.Start(Path.GetFullPath(dataDir), 0f, seed); }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                return 1;
            }

            // Standard input is read on its own thread; the main thread runs the frames.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();
            bool echo = Console.IsInputRedirected;

            while (!host.Ended)
            {
                if (lines.TryTake(out var line))
                {
                    if (echo && line.Trim().Length > 0) Console.WriteLine("> " + line);
                    string output = host.Execute(line);
                    if (output.Length > 0) Console.WriteLine(output);
                    continue;
                }
                if (lines.IsCompleted) break;
                try { Host.Frame(); }
                catch (Exception e) { Console.WriteLine($"error: {e.GetType().Name}: {e.Message}"); }
            }
            Host.Quit();
            return 0;
        }
    }
}
