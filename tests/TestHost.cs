// Starts the example's host on a fresh config folder, with chosen settings written before load.
using System;
using System.IO;
using System.Linq;
using LastChance.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LastChance.Tests
{
    internal static class TestHost
    {
        internal const string ConfigName = "LastChance.LastChance.cfg";
        internal const string Solo = "General.EnableInSinglePlayer=true";

        /// <summary>
        /// Settings are "Section.Key=Value". The scene first runs 40 frames, as a game runs before
        /// any hit; the add-on's HUD throttles, static across hosts, then have passed.
        /// </summary>
        internal static Host Start(params string[] settings)
        {
            Host host = Start(NewConfigDir(settings), out _);
            host.RunFrames(40);
            return host;
        }

        internal static Host Start(string configDir, out string configFile)
        {
            configFile = Path.Combine(configDir, ConfigName);
            return new Host(configDir);
        }

        internal static string NewConfigDir(params string[] settings)
        {
            string dir = Path.Combine(Path.GetTempPath(), "lastchance-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (settings.Length > 0)
                File.WriteAllLines(Path.Combine(dir, ConfigName), settings.Select(s => s.Split('=', 2)).GroupBy(s => s[0].Split('.')[0])
                    .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(s => $"{s[0].Split('.')[1]} = {s[1]}"))));
            return dir;
        }

        /// <summary>Runs the commands and returns the output of the last one.</summary>
        internal static string Run(this Host host, params string[] commands)
        {
            string output = string.Empty;
            foreach (string command in commands) output = host.Execute(command);
            return output;
        }

        internal static string Status(this Host host) => host.Execute("status");
    }
}

namespace LastChance.Tests
{
    internal static class StatusText
    {
        /// <summary>The value of the status line "name: value", or null when absent.</summary>
        internal static string Line(this string status, string name) =>
            status.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(name + ": ", StringComparison.Ordinal))
                .Select(l => l.Substring(name.Length + 2)).FirstOrDefault();
    }
}
