/*
 * Adds the plugin's settings to LethalConfig's menu by reflection. Register looks up
 * LethalConfigManager.AddConfigItem and adds one menu item per entry. Add, Sort, Remove and
 * ReloadOpenPage then work on the item list of the owning mod object, which is reached through the
 * last item added. A null addItem means Register failed or has not run, and each later call then
 * returns at once, so Register has to come first. Each call catches its own errors and logs them
 * as warnings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace BestiaryRedux.Core;

// LethalConfig is reached by reflection rather than referenced, so the plugin also runs without it.
internal static class LethalConfig
{
    /// <summary>
    /// NonPublic is included so that LethalConfig's private fields and properties are found as
    /// well.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    private static Assembly lethalConfigAssembly;
    private static MethodInfo addItem;
    /// <summary>
    /// The most recently created menu item; its Owner property is the only way this class gets to
    /// the mod object and its item list.
    /// </summary>
    private static object lastItem;

    internal static void Register(IEnumerable<ConfigEntryBase> entries)
    {
        try
        {
            // If LethalConfig is not loaded, the dictionary indexer throws here, and the catch
            // leaves addItem null.
            lethalConfigAssembly = Chainloader.PluginInfos[ConfigLayout.LethalConfigGuid].Instance
                .GetType().Assembly;
            var itemType = lethalConfigAssembly.GetType(
                "LethalConfig.ConfigItems.BaseConfigItem", true);
            addItem = lethalConfigAssembly.GetType("LethalConfig.LethalConfigManager", true)
                .GetMethod("AddConfigItem", new[] { itemType, typeof(Assembly) });
            foreach (var entry in entries)
                AddItem(entry);
            Log.Info("Config: registered with LethalConfig");
        }
        catch (Exception e)
        {
            // Cleared even if some entries were already added, so every later call stays inert
            // after a partial registration.
            addItem = null;
            Log.Warning("LethalConfig registration failed, using its default menu: "
                + e.GetType().Name + ": " + e.Message);
        }
    }

    // A setting added later: the whole list is sorted again after it.
    internal static void Add(ConfigEntryBase entry)
    {
        if (addItem == null) return;
        try { AddItem(entry); Sort(); }
        catch (Exception e) { Log.Warning("LethalConfig: could not add " + entry.Definition.Key + ": " + e.GetType().Name + ": " + e.Message); }
    }

    private static void AddItem(ConfigEntryBase entry)
    {
        var type = ItemType(entry.SettingType);
        // Settings of any type other than enum, bool, float, int or string get no menu item and
        // are skipped without a message.
        if (type == null) return;
        var item = Activator.CreateInstance(type, new object[] { entry, false });
        // This plugin's own assembly is passed as the second argument of AddConfigItem.
        addItem.Invoke(null, new object[] { item, typeof(LethalConfig).Assembly });
        // Only set after a successful add, so a skipped entry never becomes the route to the
        // owner.
        lastItem = item;
    }

    // Sorted on section first, then on our own rank; ties keep the order in which they arrived
    // (the sort is stable).
    internal static void Sort()
    {
        // Returns when no item has been added yet or the owner keeps no IList.
        if (addItem == null || Items() is not IList list) return;
        try
        {
            // Both property lookups come from the first item whose key is computed and are reused
            // for every other item.
            PropertyInfo sectionProp = null, entryProp = null;
            // Items are ordered by section name with ordinal comparison, so "1. General" comes
            // before "2. Earth Leviathan". Within a section, ConfigLayout.Rank receives the
            // entry's definition and the item's original index. An item without a BaseConfigEntry
            // gets int.MaxValue and ends up last in its section.
            var sorted = list.Cast<object>()
                .Select((item, index) => (item, index))
                .OrderBy(x => (sectionProp ??= x.item.GetType().GetProperty("Section", Flags))
                    ?.GetValue(x.item) as string ?? "", StringComparer.Ordinal)
                .ThenBy(x => (entryProp ??= x.item.GetType().GetProperty("BaseConfigEntry", Flags))
                    ?.GetValue(x.item) is ConfigEntryBase entry
                    ? ConfigLayout.Rank(entry.Definition, x.index) : int.MaxValue)
                .Select(x => x.item).ToList();
            // The same list object is emptied and refilled rather than replaced, so the owner's
            // reference to it stays valid.
            list.Clear();
            foreach (var item in sorted) list.Add(item);
        }
        catch (Exception e) { Log.Warning("LethalConfig: could not sort the list: " + e.GetType().Name + ": " + e.Message); }
    }

    // Taken out of the menu again, when an entry goes away.
    internal static void Remove(ConfigEntryBase entry)
    {
        if (addItem == null || Items() is not IList list) return;
        try
        {
            PropertyInfo entryProp = null;
            // Walks backwards so that RemoveAt does not shift items that have not been checked
            // yet; every item bound to the entry is removed.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var item = list[i];
                entryProp ??= item.GetType().GetProperty("BaseConfigEntry", Flags);
                // Reference comparison: only items holding this exact entry object match.
                if (entryProp?.GetValue(item) == entry) list.RemoveAt(i);
            }
        }
        catch (Exception e) { Log.Warning("LethalConfig: could not remove " + entry.Definition.Key + ": " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Reloads each open LethalConfig page that shows at least one item owned by this mod,
    /// including inactive children, by calling its LoadConfigsForMod. If any needed type or member
    /// is not found, it returns without a message.
    /// </summary>
    internal static void ReloadOpenPage()
    {
        if (addItem == null || lethalConfigAssembly == null) return;
        try
        {
            var mod = OwnerMod();
            var configListType = lethalConfigAssembly.GetType("LethalConfig.MonoBehaviours.ConfigList");
            var itemControllerType = lethalConfigAssembly.GetType(
                "LethalConfig.MonoBehaviours.Components.ModConfigController");
            var itemField = itemControllerType?.GetField("BaseConfigItem", Flags);
            var loadMethod = configListType?.GetMethod("LoadConfigsForMod", Flags);
            if (mod == null || configListType == null || itemControllerType == null
                || itemField == null || loadMethod == null) return;
            foreach (var found in UnityEngine.Object.FindObjectsOfType(configListType))
            {
                if (found is not UnityEngine.Component page) continue;
                var showsOurItems = page.GetComponentsInChildren(itemControllerType, true)
                    .Any(controller =>
                    {
                        var item = itemField.GetValue(controller);
                        // Owner is compared by reference with the mod object found through the
                        // last added item.
                        return item != null && item.GetType().GetProperty("Owner", Flags)?.GetValue(item) == mod;
                    });
                if (showsOurItems) loadMethod.Invoke(page, new[] { mod });
            }
        }
        catch (Exception e)
        {
            Log.Warning("LethalConfig: could not refresh the open page (reopen it to see the change): "
                + e.GetType().Name + ": " + e.Message);
        }
    }

    // The mod the last item was added under.
    private static object OwnerMod()
    {
        // Null when no item has been added yet or the item type has no Owner property.
        if (lastItem?.GetType().GetProperty("Owner", Flags) is not PropertyInfo property) return null;
        return property.GetValue(lastItem);
    }

    // Where the owner keeps its items, as a field or a property.
    private static IList Items()
    {
        var mod = OwnerMod();
        if (mod == null) return null;
        var type = mod.GetType();
        // Tries a ConfigItems field first and a property of that name second; anything that is not
        // an IList yields null.
        var field = type.GetField("ConfigItems", Flags)?.GetValue(mod);
        field ??= type.GetProperty("ConfigItems", Flags)?.GetValue(mod);
        return field as IList;
    }

    // What LethalConfig shows for each kind of setting.
    private static Type ItemType(Type setting)
    {
        // The `1 suffix names the generic type definition; for an enum setting such as
        // UseFrequency, this builds EnumDropDownConfigItem<UseFrequency>.
        if (setting.IsEnum)
            return lethalConfigAssembly.GetType("LethalConfig.ConfigItems.EnumDropDownConfigItem`1")?.MakeGenericType(setting);
        if (setting == typeof(bool)) return lethalConfigAssembly.GetType("LethalConfig.ConfigItems.BoolCheckBoxConfigItem");
        if (setting == typeof(float)) return lethalConfigAssembly.GetType("LethalConfig.ConfigItems.FloatSliderConfigItem");
        if (setting == typeof(int)) return lethalConfigAssembly.GetType("LethalConfig.ConfigItems.IntSliderConfigItem");
        if (setting == typeof(string)) return lethalConfigAssembly.GetType("LethalConfig.ConfigItems.TextInputFieldConfigItem");
        return null;
    }
}
