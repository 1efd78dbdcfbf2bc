/*
 * Unit tests pin down DownedSession and DownedSessionRegistry from their results alone. A session
 * counts down, can hold one pause at a time and fills toward a required HP from donations and
 * health-pack contributions. It ends as Expired, Revived or GaveUp. The registry keys sessions by
 * string id and refuses blank ids and self-donation. It keeps an ended session until Remove, so a
 * restart under the same id has to remove the old one first.
 */
using System;
using LastChance.Core;
using Xunit;

namespace LastChance.Tests
{
    public class DownedSessionTests
    {
        [Fact]
        public void CountdownExpiresAtZeroAndThenIgnoresCalls()
        {
            // The arguments are the countdown seconds, the HP that must be transferred and the
            // health on revive, in the order the ParamName checks in the constructor test confirm.
            var session = new DownedSession(2f, 50f, 15f);
            session.Advance(1.5f);
            Assert.Equal(0.5f, session.SecondsRemaining, 3);
            // A NaN or a negative step must leave the clock alone, so 0.5 s stays 0.5 s.
            session.Advance(float.NaN);
            session.Advance(-1f);
            Assert.Equal(0.5f, session.SecondsRemaining, 3);
            // Stepping 1 s past the remaining 0.5 s clamps the clock at 0 rather than -0.5 and
            // expires the session; after that, packs, give-ups and donations all do nothing.
            session.Advance(1f);
            Assert.Equal(DownedState.Expired, session.State);
            Assert.Equal(0f, session.SecondsRemaining);
            Assert.False(session.AddHealthPackContribution(10f));
            Assert.False(session.GiveUp());
            Assert.Equal(0f, session.TryDonate(100f, 1f, 10f, 0f).AmountTaken);
        }

        [Fact]
        public void PauseIsUsedBeforeCountdownAndDoesNotStack()
        {
            var session = new DownedSession(10f, 50f, 15f);
            // The shorter second pause neither adds to nor replaces the first. With 1.5 s of
            // pause, Advance(1) leaves 10; Advance(2) then spends the last 0.5 s of pause and
            // counts 1.5 s, giving 8.5.
            session.PauseCountdownFor(1.5f);
            session.PauseCountdownFor(1f);
            Assert.True(session.IsCountdownPaused);
            session.Advance(1f);
            Assert.Equal(10f, session.SecondsRemaining, 3);
            session.Advance(2f);
            Assert.Equal(8.5f, session.SecondsRemaining, 3);
            Assert.False(session.IsCountdownPaused);
        }

        [Fact]
        public void DonationTakesSmallestOfRateReserveAndRemaining()
        {
            var session = new DownedSession(30f, 30f, 15f);
            // By these numbers the allowance is the second argument times the third (0.1 × 10 =
            // 1). The donor's health is the first argument, and the fourth is a floor it must not
            // fall below: 25 - 1 = 24.
            DonationResult byRate = session.TryDonate(25f, 0.1f, 10f, 20f);
            Assert.Equal(1f, byRate.AmountTaken, 3);
            Assert.Equal(24f, byRate.DonorHealthAfter, 3);
            // The rate allows 10, but a donor at 23 may only drop to 20, so 3 is taken; a donor
            // already at 20 gives nothing.
            DonationResult byReserve = session.TryDonate(23f, 1f, 10f, 20f);
            Assert.Equal(3f, byReserve.AmountTaken, 3);
            Assert.Equal(0f, session.TryDonate(20f, 1f, 10f, 20f).AmountTaken);
            // A negative floor still takes no more than the donor has: 5, not the 10 the rate
            // allows.
            DonationResult negativeReserve = session.TryDonate(5f, 1f, 10f, -5f);
            Assert.Equal(5f, negativeReserve.AmountTaken, 3);
            // After 1 + 3 + 5 = 9 HP, only 21 of 30 remain, so the 1000 HP allowance takes 21 and
            // revives.
            DonationResult byRemaining = session.TryDonate(100f, 10f, 100f, 0f);
            Assert.Equal(21f, byRemaining.AmountTaken, 3);
            Assert.True(byRemaining.RevivedNow);
            Assert.Equal(30f, byRemaining.TotalTransferred);
        }

        [Fact]
        public void InvalidDonationReportsNoTransferWithSafeHealth()
        {
            var session = new DownedSession(30f, 30f, 15f);
            // Infinite donor health takes nothing and reports donor health 0; zero seconds or a
            // NaN rate also take nothing.
            DonationResult result = session.TryDonate(float.PositiveInfinity, 1f, 10f, 0f);
            Assert.Equal(0f, result.AmountTaken);
            Assert.Equal(0f, result.DonorHealthAfter);
            Assert.Equal(0f, session.TryDonate(50f, 0f, 10f, 0f).AmountTaken);
            Assert.Equal(0f, session.TryDonate(50f, 1f, float.NaN, 0f).AmountTaken);
        }

        [Fact]
        public void HealthPacksAreCappedAtTargetAndRevive()
        {
            var session = new DownedSession(30f, 50f, 15f);
            // Zero HP is refused. 20 of 50 gives 0.4, and the 100 HP pack is capped so the total
            // stops at 50.
            Assert.False(session.AddHealthPackContribution(0f));
            Assert.True(session.AddHealthPackContribution(20f));
            Assert.Equal(0.4f, session.Progress01, 3);
            Assert.True(session.AddHealthPackContribution(100f));
            Assert.Equal(50f, session.TransferredHp);
            Assert.Equal(DownedState.Revived, session.State);
            Assert.Equal(0f, session.RemainingTransferHp);
        }

        [Fact]
        public void GiveUpWorksOnce()
        {
            var session = new DownedSession(30f, 50f, 15f);
            Assert.True(session.GiveUp());
            Assert.False(session.GiveUp());
            Assert.Equal(DownedState.GaveUp, session.State);
        }

        [Fact]
        public void ConstructorRejectsNonPositiveOrInfiniteValues()
        {
            // Each bad argument is named in its exception: a zero countdown, an infinite HP target
            // and a NaN revive health.
            Assert.Equal("countdownSeconds", Assert.Throws<ArgumentOutOfRangeException>(() => new DownedSession(0f, 1f, 1f)).ParamName);
            Assert.Equal("requiredTransferHp", Assert.Throws<ArgumentOutOfRangeException>(() => new DownedSession(1f, float.PositiveInfinity, 1f)).ParamName);
            Assert.Equal("revivedHealth", Assert.Throws<ArgumentOutOfRangeException>(() => new DownedSession(1f, 1f, float.NaN)).ParamName);
        }
    }

    public class DownedSessionRegistryTests
    {
        [Fact]
        public void BlankIdsAreRejectedEverywhere()
        {
            var registry = new DownedSessionRegistry();
            // Whitespace, empty and null ids fail in every call and create nothing, so Count stays
            // 0.
            Assert.False(registry.TryStart(" ", 30f, 50f, 15f));
            Assert.False(registry.TryGet(null, out _));
            Assert.False(registry.TryAddHealthPackContribution("", 10f));
            Assert.False(registry.TryGiveUp(null));
            Assert.False(registry.Remove(" "));
            // A blank second id also fails, and its out result still reads WaitingForHelp.
            Assert.False(registry.TryDonate("a", " ", 100f, 1f, 10f, 0f, out DonationResult result));
            Assert.Equal(DownedState.WaitingForHelp, result.State);
            Assert.Equal(0, registry.Count);
        }

        [Fact]
        public void EndedSessionStaysUntilRemovedAndBlocksRestart()
        {
            var registry = new DownedSessionRegistry();
            // A 1 s countdown stepped by 2 s expires but stays registered, blocking a new start
            // and a give-up until Remove.
            Assert.True(registry.TryStart("7", 1f, 50f, 15f));
            registry.AdvanceAll(2f);
            Assert.True(registry.TryGet("7", out DownedSession session));
            Assert.Equal(DownedState.Expired, session.State);
            Assert.False(registry.TryStart("7", 30f, 50f, 15f));
            Assert.False(registry.TryGiveUp("7"));
            Assert.True(registry.Remove("7"));
            Assert.True(registry.TryStart("7", 30f, 50f, 15f));
        }

        [Fact]
        public void DonationNeedsAnotherPlayerAndAKnownSession()
        {
            var registry = new DownedSessionRegistry();
            registry.TryStart("7", 30f, 50f, 15f);
            // The first id is the downed player and the second is the donor. The same id twice
            // fails, as does an unknown downed id; donor 9 gives 1 × 10 = 10 HP.
            Assert.False(registry.TryDonate("7", "7", 100f, 1f, 10f, 0f, out _));
            Assert.False(registry.TryDonate("8", "7", 100f, 1f, 10f, 0f, out _));
            Assert.True(registry.TryDonate("7", "9", 100f, 1f, 10f, 0f, out DonationResult result));
            Assert.Equal(10f, result.TotalTransferred);
            // The 10 donated plus 40 from a pack reach the 50 target and revive.
            Assert.True(registry.TryAddHealthPackContribution("7", 40f));
            Assert.True(registry.TryGet("7", out DownedSession session));
            Assert.Equal(DownedState.Revived, session.State);
        }
    }
}
