/*
 * Keeps downed players out of enemy awareness using Harmony patches that find their target methods
 * by name at runtime. When a type or signature is absent, a patch yields no methods and is simply
 * not applied. The vision, chase-target and on-screen prefixes share a helper that scans the
 * call's arguments for a downed avatar and skips the original when it finds one. The vision prefix
 * also resets that player's vision entries. An Enemy.Update prefix drops a downed stored target
 * every frame, and a postfix strips downed and null avatars from the range query's result list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace LastChance.Integration
{
    internal static class DownedMonsterTargetHelpers
    {
        /// <summary>
        /// Returns true as soon as any argument is a PlayerAvatar that the plugin reports as downed
        /// or as a downed replica. A null array, or one with no avatars, returns false and lets the
        /// original run.
        /// </summary>
        internal static bool HasDownedAvatarArgument(object[] args)
        {
            if (args == null) return false;
            foreach (object arg in args)
            {
                if (arg is PlayerAvatar avatar && LastChancePlugin.IsDownedOrDownedReplica(avatar))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the first int argument as the player index, so args (avatar, 2) reset entry 2.
        /// With no int argument, or a negative one, nothing changes. Each field is written
        /// independently, and a field the instance lacks is skipped.
        /// </summary>
        internal static void ClearIndexedState(object instance, object[] args)
        {
            if (args == null) return;
            int playerIndex = -1;
            foreach (object arg in args)
            {
                if (arg is int index) { playerIndex = index; break; }
            }
            if (playerIndex < 0) return;

            SetIndexedValue(instance, "VisionTriggered", playerIndex, false);
            SetIndexedValue(instance, "VisionsTriggered", playerIndex, 0);
        }

        /// <summary>
        /// Writes the value at the index into a field that holds a dictionary, list or array. A
        /// dictionary is updated only when the key already exists; a list or array only when the
        /// index is in bounds. Any reflection or element-type failure is swallowed, so the prefix's
        /// decision to skip the call still stands.
        /// </summary>
        static void SetIndexedValue(object target, string fieldName, int index, object value)
        {
            try
            {
                FieldInfo field = AccessTools.Field(target.GetType(), fieldName);
                if (field == null) return;
                object container = field.GetValue(target);
                if (container is IDictionary dictionary && dictionary.Contains(index)) dictionary[index] = value;
                else if (container is IList list && index >= 0 && index < list.Count) list[index] = value;
                else if (container is Array array && index >= 0 && index < array.Length) array.SetValue(value, index);
            }
            catch {}
        }
    }

    /// <summary>
    /// Skips enemy vision triggers for downed players and clears their per-player vision state.
    /// </summary>
    [HarmonyPatch]
    internal static class DownedEnemyVisionPatch
    {
        /// <summary>
        /// Yields every VisionTrigger overload on EnemyVision that takes a PlayerAvatar parameter,
        /// and none when the type is absent.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type type = AccessTools.TypeByName("EnemyVision");
            if (type == null) yield break;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (method.Name == "VisionTrigger" && HasPlayerParameter(method)) yield return method;
        }

        static bool HasPlayerParameter(MethodInfo method)
        {
            foreach (ParameterInfo p in method.GetParameters()) if (p.ParameterType == typeof(PlayerAvatar)) return true;
            return false;
        }

        [HarmonyPrefix]
        static bool Prefix(object __instance, object[] __args)
        {
            if (!DownedMonsterTargetHelpers.HasDownedAvatarArgument(__args)) return true;
            // The reset runs before returning false, so the skipped trigger leaves this player's
            // flag at false and counter at zero.
            DownedMonsterTargetHelpers.ClearIndexedState(__instance, __args);
            return false;
        }
    }

    /// <summary>
    /// Stops an enemy from adopting a downed player as its chase target by skipping each
    /// SetChaseTarget overload that accepts a PlayerAvatar. The inner break yields each method
    /// once, even if it has several avatar parameters.
    /// </summary>
    [HarmonyPatch]
    internal static class DownedEnemyChaseTargetPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type type = AccessTools.TypeByName("Enemy");
            if (type == null) yield break;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (method.Name != "SetChaseTarget") continue;
                foreach (ParameterInfo parameter in method.GetParameters())
                {
                    if (parameter.ParameterType != typeof(PlayerAvatar)) continue;
                    yield return method;
                    break;
                }
            }
        }

        [HarmonyPrefix]
        static bool Prefix(object[] __args) => !DownedMonsterTargetHelpers.HasDownedAvatarArgument(__args);
    }

    /// <summary>
    /// Clears an enemy's stored target before each Update when that target is downed. A target
    /// chosen before the player went down is therefore dropped on the next frame.
    /// </summary>
    [HarmonyPatch]
    internal static class DownedEnemyUpdatePatch
    {
        /// <summary>
        /// Resolved once when the type is initialized; null when Enemy or the field is missing.
        /// </summary>
        static readonly FieldInfo TargetPlayerAvatarField = ResolveTargetPlayerAvatarField();

        static FieldInfo ResolveTargetPlayerAvatarField()
        {
            Type type = AccessTools.TypeByName("Enemy");
            return type == null ? null : AccessTools.Field(type, "TargetPlayerAvatar");
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            Type type = AccessTools.TypeByName("Enemy");
            MethodInfo update = type == null ? null : AccessTools.Method(type, "Update", Type.EmptyTypes);
            // Patches the parameterless Update only when the field exists and is typed
            // PlayerAvatar, so the prefix's write of null matches the field.
            if (TargetPlayerAvatarField?.FieldType == typeof(PlayerAvatar) && update != null) yield return update;
        }

        [HarmonyPrefix]
        static void Prefix(object __instance)
        {
            // Exceptions are swallowed, and the void prefix always lets the enemy's Update run.
            try
            {
                if (TargetPlayerAvatarField?.GetValue(__instance) is PlayerAvatar avatar && LastChancePlugin.IsDownedOrDownedReplica(avatar))
                    TargetPlayerAvatarField.SetValue(__instance, null);
            }
            catch {}
        }
    }

    [HarmonyPatch]
    internal static class DownedPlayerRangeFilterPatch
    {
        /// <summary>
        /// A cached predicate, so no delegate is allocated per call; null entries are removed along
        /// with downed ones.
        /// </summary>
        static readonly Predicate<PlayerAvatar> RemoveFromEnemyCandidateList = avatar =>
            avatar == null || LastChancePlugin.IsDownedOrDownedReplica(avatar);

        static IEnumerable<MethodBase> TargetMethods()
        {
            Type type = AccessTools.TypeByName("SemiFunc");
            MethodInfo method = type == null ? null : AccessTools.Method(type, "PlayerGetAllPlayerAvatarWithinRange");
            // Requires a return type assignable to List<PlayerAvatar> so the postfix's ref
            // parameter can bind to the result.
            if (method != null && typeof(List<PlayerAvatar>).IsAssignableFrom(method.ReturnType)) yield return method;
        }

        [HarmonyPostfix]
        static void Postfix(ref List<PlayerAvatar> __result)
        {
            // RemoveAll edits the returned list in place; null or empty results are left
            // untouched.
            if (__result != null && __result.Count > 0) __result.RemoveAll(RemoveFromEnemyCandidateList);
        }
    }

    [HarmonyPatch]
    internal static class DownedEnemyOnScreenPatch
    {
        /// <summary>
        /// Only bool-returning GetOnScreen overloads are taken. Skipping the original leaves the
        /// result at its default of false, so a downed player counts as not on screen.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type type = AccessTools.TypeByName("EnemyOnScreen");
            if (type == null) yield break;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (method.Name != "GetOnScreen" || method.ReturnType != typeof(bool)) continue;
                foreach (ParameterInfo parameter in method.GetParameters())
                {
                    if (parameter.ParameterType != typeof(PlayerAvatar)) continue;
                    yield return method;
                    break;
                }
            }
        }

        [HarmonyPrefix]
        static bool Prefix(object[] __args) => !DownedMonsterTargetHelpers.HasDownedAvatarArgument(__args);
    }
}
