/*
 * Lists the settings that count as the player's, by section in display order. It flattens them
 * into one list of definitions that answers whether a definition is listed and at which position.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace BestiaryRedux.Core;

// Which of the settings are the player's own.
internal static class PlayerConfig
{
    /// <summary>
    /// While false, Binds accepts only the listed definitions.
    /// </summary>
    internal static readonly bool AllEntries = false;

    // Each section with the player's settings inside it, in this order.
    private static readonly (string section, string[] keys)[] Sections =
    {
        (ModConfig.GeneralSection, new[] {
            "Debug Logs", "Auto-blocked items",
        }),
        (ModConfig.EarthLeviathanSection, new[] {
            "Earth Leviathan", "Vanilla worm moons", "Body length", "Speed",
            "Surface time", "Attack cooldown", "Body hit damage", "Quicksand trail",
            "Screen shake",
            "Worm roam surfaces", "Worm attack surfaces",
        }),
        (ModConfig.HoardingBugSection, new[] {
            "Item use", "Use frequency", "Custom min cooldown", "Custom max cooldown",
            "Hold item at nest", "Weapon chance",
            "Weapons hurt players", "Weapons hurt enemies", "Shotgun respects safety",
            "Use modded items", "Use Item Blacklist",
        }),
        (ModConfig.HoardingBugNestSection, new[] {
            "Nest", "Nest growth speed", "Nest health",
            "Pre-formed nest chance", "Pre-formed nest min stage", "Pre-formed nest max stage",
        }),
    };

    /// <summary>
    /// Flattened in order: General keys take 0 and 1, Earth Leviathan keys 2 to 12, Hoarding Bug
    /// keys 13 to 23, and nest keys 24 to 29.
    /// </summary>
    private static readonly List<ConfigDefinition> order = Sections
        .SelectMany(sec => sec.keys.Select(key => new ConfigDefinition(sec.section, key)))
        .ToList();

    /// <summary>
    /// Matching uses ConfigDefinition equality on section and key; Rank gives -1 for an unlisted
    /// definition, and ("3. Hoarding Bug", "Item use") ranks 13.
    /// </summary>
    internal static bool IsPlayer(ConfigDefinition def) => order.Contains(def);
    internal static bool Binds(ConfigDefinition def) => AllEntries || IsPlayer(def);
    // position in the list above
    internal static int Rank(ConfigDefinition def) => order.IndexOf(def);
}
