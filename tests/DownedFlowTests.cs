/*
 * End-to-end tests run the add-on inside the host and read the status dump. They check that a
 * lethal hit or a direct kill downs the player instead of killing them. They cover what follows on
 * timeout, give-up, health packs and revive. They check the beeps, the red static and the red eyes
 * while downed. They also check that the game kills as usual when settings or the game mode close
 * the gate.
 */
using Xunit;

namespace LastChance.Tests
{
    public class DownedFlowTests
    {
        [Fact]
        public void LethalHurtDownsPlayerWithPanelAndHiddenGameHud()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // 150 damage exceeds the full 100 HP. The player is left at 0, alive and tumbling,
            // with the downed panel showing a 30 s timer and the game's own health and energy HUD
            // hidden.
            string status = host.Run("frames 30", "hurt 150", "frames 2", "status");
            Assert.Equal("0", status.Line("HP"));
            Assert.Equal("False", status.Line("dead"));
            Assert.Equal("True", status.Line("tumbling"));
            Assert.Equal("YOU ARE DOWN", status.Line("hud DownedTitle"));
            Assert.Equal("30", status.Line("hud DownedTimer"));
            Assert.Equal("REVIVE PROGRESS  0/50 HP", status.Line("hud DownedProgress"));
            Assert.Equal("[G]  GIVE UP", status.Line("hud GiveUpHint"));
            Assert.StartsWith("TIP:", status.Line("hud HealthPackTip"));
            Assert.Null(status.Line("hud HealthUI"));
            Assert.Null(status.Line("hud EnergyUI"));
            Assert.Equal("1", status.Line("hud HealthPackSlot"));
        }

        [Fact]
        public void DirectPlayerDeathWhileAliveDownsPlayer()
        {
            using var host = TestHost.Start(TestHost.Solo);
            string status = host.Run("frames 30", "kill", "frames 2", "status");
            Assert.Equal("0", status.Line("HP"));
            Assert.Equal("False", status.Line("dead"));
            Assert.Equal("YOU ARE DOWN", status.Line("hud DownedTitle"));
        }

        [Fact]
        public void CountdownExpiryRunsGameDeath()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // The 30 s countdown has not run out after 1790 frames but has after 1810, which fits
            // 60 frames per second; only then does the game's death run and its health HUD return
            // at 0.
            string status = host.Run("hurt 150", "frames 1790", "status");
            Assert.Equal("False", status.Line("dead"));
            status = host.Run("frames 20", "status");
            Assert.Equal("True", status.Line("dead"));
            Assert.Null(status.Line("hud DownedTitle"));
            Assert.Equal("0", status.Line("hud HealthUI"));
        }

        [Fact]
        public void GiveUpKeyRunsGameDeathAtOnce()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // Pressing G ends the downed state with the game's death on the next frame.
            string status = host.Run("hurt 150", "frames 5", "press G", "frames 1", "status");
            Assert.Equal("True", status.Line("dead"));
        }

        [Fact]
        public void HealthPacksCountAsProgressAndReviveAtTarget()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // A 25 HP heal while downed becomes 25/50 progress with HP still 0. A 0 HP heal adds
            // nothing, and the second 25 reaches 50 and revives at 15 HP.
            string status = host.Run("hurt 150", "frames 2", "heal 25", "frames 10", "status");
            Assert.Equal("REVIVE PROGRESS  25/50 HP", status.Line("hud DownedProgress"));
            Assert.Equal("0", status.Line("HP"));
            status = host.Run("heal 0", "frames 10", "status");
            Assert.Equal("REVIVE PROGRESS  25/50 HP", status.Line("hud DownedProgress"));
            Assert.Equal("0", status.Line("HP"));
            status = host.Run("heal 25", "frames 1", "status");
            Assert.Equal("15", status.Line("HP"));
        }

        [Fact]
        public void ReviveRestoresGroundedPoseWithProtectionAndGameHud()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // The player is lifted to y 5 before going down. Revive puts them back at the origin,
            // upright, with 3 s of invincibility, normal eyes and 40 energy.
            string status = host.Run("frames 60", "move 0 5 0", "hurt 150", "frames 2", "heal 50", "frames 1", "status");
            Assert.Equal("15", status.Line("HP"));
            Assert.Equal("False", status.Line("tumbling"));
            Assert.Equal("(0.00, 0.00, 0.00)", status.Line("position"));
            Assert.Equal("3.0s", status.Line("invincible"));
            Assert.Equal("None", status.Line("eyes"));
            Assert.Equal("REVIVED", status.Line("hud DownedTitle"));
            Assert.Equal("INVINCIBILITY: 3.0s", status.Line("hud ReviveProtectionTimer"));
            Assert.Equal("40", status.Line("hud EnergyUI"));
            // During protection, 50 damage is ignored; 120 frames take the timer from 3.0 s to 1.0
            // s, so the host runs 60 frames per second.
            status = host.Run("hurt 50", "frames 120", "status");
            Assert.Equal("15", status.Line("HP"));
            Assert.Null(status.Line("hud DownedTitle"));
            Assert.Equal("INVINCIBILITY: 1.0s", status.Line("hud ReviveProtectionTimer"));
            // 70 more frames pass the remaining 1 s, so protection is gone and 10 damage lands: 15
            // down to 5.
            status = host.Run("frames 70", "hurt 10", "status");
            Assert.Equal("5", status.Line("HP"));
            Assert.Null(status.Line("hud ReviveProtectionTimer"));
        }

        [Fact]
        public void UrgencyBeepsAndRedStaticGrowInFinalSeconds()
        {
            using var host = TestHost.Start(TestHost.Solo);
            host.Run("hurt 150", "frames 2");
            // The first AudioSource found serves as the beep source and is watched across the
            // loop.
            var hud = UnityEngine.GameObject.FindObjectOfType<UnityEngine.AudioSource>();
            bool beeped = false;
            float earlyAlpha = 0f, lateAlpha = 0f;
            for (int frame = 0; frame < 1780; frame++)
            {
                // The red static line carries its alpha as the second word. A missing line counts
                // as alpha 0, and the invariant culture makes the parse independent of the
                // machine's decimal separator.
                float alpha = float.Parse((host.Run("frames 1", "status").Line("hud red static") ?? "alpha 0").Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture);
                // Frames below 240 cover about the first 4 s after going down, where a beep must
                // occur. Frames from 1480 cover roughly the last 5 s of the 30 s countdown, where
                // the static must be more than 1.5 times stronger.
                if (frame < 240) { earlyAlpha = System.Math.Max(earlyAlpha, alpha); beeped |= hud.isPlaying; }
                if (frame >= 1480) lateAlpha = System.Math.Max(lateAlpha, alpha);
            }
            Assert.True(beeped);
            Assert.True(lateAlpha > earlyAlpha * 1.5f, $"{earlyAlpha} -> {lateAlpha}");
            // The beep volume must be above 0.25 near the end of the countdown.
            Assert.True(hud.volume > 0.25f);
        }

        [Fact]
        public void RedEyesStayOnWhileDownedThroughRefreshes()
        {
            using var host = TestHost.Start(TestHost.Solo);
            Assert.Equal("Red", host.Run("hurt 150", "frames 2", "status").Line("eyes"));
            // The red eyes must last through 600 more frames, 10 s, while downed.
            Assert.Equal("Red", host.Run("frames 600", "status").Line("eyes"));
        }

        /// <summary>
        /// Each row closes the gate in one way: single-player off, menu or shop mode under the
        /// TestHost.Solo setting, or the whole add-on off. A lethal hit then kills as the game
        /// normally would.
        /// </summary>
        [Theory]
        [InlineData("General.EnableInSinglePlayer=false", "solo")]
        [InlineData(TestHost.Solo, "menu")]
        [InlineData(TestHost.Solo, "shop")]
        [InlineData("General.EnableMod=false", "solo")]
        public void ClosedGateLetsTheGameKill(string setting, string mode)
        {
            using var host = TestHost.Start(setting);
            string status = host.Run($"mode {mode}", "frames 2", "hurt 150", "frames 2", "status");
            Assert.Equal("True", status.Line("dead"));
            Assert.Null(status.Line("hud DownedTitle"));
        }

        [Fact]
        public void ShopDownsOnlyWithEnableInShop()
        {
            // With EnableInShop set, shop mode downs the player instead of letting them die,
            // unlike the shop row of the theory above.
            using var host = TestHost.Start("General.EnableInShop=true");
            string status = host.Run("mode shop", "hurt 150", "frames 2", "status");
            Assert.Equal("False", status.Line("dead"));
            Assert.Equal("YOU ARE DOWN", status.Line("hud DownedTitle"));
        }
    }
}
