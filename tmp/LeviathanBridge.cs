// TEMPORARY (branch nest only): the three LeviathanDirt members the nest calls (LitTemplate, Clod,
// LitDust, with what they use), copied unchanged from src/Enemies/Leviathan/LeviathanDirt.cs until
// src/Enemies/Leviathan is in the build (issue 5). Delete with its Compile line then.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal static class LeviathanDirt
{
    private const string Transparent = "_SURFACE_TYPE_TRANSPARENT";
    private const float CloudFloor = 0.05f;
    private static readonly HashSet<string> badLogged = new();
    private static readonly string[] MapKeywords = { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_EMISSIVE_COLOR_MAP", "_DETAIL_MAP", "_BENTNORMALMAP", "_HEIGHTMAP", "_ANISOTROPYMAP", "_SPECULARCOLORMAP", "_SUBSURFACE_MASK_MAP", "_THICKNESSMAP", "_IRIDESCENCE_THICKNESSMAP", "_TANGENTMAP", "_TRANSMISSION_MASK_MAP" };

    // the game's own opaque HDRP/Lit materials (not alpha clipped, the standard material type, none of ours), by name:
    // one without any map keyword preferred
    internal static Material LitTemplate()
    {
        // _SurfaceType 0 is opaque and _MaterialID 1 is HDRP's standard type. Sorting by name,
        // ordinally, makes the pick the same on every run with the same loaded materials.
        var candidates = Resources.FindObjectsOfTypeAll<Material>()
            .Where(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit" && !m.name.StartsWith("BestiaryRedux")
                && (!m.HasProperty("_SurfaceType") || m.GetFloat("_SurfaceType") == 0f) && (!m.HasProperty("_AlphaCutoffEnable") || m.GetFloat("_AlphaCutoffEnable") == 0f)
                && (!m.HasProperty("_MaterialID") || m.GetFloat("_MaterialID") == 1f)).OrderBy(m => m.name, StringComparer.Ordinal)
            .ToList();
        // a material with no map keyword first; otherwise the first by name.
        return candidates.FirstOrDefault(m => !MapKeywords.Any(m.IsKeywordEnabled)) ?? candidates.FirstOrDefault();
    }

    // a copy of the template for the clods: its maps and map keywords cleared, so only the colour remains
    internal static Material Clod(Material template, string what)
    {
        var copy = new Material(template) { name = "BestiaryRedux Leviathan clod (" + what + ")" };
        // instancing is asked for on the material, as the particle renderers ask for GPU
        // instancing too.
        copy.enableInstancing = true;
        foreach (var map in "_BaseColorMap|_NormalMap|_MaskMap|_EmissiveColorMap|_DetailMap|_BentNormalMap|_HeightMap".Split('|'))
            if (copy.HasProperty(map)) copy.SetTexture(map, null);
        // the map keywords are turned off along with the maps, so the variant doesn't expect the
        // cleared textures.
        foreach (var keyword in MapKeywords) copy.DisableKeyword(keyword);
        if (copy.HasProperty("_EmissiveColor")) copy.SetColor("_EmissiveColor", Color.black);

        // a little smooth, not metallic: a clump of dirt
        if (copy.HasProperty("_Smoothness")) copy.SetFloat("_Smoothness", 0.1f);
        if (copy.HasProperty("_Metallic")) copy.SetFloat("_Metallic", 0f);
        return copy;
    }

    // the lit dust: a copy of one of the game's transparent HDRP/Lit materials (not alpha clipped, no material feature keywords), its maps
    // cleared, our texture on _BaseColorMap, rough and not metallic, alpha blended without depth writes
    internal static string LitDust(Texture2D texture, out Material found)
    {
        found = null;
        var candidates = Resources.FindObjectsOfTypeAll<Material>()
            .Where(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit" && !m.name.StartsWith("BestiaryRedux") && m.renderQueue >= 2501
                && m.IsKeywordEnabled(Transparent) && !m.IsKeywordEnabled("_ALPHATEST_ON") && !m.shaderKeywords.Any(k => k.StartsWith("_MATERIAL_FEATURE_")))
            .ToList();
        if (candidates.Count == 0)
            return "no game material uses HDRP/Lit with transparency (not alpha clipped), so that shader variant may not be in the game";

        // a particle material first, then one with the fog on transparent, then the fewest keywords and the name
        var source = candidates
            .OrderBy(m => m.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
            .ThenBy(m => m.IsKeywordEnabled("_ENABLE_FOG_ON_TRANSPARENT") ? 0 : 1)
            .ThenBy(m => m.shaderKeywords.Length)
            .ThenBy(m => m.name, StringComparer.Ordinal)
            .First();
        var copy = new Material(source) { name = "BestiaryRedux Leviathan dust (lit)" };
        foreach (var clear in "_NormalMap|_MaskMap|_EmissiveColorMap|_DetailMap|_BentNormalMap|_HeightMap|_SpecularColorMap|_CoatMaskMap|_ThicknessMap|_AnisotropyMap|_IridescenceMaskMap|_IridescenceThicknessMap|_TangentMap|_SubsurfaceMaskMap|_TransmissionMaskMap".Split('|'))
            if (copy.HasProperty(clear)) copy.SetTexture(clear, null);
        if (!copy.HasProperty("_BaseColorMap"))
            return "\"" + source.name + "\" has no _BaseColorMap";
        copy.SetTexture("_BaseColorMap", texture);
        copy.SetTextureScale("_BaseColorMap", Vector2.one);
        copy.SetTextureOffset("_BaseColorMap", Vector2.zero);
        if (copy.GetTexture("_BaseColorMap") != texture)
            return "our texture didn't take on \"" + source.name + "\"";

        // a clump of dust, not a chrome hull; alpha clipping off
        void Float(string name, float value) { if (copy.HasProperty(name)) copy.SetFloat(name, value); }
        Float("_Metallic", 0f);
        // a smoothness of 0.05 (CloudFloor), almost fully rough.
        Float("_Smoothness", CloudFloor);
        Float("_MetallicRemapMax", 0f);
        Float("_SmoothnessRemapMin", 0f);
        Float("_SmoothnessRemapMax", CloudFloor);
        Float("_CoatMask", 0f);
        Float("_AlphaCutoffEnable", 0f);
        if (copy.HasProperty("_EmissiveColor")) copy.SetColor("_EmissiveColor", Color.black);

        // alpha blending, no depth writes
        Float("_BlendMode", 0f);
        // as Unity's BlendMode values: source × One (1) and destination × OneMinusSrcAlpha (10),
        // for both colour and alpha.
        Float("_SrcBlend", 1f);
        Float("_DstBlend", 10f);
        Float("_AlphaSrcBlend", 1f);
        Float("_AlphaDstBlend", 10f);
        Float("_ZWrite", 0f);
        // keeps the transparent queue the source was picked by.
        copy.renderQueue = source.renderQueue;
        if (Usable(copy, null, "the lit dust's") == null)
            return "the copy of \"" + source.name + "\" can't draw (see the warning)";
        found = copy;
        return $"a lit, alpha-blended copy of the game's transparent HDRP/Lit material \"{source.name}\" (queue {copy.renderQueue}, keywords {string.Join(" ", source.shaderKeywords)}), the soft round texture on _BaseColorMap; it takes the scene's light (dark at night, the sun by day, the flashlight and other lights, the ambient and the fog)";
    }

    internal static bool CanDraw(Material m) =>
        m != null && m.shader != null && m.shader.isSupported && m.shader.name != "Hidden/InternalErrorShader";

    // a material that can draw, else the fallback when that can, else none; each unusable one warned about once
    internal static Material Usable(Material m, Material fallback, string what)
    {
        // each failing name is warned about only once, however many copies share it. The result is
        // null when neither the material nor the fallback can draw.
        if (CanDraw(m)) return m;
        var name = m != null ? m.name : what;
        if (badLogged.Add(name))
        {
            var reason = m == null ? "it's missing"
                : m.shader == null ? "it has no shader"
                : !m.shader.isSupported ? "its shader " + m.shader.name + " isn't supported in this game"
                : "it has Unity's error shader";
            BestiaryRedux.Core.Log.Warning("Leviathan dirt: " + what + " material \"" + name + "\" can't draw (" + reason + "); " + (CanDraw(fallback) ? "\"" + fallback.name + "\" is used instead" : "that layer is off") + ", never magenta");
        }
        return CanDraw(fallback) ? fallback : null;
    }
}
