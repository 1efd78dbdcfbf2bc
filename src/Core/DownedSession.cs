/*
 * Models one player's downed state as a countdown plus a revive target measured in transferred
 * health. A session starts in WaitingForHelp and leaves it once, for Expired, Revived or GaveUp;
 * after that every changing call is ignored. Time moves through Advance, which uses up any pause
 * before the countdown runs. Revive progress comes from per-tick donations or lump health-pack
 * contributions, both capped at the required amount. DonationResult reports what one donation
 * attempt took from the donor and the state that followed.
 */
using System;

namespace LastChance.Core
{
    public sealed class DownedSession
    {
        /// <summary>
        /// Tolerance for float rounding: a time or amount within this of zero, or of the target,
        /// counts as reached.
        /// </summary>
        private const float Epsilon = 0.0001f;
        /// <summary>
        /// Pause seconds still owed; Advance drains this before SecondsRemaining moves.
        /// </summary>
        private float _helpPauseRemaining;

        public DownedState State { get; private set; } = DownedState.WaitingForHelp;
        public float SecondsRemaining { get; private set; }
        public float RequiredTransferHp { get; }
        public float TransferredHp { get; private set; }
        public float RevivedHealth { get; }
        public bool IsCountdownPaused => State == DownedState.WaitingForHelp && _helpPauseRemaining > Epsilon;

        public float RemainingTransferHp => Math.Max(0f, RequiredTransferHp - TransferredHp);
        /// <summary>
        /// Runs from 0 to 1. The constructor requires RequiredTransferHp to be positive, so the
        /// first branch only guards division by zero.
        /// </summary>
        public float Progress01 => RequiredTransferHp <= 0f ? 1f : Clamp01(TransferredHp / RequiredTransferHp);

        /// <summary>
        /// All three values must be finite and greater than zero; otherwise
        /// ArgumentOutOfRangeException is thrown, naming the bad argument.
        /// </summary>
        public DownedSession(float countdownSeconds, float requiredTransferHp, float revivedHealth)
        {
            if (!IsPositiveFinite(countdownSeconds)) throw new ArgumentOutOfRangeException(nameof(countdownSeconds));
            if (!IsPositiveFinite(requiredTransferHp)) throw new ArgumentOutOfRangeException(nameof(requiredTransferHp));
            if (!IsPositiveFinite(revivedHealth)) throw new ArgumentOutOfRangeException(nameof(revivedHealth));

            SecondsRemaining = countdownSeconds;
            RequiredTransferHp = requiredTransferHp;
            RevivedHealth = revivedHealth;
        }

        /// <summary>
        /// Ignored once the session has ended, or when delta is zero, negative, NaN or infinite.
        /// Example: with 1.5 s of pause left and a 2 s delta, the pause drops to 0 and only 0.5 s
        /// comes off the countdown. If 0.3 s were left, the countdown would clamp to 0 and the
        /// state would become Expired.
        /// </summary>
        public void Advance(float deltaSeconds)
        {
            if (State != DownedState.WaitingForHelp || !IsPositiveFinite(deltaSeconds)) return;

            // Any remaining pause time is used up before the countdown runs.
            if (_helpPauseRemaining > Epsilon)
            {
                float used = Math.Min(deltaSeconds, _helpPauseRemaining);
                _helpPauseRemaining = Math.Max(0f, _helpPauseRemaining - used);
                deltaSeconds -= used;
                // The pause absorbed the whole delta, so the countdown is left untouched.
                if (deltaSeconds <= Epsilon) return;
            }

            SecondsRemaining = Math.Max(0f, SecondsRemaining - deltaSeconds);
            if (SecondsRemaining <= Epsilon)
            {
                SecondsRemaining = 0f;
                State = DownedState.Expired;
            }
        }

        /// <summary>Pauses the countdown for at least the given number of seconds.</summary>
        public void PauseCountdownFor(float seconds)
        {
            if (State != DownedState.WaitingForHelp || !IsPositiveFinite(seconds)) return;
            // Keeps the larger of the current and new pause, so pauses don't add up: pausing for 3
            // s while 5 s remain keeps 5 s.
            _helpPauseRemaining = Math.Max(_helpPauseRemaining, seconds);
        }

        /// <summary>
        /// Takes the smallest of three limits: rate times delta, the donor's health above the
        /// reserve, and the amount still needed. Example: rate 10 hp/s, delta 0.1 s, donor 25 hp,
        /// reserve 20 hp and 30 hp still needed give min(1, 5, 30) = 1 hp taken, leaving the donor
        /// at 24. A negative reserve counts as zero. Invalid input, or an amount within Epsilon of
        /// zero, returns a no-transfer result.
        /// </summary>
        public DonationResult TryDonate(
            float donorCurrentHealth,
            float deltaSeconds,
            float transferRateHpPerSecond,
            float donorReserveHp)
        {
            if (State != DownedState.WaitingForHelp
                || !IsFinite(donorCurrentHealth)
                || donorCurrentHealth < 0f
                || !IsPositiveFinite(deltaSeconds)
                || !IsPositiveFinite(transferRateHpPerSecond)
                || !IsFinite(donorReserveHp))
            {
                return DonationResult.NoTransfer(donorCurrentHealth, TransferredHp, State);
            }

            float reserve = Math.Max(0f, donorReserveHp);
            float donorUsable = Math.Max(0f, donorCurrentHealth - reserve);
            float requested = transferRateHpPerSecond * deltaSeconds;
            float requestedAmount = Math.Min(Math.Min(requested, donorUsable), RemainingTransferHp);
            if (requestedAmount <= Epsilon)
                return DonationResult.NoTransfer(donorCurrentHealth, TransferredHp, State);

            TransferredHp = Math.Min(RequiredTransferHp, TransferredHp + requestedAmount);
            // Revival happens once the total is within Epsilon of the target, and the total then
            // snaps to exactly the target.
            if (TransferredHp + Epsilon >= RequiredTransferHp)
            {
                TransferredHp = RequiredTransferHp;
                State = DownedState.Revived;
            }

            return new DonationResult(requestedAmount, Math.Max(0f, donorCurrentHealth - requestedAmount), TransferredHp, State);
        }

        /// <summary>Applies a health-pack contribution; returns false if it has no effect.</summary>
        public bool AddHealthPackContribution(float amount)
        {
            // Any positive finite amount is accepted with no per-call cap. Anything beyond the
            // target is discarded, and true is still returned.
            if (State != DownedState.WaitingForHelp || !IsPositiveFinite(amount)) return false;
            TransferredHp = Math.Min(RequiredTransferHp, TransferredHp + amount);
            if (TransferredHp + Epsilon >= RequiredTransferHp)
            {
                TransferredHp = RequiredTransferHp;
                State = DownedState.Revived;
            }
            return true;
        }

        /// <summary>
        /// Only a session that is still waiting can give up; a repeat call, or a call after revival
        /// or expiry, returns false.
        /// </summary>
        public bool GiveUp()
        {
            if (State != DownedState.WaitingForHelp) return false;
            State = DownedState.GaveUp;
            return true;
        }

        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0f;
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
    }

    public readonly struct DonationResult
    {
        public float AmountTaken { get; }
        public float DonorHealthAfter { get; }
        public float TotalTransferred { get; }
        public DownedState State { get; }
        public bool RevivedNow => State == DownedState.Revived;

        public DonationResult(float amountTaken, float donorHealthAfter, float totalTransferred, DownedState state)
        {
            AmountTaken = amountTaken;
            DonorHealthAfter = donorHealthAfter;
            TotalTransferred = totalTransferred;
            State = state;
        }

        /// <summary>
        /// Non-finite or negative donor health is reported as 0, so a no-transfer result always
        /// carries a finite, non-negative DonorHealthAfter.
        /// </summary>
        public static DonationResult NoTransfer(float donorHealth, float totalTransferred, DownedState state)
        {
            float safeHealth = float.IsNaN(donorHealth) || float.IsInfinity(donorHealth) ? 0f : Math.Max(0f, donorHealth);
            return new DonationResult(0f, safeHealth, totalTransferred, state);
        }
    }
}
