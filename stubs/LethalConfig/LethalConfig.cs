// Stand-in for the LethalConfig plug-in: a small working replacement that keeps the menu items each
// mod adds (by the mod's assembly), and a config page (ConfigList) that shows one controller per
// item of a mod and builds them again when asked to reload.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.Mods;
using UnityEngine;

namespace LethalConfig
{
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.4.6")]
    public class LethalConfigPlugin : BaseUnityPlugin { }

    public static class LethalConfigManager
    {
        public static readonly Dictionary<Assembly, Mod> Mods = new();

        public static void AddConfigItem(BaseConfigItem configItem, Assembly assembly)
        {
            if (!Mods.TryGetValue(assembly, out var mod)) Mods[assembly] = mod = new Mod(assembly.GetName().Name);
            configItem.Owner = mod;
            mod.ConfigItems.Add(configItem);
        }
    }
}

namespace LethalConfig.Mods
{
    public class Mod
    {
        internal Mod(string name) => Name = name;
        public string Name { get; }
        public readonly List<BaseConfigItem> ConfigItems = new();
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase configEntry, bool requiresRestart)
        {
            BaseConfigEntry = configEntry;
            RequiresRestart = requiresRestart;
        }
        public ConfigEntryBase BaseConfigEntry { get; }
        public bool RequiresRestart { get; }
        public string Section => BaseConfigEntry.Definition.Section;
        public string Name => BaseConfigEntry.Definition.Key;
        public Mod Owner { get; internal set; }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem { public BoolCheckBoxConfigItem(ConfigEntry<bool> entry, bool requiresRestart) : base(entry, requiresRestart) { } }
    public class IntSliderConfigItem : BaseConfigItem { public IntSliderConfigItem(ConfigEntry<int> entry, bool requiresRestart) : base(entry, requiresRestart) { } }
    public class FloatSliderConfigItem : BaseConfigItem { public FloatSliderConfigItem(ConfigEntry<float> entry, bool requiresRestart) : base(entry, requiresRestart) { } }
    public class TextInputFieldConfigItem : BaseConfigItem { public TextInputFieldConfigItem(ConfigEntry<string> entry, bool requiresRestart) : base(entry, requiresRestart) { } }
    public class EnumDropDownConfigItem<T> : BaseConfigItem where T : Enum { public EnumDropDownConfigItem(ConfigEntry<T> entry, bool requiresRestart) : base(entry, requiresRestart) { } }
}

namespace LethalConfig.MonoBehaviours
{
    /// <summary>The open config page: one controller per item of the mod shown.</summary>
    public class ConfigList : MonoBehaviour
    {
        public int Loads { get; private set; }

        public void LoadConfigsForMod(Mod mod)
        {
            // Loads counts how often the page was rebuilt; only this stub keeps it, and
            // LethalConfig's page has no such count.
            Loads++;
            foreach (Transform child in transform) DestroyImmediate(child.gameObject);
            foreach (var item in mod.ConfigItems)
            {
                // Each item gets a bare object named after its entry's key, holding only the base
                // controller, with no per-type control and no section headings such as
                // LethalConfig's page builds.
                var go = new GameObject(item.Name);
                go.transform.SetParent(transform, false);
                go.AddComponent<Components.ModConfigController>().BaseConfigItem = item;
            }
        }
    }
}

namespace LethalConfig.MonoBehaviours.Components
{
    public class ModConfigController : MonoBehaviour
    {
        public BaseConfigItem BaseConfigItem;
    }
}
