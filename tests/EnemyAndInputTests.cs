/*
 * Checks, through the example host's text commands and the status report they return, that a
 * downed player drops out of enemy targeting, vision and range queries and cannot move, and that
 * healing restores all of this. Each test starts a fresh host and reads single "name: value" lines
 * from the last output.
 */
using UnityEngine;
using Xunit;

namespace LastChance.Tests
{
    public class EnemyAndInputTests
    {
        [Fact]
        public void EnemyDropsAndIgnoresDownedPlayerUntilRevive()
        {
            using var host = TestHost.Start(TestHost.Solo);
            Assert.Equal("Local", host.Run("enemy", "frames 30", "status").Line("enemy target"));
            // Hurting by 150 downs the player, and 30 frames give the enemy time to pick its
            // target again.
            string status = host.Run("hurt 150", "frames 30", "status");
            Assert.Equal("none", status.Line("enemy target"));
            Assert.Equal("triggered False, count 0", status.Line("enemy vision of player"));
            Assert.Equal("False", status.Line("enemy sees player on screen"));
            Assert.DoesNotContain(host.Local, SemiFunc.PlayerGetAllPlayerAvatarWithinRange(100f, Vector3.zero));
            // Calling SetChaseTarget directly checks that even an explicit request cannot aim the
            // enemy at a downed player.
            host.Enemy.SetChaseTarget(host.Local);
            Assert.Null(host.Enemy.TargetPlayerAvatar);
            status = host.Run("heal 50", "frames 30", "status");
            Assert.Equal("Local", status.Line("enemy target"));
            Assert.Equal("True", status.Line("enemy sees player on screen"));
        }

        [Fact]
        public void DownedPlayerCannotWalkStepOrStandUp()
        {
            using var host = TestHost.Start(TestHost.Solo);
            string status = host.Run("hurt 150", "hold W", "frames 60", "press Space", "frames 1", "status");
            Assert.Equal("0 0; vector (0.00, 0.00)", status.Line("movement axes"));
            Assert.Equal("0", status.Line("footsteps"));
            Assert.Equal("(0.00, 0.00, 0.00)", status.Line("position"));
            Assert.Equal("True", status.Line("tumbling"));
            // W was never released, so once the heal revives the player the held key shows up as
            // forward input and movement resumes.
            status = host.Run("heal 50", "frames 60", "status");
            Assert.Equal("0 1; vector (0.00, 1.00)", status.Line("movement axes"));
            Assert.NotEqual("0", status.Line("footsteps"));
            Assert.NotEqual("(0.00, 0.00, 0.00)", status.Line("position"));
        }

        [Fact]
        public void DownedTeammateReplicaIsIgnoredAndSilent()
        {
            using var host = TestHost.Start();
            // Without the solo setting the host runs in multiplayer, and the teammate is a replica
            // downed by the teammate-down command.
            host.Run("teammate", "mode multi", "enemy", "teammate-down", "frames 30");
            Assert.DoesNotContain(host.Teammate, SemiFunc.PlayerGetAllPlayerAvatarWithinRange(100f, Vector3.zero));
            Assert.False(host.Enemy.GetComponent<EnemyOnScreen>().GetOnScreen(host.Teammate));
            host.Enemy.SetChaseTarget(host.Teammate);
            Assert.Equal(host.Local, host.Enemy.TargetPlayerAvatar);
            host.Teammate.Footstep();
            Assert.Equal(0, host.Teammate.footsteps);
            Assert.Equal("0 1; vector (0.00, 1.00)", host.Run("hold W", "frames 1", "status").Line("movement axes"));
        }

        [Fact]
        public void ReplicaAnswerIsKeptForThreeTenthsOfASecond()
        {
            using var host = TestHost.Start();
            host.Run("teammate", "mode multi", "enemy", "teammate-down", "frames 1");
            var onScreen = host.Enemy.GetComponent<EnemyOnScreen>();
            Assert.False(onScreen.GetOnScreen(host.Teammate));
            // Health is changed directly on the replica, so the next check shows whether the
            // earlier false answer is kept.
            host.Teammate.playerHealth.health = 50;
            host.Run("frames 12");
            Assert.False(onScreen.GetOnScreen(host.Teammate));
            // At the 60 frames per second implied by the five-second locale test, 12 frames (0.2
            // s) still get the kept answer and 20 frames (about 0.33 s) pass the 0.3 s hold.
            host.Run("frames 8");
            Assert.True(onScreen.GetOnScreen(host.Teammate));
        }
    }
}
