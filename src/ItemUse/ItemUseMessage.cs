using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using Unity.Netcode;

namespace BestiaryRedux.ItemUse;

/// <summary>
/// One use of an item by an enemy, played on every game with the mod: the action runs at once on
/// the host, inside <see cref="ItemErrorGuard"/>, and is then sent to the other modded players, who
/// run the same action on their copies of the enemy and the item.
/// </summary>
internal static class ItemUseMessage
{
    private const string Channel = "ItemUse";

    /// <summary>What an action does with the enemy, its item and the value sent along.</summary>
    internal delegate void Action(EnemyAI enemy, GrabbableObject item, int value);

    private static readonly Dictionary<string, Action> actions = new();

    /// <summary>Sets what an action does; a second call for the same name replaces the first.</summary>
    internal static void On(string name, Action action)
    {
        actions[name] = action;
        NetChannel.On(Channel, Receive);
    }

    /// <summary>
    /// Runs the action here and sends it on. False when it did not run: unknown, auto-blocked, or it
    /// threw (and the item got blocked). An undo runs even for an item blocked since.
    /// </summary>
    internal static bool Send(EnemyAI enemy, GrabbableObject item, string name, int value = 0, bool undo = false)
    {
        if (enemy == null || item == null || !actions.TryGetValue(name, out var action)) return false;
        if (!ItemErrorGuard.Run(item, name, () => action(enemy, item, value), checkBlock: !undo)) return false;

        ulong enemyId = enemy.NetworkObjectId, itemId = item.NetworkObjectId;
        var targets = NetworkModule.ModdedClients.Where(c => c != NetChannel.LocalClientId).ToList();
        NetChannel.SendTo(Channel, targets, (ref FastBufferWriter w) =>
        {
            w.WriteValueSafe(name);
            w.WriteValueSafe(enemyId);
            w.WriteValueSafe(itemId);
            w.WriteValueSafe(value);
        });
        return true;
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        // Uses are decided by the host alone.
        if (NetChannel.IsHost || sender != NetChannel.HostClientId) return;
        reader.ReadValueSafe(out string name);
        reader.ReadValueSafe(out ulong enemyId);
        reader.ReadValueSafe(out ulong itemId);
        reader.ReadValueSafe(out int value);
        var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
        // An enemy or item that is gone here, or an action this game doesn't know, is skipped.
        if (spawned == null || !actions.TryGetValue(name, out var action)
            || !spawned.TryGetValue(enemyId, out var enemyObject) || !spawned.TryGetValue(itemId, out var itemObject)) return;
        var enemy = enemyObject != null ? enemyObject.GetComponentInChildren<EnemyAI>() : null;
        var item = itemObject != null ? itemObject.GetComponentInChildren<GrabbableObject>() : null;
        if (enemy == null || item == null) return;
        action(enemy, item, value);
    }
}
