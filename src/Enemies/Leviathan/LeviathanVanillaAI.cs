using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal static class LeviathanVanillaAI
{
    /// <summary>Froze the worm where the brain puts it, ready to open or to be written back into it.</summary>
    internal static void Hold(IVanillaWormAI ai)
    {
        ai.SpecialAnimation = true;
        ai.AgentEnabled = false;
        if (ai.Searching)
        {
            ai.StopSearch();
        }
    }

    /// <summary>Let it undulate and underground again.</summary>
    internal static void Release(IVanillaWormAI ai)
    {
        ai.SpecialAnimation = false;
        ai.AgentEnabled = true;
    }

    /// <summary>
    /// Where a held worm goes back to, when the brain has abandoned it while it was held.
    /// </summary>
    internal static Vector3 HandBackSpot(Vector3 at, Vector3? onNavMesh, IReadOnlyList<Vector3> nodes, float searchWidth)
    {
        // Without a point on the navmesh the worm's own position is the reference, and the result
        // is always the nearest node.
        var back = onNavMesh ?? at;
        if (nodes.Count == 0)
        {
            return back;
        }

        // With one or more nodes the loop always replaces this; seeding with nodes[0] keeps the
        // result valid.
        Vector3 best = nodes[0];
        var bestSq = float.MaxValue;
        foreach (Vector3 node in nodes)
        {
            var sq = (node - back).sqrMagnitude;
            if (sq < bestSq)
            {
                bestSq = sq;
                best = node;
            }
        }

        // The navmesh point is kept only if some node lies within 90% of the search width of it,
        // e.g. width 20 allows up to 18 m; otherwise the nearest node wins.
        return onNavMesh.HasValue && Mathf.Sqrt(bestSq) <= searchWidth * 0.9f ? back : best;
    }
}
