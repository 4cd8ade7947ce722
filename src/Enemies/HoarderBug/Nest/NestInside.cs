using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

/// <summary>
/// Keeps this nest's bugs in or out of its mouths and syncs those moves from the host to the other
/// modded clients.
/// </summary>
internal sealed class NestInside : INestBugs<HoarderBugAI>
{
    /// <summary>The host tells clients when a bug goes under cover or comes out.</summary>
    internal const string InsideMessage = "Nest.Inside";
    /// <summary>A bug only counts as at the nest within this distance of the nest's bug spot.</summary>
    private const float AtNestDistance = 3f;

    internal readonly BugNest Nest;
    internal readonly NestResidents<HoarderBugAI> Rules;

    internal NestInside(BugNest nest)
    {
        Nest = nest;
        // The seed is mixed with a fixed constant so the residents' rules draw from a different
        // sequence than the nest's own seed gives.
        Rules = new NestResidents<HoarderBugAI>(this, nest.Seed ^ 0x5EED);
    }

    /// <summary>The nest's mouths in world space: where each one is and which way it faces.</summary>
    internal List<(Vector3 Position, Vector3 Facing)> Mouths()
    {
        // The stage is clamped to 1..5 only to pick a model, so a stage of 0 or below still yields
        // no mouths through the check after it.
        NestGenerator.Result result = Nest.Made((NestStage)Mathf.Clamp(Nest.Growth.Stage, 1, 5));
        if (result == null || Nest.Growth.Stage <= 0)
        {
            return [];
        }

        // Mouths are stored relative to the nest, so each is rotated and offset by the pivot.
        return result.Mouths.Select(m => (Position: Nest.Pivot + Nest.Rotation * m.mouth, Facing: Nest.Rotation * m.outward)).ToList();
    }

    /// <summary>Which mouth a bug is closest to.</summary>
    internal int Nearest(HoarderBugAI bug)
    {
        List<(Vector3 Position, Vector3 Facing)> mouths = Mouths();
        if (mouths.Count == 0)
        {
            // With no mouths this falls back to index 0, which callers clamp or guard before
            // indexing.
            return 0;
        }
        // Squared distance is enough to rank mouths and avoids a square root for each.
        return mouths.Select((m, i) => (Gap: (m.Position - bug.transform.position).sqrMagnitude, i))
            .OrderBy(x => x.Gap)
            .First().i;
    }

    /// <summary>The living bugs of this nest.</summary>
    public IEnumerable<HoarderBugAI> Bugs()
    {
        foreach (EnemyAI enemy in RoundManager.Instance?.SpawnedEnemies ?? [])
        {
            if (enemy is HoarderBugAI bug && bug != null && !bug.isEnemyDead && Nest.Uses(bug))
            {
                yield return bug;
            }
        }
    }

    public bool AtNest(HoarderBugAI bug)
    {
        // A hidden bug sits at its mouth, so it does not count as at the nest even when it is
        // close.
        return !NestHiddenBug.IsHidden(bug) && (bug.transform.position - Nest.BugSpot).magnitude < AtNestDistance;
    }

    public bool Carrying(HoarderBugAI bug) => bug.heldItem != null;

    public bool Busy(HoarderBugAI bug)
    {
        // Chasing (state 2), being angry, stunned or in a special animation.
        return bug.currentBehaviourStateIndex == 2 || bug.angryTimer > 0f || bug.stunNormalizedTimer > 0f || bug.inSpecialAnimation;
    }

    public void Enter(HoarderBugAI bug, int entrance)
    {
        List<(Vector3 Position, Vector3 Facing)> mouths = Mouths();
        if (mouths.Count == 0)
        {
            return;
        }
        // Ownership is taken before hiding so this side controls the bug's behaviour while it is
        // inside.
        if (!bug.IsOwner)
        {
            bug.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId);
        }
        Vector3 spot = mouths[Mathf.Clamp(entrance, 0, mouths.Count - 1)].Position;
        // Going in uses the mouth both as where it enters and where it stands; yaw is unused here
        // because Hide turns the bug toward the mouth.
        Send(bug, enter: true, mouth: spot, spot: spot, yaw: 0f, angry: false, null);
        NestHiddenBug.Hide(bug, spot, animate: true);

        Log.Debug($"Nest: {HoarderBugItemUse.BugName(bug)} went in ({Rules.InsideCount}/{Rules.Capacity(Nest.Growth.Stage)} inside)");
    }

    /// <summary>Puts a bug in at its nearest mouth at once, without the walk in, and counts it
    /// inside.</summary>
    internal bool EnterNow(HoarderBugAI bug)
    {
        List<(Vector3 Position, Vector3 Facing)> mouths = Mouths();
        if (mouths.Count == 0)
        {
            return false;
        }
        if (!bug.IsOwner)
        {
            bug.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId);
        }
        // Unlike Enter, the bug is counted inside right away, since there is no walk in that could
        // still be cut short.
        Vector3 spot = mouths[Nearest(bug)].Position;
        Send(bug, enter: true, mouth: spot, spot: spot, yaw: 0f, angry: false, null);
        NestHiddenBug.Hide(bug, spot, animate: false);
        Rules.PutInside(bug, Time.time);
        return true;
    }

    public void Exit(HoarderBugAI bug, int entrance, bool angry)
    {
        List<(Vector3 Position, Vector3 Facing)> mouths = Mouths();
        // Without mouths the bug comes out just above the nest's bug spot, facing away from the pivot.
        Vector3 mouth = mouths.Count > 0 ? mouths[Mathf.Clamp(entrance, 0, mouths.Count - 1)].Position : Nest.BugSpot + Vector3.up * 0.5f;
        Vector3 outward = mouths.Count > 0
            ? mouths[Mathf.Clamp(entrance, 0, mouths.Count - 1)].Facing
            : (Nest.BugSpot - Nest.Pivot).normalized;
        Vector3? spot = Spot(mouth, outward);
        // Without a free spot outside, it stands at the nest's bug spot.
        Vector3 at = spot != null ? spot.Value : Nest.BugSpot;
        Vector3 outwardAt = new Vector3(at.x - Nest.Pivot.x, 0f, at.z - Nest.Pivot.z);
        // When the spot is almost on the pivot there is no outward direction, so the bug keeps its
        // current yaw.
        float yaw = outwardAt.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(outwardAt).eulerAngles.y : bug.transform.eulerAngles.y;
        Send(bug, enter: false, mouth, at, yaw, angry, null);
        // An angry bug comes out to defend, so only a calm one goes back to searching.
        NestHiddenBug.Show(bug, mouth, at, yaw, animate: true, search: !angry);

        Log.Debug($"Nest: {HoarderBugItemUse.BugName(bug)} came out{(angry ? " (angry)" : " to search for scrap")} at {at}");
    }

    /// <summary>A bug leaves the nest and searches for scrap again. Only the owner switches its
    /// behaviour, so ownership is taken first.</summary>
    public void Leave(HoarderBugAI bug)
    {
        if (!bug.IsOwner)
        {
            bug.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId);
        }
        NestHiddenBug.Search(bug);

        Log.Debug($"Nest: {HoarderBugItemUse.BugName(bug)} leaves the nest to search for scrap");
    }

    /// <summary>Keeps a comer waiting at its mouth, so the nest's counts can tell who is home.</summary>
    public void Hold(HoarderBugAI guard)
    {
        // State 1: returning to the nest.
        if (guard.IsOwner && guard.currentBehaviourStateIndex == 1 && guard.waitingAtNest)
        {
            // The timer is raised to at least 10 seconds and never lowered, so a longer wait
            // already set is kept.
            guard.waitingAtNestTimer = Mathf.Max(guard.waitingAtNestTimer, 10f);
        }
    }

    /// <summary>A free navmesh spot outside the nest from a mouth, facing the way the mouth opens. The
    /// line from under the mouth to the spot has to be clear, or the bug would walk through the wall.
    /// Null when there is no model or no such spot.</summary>
    private Vector3? Spot(Vector3 mouth, Vector3 outward)
    {
        GameObject nest = Nest.Model;
        if (nest == null)
        {
            return null;
        }

        // The clear line is tested from under the mouth at pivot height, so a raised mouth does
        // not pass over the wall.
        Vector3 under = new(mouth.x, Nest.Pivot.y, mouth.z);
        return NestModel.ExitSpot(nest, Nest.Pivot, mouth, outward, Nest.Pivot.y, p =>
        {
            // A candidate is refused if it is off the navmesh within 1 unit, inside the carved
            // space, or blocked from under the mouth.
            if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 1f, NavMesh.AllAreas) || NestModule.InCarve(nest, hit.position) || !NestModule.Clear(nest, under, hit.position))
            {
                return null;
            }
            return hit.position;
        });
    }

    /// <summary>The host tells the other modded clients that a bug went in or came out, where, and
    /// which way it faced.</summary>
    private static void Send(HoarderBugAI bug, bool enter, Vector3 mouth, Vector3 spot, float yaw, bool angry, IReadOnlyList<ulong> to)
    {
        // Only the host sends; clients just apply what it reports.
        if (!NetChannel.IsHost)
        {
            return;
        }
        // A null list means every modded client; the host itself is always left out.
        List<ulong> targets = (to ?? [..NetworkModule.ModdedClients]).Where(c => c != NetChannel.LocalClientId).ToList();
        ulong id = bug.NetworkObjectId;
        // The fields are written in the order OnInside reads them; both must change together.
        NetChannel.SendTo(InsideMessage, targets, (ref FastBufferWriter w) =>
        {
            w.WriteValueSafe(id);
            w.WriteValueSafe(enter);
            w.WriteValueSafe(mouth);
            w.WriteValueSafe(spot);
            w.WriteValueSafe(yaw);
            w.WriteValueSafe(angry);
        }, false);
    }

    internal static void OnInside(ulong sender, FastBufferReader r)
    {
        // Only non-host clients act, and only on messages from the host.
        if (NetChannel.IsHost || sender != NetChannel.HostClientId)
        {
            return;
        }
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out bool enter);
        r.ReadValueSafe(out Vector3 mouth);
        r.ReadValueSafe(out Vector3 spot);
        r.ReadValueSafe(out float yaw);
        r.ReadValueSafe(out bool angry);
        // A bug not spawned here yet is skipped; Reconcile hides it later.
        HoarderBugAI bug = Bug(id);
        if (bug == null)
        {
            return;
        }
        if (enter)
        {
            NestHiddenBug.Hide(bug, mouth, animate: true);
        }
        else
        {
            // search is false because only the owner switches behaviour, and the host's own Exit
            // handles that.
            NestHiddenBug.Show(bug, mouth, spot, yaw, animate: true, search: false);
        }
    }

    /// <summary>Hides the bugs the host reports inside the nest that are not hidden yet.</summary>
    internal static void Reconcile(BugNest nest, List<ulong> inside)
    {
        foreach (ulong id in inside)
        {
            HoarderBugAI bug = Bug(id);
            if (bug != null && !NestHiddenBug.IsHidden(bug))
            {
                // These are put just above the pivot with no walk, since the mouth each used is
                // not known here.
                NestHiddenBug.Hide(bug, nest.Pivot + Vector3.up * 0.3f, animate: false);
            }
        }
        // And shows every hidden bug the host does not report inside.
        foreach (NestHiddenBug hidden in Object.FindObjectsOfType<NestHiddenBug>())
        {
            if (hidden.Hidden && hidden.Bug != null && !inside.Contains(hidden.Bug.NetworkObjectId))
            {
                hidden.ShowNow(hidden.transform.position);
            }
        }
    }

    private static HoarderBugAI Bug(ulong id)
    {
        return NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) ? no.GetComponent<HoarderBugAI>() : null;
    }
}
