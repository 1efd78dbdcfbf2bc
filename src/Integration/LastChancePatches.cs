/*
 * Hooks the game's health and death methods through Harmony so that a lethal hit on the local
 * player starts a downed state instead of death. The Hurt patch sets a pending-lethal marker
 * before the vanilla call, asks the plugin to start a downed state afterwards, and clears the
 * marker whether or not the call throws. PlayerDeath, Death and Kill calls are cancelled when a
 * downed state can begin, and heal calls on a downed player can be taken over as revive progress.
 * RuntimeCompatibilityGate decides whether any of this may run, from cached level, shop, menu and
 * multiplayer flags plus a Photon version handshake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LastChance.Configuration;
using LastChance.Core;

namespace LastChance.Integration
{
    /// <summary>
    /// Lets the plugin take over a heal aimed at a downed player; when it does, the vanilla heal is
    /// skipped.
    /// </summary>
    [HarmonyPatch]
    internal static class PlayerHealthHealOtherPatch
    {
        /// <summary>
        /// Patches every non-abstract HealOther or HealOtherRPC overload whose parameters are
        /// exactly (int, bool), and logs each hook so the installed targets can be checked in the
        /// log.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in typeof(PlayerHealth).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if ((!string.Equals(method.Name, "HealOther", StringComparison.Ordinal)
                    && !string.Equals(method.Name, "HealOtherRPC", StringComparison.Ordinal))
                    || method.IsAbstract
                    || method.GetParameters().Length != 2
                    || method.GetParameters()[0].ParameterType != typeof(int)
                    || method.GetParameters()[1].ParameterType != typeof(bool)) continue;

                LastChancePlugin.Log.LogInfo(
                    "[Last Chance] Health-pack revive hook installed: " +
                    $"PlayerHealth.{method.Name}(Int32, Boolean).");
                yield return method;
            }
        }

        /// <summary>
        /// __0 is the int argument of the patched call. Returning false skips the original heal,
        /// which happens only when TryConsumeHealthPackForDownedPlayer reports that it used the
        /// heal; in every other case vanilla healing runs.
        /// </summary>
        static bool Prefix(PlayerHealth __instance, int __0)
        {
            return !LastChancePlugin.TryConsumeHealthPackForDownedPlayer(__instance, __0);
        }
    }

    // Observe the vanilla Hurt call just before it executes.
    [HarmonyPatch]
    internal static class PlayerHealthHurtPatch
    {
        /// <summary>
        /// Unlike the heal hook, any signature is accepted here: every non-abstract Hurt or HurtRPC
        /// overload is patched, and its parameter type names are written to the log.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in typeof(PlayerHealth).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if ((!string.Equals(method.Name, "Hurt", StringComparison.Ordinal)
                    && !string.Equals(method.Name, "HurtRPC", StringComparison.Ordinal))
                    || method.IsAbstract) continue;

                LastChancePlugin.Log.LogInfo(
                    $"[Last Chance] Lethal-damage observer installed: PlayerHealth.{method.Name}(" +
                    $"{string.Join(", ", Array.ConvertAll(method.GetParameters(), p => p.ParameterType.Name))}).");
                yield return method;
            }
        }

        /// <summary>
        /// Only the local player's avatar is handled; remote avatars and health objects with no
        /// avatar fall through to vanilla. A player who is already downed takes no further damage,
        /// because the original is skipped. Otherwise the pending marker is set before vanilla
        /// damage runs, and Postfix or Finalizer clears it afterwards.
        /// </summary>
        static bool Prefix(PlayerHealth __instance)
        {
            if (__instance == null) return true;
            try
            {
                var player = LastChancePlugin.GetAvatarFromHealth(__instance);
                if (player == null || !LastChancePlugin.IsLocalAvatar(player)) return true;
                if (LastChancePlugin.IsDowned(player)) return false;
                LastChancePlugin.MarkLethalDamagePending(player, __instance);
            }
            catch (Exception ex)
            {
                // A failure here is logged and damage proceeds, so an error in this hook never
                // blocks the game's own health logic.
                LastChancePlugin.Log.LogError($"[Last Chance] Hurt observation failed; allowing vanilla damage. {ex}");
            }
            return true;
        }

        /// <summary>
        /// Runs after vanilla Hurt returns normally; the finally block clears the marker even if
        /// the downed-start attempt throws.
        /// </summary>
        static void Postfix(PlayerHealth __instance)
        {
            try { LastChancePlugin.TryStartDownedAfterLethalHurt(__instance); }
            finally { ClearPending(__instance); }
        }

        /// <summary>
        /// Harmony finalizers run whether or not the original threw, so this also clears the marker
        /// when vanilla Hurt throws and Postfix is skipped. Returning __exception unchanged lets
        /// the same error reach the game.
        /// </summary>
        static Exception Finalizer(PlayerHealth __instance, Exception __exception)
        {
            ClearPending(__instance);
            return __exception;
        }

        /// <summary>
        /// On a normal Hurt call this runs twice, once from Postfix and once from Finalizer.
        /// Failures are only logged as warnings and never rethrown.
        /// </summary>
        private static void ClearPending(PlayerHealth health)
        {
            try
            {
                var player = LastChancePlugin.GetAvatarFromHealth(health);
                if (player != null) LastChancePlugin.ClearLethalDamagePending(player);
            }
            catch (Exception ex)
            {
                LastChancePlugin.Log.LogWarning($"[Last Chance] Could not clear Hurt marker: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Cancels a native death for the local player when a downed state can be started in its place.
    /// </summary>
    [HarmonyPatch]
    internal static class PlayerDeathInterceptionPatch
    {
        /// <summary>
        /// Covers every non-abstract PlayerAvatar.PlayerDeath and every PlayerHealth.Death or Kill
        /// overload, so whichever of these the game calls is intercepted. Because the declaring
        /// types differ, the shared Prefix receives the instance as object.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in typeof(PlayerAvatar).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.IsAbstract) continue;
                if (method.Name == "PlayerDeath")
                {
                    LastChancePlugin.Log.LogInfo(
                        $"[Last Chance] Death interceptor installed: PlayerAvatar.{method.Name}(" +
                        $"{string.Join(", ", Array.ConvertAll(method.GetParameters(), p => p.ParameterType.Name))}).");
                    yield return method;
                }
            }

            foreach (var method in typeof(PlayerHealth).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.IsAbstract) continue;
                if (method.Name == "Death" || method.Name == "Kill")
                {
                    LastChancePlugin.Log.LogInfo(
                        $"[Last Chance] Death interceptor installed: PlayerHealth.{method.Name}.");
                    yield return method;
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order. A forced vanilla death is tested before the downed
        /// check, so when IsForcedVanillaDeath returns true the death proceeds even for a
        /// downed player. A death arriving while downed is swallowed. Only after TryBeginDowned
        /// succeeds is health set to zero and the original skipped; if the downed state can't
        /// begin, the vanilla death runs.
        /// </summary>
        static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            try
            {
                var player = ResolveAvatar(__instance);
                if (player == null || !LastChancePlugin.IsLocalAvatar(player)) return true;
                if (LastChancePlugin.IsForcedVanillaDeath(player)) return true;
                if (LastChancePlugin.IsDowned(player)) return false;
                // IsAllowedNow forces a full refresh instead of reading the cached flags, so a
                // level or lobby change inside the 2.5-second poll window is seen before a death
                // is cancelled.
                if (!RuntimeCompatibilityGate.IsAllowedNow()) return true;

                LastChancePlugin.MarkLethalDamagePending(player, player.playerHealth);
                if (!LastChancePlugin.TryBeginDowned(player)) return true;
                LastChancePlugin.SetPendingPlayerHealthToZero(player);
                LastChancePlugin.Log.LogWarning(
                    $"[Last Chance] Intercepted lethal transition at {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}; native death was cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                // Any exception lets the vanilla death run normally.
                LastChancePlugin.Log.LogError(
                    $"[Last Chance] Death interception failed at {__originalMethod.Name}; allowing vanilla death. {ex}");
                return true;
            }
        }

        /// <summary>
        /// Any other instance type yields null, which makes Prefix fall through to vanilla.
        /// </summary>
        private static PlayerAvatar ResolveAvatar(object instance)
        {
            if (instance is PlayerAvatar avatar) return avatar;
            if (instance is PlayerHealth health) return LastChancePlugin.GetAvatarFromHealth(health);
            return null;
        }
    }

    /// <summary>
    /// Local compatibility policy for the running game process.  A multiplayer
    /// lobby is only treated as compatible after every visible Photon player
    /// advertises this exact mod version.
    /// </summary>
    internal static class RuntimeCompatibilityGate
    {
        private const string VersionProperty = "LastChance.Version";
        /// <summary>
        /// Seconds of unscaled time between refreshes triggered by Tick.
        /// </summary>
        private const float ContextPollInterval = 2.5f;
        /// <summary>
        /// Game types and helpers are looked up by name through reflection. When one is absent, the
        /// field is null and every read through it yields false or null.
        /// </summary>
        private static readonly Type SemiFuncType = AccessTools.TypeByName("SemiFunc");
        private static readonly MethodInfo MenuLevelMethod = ResolveStaticBoolMethod(SemiFuncType, "MenuLevel");
        private static readonly MethodInfo IsMultiplayerMethod = ResolveStaticBoolMethod(SemiFuncType, "IsMultiplayer");
        private static readonly MethodInfo RunIsShopMethod = ResolveStaticBoolMethod(SemiFuncType, "RunIsShop");
        private static readonly MethodInfo RunIsLevelMethod = ResolveStaticBoolMethod(SemiFuncType, "RunIsLevel");
        private static readonly Type RunManagerType = AccessTools.TypeByName("RunManager");
        private static readonly Type PhotonNetworkType = AccessTools.TypeByName("Photon.Pun.PhotonNetwork");
        private static readonly Type PhotonHashtableType = AccessTools.TypeByName("ExitGames.Client.Photon.Hashtable");
        /// <summary>
        /// Member lookups are cached per (type, name, static) key, misses included as null, so
        /// repeated polls don't scan the type again.
        /// </summary>
        private static readonly Dictionary<(Type type, string name, bool isStatic), MemberInfo> MemberCache = new();
        private static readonly Dictionary<Type, MethodInfo> SetCustomPropertiesMethodCache = new();
        private static float _nextPollAt;
        private static bool _cachedAllowed;
        private static bool _cachedMultiplayer;
        private static bool _cachedLevel;
        private static bool _cachedShop;
        private static bool _cachedMenu;
        /// <summary>
        /// Starts at -1, which never equals a real count, so the first handshake always opens a new
        /// wait window.
        /// </summary>
        private static int _trackedPlayerCount = -1;
        private static float _roomHandshakeStartedAt;
        /// <summary>
        /// A different room reference, or a change in _trackedPlayerCount, restarts the handshake
        /// window.
        /// </summary>
        private static object _trackedRoom;
        private static bool _lobbyCompatible;
        /// <summary>
        /// Last compatibility value written to the log; null means nothing has been logged, so the
        /// next result is always logged.
        /// </summary>
        private static bool? _lastLoggedCompatibility;

        /// <summary>
        /// Refreshes only once the poll time has passed. Unscaled time keeps polling going even
        /// when the game's time scale is zero.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < _nextPollAt) return;
            RefreshState();
        }

        /// <summary>
        /// These reads never refresh and never recheck EnableMod, so they can be up to one poll
        /// interval out of date.
        /// </summary>
        internal static bool IsAllowedCached => _cachedAllowed;
        internal static bool IsMultiplayerCached => _cachedMultiplayer;
        /// <summary>
        /// True only in a non-shop level where the mod is allowed and no multiplayer session is
        /// active.
        /// </summary>
        internal static bool IsSoloGameplayCached => _cachedAllowed && _cachedLevel && !_cachedShop && !_cachedMultiplayer;

        /// <summary>
        /// Refreshes at once, which also pushes the next Tick poll a full interval later.
        /// </summary>
        internal static bool IsAllowedNow()
        {
            RefreshState();
            return LastChanceConfig.EnableMod.Value && _cachedAllowed;
        }

        /// <summary>
        /// All flags are cleared first, so any early return leaves the gate closed. A menu level
        /// stops evaluation before the multiplayer and shop lookups. A shop also counts as a level,
        /// and in the shop EnableInShop alone grants permission, with no Photon handshake. Solo
        /// play uses EnableInSinglePlayer. Multiplayer with DisableOnUnmoddedLobby off is allowed
        /// outright; otherwise the handshake result decides.
        /// </summary>
        private static void RefreshState()
        {
            _nextPollAt = Time.unscaledTime + ContextPollInterval;
            _cachedAllowed = false;
            _cachedShop = false;
            _cachedLevel = false;
            _cachedMultiplayer = false;
            _cachedMenu = false;
            if (!LastChanceConfig.EnableMod.Value) return;

            _cachedMenu = InvokeBool(MenuLevelMethod);
            if (_cachedMenu) return;
            _cachedMultiplayer = InvokeBool(IsMultiplayerMethod);
            // Either SemiFunc.RunIsShop or RunManager.instance.levelIsShop reporting true is
            // enough to mark the shop.
            _cachedShop = InvokeBool(RunIsShopMethod) || IsRunManagerInShop();
            _cachedLevel = InvokeBool(RunIsLevelMethod) || _cachedShop;
            if (!_cachedLevel) return;

            if (_cachedShop)
            {
                _cachedAllowed = LastChanceConfig.EnableInShop.Value;
            }
            else if (!_cachedLevel)
            {
                _cachedAllowed = false;
            }
            else if (!_cachedMultiplayer)
            {
                _lobbyCompatible = true;
                _cachedAllowed = LastChanceConfig.EnableInSinglePlayer.Value;
            }
            else if (!LastChanceConfig.DisableOnUnmoddedLobby.Value)
            {
                _lobbyCompatible = true;
                _cachedAllowed = true;
            }
            else
            {
                RefreshPhotonHandshake();
                _cachedAllowed = _lobbyCompatible;
            }

            if (LastChanceConfig.EnableDebugLogs.Value)
                LastChancePlugin.Log.LogInfo(
                    $"[Last Chance] Context poll: menu={_cachedMenu}, level={_cachedLevel}, shop={_cachedShop}, multiplayer={_cachedMultiplayer}, allowed={_cachedAllowed}.");
        }

        /// <summary>
        /// Returns the gate to its starting state: closed, with no tracked room and a poll due on
        /// the next Tick. The next multiplayer evaluation then begins a fresh handshake.
        /// </summary>
        internal static void Reset()
        {
            _trackedRoom = null;
            _trackedPlayerCount = -1;
            _lobbyCompatible = false;
            _roomHandshakeStartedAt = 0f;
            _nextPollAt = 0f;
            _lastLoggedCompatibility = null;
            _cachedAllowed = false;
            _cachedMultiplayer = false;
            _cachedLevel = false;
            _cachedShop = false;
            _cachedMenu = false;
        }

        /// <summary>
        /// Reads PhotonNetwork.CurrentRoom, LocalPlayer and PlayerList through reflection and stays
        /// incompatible until all three are available. The local player then advertises its
        /// version, and every non-null player's custom properties must carry the same string. Each
        /// time the local version is advertised successfully, the lobby check runs again, so
        /// compatibility can still turn on after a mismatch was reported.
        /// </summary>
        private static void RefreshPhotonHandshake()
        {
            if (PhotonNetworkType == null)
            {
                SetCompatibility(false, "PhotonNetwork could not be found.");
                return;
            }

            var room = ReadStaticMember(PhotonNetworkType, "CurrentRoom");
            var localPlayer = ReadStaticMember(PhotonNetworkType, "LocalPlayer");
            var playerListObject = ReadStaticMember(PhotonNetworkType, "PlayerList");
            if (room == null || localPlayer == null || playerListObject is not IEnumerable players)
            {
                SetCompatibility(false, "Waiting for the multiplayer room/player list.");
                return;
            }

            int count = 0;
            // Null entries are skipped both here and in the version check below.
            foreach (var entry in players) if (entry != null) count++;
            // For example, a third player joining a two-player room changes the count from 2 to 3
            // and restarts the six-second window, even though the room object is the same.
            if (!ReferenceEquals(room, _trackedRoom) || count != _trackedPlayerCount)
            {
                _trackedRoom = room;
                _trackedPlayerCount = count;
                _roomHandshakeStartedAt = Time.unscaledTime;
                _lobbyCompatible = false;
                _lastLoggedCompatibility = null;
            }

            if (!AdvertiseLocalPlayer(localPlayer))
            {
                SetCompatibility(false, "Could not advertise this Last Chance version to Photon.");
                return;
            }

            bool allMatch = true;
            foreach (var player in players)
            {
                if (player == null) continue;
                if (!HasMatchingVersion(player)) { allMatch = false; break; }
            }

            // Example: if the window started at t=10, a mismatch seen at t=14 still reports
            // waiting, and one seen at t=17 reports the final mismatch. Both write false, and
            // SetCompatibility logs only changes, so the second message is not logged when the
            // first one was.
            if (!allMatch && Time.unscaledTime - _roomHandshakeStartedAt < 6.0f)
            {
                SetCompatibility(false, $"Waiting for all players to advertise Last Chance {LastChancePlugin.PluginVersion}.");
                return;
            }

            SetCompatibility(allMatch,
                allMatch
                    ? $"All players advertise Last Chance {LastChancePlugin.PluginVersion}."
                    : $"At least one player is missing Last Chance {LastChancePlugin.PluginVersion}; downed gameplay is disabled in this room.");
        }

        /// <summary>
        /// Skips the write when the local player's properties already match, so polls don't resend
        /// it. Otherwise it builds a Photon Hashtable holding the version key and calls the first
        /// SetCustomProperties overload whose first parameter accepts that Hashtable. The overload
        /// found, or null, is cached per player type. Extra parameters receive their declared
        /// default, or null if there is none. Returns true as soon as the call completes without an
        /// exception.
        /// </summary>
        private static bool AdvertiseLocalPlayer(object localPlayer)
        {
            try
            {
                if (HasMatchingVersion(localPlayer)) return true;
                if (PhotonHashtableType == null) return false;
                var values = Activator.CreateInstance(PhotonHashtableType);
                if (values is not IDictionary dictionary) return false;
                dictionary[VersionProperty] = LastChancePlugin.PluginVersion;

                var playerType = localPlayer.GetType();
                if (!SetCustomPropertiesMethodCache.TryGetValue(playerType, out var method))
                {
                    method = null;
                    foreach (var candidate in playerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (!string.Equals(candidate.Name, "SetCustomProperties", StringComparison.Ordinal)) continue;
                        var parameters = candidate.GetParameters();
                        // IsAssignableFrom accepts a parameter typed as the Hashtable itself or as
                        // any type it derives from or implements.
                        if (parameters.Length >= 1 && parameters[0].ParameterType.IsAssignableFrom(PhotonHashtableType))
                        {
                            method = candidate; break;
                        }
                    }
                    SetCustomPropertiesMethodCache[playerType] = method;
                }
                if (method == null) return false;
                var methodParameters = method.GetParameters();
                var arguments = new object[methodParameters.Length];
                arguments[0] = values;
                for (int i = 1; i < methodParameters.Length; i++)
                    arguments[i] = methodParameters[i].HasDefaultValue ? methodParameters[i].DefaultValue : null;
                method.Invoke(localPlayer, arguments);
                return true;
            }
            catch (Exception ex)
            {
                LastChancePlugin.Log.LogWarning($"[Last Chance] Photon compatibility advertisement failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A match needs CustomProperties to be an IDictionary holding the key, with a value whose
        /// string form equals the version exactly (ordinal comparison). A missing key, a different
        /// type or any exception counts as no match.
        /// </summary>
        private static bool HasMatchingVersion(object player)
        {
            try
            {
                var props = ReadInstanceMember(player, "CustomProperties");
                if (props is not IDictionary dictionary || !dictionary.Contains(VersionProperty)) return false;
                return string.Equals(Convert.ToString(dictionary[VersionProperty]), LastChancePlugin.PluginVersion, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Anything other than a boxed true counts as not in the shop, including a missing instance
        /// or a missing member.
        /// </summary>
        private static bool IsRunManagerInShop()
        {
            try
            {
                var instance = ReadStaticMember(RunManagerType, "instance");
                if (instance == null) return false;
                var value = ReadInstanceMember(instance, "levelIsShop");
                return value is bool b && b;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only a static, parameterless method returning bool is accepted; any other shape resolves
        /// to null, which InvokeBool reads as false.
        /// </summary>
        private static MethodInfo ResolveStaticBoolMethod(Type type, string methodName)
        {
            if (type == null) return null;
            var method = AccessTools.Method(type, methodName, Type.EmptyTypes);
            return method is { IsStatic: true } && method.ReturnType == typeof(bool) ? method : null;
        }

        /// <summary>
        /// A null method, a null result and an exception all read as false, so a missing game
        /// helper keeps the gate closed instead of throwing.
        /// </summary>
        private static bool InvokeBool(MethodInfo method)
        {
            if (method == null) return false;
            try { return (bool)(method.Invoke(null, null) ?? false); }
            catch { return false; }
        }

        /// <summary>
        /// A property wins over a field of the same name. A miss is cached as null and returned on
        /// every later lookup.
        /// </summary>
        private static MemberInfo GetCachedMember(Type type, string name, bool isStatic)
        {
            var key = (type, name, isStatic);
            if (MemberCache.TryGetValue(key, out var cached)) return cached;

            var flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            MemberInfo member = type.GetProperty(name, flags);
            if (member == null)
            {
                member = type.GetField(name, flags);
            }
            MemberCache[key] = member;
            return member;
        }

        /// <summary>
        /// A property counts only when its getter is static; a static field is read with no target.
        /// </summary>
        private static object ReadStaticMember(Type type, string name)
        {
            if (type == null) return null;
            switch (GetCachedMember(type, name, true))
            {
                case PropertyInfo property: return property.GetMethod is { IsStatic: true } ? property.GetValue(null, null) : null;
                case FieldInfo field: return field.GetValue(null);
                default: return null;
            }
        }

        /// <summary>
        /// Nothing here checks instance for null. Current callers either test it first or catch the
        /// exception.
        /// </summary>
        private static object ReadInstanceMember(object instance, string name)
        {
            switch (GetCachedMember(instance.GetType(), name, false))
            {
                case PropertyInfo property: return property.GetValue(instance, null);
                case FieldInfo field: return field.GetValue(instance);
                default: return null;
            }
        }

        /// <summary>
        /// The result is always stored but logged only when it differs from the last logged value,
        /// so a steady state is logged once. A new room resets that value, so the room's first
        /// result is logged.
        /// </summary>
        private static void SetCompatibility(bool compatible, string message)
        {
            _lobbyCompatible = compatible;
            if (_lastLoggedCompatibility.HasValue && _lastLoggedCompatibility.Value == compatible) return;
            _lastLoggedCompatibility = compatible;
            if (compatible) LastChancePlugin.Log.LogInfo("[Last Chance] " + message);
            else LastChancePlugin.Log.LogWarning("[Last Chance] " + message);
        }
    }
}
