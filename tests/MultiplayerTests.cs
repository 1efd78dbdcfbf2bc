/*
 * Covers multiplayer rules: the gate that enables the add-on only when teammates advertise a
 * matching version through Photon custom properties, the timer pause while a teammate grabs the
 * downed player, and health moved between players by a published help intent and applied by the
 * master client.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Xunit;

namespace LastChance.Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// Takes the third space-separated word of the progress line and the number before its
        /// slash, so "a b 20/50" gives 20.
        /// </summary>
        private static int Progress(string status) => int.Parse(status.Line("hud DownedProgress").Split(' ', System.StringSplitOptions.RemoveEmptyEntries)[2].Split('/')[0]);

        [Fact]
        public void ModdedTeammateOpensGateAndRedEyesGoToOthers()
        {
            using var host = TestHost.Start();
            string status = host.Run("teammate", "mode multi", "frames 160", "hurt 150", "frames 2", "status");
            Assert.Equal("False", status.Line("dead"));
            Assert.Equal("YOU ARE DOWN", status.Line("hud DownedTitle"));
            Assert.Equal("LastChance.Version=0.2.20", status.Line("properties Local"));
            Assert.Contains("rpc sent: EyeMaterialOverrideRPC -> Others", status);
        }

        [Fact]
        public void UnmoddedTeammateKeepsGateClosedAfterTheWait()
        {
            using var host = TestHost.Start();
            // After 400 frames with no advertisement the gate stays closed and the hit kills, as
            // in the unmodded game.
            string status = host.Run("teammate unmodded", "mode multi", "frames 400", "hurt 150", "frames 2", "status");
            Assert.Equal("True", status.Line("dead"));
        }

        [Fact]
        public void LateAdvertisementWithinTheWaitOpensGate()
        {
            using var host = TestHost.Start();
            host.Run("teammate unmodded", "mode multi", "frames 60");
            // Advertising the matching version at frame 60 of the wait is enough to open the gate.
            host.Teammate.photonView.Owner.SetCustomProperties(new Hashtable { ["LastChance.Version"] = "0.2.20" });
            string status = host.Run("frames 200", "hurt 150", "frames 2", "status");
            Assert.Equal("False", status.Line("dead"));
        }

        [Fact]
        public void OtherVersionCountsAsMismatch()
        {
            using var host = TestHost.Start();
            host.Run("teammate unmodded", "mode multi");
            // A different version string counts the same as no advertisement.
            host.Teammate.photonView.Owner.SetCustomProperties(new Hashtable { ["LastChance.Version"] = "0.2.19" });
            Assert.Equal("True", host.Run("frames 400", "hurt 150", "frames 2", "status").Line("dead"));
        }

        [Fact]
        public void UnmoddedLobbyAllowedWhenCheckIsOff()
        {
            using var host = TestHost.Start("General.DisableOnUnmoddedLobby=false");
            Assert.Equal("False", host.Run("teammate unmodded", "mode multi", "frames 10", "hurt 150", "frames 2", "status").Line("dead"));
        }

        [Fact]
        public void TeammateGrabPausesCountdownAndShowsBeingHelped()
        {
            using var host = TestHost.Start();
            // 600 frames of plain grabbing leave the 30-second timer untouched and move no health.
            string status = host.Run("teammate", "mode multi", "frames 160", "hurt 150", "teammate-grab", "frames 600", "status");
            Assert.Equal("30", status.Line("hud DownedTimer"));
            Assert.Equal("A TEAMMATE IS HELPING — TIMER PAUSED", status.Line("hud GiveUpHint"));
            Assert.Equal(0, Progress(status));
            Assert.Equal("[G]  GIVE UP", host.Run("teammate-grab off", "frames 60", "status").Line("hud GiveUpHint"));
        }

        [Fact]
        public void TeammateIntentMovesTenHpASecondUntilRevive()
        {
            using var host = TestHost.Start();
            // The hold variant publishes a help intent; after 75 frames 20 HP have moved, taking
            // the teammate from 100 to 80.
            host.Run("teammate", "mode multi", "frames 160", "hurt 150", "teammate-grab hold", "frames 75");
            string status = host.Status();
            Assert.Equal(20, Progress(status));
            Assert.Equal("80", status.Line("teammate HP"));
            // 240 more frames reach the 50 HP goal: the teammate ends at 50 and the downed player
            // is revived at 15 HP, the default RevivedHealth.
            status = host.Run("frames 240", "status");
            Assert.Equal("15", status.Line("HP"));
            Assert.Equal("50", status.Line("teammate HP"));
        }

        [Fact]
        public void ExpiredTeammateIntentGivesNothing()
        {
            using var host = TestHost.Start();
            host.Run("teammate", "mode multi", "frames 160", "hurt 150", "teammate-grab");
            // The intent names view 1001 but expired 0.1 s before the current network time, so it
            // must move nothing.
            host.Teammate.photonView.Owner.SetCustomProperties(new Hashtable { ["LastChance.HelpTargetViewId"] = 1001, ["LastChance.HelpUntil"] = PhotonNetwork.Time - 0.1 });
            Assert.Equal(0, Progress(host.Run("frames 120", "status")));
        }

        [Fact]
        public void OnlyTheMasterClientTransfers()
        {
            using var host = TestHost.Start();
            host.Run("teammate", "mode multi");
            // Giving the master role to actor 2 leaves the local client unable to apply transfers.
            PhotonNetwork.CurrentRoom.MasterClientId = 2;
            Assert.Equal(0, Progress(host.Run("frames 160", "hurt 150", "teammate-grab hold", "frames 120", "status")));
        }

        [Fact]
        public void LocalHelperPublishesIntentAndGivesTenHpAsMaster()
        {
            using var host = TestHost.Start();
            string status = host.Run("teammate", "mode multi", "frames 160", "teammate-down", "grab", "frames 40", "status");
            Assert.Equal("AJUDANDO COLEGA", status.Line("hud HelperTitle"));
            Assert.Equal("SUA VIDA: 100 HP  |  A AJUDA USA SUA PRÓPRIA VIDA", status.Line("hud HelperHint"));
            status = host.Run("hold R", "frames 30", "status");
            // Holding R publishes the teammate's view id 2001 and sends one HealOtherRPC, so 10 HP
            // move (100 to 90) and progress reads 10/50.
            Assert.Contains("LastChance.HelpTargetViewId=2001", status.Line("properties Local"));
            Assert.Contains("rpc sent: HealOtherRPC -> Teammate x1", status);
            Assert.Equal("90", status.Line("HP"));
            Assert.Equal("10/50", status.Line("teammate revive progress"));
            Assert.Equal("TRANSFERINDO 10 HP POR SEGUNDO  |  SUA VIDA: 90 HP", status.Line("hud HelperHint"));
            status = host.Run("release R", "frames 20", "status");
            // Releasing R clears the intent by writing view id 0.
            Assert.Contains("LastChance.HelpTargetViewId=0", status.Line("properties Local"));
        }

        [Fact]
        public void LocalHelperStopsGivingAtTenHp()
        {
            using var host = TestHost.Start();
            // hurt 80 leaves 20 HP; one 10 HP transfer brings it to 10, and giving stops there for
            // the rest of the 300 frames.
            string status = host.Run("teammate", "mode multi", "frames 160", "teammate-down", "grab", "hurt 80", "hold R", "frames 300", "status");
            Assert.Equal("10", status.Line("HP"));
            Assert.Equal("10/50", status.Line("teammate revive progress"));
        }
    }
}
