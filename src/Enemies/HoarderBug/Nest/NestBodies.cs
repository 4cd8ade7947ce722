using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

/// <summary>Keeps a player's body that a hoarder bug carries on a hold point at the bug's mouth. With carrying bodies turned off,
/// the host takes bodies out of <c>HoarderBugAI.grabbableObjectsInMap</c> and out of the bugs' targets. The host also lets the
/// bodies of players who are alive again out of the nest, on every client.</summary>
internal static class NestBodies
{
    /// <summary>The host gave these items back: the joiner takes them out of its nest. Network object ids and the spot
    /// each one goes to, so a joiner sees the same body come out in the same place the host's did.</summary>
    internal const string ReleaseMessage = "Nest.Release";

    private static readonly Vector3 HoldOffset = new(0, .55f, 0.15f);
    private const string HoldName = "BestiaryRedux_BodyHold";

    /// <summary>The ragdoll items found in the scene, searched again every half second.</summary>
    private static readonly List<RagdollGrabbableObject> bodies = [];
    private static float nextFind;

    /// <summary>Every client, every frame: any bug may carry one, and a hold point can spawn between two host ticks.</summary>
    internal static void Tick(BugNest nest)
    {
        // The scene search runs at most every half second; the list may hold destroyed bodies in
        // between, hence the null check below.
        if (Time.time >= nextFind)
        {
            nextFind = Time.time + 0.5f;
            bodies.Clear();
            bodies.AddRange(UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>());
        }

        foreach (RagdollGrabbableObject body in bodies)
        {
            // Only bodies a bug holds are moved; a body with no parent object has nothing to look
            // up a bug from.
            if (body == null || !body.heldByEnemy || body.ragdoll == null || body.parentObject == null)
            {
                continue;
            }

            HoarderBugAI bug = body.parentObject.GetComponentInParent<HoarderBugAI>();
            if (bug == null)
            {
                continue;
            }

            Transform mouth = HoarderBugBrain.Mouth(bug.transform, bug.grabTarget, out _);
            // The hold point is made once per mouth and found by name after that, so every client
            // builds the same one.
            Transform hold = mouth.Find(HoldName) ?? NewHold(mouth);
            // A body that isn't attached to anything is left alone; only an attached one is moved
            // onto the hold point.
            if (body.ragdoll.attachedTo != null && body.ragdoll.attachedTo != hold)
            {
                body.ragdoll.attachedTo = hold;
            }
        }

        // The host's sweep runs on its own half-second clock, apart from the scene search.
        if (NetChannel.IsHost && Time.time >= nextHost)
        {
            nextHost = Time.time + 0.5f;
            Host(nest);
        }
    }

    private static Transform NewHold(Transform mouth)
    {
        GameObject hold = new(HoldName);
        hold.transform.SetParent(mouth, false);
        hold.transform.localPosition = HoldOffset;
        return hold.transform;
    }

    private static float nextHost;

    /// <summary>The host's sweep: with carrying bodies off, bodies leave the bugs' item list and the targets of the bugs this
    /// host owns; then the bodies of players who are alive again come out of the nest.</summary>
    private static void Host(BugNest nest)
    {
        if (!SharedSettings.Get(HoarderBugConfig.BugsCarryBodies))
        {
            // Taking bodies out of the shared item list stops bugs from picking a body as a new
            // target.
            HoarderBugAI.grabbableObjectsInMap.RemoveAll(g => g != null && g.GetComponent<RagdollGrabbableObject>() != null);
            foreach (HoarderBugAI bug in UnityEngine.Object.FindObjectsOfType<HoarderBugAI>())
            {
                // Only bugs this client owns are changed, since the owner decides a bug's target.
                if (bug != null && bug.IsOwner && bug.targetItem is RagdollGrabbableObject)
                {
                    bug.targetItem = null;
                }
            }
        }

        if (nest == null)
        {
            return;
        }

        // A stored body whose player is no longer dead is let out; bodies of players still dead
        // stay in the nest.
        List<GrabbableObject> bodies = [.. nest.StoredItems.Where(i => i is RagdollGrabbableObject ragdoll
            && ragdoll.ragdoll != null && ragdoll.ragdoll.playerScript != null && !ragdoll.ragdoll.playerScript.isPlayerDead)];
        if (bodies.Count == 0)
        {
            return;
        }

        ReleaseEverywhere(nest, bodies);
        foreach (GrabbableObject body in bodies)
        {
            Log.Debug($"Nest: {((RagdollGrabbableObject)body).ragdoll.playerScript.playerUsername}'s body came out of the nest (they're alive again)");
        }
    }

    /// <summary>Release on this client, then tell everyone else the spot each item goes to.</summary>
    internal static void ReleaseEverywhere(BugNest nest, List<GrabbableObject> items, List<Vector3> spots = null)
    {
        // With no spots given, the nest picks one per item, so spots always lines up with items by
        // index.
        spots ??= nest.BreakSpots(items.Count);
        List<ulong> ids = [.. items.Select(i => i.NetworkObjectId)];
        ApplyRelease(nest, ids, spots);
        // The host has already released locally, so it leaves itself out of the send.
        List<ulong> clients = [.. NetworkModule.ModdedClients.Where(c => c != NetChannel.LocalClientId)];
        NetChannel.SendTo(ReleaseMessage, clients, (ref FastBufferWriter writer) =>
        {
            writer.WriteValueSafe(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                writer.WriteValueSafe(ids[i]);
                writer.WriteValueSafe(spots[i]);
            }
        });
    }

    /// <summary>What the host did, on every client: each item out onto its spot. An id this client doesn't have spawned is
    /// skipped.</summary>
    internal static void ApplyRelease(BugNest nest, List<ulong> ids, List<Vector3> spots)
    {
        for (int i = 0; i < ids.Count; i++)
        {
            // An item this client hasn't spawned yet gives null and is skipped; its spot is still
            // used up, so the indices stay paired.
            GrabbableObject item = BugNest.Item(ids[i]);
            if (item != null)
            {
                nest.Release(item, spots[i]);
            }
        }
    }

    internal static void OnRelease(ulong sender, FastBufferReader reader)
    {
        // Only a non-host that hears from the host acts, so a release is never applied twice on
        // the host or taken from another client.
        if (NetChannel.IsHost || sender != NetChannel.HostClientId)
        {
            return;
        }

        reader.ReadValueSafe(out int count);
        List<ulong> ids = [];
        List<Vector3> spots = [];
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out Vector3 spot);
            ids.Add(id);
            spots.Add(spot);
        }

        // A client with no nest reads the whole message and then drops it.
        if (BugNest.Current != null)
        {
            ApplyRelease(BugNest.Current, ids, spots);
        }
    }
}
