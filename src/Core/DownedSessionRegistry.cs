/*
 * Keeps at most one DownedSession per player id, compared as ordinal strings, and forwards start,
 * donation, health-pack, give-up and per-tick advance calls to the matching session. Null or blank
 * ids are rejected everywhere. Sessions that have ended stay in the registry until Remove or Clear
 * drops them.
 */
using System;
using System.Collections.Generic;

namespace LastChance.Core
{
    public sealed class DownedSessionRegistry
    {
        private readonly Dictionary<string, DownedSession> _sessions =
            new Dictionary<string, DownedSession>(StringComparer.Ordinal);

        public int Count => _sessions.Count;

        /// <summary>
        /// Refuses a second session for an id that is already present, even if that session has
        /// ended, so a player must be removed before being downed again. Invalid numbers still make
        /// the session constructor throw.
        /// </summary>
        public bool TryStart(string playerId, float countdownSeconds, float requiredTransferHp, float revivedHealth)
        {
            if (string.IsNullOrWhiteSpace(playerId) || _sessions.ContainsKey(playerId)) return false;
            _sessions.Add(playerId, new DownedSession(countdownSeconds, requiredTransferHp, revivedHealth));
            return true;
        }

        public bool TryGet(string playerId, out DownedSession session)
        {
            if (string.IsNullOrWhiteSpace(playerId))
            {
                session = null;
                return false;
            }
            return _sessions.TryGetValue(playerId, out session);
        }

        // Transfers one tick from donor → downed player.
        public bool TryDonate(
            string downedPlayerId,
            string donorPlayerId,
            float donorCurrentHealth,
            float deltaSeconds,
            float transferRateHpPerSecond,
            float donorReserveHp,
            out DonationResult result)
        {
            // A player can't donate to themselves. When no session is found, the result reports
            // zero transferred and WaitingForHelp.
            if (string.IsNullOrWhiteSpace(downedPlayerId)
                || string.IsNullOrWhiteSpace(donorPlayerId)
                || string.Equals(downedPlayerId, donorPlayerId, StringComparison.Ordinal)
                || !TryGet(downedPlayerId, out DownedSession session)
                || session == null)
            {
                result = DonationResult.NoTransfer(donorCurrentHealth, 0, DownedState.WaitingForHelp);
                return false;
            }

            result = session.TryDonate(donorCurrentHealth, deltaSeconds, transferRateHpPerSecond, donorReserveHp);
            // True only when health actually moved; a donation that finishes the revive also
            // returns true, with RevivedNow set on the result.
            return result.AmountTaken > 0f;
        }

        public bool TryAddHealthPackContribution(string downedPlayerId, float amount)
        {
            return TryGet(downedPlayerId, out DownedSession session)
                && session != null
                && session.AddHealthPackContribution(amount);
        }

        public bool TryGiveUp(string playerId)
        {
            return TryGet(playerId, out DownedSession session)
                && session != null
                && session.GiveUp();
        }

        public bool Remove(string playerId) => !string.IsNullOrWhiteSpace(playerId) && _sessions.Remove(playerId);

        public void AdvanceAll(float deltaSeconds)
        {
            // Sessions that have ended are still visited, but their Advance call does nothing.
            foreach (var pair in _sessions) pair.Value.Advance(deltaSeconds);
        }

        public void Clear() => _sessions.Clear();
    }
}
