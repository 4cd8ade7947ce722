/*
 * Decides whether a Hoarding Bug is a variant and which named features keep vanilla behaviour for
 * it. A bug counts as a variant when its AI type subclasses HoarderBugAI or its mesh vertex counts
 * differ from the stored list. Skipped features are computed once per AI type and cached, and Note
 * logs each enemy type the first time it is seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BestiaryRedux.Core;

namespace BestiaryRedux.Enemies.HoarderBug;

// Vanilla Hoarding Bug rules for a variant, and telling a variant apart from the vanilla bug.
internal static class HoarderBugVariants
{
    internal const string ItemUse = "item use";
    internal const string Nest = "the nest";

    /// <summary>
    /// Sorted vertex counts of the vanilla bug's skinned meshes; a match needs exactly these two
    /// values, in this order.
    /// </summary>
    private static readonly int[] VanillaMeshes = { 710, 1101 };

    private static readonly Dictionary<Type, List<(string, string)>> skipped = new();
    private static readonly HashSet<object> noted = new();

    /// <summary>
    /// Returns false for a null bug; otherwise true unless the feature name, e.g. Nest, is skipped
    /// for the bug's AI type.
    /// </summary>
    internal static bool Runs(HoarderBugAI bug, string feature)
    {
        if (bug == null) return false;
        Note(bug);
        return !Skipped(bug.GetType()).Any(s => s.Item1 == feature);
    }

    internal static bool IsVariant(HoarderBugAI bug)
    {
        return CreatureBrains.IsSubclass(bug.GetType(), typeof(HoarderBugAI)) || !VanillaModel(bug);
    }

    private static bool VanillaModel(HoarderBugAI bug)
    {
        int[] sizes = bug.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(r => r.sharedMesh != null).Select(r => r.sharedMesh.vertexCount).OrderBy(n => n).ToArray();
        // Any extra, missing or differently sized mesh, including ones on inactive children, makes
        // the model not vanilla.
        return sizes.AsSpan().SequenceEqual(VanillaMeshes);
    }

    private static List<(string Feature, string Reason)> Skipped(Type type)
    {
        // Computed on the first call for a type; later calls reuse the cached list.
        if (!skipped.TryGetValue(type, out var list))
            skipped[type] = (list = CreatureBrains.Skipped(type, typeof(HoarderBugAI), HoarderBugBrain.Features));
        return list;
    }

    internal static void Note(HoarderBugAI bug)
    {
        object key = bug.enemyType != null ? (object)bug.enemyType : bug.GetType();
        // The key is recorded before the variant check, so vanilla bugs are not checked again
        // either.
        if (!noted.Add(key)) return;
        if (!IsVariant(bug)) return;

        // Uses enemyName, or the asset name when enemyName is empty.
        string name = bug.enemyType != null
            ? (string.IsNullOrEmpty(bug.enemyType.enemyName) ? bug.enemyType.name : bug.enemyType.enemyName)
              + " (EnemyType " + bug.enemyType.name + ")"
            : bug.name;
        string how = CreatureBrains.IsSubclass(bug.GetType(), typeof(HoarderBugAI))
            ? "its AI is " + bug.GetType().FullName : "its own model";

        var skips = Skipped(bug.GetType());
        Log.Debug("Hoarding Bug: " + name + " is a Hoarding Bug variant (" + how + "): "
            + (skips.Count == 0
                ? "item use, the nest, going inside and carrying bodies work as for the vanilla bug"
                : "it keeps vanilla behaviour for " + string.Join(" and ", skips.Select(s => s.Item1 + " (" + s.Reason + ")"))
                  + "; the rest works"));

        if (bug.grabTarget == null)
            Log.Warning("Hoarding Bug: " + name + " has no held-item transform (grabTarget); the vanilla bug's mouth offset is used for what it carries");
    }
}
