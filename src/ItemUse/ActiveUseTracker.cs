using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;

namespace BestiaryRedux.ItemUse;

/// <summary>
/// Items this mod turned on for an enemy, so they can be turned off again when
/// the enemy is done with them, and so they can be told from an item a player
/// switched on.
/// </summary>
///
/// <remarks>
/// Only activations this mod made are recorded
/// <see cref="Started"/>, always with the undo the mod would use itself.
/// Keys are object references, so an item that is a different object is
/// never matched to an old record.
/// </remarks>
internal static class ActiveUseTracker {
    /// <summary>
    /// Records the undo for an item; a second start for the same item replaces the earlier record
    /// and its undo, so only the latest undo runs.
    /// </summary>
    internal static void Started(
        GrabbableObject item, EnemyAI by, string module, string what, Action turnOff) {
        active[item] = new ActiveUse {By = by, Module = module, What = what, TurnOff = turnOff};
        Log.Debug($"Item use: {Name(item)} {what} (by {by?.enemyType?.enemyName ?? "an enemy"})");
    }

    internal static bool StartedByUs(GrabbableObject item)
        => item != null && active.ContainsKey(item);

    /// <summary>
    /// The record is removed before the undo runs, so an undo that leads back here finds nothing
    /// and cannot run twice.
    /// </summary>
    internal static void Stop(GrabbableObject item, string reason) {
        if (item == null || !active.TryGetValue(item, out var u)) return;
        active.Remove(item);
        // checkBlock is false so an item that was blocked in the meantime is still switched off.
        ItemErrorGuard.Run(item, "turning off", u.TurnOff, checkBlock: false);
        Log.Debug($"Item use: {Name(item)} switched off ({reason})");
    }

    internal static void StopAllBy(EnemyAI enemy, string reason)
        => StopWhere(u => ReferenceEquals(u.By, enemy), reason);

    internal static void StopAllFrom(string module, string reason)
        => StopWhere(u => u.Module == module, reason);

    internal static void StopAll(string reason)
        => StopWhere(_ => true, reason);

    /// <summary>
    /// Stops keeping the record for the item without running its undo.
    /// </summary>
    internal static void Forget(GrabbableObject item) => active.Remove(item);

    /// <summary>
    /// Drops every record without running any undo.
    /// </summary>
    internal static void Clear() => active.Clear();

    /// <summary>
    /// Stops every item the matching uses turned on. Records of destroyed items
    /// are dropped first, and the job is collected before any undo runs: stopping
    /// changes the dictionary, and that is not allowed while it is being walked.
    /// </summary>
    private static void StopWhere(Func<ActiveUse, bool> match, string reason) {
        // Unity objects that were destroyed compare equal to null, so their records are dropped
        // here without running their undo.
        foreach (var dead in (from k in active.Keys where k == null select k).ToList()) active.Remove(dead);
        // Collected into a list first because Stop removes entries from the dictionary.
        var jobs = (from kv in active where match(kv.Value) select kv.Key).ToList();
        foreach (var item in jobs) Stop(item, reason);
    }

    private static string Name(GrabbableObject item)
        => item.itemProperties?.itemName ?? item.name;

    private static readonly Dictionary<GrabbableObject, ActiveUse> active = new();

    /// <summary>
    /// Defaults keep a record usable when a caller leaves fields unset: an empty undo does nothing.
    /// </summary>
    private class ActiveUse {
        public EnemyAI By;
        public string Module = "";
        public string What = "";
        public Action TurnOff = () => { };
    }
}
