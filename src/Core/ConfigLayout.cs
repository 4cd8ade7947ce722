/*
 * Decides which BepInEx config entries are in the file: settings are declared in groups, and a
 * group whose condition fails is taken out of the file while its non-default values are kept in a
 * JSON side file until it applies again. The expected order is Begin, then the migration calls
 * (Drop, Rename, Move, MoveSection, Replace, ResetOldDefault), then AddGroup and Bind, and finally
 * Finish. Begin turns off saving on each set, and Finish restores it. Afterwards Refresh and
 * BindItem may be called at any time. They share the static config file, the reflected orphan
 * dictionary, the remembered values and the declaration order, and Busy keeps them from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Newtonsoft.Json;

namespace BestiaryRedux.Core;

/// Config layout: which settings the file holds, by group.
///
/// A setting that doesn't apply right now is taken out of the file but its value is remembered
/// in BestiaryRedux.saved.json; when it applies again the value comes back.
internal static class ConfigLayout
{
    /// <summary>
    /// One set of settings that is in the file only while its own condition and every parent's
    /// condition hold. Shown records whether the group is currently in the file, so Refresh can
    /// compare it with Applies.
    /// </summary>
    internal class Group
    {
        public string Name = "", Section = "", OffReason = "";
        public Func<bool> Condition = () => true;
        public Group Parent;
        public bool WholeSection;
        public bool Shown = true;
        public readonly List<Setting> Settings = new();

        /// <summary>
        /// Evaluated recursively up the parent chain, so a group whose parent is off is off too,
        /// whatever its own condition says.
        /// </summary>
        public bool Applies => (Parent == null || Parent.Applies) && ConditionHolds();

        /// <summary>
        /// A condition that throws counts as not holding, so a failing check hides the group
        /// instead of breaking the layout.
        /// </summary>
        bool ConditionHolds()
        {
            try
            {
                return Condition();
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The untyped side of a declared setting, which lets groups, Hide and Show handle settings of
    /// any value type alike.
    /// </summary>
    internal abstract class Setting
    {
        public ConfigDefinition Definition;
        public Group Group;

        public abstract ConfigEntryBase Entry { get; }

        public abstract Type SettingType { get; }
        public abstract string Serialized { get; }

        public abstract ConfigEntryBase Bind(ConfigFile cfg, string restore);

        /// <summary>
        /// When this is false, nothing binds the setting, and its Entry stays null.
        /// </summary>
        public bool Binds => PlayerConfig.Binds(Definition);
    }

    internal class Setting<T> : Setting
    {
        public T Default;
        public ConfigDescription Description;
        ConfigEntry<T> entry;

        public override ConfigEntryBase Entry => entry;
        /// <summary>
        /// Falls back to Default while unbound, so callers can read a hidden setting without a null
        /// check.
        /// </summary>
        public T Value => entry == null ? Default : entry.Value;

        public override Type SettingType => typeof(T);
        /// <summary>
        /// Unbound settings report their default in the same TOML text form that a bound entry
        /// would write.
        /// </summary>
        public override string Serialized => entry == null ? TomlTypeConverter.ConvertToString(Default, typeof(T)) : entry.GetSerializedValue();

        /// <summary>
        /// Setting a value while unbound is silently ignored. The value is not kept for later.
        /// </summary>
        public void Set(T value)
        {
            if (entry != null)
            {
                entry.Value = value;
            }
        }

        /// <summary>
        /// A non-null restore overrides whatever value cfg.Bind found, so a remembered value beats
        /// the entry's default.
        /// </summary>
        public override ConfigEntryBase Bind(ConfigFile cfg, string restore)
        {
            entry = cfg.Bind(Definition, Default, Description);
            if (restore != null)
            {
                entry.SetSerializedValue(restore);
            }
            return entry;
        }
    }

    internal const string SavedFileName = "BestiaryRedux.saved.json";
    internal const string MigrationsFileName = "BestiaryRedux.migrations.txt";
    public const string LethalConfigGuid = "ainavt.lc.lethalconfig";

    static readonly List<Group> groups = new();
    static readonly List<ConfigDefinition> order = new();
    /// <summary>
    /// Values that BepInEx read from the file but that nothing has bound yet, taken by reflection
    /// in Begin. This stays null if the property isn't found, which is why every user checks it
    /// first.
    /// </summary>
    static Dictionary<ConfigDefinition, string> orphans;
    /// <summary>
    /// Remembered values by section and then key, as serialized strings. This mirrors the saved
    /// JSON file.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> saved = new(StringComparer.Ordinal);
    static ConfigFile cfg = null;
    /// <summary>
    /// The file's SaveOnConfigSet as it was before Begin, put back by Finish.
    /// </summary>
    static bool saveOnSet;

    static string SavedPath => Path.Combine(Paths.ConfigPath, SavedFileName);
    static string MigrationsPath => Path.Combine(Paths.ConfigPath, MigrationsFileName);

    /// A layout change in progress; Refresh does nothing meanwhile.
    internal static bool Busy
    {
        get;
        private set;
    }

    /// <summary>
    /// Must run before any other call here. It saves the file's SaveOnConfigSet and turns it off,
    /// so binding and migrations don't write the file on every set. It also loads the remembered
    /// values and reaches the orphans, which the migrations work on before Bind reads them.
    /// </summary>
    internal static void Begin(ConfigFile file)
    {
        cfg = file;
        Busy = true;
        saveOnSet = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
        LoadSaved();
        PropertyInfo p = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        orphans = p?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
    }

    /// Drops a setting that is no longer used, from the orphans and from the remembered values.
    internal static void Drop(string section, string key)
    {
        ConfigDefinition def = new(section, key);
        // Both stores are cleared, and the log line is written only if either one held the key.
        bool removed = orphans != null && orphans.Remove(def);
        if (saved.TryGetValue(section, out Dictionary<string, string> sectionValues) && sectionValues.ContainsKey(key))
        {
            Forget(def);
            removed = true;
        }
        if (removed)
        {
            Log.Info("Config: \"" + key + "\" removed (no longer used)");
        }
    }

    /// A setting under a new name keeps the value it had.
    internal static void Rename(string section, string oldKey, string newKey)
    {
        ConfigDefinition oldDef = new(section, oldKey);
        ConfigDefinition newDef = new(section, newKey);
        bool moved = false;
        // An orphan is a value not yet bound. Moving it to the new key means the later Bind of the
        // new key reads it, unless a value already sits under the new key.
        if (orphans != null && orphans.TryGetValue(oldDef, out string unread))
        {
            orphans.Remove(oldDef);
            if (!orphans.ContainsKey(newDef))
            {
                orphans[newDef] = unread;
            }
            moved = true;
        }
        // The old key is removed in every case, but an existing remembered value under the new key
        // is not overwritten.
        if (saved.TryGetValue(section, out Dictionary<string, string> sectionValues) && sectionValues.TryGetValue(oldKey, out string oldValue))
        {
            sectionValues.Remove(oldKey);
            if (!sectionValues.ContainsKey(newKey))
            {
                sectionValues[newKey] = oldValue;
            }
            moved = true;
        }
        if (moved)
        {
            Log.Info("Config: \"" + oldKey + "\" renamed to \"" + newKey + "\", value kept");
        }
    }

    /// A setting moved to another section keeps the value it had.
    /// A value already under the new section wins.
    internal static void Move(string oldSection, string newSection, string key)
    {
        ConfigDefinition oldDef = new(oldSection, key);
        ConfigDefinition newDef = new(newSection, key);
        bool moved = false;
        if (orphans != null && orphans.TryGetValue(oldDef, out string unread))
        {
            orphans.Remove(oldDef);
            if (!orphans.ContainsKey(newDef))
            {
                orphans[newDef] = unread;
            }
            moved = true;
        }
        // The new section may not have a dictionary yet, so one is created. A key already there
        // keeps its value, and the old one is discarded.
        if (saved.TryGetValue(oldSection, out Dictionary<string, string> sectionValues) && sectionValues.TryGetValue(key, out string oldValue))
        {
            Forget(oldDef);
            if (!saved.TryGetValue(newSection, out Dictionary<string, string> there))
            {
                there = saved[newSection] = new(StringComparer.Ordinal);
            }
            if (!there.ContainsKey(key))
            {
                there[key] = oldValue;
            }
            moved = true;
        }
        if (moved)
        {
            Log.Info("Config: \"" + key + "\" moved from \"" + oldSection + "\" to \"" + newSection + "\", value kept");
        }
    }

    /// A whole section under a new name, everything in it coming along.
    /// Values carry over whole -- orphans still waiting to be read, remembered ones too.
    internal static void MoveSection(string oldSection, string newSection)
    {
        // Counts every value taken from the old section, including ones dropped because the new
        // section already had that key. For example, two orphans and three remembered values log
        // 5.
        var moved = 0;
        if (orphans != null)
        {
            // ToList takes a snapshot first, because the loop removes and adds orphan keys.
            foreach (ConfigDefinition def in orphans.Keys.Where(d => d.Section == oldSection).ToList())
            {
                ConfigDefinition there = new(newSection, def.Key);
                string value = orphans[def];
                orphans.Remove(def);
                if (!orphans.ContainsKey(there))
                {
                    orphans[there] = value;
                }
                moved++;
            }
        }
        if (saved.TryGetValue(oldSection, out Dictionary<string, string> sectionValues))
        {
            saved.Remove(oldSection);
            if (!saved.TryGetValue(newSection, out Dictionary<string, string> there))
            {
                there = saved[newSection] = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            foreach (KeyValuePair<string, string> kv in sectionValues)
            {
                if (!there.ContainsKey(kv.Key))
                {
                    there[kv.Key] = kv.Value;
                }
                moved++;
            }
            // The side file is written here only when remembered values moved.
            WriteSaved();
        }
        if (moved > 0)
        {
            Log.Info($"Config: section \"{oldSection}\" is now \"{newSection}\", {moved} values kept");
        }
    }

    /// A setting replaced by another one, the old value converted.
    /// The new key only gets a value when the old one was there (orphan or remembered)
    /// and it can be converted.
    internal static void Replace(string section, string oldKey, string newKey, Func<string, string> convert)
    {
        ConfigDefinition oldDef = new(section, oldKey);
        ConfigDefinition newDef = new(section, newKey);
        string oldValue = null;
        // An orphan value takes precedence over a remembered one. Both are removed from the old
        // key either way.
        if (orphans != null && orphans.TryGetValue(oldDef, out string unread))
        {
            orphans.Remove(oldDef);
            oldValue = unread;
        }
        if (saved.TryGetValue(section, out Dictionary<string, string> sectionValues) && sectionValues.TryGetValue(oldKey, out string remembered))
        {
            Forget(oldDef);
            if (oldValue == null)
            {
                oldValue = remembered;
            }
        }
        if (oldValue == null)
        {
            return;
        }

        // The converter gets the trimmed old text. If it returns null, the new key is left unset
        // and binds with its default.
        string value = convert(oldValue.Trim());
        // The converted value goes only into the orphans, where the later Bind of the new key
        // picks it up, and any value already under the new key is kept.
        if (value != null && orphans != null && !orphans.ContainsKey(newDef))
        {
            orphans[newDef] = value;
        }
        Log.Info("Config: \"" + oldKey + "\" (" + oldValue.Trim() + ") replaced by \"" + newKey + "\" (" + (value != null ? value : "its default") + ")");
    }

    /// A setting still at an old default is reset, so the new default applies.
    /// Done once per install, tracked by id in BestiaryRedux.migrations.txt.
    internal static void ResetOldDefault(string id, string section, string key, float oldDefault) =>
        ResetOldDefault(id, section, key, oldDefault.ToString("0.##", CultureInfo.InvariantCulture), value =>
            float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float loaded)
            && Math.Abs(loaded - oldDefault) < 0.001f);

    /// <summary>
    /// Text comparison ignores case and surrounding whitespace.
    /// </summary>
    internal static void ResetOldDefault(string id, string section, string key, string oldDefault) =>
        ResetOldDefault(id, section, key, oldDefault, value => value.Trim().Equals(oldDefault, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A value counts as old only if IsOld accepts it. The matching orphan or remembered value is
    /// then removed, so the setting binds with the current default.
    /// </summary>
    static void ResetOldDefault(string id, string section, string key, string oldDefault, Func<string, bool> IsOld)
    {
        HashSet<string> done = LoadMigrations();
        if (done.Contains(id))
        {
            return;
        }
        // Marked done first, whether anything is reset or not.
        done.Add(id);
        // If this write fails, the id isn't stored, and the reset runs again on the next start.
        try
        {
            File.WriteAllLines(MigrationsPath, done.OrderBy(x => x, StringComparer.Ordinal));
        }
        catch (Exception e)
        {
            Log.Warning("Could not write " + MigrationsFileName + ": " + e.Message);
        }
        ConfigDefinition def = new(section, key);
        bool reset = false;
        // The orphan and the remembered value are checked independently, and either or both may be
        // removed.
        if (orphans != null && orphans.TryGetValue(def, out string unread) && IsOld(unread))
        {
            orphans.Remove(def);
            reset = true;
        }
        if (saved.TryGetValue(section, out Dictionary<string, string> sectionValues) && sectionValues.TryGetValue(key, out string remembered) && IsOld(remembered))
        {
            Forget(def);
            reset = true;
        }
        if (reset)
        {
            Log.Info("Config: \"" + key + "\" was at the old default (" + oldDefault + "), now the new one");
        }
    }

    /// Ids of the resets already done.
    static HashSet<string> LoadMigrations()
    {
        try
        {
            if (File.Exists(MigrationsPath))
            {
                // Lines are trimmed and blank ones are skipped. If the file can't be read, the
                // empty set returned means every reset is treated as not yet done.
                return new HashSet<string>(File.ReadAllLines(MigrationsPath).Select(l => l.Trim()).Where(l => l.Length > 0), StringComparer.Ordinal);
            }
        }
        catch (Exception e)
        {
            Log.Warning("Could not read " + MigrationsFileName + ": " + e.Message);
        }
        return new HashSet<string>(StringComparer.Ordinal);
    }

    /// Creates a group of settings that are in the file only while its condition
    /// (and its parent's) holds.
    internal static Group AddGroup(string name, string section, Func<bool> condition, string offReason, Group parent = null, bool wholeSection = false)
    {
        groups.Add(new Group { Name = name, Section = section, Condition = condition, OffReason = offReason, Parent = parent, WholeSection = wholeSection });
        // This is the group just added.
        return groups[^1];
    }

    /// Declares a setting.
    internal static Setting<T> Bind<T>(string section, string key, T defaultValue, string description, AcceptableValueBase range = null, Group parent = null)
    {
        // The setting is always recorded in the declaration order and in its group, even when it
        // isn't bound.
        Setting<T> s = NewSetting(section, key, defaultValue, description, range, parent);
        if (s.Binds)
        {
            // A remembered value is consumed here and applied over the file's value only if the
            // file doesn't already hold the key.
            s.Bind(cfg, TakeSaved(s.Definition));
        }
        return s;
    }

    /// Same as Bind, but for a setting declared later: it is added to LethalConfig and
    /// the file is saved at once. One already declared in the group is returned as it is.
    internal static Setting<T> BindItem<T>(Group group, string key, T defaultValue, string description, AcceptableValueBase range = null)
    {
        // Matching is by key within the group. A setting of the same key and type is returned as
        // it is, so repeated calls don't declare it twice.
        if (group.Settings.FirstOrDefault(x => x.Definition.Key == key) is Setting<T> already)
        {
            return already;
        }
        Setting<T> s = NewSetting(group.Section, key, defaultValue, description, range, group);
        // In a hidden group the setting is only recorded, and Show binds it once the group applies
        // again.
        if (group.Shown && s.Binds)
        {
            // Busy is set so that Refresh stays out during the save, then restored to its previous
            // value. Called between Begin and Finish, it therefore stays true.
            bool was = Busy;
            Busy = true;
            try
            {
                LethalConfig.Add(s.Bind(cfg, TakeSaved(s.Definition)));
                KeepFileOrder();
                cfg.Save();
                WriteSaved();
            }
            finally
            {
                Busy = was;
            }
        }
        return s;
    }

    static Setting<T> NewSetting<T>(string section, string key, T defaultValue, string description, AcceptableValueBase range, Group group)
    {
        Setting<T> s = new()
        {
            Definition = new ConfigDefinition(section, key),
            Default = defaultValue,
            Description = new ConfigDescription(description, range),
            Group = group
        };
        // order is the declaration order, which Rank and AllShown use.
        order.Add(s.Definition);
        group?.Settings.Add(s);
        return s;
    }

    /// Decides what the file holds, once every toggle has been set.
    internal static void Finish()
    {
        try
        {
            // Every group starts as Shown and bound, so only the ones that don't apply need to be
            // taken out.
            foreach (Group g in groups.Where(x => !x.Applies))
            {
                Hide(g);
            }
            // Unless all entries are wanted, values that aren't player settings are cleared.
            if (!PlayerConfig.AllEntries)
            {
                ClearNonPlayerValues();
            }
            KeepFileOrder();
            cfg.Save();
            WriteSaved();
        }
        finally
        {
            cfg.SaveOnConfigSet = saveOnSet;
            Busy = false;
        }

        // Registration happens only when the LethalConfig plugin is loaded, since it is looked up
        // by its plugin GUID.
        if (Chainloader.PluginInfos.ContainsKey(LethalConfigGuid))
        {
            LethalConfig.Register(AllShown());
        }
    }

    /// Shows or hides the groups whose condition changed; returns whether any did.
    internal static bool Refresh()
    {
        // Returns without changes during Begin..Finish or a BindItem, so a change made mid-layout
        // is caught by a later Refresh.
        if (Busy)
        {
            return false;
        }
        Busy = true;
        var changed = false;
        try
        {
            foreach (Group g in groups)
            {
                var applies = g.Applies;
                // Only groups whose applicability differs from their current Shown state are
                // touched.
                if (applies != g.Shown)
                {
                    if (applies)
                    {
                        Show(g);
                    }
                    else
                    {
                        Hide(g);
                    }
                    changed = true;
                }
            }
            // The file and the side file are written only when some group changed.
            if (changed)
            {
                KeepFileOrder();
                cfg.Save();
                WriteSaved();
            }
        }
        catch (Exception e)
        {
            Log.Error("Config: could not show or hide a section: " + e);
        }
        finally
        {
            Busy = false;
        }
        return changed;
    }

    /// Drops orphans and remembered values that aren't player settings.
    static void ClearNonPlayerValues()
    {
        var dropped = 0;
        if (orphans != null)
        {
            foreach (ConfigDefinition def in orphans.Keys.Where(d => !PlayerConfig.IsPlayer(d)).ToList())
            {
                orphans.Remove(def);
                dropped++;
            }
        }
        // Both loops work on snapshots, because Forget may remove entries and whole sections while
        // iterating.
        foreach ((string section, Dictionary<string, string> sectionValues) in saved.Select(kv => (kv.Key, kv.Value)).ToList())
        {
            foreach (var key in sectionValues.Keys.ToList())
            {
                ConfigDefinition def = new(section, key);
                if (!PlayerConfig.IsPlayer(def))
                {
                    Forget(def);
                    dropped++;
                }
            }
        }
        if (dropped > 0)
        {
            Log.Info($"Config: {dropped} entries that aren't player settings cleared from the file");
        }
    }

    /// Brings a group back into the file with the value it had when it went away.
    /// A setting the file already holds keeps that value rather than the remembered one.
    static void Show(Group g)
    {
        g.Shown = true;
        // Settings that don't bind are skipped, so they stay out of the file and LethalConfig.
        foreach (Setting s in g.Settings.Where(x => x.Binds))
        {
            // TakeSaved returns null when the file already holds the key, so an orphan read from
            // the file wins over the remembered value.
            LethalConfig.Add(s.Bind(cfg, TakeSaved(s.Definition)));
        }
        LethalConfig.Sort();
        Log.Debug("Config: \"" + g.Name + "\" shown again");
    }

    /// Takes a group out of the file, remembering its values.
    /// A value still at its default is forgotten instead.
    static void Hide(Group g)
    {
        g.Shown = false;
        var kept = 0;
        foreach (Setting s in g.Settings)
        {
            // Only entries bound by this very setting are removed. Unbound ones, or keys held by
            // another entry object, are left alone.
            if (!cfg.ContainsKey(s.Definition) || cfg[s.Definition] != s.Entry)
            {
                continue;
            }
            // A value at its default is forgotten instead of remembered, so showing the group
            // again brings back the default.
            if (Equals(s.Entry.BoxedValue, s.Entry.DefaultValue))
            {
                Forget(s.Definition);
            }
            else
            {
                Remember(s.Definition, s.Entry.GetSerializedValue());
                kept++;
            }
            cfg.Remove(s.Definition);
            LethalConfig.Remove(s.Entry);
        }
        // In a whole-section group, unknown keys of that section still in the orphans are also
        // moved to the remembered values, so nothing of the section stays in the file.
        if (g.WholeSection && orphans != null)
        {
            foreach (ConfigDefinition d in orphans.Keys.Where(d => d.Section == g.Section).ToList())
            {
                Remember(d, orphans[d]);
                orphans.Remove(d);
                kept++;
            }
        }
        Log.Debug("Config: \"" + g.Name + "\" hidden (" + g.OffReason + ")" + (kept > 0 ? $", {kept} values remembered in {SavedFileName}" : ""));
    }

    /// The remembered value to bind with, taken out of the saved values;
    /// null when the file already holds the setting.
    static string TakeSaved(ConfigDefinition def)
    {
        // Any remembered value is removed in every case. When the key is already bound or waiting
        // as an orphan, the remembered value is discarded, and binding uses the file's value.
        var had = cfg.ContainsKey(def) || (orphans != null && orphans.ContainsKey(def));
        if (!saved.TryGetValue(def.Section, out Dictionary<string, string> sectionValues) || !sectionValues.TryGetValue(def.Key, out string value))
        {
            return null;
        }
        Forget(def);
        return had ? null : value;
    }

    /// <summary>
    /// Lists bound entries in declaration order, then by Rank. Because OrderBy is stable, entries
    /// with equal rank stay in declaration order.
    /// </summary>
    static IEnumerable<ConfigEntryBase> AllShown() =>
        order.Where(d => cfg.ContainsKey(d))
             .OrderBy(d => Rank(d, 0))
             .Select(d => cfg[d]);

    /// Where a definition goes in line: the declared order when all entries are shown,
    /// otherwise the player settings' order; unknown ones after, by fallback.
    internal static int Rank(ConfigDefinition def, int fallback)
    {
        var hit = PlayerConfig.AllEntries ? order.IndexOf(def) : PlayerConfig.Rank(def);
        // Unranked definitions get order.Count + fallback, which places them after every ranked
        // one. For example, with 10 declared settings, an unranked entry at index 3 gets 13.
        return hit < 0 ? order.Count + fallback : hit;
    }

    /// Sorts the file's entries by Rank; entries without a rank keep their
    /// relative place at the end.
    static void KeepFileOrder()
    {
        // The entries dictionary is reached by reflection, and if it isn't found the order is left
        // as it is.
        PropertyInfo p = typeof(ConfigFile).GetProperty("Entries", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (p?.GetValue(cfg) is not Dictionary<ConfigDefinition, ConfigEntryBase> entries)
        {
            return;
        }
        // The entry's current index is the fallback, so unranked entries keep their relative order
        // after the ranked ones.
        List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> sorted = entries
            .Select((kv, index) => (kv, index))
            .OrderBy(x => Rank(x.kv.Key, x.index))
            .Select(x => x.kv)
            .ToList();
        // The dictionary is cleared and refilled in sorted order, so iterating it afterwards
        // follows the rank.
        entries.Clear();
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in sorted)
        {
            entries.Add(kv.Key, kv.Value);
        }
    }

    static void Remember(ConfigDefinition def, string value)
    {
        if (!saved.TryGetValue(def.Section, out Dictionary<string, string> sectionValues))
        {
            sectionValues = saved[def.Section] = new Dictionary<string, string>(StringComparer.Ordinal);
        }
        // An existing remembered value for the key is overwritten.
        sectionValues[def.Key] = value;
    }

    static void Forget(ConfigDefinition def)
    {
        // A section left empty is removed, so WriteSaved can see that nothing is remembered and
        // delete the file.
        if (saved.TryGetValue(def.Section, out Dictionary<string, string> sectionValues) && sectionValues.Remove(def.Key) && sectionValues.Count == 0)
        {
            saved.Remove(def.Section);
        }
    }

    static void LoadSaved()
    {
        try
        {
            if (File.Exists(SavedPath))
            {
                // A JSON null gives an empty store. If the file is absent, the current values are
                // kept.
                saved = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(SavedPath))
                    ?? new Dictionary<string, Dictionary<string, string>>();
            }
        }
        catch (Exception e)
        {
            Log.Warning("Could not read " + SavedFileName + ", remembered values ignored: " + e.Message);
            // An unreadable file is treated as empty, so its remembered values are lost from then
            // on.
            saved = new Dictionary<string, Dictionary<string, string>>();
        }
    }

    // The file is deleted once nothing is remembered.
    static void WriteSaved()
    {
        try
        {
            if (saved.Count == 0)
            {
                if (File.Exists(SavedPath))
                {
                    File.Delete(SavedPath);
                }
                return;
            }
            // Written indented as a section-to-key-to-value map, the same shape that LoadSaved
            // reads.
            File.WriteAllText(SavedPath, JsonConvert.SerializeObject(saved, Formatting.Indented));
        }
        catch (Exception e)
        {
            Log.Warning("Could not write " + SavedFileName + ": " + e.Message);
        }
    }
}
