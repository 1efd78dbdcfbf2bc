/*
 * Turns a lethal hit on the local player into a timed downed state, which ends either in a revive
 * or in the game's own death. Other code enters through the internal static methods: a lethal hit
 * is first marked pending, then TryBeginDowned opens a session keyed by the avatar's instance ID,
 * and each Update advances every session and acts on its state. A revive restores health, moves
 * the avatar back to a recent grounded pose over several frames and grants timed protection, while
 * expiry or giving up calls PlayerDeath. Game internals are reached by reflection, resolved once
 * into static fields where possible, and failures are logged instead of thrown. All state is
 * static and shares one string key, so every path out of the downed flow has to clear that key
 * from each table.
 */
using BepInEx;
using HarmonyLib;
using LastChance.Configuration;
using LastChance.Core;
using LastChance.Integration;
using LastChance.Localization;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LastChance
{
    /// <summary>
    /// BepInEx reads the GUID, name and version constants from this attribute, and
    /// Info.Metadata.GUID in Awake names the Harmony instance, so UnpatchAll(Id) in OnDestroy removes
    /// only the patches this plugin applied.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class LastChancePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "LastChance.LastChance";
        public const string PluginName = "Last Chance";
        public const string PluginVersion = "0.2.20";

        /// <summary>
        /// Both visibility flags are set so private game members are found as well as public ones;
        /// a reflection lookup that matches nothing returns null rather than throwing, which is why
        /// every cached member below is nullable and checked before use.
        /// </summary>
        private const BindingFlags InstanceMemberFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private const BindingFlags StaticMemberFlags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Assigned at the start of Awake; until then it is null, and reading Log would throw a
        /// NullReferenceException because Log dereferences Instance.
        /// </summary>
        internal static LastChancePlugin Instance { get; private set; } = null!;
        internal static ManualLogSource Log => Instance.Logger;
        /// <summary>
        /// Replaced with a fresh registry in Awake and cleared in OnDestroy; the initializer only
        /// keeps the property non-null before Awake runs.
        /// </summary>
        internal static DownedSessionRegistry Sessions { get; private set; } = new DownedSessionRegistry();

        /// <summary>
        /// The avatar's world pose, plus the controller and tumble physics object stored relative
        /// to the avatar's transform, so a restore can rebuild them around the restored avatar
        /// pose; each Has flag records whether that relative part was captured, and
        /// RestorePlayerSnapshot falls back to the avatar pose when it is false.
        /// </summary>
        private sealed class PlayerSnapshot
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal float CapturedAt;
            internal bool HasControllerTransform;
            internal Vector3 ControllerLocalPosition;
            internal Quaternion ControllerLocalRotation;
            internal bool HasTumbleTransform;
            internal Vector3 TumbleLocalPosition;
            internal Quaternion TumbleLocalRotation;
        }

        /// <summary>
        /// Short-lived answer for IsDownedOrDownedReplica, valid while Time.unscaledTime is below
        /// ExpiresAt.
        /// </summary>
        private struct DownedReplicaCache
        {
            internal bool IsDowned;
            internal float ExpiresAt;
        }

        /// <summary>
        /// Membership in this map is what IsDowned means; entries are added in TryBeginDowned and
        /// removed on revive, on death, or when Update finds the avatar destroyed or without a
        /// session.
        /// </summary>
        private static readonly Dictionary<string, PlayerAvatar> ActiveAvatars = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys whose last lethal hit is waiting to be turned into a downed state;
        /// ConsumeLethalDamagePending removes a key and reports whether it was present.
        /// </summary>
        private static readonly HashSet<string> PendingLethalDamage = new(StringComparer.Ordinal);
        /// <summary>
        /// The PlayerHealth that took the lethal hit, held only until SetPendingPlayerHealthToZero
        /// moves it into DownedHealthComponents.
        /// </summary>
        private static readonly Dictionary<string, PlayerHealth> PendingDamageHealth = new(StringComparer.Ordinal);
        /// <summary>
        /// Health component recorded at knockdown; TriggerNativeRevive prefers it over
        /// avatar.playerHealth when restoring HP.
        /// </summary>
        private static readonly Dictionary<string, PlayerHealth> DownedHealthComponents = new(StringComparer.Ordinal);
        /// <summary>
        /// A key is present only while this class itself calls PlayerDeath, from
        /// TriggerVanillaDeath or the failed-revive fallback; it is removed in a finally block
        /// right after, and IsForcedVanillaDeath reads it during that window.
        /// </summary>
        private static readonly HashSet<string> ForcedVanillaDeaths = new(StringComparer.Ordinal);
        /// <summary>
        /// Safe pose picked at knockdown by GetBestSafeSnapshot; kept after a successful revive
        /// until UpdatePendingPositionRestores finishes re-applying it.
        /// </summary>
        private static readonly Dictionary<string, PlayerSnapshot> DownedSnapshots = new(StringComparer.Ordinal);
        /// <summary>
        /// The next three maps work as one record per key (snapshot, avatar, frames left) and are
        /// always added and removed together.
        /// </summary>
        private static readonly Dictionary<string, PlayerSnapshot> PendingPositionRestores = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, PlayerAvatar> PendingPositionRestoreAvatars = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> PendingPositionRestoreTicks = new(StringComparer.Ordinal);
        /// <summary>
        /// Rolling grounded pose per key, refreshed at most every 0.5 s while the player is not
        /// downed; cleared on vanilla death so the next life starts sampling afresh.
        /// </summary>
        private static readonly Dictionary<string, PlayerSnapshot> LatestSafeSnapshots = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-key unscaled times before which the local red-eye refresh and its network sync may
        /// not run again; RedEyeActiveKeys records which keys currently have the effect turned on.
        /// </summary>
        private static readonly Dictionary<string, float> NextRedEyeRefresh = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> NextRedEyeNetworkSync = new(StringComparer.Ordinal);
        private static readonly HashSet<string> RedEyeActiveKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Shared buffer for Physics.RaycastNonAlloc; hits beyond its 32 slots are dropped by Unity
        /// and never examined.
        /// </summary>
        private static readonly RaycastHit[] SafeGroundHits = new RaycastHit[32];
        /// <summary>
        /// Unscaled time before which UpdateSafePositionSnapshot skips sampling; zero at load, so
        /// the first call samples at once.
        /// </summary>
        private static float _nextSafeSnapshotAt;
        /// <summary>
        /// Seconds of post-revive protection left per key; drives the HUD countdown and, while
        /// non-empty, keeps Update running even outside an enabled context.
        /// </summary>
        private static readonly Dictionary<string, float> ReviveProtectionRemaining = new(StringComparer.Ordinal);
        /// <summary>
        /// Reusable key lists: loops copy dictionary keys into them so entries can be removed while
        /// iterating, without allocating a new list every frame.
        /// </summary>
        private static readonly List<string> ActiveAvatarKeysScratch = new();
        private static readonly List<string> PendingRestoreKeysScratch = new();
        private static readonly List<string> ProtectionKeysScratch = new();
        /// <summary>
        /// Keyed by the raw int instance ID, unlike the string-keyed tables, because it also holds
        /// remote avatars that never receive a session.
        /// </summary>
        private static readonly Dictionary<int, DownedReplicaCache> DownedReplicaCacheById = new();
        /// <summary>
        /// Candidate members for local-player detection; TryReadLocalFlag tries the isLocalPlayer
        /// pair before the isLocal pair, and either can be missing in a given game build.
        /// </summary>
        private static readonly FieldInfo? PlayerAvatarLocalPlayerFlagField =
            typeof(PlayerAvatar).GetField("isLocalPlayer", InstanceMemberFlags);
        private static readonly PropertyInfo? PlayerAvatarLocalPlayerFlagProperty =
            typeof(PlayerAvatar).GetProperty("isLocalPlayer", InstanceMemberFlags);

        private static readonly FieldInfo? PlayerAvatarLocalFlagField =
            typeof(PlayerAvatar).GetField("isLocal", InstanceMemberFlags);
        private static readonly PropertyInfo? PlayerAvatarLocalFlagProperty =
            typeof(PlayerAvatar).GetProperty("isLocal", InstanceMemberFlags);
        /// <summary>
        /// Read wherever the code must tell a truly dead avatar from a downed one, whose HP is 0
        /// but which is not dead.
        /// </summary>
        private static readonly FieldInfo? PlayerAvatarDeadSetField =
            typeof(PlayerAvatar).GetField("deadSet", InstanceMemberFlags);
        private static readonly FieldInfo? PlayerAvatarTumblingField =
            typeof(PlayerAvatar).GetField("isTumbling", InstanceMemberFlags);
        /// <summary>
        /// The avatar's tumble object; its own isTumbling and physGrabObject members are looked up
        /// on whatever runtime type it has.
        /// </summary>
        private static readonly FieldInfo? PlayerAvatarTumbleField =
            typeof(PlayerAvatar).GetField("tumble", InstanceMemberFlags);
        /// <summary>
        /// Static accessors that may hold the local avatar or controller; FindCurrentLocalAvatar,
        /// IsLocalAvatar and FindLocalPlayerController read them as fallbacks.
        /// </summary>
        private static readonly FieldInfo? PlayerAvatarInstanceField =
            typeof(PlayerAvatar).GetField("instance", StaticMemberFlags);
        private static readonly PropertyInfo? PlayerAvatarInstanceProperty =
            typeof(PlayerAvatar).GetProperty("instance", StaticMemberFlags);
        private static readonly FieldInfo? PlayerControllerInstanceField =
            typeof(PlayerController).GetField("instance", StaticMemberFlags);
        private static readonly FieldInfo? PlayerControllerAvatarField =
            typeof(PlayerController).GetField("playerAvatarScript", InstanceMemberFlags);
        private static readonly PropertyInfo? PlayerControllerAvatarProperty =
            typeof(PlayerController).GetProperty("playerAvatarScript", InstanceMemberFlags);
        /// <summary>
        /// Two field names are tried in turn; if neither exists GetAvatarFromHealth always returns
        /// null and the health-based entry points do nothing.
        /// </summary>
        private static readonly FieldInfo? PlayerHealthAvatarField = ResolvePlayerHealthAvatarField();

        private static FieldInfo? ResolvePlayerHealthAvatarField() =>
            typeof(PlayerHealth).GetField("playerAvatar", InstanceMemberFlags)
            ?? typeof(PlayerHealth).GetField("_playerAvatar", InstanceMemberFlags);

        /// <summary>
        /// Never throws: a missing field, a null argument or a reflection error all give null, and
        /// callers treat null as not our player.
        /// </summary>
        internal static PlayerAvatar? GetAvatarFromHealth(PlayerHealth? health)
        {
            if (health == null || PlayerHealthAvatarField == null) return null;
            try { return PlayerHealthAvatarField.GetValue(health) as PlayerAvatar; }
            catch { return null; }
        }
        /// <summary>
        /// Resolved once at type load; it is null if the SemiFunc type or a matching getter is
        /// absent, leaving the other local-avatar sources.
        /// </summary>
        private static readonly MethodInfo? SemiFuncLocalAvatarMethod = ResolveSemiFuncLocalAvatarMethod();

        /// <summary>
        /// Looks up SemiFunc by name in the game's assembly and returns the first parameterless
        /// static method, trying PlayerAvatarLocal before PlayerGetLocal, whose return type is
        /// PlayerAvatar or a subtype; any reflection error yields null.
        /// </summary>
        private static MethodInfo? ResolveSemiFuncLocalAvatarMethod()
        {
            try
            {
                var semiFunc = typeof(PlayerAvatar).Assembly.GetType("SemiFunc");
                if (semiFunc == null) return null;
                foreach (string name in new[] { "PlayerAvatarLocal", "PlayerGetLocal" })
                {
                    MethodInfo? method = semiFunc.GetMethod(name, StaticMemberFlags, null, Type.EmptyTypes, null);
                    if (method != null && typeof(PlayerAvatar).IsAssignableFrom(method.ReturnType)) return method;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Values read from these fields pass through Convert.ToSingle or Convert.ToInt32 with the
        /// invariant culture, so comparisons work whether the game stores HP as an int or a float.
        /// </summary>
        private static readonly FieldInfo? PlayerHealthValueField =
            typeof(PlayerHealth).GetField("health", InstanceMemberFlags);
        private static readonly FieldInfo? PlayerHealthMaxValueField =
            typeof(PlayerHealth).GetField("maxHealth", InstanceMemberFlags);

        // Cached to keep the hot path allocation-free.
        private static readonly Type? CachedEyeOverrideStateType =
            AccessTools.TypeByName("EyeOverrideState");
        /// <summary>
        /// Bound only when the EyeOverrideState type exists, to the overload taking
        /// (EyeOverrideState, float, int); SetRedEyes logs a warning and does nothing when either
        /// lookup is null.
        /// </summary>
        private static readonly MethodInfo? CachedEyeMaterialOverrideMethod =
            CachedEyeOverrideStateType == null
                ? null
                : AccessTools.Method(typeof(PlayerHealth), "EyeMaterialOverride",
                    new[] { CachedEyeOverrideStateType, typeof(float), typeof(int) });
        /// <summary>
        /// PhotonView fields on the avatar and on its health component; SetRedEyes uses the
        /// avatar's view and falls back to the health one.
        /// </summary>
        private static readonly FieldInfo? CachedAvatarPhotonViewField =
            typeof(PlayerAvatar).GetField("photonView", InstanceMemberFlags);
        private static readonly FieldInfo? CachedHealthPhotonViewField =
            typeof(PlayerHealth).GetField("photonView", InstanceMemberFlags);
        /// <summary>
        /// RpcTarget is resolved by name and compared with RPC parameter types while searching for
        /// a matching overload.
        /// </summary>
        private static readonly Type? CachedPhotonRpcTargetType =
            AccessTools.TypeByName("Photon.Pun.RpcTarget");
        /// <summary>
        /// One search result per PhotonView runtime type; a null result is stored too, so a failed
        /// search is not repeated on every refresh.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo?> CachedPhotonRpcMethods = new();
        private HarmonyLib.Harmony? _harmony;
        /// <summary>
        /// Type of the last exception IsLocalAvatar logged; a repeat of the same type is not logged
        /// again, so a recurring failure does not flood the log every frame.
        /// </summary>
        private static Type? _lastLocalAvatarError;
        /// <summary>
        /// Reused by FindCurrentLocalAvatar while IsLocalAvatar still confirms it; TryBeginDowned
        /// also stores the downed avatar here, and UpdateSafePositionSnapshot uses it for a fast
        /// downed check.
        /// </summary>
        private static PlayerAvatar? _cachedLocalAvatar;

        /// <summary>
        /// Order matters: Instance must be set before anything logs through Log, and config must be
        /// bound before the language is set and before patches can run. The registry and avatar map
        /// are reset so a reloaded plugin does not inherit sessions. Detaching from any parent and
        /// setting HideAndDontSave keeps the host object out of the hierarchy view and out of scene
        /// saving and unloading.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            transform.SetParent(null);
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            LastChanceConfig.Bind(Config);
            LastChanceLanguage.SetLanguage(LastChanceConfig.Language.Value);
            RuntimeCompatibilityGate.Reset();
            Sessions = new DownedSessionRegistry();
            ActiveAvatars.Clear();

            _harmony = new HarmonyLib.Harmony(Info.Metadata.GUID);
            // PatchAll applies every Harmony patch class in this assembly; those patches call back
            // into the internal static methods below.
            _harmony.PatchAll();

            // Logs which reflection targets resolved, so a game build that renamed a member shows
            // up in the log instead of failing silently later.
            Logger.LogInfo(
                "[Last Chance] Local-avatar bindings: " +
                $"isLocalPlayer field/property={PlayerAvatarLocalPlayerFlagField != null || PlayerAvatarLocalPlayerFlagProperty != null}, " +
                $"isLocal field/property={PlayerAvatarLocalFlagField != null || PlayerAvatarLocalFlagProperty != null}, " +
                $"SemiFunc getter={(SemiFuncLocalAvatarMethod != null ? SemiFuncLocalAvatarMethod.Name : "none")}, " +
                $"PlayerAvatar.instance field/property={PlayerAvatarInstanceField != null || PlayerAvatarInstanceProperty != null}.");
            Logger.LogInfo(
                "[Last Chance] PlayerHealth bindings: " +
                $"avatarField={(PlayerHealthAvatarField == null ? "missing" : PlayerHealthAvatarField.Name)}, " +
                $"healthField={(PlayerHealthValueField == null ? "missing" : PlayerHealthValueField.Name)}, " +
                $"maxHealthField={(PlayerHealthMaxValueField == null ? "missing" : PlayerHealthMaxValueField.Name)}.");
            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} loaded.");
            Logger.LogInfo("[Last Chance] 0.2.18 initialized: F6 developer menu, simulated training target, corrected grab field aliases, cached local-avatar lookup and reduced downed polling.");
            Logger.LogInfo("[Last Chance] F6 opens/closes the developer test menu. The training target is local-only and does not create a networked PlayerAvatar.");
            Logger.LogInfo("[Last Chance] Runtime polling and safe-position sampling are throttled and skipped outside an enabled gameplay context.");
            Logger.LogInfo("[Last Chance] No cursor unlock or InputManager.DisableMovement call is used; inventory/use inputs are left untouched.");
            Logger.LogInfo("[Last Chance] Movement is restricted through movement-axis/vector getters on InputManager and SemiFunc only.");
        }

        /// <summary>
        /// Only local sessions count; a remote player's avatar never enters ActiveAvatars, so use
        /// IsDownedOrDownedReplica for other players.
        /// </summary>
        internal static bool IsDowned(PlayerAvatar? avatar) =>
            avatar != null && ActiveAvatars.ContainsKey(GetPlayerKey(avatar));

        /// <summary>
        /// For avatars without a local session, downed is inferred: not deadSet, tumbling (by the
        /// avatar's flag or its tumble object's flag), and HP at or below 0. The answer is cached
        /// for 0.3 s of unscaled time, and any reflection failure counts as not downed and is
        /// cached as well.
        /// </summary>
        internal static bool IsDownedOrDownedReplica(PlayerAvatar? avatar)
        {
            if (avatar == null) return false;
            if (IsDowned(avatar)) return true;

            int key = avatar.GetInstanceID();
            float now = Time.unscaledTime;
            if (DownedReplicaCacheById.TryGetValue(key, out var cached) && now < cached.ExpiresAt)
                return cached.IsDowned;

            bool downed = false;
            try
            {
                // Use tumbling + empty health as the fallback for networked
                // replicas that are not dead.
                bool dead = PlayerAvatarDeadSetField != null && (bool)(PlayerAvatarDeadSetField.GetValue(avatar) ?? false);
                if (!dead)
                {
                    bool tumbling = false;
                    if (PlayerAvatarTumblingField != null)
                        tumbling = (bool)(PlayerAvatarTumblingField.GetValue(avatar) ?? false);
                    // The tumble object's own isTumbling is consulted only when the avatar-level
                    // flag is false or missing, and its FieldInfo is looked up on each uncached
                    // call.
                    object? nativeTumble = PlayerAvatarTumbleField?.GetValue(avatar);
                    if (!tumbling && nativeTumble != null)
                    {
                        var nativeTumbling = nativeTumble.GetType()
                            .GetField("isTumbling", InstanceMemberFlags);
                        tumbling = nativeTumbling != null
                            && (bool)(nativeTumbling.GetValue(nativeTumble) ?? false);
                    }
                    if (tumbling && avatar.playerHealth != null && PlayerHealthValueField != null)
                    {
                        object? hp = PlayerHealthValueField.GetValue(avatar.playerHealth);
                        downed = hp != null
                            && Convert.ToSingle(hp, CultureInfo.InvariantCulture) <= 0f;
                    }
                }
            }
            catch { downed = false; }

            // When more than 64 IDs are cached the whole cache is wiped rather than trimmed, so it
            // holds at most 65 entries and each is rebuilt on its next query.
            if (DownedReplicaCacheById.Count > 64)
                DownedReplicaCacheById.Clear();
            // A result computed at unscaled time 10.0 is returned unchanged for queries up to
            // 10.3, after which the fields are read again.
            DownedReplicaCacheById[key] = new DownedReplicaCache
            {
                IsDowned = downed,
                ExpiresAt = now + 0.3f,
            };
            return downed;
        }

        /// <summary>
        /// Does nothing when the avatar has no local session, so calls for remote avatars are
        /// harmless.
        /// </summary>
        internal static void PauseDownedCountdown(PlayerAvatar? avatar, float seconds)
        {
            if (avatar == null) return;
            string key = GetPlayerKey(avatar);
            if (Sessions.TryGet(key, out DownedSession? session) && session != null)
                session.PauseCountdownFor(seconds);
        }

        /// <summary>
        /// True whenever any local session is active, whether it is waiting, revived or expired but
        /// not yet handled by Update.
        /// </summary>
        internal static bool HasLocalDownedPlayer => ActiveAvatars.Count > 0;

        /// <summary>
        /// Must run before SetPendingPlayerHealthToZero, which reads the health stored here; a
        /// second call for the same key overwrites the stored health and leaves the set unchanged.
        /// </summary>
        internal static void MarkLethalDamagePending(PlayerAvatar? avatar, PlayerHealth? health)
        {
            if (avatar == null || health == null) return;
            string key = GetPlayerKey(avatar);
            PendingLethalDamage.Add(key);
            PendingDamageHealth[key] = health;
        }

        internal static void ClearLethalDamagePending(PlayerAvatar? avatar)
        {
            if (avatar == null) return;
            string key = GetPlayerKey(avatar);
            PendingLethalDamage.Remove(key);
            PendingDamageHealth.Remove(key);
        }

        /// <summary>
        /// Returns true at most once per mark, because the set entry is removed as it is read.
        /// </summary>
        internal static bool ConsumeLethalDamagePending(PlayerAvatar? avatar) =>
            avatar != null && PendingLethalDamage.Remove(GetPlayerKey(avatar));

        /// <summary>
        /// Moves the health from the pending map into DownedHealthComponents and writes 0 to it;
        /// the finally block removes the pending entry whether or not the write succeeded, so a
        /// later call for the same key only logs a warning.
        /// </summary>
        internal static void SetPendingPlayerHealthToZero(PlayerAvatar? avatar)
        {
            if (avatar == null) return;
            string key = GetPlayerKey(avatar);
            try
            {
                if (PlayerHealthValueField == null)
                {
                    Log.LogError("[Last Chance] PlayerHealth.health field was not found; HP could not be forced to 0.");
                    return;
                }
                if (PendingDamageHealth.TryGetValue(key, out PlayerHealth? health) && health != null)
                {
                    DownedHealthComponents[key] = health;
                    PlayerHealthValueField.SetValue(health, 0);
                    Log.LogInfo("[Last Chance] Confirmed downed HP value = 0 after vanilla lethal damage.");
                }
                else
                {
                    Log.LogWarning("[Last Chance] PlayerHealth instance for the lethal hit was unavailable; HP was not rewritten.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[Last Chance] Could not set downed HP to 0: {ex}");
            }
            finally { PendingDamageHealth.Remove(key); }
        }

        /// <summary>
        /// Read-only: unlike ConsumeLethalDamagePending it does not remove the key; the key is
        /// cleared by the code that added it.
        /// </summary>
        internal static bool IsForcedVanillaDeath(PlayerAvatar? avatar) =>
            avatar != null && ForcedVanillaDeaths.Contains(GetPlayerKey(avatar));

        /// <summary>
        /// Marks a death that arrives with HP already at or below 0 but no pending marker. Returns
        /// false when the context gate is closed, the avatar has no health, deadSet is already
        /// true, or HP is positive.
        /// </summary>
        internal static bool TryMarkLethalDeathWithoutHurtMarker(PlayerAvatar? avatar)
        {
            if (avatar == null || !RuntimeCompatibilityGate.IsAllowedNow()
                || avatar.playerHealth == null || PlayerHealthValueField == null) return false;
            try
            {
                var deadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
                if (deadSet != null && (bool)(deadSet.GetValue(avatar) ?? false)) return false;
                object? rawHp = PlayerHealthValueField.GetValue(avatar.playerHealth);
                if (rawHp == null || Convert.ToSingle(rawHp, CultureInfo.InvariantCulture) > 0f) return false;
                MarkLethalDamagePending(avatar, avatar.playerHealth);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Last Chance] Could not inspect an unmarked death transition: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens a session with the configured countdown, required transferred HP and revived HP.
        /// If the registry reports it was not started, no other table is touched. On success the
        /// avatar is registered as downed, the safe pose is chosen, red eyes are turned on and
        /// synced, and the native tumble is forced.
        /// </summary>
        internal static bool TryBeginDowned(PlayerAvatar? avatar)
        {
            if (avatar == null) return false;
            if (!RuntimeCompatibilityGate.IsAllowedNow())
            {
                if (LastChanceConfig.EnableDebugLogs.Value)
                    Log.LogInfo("[Last Chance] Downed system skipped because its current game/lobby context is disabled.");
                return false;
            }

            string key = GetPlayerKey(avatar);
            bool started = Sessions.TryStart(
                key,
                LastChanceConfig.CountdownSeconds.Value,
                LastChanceConfig.RequiredTransferHp.Value,
                LastChanceConfig.RevivedHealth.Value);
            if (!started) return false;

            ActiveAvatars[key] = avatar;
            // Setting the cache here makes UpdateSafePositionSnapshot stop sampling at once, so
            // the falling or tumbling pose never replaces the last grounded one.
            _cachedLocalAvatar = avatar;
            DownedSnapshots[key] = GetBestSafeSnapshot(avatar);
            SetRedEyes(avatar, enabled: true, syncNetwork: true);
            ForceNativeTumble(avatar);
            Log.LogWarning(
                $"[Last Chance] Player entered downed state. Key={key}; countdown={LastChanceConfig.CountdownSeconds.Value}s.");
            return true;
        }

        /// <summary>
        /// Instance ID as an invariant-culture string: every per-player table uses this exact key,
        /// so it must never be built any other way.
        /// </summary>
        private static string GetPlayerKey(PlayerAvatar avatar) =>
            avatar.GetInstanceID().ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Per frame: tick the dev menu, the compatibility gate, language and rescue prompt; exit
        /// early when idle; otherwise sample the safe pose, refresh red eyes, advance sessions,
        /// finish pending restores and protection, then act on each downed session's state.
        /// </summary>
        private void Update()
        {
            DevTestMenu.Tick();
            RuntimeCompatibilityGate.Tick();
            LastChanceLanguage.Refresh(LastChanceConfig.Language.Value);
            NativeDownedHud.UpdateRescuePrompt();
            // The early exit needs the gate closed and nothing left to finish; leftover
            // protection, restores or a visible revive toast keep Update running even outside an
            // enabled context so they can run to completion.
            if (!RuntimeCompatibilityGate.IsAllowedCached && ActiveAvatars.Count == 0
                && ReviveProtectionRemaining.Count == 0 && PendingPositionRestores.Count == 0
                && !NativeDownedHud.IsReviveToastVisible)
            {
                if (!NativeDownedHud.IsReviveToastVisible) NativeDownedHud.Hide();
                return;
            }

            // Keep a rolling grounded reference point before anyone is downed.
            // This must run before the timer advances.
            UpdateSafePositionSnapshot();
            RefreshDownedRedEyes();

            // Sessions advance with scaled Time.deltaTime, while safe-pose sampling and red-eye
            // timers use unscaled time.
            Sessions.AdvanceAll(Time.deltaTime);
            UpdatePendingPositionRestores();
            UpdateReviveProtection(Time.deltaTime);

            if (ActiveAvatars.Count == 0)
            {
                NativeDownedHud.UpdateProtection(ReviveProtectionRemaining.Count > 0
                    ? GetLargestProtectionRemaining() : 0f);
                if (ReviveProtectionRemaining.Count == 0 && !NativeDownedHud.IsReviveToastVisible) NativeDownedHud.Hide();
                return;
            }

            // Read once per frame and cleared after its first use, so a single key press gives up
            // at most one session.
            bool giveUpPressedThisFrame = LastChanceConfig.GiveUpKey.Value.IsDown();

            // Keys are copied first because the loop body removes entries from ActiveAvatars and
            // other tables.
            ActiveAvatarKeysScratch.Clear();
            foreach (string activeKey in ActiveAvatars.Keys) ActiveAvatarKeysScratch.Add(activeKey);

            foreach (string key in ActiveAvatarKeysScratch)
            {
                // A destroyed avatar compares equal to null in Unity; its tables are cleared here,
                // but no death is triggered for it.
                if (!ActiveAvatars.TryGetValue(key, out PlayerAvatar? avatar) || avatar == null)
                {
                    ActiveAvatars.Remove(key);
                    Sessions.Remove(key);
                    DownedHealthComponents.Remove(key);
                    DownedSnapshots.Remove(key);
                    continue;
                }

                // A session that vanished from the registry leaves only the avatar entry to drop;
                // the other per-key tables are kept.
                if (!Sessions.TryGet(key, out DownedSession? session) || session == null)
                {
                    ActiveAvatars.Remove(key);
                    continue;
                }

                // Only while waiting does the HUD show and the give-up key count; TryGiveUp must
                // succeed before the death is triggered.
                if (session.State == DownedState.WaitingForHelp)
                {
                    NativeDownedHud.Show(session);
                    if (giveUpPressedThisFrame && Sessions.TryGiveUp(key))
                    {
                        giveUpPressedThisFrame = false;
                        TriggerVanillaDeath(key, avatar, DownedState.GaveUp);
                    }
                    continue;
                }

                // Revived, Expired and GaveUp are final: each is handled once here, and both
                // handlers remove the key from ActiveAvatars and Sessions, so it is not visited
                // again.
                if (session.State == DownedState.Revived)
                {
                    TriggerNativeRevive(key, avatar, session);
                    continue;
                }

                if (session.State == DownedState.Expired || session.State == DownedState.GaveUp)
                {
                    TriggerVanillaDeath(key, avatar, session.State);
                    continue;
                }
            }
        }

        /// <summary>
        /// Re-applies each pending snapshot once per frame. TriggerNativeRevive restores once and
        /// sets the count to 3, so the frames after it count 3→2 and 2→1, keeping the entry, and
        /// 1→0 removes it, for four applications in all. An entry whose avatar is gone is removed
        /// without restoring.
        /// </summary>
        private static void UpdatePendingPositionRestores()
        {
            if (PendingPositionRestores.Count == 0) return;
            PendingRestoreKeysScratch.Clear();
            foreach (string key in PendingPositionRestores.Keys) PendingRestoreKeysScratch.Add(key);
            foreach (string key in PendingRestoreKeysScratch)
            {
                if (PendingPositionRestores.TryGetValue(key, out PlayerSnapshot? snapshot) &&
                    PendingPositionRestoreAvatars.TryGetValue(key, out PlayerAvatar? avatar) &&
                    avatar != null)
                {
                    RestorePlayerSnapshot(avatar, snapshot);
                    int remainingTicks = PendingPositionRestoreTicks.TryGetValue(key, out int ticks) ? ticks - 1 : 0;
                    if (remainingTicks > 0)
                    {
                        PendingPositionRestoreTicks[key] = remainingTicks;
                        continue;
                    }
                }
                PendingPositionRestores.Remove(key);
                PendingPositionRestoreAvatars.Remove(key);
                PendingPositionRestoreTicks.Remove(key);
                // The knockdown snapshot is dropped only here, once the restores are finished.
                DownedSnapshots.Remove(key);
            }
        }

        private static float GetLargestProtectionRemaining()
        {
            float largest = 0f;
            foreach (float remaining in ReviveProtectionRemaining.Values)
                largest = Mathf.Max(largest, remaining);
            return largest;
        }

        /// <summary>
        /// Subtracts a non-negative frame delta from each entry, drops entries that reach 0, and
        /// sends the largest remaining value to the HUD; for example 3.0 s with a 0.02 s frame
        /// leaves 2.98 s. With several protected keys the HUD shows only the longest.
        /// </summary>
        private static void UpdateReviveProtection(float deltaTime)
        {
            if (ReviveProtectionRemaining.Count == 0) return;
            ProtectionKeysScratch.Clear();
            foreach (string key in ReviveProtectionRemaining.Keys) ProtectionKeysScratch.Add(key);
            float largest = 0f;
            foreach (string key in ProtectionKeysScratch)
            {
                float remaining = Mathf.Max(0f, ReviveProtectionRemaining[key] - Mathf.Max(0f, deltaTime));
                if (remaining <= 0f) ReviveProtectionRemaining.Remove(key);
                else
                {
                    ReviveProtectionRemaining[key] = remaining;
                    largest = Mathf.Max(largest, remaining);
                }
            }
            NativeDownedHud.UpdateProtection(largest);
        }

        /// <summary>
        /// Stores the avatar's world pose and the controller and tumble physics object relative to
        /// it. For example, a controller 1 m above an unrotated avatar is stored as local (0, 1, 0)
        /// and is put back 1 m above the restored avatar. Parts that cannot be found leave their
        /// Has flag false.
        /// </summary>
        private static PlayerSnapshot CapturePlayerSnapshot(PlayerAvatar avatar)
        {
            Transform transform = avatar.transform;
            var snapshot = new PlayerSnapshot
            {
                Position = transform.position,
                Rotation = transform.rotation,
                CapturedAt = Time.unscaledTime,
            };

            PlayerController? controller = FindLocalPlayerController(avatar);
            if (controller != null)
            {
                snapshot.HasControllerTransform = true;
                snapshot.ControllerLocalPosition = transform.InverseTransformPoint(controller.transform.position);
                snapshot.ControllerLocalRotation = Quaternion.Inverse(transform.rotation) * controller.transform.rotation;
            }

            object? tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble")?.GetValue(avatar);
            object? physObject = tumble == null ? null : AccessTools.Field(tumble.GetType(), "physGrabObject")?.GetValue(tumble);
            if (physObject is Component physComponent)
            {
                snapshot.HasTumbleTransform = true;
                snapshot.TumbleLocalPosition = transform.InverseTransformPoint(physComponent.transform.position);
                snapshot.TumbleLocalRotation = Quaternion.Inverse(transform.rotation) * physComponent.transform.rotation;
            }
            return snapshot;
        }

        /// <summary>
        /// Prefers a rolling grounded sample taken at most 2.5 s before now (one 1.2 s old is used,
        /// one 3 s old is not); otherwise tries a fresh grounded capture and stores it; otherwise
        /// falls back to the current transform, which may be mid-air.
        /// </summary>
        private static PlayerSnapshot GetBestSafeSnapshot(PlayerAvatar avatar)
        {
            string key = GetPlayerKey(avatar);
            if (LatestSafeSnapshots.TryGetValue(key, out PlayerSnapshot? latest) &&
                Time.unscaledTime - latest.CapturedAt <= 2.5f)
            {
                Log.LogInfo($"[Last Chance] Using rolling safe position captured {(Time.unscaledTime - latest.CapturedAt):0.00}s before knockdown.");
                return latest;
            }

            if (TryCaptureGroundedSafeSnapshot(avatar, out PlayerSnapshot grounded))
            {
                LatestSafeSnapshots[key] = grounded;
                return grounded;
            }

            Log.LogWarning("[Last Chance] No recent grounded snapshot was available at knockdown; using the current transform as a fallback.");
            return CapturePlayerSnapshot(avatar);
        }

        /// <summary>
        /// Samples the local avatar's grounded pose for later revives. The throttle time is
        /// advanced before the gate check, so a closed gate still waits 0.5 s between attempts.
        /// Dead or downed avatars are never sampled, and a failed capture leaves the previous
        /// sample in place.
        /// </summary>
        private static void UpdateSafePositionSnapshot()
        {
            // A knocked-down avatar may be falling/tumbling. Preserve the last
            // grounded snapshot instead of sampling the current falling pose.
            if (_cachedLocalAvatar != null && IsDowned(_cachedLocalAvatar)) return;
            // Do not scan for/refresh the safe-position every frame; the rolling
            // sample remains valid and the heavier verification is not needed at 60 FPS.
            if (Time.unscaledTime < _nextSafeSnapshotAt) return;
            _nextSafeSnapshotAt = Time.unscaledTime + 0.5f;

            if (!RuntimeCompatibilityGate.IsAllowedCached) return;
            PlayerAvatar? avatar = FindCurrentLocalAvatar();
            if (avatar == null) return;
            if (IsDowned(avatar)) return;
            var deadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
            if (deadSet != null && (bool)(deadSet.GetValue(avatar) ?? false)) return;

            if (TryCaptureGroundedSafeSnapshot(avatar, out PlayerSnapshot snapshot))
                LatestSafeSnapshots[GetPlayerKey(avatar)] = snapshot;
        }

        /// <summary>
        /// Sources are tried from cheapest to most costly: the cached avatar if it is still local,
        /// the SemiFunc getter, the static instance member, then a scene scan with
        /// FindObjectsOfType. The first two results are cached without a further IsLocalAvatar
        /// check.
        /// </summary>
        internal static PlayerAvatar? FindCurrentLocalAvatar()
        {
            if (_cachedLocalAvatar != null && IsLocalAvatar(_cachedLocalAvatar))
                return _cachedLocalAvatar;
            _cachedLocalAvatar = null;

            try
            {
                if (SemiFuncLocalAvatarMethod?.Invoke(null, null) is PlayerAvatar trusted && trusted != null)
                    return _cachedLocalAvatar = trusted;
            }
            catch { }

            try
            {
                object? raw = PlayerAvatarInstanceField?.GetValue(null)
                    ?? PlayerAvatarInstanceProperty?.GetValue(null, null);
                if (raw is PlayerAvatar avatar) return _cachedLocalAvatar = avatar;
            }
            catch { }

            try
            {
                foreach (PlayerAvatar avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
                    if (avatar != null && IsLocalAvatar(avatar))
                        return _cachedLocalAvatar = avatar;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The first source that gives an answer decides, even a false one: a readable bool flag
        /// ends the check before SemiFunc, the static instance or the controller's avatar are
        /// consulted. Exceptions count as not local and are logged once per exception type.
        /// </summary>
        internal static bool IsLocalAvatar(PlayerAvatar? avatar)
        {
            if (avatar == null) return false;
            try
            {
                if (TryReadLocalFlag(avatar, PlayerAvatarLocalPlayerFlagField,
                        PlayerAvatarLocalPlayerFlagProperty, out bool flag)) return flag;
                if (TryReadLocalFlag(avatar, PlayerAvatarLocalFlagField,
                        PlayerAvatarLocalFlagProperty, out bool legacyFlag)) return legacyFlag;

                if (SemiFuncLocalAvatarMethod?.Invoke(null, null) is PlayerAvatar trusted)
                    return ReferenceEquals(trusted, avatar);

                object? raw = PlayerAvatarInstanceField?.GetValue(null)
                    ?? PlayerAvatarInstanceProperty?.GetValue(null, null);
                if (raw is PlayerAvatar avatarStatic) return ReferenceEquals(avatarStatic, avatar);

                object? controllerRaw = PlayerControllerInstanceField?.GetValue(null);
                if (controllerRaw != null)
                {
                    object? controllerAvatarObject = PlayerControllerAvatarField?.GetValue(controllerRaw)
                        ?? PlayerControllerAvatarProperty?.GetValue(controllerRaw, null);
                    if (controllerAvatarObject is PlayerAvatar controllerAvatar)
                        return ReferenceEquals(controllerAvatar, avatar);
                }
            }
            catch (Exception ex)
            {
                if (_lastLocalAvatarError != ex.GetType())
                {
                    _lastLocalAvatarError = ex.GetType();
                    Log.LogWarning("[Last Chance] Local-avatar detection fallback failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Counts only a bool field, or a readable non-indexed bool property, as an answer; the
        /// field takes precedence and a null value reads as false. Returns false when neither
        /// exists so the caller tries its next source.
        /// </summary>
        private static bool TryReadLocalFlag(PlayerAvatar avatar, FieldInfo? field,
            PropertyInfo? property, out bool value)
        {
            value = false;
            if (field != null && field.FieldType == typeof(bool))
            {
                value = (bool)(field.GetValue(avatar) ?? false);
                return true;
            }
            if (property != null && property.PropertyType == typeof(bool)
                && property.GetIndexParameters().Length == 0
                && property.GetGetMethod(true) != null)
            {
                value = (bool)(property.GetValue(avatar, null) ?? false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fallback that runs after damage was applied: it acts only for the local, not yet downed
        /// avatar whose HP is at or below 0 while the gate allows it. Order is mark pending, begin
        /// downed, then force HP to 0.
        /// </summary>
        internal static void TryStartDownedAfterLethalHurt(PlayerHealth health)
        {
            if (health == null || PlayerHealthValueField == null) return;
            try
            {
                PlayerAvatar? avatar = GetAvatarFromHealth(health);
                if (avatar == null || !IsLocalAvatar(avatar) || IsDowned(avatar)) return;

                object? rawHp = PlayerHealthValueField.GetValue(health);
                if (rawHp == null || Convert.ToSingle(rawHp, CultureInfo.InvariantCulture) > 0f) return;
                if (!RuntimeCompatibilityGate.IsAllowedNow()) return;

                MarkLethalDamagePending(avatar, health);
                if (TryBeginDowned(avatar))
                {
                    SetPendingPlayerHealthToZero(avatar);
                    Log.LogWarning("[Last Chance] Downed state started from the post-Hurt zero-HP fallback.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[Last Chance] Post-Hurt lethal fallback failed: {ex}");
            }
        }

        /// <summary>
        /// Accepts a pose only if the avatar is not tumbling, its vertical speed is between -1.25
        /// and 2, its position is finite, and ground lies beneath. A ray starts 0.65 above the feet
        /// and runs 3.0 down, ignoring triggers and the avatar's own colliders. A hit counts if its
        /// normal's y is at least 0.55 (slopes up to about 56.6 degrees) and its distance is
        /// between 0.15 and 1.85; a floor at the feet gives 0.65 and passes, one 1.5 below the feet
        /// gives 2.15 and fails.
        /// </summary>
        private static bool TryCaptureGroundedSafeSnapshot(PlayerAvatar avatar, out PlayerSnapshot snapshot)
        {
            snapshot = null!;
            try
            {
                object? tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble")?.GetValue(avatar);
                FieldInfo? tumblingField = tumble == null ? null : AccessTools.Field(tumble.GetType(), "isTumbling");
                if (tumblingField != null && (bool)(tumblingField.GetValue(tumble) ?? false)) return false;

                PlayerController? controller = FindLocalPlayerController(avatar);
                Rigidbody? body = controller == null ? null : FindControllerRigidbody(controller);
                // Falls back to a Rigidbody on the avatar or any of its children, inactive ones
                // included, when no controller body is found.
                if (body == null)
                    body = avatar.GetComponent<Rigidbody>() ?? avatar.GetComponentInChildren<Rigidbody>(true);
                if (body != null && (body.velocity.y < -1.25f || body.velocity.y > 2f)) return false;

                Vector3 feetPosition = avatar.transform.position;
                if (!IsFinite(feetPosition)) return false;
                Vector3 rayOrigin = feetPosition + Vector3.up * 0.65f;
                int hitCount = Physics.RaycastNonAlloc(
                    rayOrigin, Vector3.down, SafeGroundHits, 3.0f, ~4, QueryTriggerInteraction.Ignore);
                float bestDistance = float.MaxValue;
                bool foundGround = false;
                for (int index = 0; index < hitCount; index++)
                {
                    RaycastHit hit = SafeGroundHits[index];
                    if (hit.collider == null || hit.collider.transform == avatar.transform
                        || hit.collider.transform.IsChildOf(avatar.transform)) continue;
                    if (hit.normal.y < 0.55f || hit.distance < 0.15f || hit.distance > 1.85f) continue;
                    if (hit.distance < bestDistance)
                    {
                        bestDistance = hit.distance;
                        foundGround = true;
                    }
                }
                if (!foundGround) return false;

                snapshot = CapturePlayerSnapshot(avatar);
                snapshot.CapturedAt = Time.unscaledTime;
                return true;
            }
            catch (Exception ex)
            {
                if (LastChanceConfig.EnableDebugLogs.Value)
                    Log.LogWarning("[Last Chance] Grounded snapshot check failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rejects NaN and infinite components so a corrupted transform is never stored as a safe
        /// pose.
        /// </summary>
        private static bool IsFinite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
            !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
            !float.IsNaN(value.z) && !float.IsInfinity(value.z);

        /// <summary>
        /// The avatar transform is set first because the controller and tumble targets are computed
        /// from it with TransformPoint. Each physics body gets its new pose, zero velocities and a
        /// Sleep then WakeUp, so it starts from rest but keeps simulating. Physics.SyncTransforms
        /// then pushes the transform changes into the physics scene at once. Any failure is logged
        /// as a warning and leaves the restore partly done.
        /// </summary>
        private static void RestorePlayerSnapshot(PlayerAvatar avatar, PlayerSnapshot snapshot)
        {
            try
            {
                Transform transform = avatar.transform;
                transform.SetPositionAndRotation(snapshot.Position, snapshot.Rotation);

                // Fields are written only when present with type Vector3; they are kept equal to
                // the restored position.
                SetVectorFieldIfPresent(avatar, "clientPosition", snapshot.Position);
                SetVectorFieldIfPresent(avatar, "clientPositionCurrent", snapshot.Position);

                PlayerController? controller = FindLocalPlayerController(avatar);
                if (controller != null)
                {
                    Vector3 desiredControllerPosition = snapshot.HasControllerTransform
                        ? transform.TransformPoint(snapshot.ControllerLocalPosition)
                        : snapshot.Position;
                    Quaternion desiredControllerRotation = snapshot.HasControllerTransform
                        ? transform.rotation * snapshot.ControllerLocalRotation
                        : snapshot.Rotation;
                    controller.transform.SetPositionAndRotation(desiredControllerPosition, desiredControllerRotation);
                    Rigidbody? controllerBody = FindControllerRigidbody(controller);
                    if (controllerBody != null)
                    {
                        controllerBody.position = desiredControllerPosition;
                        controllerBody.rotation = desiredControllerRotation;
                        controllerBody.velocity = Vector3.zero;
                        controllerBody.angularVelocity = Vector3.zero;
                        controllerBody.Sleep();
                        controllerBody.WakeUp();
                    }
                }

                object? tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble")?.GetValue(avatar);
                object? physObject = tumble == null ? null : AccessTools.Field(tumble.GetType(), "physGrabObject")?.GetValue(tumble);
                // The relative tumble position is used only when the grab object is a Component,
                // but the relative rotation is used whenever it was captured.
                if (physObject != null)
                {
                    Vector3 desiredPhysPosition = physObject is Component && snapshot.HasTumbleTransform
                        ? transform.TransformPoint(snapshot.TumbleLocalPosition)
                        : snapshot.Position;
                    Quaternion desiredPhysRotation = snapshot.HasTumbleTransform
                        ? transform.rotation * snapshot.TumbleLocalRotation
                        : snapshot.Rotation;
                    // Teleport(Vector3, Quaternion) is called only if the grab object's type
                    // defines it; its rb field is then set directly as well.
                    var teleport = AccessTools.Method(physObject.GetType(), "Teleport", new[] { typeof(Vector3), typeof(Quaternion) });
                    teleport?.Invoke(physObject, new object[] { desiredPhysPosition, desiredPhysRotation });

                    object? rbObject = AccessTools.Field(physObject.GetType(), "rb")?.GetValue(physObject);
                    if (rbObject is Rigidbody rb)
                    {
                        rb.position = desiredPhysPosition;
                        rb.rotation = desiredPhysRotation;
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        rb.Sleep();
                        rb.WakeUp();
                    }
                }

                object? visuals = AccessTools.Field(typeof(PlayerAvatar), "playerAvatarVisuals")?.GetValue(avatar);
                if (visuals != null) SetVectorFieldIfPresent(visuals, "visualPosition", snapshot.Position);

                Physics.SyncTransforms();
                Log.LogInfo($"[Last Chance] Restored revived player to rolling safe position {snapshot.Position}.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Last Chance] Could not fully restore revived player position: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-applies red eyes for each downed avatar at most every 5 s, with the network sync
        /// allowed every 6 s. Checks happen only on the 5 s ticks, so for an avatar first refreshed
        /// at t=0 the sync goes out at 0, 10, 20 and 30, and the ticks at 5, 15 and 25 are local
        /// only. Turning the option off during a downed session sends one disable for each key
        /// still marked active.
        /// </summary>
        private static void RefreshDownedRedEyes()
        {
            if (ActiveAvatars.Count == 0) return;
            float unscaledTime = Time.unscaledTime;
            foreach (KeyValuePair<string, PlayerAvatar> entry in ActiveAvatars)
            {
                string key = entry.Key;
                PlayerAvatar avatar = entry.Value;
                if (avatar == null) continue;
                if (!LastChanceConfig.EnableRedEyesEffect.Value)
                {
                    if (RedEyeActiveKeys.Contains(key)) SetRedEyes(avatar, false, true);
                    continue;
                }
                if (NextRedEyeRefresh.TryGetValue(key, out float nextLocalRefresh)
                    && unscaledTime < nextLocalRefresh)
                    continue;
                NextRedEyeRefresh[key] = unscaledTime + 5f;
                bool sendNetworkRefresh = !NextRedEyeNetworkSync.TryGetValue(key, out float nextNetworkSync)
                    || unscaledTime >= nextNetworkSync;
                if (sendNetworkRefresh) NextRedEyeNetworkSync[key] = unscaledTime + 6f;
                SetRedEyes(avatar, true, sendNetworkRefresh);
            }
        }

        /// <summary>
        /// Returns the static controller instance whenever it is set, whichever avatar was passed;
        /// otherwise searches the avatar's children, including inactive ones.
        /// </summary>
        private static PlayerController? FindLocalPlayerController(PlayerAvatar avatar)
        {
            try
            {
                object? instance = PlayerControllerInstanceField?.GetValue(null);
                if (instance is PlayerController controller) return controller;
            }
            catch { }
            return avatar.GetComponentInChildren<PlayerController>(true);
        }

        /// <summary>
        /// Tries an rb field, then an rb property, then a Rigidbody on the controller or its
        /// children.
        /// </summary>
        private static Rigidbody? FindControllerRigidbody(PlayerController controller)
        {
            try
            {
                object? fieldValue = AccessTools.Field(typeof(PlayerController), "rb")?.GetValue(controller);
                fieldValue ??= AccessTools.Property(typeof(PlayerController), "rb")?.GetValue(controller, null);
                if (fieldValue is Rigidbody rb) return rb;
            }
            catch { }
            return controller.GetComponent<Rigidbody>() ?? controller.GetComponentInChildren<Rigidbody>(true);
        }

        /// <summary>
        /// Writes nothing if the field is missing or not a Vector3, so renamed game fields skip
        /// silently.
        /// </summary>
        private static void SetVectorFieldIfPresent(object target, string fieldName, Vector3 value)
        {
            FieldInfo? field = AccessTools.Field(target.GetType(), fieldName);
            if (field != null && field.FieldType == typeof(Vector3)) field.SetValue(target, value);
        }

        /// <summary>
        /// Enabling is refused when the option is off, while disabling always runs so a stale
        /// effect can still be cleared. The override is applied on the local health component, and
        /// in multiplayer it is also sent to the other clients through the PhotonView RPC overload
        /// taking (string, RpcTarget, object[]). Disabling drops the key's refresh timers, so a
        /// later downed state starts with a fresh refresh and sync.
        /// </summary>
        private static void SetRedEyes(PlayerAvatar avatar, bool enabled, bool syncNetwork)
        {
            if (avatar == null) return;
            if (enabled && !LastChanceConfig.EnableRedEyesEffect.Value) return;
            string key = GetPlayerKey(avatar);
            try
            {
                PlayerHealth health = avatar.playerHealth;
                if (health == null || CachedEyeOverrideStateType == null || !CachedEyeOverrideStateType.IsEnum || CachedEyeMaterialOverrideMethod == null)
                {
                    Log.LogWarning("[Last Chance] Cached EyeOverrideState/PlayerHealth API is unavailable; red eyes are disabled for this build.");
                    return;
                }

                object state = Enum.ToObject(CachedEyeOverrideStateType, enabled ? 1 : 0);
                CachedEyeMaterialOverrideMethod.Invoke(health, new object[] { state, enabled ? 6.0f : 0.25f, 999999 });

                if (enabled) RedEyeActiveKeys.Add(key); else
                {
                    RedEyeActiveKeys.Remove(key);
                    NextRedEyeRefresh.Remove(key);
                    NextRedEyeNetworkSync.Remove(key);
                }

                if (syncNetwork && RuntimeCompatibilityGate.IsMultiplayerCached)
                {
                    object? view = CachedAvatarPhotonViewField?.GetValue(avatar);
                    view ??= CachedHealthPhotonViewField?.GetValue(health);
                    if (view != null && CachedPhotonRpcTargetType != null)
                    {
                        Type viewType = view.GetType();
                        if (!CachedPhotonRpcMethods.TryGetValue(viewType, out MethodInfo? rpc))
                        {
                            rpc = null;
                            foreach (MethodInfo candidate in viewType.GetMethods(
                                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
                            {
                                ParameterInfo[] parameters = candidate.GetParameters();
                                if (candidate.Name == "RPC" && parameters.Length == 3
                                    && parameters[0].ParameterType == typeof(string)
                                    && parameters[1].ParameterType == CachedPhotonRpcTargetType
                                    && parameters[2].ParameterType == typeof(object[]))
                                {
                                    rpc = candidate;
                                    break;
                                }
                            }
                            CachedPhotonRpcMethods[viewType] = rpc;
                        }
                        if (rpc != null)
                        {
                            object target;
                            // Uses the RpcTarget member named Others when it parses,
                            // case-insensitively, and otherwise the enum value 1.
                            try { target = Enum.Parse(CachedPhotonRpcTargetType, "Others", true); }
                            catch { target = Enum.ToObject(CachedPhotonRpcTargetType, 1); }
                            rpc.Invoke(view, new object[] { "EyeMaterialOverrideRPC", target, new object[] { state, true } });
                        }
                    }
                }
                if (enabled && LastChanceConfig.EnableDebugLogs.Value)
                    Log.LogInfo("[Last Chance] Native red-eye override refreshed.");
            }
            catch (Exception ex) { Log.LogWarning("[Last Chance] Native red-eye effect failed: " + ex.Message); }
        }

        /// <summary>
        /// Order: hide the HUD, turn the red eyes off, mark the death as forced, then call
        /// PlayerDeath(0). The finally block clears the key from every per-player table, including
        /// the rolling safe sample, even when PlayerDeath throws.
        /// </summary>
        private static void TriggerVanillaDeath(string key, PlayerAvatar avatar, DownedState reason)
        {
            try
            {
                NativeDownedHud.Hide();
                SetRedEyes(avatar, false, true);
                ForcedVanillaDeaths.Add(key);
                avatar.PlayerDeath(0);
                Log.LogInfo($"[Last Chance] Vanilla death triggered. Reason={reason}.");
            }
            catch (Exception ex)
            {
                Log.LogError($"[Last Chance] Could not call PlayerAvatar.PlayerDeath(int): {ex}");
            }
            finally
            {
                ForcedVanillaDeaths.Remove(key);
                PendingLethalDamage.Remove(key);
                PendingDamageHealth.Remove(key);
                DownedHealthComponents.Remove(key);
                DownedSnapshots.Remove(key);
                PendingPositionRestores.Remove(key);
                PendingPositionRestoreAvatars.Remove(key);
                PendingPositionRestoreTicks.Remove(key);
                LatestSafeSnapshots.Remove(key);
                NextRedEyeRefresh.Remove(key);
                NextRedEyeNetworkSync.Remove(key);
                RedEyeActiveKeys.Remove(key);
                ActiveAvatars.Remove(key);
                Sessions.Remove(key);
            }
        }

        /// <summary>
        /// Revives in place. A deadSet avatar first goes through Revive(false); then HP is set to
        /// the session's revived health, the avatar leaves ActiveAvatars and the tumble is ended,
        /// the safe pose is restored now and queued for three more frames, protection is applied,
        /// and red eyes are turned off. Any failure falls back to a vanilla death. On success the
        /// knockdown snapshot and the queued restore are kept for UpdatePendingPositionRestores to
        /// finish.
        /// </summary>
        private static void TriggerNativeRevive(string key, PlayerAvatar avatar, DownedSession session)
        {
            bool revived = false;
            try
            {
                DownedSnapshots.TryGetValue(key, out PlayerSnapshot? snapshot);

                if (!DownedHealthComponents.TryGetValue(key, out PlayerHealth? health) || health == null)
                    health = avatar.playerHealth;

                if (health == null || PlayerHealthValueField == null)
                    throw new InvalidOperationException("PlayerHealth or PlayerHealth.health is unavailable during revive.");

                // Only a genuinely dead avatar (deadSet) goes through vanilla
                // Revive(bool). Invincibility after the rescue also prevents a
                // normal environmental hit from immediately undoing the recovery.
                FieldInfo? deadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
                // A downed avatar normally has deadSet false, so Revive is skipped and only its
                // health value is rewritten.
                bool avatarTrulyDead = deadSet != null && (bool)(deadSet.GetValue(avatar) ?? false);
                if (avatarTrulyDead)
                {
                    MethodInfo? reviveMethod = AccessTools.Method(typeof(PlayerAvatar), "Revive", new[] { typeof(bool) });
                    if (reviveMethod == null)
                        throw new MissingMethodException("PlayerAvatar.Revive(bool) was not found for a genuinely dead avatar.");
                    reviveMethod.Invoke(avatar, new object[] { false });
                }

                // Converted to the field's own type so the write works for int or float storage;
                // for an integral field Convert rounds any fractional value to the nearest
                // integer, with halves going to the even one.
                object healthValue = Convert.ChangeType(session.RevivedHealth, PlayerHealthValueField.FieldType, CultureInfo.InvariantCulture);
                PlayerHealthValueField.SetValue(health, healthValue);

                // Leaves ActiveAvatars first, or the stand-up lock would refuse this TumbleSet(false).
                ActiveAvatars.Remove(key);
                StopNativeTumble(avatar);
                if (snapshot != null)
                {
                    // Restore immediately, then reapply the snapshot for several
                    // subsequent frames.
                    RestorePlayerSnapshot(avatar, snapshot);
                    PendingPositionRestores[key] = snapshot;
                    PendingPositionRestoreAvatars[key] = avatar;
                    PendingPositionRestoreTicks[key] = 3;
                }

                // A negative configured value becomes 0, which skips invincibility and protection
                // tracking but still shows the revived toast.
                float protectionSeconds = Mathf.Max(0f, LastChanceConfig.ProtectionSeconds.Value);
                ApplyReviveInvincibility(health, protectionSeconds);
                SetRedEyes(avatar, false, true);
                NativeDownedHud.ShowRevived(protectionSeconds);
                if (protectionSeconds > 0f)
                    ReviveProtectionRemaining[key] = protectionSeconds;
                revived = true;
                Log.LogInfo($"[Last Chance] Player revived in place after {session.TransferredHp:0.#} HP. Health={session.RevivedHealth}; protection={protectionSeconds:0.0}s.");
            }
            catch (Exception ex)
            {
                Log.LogError($"[Last Chance] In-place revive failed: {ex}");
                // Safety fallback: never leave the avatar in a fake revived
                // state. Death replaces the downed prompt, so hide it first.
                NativeDownedHud.Hide();
                try
                {
                    SetRedEyes(avatar, false, true);
                    ForcedVanillaDeaths.Add(key);
                    avatar.PlayerDeath(0);
                }
                catch (Exception fallback)
                {
                    Log.LogError($"[Last Chance] Vanilla death fallback after failed revive also failed: {fallback.Message}");
                }
                finally { ForcedVanillaDeaths.Remove(key); }
            }
            finally
            {
                DownedHealthComponents.Remove(key);
                ActiveAvatars.Remove(key);
                Sessions.Remove(key);
                // Only a failed revive clears the snapshot, queued restores and red eyes here; a
                // successful one leaves them to the per-frame restore loop.
                if (!revived)
                {
                    DownedSnapshots.Remove(key);
                    PendingPositionRestores.Remove(key);
                    PendingPositionRestoreAvatars.Remove(key);
                    PendingPositionRestoreTicks.Remove(key);
                    SetRedEyes(avatar, false, true);
                }
            }
        }

        /// <summary>
        /// Clears the tumble override, first through its timer field and then
        /// TumbleOverrideTime(0), then calls TumbleSet with all false arguments, using the
        /// three-parameter overload if it exists, otherwise the two-parameter one.
        /// </summary>
        private static void StopNativeTumble(PlayerAvatar avatar)
        {
            try
            {
                Type? tumbleType = AccessTools.TypeByName("PlayerTumble");
                object? tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble")?.GetValue(avatar);
                if (tumble == null || tumbleType == null) return;

                AccessTools.Field(tumbleType, "tumbleOverrideTimer")?.SetValue(tumble, 0f);
                MethodInfo? overrideMethod = AccessTools.Method(tumbleType, "TumbleOverrideTime", new[] { typeof(float) });
                overrideMethod?.Invoke(tumble, new object[] { 0f });

                MethodInfo? setMethod = AccessTools.Method(tumbleType, "TumbleSet", new[] { typeof(bool), typeof(bool), typeof(bool) })
                    ?? AccessTools.Method(tumbleType, "TumbleSet", new[] { typeof(bool), typeof(bool) });
                if (setMethod != null)
                {
                    object[] args = setMethod.GetParameters().Length == 3
                        ? new object[] { false, false, false }
                        : new object[] { false, false };
                    setMethod.Invoke(tumble, args);
                }
            }
            catch (Exception ex) { Log.LogWarning("[Last Chance] Could not end native tumble cleanly: " + ex.Message); }
        }

        /// <summary>
        /// Zero or negative durations do nothing. InvincibleSet(float) is preferred, otherwise the
        /// invincibleTimer field is written directly, and a warning is logged only when both are
        /// missing.
        /// </summary>
        private static void ApplyReviveInvincibility(PlayerHealth health, float seconds)
        {
            if (health == null || seconds <= 0f) return;
            try
            {
                MethodInfo? method = AccessTools.Method(typeof(PlayerHealth), "InvincibleSet", new[] { typeof(float) });
                if (method != null) { method.Invoke(health, new object[] { seconds }); return; }
                FieldInfo? timer = AccessTools.Field(typeof(PlayerHealth), "invincibleTimer");
                timer?.SetValue(health, seconds);
                if (timer == null)
                    Log.LogWarning("[Last Chance] PlayerHealth.InvincibleSet(float) and invincibleTimer were not found; revive protection may be unavailable.");
            }
            catch (Exception ex) { Log.LogWarning("[Last Chance] Could not apply revive invincibility: " + ex.Message); }
        }

        /// <summary>
        /// A true return means the pack was handled here and ordinary healing should not apply,
        /// even when the contribution was rejected. False means the player is not downed, or
        /// processing failed, so normal healing goes ahead. Each accepted pack pauses the countdown
        /// for 0.25 s.
        /// </summary>
        internal static bool TryConsumeHealthPackForDownedPlayer(PlayerHealth healthComponent, int healAmount)
        {
            try
            {
                PlayerAvatar? avatar = GetAvatarFromHealth(healthComponent);
                if (avatar == null || !IsDowned(avatar)) return false;

                string key = GetPlayerKey(avatar);
                if (healAmount <= 0 || !Sessions.TryAddHealthPackContribution(key, healAmount))
                {
                    Log.LogWarning($"[Last Chance] Ignored non-positive or unavailable health-pack contribution: {healAmount}.");
                    return true; // no ordinary health application while still downed
                }

                Sessions.TryGet(key, out DownedSession? session);
                session?.PauseCountdownFor(0.25f);
                Log.LogInfo($"[Last Chance] Healing contribution: +{healAmount} HP; accumulated={session?.TransferredHp:0.#}/{session?.RequiredTransferHp:0.#}.");
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError($"[Last Chance] Could not process a health pack on a downed player: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Solo-only test path that follows the real order: mark pending, begin downed, then zero
        /// HP; the marker is cleared if the session cannot start. Returns true at once if the
        /// player is already downed.
        /// </summary>
        internal static bool DevStartLocalDowned()
        {
            if (!RuntimeCompatibilityGate.IsAllowedNow() || !RuntimeCompatibilityGate.IsSoloGameplayCached) return false;
            PlayerAvatar? avatar = FindCurrentLocalAvatar();
            if (avatar == null || avatar.playerHealth == null) return false;
            if (IsDowned(avatar)) return true;
            MarkLethalDamagePending(avatar, avatar.playerHealth);
            if (!TryBeginDowned(avatar))
            {
                ClearLethalDamagePending(avatar);
                return false;
            }
            SetPendingPlayerHealthToZero(avatar);
            return true;
        }

        /// <summary>
        /// Solo-only; adds progress through the same contribution path health packs use, and
        /// rejects amounts of 0 or less.
        /// </summary>
        internal static bool DevAddReviveProgress(float amount)
        {
            if (!RuntimeCompatibilityGate.IsAllowedNow() || !RuntimeCompatibilityGate.IsSoloGameplayCached || amount <= 0f)
                return false;
            PlayerAvatar? avatar = FindCurrentLocalAvatar();
            return avatar != null && IsDowned(avatar)
                && Sessions.TryAddHealthPackContribution(GetPlayerKey(avatar), amount);
        }

        /// <summary>
        /// Submits exactly the remaining requirement so the session completes on its own next
        /// update; the 0.1 floor keeps the amount positive, so a RemainingTransferHp of 0 is sent
        /// as 0.1.
        /// </summary>
        internal static bool DevReviveLocalImmediately()
        {
            if (!RuntimeCompatibilityGate.IsAllowedNow() || !RuntimeCompatibilityGate.IsSoloGameplayCached) return false;
            PlayerAvatar? avatar = FindCurrentLocalAvatar();
            if (avatar == null || !IsDowned(avatar)) return false;
            string key = GetPlayerKey(avatar);
            if (!Sessions.TryGet(key, out DownedSession? session) || session == null
                || session.State != DownedState.WaitingForHelp) return false;
            float remainingNeeded = Mathf.Max(0.1f, session.RemainingTransferHp);
            return Sessions.TryAddHealthPackContribution(key, remainingNeeded);
        }

        /// <summary>
        /// Refuses while downed so it cannot bypass the revive flow. HealOther(int, bool) is
        /// preferred; otherwise HP is clamped between 0 and the larger of current and max. For
        /// example current 80, amount 30, max 100 gives 100, while current 120 above max 100 stays
        /// 120.
        /// </summary>
        internal static bool DevHealLocalPlayer(int amount)
        {
            if (!RuntimeCompatibilityGate.IsAllowedNow() || !RuntimeCompatibilityGate.IsSoloGameplayCached || amount <= 0) return false;
            PlayerAvatar? avatar = FindCurrentLocalAvatar();
            PlayerHealth? health = avatar == null ? null : avatar.playerHealth;
            if (health == null || PlayerHealthValueField == null) return false;
            try
            {
                if (IsDowned(avatar)) return false;
                MethodInfo? healMethod = typeof(PlayerHealth).GetMethod(
                    "HealOther", InstanceMemberFlags, null,
                    new[] { typeof(int), typeof(bool) }, null);
                if (healMethod != null)
                {
                    healMethod.Invoke(health, new object[] { amount, true });
                    return true;
                }

                int currentHp = Convert.ToInt32(PlayerHealthValueField.GetValue(health), CultureInfo.InvariantCulture);
                int maxHp = PlayerHealthMaxValueField == null
                    ? currentHp + amount
                    : Convert.ToInt32(PlayerHealthMaxValueField.GetValue(health), CultureInfo.InvariantCulture);
                int correctedHp = Mathf.Clamp(currentHp + amount, 0, Mathf.Max(currentHp, maxHp));
                PlayerHealthValueField.SetValue(health,
                    Convert.ChangeType(correctedHp, PlayerHealthValueField.FieldType, CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex) { Log.LogWarning("[Last Chance] Developer heal action failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Unity calls OnGUI for each GUI event, so the dev menu draws through IMGUI, possibly
        /// several times per frame.
        /// </summary>
        private void OnGUI() => DevTestMenu.Draw();

        /// <summary>
        /// Uses the avatar's tumble field when it holds a Component, otherwise searches children
        /// for a PlayerTumble, inactive ones included. It calls TumbleSet(true, false), or
        /// TumbleRequest(true, false) when TumbleSet is missing, and logs each missing piece.
        /// </summary>
        private static void ForceNativeTumble(PlayerAvatar avatar)
        {
            try
            {
                Type? tumbleType = AccessTools.TypeByName("PlayerTumble");
                if (tumbleType == null)
                {
                    Log.LogWarning("[Last Chance] PlayerTumble type was not found; automatic tumble is unavailable in this game build.");
                    return;
                }

                Component? tumbleComponent = null;
                FieldInfo? field = AccessTools.Field(typeof(PlayerAvatar), "tumble");
                if (field?.GetValue(avatar) is Component tumbleInField) tumbleComponent = tumbleInField;
                else tumbleComponent = avatar.GetComponentInChildren(tumbleType, true);

                if (tumbleComponent == null)
                {
                    Log.LogWarning("[Last Chance] PlayerTumble component was not found on the downed avatar.");
                    return;
                }

                MethodInfo? setMethod =
                    AccessTools.Method(tumbleType, "TumbleSet", new[] { typeof(bool), typeof(bool) })
                    ?? AccessTools.Method(tumbleType, "TumbleRequest", new[] { typeof(bool), typeof(bool) });

                if (setMethod == null)
                {
                    Log.LogWarning("[Last Chance] No supported TumbleSet/TumbleRequest(bool, bool) method was found.");
                    return;
                }

                setMethod.Invoke(tumbleComponent, new object[] { true, false });
                Log.LogInfo($"[Last Chance] Native tumble requested through {tumbleType.Name}.{setMethod.Name}(true, false).");
            }
            catch (Exception ex)
            {
                Log.LogError($"[Last Chance] Native tumble request failed: {ex}");
            }
        }

        /// <summary>
        /// Patches are removed first so no hook runs against tables being cleared; then the HUD,
        /// the grab patch and the gate are reset and every static table emptied, with the avatar
        /// map and sessions cleared last.
        /// </summary>
        private void OnDestroy()
        {
            DevTestMenu.Dispose();

            try { _harmony?.UnpatchAll(_harmony.Id); }
            catch (Exception ex) { Logger.LogError($"Error while removing Harmony patches: {ex}"); }

            NativeDownedHud.Dispose();
            PendingLethalDamage.Clear();
            PendingDamageHealth.Clear();
            DownedHealthComponents.Clear();
            ForcedVanillaDeaths.Clear();
            DownedSnapshots.Clear();
            PendingPositionRestores.Clear();
            PendingPositionRestoreAvatars.Clear();
            PendingPositionRestoreTicks.Clear();
            LatestSafeSnapshots.Clear();
            NextRedEyeRefresh.Clear();
            NextRedEyeNetworkSync.Clear();
            RedEyeActiveKeys.Clear();
            DownedReplicaCacheById.Clear();
            DownedPlayerHealthGrabPatch.Reset();
            RuntimeCompatibilityGate.Reset();
            _cachedLocalAvatar = null;
            ReviveProtectionRemaining.Clear();

            ActiveAvatars.Clear();
            Sessions.Clear();
        }
    }
}
