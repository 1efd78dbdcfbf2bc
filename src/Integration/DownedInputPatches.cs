/*
 * Holds downed players still and silent on the input side. A prefix skips Footstep for any downed
 * avatar. Postfixes zero the movement axis and vector getters whenever the plugin reports a downed
 * local player, whatever object the getter belongs to. Getters are found by name: each one patched
 * is logged, and a single message is written when none exist. A tumble prefix skips PlayerTumble
 * calls whose leading bool is false when the component's avatar is downed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LastChance.Integration
{
    [HarmonyPatch]
    internal static class DownedFootstepPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo method = AccessTools.Method(typeof(PlayerAvatar), "Footstep");
            if (method != null) yield return method;
        }

        [HarmonyPrefix]
        static bool Prefix(PlayerAvatar __instance) => !LastChancePlugin.IsDownedOrDownedReplica(__instance);
    }

    [HarmonyPatch]
    internal static class DownedMovementAxesPatch
    {
        /// <summary>
        /// Ensures the warning is logged at most once, even if TargetMethods is enumerated again.
        /// </summary>
        static bool _missingMovementApiLogged;

        [HarmonyPostfix]
        static void Postfix(ref float __result)
        {
            // Depends only on the local downed flag, not on the caller. While that flag is set,
            // every patched getter returns zero, so an axis of 0.7 becomes 0.
            if (LastChancePlugin.HasLocalDownedPlayer)
                __result = 0f;
        }

        /// <summary>
        /// Only InputManager.Get* and SemiFunc.Input* names are tried, giving at most four
        /// parameterless float getters, instance or static.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            int count = 0;
            foreach (string typeName in new[] { "InputManager", "SemiFunc" })
            {
                Type type = AccessTools.TypeByName(typeName);
                if (type == null) continue;
                foreach (string methodName in new[] { "GetMovementX", "GetMovementY", "InputMovementX", "InputMovementY" })
                {
                    if (typeName == "InputManager" && !methodName.StartsWith("Get", StringComparison.Ordinal)) continue;
                    if (typeName == "SemiFunc" && !methodName.StartsWith("Input", StringComparison.Ordinal)) continue;
                    MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (method == null || method.ReturnType != typeof(float)) continue;
                    count++;
                    LastChancePlugin.Log.LogInfo($"[Last Chance] Movement getter patched: {typeName}.{methodName}().");
                    yield return method;
                }
            }
            // Checked after both loops, so the warning fires only when every lookup failed.
            if (count == 0 && !_missingMovementApiLogged)
            {
                LastChancePlugin.Log.LogWarning("[Last Chance] No supported float movement-axis getters were found; movement will not be blocked by the mod in this game build.");
                _missingMovementApiLogged = true;
            }
        }
    }

    [HarmonyPatch]
    internal static class DownedMovementVectorPatch
    {
        /// <summary>
        /// Like the axis patch's flag, limits the not-found message to one write.
        /// </summary>
        static bool _missingVectorApiLogged;

        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            Type inputManagerType = AccessTools.TypeByName("InputManager");
            MethodInfo movementGetter = inputManagerType == null ? null : AccessTools.Method(inputManagerType, "GetMovement", Type.EmptyTypes);
            if (movementGetter != null && movementGetter.ReturnType == typeof(Vector2))
            {
                LastChancePlugin.Log.LogInfo("[Last Chance] Movement vector getter patched: InputManager.GetMovement().");
                yield return movementGetter;
            }
            else if (!_missingVectorApiLogged)
            {
                LastChancePlugin.Log.LogInfo("[Last Chance] InputManager.GetMovement() Vector2 getter not found; separate movement axes remain patched when available.");
                _missingVectorApiLogged = true;
            }
        }

        [HarmonyPostfix]
        static void Postfix(ref Vector2 __result)
        {
            // Any caller gets a zero vector while a local player is downed, alongside the axis
            // postfixes when both APIs exist.
            if (LastChancePlugin.HasLocalDownedPlayer)
                __result = Vector2.zero;
        }
    }

    /// <summary>
    /// Keeps downed players prone by blocking tumble requests whose first argument is false.
    /// </summary>
    [HarmonyPatch]
    internal static class PlayerTumbleDownedStandUpPatch
    {
        /// <summary>
        /// Matches TumbleRequest, TumbleRequestRPC and TumbleSet overloads whose first parameter is
        /// a bool, because the prefix reads __args[0].
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            Type tumbleType = AccessTools.TypeByName("PlayerTumble");
            if (tumbleType == null)
            {
                LastChancePlugin.Log.LogWarning("[Last Chance] PlayerTumble type was not found; native stand-up lock is unavailable.");
                yield break;
            }

            foreach (MethodInfo method in tumbleType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "TumbleRequest" &&
                    method.Name != "TumbleRequestRPC" &&
                    method.Name != "TumbleSet")
                    continue;

                var parameters = method.GetParameters();
                if (parameters.Length >= 1 && parameters[0].ParameterType == typeof(bool))
                    yield return method;
            }
        }

        [HarmonyPrefix]
        static bool Prefix(object __instance, object[] __args)
        {
            // Calls whose first argument is true, missing or not a bool run unchanged. Only a
            // false value is considered for blocking.
            if (__args == null || __args.Length == 0 || !(__args[0] is bool tumbling) || tumbling)
                return true;

            try
            {
                Type type = __instance.GetType();
                // The avatar field is looked up under two spellings. If neither exists the value
                // is null and the call proceeds.
                FieldInfo avatarField =
                    type.GetField("playerAvatar", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                    type.GetField("_playerAvatar", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Uses IsDowned rather than IsDownedOrDownedReplica, so only avatars the plugin
                // reports as downed are held. Returning false skips the original call.
                if (avatarField?.GetValue(__instance) is PlayerAvatar avatar && LastChancePlugin.IsDowned(avatar))
                    return false;
            }
            catch (Exception ex)
            {
                // Reflection errors are logged and the call is allowed, so a failure here never
                // keeps a player prone.
                LastChancePlugin.Log.LogWarning($"[Last Chance] Stand-up patch could not identify its avatar: {ex.Message}");
            }

            return true;
        }
    }
}
