/*
 * Checks how the add-on picks its HUD language from the setting or the game locale, how it repairs
 * bad or outdated config values on load, and that unloading removes its patches and gives the HUD
 * back to the game.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace LastChance.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void FixedLanguageIgnoresGameLocale()
        {
            using var host = TestHost.Start(TestHost.Solo, "Language.Language=Deutsch");
            // Even 400 frames after the locale change, the fixed Deutsch setting wins; the hit and
            // 10 frames let the downed HUD draw.
            string status = host.Run("locale pt-BR", "frames 400", "hurt 150", "frames 10", "status");
            Assert.Equal("DU BIST AM BODEN", status.Line("hud DownedTitle"));
            Assert.Equal("[G]  AUFGEBEN", status.Line("hud GiveUpHint"));
        }

        [Fact]
        public void AutoFollowsGameLocaleWithinFiveSecondsAndFallsBackToEnglish()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // Auto mode must notice a locale change within 305 frames; the two later checks reuse
            // the player still downed from this hit.
            Assert.Equal("VOCÊ FOI NOCAUTEADO", host.Run("locale pt-BR", "frames 305", "hurt 150", "frames 10", "status").Line("hud DownedTitle"));
            Assert.Equal("DU BIST AM BODEN", host.Run("locale de", "frames 305", "status").Line("hud DownedTitle"));
            Assert.Equal("YOU ARE DOWN", host.Run("locale xx", "frames 305", "status").Line("hud DownedTitle"));
        }

        /// <summary>
        /// Underscore and hyphen forms both resolve, the region chooses between European and
        /// Brazilian Portuguese, and an English region gives English.
        /// </summary>
        [Theory]
        [InlineData("pt_PT", "ESTÁS CAÍDO")]
        [InlineData("pt-AO", "ESTÁS CAÍDO")]
        [InlineData("pt", "VOCÊ FOI NOCAUTEADO")]
        [InlineData("zh-TW", "你已倒地")]
        [InlineData("en-US", "YOU ARE DOWN")]
        public void LocaleCodesMapToLanguages(string locale, string title)
        {
            using var host = TestHost.Start(TestHost.Solo);
            Assert.Equal(title, host.Run($"locale {locale}", "frames 305", "hurt 150", "frames 10", "status").Line("hud DownedTitle"));
        }

        [Fact]
        public void MissingTextFallsBackToEnglish()
        {
            using var host = TestHost.Start("Language.Language=Español");
            // The Spanish texts have a downed title but no being-helped hint, so that one line
            // comes out in English.
            string status = host.Run("teammate", "mode multi", "frames 160", "hurt 150", "teammate-grab", "frames 30", "status");
            Assert.Equal("A TEAMMATE IS HELPING — TIMER PAUSED", status.Line("hud GiveUpHint"));
            Assert.Equal("ESTÁS HERIDO", status.Line("hud DownedTitle"));
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void StoredEnglishMigratesToAutoOnce()
        {
            string dir = TestHost.NewConfigDir("Language.Language=English");
            // This Start overload runs no warm-up frames; starting and disposing is enough to find
            // the file rewritten.
            TestHost.Start(dir, out string file).Dispose();
            string text = File.ReadAllText(file);
            Assert.Contains("Language = Auto", text);
            Assert.Contains("LanguageAutoMigrationComplete = true", text);
            // Once the migration flag is stored, an English setting written back by hand must
            // survive the next start.
            File.WriteAllText(file, text.Replace("Language = Auto", "Language = English"));
            TestHost.Start(dir, out _).Dispose();
            Assert.Contains("Language = English", File.ReadAllText(file));
        }

        [Fact]
        public void OutOfRangeValuesClampAndUnreadableOnesTakeTheDefault()
        {
            // 200 lies above the allowed range and abc cannot be parsed, so clamping and the
            // default are tested separately.
            string dir = TestHost.NewConfigDir(TestHost.Solo, "Gameplay.CountdownSeconds=200", "Gameplay.RevivedHealth=abc");
            using var host = TestHost.Start(dir, out string file);
            Assert.Contains("CountdownSeconds = 120", File.ReadAllText(file));
            Assert.Contains("RevivedHealth = 15", File.ReadAllText(file));
            // The two-argument Start skips the 40 warm-up frames, so they are run here; the timer
            // then shows the clamped 120.
            Assert.Equal("120", host.Run("frames 40", "hurt 150", "frames 2", "status").Line("hud DownedTimer"));
        }

        [Fact]
        public void UnknownLanguageBecomesAuto()
        {
            string dir = TestHost.NewConfigDir(TestHost.Solo, "Language.Language=Klingon");
            using var host = TestHost.Start(dir, out string file);
            Assert.Contains("Language = Auto", File.ReadAllText(file));
            Assert.Equal("DU BIST AM BODEN", host.Run("locale de", "frames 305", "hurt 150", "frames 10", "status").Line("hud DownedTitle"));
        }
    }

    public class UnloadTests
    {
        [Fact]
        public void UnloadRemovesPatchesAndRestoresGameHud()
        {
            using var host = TestHost.Start(TestHost.Solo);
            string status = host.Run("hurt 150", "frames 10", "unload", "frames 2", "status");
            Assert.Null(status.Line("hud DownedTitle"));
            Assert.Equal("40", status.Line("hud EnergyUI"));
            Assert.Empty(Harmony.GetPatchInfo(typeof(PlayerHealth).GetMethod(nameof(PlayerHealth.Hurt))).Owners);
            // With the Hurt patch gone, the same hit now kills the player.
            Assert.Equal("True", host.Run("hurt 150", "status").Line("dead"));
        }
    }
}
