/*
 * Runs after each native health-grab Update to keep the grab bar usable on downed players and to
 * move 10 health per second from helpers to the downed player. Postfix samples each grab at most
 * every 0.25 s. It calls KeepHealthGrabVisible and then ProcessHelpers, which reads who is
 * grabbing. For the local helper, ProcessHelpers reads the hold key and publishes the intent as
 * Photon player custom properties. Only the host or a single-player client calls
 * TryTransferTenHealth, which heals the target first and then hurts the donor. Every game and
 * Photon member is found by reflection, and the lookups are cached in static dictionaries shared
 * by all calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LastChance.Configuration;

namespace LastChance.Integration;

[HarmonyPatch]
internal static class DownedPlayerHealthGrabPatch
{
    /// <summary>
    /// Per-target cooldown keyed by the downed avatar's instance id, holding the earliest
    /// Time.unscaledTime at which the next transfer may run.
    /// </summary>
    private static readonly Dictionary<int, float> NextTransferAt = new();
    /// <summary>
    /// Per grab-component instance id, holding the earliest unscaled time for the next Postfix
    /// pass.
    /// </summary>
    private static readonly Dictionary<int, float> NextHealthGrabPollAt = new();
    /// <summary>
    /// Caches instance field or property lookups per (type, name), including null results, so
    /// missing members are not searched for again.
    /// </summary>
    private static readonly Dictionary<(Type Type, string Name), MemberInfo?> MemberCache = new();
    /// <summary>
    /// Same as MemberCache but for static members, such as PhotonNetwork.Time or IsMasterClient.
    /// </summary>
    private static readonly Dictionary<(Type Type, string Name), MemberInfo?> StaticMemberCache = new();
    /// <summary>
    /// Caches PhotonView.RPC(string, RpcTarget, object[]) per view type, including null when the
    /// view type has no such overload.
    /// </summary>
    private static readonly Dictionary<Type, MethodInfo?> PhotonRpcMethodCache = new();
    /// <summary>
    /// Photon types are resolved by name, so each is null when the assembly is absent, and every
    /// Photon path then returns false or null.
    /// </summary>
    private static readonly Type? PhotonViewType = AccessTools.TypeByName("Photon.Pun.PhotonView");
    private static readonly Type? PhotonRpcTargetType = AccessTools.TypeByName("Photon.Pun.RpcTarget");
    private static readonly Type? PhotonNetworkType = AccessTools.TypeByName("Photon.Pun.PhotonNetwork");
    private static readonly Type? PhotonHashtableType = AccessTools.TypeByName("ExitGames.Client.Photon.Hashtable");
    /// <summary>
    /// Caches PhotonView.RPC(string, Player, object[]) for the directed heal per view type.
    /// </summary>
    private static readonly Dictionary<Type, MethodInfo?> PhotonPlayerRpcMethodCache = new();
    private static readonly Dictionary<Type, MethodInfo?> SetCustomPropertiesMethodCache = new();
    /// <summary>
    /// Custom-property keys shared by every client. The target is a PhotonView id, where 0 means
    /// not helping, and the expiry is in PhotonNetwork.Time seconds.
    /// </summary>
    private const string HelpTargetProperty = "LastChance.HelpTargetViewId";
    private const string HelpUntilProperty = "LastChance.HelpUntil";
    /// <summary>
    /// int.MinValue never equals a real published id or 0, so the first publish after start or
    /// Reset is never skipped.
    /// </summary>
    private static int _lastPublishedHelpTarget = int.MinValue;
    /// <summary>
    /// Earliest unscaled time for the next warning: one shared throttle for all warnings in this
    /// class, each of which may log at most once every 5 s.
    /// </summary>
    private static float _nextWarningAt;
    private static double _lastHelpPropertyRefreshAt;
    /// <summary>
    /// Instance id of the downed avatar the local player is currently helping, or 0. It decides
    /// when to hide the helper HUD.
    /// </summary>
    private static int _localHelperTargetId;
    /// <summary>
    /// Read through reflection by GetHealthValue and TryTransferTenHealth. When it is null, no
    /// transfer can happen.
    /// </summary>
    private static readonly FieldInfo? HealthField = AccessTools.Field(typeof(PlayerHealth), "health");
    /// <summary>
    /// Tries HealOther first, then HealOtherRPC, so this is non-null whenever HealOtherRpcMethod
    /// is.
    /// </summary>
    private static readonly MethodInfo? HealOtherMethod = ResolveHealthMethod(
        new[] { "HealOther", "HealOtherRPC" },
        typeof(int), typeof(bool));
    private static readonly MethodInfo? HealOtherRpcMethod = ResolveHealthMethod(
        new[] { "HealOtherRPC" },
        typeof(int), typeof(bool));
    /// <summary>
    /// Must match (int, Vector3, bool, int, bool) exactly. When it is null, the donor is hurt
    /// through a PhotonView RPC instead.
    /// </summary>
    private static readonly MethodInfo? HurtOtherMethod = ResolveHealthMethod(
        new[] { "HurtOther" },
        typeof(int), typeof(Vector3), typeof(bool), typeof(int), typeof(bool));

    // Resolves a PlayerHealth method by name and exact parameter signature,
    // trying the names in order.
    private static MethodInfo? ResolveHealthMethod(string[] names, params Type[] signature)
    {
        // Name order is priority: every method is checked for the first name before the second
        // name is tried.
        foreach (string name in names)
        {
            foreach (MethodInfo method in typeof(PlayerHealth).GetMethods(
                         BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                    continue;
                var parameters = method.GetParameters();
                // Overloads with the same name but a different arity or parameter types are
                // skipped, and the first exact match wins.
                if (parameters.Length != signature.Length) continue;
                bool matches = true;
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType != signature[i]) { matches = false; break; }
                if (matches)
                    return method;
            }
        }
        return null;
    }

    /// <summary>
    /// Clears per-session state and hides both HUD pieces. In multiplayer, it also publishes a
    /// cleared help target.
    /// </summary>
    internal static void Reset()
    {
        NextTransferAt.Clear();
        NextHealthGrabPollAt.Clear();
        _nextWarningAt = 0f;
        _lastPublishedHelpTarget = int.MinValue;
        _localHelperTargetId = 0;
        _lastHelpPropertyRefreshAt = 0d;
        _masterClientCacheUntil = 0f;
        // _lastPublishedHelpTarget was just reset to int.MinValue, so this clearing publish passes
        // the dedupe check in PublishLocalHelpIntent.
        PublishLocalHelpIntent(0);
        NativeDownedHud.ShowRescuePrompt(false);
        NativeDownedHud.ShowHelperHud(false, false, 0);
    }

    /// <summary>
    /// Harmony calls this to choose what to patch. Yielding nothing leaves Postfix unpatched
    /// instead of failing the whole patch.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // If the grab bar cannot be patched, degrade and log instead of
        // blocking Last Chance.
        var type = AccessTools.TypeByName("PlayerHealthGrab");
        // Only the parameterless Update overload is accepted.
        var update = type is null ? null : AccessTools.Method(type, "Update", Type.EmptyTypes, null);

        LastChancePlugin.Log.LogInfo(
            $"[Last Chance] Health-transfer API: healthField={HealthField is not null}, " +
            $"HealOther={HealOtherMethod is not null}, " +
            $"directHurtOther={HurtOtherMethod is not null}, " +
            $"HurtOtherRPC fallback={HurtOtherMethod is null}.");

        if (update is not null)
        {
            LastChancePlugin.Log.LogInfo("[Last Chance] Health-grab helper hook installed: PlayerHealthGrab.Update().");
            // Postfix then runs after every PlayerHealthGrab.Update call.
            yield return update;
        }
        else LastChancePlugin.Log.LogWarning("[Last Chance] PlayerHealthGrab.Update was not found; grab-to-help UI is unavailable in this game build.");
    }

    // Keeps the native grab UI alive for downed players and processes helpers.
    [HarmonyPostfix]
    private static void Postfix(object __instance)
    {
        try
        {
            if (__instance is null) return;
            // Sample the native grab bar at a bounded rate instead of running
            // the reflection pass every frame.
            if (__instance is UnityEngine.Component nativeComponent)
            {
                // With a 0.25 s interval, a pass at t = 10.0 stores 10.25, so calls at 10.1 or
                // 10.2 return at once and the next pass runs at or after 10.25.
                int instanceId = nativeComponent.GetInstanceID();
                float now = Time.unscaledTime;
                if (NextHealthGrabPollAt.TryGetValue(instanceId, out float nextPoll) && now < nextPoll)
                    return;
                NextHealthGrabPollAt[instanceId] = now + HealthGrabPollInterval;
                // Bounds the dictionary. After a clear, every grab instance runs a pass on its
                // next Update.
                if (NextHealthGrabPollAt.Count > 64) NextHealthGrabPollAt.Clear();
            }
            var type = __instance.GetType();
            // Downed checks come from LastChancePlugin. A null avatar or a living target skips
            // both the visibility override and the helper processing.
            var target = ReadMember(__instance, type, "playerAvatar") as PlayerAvatar;
            if (target is null || !LastChancePlugin.IsDownedOrDownedReplica(target))
            {
                // End helper feedback immediately once the target is no longer downed.
                if (target is not null && _localHelperTargetId == target.GetInstanceID())
                {
                    _localHelperTargetId = 0;
                    NativeDownedHud.ShowHelperHud(false, false, 0);
                }
                return;
            }

            // Visibility is forced before helpers are read, so the grab collider is enabled while
            // helpers are collected.
            KeepHealthGrabVisible(__instance, type);
            ProcessHelpers(__instance, type, target);
        }
        catch (Exception ex)
        {
            // Exceptions never escape into the game's Update, and the shared throttle limits the
            // log to one line per 5 s.
            if (Time.unscaledTime >= _nextWarningAt)
            {
                _nextWarningAt = Time.unscaledTime + 5f;
                LastChancePlugin.Log.LogWarning($"[Last Chance] Health-grab override failed safely. {ex.Message}");
            }
        }
    }

    private static void KeepHealthGrabVisible(object instance, Type type)
    {
        // Both hide members are optional. Scale is only adjusted when the transform exists.
        var hide = ReadMember(instance, type, "hideTransform") as Transform;
        var curve = ReadMember(instance, type, "hideCurve") as AnimationCurve;
        if (hide is not null)
        {
            hide.gameObject.SetActive(true);
            // Uses the curve's value at 0 as the visible scale, clamped to at least 0.01 so the
            // bar never collapses to zero height. The fallback is 1 when there is no curve.
            float visibleScale = curve is null ? 1f : curve.Evaluate(0f);
            hide.localScale = new Vector3(1f, Mathf.Max(0.01f, visibleScale), 1f);
        }
        // The native grab's Update only hides and disables while this value is
        // non-zero.
        SetFieldIfPresent(instance, type, "hideLerp", 0f);
        // Enable the grab collider unless the avatar reports itself disabled.
        var livePlayer = ReadMember(instance, type, "playerAvatar") as PlayerAvatar;
        // The collider is on unless PlayerAvatar.isDisabled reads true. A missing avatar or member
        // reads as false, which keeps the collider on.
        bool liveDisabled = livePlayer is not null && ReadBool(livePlayer, typeof(PlayerAvatar), "isDisabled");
        bool colliderActive = !liveDisabled;
        SetFieldIfPresent(instance, type, "colliderActive", colliderActive);
        if (ReadMember(instance, type, "physCollider") is Collider collider)
            collider.enabled = colliderActive;
        // Follow the avatar transform each poll.
        if (ReadMember(instance, type, "followTransform") is Transform follow &&
            instance is Component component)
        {
            component.transform.position = follow.position;
            component.transform.rotation = follow.rotation;
        }
    }

    private static void ProcessHelpers(object instance, Type healthGrabType, PlayerAvatar target)
    {
        // A missing grab object or grabber list ends any local helper HUD for this target and
        // drops its cooldown entry.
        var grab = ReadMember(instance, healthGrabType, "staticGrabObject");
        if (grab is null)
        {
            NativeDownedHud.ShowRescuePrompt(false);
            if (_localHelperTargetId == target.GetInstanceID())
            {
                _localHelperTargetId = 0;
                NativeDownedHud.ShowHelperHud(false, false, 0);
            }
            NextTransferAt.Remove(target.GetInstanceID());
            return;
        }

        var type = grab.GetType();
        var grabbing = ReadMember(grab, type, "playerGrabbing");
        // Any IEnumerable is accepted, so the grabber collection's concrete type does not matter.
        if (grabbing is not IEnumerable grabbers)
        {
            NativeDownedHud.ShowRescuePrompt(false);
            if (_localHelperTargetId == target.GetInstanceID())
            {
                _localHelperTargetId = 0;
                NativeDownedHud.ShowHelperHud(false, false, 0);
            }
            NextTransferAt.Remove(target.GetInstanceID());
            return;
        }

        bool localHelping = false;
        bool hasHelper = false;
        // In single player, canTransfer is always true. In multiplayer, only the master client
        // transfers, so each transfer is applied once.
        bool multiplayer = RuntimeCompatibilityGate.IsMultiplayerCached;
        // Keep drain authority on the host; remote helpers only publish intent.
        bool canTransfer = !multiplayer || IsPhotonMasterClient();
        // Each valid helper is handled independently, but TryTransferTenHealth's per-target
        // cooldown allows at most one transfer per second in total for this target.
        foreach (object? item in grabbers)
        {
            if (item is null) continue;
            // Entries are either avatars themselves or objects that expose a playerAvatar member.
            var helper = item as PlayerAvatar ?? ReadMember(item, item.GetType(), "playerAvatar") as PlayerAvatar;
            // Ignore the target itself and any downed actors.
            if (helper is null || helper == target ||
                LastChancePlugin.IsDownedOrDownedReplica(helper)) continue;

            hasHelper = true;
            var helperType = item.GetType();
            // Either the plugin's local-avatar check or the grabber entry's own isLocal flag marks
            // the helper as this client's player.
            bool isLocal = LastChancePlugin.IsLocalAvatar(helper) || ReadBool(item, helperType, "isLocal");
            bool helping;
            if (isLocal)
            {
                localHelping = true;
                // KeyCode.None means no key is bound, so helping stays false and no health is ever
                // taken.
                var key = LastChanceConfig.HelpHoldKey.Value.MainKey;
                helping = key != KeyCode.None && Input.GetKey(key);
                // Remembered so that a later pass without the local helper can hide the HUD.
                _localHelperTargetId = target.GetInstanceID();
                int helperHealth = GetHealthValue(helper);
                NativeDownedHud.ShowHelperHud(true, helping, helperHealth);
                NativeDownedHud.ShowRescuePrompt(false);
                // Publishes the target's view id while the key is held and 0 when it is released.
                // PublishLocalHelpIntent throttles repeats.
                if (multiplayer) PublishLocalHelpIntent(helping ? GetPhotonViewId(target) : 0);
            }
            else
            {
                // The host learns a remote helper's key state only from that helper's published
                // properties. In single player, every helper counts as not helping.
                helping = multiplayer && HasRemoteHelpIntent(helper, target);
            }

            // Only an affirmative held key grants help.
            if (helping && canTransfer)
                TryTransferTenHealth(target, helper);
        }

        // The local player had been helping this target but was not found among the grabbers this
        // pass, so the HUD is hidden.
        if (!localHelping && _localHelperTargetId == target.GetInstanceID())
        {
            _localHelperTargetId = 0;
            NativeDownedHud.ShowHelperHud(false, false, 0);
        }

        // Any eligible grabber pauses the countdown, even one not holding the key. The 0.3 s
        // window outlasts the 0.25 s poll that renews it, so no time leaks between polls.
        if (hasHelper)
            LastChancePlugin.PauseDownedCountdown(target, HelpCountdownPause);
    }

    // Read the native PlayerHealth.health field directly so the grab HUD can
    // show the helper's current value.
    private static int GetHealthValue(PlayerAvatar? avatar)
    {
        // Any missing piece or conversion failure yields 0, which the HUD shows as zero health.
        if (avatar is null || avatar.playerHealth is null || HealthField is null) return 0;
        try { return Convert.ToInt32(HealthField.GetValue(avatar.playerHealth)); }
        catch { return 0; }
    }

    // Master-client state is read from PhotonNetwork.IsMasterClient and cached
    // for half a second.
    private const float HealthGrabPollInterval = 0.25f;
    /// <summary>
    /// Unscaled time until which _isMasterClientCached is reused.
    /// </summary>
    private static float _masterClientCacheUntil;
    private static bool _isMasterClientCached;

    private static bool IsPhotonMasterClient()
    {
        // Reads PhotonNetwork.IsMasterClient at most twice a second. A read that fails or returns
        // a non-bool caches false for that half second.
        if (Time.unscaledTime < _masterClientCacheUntil) return _isMasterClientCached;
        _masterClientCacheUntil = Time.unscaledTime + 0.5f;
        try
        {
            var value = ReadStaticMember(PhotonNetworkType, "IsMasterClient");
            _isMasterClientCached = value is true;
        }
        catch { _isMasterClientCached = false; }
        return _isMasterClientCached;
    }

    private static int GetPhotonViewId(PlayerAvatar avatar)
    {
        // PlayerAvatar.photonView is the native field.
        object? view = ReadMember(avatar, typeof(PlayerAvatar), "photonView");
        // Returns 0 when there is no view or id. Callers treat 0 as not networked.
        if (view is null) return 0;
        object? id = ReadMember(view, view.GetType(), "ViewID");
        try { return id is null ? 0 : Convert.ToInt32(id); }
        catch { return 0; }
    }

    /// <summary>
    /// Reads the helper owner's custom properties to see whether that remote player currently
    /// claims to be helping this target.
    /// </summary>
    private static bool HasRemoteHelpIntent(PlayerAvatar helper, PlayerAvatar target)
    {
        int targetId = GetPhotonViewId(target);
        // An unnetworked target can never match a claim, and this also keeps a cleared claim of 0
        // from matching.
        if (targetId <= 0) return false;
        object? helperView = ReadMember(helper, typeof(PlayerAvatar), "photonView");
        if (helperView is null) return false;
        object? owner = ReadMember(helperView, helperView.GetType(), "Owner");
        if (owner is null) return false;
        object? props = ReadMember(owner, owner.GetType(), "CustomProperties");
        // Both keys must be present. A player who never published has neither.
        if (props is not IDictionary dict || !dict.Contains(HelpTargetProperty) || !dict.Contains(HelpUntilProperty))
            return false;
        try
        {
            int claimed = Convert.ToInt32(dict[HelpTargetProperty]);
            double until = Convert.ToDouble(dict[HelpUntilProperty]);
            // Expiry is compared against PhotonNetwork.Time, the clock the publisher used, so all
            // clients judge the TTL the same way.
            double now = Convert.ToDouble(ReadStaticMember(PhotonNetworkType, "Time"));
            // Example: a claim of 1001 until 52.5 is accepted for target 1001 at 51.0 and rejected
            // at 52.5 or later.
            return claimed == targetId && until > now;
        }
        catch { return false; }
    }

    private static void PublishLocalHelpIntent(int targetViewId)
    {
        // Intent properties are only meaningful in multiplayer.
        if (!RuntimeCompatibilityGate.IsMultiplayerCached) return;

        // Refresh the TTL before expiry so a still-held help request is not
        // cancelled. Clearing is still immediate.
        double now;
        try { now = Convert.ToDouble(ReadStaticMember(PhotonNetworkType, "Time")); }
        catch { return; }
        // Skips a repeat of the same target unless it is a held target and 1 s has passed.
        // Example: published at 50.0 with expiry 52.5, a call at 50.6 is skipped and a call at
        // 51.0 republishes with expiry 53.5. A repeated 0 is always skipped.
        if (targetViewId == _lastPublishedHelpTarget &&
            (targetViewId == 0 || now - _lastHelpPropertyRefreshAt < HelpPropertyRefreshInterval))
            return;

        try
        {
            var local = ReadStaticMember(PhotonNetworkType, "LocalPlayer");
            if (local is null || PhotonHashtableType is null) return;
            // Builds a Photon Hashtable reflectively, so writing through IDictionary fills the
            // type SetCustomProperties expects.
            object? instance = Activator.CreateInstance(PhotonHashtableType);
            if (instance is not IDictionary props) return;
            props[HelpTargetProperty] = targetViewId;
            // A cleared claim is written with expiry 0, so it is already expired on every client.
            props[HelpUntilProperty] = targetViewId > 0 ? now + HelpPropertyTtl : 0d;

            var localType = local.GetType();
            // The first SetCustomProperties overload whose first parameter accepts a Photon
            // Hashtable is cached per player type, including null.
            if (!SetCustomPropertiesMethodCache.TryGetValue(localType, out var setCustomProperties))
            {
                setCustomProperties = null;
                foreach (MethodInfo candidate in localType.GetMethods(
                             BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (candidate.Name != "SetCustomProperties") continue;
                    var candidateParameters = candidate.GetParameters();
                    // The first parameter must accept a Photon Hashtable. Any remaining parameters
                    // are filled in below.
                    if (candidateParameters.Length >= 1 && candidateParameters[0].ParameterType.IsAssignableFrom(PhotonHashtableType))
                    {
                        setCustomProperties = candidate;
                        break;
                    }
                }
                SetCustomPropertiesMethodCache[localType] = setCustomProperties;
            }
            if (setCustomProperties is null) return;

            var parameters = setCustomProperties.GetParameters();
            // Trailing parameters take their declared defaults, or null if they have none, so
            // optional overloads can be invoked through reflection.
            var args = new object?[parameters.Length];
            args[0] = props;
            for (int i = 1; i < parameters.Length; i++)
                args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
            setCustomProperties.Invoke(local, args);
            // Recorded only after a successful invoke, so a failed publish is retried on the next
            // call.
            _lastPublishedHelpTarget = targetViewId;
            _lastHelpPropertyRefreshAt = now;
        }
        catch (Exception ex)
        {
            if (Time.unscaledTime >= _nextWarningAt)
            {
                _nextWarningAt = Time.unscaledTime + 5f;
                LastChancePlugin.Log.LogWarning($"[Last Chance] Could not publish multiplayer help intent: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Returns null for a null type, a missing member or a non-static property getter.
    /// </summary>
    private static object? ReadStaticMember(Type? type, string name)
    {
        if (type is null) return null;
        var key = (type, name);
        // Property lookup wins over a field with the same name, and a null result is cached as
        // well.
        if (!StaticMemberCache.TryGetValue(key, out var member))
            StaticMemberCache[key] = member = type.GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) as MemberInfo
                ?? type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        return member switch
        {
            PropertyInfo property when property.GetMethod?.IsStatic == true => property.GetValue(null, null),
            FieldInfo field => field.GetValue(null),
            _ => null
        };
    }

    /// <summary>
    /// Convenience overload that resolves members on the instance's runtime type.
    /// </summary>
    private static object? ReadMember(object? instance, string name)
    {
        if (instance is null) return null;
        return ReadMember(instance, instance.GetType(), name);
    }

    // Minimum time between two transfers to the same downed player.
    private const float HelpServicePeriod = 1f;
    // Countdown suppression window while a helper is holding on.
    private const float HelpCountdownPause = 0.3f;
    // TTL guards against crashes/loss of focus; the explicit clear on release
    // remains immediate.
    private const float HelpPropertyTtl = 2.5f;
    /// <summary>
    /// Republish period for a held intent. It is shorter than the 2.5 s TTL, so an active claim is
    /// renewed before it expires.
    /// </summary>
    private const float HelpPropertyRefreshInterval = 1.0f;
    /// <summary>
    /// Amount both healed and taken on each transfer.
    /// </summary>
    private const int HelpHealthCost = 10;

    /// <summary>
    /// Runs only on the transfer authority. At most once per HelpServicePeriod per target, it heals
    /// the target by HelpHealthCost and then hurts the donor by the same amount.
    /// </summary>
    private static void TryTransferTenHealth(PlayerAvatar target, PlayerAvatar helper)
    {
        int key = target.GetInstanceID();
        float now = Time.unscaledTime;
        if (NextTransferAt.TryGetValue(key, out float next) && now < next) return;
        // The cooldown is claimed before any check, so even a rejected attempt waits a full second
        // before the next one.
        NextTransferAt[key] = now + HelpServicePeriod;

        if (LastChancePlugin.IsDownedOrDownedReplica(helper)) return;
        PlayerHealth? targetHealth = target.playerHealth;
        PlayerHealth? helperHealth = helper.playerHealth;
        if (targetHealth is null || helperHealth is null) return;

        if (HealthField is null) return;
        int rescuerHealth;
        try { rescuerHealth = Convert.ToInt32(HealthField.GetValue(helperHealth)); }
        catch { return; }
        // The donor must stay above zero. At 10 health they cannot give, and at 11 they give and
        // are left with 1.
        if (rescuerHealth <= HelpHealthCost) return;

        bool multiplayer = RuntimeCompatibilityGate.IsMultiplayerCached;
        // Multiplayer needs HealOtherRPC, either to run it locally or to target it by name. Single
        // player accepts either heal method.
        bool healAvailable = multiplayer ? HealOtherRpcMethod is not null : HealOtherMethod is not null;
        // The donor is hurt either through the direct HurtOther method or through a PhotonView RPC
        // to all clients.
        bool hurtAvailable = HurtOtherMethod is not null || HasPhotonRpcRoute(helperHealth);
        if (!healAvailable || !hurtAvailable)
        {
            LastChancePlugin.Log.LogWarning("[Last Chance] Health transfer unavailable: the target HealOtherRPC or donor HurtOther/HurtOtherRPC route could not be resolved.");
            return;
        }

        try
        {
            // Healing runs first. If it fails, the exception below skips the donor hurt, so no
            // health is taken without being given.
            if (!TryApplyReviveContribution(
                    target, targetHealth, HelpHealthCost, multiplayer, HealOtherMethod, HealOtherRpcMethod))
                throw new MissingMethodException("Could not deliver HealOtherRPC to the downed player's owning client.");

            // Arguments follow the resolved (int, Vector3, bool, int, bool) signature in order.
            if (HurtOtherMethod is not null)
                HurtOtherMethod.Invoke(helperHealth, new object[] { HelpHealthCost, Vector3.zero, false, -1, false });
            else if (!TryInvokeHurtOtherRpc(helperHealth, HelpHealthCost))
                throw new MissingMethodException("Could not invoke PlayerHealth.HurtOtherRPC through PhotonView.");

            // The method is looked up on every transfer and called only if a parameterless
            // HealedOther or HealedOtherRPC exists. Otherwise it is skipped silently.
            var helperHealed = typeof(PlayerAvatar).GetMethod("HealedOther", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)
                ?? typeof(PlayerAvatar).GetMethod("HealedOtherRPC", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
            helperHealed?.Invoke(helper, null);
            LastChancePlugin.Log.LogInfo($"[Last Chance] Helper transferred {HelpHealthCost} HP to a downed teammate.");
        }
        catch (Exception ex)
        {
            LastChancePlugin.Log.LogWarning($"[Last Chance] Health transfer failed: {ex.Message}");
            // A failed transfer pushes the next attempt for this target out to 2 s instead of 1.
            NextTransferAt[key] = now + 2f;
        }
    }

    // Heals the downed player: directly in single-player or when this client
    // owns the target, otherwise through one HealOtherRPC to its owning client.
    private static bool TryApplyReviveContribution(
        PlayerAvatar target,
        PlayerHealth receiverHealth,
        int amount,
        bool multiplayer,
        MethodInfo? healOther,
        MethodInfo? healOtherRpc)
    {
        if (!multiplayer)
        {
            // No Photon room: invoke the heal locally.
            var direct = healOtherRpc ?? healOther;
            // Prefers HealOtherRPC over HealOther when both exist, invoking it on the receiver
            // with (amount, true).
            if (direct is null) return false;
            direct.Invoke(receiverHealth, new object[] { amount, true });
            return true;
        }

        if (healOtherRpc is null) return false;

        // Avoids a network round trip when the downed avatar belongs to this client.
        if (LastChancePlugin.IsLocalAvatar(target))
        {
            // This client owns the downed player: run HealOtherRPC locally.
            healOtherRpc.Invoke(receiverHealth, new object[] { amount, true });
            return true;
        }

        // Remote target: one directed RPC to its owning client.
        var photonView = GetPhotonView(receiverHealth);
        // Needs both a view and its owning player to send the directed RPC. It returns false
        // otherwise, which makes the caller abort before hurting the donor.
        var owner = photonView is null ? null : ReadMember(photonView, "Owner");
        if (photonView is null || owner is null) return false;
        var rpc = GetPhotonPlayerRpcMethod(photonView.GetType(), owner.GetType());
        if (rpc is null) return false;
        // Sends the RPC only to the target's owner, not to all clients, so the heal is applied
        // once.
        rpc.Invoke(photonView, new object?[] { "HealOtherRPC", owner, new object[] { amount, true } });
        return true;
    }

    // PhotonView.RPC(name, Player, params object[]), cached per view type.
    private static MethodInfo? GetPhotonPlayerRpcMethod(Type viewType, Type ownerType)
    {
        // The cache key is only the view type. The owner type only affects the first search for
        // that view type.
        if (PhotonPlayerRpcMethodCache.TryGetValue(viewType, out var cached)) return cached;
        MethodInfo? found = null;
        foreach (MethodInfo method in viewType.GetMethods(
                     BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
        {
            var parameters = method.GetParameters();
            // The second parameter must accept the owner's runtime type, which matches the
            // Player-targeted RPC overload.
            if (method.Name == "RPC" && parameters.Length == 3 &&
                parameters[0].ParameterType == typeof(string) &&
                parameters[1].ParameterType.IsAssignableFrom(ownerType) &&
                parameters[2].ParameterType == typeof(object[]))
            {
                found = method;
                break;
            }
        }
        PhotonPlayerRpcMethodCache[viewType] = found;
        return found;
    }

    /// <summary>
    /// Uses PlayerHealth.photonView when present, and otherwise the PhotonView component on the
    /// same GameObject.
    /// </summary>
    private static object? GetPhotonView(PlayerHealth health)
    {
        object? photon = ReadMember(health, typeof(PlayerHealth), "photonView");
        // The component fallback needs the PhotonView type to have resolved.
        if (photon is null && PhotonViewType is not null)
            photon = health.GetComponent(PhotonViewType);
        return photon;
    }

    // PhotonView.RPC(string,RpcTarget,params object[]), cached per view type.
    private static MethodInfo? GetPhotonRpcMethod(Type viewType)
    {
        // Shared by HasPhotonRpcRoute and TryInvokeHurtOtherRpc, so the availability check and the
        // actual call resolve the same overload.
        if (PhotonRpcMethodCache.TryGetValue(viewType, out var cached)) return cached;
        MethodInfo? found = null;
        if (PhotonRpcTargetType is not null)
        {
            foreach (MethodInfo candidate in viewType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var parameters = candidate.GetParameters();
                if (candidate.Name == "RPC" && parameters.Length == 3 &&
                    parameters[0].ParameterType == typeof(string) &&
                    parameters[1].ParameterType == PhotonRpcTargetType &&
                    parameters[2].ParameterType == typeof(object[]))
                {
                    found = candidate;
                    break;
                }
            }
        }
        PhotonRpcMethodCache[viewType] = found;
        return found;
    }

    private static bool HasPhotonRpcRoute(PlayerHealth donorHealth)
    {
        try
        {
            object? photonView = GetPhotonView(donorHealth);
            // Only checks that a route exists. It does not send anything.
            return photonView is not null && PhotonRpcTargetType is not null && GetPhotonRpcMethod(photonView.GetType()) is not null;
        }
        catch { return false; }
    }

    private static bool TryInvokeHurtOtherRpc(PlayerHealth donorHealth, int amount)
    {
        try
        {
            object? photonView = GetPhotonView(donorHealth);
            var method = photonView is null ? null : GetPhotonRpcMethod(photonView.GetType());
            if (photonView is null || PhotonRpcTargetType is null || method is null) return false;
            // RpcTarget is parsed by name, ignoring case, because the enum type is only known
            // through reflection. All runs the RPC on every client, including this one.
            object? all = Enum.Parse(PhotonRpcTargetType, "All", true);
            var parameters = new object?[] { amount, Vector3.zero, false, -1, false };
            // The HurtOtherRPC arguments mirror the direct HurtOther call.
            method.Invoke(photonView, new object?[] { "HurtOtherRPC", all, parameters });
            return true;
        }
        catch (Exception ex)
        {
            if (Time.unscaledTime >= _nextWarningAt)
            {
                _nextWarningAt = Time.unscaledTime + 5f;
                LastChancePlugin.Log.LogWarning($"[Last Chance] PhotonView.HurtOtherRPC transfer failed: {ex.Message}");
            }
            return false;
        }
    }

    /// <summary>
    /// Missing members read as null. Exceptions thrown by getters propagate to the caller.
    /// </summary>
    private static object? ReadMember(object instance, Type type, string name)
    {
        var member = GetCachedMember(type, name);
        return member switch
        {
            FieldInfo field    => field.GetValue(instance),
            PropertyInfo prop  => prop.GetValue(instance),
            _                  => null
        };
    }

    // Resolves a field or property by name, falling back to an underscore-
    // prefixed name for known members, and caches the result per type.
    private static MemberInfo? GetCachedMember(Type type, string name)
    {
        var key = (type, name);
        // Hits include cached nulls, so an absent member costs only one search per type and name.
        if (MemberCache.TryGetValue(key, out var cached)) return cached;

        MemberInfo? resolved = type.GetField(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) as MemberInfo
            ?? type.GetProperty(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Only the five listed names have an underscore fallback. Any other missing name resolves
        // to null.
        if (resolved is null)
        {
            string? underscored = name switch
            {
                "playerAvatar" => "_playerAvatar",
                "staticGrabObject" => "_staticGrabObject",
                "physCollider" => "_physCollider",
                "followTransform" => "_followTransform",
                "hideTransform" => "_hideTransform",
                _ => null
            };
            if (underscored is not null)
                resolved = type.GetField(underscored,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) as MemberInfo
                    ?? type.GetProperty(underscored,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
        // Cached under the requested name, so later reads never repeat the fallback search.
        MemberCache[key] = resolved;
        return resolved;
    }

    private static bool ReadBool(object instance, Type type, string name)
    {
        try
        {
            object? value = ReadMember(instance, type, name);
            // Non-bool values, missing members and getter exceptions all read as false.
            return value is bool flag && flag;
        }
        catch { return false; }
    }

    private static void SetFieldIfPresent(
        object instance, Type type, string name, object value)
    {
        // Properties are never written, only fields.
        if (GetCachedMember(type, name) is not FieldInfo field) return;
        // A value of the wrong type is skipped instead of throwing. For example, boxed 0f is
        // written only to a field of type float or a base of it.
        if (!field.FieldType.IsInstanceOfType(value) && field.FieldType != value.GetType()) return;
        field.SetValue(instance, value);
    }
}
