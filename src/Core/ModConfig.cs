/*
 * Declares the section names and binds the General settings through ConfigLayout. The settings are
 * exposed as read-only values that fall back to false and an empty string until Load has run.
 */
using BepInEx.Configuration;

namespace BestiaryRedux.Core;

internal static class ModConfig
{
    /// <summary>
    /// The numeric prefixes set the order under LethalConfig's ordinal section sort. For example,
    /// "3. Hoarding Bug" comes before "3.1 Hoarding Bug Items" because a space sorts below '1'.
    /// </summary>
    public const string GeneralSection = "1. General";
    public const string EarthLeviathanSection = "2. Earth Leviathan";
    public const string HoardingBugSection = "3. Hoarding Bug";
    public const string HoardingBugItemsSection = "3.1 Hoarding Bug Items";
    public const string HoardingBugNestSection = "4. Hoarding Bug Nest";

    private static ConfigLayout.Setting<bool> debugLogging;
    private static ConfigLayout.Setting<string> autoBlockedItems;

    public static bool DebugLogging => debugLogging?.Value ?? false;
    public static string AutoBlockedItems => autoBlockedItems?.Value ?? "";

    internal static void Load()
    {
        ConfigLayout.Rename(GeneralSection, "Debug logging", "Debug Logs");
        debugLogging = ConfigLayout.Bind(GeneralSection, "Debug Logs", false,
            "If true, allows debug logging");
        autoBlockedItems = ConfigLayout.Bind(GeneralSection, "Auto-blocked items", "",
            "DO NOT TOUCH UNLESS YOU KNOW WHAT YOU'RE DOING. Automatically generates a list of items "
            + "that cause errors when used by a Hoarding Bug, in order to prevent issues during "
            + "gameplay; this does not affect the \"Use Item Blacklist\".");
        ConfigLayout.Drop(GeneralSection, "Kick players without the mod");
    }

    internal static void SetAutoBlockedItems(string value)
    {
        // Writes through the underlying entry's BoxedValue, and does nothing before Load or when
        // there is no entry.
        if (autoBlockedItems?.Entry != null) autoBlockedItems.Entry.BoxedValue = value;
    }
}
