/*
 * Checks that loading the plugin into an empty config folder logs its load line, writes default
 * settings and registers its Harmony patch on PlayerHealth.Hurt.
 */
using System;
using System.IO;
using HarmonyLib;
using Xunit;

namespace LastChance.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoaderStartsPluginWithDefaultConfigAndPatches()
        {
            string dir = TestHost.NewConfigDir();
            // Console output is captured to read the load message and restored in finally so later
            // tests print normally.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                using var host = TestHost.Start(dir, out string configFile);
                Assert.Contains("LastChance.LastChance v0.2.20 loaded.", log.ToString());
                Assert.Contains("CountdownSeconds = 30", File.ReadAllText(configFile));
                Patches patches = Harmony.GetPatchInfo(typeof(PlayerHealth).GetMethod(nameof(PlayerHealth.Hurt)));
                Assert.Contains("LastChance.LastChance", patches.Owners);
            }
            finally { Console.SetOut(console); }
        }
    }
}
