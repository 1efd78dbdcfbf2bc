/*
 * Builds a custom downed overlay inside the game's HUD canvas and drives it frame by frame from
 * the caller's state. The canvas owner comes from a static instance on a type named HUDCanvas,
 * found through reflection. Every UI element is created and edited through reflection-resolved
 * Image and text types, so the same code works with TextMeshPro or legacy Unity text.
 * EnsureAttached builds the whole hierarchy lazily, and rebuilds it whenever the container is
 * missing or no longer a child of the current owner. Show, Hide, ShowRevived, UpdateProtection,
 * ShowRescuePrompt and ShowHelperHud toggle and repaint parts of that hierarchy, and all of them
 * share static state. Dispose destroys the hierarchy and the procedurally generated texture and
 * beep clip, then resets the fields so the next call rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LastChance.Core;
using LastChance.Localization;
using UnityEngine;

namespace LastChance.Integration;

/// <summary>
/// Static and stateful, so there is one overlay per process. Every public entry point tolerates a
/// missing canvas by returning early, and retries attachment on later calls.
/// </summary>
internal static class NativeDownedHud
{
    /// <summary>
    /// True for 1.5 s after ShowRevived. It uses unscaled time, so pausing or time scaling does not
    /// stretch the toast.
    /// </summary>
    internal static bool IsReviveToastVisible => UnityEngine.Time.unscaledTime < _reviveToastUntil;

    private const float PanelWidth = 425f;
    private const float PanelHeight = 188f;
    /// <summary>
    /// This is both the width of the bar background and the width the fill reaches at full
    /// progress: fill width = 280 × Progress01, so 0.25 gives 70 px.
    /// </summary>
    private const float ProgressBarWidth = 280f;

    /// <summary>
    /// EnsureAttached treats the HUD as attached only while _container is a direct child of
    /// this component's transform.
    /// </summary>
    private static Component? _hudCanvasOwner;
    private static GameObject? _container;
    private static GameObject? _panel;
    private static Component? _title;
    private static Component? _timer;
    private static Component? _progress;
    private static Component? _hint;
    private static Component? _tip;
    private static Component? _rescuePrompt;
    private static GameObject? _helperPanel;
    private static Component? _helperTitle;
    private static Component? _helperStatus;
    private static Component? _helperHint;
    private static Component? _helperAccentImage;
    private static Component? _protectionText;
    private static Component? _panelImage;
    private static Component? _barFillImage;
    private static Component? _staticNoiseImage;
    private static Component? _topAccentImage;
    private static RectTransform? _barFillRect;
    private static Sprite? _whiteSprite;
    private static Sprite? _staticNoiseSprite;
    private static Texture2D? _staticNoiseTexture;
    /// <summary>
    /// Unscaled-time deadline set by ShowRevived; UpdateProtection closes the panel once it passes.
    /// </summary>
    private static float _reviveToastUntil;
    /// <summary>
    /// Deadline pushed 0.25 s ahead on each visible ShowRescuePrompt call; UpdateRescuePrompt hides
    /// the prompt after it.
    /// </summary>
    private static float _rescuePromptUntil;
    private static Type? _imageType;
    private static Type? _tmpTextType;
    private static Type? _legacyTextType;
    /// <summary>
    /// Set before the lookups run, so type resolution happens once per process even if it fails;
    /// Dispose does not reset it.
    /// </summary>
    private static bool _componentTypesResolved;
    private static bool _missingHudCanvasLogged;
    private static bool _missingUiTypesLogged;
    /// <summary>
    /// Earliest unscaled time for the next HUDCanvas search, so a missing canvas is searched
    /// for at most every 0.5 s.
    /// </summary>
    private static float _nextOwnerLookup;
    private static bool _nativeElementsHidden;
    /// <summary>
    /// Maps each game HUD object this class deactivated to its earlier activeSelf. Only active
    /// objects are added, so every stored value is true, and RestoreVanillaHud replays them.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> HiddenVanillaHud = new Dictionary<GameObject, bool>();
    private static bool _hudChildrenLogged;
    private static UnityEngine.Object? _tekoTmpFontAsset;
    private static UnityEngine.Font? _tekoLegacyFont;
    private static float _nextTekoLookupAt;
    private static float _nextFontRefreshAt;
    private static float _nextDownedHudRefreshAt;
    private static bool _tipVisibilityLogged;
    private static bool _tekoWarningLogged;
    private static bool _helperHudInitialized;
    /// <summary>
    /// int.MinValue never equals a clamped health of 0 or more, so the first visible ShowHelperHud
    /// call always writes the hint.
    /// </summary>
    private static int _lastHelperHealth = int.MinValue;
    private static bool _lastHelperTransferring;
    /// <summary>
    /// Caches null results too, so a property a component type lacks is looked up by reflection
    /// only once.
    /// </summary>
    private static readonly Dictionary<(Type Type, string Name), PropertyInfo?> PropertyCache = new();
    private static readonly Dictionary<Type, PropertyInfo?> FontPropertyCache = new();
    /// <summary>
    /// Matched as substrings after ContainsAny normalizes both sides; for example an object named
    /// "Player_HealthBar" becomes "playerhealthbar" and matches "health".
    /// </summary>
    private static readonly string[] HudHideTokens = new[]
    {
        "health", "healthbar", "playerhealth", "vida", "stamina", "energy",
        "folego", "resistencia", "quota", "haul", "goal", "meta", "mission",
        "levelui", "extraction", "extract", "extracao"
    };
    /// <summary>
    /// Checked against the component's own object and every ancestor below the HUD root, and it
    /// overrides HudHideTokens; for example a "health" object under an "InventoryPanel" stays
    /// visible.
    /// </summary>
    private static readonly string[] ProtectedTokens = new[]
    {
        "inventory", "dead", "death", "playerlist", "playerslist", "playerroster",
        "spectator", "menu", "pause", "loading", "lobby"
    };
    private static AudioSource? _urgencySource;
    private static AudioClip? _urgencyClip;
    /// <summary>
    /// Earliest unscaled time for the next beep; Hide resets it to 0 so the next downed episode
    /// beeps at once.
    /// </summary>
    private static float _nextUrgencySoundAt;

    /// <summary>
    /// Repaints the downed panel from the session; callers may call it every frame. It attaches
    /// the HUD if needed, hides matching game stat objects when ReplaceDownedHud is on, then
    /// updates text, the bar, the static overlay and the beep.
    /// </summary>
    internal static void Show(DownedSession session)
    {
        float now = UnityEngine.Time.unscaledTime;
        // While the panel is showing, repaints are throttled to one per 0.12 s, about every 7th or
        // 8th frame at 60 fps. A hidden panel bypasses the throttle so the first frame paints at
        // once.
        if (_panel != null && _panel.activeSelf && now < _nextDownedHudRefreshAt) return;
        _nextDownedHudRefreshAt = now + 0.12f;

        // Passing true lets a fresh build hide the game's stat objects during
        // construction.
        if (!EnsureAttached(true)) return;
        if (_panel != null && !_panel.activeSelf) _panel.SetActive(true);

        if (LastChance.Configuration.LastChanceConfig.ReplaceDownedHud.Value)
        {
            // HideNativePlayerStatElements sets _nativeElementsHidden itself, so the scan runs
            // once per episode until RestoreVanillaHud clears the flag.
            if (!_nativeElementsHidden && _hudCanvasOwner != null)
                HideNativePlayerStatElements(_hudCanvasOwner.transform);
        }
        else if (_nativeElementsHidden)
        {
            // Defensive recovery in case a previous mod version hid native HUD
            // objects and the current session disables the replacement HUD.
            RestoreVanillaHud();
        }
        RefreshTekoFontIfAvailable();
        SetText(_title, LastChanceLanguage.Get("downed_title"));
        // CeilToInt keeps the display from showing 00 while time is left: 4.2 s shows "05", and
        // 0.3 s shows "01".
        SetText(_timer, Mathf.CeilToInt(session.SecondsRemaining).ToString("00"));
        SetText(_progress, $"{LastChanceLanguage.Get("progress")}  {session.TransferredHp:0}/{session.RequiredTransferHp:0} HP");
        // A paused countdown means a helper is transferring HP, so the give-up key hint is
        // replaced by the being-helped text.
        SetText(_hint, session.IsCountdownPaused
            ? LastChanceLanguage.Get("being_helped")
            : $"[{LastChance.Configuration.LastChanceConfig.GiveUpKey.Value.MainKey}]  {LastChanceLanguage.Get("give_up")}");
        SetText(_tip, LastChanceLanguage.Get("tip"));
        // The tip object is reactivated and recolored on every repaint, so it shows even if
        // something else turned it off.
        if (_tip != null)
        {
            _tip.gameObject.SetActive(true);
            SetColor(_tip, new Color(1f, 0.86f, 0.48f, 1f));
            // Logs the tip state once per build; Dispose clears the flag.
            if (!_tipVisibilityLogged)
            {
                _tipVisibilityLogged = true;
                LastChancePlugin.Log.LogInfo("[Last Chance] Downed tip attached and enabled: " + LastChanceLanguage.Get("tip"));
            }
        }
        else if (!_tipVisibilityLogged)
        {
            _tipVisibilityLogged = true;
            LastChancePlugin.Log.LogError("[Last Chance] Health-pack tip UI component is missing; the tip could not be displayed.");
        }
        // Only the width changes; the fill's anchors stretch its height to the background.
        // Progress01 is used as given, so values above 1 draw past 280 px.
        if (_barFillRect != null)
        {
            var size = _barFillRect.sizeDelta;
            size.x = ProgressBarWidth * session.Progress01;
            _barFillRect.sizeDelta = size;
        }
        UpdateStaticEffect(session);
        UpdateUrgencySound(session);
    }

    /// <summary>
    /// Returns early when nothing is visible, playing or hidden, so callers can call it every frame
    /// for free.
    /// </summary>
    internal static void Hide()
    {
        bool hudVisible = _panel != null && _panel.activeSelf;
        bool protectionVisible = _protectionText != null && _protectionText.gameObject.activeSelf;
        bool soundPlaying = _urgencySource != null && _urgencySource.isPlaying;
        if (!hudVisible && !protectionVisible && !soundPlaying && !_nativeElementsHidden && HiddenVanillaHud.Count == 0) return;
        if (_panel != null && _panel.activeSelf) _panel.SetActive(false);
        // Clearing the throttle makes the next Show repaint immediately instead of waiting up to
        // 0.12 s.
        _nextDownedHudRefreshAt = 0f;
        // Alpha 0 makes the static overlay invisible without deactivating its object.
        if (_staticNoiseImage != null) SetColor(_staticNoiseImage, new Color(1f, 1f, 1f, 0f));
        if (_protectionText != null) _protectionText.gameObject.SetActive(false);
        if (_urgencySource != null && _urgencySource.isPlaying) _urgencySource.Stop();
        _nextUrgencySoundAt = 0f;
        // Puts back every game HUD object deactivated for this episode.
        if (_nativeElementsHidden || HiddenVanillaHud.Count > 0) RestoreVanillaHud();
    }

    /// <summary>
    /// Turns the downed panel into a short "revived" toast and starts the protection readout. The
    /// game HUD is restored even when the overlay cannot attach.
    /// </summary>
    internal static void ShowRevived(float protectionSeconds)
    {
        if (!EnsureAttached())
        {
            RestoreVanillaHud();
            return;
        }

        RestoreVanillaHud();
        // The same panel is reused, so every downed field is blanked and the bar collapsed to zero
        // width, leaving only the title.
        _panel?.SetActive(true);
        SetText(_title, LastChanceLanguage.Get("revived"));
        SetText(_timer, string.Empty);
        SetText(_progress, string.Empty);
        SetText(_hint, string.Empty);
        SetText(_tip, string.Empty);
        if (_barFillRect != null) _barFillRect.sizeDelta = new Vector2(0f, _barFillRect.sizeDelta.y);
        // UpdateProtection closes the panel once this 1.5 s window has passed.
        _reviveToastUntil = UnityEngine.Time.unscaledTime + 1.5f;
        if (_staticNoiseImage != null) SetColor(_staticNoiseImage, Color.clear);
        if (_urgencySource != null && _urgencySource.isPlaying) _urgencySource.Stop();
        // Shows or hides the protection label at once, from the starting duration.
        UpdateProtection(protectionSeconds);
    }

    /// <summary>
    /// The prompt behaves like a pulse: each visible call keeps it for 0.25 s, so callers must
    /// repeat the call while it should stay, and UpdateRescuePrompt hides it when the calls stop.
    /// </summary>
    internal static void ShowRescuePrompt(bool visible)
    {
        if (!visible)
        {
            _rescuePromptUntil = 0f;
            if (_rescuePrompt != null) _rescuePrompt.gameObject.SetActive(false);
            return;
        }

        if (!EnsureAttached() || _rescuePrompt == null) return;
        var key = LastChance.Configuration.LastChanceConfig.HelpHoldKey.Value.MainKey;
        // An unbound key (KeyCode.None) is shown as "R"; any other key uses its KeyCode name, such
        // as "F" or "Mouse0".
        string keyName = key == KeyCode.None ? "R" : key.ToString();
        // The localized string carries a "{key}" placeholder that is replaced with the key name.
        SetText(_rescuePrompt, LastChanceLanguage.Get("rescue_prompt").Replace("{key}", keyName));
        _rescuePrompt.gameObject.SetActive(true);
        _rescuePromptUntil = UnityEngine.Time.unscaledTime + 0.25f;
        RefreshTekoFontIfAvailable();
    }

    /// <summary>
    /// Shows the rescuer's panel while the caller reports the rescuer as active. Hiding it resets
    /// the cached state, so the next showing writes all text again.
    /// </summary>
    internal static void ShowHelperHud(bool visible, bool transferring, int donorHealth)
    {
        if (!visible)
        {
            if (_helperPanel != null && _helperPanel.activeSelf) _helperPanel.SetActive(false);
            _helperHudInitialized = false;
            _lastHelperHealth = int.MinValue;
            _lastHelperTransferring = false;
            return;
        }

        if (!EnsureAttached() || _helperPanel == null) return;
        if (!_helperPanel.activeSelf) _helperPanel.SetActive(true);

        // Title and status are fixed strings, not taken from LastChanceLanguage, and are written
        // once per visible stretch; the status names the configured help key.
        if (!_helperHudInitialized)
        {
            SetText(_helperTitle, "AJUDANDO COLEGA");
            SetText(_helperStatus, $"SEGURE {LastChance.Configuration.LastChanceConfig.HelpHoldKey.Value.MainKey} PARA AJUDAR");
            _helperHudInitialized = true;
        }
        // Negative health is shown as 0; this clamped value is also what the change check
        // compares.
        int safeHealth = Mathf.Max(0, donorHealth);
        // The hint is rewritten only when the transfer flag or the health changes, so steady
        // frames avoid a reflective text set.
        if (_lastHelperTransferring != transferring || _lastHelperHealth != safeHealth)
        {
            SetText(_helperHint, transferring
                ? $"TRANSFERINDO 10 HP POR SEGUNDO  |  SUA VIDA: {safeHealth} HP"
                : $"SUA VIDA: {safeHealth} HP  |  A AJUDA USA SUA PRÓPRIA VIDA");
            _lastHelperTransferring = transferring;
            _lastHelperHealth = safeHealth;
        }
        RefreshTekoFontIfAvailable();
    }

    /// <summary>
    /// Deactivates the prompt once its 0.25 s deadline passes with no new visible call; meant to be
    /// called every frame.
    /// </summary>
    internal static void UpdateRescuePrompt()
    {
        if (_rescuePrompt != null && _rescuePrompt.gameObject.activeSelf && UnityEngine.Time.unscaledTime >= _rescuePromptUntil)
            _rescuePrompt.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows "label: N.Ns" while more than 0.001 s remains (2.34 gives "2.3s"), and closes the
    /// shared panel once the revive toast has expired.
    /// </summary>
    internal static void UpdateProtection(float remainingSeconds)
    {
        if (_protectionText != null)
        {
            bool visible = remainingSeconds > 0.001f;
            _protectionText.gameObject.SetActive(visible);
            if (visible) SetText(_protectionText, $"{LastChanceLanguage.Get("invincibility")}: {remainingSeconds:0.0}s");
        }

        // This check does not look at which content the panel holds, so the toast closes here as
        // long as the caller keeps calling.
        if (_panel != null && _panel.activeSelf && UnityEngine.Time.unscaledTime >= _reviveToastUntil) _panel.SetActive(false);
    }

    /// <summary>
    /// Hide runs first so the game HUD is restored before the references are dropped.
    /// </summary>
    internal static void Dispose()
    {
        Hide();
        // Destroying the container removes every child element and the AudioSource on it. The
        // generated clip, sprite and texture are not scene children, so they are destroyed on
        // their own; the shared _whiteSprite is kept for reuse.
        if (_container != null) UnityEngine.Object.Destroy(_container);
        if (_urgencyClip != null) UnityEngine.Object.Destroy(_urgencyClip);
        if (_staticNoiseSprite != null) UnityEngine.Object.Destroy(_staticNoiseSprite);
        if (_staticNoiseTexture != null) UnityEngine.Object.Destroy(_staticNoiseTexture);
        _container = null;
        _panel = null;
        _panelImage = null;
        _title = null;
        _timer = null;
        _progress = null;
        _hint = null;
        _tip = null;
        _tipVisibilityLogged = false;
        _nextDownedHudRefreshAt = 0f;
        _nextFontRefreshAt = 0f;
        // Cached PropertyInfo entries are dropped, so a rebuild resolves them again.
        PropertyCache.Clear();
        FontPropertyCache.Clear();
        _helperHudInitialized = false;
        _lastHelperHealth = int.MinValue;
        _lastHelperTransferring = false;
        _rescuePrompt = null;
        _rescuePromptUntil = 0f;
        _helperPanel = null;
        _helperTitle = null;
        _helperStatus = null;
        _helperHint = null;
        _helperAccentImage = null;
        _protectionText = null;
        _barFillImage = null;
        _barFillRect = null;
        _staticNoiseImage = null;
        _topAccentImage = null;
        _hudCanvasOwner = null;
        _urgencySource = null;
        _urgencyClip = null;
        _staticNoiseSprite = null;
        _staticNoiseTexture = null;
        _nativeElementsHidden = false;
        _hudChildrenLogged = false;
    }

    /// <summary>
    /// Returns true only when the overlay exists under the current canvas owner. Otherwise it
    /// discards any stale copy and, at most every 0.5 s, tries to build a new one. Any failure
    /// during the build leaves the class fully reset.
    /// </summary>
    private static bool EnsureAttached(bool hideVanillaStats = false)
    {
        if (_container != null && _hudCanvasOwner != null
            && _container.transform.parent == _hudCanvasOwner.transform)
        {
            // On the fast path, stat hiding can still be requested later, once per episode.
            if (hideVanillaStats && LastChance.Configuration.LastChanceConfig.ReplaceDownedHud.Value && !_nativeElementsHidden)
                HideNativePlayerStatElements(_hudCanvasOwner.transform);
            return true;
        }

        // A container whose parent no longer matches the owner, or that the game destroyed with
        // its canvas, is stale; Dispose clears it along with all related state before rebuilding.
        if (!ReferenceEquals(_container, null)) Dispose();
        // The throttle applies only to new builds, after the fast path.
        if (UnityEngine.Time.unscaledTime < _nextOwnerLookup) return false;
        _nextOwnerLookup = UnityEngine.Time.unscaledTime + 0.5f;

        var owner = FindHudCanvasOwner();
        // An inactive canvas is treated like a missing one; the warning is logged once per
        // process.
        if (owner == null || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
        {
            if (!_missingHudCanvasLogged)
            {
                LastChancePlugin.Log.LogWarning("[Last Chance] HUDCanvas.instance is not available yet; the native downed HUD will attach when the game HUD is created.");
                _missingHudCanvasLogged = true;
            }
            return false;
        }
        ResolveUiTypes();
        // Requires the Image type and at least one text type. This is checked once, because
        // ResolveUiTypes never retries.
        if (_imageType == null || (_tmpTextType == null && _legacyTextType == null))
        {
            if (!_missingUiTypesLogged)
            {
                LastChancePlugin.Log.LogError("[Last Chance] Unity UI Image or text component types could not be resolved. The downed HUD cannot be created.");
                _missingUiTypesLogged = true;
            }
            return false;
        }

        try
        {
            _hudCanvasOwner = owner;
            // Same layer as the canvas so the canvas cameras and culling include it;
            // SetAsLastSibling draws it above the existing HUD children.
            _container = new GameObject("LastChance_DownedHUD", typeof(RectTransform));
            _container.layer = owner.gameObject.layer;
            _container.transform.SetParent(owner.transform, false);
            _container.transform.SetAsLastSibling();

            // Zero offsets with 0–1 anchors stretch the root over the whole canvas.
            var root = (RectTransform)_container.transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.pivot = new Vector2(.5f, .5f);
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            // A 1×1 sprite from Unity's white texture, used by every plain Image; it is created
            // once and survives Dispose.
            _whiteSprite ??= Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));
            // Create the effect layer before the panel so the readable HUD pill is
            // always rendered above the red static overlay.
            // Static red glitch over the whole HUD; it sits behind the text/panel and never intercepts input.
            var staticNoiseRect = CreateRect("RedVignette", root, Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            _staticNoiseSprite = CreateStaticNoiseSprite();
            _staticNoiseImage = AddImage(staticNoiseRect.gameObject, new Color(.78f, .012f, .025f, 0f), _staticNoiseSprite);

            // Bottom-centre panel with its bottom edge 112 px above the canvas bottom.
            _panel = CreateRect("DownedPanel", root, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 112f), new Vector2(PanelWidth, PanelHeight)).gameObject;
            _panelImage = AddImage(_panel, new Color(.012f, .012f, .016f, .50f));
            var accent = CreateRect("TopAccent", _panel.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(.5f, 1f), Vector2.zero, new Vector2(0f, 3f)).gameObject;
            _topAccentImage = AddImage(accent, new Color(.78f, .025f, .035f, .95f));
            _title = CreateText("DownedTitle", _panel.transform, new Vector2(393f, 26f), new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -6f), 22f);
            _timer = CreateText("DownedTimer", _panel.transform, new Vector2(393f, 44f), new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -30f), 42f);
            _progress = CreateText("DownedProgress", _panel.transform, new Vector2(393f, 18f), new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -76f), 13f);
            var barBackground = CreateRect("ProgressBackground", _panel.transform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -100f), new Vector2(ProgressBarWidth, 8f));
            AddImage(barBackground.gameObject, new Color(.24f, .22f, .23f, .95f));
            // Left anchors with a left pivot make the fill grow rightward from the bar's left
            // edge. Anchors spanning 0 to 1 vertically with a height delta of 0 make it as tall as
            // the background.
            _barFillRect = CreateRect("ProgressFill", barBackground, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, .5f), Vector2.zero, new Vector2(0f, 0f));
            _barFillImage = AddImage(_barFillRect.gameObject, new Color(.86f, .025f, .035f, 1f));
            _hint = CreateText("GiveUpHint", _panel.transform, new Vector2(393f, 17f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 43f), 13f);
            _tip = CreateText("HealthPackTip", _panel.transform, new Vector2(405f, 36f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 4f), 12f);
            // These names are TextMeshPro properties; if the active text type lacks one,
            // SetProperty skips it. On TMP the tip wraps and scales between 10 and 13 pt.
            SetProperty(_tip, "enableWordWrapping", true);
            SetProperty(_tip, "enableAutoSizing", true);
            SetProperty(_tip, "fontSizeMin", 10f);
            SetProperty(_tip, "fontSizeMax", 13f);

            // Placed on the root, not the panel, so it can show while the downed panel is hidden;
            // it sits 150 px above the bottom.
            _rescuePrompt = CreateText("RescuePrompt", root, new Vector2(470f, 32f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 150f), 23f);
            _rescuePrompt.gameObject.SetActive(false);

            // Shares the downed panel's position and width but is 142 px tall.
            _helperPanel = CreateRect("HelperPanel", root, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 112f), new Vector2(PanelWidth, 142f)).gameObject;
            AddImage(_helperPanel, new Color(.012f, .012f, .016f, .50f));
            var helperAccent = CreateRect("HelperTopAccent", _helperPanel.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(.5f, 1f), Vector2.zero, new Vector2(0f, 3f)).gameObject;
            _helperAccentImage = AddImage(helperAccent, new Color(.78f, .025f, .035f, .95f));
            _helperTitle = CreateText("HelperTitle", _helperPanel.transform, new Vector2(393f, 30f), new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -18f), 23f);
            _helperStatus = CreateText("HelperStatus", _helperPanel.transform, new Vector2(393f, 32f), new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -55f), 19f);
            _helperHint = CreateText("HelperHint", _helperPanel.transform, new Vector2(393f, 30f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 15f), 12f);
            _helperPanel.SetActive(false);

            // Top-centre label, 72 px below the canvas top.
            _protectionText = CreateText("ReviveProtectionTimer", root, new Vector2(360f, 32f), new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -72f), 19f);
            _protectionText.gameObject.SetActive(false);
            EnsureUrgencyAudio();
            LogHudCanvasChildren(owner.transform);
            if (hideVanillaStats && LastChance.Configuration.LastChanceConfig.ReplaceDownedHud.Value)
                HideNativePlayerStatElements(owner.transform);
            // The panel starts hidden; Show activates it on its next line.
            _panel.SetActive(false);
            LastChancePlugin.Log.LogInfo("[Last Chance] Compact native HUD attached; rescue prompt, Teko text and emergency effects are ready.");
            return true;
        }
        catch (Exception ex)
        {
            LastChancePlugin.Log.LogError($"[Last Chance] Could not construct the native HUDCanvas interface: {ex}");
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// Reads a static member named instance or Instance, checking properties before fields. It
    /// returns null when the type is absent, the value is not a Component, or reflection throws.
    /// </summary>
    private static Component? FindHudCanvasOwner()
    {
        try
        {
            var type = AccessTools.TypeByName("HUDCanvas");
            if (type == null) return null;
            var property = AccessTools.Property(type, "instance") ?? AccessTools.Property(type, "Instance");
            object? value = (property?.GetMethod != null && property.GetMethod.IsStatic) ? property.GetValue(null, null) : null;
            if (value == null)
            {
                var field = AccessTools.Field(type, "instance") ?? AccessTools.Field(type, "Instance");
                if (field != null && field.IsStatic) value = field.GetValue(null);
            }
            return value as Component;
        }
        catch (Exception ex)
        {
            LastChancePlugin.Log.LogWarning("[Last Chance] HUDCanvas.instance lookup failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Type names are resolved across loaded assemblies; any that are absent stay null.
    /// </summary>
    private static void ResolveUiTypes()
    {
        if (_componentTypesResolved) return;
        _componentTypesResolved = true;
        _imageType = AccessTools.TypeByName("UnityEngine.UI.Image");
        _tmpTextType = AccessTools.TypeByName("TMPro.TextMeshProUGUI");
        _legacyTextType = AccessTools.TypeByName("UnityEngine.UI.Text");
    }

    /// <summary>
    /// SetParent with false keeps the values below as local layout values; the child inherits the
    /// parent's layer.
    /// </summary>
    private static RectTransform CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = parent.gameObject.layer;
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>
    /// Adds a CanvasRenderer when absent, because UI graphics draw through it. Raycasting is turned
    /// off so the overlay never blocks clicks. Without a sprite argument the shared white sprite is
    /// used.
    /// </summary>
    private static Component AddImage(GameObject target, Color color, Sprite? sprite = null)
    {
        if (_imageType == null) throw new InvalidOperationException("UnityEngine.UI.Image type is missing.");
        if (target.GetComponent<CanvasRenderer>() == null) target.AddComponent<CanvasRenderer>();
        var image = target.AddComponent(_imageType);
        SetProperty(image, "sprite", sprite ?? _whiteSprite);
        SetProperty(image, "color", color);
        SetProperty(image, "raycastTarget", false);
        return image;
    }

    /// <summary>
    /// TextMeshPro is preferred over legacy Text whenever both are present; the rect is anchored at
    /// a single point of the parent.
    /// </summary>
    private static Component CreateText(string name, Transform parent, Vector2 size, Vector2 anchor, Vector2 pivot, Vector2 position, float fontSize)
    {
        var type = _tmpTextType ?? _legacyTextType ?? throw new InvalidOperationException("No supported Unity text component is available.");
        var rect = CreateRect(name, parent, anchor, anchor, pivot, position, size);
        if (rect.GetComponent<CanvasRenderer>() == null) rect.gameObject.AddComponent<CanvasRenderer>();
        var text = rect.gameObject.AddComponent(type);
        // TMP's font size is a float, legacy Text's an int.
        SetProperty(text, "fontSize", type == _tmpTextType ? fontSize : (object)(int)fontSize);
        SetProperty(text, "color", new Color(.94f, .91f, .90f, 1f));
        SetProperty(text, "raycastTarget", false);
        SetProperty(text, "enableWordWrapping", false);

        // Center the text: TMP names the value "Center", legacy Text "MiddleCenter".
        var alignment = type.GetProperty("alignment", BindingFlags.Public | BindingFlags.Instance);
        // The enum value is parsed by name, ignoring case; if parsing or setting fails, the text
        // keeps its default alignment.
        if (alignment != null && alignment.CanWrite && alignment.PropertyType.IsEnum)
        {
            var value = _tmpTextType != null ? "Center" : "MiddleCenter";
            try { alignment.SetValue(text, Enum.Parse(alignment.PropertyType, value, true), null); }
            catch { }
        }
        // Applying the font here means new text picks up Teko at once if it is already found.
        ApplyTekoFont(text);
        return text;
    }

    private static void RefreshTekoFontIfAvailable()
    {
        // Reapply the Teko font at most every few seconds so the HUD text keeps
        // using the font asset already loaded by the game.
        if (UnityEngine.Time.unscaledTime < _nextFontRefreshAt) return;
        // Reapplies at most every 5 s; each pass may also trigger the 20 s-throttled asset search.
        _nextFontRefreshAt = UnityEngine.Time.unscaledTime + 5f;
        ApplyTekoFont(_title);
        ApplyTekoFont(_timer);
        ApplyTekoFont(_progress);
        ApplyTekoFont(_hint);
        ApplyTekoFont(_tip);
        ApplyTekoFont(_protectionText);
        ApplyTekoFont(_helperTitle);
        ApplyTekoFont(_helperStatus);
        ApplyTekoFont(_helperHint);
    }
    /// <summary>
    /// Sets a component's font property to the Teko asset found so far. It leaves the font
    /// untouched when no asset is known or the asset's type does not fit the property.
    /// </summary>
    private static void ApplyTekoFont(Component? text)
    {
        if (text == null) return;
        try
        {
            var type = text.GetType();
            // Caches the font property per component type, including null for types without one.
            if (!FontPropertyCache.TryGetValue(type, out var property))
            {
                property = type.GetProperty("font", BindingFlags.Public | BindingFlags.Instance);
                FontPropertyCache[type] = property;
            }
            if (property == null || !property.CanWrite) return;

            // TMP uses a font asset, not a UnityEngine.Font. Prefer the asset when
            // the native Text component is a TextMeshProUGUI; fall back to Font for
            // the legacy UnityEngine.UI.Text path if that is present instead.
            TryFindTekoAssets();
            // A property typed UnityEngine.Font takes the legacy font; any other font property
            // gets the TMP asset.
            var target = property.PropertyType == typeof(UnityEngine.Font) ? (object?)_tekoLegacyFont : _tekoTmpFontAsset;
            // IsInstanceOfType stops a TMP asset from being assigned to a property of another
            // type.
            if (target != null && property.PropertyType.IsInstanceOfType(target))
            {
                // Writes only when the font differs, so a repeated refresh does not reassign it.
                if (!ReferenceEquals(property.GetValue(text, null), target))
                    property.SetValue(text, target, null);
                if (LastChance.Configuration.LastChanceConfig.EnableDebugLogs.Value)
                    LastChancePlugin.Log.LogInfo($"[Last Chance] Applied Teko font asset '{((UnityEngine.Object)target).name}' to {text.name}.");
            }
        }
        catch (Exception ex)
        {
            LastChancePlugin.Log.LogWarning("[Last Chance] Could not apply Teko font: " + ex.Message);
        }
    }

    /// <summary>
    /// Searches the loaded objects for a font whose name contains "Teko", case-insensitive, and
    /// takes the first match. A legacy font is only sought when TMP is absent, and a failed search
    /// is retried at most every 20 s.
    /// </summary>
    private static void TryFindTekoAssets()
    {
        bool needsTmp = _tmpTextType != null && _tekoTmpFontAsset == null;
        bool needsLegacy = _tmpTextType == null && _legacyTextType != null && _tekoLegacyFont == null;
        // Returns with no search once the needed asset is found, so a successful lookup is never
        // repeated.
        if ((!needsTmp && !needsLegacy) || UnityEngine.Time.unscaledTime < _nextTekoLookupAt) return;
        _nextTekoLookupAt = UnityEngine.Time.unscaledTime + 20f;
        try
        {
            if (needsTmp)
            {
                var fontAssetType = AccessTools.TypeByName("TMPro.TMP_FontAsset");
                if (fontAssetType != null)
                {
                    // Search every loaded font asset for one whose name contains Teko.
                    var loaded = UnityEngine.Resources.FindObjectsOfTypeAll(fontAssetType);
                    foreach (var candidate in loaded)
                    {
                        if (candidate == null) continue;
                        if (candidate.name.IndexOf("Teko", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        _tekoTmpFontAsset = candidate;
                        LastChancePlugin.Log.LogInfo($"[Last Chance] Found native TMP Teko font asset: {candidate.name}.");
                        break;
                    }
                }
            }
            if (needsLegacy)
            {
                var loaded = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>();
                foreach (var candidate in loaded)
                {
                    if (candidate == null) continue;
                    if (candidate.name.IndexOf("Teko", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _tekoLegacyFont = candidate;
                    LastChancePlugin.Log.LogInfo($"[Last Chance] Found legacy Teko font: {candidate.name}.");
                    break;
                }
            }
            // Logged once per process, after the first search that finds neither font.
            if (_tekoTmpFontAsset == null && _tekoLegacyFont == null && !_tekoWarningLogged)
            {
                LastChancePlugin.Log.LogWarning("[Last Chance] Teko font asset was not loaded yet. The mod will retry while the downed HUD is visible.");
                _tekoWarningLogged = true;
            }
        }
        catch (Exception ex)
        {
            LastChancePlugin.Log.LogWarning("[Last Chance] Teko font lookup failed: " + ex.Message);
        }
    }
    /// <summary>
    /// Returns the cached sprite if it exists; otherwise it builds a 128×128 noise texture. Repeat
    /// wrap with point filtering keeps the pixels sharp when the image stretches over the screen.
    /// </summary>
    private static Sprite CreateStaticNoiseSprite()
    {
        if (_staticNoiseTexture != null && _staticNoiseSprite != null) return _staticNoiseSprite;

        const int size = 128;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = "LastChance_StaticNoise_Texture";
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Point;
        _staticNoiseTexture = texture;

        // Deterministic grayscale noise with varying alpha; the image color
        // tints it into the emergency static.
        var random = new System.Random(20261210);
        var pixels = new Color[size * size];
        for (int i = 0; i < pixels.Length; i++)
        {
            float gray = (float)random.NextDouble();
            // Each pixel gets a random gray level with equal channels and an alpha between 0.18
            // and 0.78, so the Image color alone sets the tint.
            float alpha = Mathf.Lerp(.18f, .78f, (float)random.NextDouble());
            pixels[i] = new Color(gray, gray, gray, alpha);
        }
        texture.SetPixels(pixels);
        texture.Apply(false, false);
        _staticNoiseSprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f));
        _staticNoiseSprite.name = "LastChance_StaticNoise_Sprite";
        return _staticNoiseSprite;
    }

    /// <summary>
    /// Urgency is 0 with 10 s or more left and reaches 1 at 0 s. A sine flicker between 0.36 and
    /// 1.0 speeds up from 5 to 16 rad/s as urgency rises. For example, 4 s left gives urgency 0.6,
    /// base alpha lerp(0.025, 0.085, 0.6) = 0.061, and a final alpha between about 0.022 and 0.061.
    /// </summary>
    private static void UpdateStaticEffect(DownedSession session)
    {
        if (_staticNoiseImage == null) return;
        float urgency = 1f - Mathf.Clamp01(session.SecondsRemaining / 10f);
        float flicker = .68f + .32f * Mathf.Sin(UnityEngine.Time.unscaledTime * Mathf.Lerp(5f, 16f, urgency));
        float redAlpha = LastChance.Configuration.LastChanceConfig.EnableRedScreenEffect.Value
            ? Mathf.Lerp(.025f, .085f, urgency) * flicker
            : 0f;
        // The alpha is capped at 0.12 and is 0 when the red-screen setting is off. The near-white
        // tint lets the noise texture's gray values show through.
        SetColor(_staticNoiseImage, new Color(.82f, .78f, .78f, Mathf.Clamp(redAlpha, 0f, .12f)));
        if (_topAccentImage != null)
        {
            // The top accent follows the same flicker, with alpha between about 0.82 and 1.0,
            // whether or not the red-screen setting is on.
            float alpha = .72f + flicker * .28f;
            SetColor(_topAccentImage, new Color(.84f, .018f, .028f, alpha));
        }
    }

    /// <summary>
    /// The AudioSource lives on the container, so it is destroyed with it. On failure the source is
    /// left null and UpdateUrgencySound does nothing.
    /// </summary>
    private static void EnsureUrgencyAudio()
    {
        if (_container == null || _urgencySource != null) return;
        try
        {
            _urgencySource = _container.AddComponent<AudioSource>();
            _urgencySource.playOnAwake = false;
            _urgencySource.loop = false;
            // Plain 2D cue without spatial positioning.
            _urgencySource.spatialBlend = 0f;
            _urgencySource.dopplerLevel = 0f;
            _urgencySource.panStereo = 0f;
            // A priority of 32 on Unity's 0–256 scale, where lower means more important, makes
            // this source less likely to be culled when voices run short.
            _urgencySource.priority = 32;
            _urgencySource.ignoreListenerPause = false;
            _urgencyClip = CreateUrgencyClip();
            _urgencySource.clip = _urgencyClip;
            LastChancePlugin.Log.LogInfo("[Last Chance] Procedural 2D urgency alert initialized.");
        }
        catch (Exception ex)
        {
            LastChancePlugin.Log.LogWarning("[Last Chance] Could not initialize the urgency alert: " + ex.Message);
            _urgencySource = null;
        }
    }

    /// <summary>
    /// Generates the beep into a mono, non-streamed clip at 22,050 Hz. 0.46 s comes to about 10,143
    /// samples, which stay zero outside the two notes.
    /// </summary>
    private static AudioClip CreateUrgencyClip()
    {
        const int rate = 22050;

        // A restrained two-note emergency beep with a total duration of 0.46s.
        const float offsetSeconds = 0.025f;
        const float firstNoteSeconds = .145f;
        const float gapSeconds = .065f;
        const float secondNoteSeconds = .17f;
        const float tailSeconds = .055f;
        const float durationSeconds = offsetSeconds + firstNoteSeconds + gapSeconds + secondNoteSeconds + tailSeconds;

        int count = Mathf.CeilToInt(rate * durationSeconds);
        var data = new float[count];
        for (int i = 0; i < count; i++)
        {
            float t = (float)i / rate;
            bool firstTone = t >= offsetSeconds && t <= offsetSeconds + firstNoteSeconds;
            // A second note starts 0.065 s after the first one ends.
            bool secondTone = t >= offsetSeconds + firstNoteSeconds + gapSeconds && t <= offsetSeconds + firstNoteSeconds + gapSeconds + secondNoteSeconds;
            if (!firstTone && !secondTone) continue;

            float localTime = firstTone ? t - offsetSeconds : t - (offsetSeconds + firstNoteSeconds + gapSeconds);
            float localDuration = firstTone ? firstNoteSeconds : secondNoteSeconds;
            // Linear fade-in over 12 ms and fade-out over 35 ms. For example, 6 ms into the 0.145
            // s first note gives min(0.5, 3.97) = 0.5, so half amplitude.
            float edge = Mathf.Clamp01(Mathf.Min(localTime / .012f, (localDuration - localTime) / .035f));
            float frequency = firstTone ? 720f : 960f;
            float sine = Mathf.Sin(2f * Mathf.PI * frequency * localTime);
            // An octave overtone at 18% strength. The peak sum of 1.18 × 0.28 ≈ 0.33 keeps samples
            // well inside −1 to 1.
            float harmonic = Mathf.Sin(2f * Mathf.PI * frequency * 2f * localTime) * .18f;
            data[i] = (sine + harmonic) * edge * .28f;
        }
        var clip = AudioClip.Create("LastChance_Urgency_Alert", count, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Plays the beep once per cycle, waiting both for the clip to finish and for the scheduled
    /// time. With 5 s left, urgency 0.5 gives a 2.425 s cycle, volume 0.32 and pitch 1.01.
    /// </summary>
    private static void UpdateUrgencySound(DownedSession session)
    {
        if (_urgencySource == null || _urgencyClip == null) return;
        if (!LastChance.Configuration.LastChanceConfig.EnableEmergencySound.Value)
        {
            // Turning the setting off stops any beep already playing.
            if (_urgencySource.isPlaying) _urgencySource.Stop();
            return;
        }

        if (_urgencySource.isPlaying || UnityEngine.Time.unscaledTime < _nextUrgencySoundAt) return;

        // A repeating warning tone that gets louder, higher and more frequent
        // as the countdown runs out.
        float urgency = 1f - Mathf.Clamp01(session.SecondsRemaining / 10f);
        float toneCycleSeconds = Mathf.Lerp(3.8f, 1.05f, urgency);
        _urgencySource.volume = Mathf.Lerp(.22f, .42f, urgency);
        // Pitch above 1 also shortens the clip, so late beeps are both higher and quicker.
        _urgencySource.pitch = Mathf.Lerp(.88f, 1.14f, urgency);
        _urgencySource.Play();
        _nextUrgencySoundAt = UnityEngine.Time.unscaledTime + toneCycleSeconds;
    }

    private static void SetText(Component? component, string value) { if (component != null) SetProperty(component, "text", value); }
    private static void SetColor(Component? component, Color color) { if (component != null) SetProperty(component, "color", color); }

    /// <summary>
    /// Writes a public instance property by name. It silently skips properties that are missing or
    /// read-only, null values and values whose type does not fit, so optional names like
    /// enableAutoSizing are harmless on components that lack them.
    /// </summary>
    private static void SetProperty(object target, string propertyName, object? value)
    {
        try
        {
            var type = target.GetType();
            var key = (type, propertyName);
            if (!PropertyCache.TryGetValue(key, out var cachedProperty))
            {
                cachedProperty = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                PropertyCache[key] = cachedProperty;
            }

            // For value types, IsAssignableFrom needs an exact type match, so for example a float
            // cannot be written into an int property.
            if (cachedProperty != null && cachedProperty.CanWrite && value != null && cachedProperty.PropertyType.IsAssignableFrom(value.GetType()))
                cachedProperty.SetValue(target, value, null);
        }
        catch (Exception ex)
        {
            // Failures are only logged in debug mode, because this runs on every text and color
            // update.
            if (LastChance.Configuration.LastChanceConfig.EnableDebugLogs.Value)
                LastChancePlugin.Log.LogWarning($"[Last Chance] Could not set UI property {propertyName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Hides only player-status HUD objects whose object or type name matches
    /// known status tokens. Branches whose names mark inventory, death lists,
    /// player lists, spectator or menu state are never hidden.
    /// </summary>
    private static void HideNativePlayerStatElements(Transform hudRoot)
    {
        // The scan runs once until RestoreVanillaHud clears the flag; the flag is also set when
        // nothing matched.
        if (_nativeElementsHidden) return;
        try
        {
            // Includes inactive children; they are filtered out below.
            var components = hudRoot.GetComponentsInChildren<Component>(true);
            foreach (var component in components)
            {
                // Transform and RectTransform are skipped, so an object is considered only through
                // its other components. The class's own container and everything under it are
                // excluded.
                if (component == null || component is Transform || component.gameObject == _container) continue;
                if (_container != null && component.transform.IsChildOf(_container.transform)) continue;

                var path = component.transform;
                bool inProtectedBranch = false;
                // Walks from the object up to, but not including, the HUD root, so a protected
                // name on the canvas itself does not exempt everything.
                while (path != null && path != hudRoot)
                {
                    if (ContainsAny(path.name, ProtectedTokens)) { inProtectedBranch = true; break; }
                    path = path.parent;
                }
                if (inProtectedBranch) continue;

                string objectName = component.gameObject.name;
                string typeName = component.GetType().Name;
                // Either name may match. A component type called, for example, StaminaBar hides
                // its object whatever the object is named.
                if (!ContainsAny(objectName, HudHideTokens) && !ContainsAny(typeName, HudHideTokens)) continue;

                var target = component.gameObject;
                // Already-inactive objects are skipped, so restoring never activates something the
                // game had hidden. The key check also skips objects reached through a second
                // component.
                if (target == null || !target.activeSelf || HiddenVanillaHud.ContainsKey(target)) continue;
                HiddenVanillaHud[target] = target.activeSelf;
                target.SetActive(false);
                if (LastChance.Configuration.LastChanceConfig.EnableDebugLogs.Value)
                    LastChancePlugin.Log.LogInfo("[Last Chance] Hidden native HUD stat: " + BuildPath(target.transform, hudRoot));
            }
            // Set even when nothing matched, so later Show calls do not rescan every frame.
            _nativeElementsHidden = true;
            LastChancePlugin.Log.LogInfo($"[Last Chance] Hidden {HiddenVanillaHud.Count} matching native player-stat HUD object(s); inventory/death-list branches were excluded.");
        }
        catch (Exception ex)
        {
            LastChancePlugin.Log.LogWarning("[Last Chance] Native HUD stat filtering failed safely: " + ex.Message);
        }
    }
    /// <summary>
    /// Strips underscores, hyphens and spaces, lowercases both sides and tests for substrings.
    /// "Player-Health" becomes "playerhealth", which contains "health".
    /// </summary>
    private static bool ContainsAny(string value, string[] tokens)
    {
        if (string.IsNullOrEmpty(value)) return false;
        string normalized = value.Replace("_", "").Replace("-", "").Replace(" ", "").ToLowerInvariant();
        foreach (var token in tokens)
        {
            string t = token.Replace("_", "").Replace("-", "").Replace(" ", "").ToLowerInvariant();
            if (normalized.Contains(t)) return true;
        }
        return false;
    }
    /// <summary>
    /// Builds a "root/child/…/item" path for logs by walking up the parents. If root is not an
    /// ancestor, the walk goes up to the scene top.
    /// </summary>
    private static string BuildPath(Transform item, Transform root)
    {
        var parts = new List<string>();
        var current = item;
        while (current != null)
        {
            parts.Insert(0, current.name);
            if (current == root) break;
            current = current.parent;
        }
        return string.Join("/", parts);
    }

    private static void LogHudCanvasChildren(Transform root)
    {
        // Lists only direct children, once per build and only with debug logs on; Dispose clears
        // the flag.
        if (_hudChildrenLogged || !LastChance.Configuration.LastChanceConfig.EnableDebugLogs.Value) return;
        _hudChildrenLogged = true;
        for (int i = 0; i < root.childCount; i++)
        {
            var item = root.GetChild(i);
            LastChancePlugin.Log.LogInfo($"[Last Chance] HUDCanvas child[{i}]: {item.name}");
        }
    }

    /// <summary>
    /// Reactivates each stored object. Destroyed objects compare equal to null under Unity's
    /// equality and are skipped. The map is then emptied so the next episode starts clean.
    /// </summary>
    private static void RestoreVanillaHud()
    {
        foreach (var entry in HiddenVanillaHud)
            if (entry.Key != null) entry.Key.SetActive(entry.Value);
        HiddenVanillaHud.Clear();
        _nativeElementsHidden = false;
    }
}
