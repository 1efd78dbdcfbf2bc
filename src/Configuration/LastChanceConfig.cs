/*
 * Declares the add-on's settings as BepInEx config entries, grouped into General, Gameplay,
 * Effects, Interface, Development and Language sections, and binds them all in one call. Bind must
 * run once with the plugin's ConfigFile before any property is read, because until then each
 * property is null despite its null-forgiving initializer. After binding, a one-time migration
 * turns a stored "English" language choice into "Auto", and a hidden flag records this so later
 * runs leave the player's choice alone.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace LastChance.Configuration;

internal static class LastChanceConfig
{
    /// <summary>
    /// Setters are private, so other code can read or change an entry's Value but cannot swap the
    /// entry object itself.
    /// </summary>
    internal static ConfigEntry<bool> EnableMod { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableInSinglePlayer { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableInShop { get; private set; } = null!;
    internal static ConfigEntry<bool> DisableOnUnmoddedLobby { get; private set; } = null!;
    internal static ConfigEntry<int> CountdownSeconds { get; private set; } = null!;
    internal static ConfigEntry<int> RequiredTransferHp { get; private set; } = null!;
    internal static ConfigEntry<int> RevivedHealth { get; private set; } = null!;
    internal static ConfigEntry<float> ProtectionSeconds { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableEmergencySound { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableRedEyesEffect { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableRedScreenEffect { get; private set; } = null!;
    internal static ConfigEntry<bool> ReplaceDownedHud { get; private set; } = null!;
    internal static ConfigEntry<KeyboardShortcut> GiveUpKey { get; private set; } = null!;
    internal static ConfigEntry<KeyboardShortcut> HelpHoldKey { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableDebugLogs { get; private set; } = null!;
    internal static ConfigEntry<string> Language { get; private set; } = null!;

    /// <summary>
    /// Kept private and in its own Migration section; its only job is to make the language
    /// migration in Bind run once per config file.
    /// </summary>
    private static ConfigEntry<bool> LanguageAutoMigrationComplete { get; set; } = null!;

    /// <summary>
    /// Each config.Bind returns the value already stored in the file, or writes the given default
    /// if none exists. Language must be bound before the migration block below reads it.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        EnableMod = config.Bind("General", "EnableMod", true, "Master switch for Last Chance. Set to false before joining a public lobby that does not use this mod.");
        EnableInSinglePlayer = config.Bind("General", "EnableInSinglePlayer", false, "Allow the downed/revival system in solo runs. Disabled by default.");
        EnableInShop = config.Bind("General", "EnableInShop", false, "Allow Last Chance to run while the game is in a shop level. Disabled by default.");
        DisableOnUnmoddedLobby = config.Bind("General", "DisableOnUnmoddedLobby", true, "In multiplayer, disable the downed system unless every player has the same Last Chance version installed. Set false to bypass this compatibility check.");
        // AcceptableValueRange makes BepInEx clamp out-of-range values, so a file value of 200
        // reads back as 120 and a value of 2 reads back as 5.
        CountdownSeconds = config.Bind("Gameplay", "CountdownSeconds", 30, new ConfigDescription("Seconds a downed player has to be revived.", new AcceptableValueRange<int>(5, 120)));
        RequiredTransferHp = config.Bind("Gameplay", "RequiredTransferHp", 50, new ConfigDescription("Total health-pack healing that must be contributed to revive the player.", new AcceptableValueRange<int>(1, 500)));
        RevivedHealth = config.Bind("Gameplay", "RevivedHealth", 15, new ConfigDescription("Health the player receives when revived.", new AcceptableValueRange<int>(1, 100)));
        // Unlike the integer ranges above, which all start at 1 or more, this float range accepts
        // 0.
        ProtectionSeconds = config.Bind("Gameplay", "ProtectionSeconds", 3f, new ConfigDescription("Invulnerability duration after revival.", new AcceptableValueRange<float>(0f, 15f)));
        EnableEmergencySound = config.Bind("Effects", "EnableEmergencySound", true, "Enable the generated 2D urgency alert. Beeps become faster and louder during the final 10 seconds.");
        EnableRedEyesEffect = config.Bind("Effects", "EnableRedEyesEffect", true, "Enable the game-native red eye material override while the player is downed. The effect is refreshed while downed.");
        EnableRedScreenEffect = config.Bind("Effects", "EnableRedScreenEffect", true, "Enable a low-opacity procedural static/grain overlay that intensifies during the final 10 seconds.");
        ReplaceDownedHud = config.Bind("Interface", "ReplaceDownedHud", true, "Hide matching vanilla health/stamina indicators while showing the Last Chance downed panel.");
        // A single key with no modifier keys; players can rebind it in the config file.
        GiveUpKey = config.Bind("Interface", "GiveUpKey", new KeyboardShortcut(KeyCode.G), "Keyboard shortcut used to give up while downed. Default: G.");
        HelpHoldKey = config.Bind("Interface", "HelpHoldKey", new KeyboardShortcut(KeyCode.R), "Hold this key while physically holding a downed teammate to transfer up to 10 HP per second. Default: R.");
        EnableDebugLogs = config.Bind("Development", "EnableDebugLogs", false, "Write additional Last Chance diagnostic messages to LogOutput.log.");
        // Only these exact strings are accepted, with Auto both first in the list and the default.
        Language = config.Bind("Language", "Language", "Auto", new ConfigDescription("Auto follows the language selected in R.E.P.O. You can also choose a fixed language.", new AcceptableValueList<string>("Auto", "English", "Português (Brasil)", "Português (Portugal)", "Español", "Français", "Deutsch", "Italiano", "Русский", "日本語", "한국어", "简体中文")));

        LanguageAutoMigrationComplete = config.Bind("Migration", "LanguageAutoMigrationComplete", false, "Internal migration flag for automatic language detection.");
        // The flag starts false, so this block runs on the first load that creates it, and never
        // again once it is saved as true.
        if (!LanguageAutoMigrationComplete.Value)
        {
            // Ordinal comparison is case-sensitive, so only exactly "English" is migrated and a
            // value such as "english" is left as it is.
            if (string.Equals(Language.Value, "English", StringComparison.Ordinal))
                Language.Value = "Auto";
            // Set even when no change was made, so a player who later picks English on purpose
            // keeps that choice.
            LanguageAutoMigrationComplete.Value = true;
        }
    }
}
