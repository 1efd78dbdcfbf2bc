// The start: loads the add-on into the stand-in game as the loader does, then runs the game's
// frames from commands typed one a line on standard input.
using System;
using System.IO;

namespace LastChance.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string configDir = Path.Combine(Environment.CurrentDirectory, "config");
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--config") configDir = Path.GetFullPath(args[i + 1]);

            using var host = new Host(configDir);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string output = host.Execute(line);
                if (output == null) break;
                if (output.Length > 0) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
