using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;

namespace BestiaryRedux.ItemUse;

/// <summary>
/// Classifies an item the way the Hoarder Bug can use it, for deciding whether
/// it may be handed over and for the startup log.
/// </summary>
///
/// <remarks>
/// Order: throwables by their prefab, then known vanilla classes, each with a
/// reason, then modded items by their nearest known base, and last the item's
/// own code is read (CodeScan): Risky if it needs a player, else Safe as a
/// generic use. An item that cannot be checked at all is Risky.
/// Use <see cref="UsableByDefault"/> for the question "is it on by default",
/// not <see cref="Class"/> == Safe: Safe is decided by code that cannot see
/// everything, so those items can be surprising ones.
/// </remarks>
internal static class ItemCatalog {
    private static readonly Assembly GameAssembly = typeof(GrabbableObject).Assembly;

    /// <summary>Classes that say what to do when they are met: VanillaRule.</summary>
    private static readonly Dictionary<Type, (ItemClass Class, string Reason)> vanilla = new() {
        [typeof(ShotgunItem)] =
            (ItemClass.WeaponShotgun, "fired with the enemy's aim, never its own use"),
        [typeof(Shovel)] =
            (ItemClass.WeaponMelee, "own hit in front of the enemy, never its own use"),
        [typeof(KnifeItem)] =
            (ItemClass.WeaponMelee, "own hit in front of the enemy, never its own use"),
        [typeof(FlashlightItem)] =
            (ItemClass.Workaround, "toggled; bulb shown on other players' screens"),
        [typeof(NoisemakerProp)] = (ItemClass.Safe, "plays its sound"),
        [typeof(BoomboxItem)] = (ItemClass.Safe, "music on/off, stopped on drop"),
        [typeof(RadarBoosterItem)] = (ItemClass.Safe, "on/off, stopped on drop"),
        [typeof(RemoteProp)] = (ItemClass.Safe, "toggles the ship lights"),
        [typeof(JetpackItem)] = (ItemClass.Never, "needs a player"),
        [typeof(PatcherTool)] = (ItemClass.Never, "needs a player"),
        [typeof(SprayPaintItem)] = (ItemClass.Never, "needs a player"),
        [typeof(KeyItem)] = (ItemClass.Never, "needs a player"),
        [typeof(LockPicker)] = (ItemClass.Never, "needs a player"),
        [typeof(ExtensionLadderItem)] = (ItemClass.Never, "needs a player"),
        [typeof(TetraChemicalItem)] = (ItemClass.Never, "needs a player"),
        [typeof(HauntedMaskItem)] = (ItemClass.Never, "needs a player"),
        [typeof(GiftBoxItem)] = (ItemClass.Never, "needs a player"),
        [typeof(BeltBagItem)] = (ItemClass.Never, "opens the bag for the local player"),
        [typeof(WalkieTalkie)] = (ItemClass.Never, "needs a player"),
        [typeof(CaveDwellerPhysicsProp)] = (ItemClass.Never, "needs a player"),
        [typeof(MapDevice)] = (ItemClass.Never, "needs a player"),
    };

    internal static string Display(ItemClass c) => c switch {
        ItemClass.WeaponShotgun => "Weapon (shotgun)",
        ItemClass.WeaponMelee => "Weapon (melee)",
        ItemClass.WeaponThrowable => "Weapon (throwable)",
        ItemClass.NoActivation => "No activation",
        _ => c.ToString(),
    };

    internal sealed class Entry {
        public string Name = "";
        public Type Type;
        public ItemClass Class;
        public string Reason = "";
        public bool Modded;
        /// <summary>Only set when the class is WeaponThrowable: the flight variant, deciding what use turns it into.</summary>
        public ThrowableKind Throwable;
        /// <summary>The class the answer came from, when it came from another type.</summary>
        public Type Base;
        /// <summary>Safe only because a code check of the item's own activation found nothing that needs a player: a modded item this mod knows nothing else about.</summary>
        public bool Generic;

        /// <summary>
        /// What "the enemy uses this item when picked up" may turn on by
        /// default: Safe, the known-effect classes, and Workaround (flashlight).
        /// NoActivation has nothing to switch on.
        /// </summary>
        public bool UsableByDefault =>
            Class is ItemClass.Safe or ItemClass.WeaponShotgun or ItemClass.WeaponMelee
                or ItemClass.WeaponThrowable or ItemClass.Workaround;
    }

    /// <summary>
    /// Keyed by definition and script type together, since the same definition can come with
    /// different scripts.
    /// </summary>
    private static readonly Dictionary<(Item, Type), Entry> entries = new();

    /// <summary>Only for other items and mods loaded later: drops every classification so it is looked at again.</summary>
    internal static void Clear() => entries.Clear();

    /// <summary>The item's entry, classified once.</summary>
    internal static Entry Get(GrabbableObject item) => Get(item.itemProperties, item);

    /// <summary>
    /// The entry for an item's definition, classified once. Takes the
    /// definition and a sample script separately, so a prefab's script can
    /// be used for an item that is not spawned.
    /// </summary>
    internal static Entry Get(Item item, GrabbableObject sample) {
        var type = sample.GetType();
        // Each pair is classified only once until Clear; later changes to the item's code are not
        // seen.
        if (entries.TryGetValue((item, type), out var e)) return e;
        e = Classify(item, type, sample);
        entries[(item, type)] = e;
        return e;
    }

    /// <summary>
    /// Every item in the game and how the hoarder treats it, for the
    /// startup log. Debug only (BestiaryRedux.Core.Log.Debug).
    /// </summary>
    internal static void DumpToLog() {
        if (!ModConfig.DebugLogging) return;
        var playable = StartOfRound.Instance?.allItemsList?.itemsList;
        if (playable == null) return;

        int listed = 0;
        foreach (var item in playable.Where(x => x != null).OrderBy(x => x.itemName)) {
            // An item without a GrabbableObject on its prefab has no script to classify and is
            // logged as no activation.
            var sample = item.spawnPrefab != null ? item.spawnPrefab.GetComponent<GrabbableObject>() : null;
            if (sample == null) {
                Log.Debug($"Item catalog: \"{item.itemName}\" - {Display(ItemClass.NoActivation)}: no item script");
                continue;
            }
            var entry = Get(item, sample);
            var script = entry.Modded ? $"{entry.Type.Name}, {entry.Type.Assembly.GetName().Name}" : entry.Type.Name;
            var blocked = ItemErrorGuard.IsBlocked(entry.Name) ? " [auto-blocked]" : "";
            Log.Debug($"Item catalog: \"{entry.Name}\" ({script}) - {Display(entry.Class)}: {entry.Reason}{blocked}");
            listed++;
        }
        Log.Debug($"Item catalog: {listed} items");
    }

    private static Entry Classify(Item item, Type type, GrabbableObject sample) {
        // Modded means the type comes from any assembly other than the game's own.
        var e = new Entry {Name = item.itemName, Type = type, Modded = type.Assembly != GameAssembly};

        try {
            // Instance, not type: the flight is a prefab setting (Throwables).
            if (sample is StunGrenadeItem stun) {
                ClassifyThrowable(e, stun);
                return e;
            }

            (e.Class, e.Reason) = e.Modded ? ClassifyModded(e, type) : ClassifyVanilla(type);
        } catch (Exception ex) {
            e.Class = ItemClass.Risky;
            e.Reason = $"could not be checked ({ex.GetType().Name})";
        }
        return e;
    }

    private static void ClassifyThrowable(Entry e, StunGrenadeItem g) {
        var kind = Throwables.Kind(g);
        e.Throwable = kind;
        // An Unclear variant becomes Unknown, which is not in UsableByDefault, so it is never used
        // by default.
        e.Class = kind == ThrowableKind.Unclear
            ? ItemClass.Unknown : ItemClass.WeaponThrowable;        // a flight this mod cannot drive uses nothing
        var why = Throwables.Describe(g) + (kind == ThrowableKind.Unclear ? "; not used (unknown variant)" : "");
        if (!e.Modded) {
            e.Reason = why;
            return;
        }
        // Lists behaviour methods the modded type overrides below StunGrenadeItem, shown in the
        // reason only.
        var own = ItemClassRules.ChangedBelow(e.Type, typeof(StunGrenadeItem), Throwables.BehaviourMethods);
        e.Base = typeof(StunGrenadeItem);
        e.Reason = kind == ThrowableKind.Unclear
            ? $"based on {nameof(StunGrenadeItem)}: {why}"
            : $"based on {nameof(StunGrenadeItem)}, behaves like the " + Throwables.LikeName(kind)
                + $": {why}" + (own.Length > 0 ? $"; its own {string.Join(", ", own)} (watched by the error guard)" : "");
    }

    /// <summary>A vanilla item: its nearest known class, else whether it has an activation of its own.</summary>
    private static (ItemClass, string) ClassifyVanilla(Type type) {
        // The nearest class in the table wins; for example a type derived from Shovel gets the
        // Shovel rule.
        var typed = ItemClassRules.NearestKnown(type, typeof(GrabbableObject), vanilla.ContainsKey);
        if (typed != null) return vanilla[typed];

        // A vanilla item with its own activation but no table entry is Never, so new vanilla items
        // are not used until listed.
        return ItemClassRules.ActivationFrom(type, typeof(GrabbableObject)) == null
            ? (ItemClass.NoActivation, "nothing happens when used")
            // no known class, and it still does things
            : (ItemClass.Never, "vanilla item not checked for enemy use");
    }

    /// <summary>
    /// The four ways a modded item's class is decided, with the reason that
    /// goes in the log: a known base, the vanilla rule for its game base
    /// class, nothing at all (no code of its own to activate), or its own
    /// code, read.
    /// </summary>
    private static (ItemClass, string) ClassifyModded(Entry e, Type type) {
        var r = ItemClassRules.Classify(type, typeof(GrabbableObject), vanilla.ContainsKey,
            t => t.Assembly == GameAssembly);
        switch (r.Route) {
            case ItemClassRules.Route.LikeVanilla: {
                e.Base = r.Base;
                var (c, why) = vanilla[r.Base];
                // An ItemActivate overridden below the known base is only noted in the reason; the
                // base's class still applies.
                var own = ItemClassRules.ChangedBelow(type, r.Base, new[] { nameof(GrabbableObject.ItemActivate) });
                return (c, $"based on {r.Base.Name}: {why}" + (own.Length > 0 ? "; its own ItemActivate" : ""));
            }
            case ItemClassRules.Route.VanillaRule: {
                e.Base = r.Base;
                var (c, why) = ClassifyVanilla(r.Base);
                return (c, $"based on {r.Base.Name}: {why}");
            }
            case ItemClassRules.Route.Nothing:
                return (ItemClass.NoActivation, "nothing happens when used");
        }

        // Only ItemActivate(bool, bool) is read; a null result makes the scan find nothing.
        var act = type.GetMethod(
            nameof(GrabbableObject.ItemActivate),
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null, new[] {typeof(bool), typeof(bool)}, null);
        var risk = CodeScan.NeedsPlayer(act, type);
        if (risk != null) return (ItemClass.Risky, $"code check: uses {risk}");
        // Safe without the code having been fully understood; an item that
        // breaks when used goes onto the auto-block list (ItemErrorGuard).
        e.Generic = true;
        return (ItemClass.Safe,
            "its own activation, code check found nothing that needs a player; generic use");
    }
}
