/*
 * Swaps each worm body material for a copy that doesn't receive decals, taking its keywords and
 * stencil floats from the closest game material of the same shader that already draws that way.
 * The array For checks the level key first and destroys the last level's copies, then maps each
 * slot through a per-material cache. Cut-out, see-through, unmatched or undrawable materials are
 * cached as themselves, so they aren't tried again that level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>Copies of the worm body's opaque materials that don't receive decals: each takes the keywords and stencil values of a game material of the same shader that already draws opaque without decals. The copies are made again on every level.</summary>
internal static class LeviathanSkin
{
    private const string NoDecals = "_DISABLE_DECALS";

    /// <summary>
    /// Floats copied from the chosen game material, but only where both materials have the
    /// property.
    /// </summary>
    private static readonly string[] StencilProperties =
    [
        "_SupportDecals", "_ReceivesSSR", "_ReceivesSSRTransparent", "_StencilRef", "_StencilWriteMask", "_StencilRefDepth", "_StencilWriteMaskDepth",
        "_StencilRefGBuffer", "_StencilWriteMaskGBuffer", "_StencilRefMV", "_StencilWriteMaskMV", "_StencilRefDistortionVec", "_StencilWriteMaskDistortionVec"
    ];

    /// <summary>
    /// Original to copy, or original to itself when it is kept as it is.
    /// </summary>
    private static readonly Dictionary<Material, Material> copies = [];
    /// <summary>
    /// Messages already written this level, so each appears once per level.
    /// </summary>
    private static readonly HashSet<string>                logged = [];
    private static string level;

    internal static Material[] For(Material[] vanilla)
    {
        NewLevel();
        var result = new Material[vanilla.Length];
        for (var i = 0; i < vanilla.Length; i++) result[i] = For(vanilla[i]);
        return result;
    }

    private static Material For(Material vanilla)
    {
        if (vanilla == null) return vanilla;
        // A cached copy that Unity has destroyed compares equal to null, so it is built again.
        if (copies.TryGetValue(vanilla, out var copy) && copy != null) return copy;
        if (vanilla.IsKeywordEnabled("_ALPHATEST_ON") || vanilla.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"))
        {
            Log($"\"{vanilla.name}\" is cut-out or see-through; the body keeps it as it is (the quicksand's stamp can show on it)");
            copies[vanilla] = vanilla;
            return vanilla;
        }

        var proof = Proof(vanilla);
        if (proof == null)
        {
            Log($"no game material draws {vanilla.shader.name} opaque without receiving decals here; the body keeps \"{vanilla.name}\" (the quicksand's stamp can still show on it)");
            copies[vanilla] = vanilla;
            return vanilla;
        }

        // Taking the whole keyword set makes the copy use the same shader variant as the proof,
        // _DISABLE_DECALS included.
        copy                = new Material(vanilla) {name = $"BestiaryRedux {vanilla.name} (no decals)"};
        copy.shaderKeywords = proof.shaderKeywords;
        foreach (var property in StencilProperties)
        {
            if (proof.HasProperty(property) && copy.HasProperty(property)) copy.SetFloat(property, proof.GetFloat(property));
        }

        // Set to zero even when the proof lacks the property or holds another value.
        if (copy.HasProperty("_SupportDecals")) copy.SetFloat("_SupportDecals", 0);
        // In play mode the copy is destroyed with Destroy, in the editor with DestroyImmediate,
        // and the original is cached in its place.
        if (!LeviathanDirt.CanDraw(copy))
        {
            if (Application.isPlaying) Object.Destroy(copy);
            else Object.DestroyImmediate(copy);
            Log($"the decals-off copy of \"{vanilla.name}\" can't draw; the body keeps it");
            copies[vanilla] = vanilla;
            return vanilla;
        }

        copies[vanilla] = copy;
        // For example, vanilla {A, B} and proof {B, _DISABLE_DECALS} give left = A and added =
        // _DISABLE_DECALS.
        var left  = vanilla.shaderKeywords.Except(proof.shaderKeywords).ToArray();
        var added = proof.shaderKeywords.Except(vanilla.shaderKeywords).ToArray();
        Log($"the body draws \"{vanilla.name}\" without receiving decals: its copy has the keywords of the game's \"{proof.name}\" ({string.Join(" ", proof.shaderKeywords)}); left out: {(left.Length != 0 ? string.Join(" ", left) : "nothing")}; added: {string.Join(" ", added)}");
        return copy;
    }

    /// <summary>The game material of the same shader that draws opaque without decals and whose keywords are closest to this one's.</summary>
    private static Material Proof(Material vanilla)
    {
        // A candidate scores the keywords it has that this material lacks, plus the reverse. With
        // {A, B} against {A, _DISABLE_DECALS}, that is 1 + 1 = 2. The lowest score wins, and ties
        // go to the ordinal-first name.
        var mine = new HashSet<string>(vanilla.shaderKeywords);
        return Resources.FindObjectsOfTypeAll<Material>()
                        .Where(x => x != null && x.shader == vanilla.shader && !x.name.StartsWith("BestiaryRedux") && x.IsKeywordEnabled(NoDecals)
                                    && !x.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") && !x.IsKeywordEnabled("_ALPHATEST_ON") && x.renderQueue < 2450
                                    && !x.shaderKeywords.Any(k => k.StartsWith("_MATERIAL_FEATURE_")))
                        .OrderBy(x => x.shaderKeywords.Count(k => !mine.Contains(k)) + mine.Count(k => !x.IsKeywordEnabled(k)))
                        .ThenBy(x => x.name, StringComparer.Ordinal)
                        .FirstOrDefault();
    }

    private static void Log(string text)
    {
        if (logged.Add(text)) LeviathanRuntime.Debug($"Leviathan skin: {text}");
    }

    private static void NewLevel()
    {
        // Only a change of level key clears the cache, so repeated calls on the same level return
        // here at once.
        var key = LeviathanRuntime.World.LevelKey;
        if (key == level) return;
        level = key;
        foreach (var (vanilla, copy) in copies)
        {
            // Entries mapped to themselves are the game's own materials, so they are skipped and
            // never destroyed.
            if (copy == null || copy == vanilla) continue;
            if (Application.isPlaying) Object.Destroy(copy);
            else Object.DestroyImmediate(copy);
        }

        copies.Clear();
        logged.Clear();
    }
}
