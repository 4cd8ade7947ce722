using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// The dirt, sand, debris and dust: clods kicked up by a drag and a stamp, clouds of larger chunks, a ring of fast small clods spreading along the surface, and a dust layer.
/// The clods are separately lit blobs which take the scene's light; the clouds, the ring and the dust use copies of the game's own materials with our textures.
/// Continuous sprays are streamed per surface, matched to the surface's colour or texture and limited per frame by the debris quality.
/// </summary>
internal static class LeviathanDirt
{
    /// <summary>
    /// the prefab's name in the bundle and the names of its child layers.
    /// </summary>
    private const string PrefabName = "Leviathan_Dirt";
    private const string DarkName = "Dark";
    private const string CloudsName = "Clouds";
    private const string RingName = "Ring";
    internal const string DustTextureName = "Leviathan_DustSoft";
    internal const string CloudTextureName = "Leviathan_Cloud";

    private const float CloudSpan = 3f;

    // how many of each kind of burst are allowed at once: a new one replaces the oldest rather than stack more
    private const int PoolSize = 8;

    // dirt further away than this from the camera isn't emitted
    private const float MaxDistance = 500f;

    // the HDRP keyword of a transparent surface
    private const string Transparent = "_SURFACE_TYPE_TRANSPARENT";

    private static bool tried;
    private static GameObject prefab;
    private static Material sand;
    private static Material dark;

    // the optional materials
    private static Material dust;
    private static Material cloud;
    private static Material ring;

    // a lit copy of one of the game's transparent HDRP/Lit materials with our dust texture, when one is loaded; and the colour properties the dust and the ring are tinted through
    private static Material lit;
    private static string dustColour;
    private static string ringColour;

    // whether the dust is a copy of the vanilla worm's smoke, which draws additively
    private static bool dustAdditive;

    // whether the dust's material is an unlit one rather than a lit copy of the game's: an unlit one doesn't take the scene's light, so
    // its brightness is scaled by how bright the sun is
    private static bool unlitDust;

    // the ring's material: a copy of the lit dust tinted by a fixed light dust colour (ringLit); or failing that the soft
    // round texture on the transparent smoke, tinted the usual way
    private static bool ringLit;
    private static Color ringBase;

    // the holder of the pooled copies of Leviathan_Dirt
    private static GameObject root;
    private static string surfacesLevel;
    private static float nextLevelCheck;
    private static ParticleSystem skim;
    private static int next;

    // how far on screen the dirt clouds may grow, so they stay a cloud of dust rather than covering the lens
    private const float CloudMaxScreen = 0.12f;

    // no cloud colour channel is made darker than this
    private const float CloudFloor = 0.05f;

    private static float brightestSun;
    private static float nextSun;
    private static float nextSuns;

    // the most surfaces cached per level: any other uses the default dirt
    internal const int MaxSurfaces = 12;

    // the most clods and clouds one surface's stream keeps alive
    private const int MaxClods = 1000;
    private const int MaxClouds = 200;

    // the vertices of a near and a far clod, for the draw estimate
    private const int ClodVertices = 240;
    private const int FarVertices = 60;
    private const string FarName = "Far";
    private static Mesh[] farMeshes;
    private static bool clodUVs;
    private static bool fullLogged;
    private static bool instancingLogged;

    // this frame's remaining emissions and the live particles, counted once a frame
    private static int budget;
    private static int liveClods;
    private static int liveFar;
    private static int liveClouds;
    private static int liveTrail;
    private static int drawing;
    internal static int EmittedClods;
    internal static int EmittedFar;
    internal static int EmittedClouds;
    internal static int EmittedTrail;
    private static int CapTrail;
    private static int CapClods;
    private static int CapClouds;
    private static int BudgetHits;
    private static int FarSkipped;
    private const string TrailName = "Trail";
    private static Material defaultTrail;
    private static long frameSpent;
    private static long worstFrame;

    // climbs each time the daylight reading steps, so the tints that follow the light are applied again
    internal static int LightStep { get; private set; }

    private static void UpdateDaylight()
    {
        // only the unlit dust needs the sun's reading
        if (!unlitDust || Time.time < nextSun) return;
        // the sun is read at most every 0.25 s.
        nextSun = Time.time + 0.25f;

        // the directional lights of the scene, looked up again every 5 s
        if (Time.time >= nextSuns)
        {
            nextSuns = Time.time + 5f;
            // a light found here may be destroyed before the next search; the loop below skips
            // those and any disabled ones.
            suns = Object.FindObjectsOfType<Light>().Where(l => l.type == LightType.Directional).ToArray();
        }
        var sun = 0f;
        foreach (var light in suns)
            if (light != null && light.isActiveAndEnabled) sun += light.intensity * light.color.grayscale;
        // brightestSun only grows, and Ready resets it on a new level. E.g. a sun of 0.5 against a
        // brightest of 2 reads 0.25, and before any light is seen the reading stays at 1.
        brightestSun = Mathf.Max(brightestSun, sun);

        // the sun against the brightest seen on this level, never below 0.06; a new reading only when it moves
        var reading = brightestSun > 0f ? Mathf.Clamp(sun / brightestSun, 0.06f, 1f) : 1f;
        // the 0.04 margin keeps small flickers from stepping LightStep, since every step sets
        // every stream up again.
        if (Mathf.Abs(reading - Daylight) > 0.04f) { Daylight = reading; LightStep++; }
    }

    private static void Load()
    {
        // tried is set first, so a failed load isn't tried again. prefab is then left null, which
        // keeps Ready false for the rest of the session.
        tried = true;
        prefab = LeviathanRuntime.Assets.BundlePrefab(PrefabName);
        var rootRenderer = prefab != null ? prefab.GetComponent<ParticleSystemRenderer>() : null;
        if (prefab == null || rootRenderer == null)
        {
            Problem = prefab == null ? PrefabName + " isn't in the bundle" : "its prefab has no particle renderer";
            LeviathanRuntime.Warning("Leviathan dirt: " + Problem + "; no dirt bursts");
            prefab = null;
            return;
        }
        if (!CheckMeshes())
        {
            Problem = "no clod mesh with exactly one submesh";
            LeviathanRuntime.Warning("Leviathan dirt: " + Problem + "; no dirt bursts");
            prefab = null;
            return;
        }
        var template = LitTemplate();
        if (template == null)
        {
            Problem = "no opaque vanilla HDRP/Lit material is loaded for the clods";
            LeviathanRuntime.Warning("Leviathan dirt: " + Problem + "; no dirt bursts");
            prefab = null;
            return;
        }
        // each clod copy falls back to the template itself when the copy can't draw.
        sand = Usable(Clod(template, "sand"), template, "the sand clods'");
        dark = Usable(Clod(template, "dark earth"), template, "the dark earth clods'");
        if (sand == null || dark == null)
        {
            Problem = "the clods' material \"" + template.name + "\" can't draw in this game";
            LeviathanRuntime.Warning("Leviathan dirt: " + Problem + "; no dirt bursts");
            prefab = null;
            return;
        }
        LeviathanRuntime.Debug("Leviathan dirt: " + PrefabName + " ready; the clods (opaque, Mesh mode) on copies of the vanilla HDRP/Lit material \"" + template.name + "\" (keywords " + string.Join(" ", template.shaderKeywords) + ")");

        // the optional materials: the lit dust when the game has a transparent HDRP/Lit material, the clouds on the vanilla worm's
        // alpha-clipped dust, the ring and the dust layer on the lit dust or the vanilla worm's transparent smoke
        var worm = LeviathanRuntime.Assets.AnyWorm();
        var smokeMaterial = VanillaSmoke(worm);
        var prepared = LeviathanRuntime.Assets.BundleAsset<Texture2D>(DustTextureName);
        // lit has to be found before RingMaterial and DustMaterial, because both take it first
        // when it exists.
        var litState = prepared != null ? LitDust(prepared, out lit) : DustTextureName + " isn't in the bundle";
        LeviathanRuntime.Debug("Leviathan dirt: lit dust " + (lit != null ? "on: " + litState : "off (" + litState + "): the dust and the ring stay unlit, dimmed with the sun's light instead"));
        // the clouds need the vanilla worm's clipped dust, while the ring and the dust layer get
        // its transparent smoke.
        CloudState = CloudMaterial(VanillaDust(worm), out cloud);
        LeviathanRuntime.Debug("Leviathan dirt: clouds " + CloudState);
        RingState = RingMaterial(smokeMaterial, out ring);
        LeviathanRuntime.Debug("Leviathan dirt: ring " + RingState);

        // the prefab's own Dust material is DustMaterial's second choice.
        var ours = prefab.transform.Find("Dust")?.GetComponent<ParticleSystemRenderer>();
        DustState = DustMaterial(ours != null ? ours.sharedMaterial : null, smokeMaterial, out dust);
        LeviathanRuntime.Debug("Leviathan dirt: dust layer " + DustState);
    }

    // the game's own alpha-clipped dust material: the vanilla worm's emergence-dust layer, or failing that any loaded "Dust 1" that is clipped
    private static Material VanillaDust(ILeviathanWormParts worm)
    {
        var layer = worm != null && worm.EmergeParticle1 != null ? worm.EmergeParticle1.GetComponent<ParticleSystemRenderer>() : null;
        var m = layer != null ? layer.sharedMaterial : null;
        return m != null && Clipped(m)
            ? m
            : Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(x => x != null && x.name == "Dust 1" && Clipped(x));
    }

    /// <summary>
    /// the queue must be below 2501, outside Unity's transparent range, with alpha clipping on by
    /// keyword or through HDRP's _AlphaCutoffEnable.
    /// </summary>
    private static bool Clipped(Material m) =>
        m.shader != null && m.shader.name == "HDRP/Lit" && m.renderQueue < 2501 && (m.IsKeywordEnabled("_ALPHATEST_ON") || (m.HasProperty("_AlphaCutoffEnable") && m.GetFloat("_AlphaCutoffEnable") >= 0.5f));

    // the game's own transparent smoke: the vanilla worm's smoke layers (both emergence smokes and the hit-ground one), or failing those
    // any loaded transparent "Smoke 1"
    private static Material VanillaSmoke(ILeviathanWormParts worm)
    {
        var renderers = new List<ParticleSystemRenderer>();
        if (worm != null)
            foreach (var source in new[] { worm.EmergeParticle2, worm.HitGroundParticle, worm.EmergeParticle1 })
                if (source != null) renderers.AddRange(source.GetComponentsInChildren<ParticleSystemRenderer>(true));
        // the first transparent material in the order above wins; failing those, any loaded "Smoke
        // 1".
        return renderers.Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && SeeThrough(m))
            ?? Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(x => x != null && x.name == "Smoke 1" && SeeThrough(x));
    }

    /// <summary>
    /// the queue must be above 2500, in Unity's transparent range, and HDRP's transparent keyword
    /// must be on too.
    /// </summary>
    private static bool SeeThrough(Material m) => m.shader != null && m.renderQueue >= 2501 && m.IsKeywordEnabled(Transparent);

    // the clouds: our cloud texture on a copy of the vanilla worm's alpha-clipped dust material
    private static string CloudMaterial(Material source, out Material found)
    {
        found = null;
        var prepared = LeviathanRuntime.Assets.BundleAsset<Texture2D>(CloudTextureName);
        if (prepared == null) return "off for this session (" + CloudTextureName + " isn't in the bundle)";
        if (source == null) return "off for this session (the vanilla worm's alpha-clipped dust material wasn't found)";
        var copy = new Material(source) { name = "BestiaryRedux Leviathan cloud" };

        // our texture on _MainTex when there is one, and on _BaseColorMap
        if (copy.HasProperty("_MainTex")) copy.SetTexture("_MainTex", prepared);
        if (!copy.HasProperty("_BaseColorMap"))
            return "off for this session (\"" + source.name + "\" has no _BaseColorMap)";
        copy.SetTexture("_BaseColorMap", prepared);
        // reading the texture back confirms the property took it.
        if (copy.GetTexture("_BaseColorMap") != prepared)
            return "off for this session (our texture didn't take on \"" + source.name + "\")";

        // no glow on top of the colour
        if (copy.HasProperty("_EmissiveColor")) copy.SetColor("_EmissiveColor", Color.black);
        if (Usable(copy, null, "the clouds'") == null)
            return "off for this session (the copy of \"" + source.name + "\" can't draw: see the warning)";
        found = copy;
        // invariant culture, so the log uses a point as the decimal separator on every locale.
        var cutoff = copy.HasProperty("_AlphaCutoff") ? copy.GetFloat("_AlphaCutoff").ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "?";
        return $"on: a copy of the vanilla worm's dust material \"{source.name}\" ({source.shader.name}, alpha clipped at {cutoff}, queue {copy.renderQueue}), our cloud texture on _BaseColorMap";
    }

    // what the ring uses: a copy of the lit dust with a light dust colour at 30 % opacity; failing that the soft texture on the game's transparent smoke
    private static string RingMaterial(Material source, out Material found)
    {
        // with the lit dust, the ring gets a copy of it, tinted through _BaseColor starting from
        // RingLit.
        if (lit != null)
        {
            found = new Material(lit) { name = "BestiaryRedux Leviathan ring" };
            ringColour = "_BaseColor";
            ringLit = true;
            ringBase = new Color(RingLit.r, RingLit.g, RingLit.b, RingLit.a);
            return "on: the lit dust (above), a light dust colour at 30 % opacity × \"Ring brightness\"";
        }
        ringLit = false;
        var prepared = LeviathanRuntime.Assets.BundleAsset<Texture2D>(DustTextureName);
        if (prepared == null)
        {
            found = null;
            return "off for this session (" + DustTextureName + " isn't in the bundle)";
        }
        if (source == null)
        {
            found = null;
            return "off for this session (the vanilla worm's transparent smoke material wasn't found)";
        }
        var copy = new Material(source) { name = "BestiaryRedux Leviathan ring" };
        var colour = SetTexture(copy, prepared);
        if (colour == null)
        {
            found = null;
            return "off for this session (\"" + source.name + "\"'s shader " + source.shader.name + " has no colour-texture property we know)";
        }
        ringColour = Colour(copy);
        // the base colour is read after the texture is on. It is white when there is no known
        // colour property; ringColour is then null, and Ring doesn't tint at all.
        ringBase = ringColour != null ? copy.GetColor(ringColour) : Color.white;
        if (Usable(copy, null, "the ring's") == null)
        {
            found = null;
            return "off for this session (the copy of \"" + source.name + "\" can't draw: see the warning)";
        }
        found = copy;
        return $"on: a copy of the vanilla worm's smoke material \"{source.name}\" ({source.shader.name}, queue {copy.renderQueue}), our soft round texture on {colour}";
    }

    private static bool CheckMeshes()
    {
        // cleared first, because Copy puts on every renderer whatever this holds.
        meshes.Clear();
        var unusable = new List<string>();
        foreach (var renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            if (renderer.renderMode == ParticleSystemRenderMode.Mesh)
            {
                // when the renderer lists no meshes, its single mesh is used instead.
                var all = new Mesh[renderer.meshCount];
                renderer.GetMeshes(all);
                if (all.Length == 0 && renderer.mesh != null) all = new[] { renderer.mesh };
                unusable.AddRange(all.Where(m => m != null && m.subMeshCount != 1)
                    .Select(m => $"{m.name} ({m.subMeshCount} submeshes)"));
                // meshes are keyed by their path below the prefab's root ("" for the root, "Dark"
                // for its child), the same path Copy computes on each instance. An entry can be
                // empty, and Copy then switches that renderer off.
                meshes[PathIn(prefab.transform, renderer.transform)] = all.Where(m => m != null && m.subMeshCount == 1).ToArray();
            }
        if (unusable.Count > 0)
            LeviathanRuntime.Warning("Leviathan dirt: particle meshes need exactly one submesh; skipped " + string.Join(", ", unusable) + " (rebuild the bundle)");

        // the clods rebuilt with UVs, so a surface's texture can go on them; without them the bundle's meshes stay and surfaces match by colour only
        try
        {
            var clods = LeviathanClods.Build();
            // every rebuilt mesh needs one submesh and one UV per vertex. Otherwise the bundle's
            // meshes stay, clodUVs stays false, and surfaces match by colour only.
            if (clods.All(m => m != null && m.subMeshCount == 1 && m.uv.Length == m.vertexCount))
            {
                // the first two rebuilt meshes go to the sand renderer, the next two to the dark
                // child.
                meshes[""] = new[] { clods[0], clods[1] }; // the sand clods (this object's own renderer)
                meshes[DarkName] = new[] { clods[2], clods[3] };
                clodUVs = true;
            }
        }
        catch (Exception problem)
        {
            LeviathanRuntime.Warning("Leviathan dirt: the clods couldn't be rebuilt with UVs (" + problem.Message + "); surfaces match by colour only");
        }
        // false only when no mesh renderer kept any usable mesh.
        return meshes.Values.Any(m => m.Length > 0);
    }

    // the path of a renderer below the dirt's root, as the meshes are keyed
    private static string PathIn(Transform root, Transform t) =>
        t == root ? "" : t.parent == root ? t.name : PathIn(root, t.parent) + "/" + t.name;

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

    // the dust layer's material: the lit dust when there is one; else the prefab's own dust material moved to the game's loaded copy of its
    // shader, when the game draws a transparent material with it; else a copy of the vanilla worm's smoke. Our soft round texture on each
    private static string DustMaterial(Material ours, Material smoke, out Material found)
    {
        found = null;

        // 1. the lit dust
        if (lit != null)
        {
            found = new Material(lit) { name = "BestiaryRedux Leviathan dust" };
            dustColour = "_BaseColor";
            dustAdditive = false;
            unlitDust = false;
            return "on: the lit dust (above)";
        }
        // from here the dust counts as unlit, so UpdateDaylight reads the sun, even when no dust
        // material is found below.
        unlitDust = true;
        var prepared = LeviathanRuntime.Assets.BundleAsset<Texture2D>(DustTextureName);
        if (ours == null || prepared == null)
            return "off: " + (ours == null ? "the prefab has no Dust layer" : DustTextureName + " isn't in the bundle");
        var failures = new List<string>();
        // a loaded shader with the same name that isn't the bundle's own object is the game's
        // compiled one.
        var shader = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == ours.shader.name && s != ours.shader);
        // a game material drawing with that shader and the transparent keyword shows that the
        // transparent variant is in the game.
        var wouldWork = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m =>
            m != null && m != ours && m.shader != null && m.shader.name == ours.shader.name && !m.name.StartsWith("BestiaryRedux") && m.renderQueue >= 2501 && m.IsKeywordEnabled(Transparent));
        if (shader == null)
            failures.Add("the game's " + ours.shader.name + " shader isn't loaded");
        else if (wouldWork == null)
            failures.Add("no game material uses " + ours.shader.name + " with transparency (that shader variant may not be in the game)");
        else
        {
            var tinted = new Material(ours) { name = "BestiaryRedux Leviathan dust" };

            // 2. the game's compiled shader instead of the bundle's, keeping our queue, keywords and passes; the texture goes in after the swap
            Swap(tinted, shader);
            var texture = SetTexture(tinted, prepared);
            if (texture == null)
                failures.Add("no colour-texture property on " + shader.name);
            else if (tinted.renderQueue < 2501 || !tinted.IsKeywordEnabled(Transparent))
                failures.Add("our material isn't transparent after the swap (queue " + tinted.renderQueue + ")");
            else if (Usable(tinted, null, "the dust layer's") == null)
                failures.Add("our material on the game's " + shader.name + " can't draw");
            else
            {
                found = tinted;
                dustColour = Colour(tinted);
                return $"on: our transparent material on the game's {shader.name} (queue {tinted.renderQueue}, {Transparent} on), the soft round texture on {texture}; alpha should work: the game draws \"{wouldWork.name}\" with the same transparent shader";
            }
        }
        if (smoke == null)
            failures.Add("the vanilla worm's transparent smoke material wasn't found");
        else
        {
            var copy = new Material(smoke) { name = "BestiaryRedux Leviathan dust (vanilla)" };
            var texture = SetTexture(copy, prepared);
            if (texture == null)
                failures.Add("the vanilla smoke material's shader " + smoke.shader.name + " has no colour-texture property we know");
            else if (Usable(copy, null, "the dust layer's") == null)
                failures.Add("the copy of the vanilla smoke can't draw");
            else
            {
                found = copy;
                dustColour = Colour(copy);

                // 3. the vanilla smoke draws additively: it can only brighten, so its tint carries the opacity in the colour
                dustAdditive = true;
                return $"on: a copy of the vanilla worm's smoke material \"{smoke.name}\" ({smoke.shader.name}, queue {copy.renderQueue}), the soft round texture on {texture}{(dustColour != null ? ", tinted by " + dustColour : ", its own colour")}";
            }
        }
        return "off for this session (" + string.Join("; ", failures) + "): only the clods are drawn";
    }

    // a material moved to another shader, keeping its queue, its keywords and the listed passes' switches
    private static void Swap(Material m, Shader shader)
    {
        // queue, keywords and the listed passes' switches are saved before the shader changes and
        // written back after, so the new shader's defaults don't replace them.
        var queue = m.renderQueue;
        var keywords = m.shaderKeywords;
        var enabled = Passes.ToDictionary(p => p, p => m.GetShaderPassEnabled(p));
        m.shader = shader;
        m.renderQueue = queue;
        m.shaderKeywords = keywords;
        foreach (var pass in enabled.Select(p => (p.Key, p.Value))) m.SetShaderPassEnabled(pass.Key, pass.Value);
    }

    // our texture on the first texture property of the material's shader that takes it: the known colour-map names first, then any texture
    // property whose name suggests a colour map
    private static string SetTexture(Material m, Texture texture)
    {
        var shader = m.shader;
        // first the known names the shader has, in TextureNames' order. Then any other texture
        // property whose lower-cased name contains one of the words, e.g. "_MainTexture" through
        // "main".
        var names = TextureNames.Where(m.HasProperty).ToList();
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            var name = shader.GetPropertyName(i);
            if (shader.GetPropertyType(i) == ShaderPropertyType.Texture && !names.Contains(name)
                && new[] { "color", "main", "base", "albedo", "tex" }.Any(w => name.ToLowerInvariant().Contains(w)))
                names.Add(name);
        }
        foreach (var name in names)
        {
            var index = shader.FindPropertyIndex(name);
            if (index < 0 || shader.GetPropertyType(index) != ShaderPropertyType.Texture) continue;
            m.SetTexture(name, texture);
            // the first property that reads the texture back wins; its name is returned, or null
            // when none took it.
            if (m.GetTexture(name) == texture) return name;
        }
        return null;
    }

    /// <summary>
    /// the first colour property present, in this order: _UnlitColor comes before _BaseColor.
    /// </summary>
    private static string Colour(Material m) => new[] { "_UnlitColor", "_BaseColor", "_Color", "_TintColor" }.FirstOrDefault(m.HasProperty);

    // loads once, follows the level (its surfaces cleared on a change) and the daylight, and rebuilds the pool of bursts and the skim
    // when any of them is gone
    private static bool Ready()
    {
        if (!tried) Load();
        if (prefab == null || sand == null || dark == null) return false;

        // the surfaces belong to the level they were read on
        if (Time.time >= nextLevelCheck)
        {
            // the level is checked once a second. On a change the surfaces go, the brightest sun
            // is forgotten, and the lights are searched again at once.
            nextLevelCheck = Time.time + 1f;
            var level = LeviathanRuntime.World.LevelKey;
            if (level != surfacesLevel)
            {
                // the first level has no surfaces to clear.
                if (surfacesLevel != null) ClearSurfaces();
                surfacesLevel = level;
                brightestSun = 0f;
                nextSuns = 0f;
            }
        }
        UpdateDaylight();
        // Unity's null check also catches a destroyed root, skim or pool entry.
        if (root != null && skim != null && pool.All(p => p != null)) return true;
        // every copy, the streams included, is a child of root, so destroying it takes them along;
        // ClearSurfaces below drops the references.
        if (root != null) Object.Destroy(root);
        root = new GameObject("BestiaryRedux LeviathanDirt");
        pool.Clear();
        for (var i = 0; i < PoolSize; i++) pool.Add(Copy($"Burst {i}"));
        skim = Copy("Skim");
        // the skim emits only through Emit in Skim, so the bursts Apply sets on it never play.
        ByHand(skim);
        foreach (var renderer in skim.GetComponentsInChildren<ParticleSystemRenderer>(true))
            Shadows(renderer, false);
        ClearSurfaces();
        return true;
    }

    // a copy whose particles are emitted by hand: the emission of all its systems off
    private static void ByHand(ParticleSystem copy)
    {
        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            var emission = ps.emission;
            emission.enabled = false;
        }
    }

    private static void Cap(ParticleSystem ps, int max)
    {
        if (ps == null) return;
        var main = ps.main;
        main.maxParticles = max;
    }

    // a copy of the dirt with our materials and meshes on it, its optional layers inactive
    private static ParticleSystem Copy(string name)
    {
        var copy = Object.Instantiate(prefab, root.transform);
        copy.name = name;
        var sandRenderer = copy.GetComponent<ParticleSystemRenderer>();
        sandRenderer.sharedMaterials = new[] { sand };
        sandRenderer.trailMaterial = sand;
        var darkChild = copy.transform.Find(DarkName);
        if (darkChild != null)
        {
            var darkRenderer = darkChild.GetComponent<ParticleSystemRenderer>();
            darkRenderer.sharedMaterials = new[] { dark };
            darkRenderer.trailMaterial = dark;
        }

        // the clod meshes checked at load (or rebuilt with UVs) on every renderer that has them
        foreach (var renderer in copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
            if (meshes.TryGetValue(PathIn(copy.transform, renderer.transform), out var store))
            {
                renderer.SetMeshes(store);
                // a renderer whose path kept no usable mesh is switched off.
                renderer.enabled = store.Length != 0;
                renderer.enableGPUInstancing = true;
            }
        foreach (var (child, material) in new[] { ("Dust", dust), (CloudsName, cloud), (RingName, ring) })
        {
            var layer = copy.transform.Find(child);
            if (layer == null) continue;
            var renderer = layer.GetComponent<ParticleSystemRenderer>();
            // a layer without its material is switched off.
            if (material != null) renderer.sharedMaterial = material;
            else renderer.enabled = false;
            // maxParticleSize is a share of the screen, so a cloud stays within 12 % of it.
            if (child == CloudsName) renderer.maxParticleSize = CloudMaxScreen;

            if (lit != null)
            {
                // a normalDirection of 0 gives the lit billboards normals pointing out from their
                // centre, rather than all facing the camera.
                if (child == "Dust" || child == RingName) renderer.normalDirection = 0f;
            }
            // the optional layers start inactive; Apply switches them on for each effect.
            layer.gameObject.SetActive(false);
        }
        // Guard runs after the materials are set, so no enabled layer keeps one that can't draw.
        Guard(copy.GetComponent<ParticleSystem>());
        return copy.GetComponent<ParticleSystem>();
    }

    private static ParticleSystem Dust(ParticleSystem clods) => Child(clods, "Dust");
    private static ParticleSystem Dark(ParticleSystem clods) => Child(clods, DarkName);

    private static ParticleSystem Child(ParticleSystem clods, string name)
    {
        var child = clods.transform.Find(name);
        return child != null ? child.GetComponent<ParticleSystem>() : null;
    }

    private static bool DustOn => dust != null && LeviathanTuning.DirtDust.Enabled && LeviathanTuning.DirtDustAmount.Current > 0f;

    // a burst further from the camera than MaxDistance is skipped
    private static bool Near(Vector3 at)
    {
        var camera = LeviathanRuntime.World.ActiveCamera;
        return camera == null || Vector3.Distance(camera.transform.position, at) < MaxDistance;
    }

    /// <summary>
    /// max is raised to min, so a min above the max gives a constant.
    /// </summary>
    private static ParticleSystem.MinMaxCurve Between(float min, float max) =>
        new ParticleSystem.MinMaxCurve(min, Mathf.Max(min, max));

    // the shape, the gravity as a world force, and the bursts: the first at once with the start count, the later ones at their own times with a range
    private static void Common(ParticleSystem ps, float radius, float gravity, float first, float laterMin, float laterMax)
    {
        var shape = ps.shape;
        shape.angle = LeviathanTuning.DirtAngle.Current;
        // the radius never goes below 0.01.
        shape.radius = Mathf.Max(0.01f, radius);
        var force = ps.forceOverLifetime;
        force.enabled = true;
        // in world space the gravity stays downward when Burst turns the copy to a normal.
        force.space = ParticleSystemSimulationSpace.World;
        force.x = new ParticleSystem.MinMaxCurve(0f);
        force.y = new ParticleSystem.MinMaxCurve(gravity);
        force.z = new ParticleSystem.MinMaxCurve(0f);

        var emission = ps.emission;
        var n = emission.burstCount;
        // burst 0 is placed at time 0 with the first count. Later bursts keep the prefab's times
        // and only get new counts. A system with no bursts gets none.
        if (n >= 1) emission.SetBurst(0, new ParticleSystem.Burst(0f, new ParticleSystem.MinMaxCurve(Mathf.Round(first))));
        for (var i = 1; i < n; i++)
        {
            var b = emission.GetBurst(i);
            emission.SetBurst(i, new ParticleSystem.Burst(b.time, Between(Mathf.Round(laterMin), Mathf.Round(laterMax))));
        }
    }

    private static bool CloudsOn => cloud != null && LeviathanTuning.Clouds.Enabled;

    // the ring only comes when asked for and with a count
    private static bool RingOn => ring != null && LeviathanTuning.Ring.Enabled && LeviathanTuning.RingCount.Current > 0f;

    // the panel's overall scales
    private static float Lengths => LeviathanTuning.ParticleScale.Current;
    private static float Amount => LeviathanTuning.ParticleAmount.Current;
    private static float Size => LeviathanTuning.ParticleSize.Current;
    private static float Life => LeviathanTuning.ParticleLifetime.Current;
    private static float Opacity => LeviathanTuning.ParticleOpacity.Current;

    // one effect at a scale: lengths grow with the square root of the scale, counts with the scale; the surface's materials swapped in
    private static void Apply(ParticleSystem clods, float scale, bool withRing, Surface surface, bool withClouds = true)
    {
        // e.g. a scale of 4 gives speeds, sizes and radii × 2 and counts × 4.
        var len = Mathf.Sqrt(scale) * Lengths;
        Use(clods, surface);
        var darkChild = Dark(clods);

        // with a dark child each half of the clods
        var clodScale = scale * (darkChild != null ? 0.5f : 1f);
        // with a dark child each system gets half the count, so the total still follows the scale.
        Clods(clods, clodScale, len);
        if (darkChild != null) Clods(darkChild, clodScale, len);

        // sand and dark are shared by every copy without a surface material, so the panel's dirt
        // colours reach all of them at once.
        sand.SetColor("_BaseColor", new Color(LeviathanTuning.DirtRed.Current, LeviathanTuning.DirtGreen.Current, LeviathanTuning.DirtBlue.Current, 1f));
        dark.SetColor("_BaseColor", new Color(LeviathanTuning.DirtDarkRed.Current, LeviathanTuning.DirtDarkGreen.Current, LeviathanTuning.DirtDarkBlue.Current, 1f));
        Clouds(Child(clods, CloudsName), scale, len, surface, withClouds);
        Ring(Child(clods, RingName), withRing, len);

        var dustChild = Dust(clods);
        if (dustChild == null) return;
        // the dust layer follows the panel on every call.
        dustChild.gameObject.SetActive(DustOn);
        if (!DustOn) return;

        var amount = LeviathanTuning.DirtDustAmount.Current * scale * Amount;
        var dustMain = dustChild.main;
        // the dust flies at 30-40 % of the clods' speed and lives 80-90 % as long.
        dustMain.startSpeed = Between(LeviathanTuning.DirtSpeedMin.Current * 0.3f * len, LeviathanTuning.DirtSpeedMax.Current * 0.4f * len);
        dustMain.startSize = Between(LeviathanTuning.DirtDustSizeMin.Current * len * Size, LeviathanTuning.DirtDustSizeMax.Current * len * Size);
        dustMain.startLifetime = Between(LeviathanTuning.DirtLifeMin.Current * 0.8f * Life, LeviathanTuning.DirtLifeMax.Current * 0.9f * Life);
        Common(dustChild, LeviathanTuning.DirtRadius.Current * len, LeviathanTuning.DirtDustGravity.Current * Lengths, LeviathanTuning.DirtFirst.Current * amount, LeviathanTuning.DirtLaterMin.Current * amount, Mathf.Max(LeviathanTuning.DirtLaterMin.Current, LeviathanTuning.DirtLaterMax.Current) * amount);

        // the dust in the dirt's colour, dimmed with the daylight when it's unlit, at the panel's opacity
        var shade = unlitDust ? Daylight : 1f;
        if (dustColour != null)
        {
            // the dust material is shared by every copy, and the opacity never goes above 1.
            dust.SetColor(dustColour, new Color(LeviathanTuning.DirtRed.Current * shade, LeviathanTuning.DirtGreen.Current * shade, LeviathanTuning.DirtBlue.Current * shade, Mathf.Min(1f, LeviathanTuning.DirtAlpha.Current * Opacity)));
        }
    }

    // the small clouds: emitted for a share of the effect's time, tinted for the surface
    private static void Clouds(ParticleSystem ps, float scale, float len, Surface surface, bool on = true)
    {
        if (ps == null) return;
        ps.gameObject.SetActive(CloudsOn && on);
        if (!CloudsOn) return;

        var main = ps.main;
        main.startSpeed = Between(LeviathanTuning.CloudSpeedMin.Current * len, LeviathanTuning.CloudSpeedMax.Current * len);
        main.startSize = Between(LeviathanTuning.CloudSizeMin.Current * len * Size, LeviathanTuning.CloudSizeMax.Current * len * Size);
        main.startLifetime = Between(LeviathanTuning.CloudLifeMin.Current * Life, LeviathanTuning.CloudLifeMax.Current * Life);
        // the clouds keep only the first burst's count; any later burst gets 0.
        Common(ps, LeviathanTuning.CloudRadius.Current * len, LeviathanTuning.CloudGravity.Current * Lengths, LeviathanTuning.CloudFirst.Current * scale * Amount, 0f, 0f);
        // the rate curve runs over the system's duration as 0 to 1. CloudTime / 3 is the share
        // spent emitting: e.g. 1.5 gives the first half, after which the rate drops to 0 within
        // 0.005. The clamp keeps the keys in order within 0 to 1.
        var fade = Mathf.Clamp(LeviathanTuning.CloudTime.Current / CloudSpan, 0.01f, 0.99f);
        var emission = ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(LeviathanTuning.CloudRate.Current * scale * Amount,
            new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(fade, 1f), new Keyframe(fade + 0.005f, 0f)));
        CloudColour(surface);
    }

    // the ring: a radial velocity spreading it outwards, one burst of the ring's count
    private static void Ring(ParticleSystem ps, bool on, float len)
    {
        if (ps == null) return;
        ps.gameObject.SetActive(on && RingOn);
        if (!on || !RingOn) return;

        var speed = LeviathanTuning.RingSpeed.Current * len;
        var main = ps.main;
        // the start speed is only 2-45 % of the ring's speed; the radial velocity does most of the
        // spreading.
        main.startSpeed = Between(speed * 0.02f, speed * 0.45f);
        main.startSize = Between(LeviathanTuning.RingSizeMin.Current * len * Size, LeviathanTuning.RingSizeMax.Current * len * Size);
        main.startLifetime = LeviathanTuning.RingLife.Current * Life;
        var shape = ps.shape;
        shape.radius = Mathf.Max(0.01f, LeviathanTuning.RingRadius.Current * len);
        var velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.radial = new ParticleSystem.MinMaxCurve(speed);
        var emission = ps.emission;
        if (emission.burstCount >= 1) emission.SetBurst(0, new ParticleSystem.Burst(0f, new ParticleSystem.MinMaxCurve(Mathf.Round(LeviathanTuning.RingCount.Current * Amount))));

        // its own colour, modified by its brightness
        if (ringColour != null)
        {
            var brightness = LeviathanTuning.RingBrightness.Current;
            var shade = Daylight;
            // when lit, the brightness scales the opacity (0.3 × 2 gives 0.6, at most 1) and the
            // scene's light does the rest. When unlit, the brightness and the daylight scale the
            // colour and the alpha stays as it is.
            ring.SetColor(ringColour, ringLit
                // lit: the light dust colour, its opacity scaled by the brightness
                ? new Color(ringBase.r, ringBase.g, ringBase.b, Mathf.Clamp01(ringBase.a * brightness))
                : new Color(ringBase.r * brightness * shade, ringBase.g * brightness * shade, ringBase.b * brightness * shade, ringBase.a));
        }
    }

    // the clods' own settings
    private static void Clods(ParticleSystem ps, float countScale, float len)
    {
        countScale *= Amount;
        var main = ps.main;
        main.startSpeed = Between(LeviathanTuning.DirtSpeedMin.Current * len, LeviathanTuning.DirtSpeedMax.Current * len);
        main.startSize = Between(LeviathanTuning.DirtSizeMin.Current * len * Size, LeviathanTuning.DirtSizeMax.Current * len * Size);
        main.startLifetime = Between(LeviathanTuning.DirtLifeMin.Current * Life, LeviathanTuning.DirtLifeMax.Current * Life);
        Common(ps, LeviathanTuning.DirtRadius.Current * len, LeviathanTuning.DirtGravity.Current * Lengths, LeviathanTuning.DirtFirst.Current * countScale, LeviathanTuning.DirtLaterMin.Current * countScale, Mathf.Max(LeviathanTuning.DirtLaterMin.Current, LeviathanTuning.DirtLaterMax.Current) * countScale);

        // the clods bounce off the world; the mask is the level's ground, re-set while the world is ready
        var collision = ps.collision;
        collision.enabled = LeviathanTuning.ClodBounce.Enabled;
        if (collision.enabled)
        {
            collision.type = ParticleSystemCollisionType.World;
            collision.mode = ParticleSystemCollisionMode.Collision3D;
            // each hit takes 20 % off the speed, rebounds at 0.6 and costs 6 % of the lifetime.
            collision.dampen = new ParticleSystem.MinMaxCurve(0.2f);
            collision.bounce = new ParticleSystem.MinMaxCurve(0.6f);
            collision.lifetimeLoss = new ParticleSystem.MinMaxCurve(0.06f);
            collision.quality = ParticleSystemCollisionQuality.Low;
            // the mask is written only while the world is ready; until then the collision keeps
            // the mask it had.
            if (LeviathanRuntime.World.Ready)
                collision.collidesWith = LeviathanRuntime.World.GroundMask;
        }

        // a random spin around every axis, off at 0
        var spin = LeviathanTuning.DirtSpin.Current * Mathf.Deg2Rad;
        // the panel's degrees become radians for the rotation curves. Each particle gets a random
        // rate within ±spin on every axis.
        var rotation = ps.rotationOverLifetime;
        rotation.enabled = spin > 0f;
        rotation.separateAxes = true;
        rotation.x = new ParticleSystem.MinMaxCurve(-spin, spin);
        rotation.y = new ParticleSystem.MinMaxCurve(-spin, spin);
        rotation.z = new ParticleSystem.MinMaxCurve(-spin, spin);

        var trails = ps.trails;
        trails.enabled = LeviathanTuning.DirtTrails.Enabled;
    }

    // a burst from the pool: the clods, the clouds and the ring for the surface under it, turned to the normal when one is given
    internal static void Burst(Vector3 at, float scale = 1f, bool withRing = true, bool withClouds = true,
        Vector3? normal = null)
    {
        if (!LeviathanTuning.AttackParticles.Enabled || scale <= 0f || !Near(at) || !Ready()) return;
        // round robin over the pool: the ninth burst reuses the first copy.
        var copy = pool[next];
        next = (next + 1) % pool.Count;
        // the reused copy stops emitting; the particles it already has are left to finish.
        copy.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        Apply(copy, scale, withRing, SurfaceUnder(at), withClouds);

        // shadows only for the mesh layers, and only where the quality asks for them
        foreach (var renderer in copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
            Shadows(renderer, CurrentQuality.BurstShadows && renderer.renderMode == ParticleSystemRenderMode.Mesh);
        // turned so the copy's up is the normal.
        copy.transform.SetPositionAndRotation(at, normal.HasValue ? Quaternion.FromToRotation(Vector3.up, normal.Value) : Quaternion.identity);
        copy.Play(true);
    }

    // the drag: clods, clouds and dust (no ring) emitted by hand from the skim at the point
    internal static void Skim(Vector3 at)
    {
        var size = LeviathanTuning.DirtSkimSize.Current;
        if (!LeviathanTuning.AttackParticles.Enabled || size <= 0f || !Near(at) || !Ready()) return;
        var surface = SurfaceUnder(at);
        Apply(skim, size, false, surface);
        skim.transform.SetPositionAndRotation(at, Quaternion.identity);

        // the clods, half of them dark when there is a dark child
        var clodCount = Mathf.RoundToInt(LeviathanTuning.DirtFirst.Current * size * Amount);
        var darkChild = Dark(skim);
        // e.g. clodCount = 7 with a dark child gives 3 dark clods and 4 sand ones.
        var darkCount = darkChild != null ? clodCount / 2 : 0;
        if (clodCount - darkCount > 0) skim.Emit(clodCount - darkCount);
        if (darkCount > 0) darkChild.Emit(darkCount);

        // the clouds
        var cloudsChild = Child(skim, CloudsName);
        var cloudCount = Mathf.RoundToInt(LeviathanTuning.CloudFirst.Current * size * Amount);
        if (cloudsChild != null && CloudsOn && cloudCount > 0) cloudsChild.Emit(cloudCount);

        // and the dust
        var dustChild = Dust(skim);
        // the dust count is the clods' first count × the dust amount.
        var dustCount = Mathf.RoundToInt(LeviathanTuning.DirtFirst.Current * size * LeviathanTuning.DirtDustAmount.Current * Amount);
        if (dustChild != null && DustOn && dustCount > 0) dustChild.Emit(dustCount);
    }

    // the in-game test of the dirt: a burst 20 m in front of the local player, on the ground when there is ground, with the state of each layer;
    // when nothing shows, the reason
    internal static string Test()
    {
        var local = LeviathanRuntime.World.LocalPlayer;
        if (local == null || local.Camera == null) return "Test burst: no local player";
        if (!LeviathanTuning.AttackParticles.Enabled) return "Test burst: \"Attack particles\" is off";
        if (!Ready()) return "Test burst: no dirt effect (" + Problem + ")";

        var view = local.Camera.transform.forward;
        view.y = 0f;
        // the view is flattened to the ground. Looking straight up or down leaves no direction, so
        // the player's facing is used instead.
        var dir = view.sqrMagnitude > 0.0001f ? view.normalized : local.Forward;
        var at = local.Position + dir * 20f;
        // the ray starts 30 m above and runs 80 m down, finding ground up to 50 m below the point.
        if (Physics.Raycast(at + Vector3.up * 30f, Vector3.down, out var hit, 80f, LeviathanRuntime.World.GroundMask, QueryTriggerInteraction.Ignore))
            at = hit.point;

        Burst(at);
        return "Test burst 20 m in front of you, on " + SurfaceUnder(at).Name + ". Clods: on. "
            + "Clouds: " + LayerState(cloud, LeviathanTuning.Clouds, CloudState) + ". "
            + "Ring: " + LayerState(ring, LeviathanTuning.Ring, RingState) + ". "
            + "Dust layer: " + LayerState(dust, LeviathanTuning.DirtDust, DustState);
    }

    /// <summary>
    /// the panel's level is rounded and clamped to 0-2: Low, Medium, High.
    /// </summary>
    internal static LeviathanDirt.Quality CurrentQuality => Qualities[Mathf.Clamp(Mathf.RoundToInt(LeviathanTuning.DebrisQuality.Current), 0, Qualities.Length - 1)];

    // how much of a spray is emitted at a distance: all of it up to the quality's near distance, thinning to a fifth at its far one, none beyond
    internal static float Strength(float distance)
    {
        var quality = CurrentQuality;
        if (distance >= quality.Far) return 0f;
        if (distance <= quality.Near) return 1f;
        // e.g. with Near at 50 m and Far at 100 m: full strength at 50, 0.6 at 75, just over 0.2
        // short of 100, and 0 from 100 on.
        return Mathf.Lerp(1f, 0.2f, (distance - quality.Near) / (quality.Far - quality.Near));
    }

    /// <summary>
    /// the default surface never counts toward MaxSurfaces.
    /// </summary>
    internal static int SurfaceCount => surfaces.Values.Count(s => !s.IsDefault);

    private static int TrailCap => TrailCaps[Mathf.Clamp(Mathf.RoundToInt(LeviathanTuning.DebrisQuality.Current), 0, TrailCaps.Length - 1)];

    private static bool TrailOn => dust != null && LeviathanTuning.TrailOn.Enabled && LeviathanTuning.TrailAmount.Current > 0f;

    internal static bool StreamWanted => LeviathanTuning.AttackParticles.Enabled && LeviathanTuning.Continuous.Enabled;

    private static int Mask => LeviathanRuntime.World.GroundMask;

    internal static long Now => Stopwatch.GetTimestamp();

    // the time spent on the debris, by kind, and the worst frame
    internal static void Spent(Cost kind, long since)
    {
        var elapsed = Stopwatch.GetTimestamp() - since;
        // firstFrame marks where the report's frame count starts.
        if (firstFrame < 0) firstFrame = Time.frameCount;
        // on a new frame, the last frame's total goes into the worst one before the counter starts
        // over.
        if (spentFrame != Time.frameCount)
        {
            worstFrame = Math.Max(worstFrame, frameSpent);
            frameSpent = 0L;
            spentFrame = Time.frameCount;
        }
        spent[(int)kind] += elapsed;
        frameSpent += elapsed;
    }

    /// <summary>
    /// e.g. 10,000 ticks at a frequency of 10,000,000 a second give 1 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    // a report of the debris' cost and counts, at most every 9 s; the counters start over after it
    internal static string CostReport()
    {
        // a report at most every 9 s, the first call at once; null otherwise.
        if (lastCostReport >= 0f && Time.time - lastCostReport < 9f) return null;
        lastCostReport = Time.time;
        // the current frame's total counts toward the worst frame before the reset.
        worstFrame = Math.Max(worstFrame, frameSpent);
        // at least 1 frame once anything was spent, so the averages never divide by zero.
        var frames = firstFrame < 0 ? 0 : Math.Max(1, Time.frameCount - firstFrame);
        string Mean(long ticks) => frames <= 0 ? "0" : string.Format("{0:0.000}", Ms(ticks) / frames);
        var total = spent.Sum();
        var report = string.Format("debris cost per frame (every worm, {0} frames, quality {1}): {2} ms on average (scan {3}, emission {4}, surfaces {5}), worst frame {6:0.00} ms; ",
                frames, CurrentQuality.Name, Mean(total), Mean(spent[0]), Mean(spent[1]), Mean(spent[2]), Ms(worstFrame))
            + string.Format("live {0} near clods + {1} far clods (of {2}), {3}/{4} clouds, {5}/{6} dirt trail puffs; emitted {7} near clods, {8} far clods, {9} clouds, {10} dirt trail puffs; ",
                liveClods, liveFar, CurrentQuality.Clods, liveClouds, CurrentQuality.Clouds, liveTrail, TrailCap, EmittedClods, EmittedFar, EmittedClouds, EmittedTrail)
            + string.Format("draw estimate: {0} particle renderers drawing, ~{1:0.0}k clod vertices, {2} billboards, GPU instancing {3}, no shadows; ",
                drawing, (liveClods * ClodVertices + liveFar * FarVertices) / 1000f, liveClouds, Instancing())
            + string.Format("{0}/{1} surfaces cached ({2} materials, {3} waiting); ", SurfaceCount, MaxSurfaces, SurfaceCount * 4, toBuild.Count)
            + string.Format("caps reached (a spray wanted more): dust {0}, clods {1}, clouds {2}; the frame's budget ({3}) ran out {4} times; {5} sprays beyond the max distance ({6:0} m)",
                CapTrail, CapClods, CapClouds, CurrentQuality.PerFrame, BudgetHits, FarSkipped, CurrentQuality.Far);
        if (CapTrail + CapClods + CapClouds + BudgetHits > 0)
            LeviathanRuntime.Debug(string.Format("Leviathan dirt: caps were reached in the last 10 s (dust {0}, clods {1}, clouds {2}, budget {3}): raise Debris quality or lower the amounts if debris looks thin", CapTrail, CapClods, CapClouds, BudgetHits));
        CapTrail = CapClods = CapClouds = BudgetHits = FarSkipped = 0;
        for (var i = 0; i < spent.Length; i++) spent[i] = 0L;
        worstFrame = frameSpent = 0L;
        firstFrame = Time.frameCount;
        EmittedClods = EmittedFar = EmittedClouds = EmittedTrail = 0;
        return report;
    }

    private static string Instancing()
    {
        var stream = AllSurfaces.Select(s => s.Stream).FirstOrDefault(p => p != null);
        return stream == null ? "not checked yet" : InstancingOf(stream.GetComponent<ParticleSystemRenderer>());
    }

    // whether the renderer's shader allows mesh instancing, read from Unity's own property when it has one
    private static string InstancingOf(ParticleSystemRenderer r)
    {
        // the property is read by reflection, public or not. When it is missing or its getter
        // throws, the result is "can't be read".
        var property = typeof(ParticleSystemRenderer).GetProperty("supportsMeshInstancing", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        object value = null;
        try
        {
            value = property?.GetValue(r);
        }
        catch (Exception)
        {
        }
        if (!(value is bool supported)) return "asked for (whether the shader allows it can't be read)";
        return supported ? "on" : "asked for, but the clods' shader can't (drawn without it)";
    }

    // the surface below a point, the default dirt when surfaces aren't matched or nothing is hit
    internal static Surface SurfaceUnder(Vector3 at)
    {
        if (!LeviathanTuning.MatchSurface.Enabled || !LeviathanRuntime.World.Ready) return defaultSurface;
        var started = Now;
        // the ray starts 20 m above and runs 60 m down, finding ground up to 40 m below the point;
        // triggers are ignored.
        var surface = Physics.Raycast(at + Vector3.up * 20f, Vector3.down, out var hit, 60f, Mask, QueryTriggerInteraction.Ignore) ? Lookup(hit) : defaultSurface;
        Spent(Cost.Surface, started);
        return surface;
    }

    internal static Surface SurfaceOf(RaycastHit hit)
    {
        if (!LeviathanTuning.MatchSurface.Enabled) return defaultSurface;
        var started = Now;
        var surface = Lookup(hit);
        Spent(Cost.Surface, started);
        return surface;
    }

    // the surface of a hit: a terrain's layer, or the material of the collider's renderer, cached per collider
    private static Surface Lookup(RaycastHit hit)
    {
        // Ready loads the dirt on first use and clears these caches when the level changes
        // (checked once a second).
        if (hit.collider == null || !Ready()) return defaultSurface;
        // a terrain isn't cached by collider, since its layer changes with the point.
        if (hit.collider is TerrainCollider terrain) return TerrainSurface(terrain, hit.point);
        var id = hit.collider.GetInstanceID();
        if (byCollider.TryGetValue(id, out var known)) return known;
        var renderer = hit.collider.GetComponent<Renderer>();
        if (renderer == null) renderer = hit.collider.GetComponentInParent<Renderer>();
        if (renderer == null) renderer = hit.collider.GetComponentInChildren<Renderer>();
        var material = renderer != null ? renderer.sharedMaterial : null;
        // keyed by the material's id, so every collider with the same shared material uses one
        // surface.
        var surface = material == null ? defaultSurface : Find(material.GetInstanceID(), () =>
        {
            var map = new[] { "_BaseColorMap", "_MainTex", "_BaseMap", "_BaseColorMap0" }.FirstOrDefault(n => material.HasProperty(n) && material.GetTexture(n) != null);
            var colour = new[] { "_BaseColor", "_Color", "_BaseColor0" }.FirstOrDefault(material.HasProperty);
            return new Surface
            {
                Name = "\"" + material.name + "\" (tag " + hit.collider.tag + ", layer " + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")",
                Texture = map != null ? material.GetTexture(map) : null,
                Tint = colour != null ? material.GetColor(colour) : (Color?)null,
                Source = material
            };
        });
        // the collider keeps whatever it resolved to, the default dirt included, until the caches
        // are cleared.
        byCollider[id] = surface;
        return surface;
    }

    // a terrain's surface: its strongest layer at the point (the map of strongest layers read once per terrain), tinted by the layer's remap
    private static Surface TerrainSurface(TerrainCollider collider, Vector3 at)
    {
        var data = collider.terrainData;
        var terrain = collider.GetComponent<Terrain>();
        if (data == null || data.terrainLayers == null || data.terrainLayers.Length == 0) return defaultSurface;
        var id = collider.GetInstanceID();
        if (!terrainMaps.TryGetValue(id, out var map))
        {
            map = null;
            try
            {
                var width = data.alphamapWidth;
                var height = data.alphamapHeight;
                var layers = data.alphamapLayers;
                var alphas = data.GetAlphamaps(0, 0, width, height);
                var strongest = new byte[width * height];
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        // layer 0 wins ties, because a later layer must be strictly stronger to
                        // take over.
                        var best = 0;
                        for (var l = 1; l < layers; l++)
                            if (alphas[y, x, l] > alphas[y, x, best]) best = l;
                        // an index above 255 is stored as 255.
                        strongest[y * width + x] = (byte)Mathf.Min(best, 255);
                    }
                map = (strongest, width, height);
            }
            catch (Exception problem)
            {
                LeviathanRuntime.Debug("Leviathan dirt: a terrain's layers couldn't be read (" + problem.Message + "); its first layer is used");
            }
            // a failed read is cached too, as null, so it isn't tried again for this terrain; the
            // first layer is used instead.
            terrainMaps[id] = map;
        }
        var index = 0;
        if (map.HasValue && map.Value.Item1 != null && terrain != null)
        {
            var (strongest, width, height) = map.Value;
            var local = at - terrain.transform.position;
            // the point is placed on the map by its share of the terrain's size and clamped to the
            // edge. E.g. 250 m into a 1000 m terrain with a 512-wide map gives column 128.
            var x = Mathf.Clamp((int)(local.x / data.size.x * width), 0, width - 1);
            var z = Mathf.Clamp((int)(local.z / data.size.z * height), 0, height - 1);
            index = strongest[z * width + x];
        }
        var layer = data.terrainLayers[Mathf.Clamp(index, 0, data.terrainLayers.Length - 1)];
        if (layer == null) return defaultSurface;
        var remap = layer.diffuseRemapMax;
        // the layer's remap maximum is the tint when any of its channels is above 0; otherwise the
        // tint is white.
        var tint = remap.x > 0f || remap.y > 0f || remap.z > 0f
            ? new Color(Mathf.Clamp01(remap.x), Mathf.Clamp01(remap.y), Mathf.Clamp01(remap.z), 1f)
            : Color.white;
        // the key packs the collider's id with the layer index (at most 255, as it is stored in a
        // byte), so each layer of a terrain is its own surface. E.g. layer 3 of collider 1000
        // gives 256003.
        return Find((long)id << 8 | (uint)index, () => new Surface
        {
            Name = "the terrain layer \"" + layer.name + "\"",
            Texture = layer.diffuseTexture,
            Tint = tint
        });
    }

    // a cached surface, or a new one queued for building while there is room for it
    private static Surface Find(long key, Func<Surface> make)
    {
        if (surfaces.TryGetValue(key, out var surface)) return surface;
        // only non-default surfaces count toward the limit. The note is logged once per level,
        // because fullLogged is reset with the caches.
        if (SurfaceCount >= MaxSurfaces)
        {
            if (!fullLogged)
            {
                fullLogged = true;
                LeviathanRuntime.Debug(string.Format("Leviathan dirt: {0} surfaces are already cached; any other surface uses the default dirt on this level", MaxSurfaces));
            }
            return defaultSurface;
        }
        surface = make();
        surfaces[key] = surface;
        // surfaces are built one a frame in NewFrame. Until then a surface's materials are null,
        // and Use falls back to sand, dark, the cloud and the default trail.
        toBuild.Enqueue(surface);
        return surface;
    }

    // one queued surface built a frame
    private static void BuildNext()
    {
        // at most one surface is built a frame, however many calls come in it.
        if (toBuild.Count == 0 || buildFrame == Time.frameCount) return;
        buildFrame = Time.frameCount;
        var started = Now;
        Build(toBuild.Dequeue());
        Spent(Cost.Surface, started);
    }

    // a surface's materials: the clods with its texture when the clods have UVs, else its average colour; its clouds and dirt trail in that colour
    private static void Build(Surface s)
    {
        s.Built = true;
        // -1 marks the surface's stream as not yet set up with the materials built here.
        s.AppliedVersion = -1;
        var texture = s.Texture;
        var tint = s.Tint ?? Color.white;
        var average = texture != null ? Average(texture) : null;
        // the texture's average times the tint, e.g. an average of (0.5, 0.4, 0.3) × a tint of (1,
        // 1, 0.8) gives (0.5, 0.4, 0.24). When the texture couldn't be read this is the tint
        // alone, or null when there is no tint either.
        var flat = average.HasValue ? Times(average.Value, tint) : s.Tint;
        s.Flat = flat;
        // the texture goes on the clods only when it is a Texture2D and the clods were rebuilt
        // with UVs.
        var mapped = texture is Texture2D && clodUVs;
        if (!mapped && !flat.HasValue)
        {
            LeviathanRuntime.Debug("Leviathan dirt: surface " + s.Name + ": nothing usable (no colour, its texture couldn't be read): the default dirt");
            return;
        }
        var colour = mapped ? tint : flat.Value;
        s.Clods = Clod(sand, s.Name, mapped ? texture : null, colour, s.Source);
        // the dark clods get 60 % of the colour. Their alpha doesn't matter, as Clod sets it to 1.
        s.DarkClods = Clod(dark, s.Name + ", dark", mapped ? texture : null, colour * 0.6f, s.Source);
        if (cloud != null && flat.HasValue)
        {
            // the shared cloud is the fallback. When it comes back, the surface keeps none of its
            // own, so tinting the surface's cloud or clearing the surfaces never touches the
            // shared one.
            s.Cloud = Usable(new Material(cloud) { name = "BestiaryRedux Leviathan cloud (" + s.Name + ")" }, cloud, "a surface's cloud");
            if (s.Cloud == cloud) s.Cloud = null;
            s.CloudColour = flat.Value;
        }
        if (dust != null && flat.HasValue)
        {
            s.Trail = Usable(new Material(dust) { name = "BestiaryRedux Leviathan dirt trail (" + s.Name + ")" }, null, "a surface's dirt trail");
            s.TrailColour = flat.Value;
        }
        var clods = mapped
            ? string.Format("its texture \"{0}\" × its colour ({1:0.00}, {2:0.00}, {3:0.00})", texture.name, tint.r, tint.g, tint.b)
            : string.Format("the colour ({0:0.00}, {1:0.00}, {2:0.00}) ({3}{4})", colour.r, colour.g, colour.b, average.HasValue ? "its texture's average × its colour" : "its base colour", texture != null && !clodUVs ? "; the clods have no UVs" : "");
        var clouds = s.Cloud != null ? string.Format("clouds ({0:0.00}, {1:0.00}, {2:0.00})", s.CloudColour.r, s.CloudColour.g, s.CloudColour.b) : "the default clouds";
        LeviathanRuntime.Debug(string.Format("Leviathan dirt: surface {0}: clods with {1}; {2} ({3} of {4} surfaces cached)", s.Name, clods, clouds, SurfaceCount, MaxSurfaces));
        // once built, the surface keeps no reference to the level's texture or material.
        s.Texture = null;
        s.Source = null;
    }

    private static Color Times(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, 1f);

    // a surface's clods: a copy of the template with the surface's texture and colour, its metallic and smoothness within limits
    private static Material Clod(Material template, string name, Texture texture, Color colour, Material source)
    {
        var copy = new Material(template) { name = "BestiaryRedux Leviathan clod (" + name + ")" };
        copy.enableInstancing = true;
        if (texture != null && copy.HasProperty("_BaseColorMap"))
        {
            copy.SetTexture("_BaseColorMap", texture);
            copy.SetTextureScale("_BaseColorMap", Vector2.one);
            copy.SetTextureOffset("_BaseColorMap", Vector2.zero);
        }
        copy.SetColor("_BaseColor", new Color(colour.r, colour.g, colour.b, 1f));
        if (source != null)
        {
            // the surface's metallic is held within 0 to 0.8 and its smoothness within 0.05 to
            // 0.7, each only when both materials have the property.
            if (source.HasProperty("_Metallic") && copy.HasProperty("_Metallic"))
                copy.SetFloat("_Metallic", Mathf.Clamp(source.GetFloat("_Metallic"), 0f, 0.8f));
            if (source.HasProperty("_Smoothness") && copy.HasProperty("_Smoothness"))
                copy.SetFloat("_Smoothness", Mathf.Clamp(source.GetFloat("_Smoothness"), CloudFloor, 0.7f));
        }
        // when the copy can't draw, the template itself (sand or dark) is returned.
        return Usable(copy, template, "a surface's clods");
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
            LeviathanRuntime.Warning("Leviathan dirt: " + what + " material \"" + name + "\" can't draw (" + reason + "); " + (CanDraw(fallback) ? "\"" + fallback.name + "\" is used instead" : "that layer is off") + ", never magenta");
        }
        return CanDraw(fallback) ? fallback : null;
    }

    // a surface's materials on a copy, the defaults where the surface has none
    private static void Use(ParticleSystem copy, Surface s)
    {
        // the far layer takes the surface's near clod material too. Swap skips any material that
        // is already on the renderer.
        Swap(copy, s.Clods ?? sand, true);
        var darkChild = Dark(copy);
        if (darkChild != null) Swap(darkChild, s.DarkClods ?? dark, true);
        var far = Child(copy, FarName);
        if (far != null) Swap(far, s.Clods ?? sand, true);
        var clouds = Child(copy, CloudsName);
        var cloudMaterial = s.Cloud ?? cloud;
        if (clouds != null && cloudMaterial != null) Swap(clouds, cloudMaterial, false);
        var trail = Child(copy, TrailName);
        var trailMaterial = s.Trail ?? DefaultTrail();
        if (trail != null && trailMaterial != null) Swap(trail, trailMaterial, false);
        // any layer still left with a material that can't draw is moved to sand or switched off.
        Guard(copy);
    }

    private static Material DefaultTrail()
    {
        if (defaultTrail == null && dust != null)
            defaultTrail = Usable(new Material(dust) { name = "BestiaryRedux Leviathan dirt trail (default)" }, null, "the default dirt trail");
        return defaultTrail;
    }

    // the settings and the daylight a stream was last set up for
    private static int Applied => LeviathanTuning.Version * 4096 + LightStep;

    // the dirt trail's colour: the surface's (or the dirt's) a little greyed, lightened and tinted by the panel, at its opacity
    private static void TrailColour(Surface s)
    {
        var material = s.Trail ?? DefaultTrail();
        if (material == null || dustColour == null) return;
        var colour = s.Trail != null ? s.TrailColour : new Color(LeviathanTuning.DirtRed.Current, LeviathanTuning.DirtGreen.Current, LeviathanTuning.DirtBlue.Current);
        // the grey uses weights 0.3, 0.59 and 0.11. E.g. (0.6, 0.4, 0.2) gives a grey of 0.438,
        // and after the 15 % pull about (0.58, 0.41, 0.24).
        var grey = colour.r * 0.3f + colour.g * 0.59f + colour.b * 0.11f;
        colour = Color.Lerp(colour, new Color(grey, grey, grey), 0.15f);
        // TrailLightness is a percentage of the way toward white.
        colour = Color.Lerp(colour, Color.white, LeviathanTuning.TrailLightness.Current / 100f);
        colour = new Color(Mathf.Clamp01(colour.r * LeviathanTuning.TrailTintRed.Current), Mathf.Clamp01(colour.g * LeviathanTuning.TrailTintGreen.Current), Mathf.Clamp01(colour.b * LeviathanTuning.TrailTintBlue.Current), 1f);
        var alpha = Mathf.Min(1f, LeviathanTuning.TrailOpacity.Current * Opacity);
        // only the unlit dust is dimmed by the daylight; a lit one takes the scene's light.
        var shade = unlitDust ? Daylight : 1f;
        // the additive smoke ignores alpha, so the opacity is multiplied into the colour. The
        // blended material takes it as alpha.
        material.SetColor(dustColour, dustAdditive
            ? new Color(colour.r * alpha * shade, colour.g * alpha * shade, colour.b * alpha * shade, 1f)
            : new Color(colour.r * shade, colour.g * shade, colour.b * shade, alpha));
    }

    // the dirt trail rises slowly
    private static void TrailValues(ParticleSystem trail)
    {
        var force = trail.forceOverLifetime;
        force.enabled = true;
        force.space = ParticleSystemSimulationSpace.World;
        force.x = new ParticleSystem.MinMaxCurve(0f);
        force.y = new ParticleSystem.MinMaxCurve(0.25f * Lengths);
        force.z = new ParticleSystem.MinMaxCurve(0f);
    }

    // every enabled layer of a copy with a material that can draw: the sand for mesh layers, else the layer off
    private static void Guard(ParticleSystem copy)
    {
        foreach (var renderer in copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            // only enabled renderers are checked. Mesh layers fall back to sand; billboard layers
            // have no fallback and are switched off.
            if (!renderer.enabled || CanDraw(renderer.sharedMaterial)) continue;
            var fallback = renderer.renderMode == ParticleSystemRenderMode.Mesh ? sand : null;
            var usable = Usable(renderer.sharedMaterial, fallback, "the \"" + renderer.name + "\" layer's");
            if (usable != null)
            {
                renderer.sharedMaterial = usable;
                renderer.trailMaterial = usable;
            }
            else renderer.enabled = false;
        }
    }

    private static void Swap(ParticleSystem ps, Material m, bool trail)
    {
        var renderer = ps.GetComponent<ParticleSystemRenderer>();
        if (renderer.sharedMaterial == m) return;
        renderer.sharedMaterial = m;
        if (trail) renderer.trailMaterial = m;
    }

    private static void CloudColour(Surface s)
    {
        Tint(s.Cloud ?? cloud, s.Cloud != null ? s.CloudColour : new Color(LeviathanTuning.CloudRed.Current, LeviathanTuning.CloudGreen.Current, LeviathanTuning.CloudBlue.Current), LeviathanTuning.CloudBrightness.Current);
    }

    private static void Tint(Material m, Color c, float brightness)
    {
        if (m == null) return;
        // each channel is scaled by the brightness and held between 0.05 and 1, so a cloud is
        // never fully black.
        c = new Color(Mathf.Clamp(c.r * brightness, CloudFloor, 1f), Mathf.Clamp(c.g * brightness, CloudFloor, 1f), Mathf.Clamp(c.b * brightness, CloudFloor, 1f), 1f);
        m.SetColor("_BaseColor", c);
        if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
    }

    // a texture's average colour, read from a 32 × 32 copy of it
    private static Color? Average(Texture texture)
    {
        // the texture is blitted to a small linear render texture, so a texture that can't be read
        // on the CPU still gives its colour. ReadPixels reads from the active render texture, so
        // it is set here and put back in finally.
        var previous = RenderTexture.active;
        var small = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        var read = new Texture2D(32, 32, TextureFormat.RGBA32, false, true);
        try
        {
            Graphics.Blit(texture, small);
            RenderTexture.active = small;
            read.ReadPixels(new Rect(0f, 0f, 32f, 32f), 0, 0, false);
            read.Apply(false);
            var sum = Color.black;
            var pixels = read.GetPixels();
            foreach (var pixel in pixels) sum += pixel;
            var mean = sum / pixels.Length;
            // the mean of the linear values is returned in gamma space, with alpha 1.
            return new Color(mean.r, mean.g, mean.b, 1f).gamma;
        }
        catch (Exception problem)
        {
            LeviathanRuntime.Debug("Leviathan dirt: reading a texture's colour failed: " + problem.Message);
            return null;
        }
        finally
        {
            // the active texture is restored, the temporary released and the read copy destroyed
            // on every path, a failure included.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(small);
            Object.Destroy(read);
        }
    }

    // the surfaces' own materials and every stream destroyed, the caches emptied
    private static void ClearSurfaces()
    {
        foreach (var s in surfaces.Values.Where(x => !x.IsDefault))
            foreach (var m in new[] { s.Clods, s.DarkClods, s.Cloud, s.Trail })
                if (m != null && m != sand && m != dark && m != cloud) Object.Destroy(m);
        // the default surface's stream goes too, so its reference and applied version are reset
        // below.
        foreach (var s in surfaces.Values.Append(defaultSurface))
            if (s.Stream != null) Object.Destroy(s.Stream.gameObject);
        surfaces.Clear();
        byCollider.Clear();
        terrainMaps.Clear();
        toBuild.Clear();
        defaultSurface.Stream = null;
        defaultSurface.AppliedVersion = -1;
        fullLogged = false;
    }

    // a surface's stream: a copy of the dirt emitted by hand, with a far layer of low clods and a dirt trail layer, capped, without shadows
    private static ParticleSystem StreamOf(Surface s)
    {
        if (s.Stream != null) return s.Stream;
        var stream = Copy("Stream " + s.Name);
        // the far layer is a clone of the dark child, sharing its settings, with the low meshes on
        // it.
        var darkChild = stream.transform.Find(DarkName);
        if (darkChild != null)
        {
            var far = Object.Instantiate(darkChild.gameObject, stream.transform);
            far.name = FarName;
            var renderer = far.GetComponent<ParticleSystemRenderer>();
            try
            {
                // the low meshes are built once a session. On failure the set is empty, and the
                // far layer keeps the dark child's meshes.
                if (farMeshes == null) farMeshes = LeviathanClods.BuildLow();
            }
            catch (Exception problem)
            {
                LeviathanRuntime.Warning("Leviathan dirt: the far clods' meshes couldn't be built (" + problem.Message + "); far clods use the near ones");
                farMeshes = new Mesh[0];
            }
            if (farMeshes.Length != 0) renderer.SetMeshes(farMeshes);
            renderer.enableGPUInstancing = true;
            far.SetActive(true);
        }
        var dustChild = stream.transform.Find("Dust");
        if (dustChild != null && dust != null)
        {
            // the trail is a clone of the Dust layer, which Copy left inactive, so it is switched
            // on here.
            var trail = Object.Instantiate(dustChild.gameObject, stream.transform);
            trail.name = TrailName;
            var renderer = trail.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = DefaultTrail() ?? dust;
            renderer.enabled = renderer.sharedMaterial != null;
            // a trail puff grows to at most 30 % of the screen.
            renderer.maxParticleSize = 0.3f;
            trail.SetActive(true);
        }
        // emission is turned off after the clones exist, so theirs is off too.
        ByHand(stream);
        Cap(stream, MaxClods);
        Cap(Dark(stream), MaxClods);
        Cap(Child(stream, CloudsName), MaxClouds);
        Cap(Child(stream, FarName), MaxClods);
        // the stream is capped at the largest quality's trail cap; Stream holds the current
        // quality's lower cap.
        Cap(Child(stream, TrailName), TrailCaps[TrailCaps.Length - 1]);
        foreach (var renderer in stream.GetComponentsInChildren<ParticleSystemRenderer>(true))
            Shadows(renderer, false);
        s.Stream = stream;
        // -1 so Stream sets the stream up on its first spray.
        s.AppliedVersion = -1;
        if (!instancingLogged)
        {
            instancingLogged = true;
            LeviathanRuntime.Debug("Leviathan dirt: GPU instancing for the clods: " + InstancingOf(stream.GetComponent<ParticleSystemRenderer>()));
            LeviathanRuntime.Debug("Leviathan dirt: dust where the body crosses the surface: dirt trail " + (dust == null ? "off for this session (no transparent dust material: " + DustState + ")" : "on, on " + (dustAdditive ? "a copy of the vanilla smoke (additive: it can only brighten, so the dust reads lighter than the ground; our alpha-blended material needs a transparent HDRP/Unlit material the game draws)" : "our transparent material on the game's HDRP/Unlit (alpha blend, preferred: the dust can look dark and brown)")) + "; the small clouds " + (cloud != null ? "on" : "off (" + CloudState + ")") + " (they last only the clouds' 0.3-0.7 s and fall fast: a flash, not a dust)");
        }
        return stream;
    }

    private static void Shadows(ParticleSystemRenderer r, bool on)
    {
        r.shadowCastingMode = on ? ShadowCastingMode.On : ShadowCastingMode.Off;
        r.receiveShadows = on;
    }

    private static IEnumerable<Surface> AllSurfaces => surfaces.Values.Append(defaultSurface).Distinct();

    // a new frame: the budget refilled, the live particles counted, one queued surface built
    private static void NewFrame()
    {
        frame = Time.frameCount;
        budget = CurrentQuality.PerFrame;
        // drawing counts each system that has live particles.
        liveClods = liveFar = liveClouds = liveTrail = drawing = 0;
        foreach (var s in AllSurfaces)
        {
            if (s.Stream == null) continue;
            liveClods += Live(s.Stream) + Live(Dark(s.Stream));
            liveFar += Live(Child(s.Stream, FarName));
            liveClouds += Live(Child(s.Stream, CloudsName));
            liveTrail += Live(Child(s.Stream, TrailName));
        }
        BuildNext();
    }

    private static int Live(ParticleSystem ps)
    {
        var count = ps != null ? ps.particleCount : 0;
        if (count > 0) drawing++;
        return count;
    }

    // this frame's share of every spray: the dirt trail, the clods (near meshes or far ones) and the clouds, emitted on the surface's
    // stream within the frame's budget and the quality's caps, thinning with the distance from the camera
    internal static void Stream(List<Spray> sprays)
    {
        // Ready also rebuilds the pool and the skim when they're gone.
        if (!StreamWanted || !Ready()) return;
        var started = Now;
        // the live counts are read from the systems once a frame, before any early return. Each
        // emission then raises them, so the caps hold across every worm's call in the same frame.
        if (frame != Time.frameCount) NewFrame();
        var dt = Time.deltaTime;
        var camera = LeviathanRuntime.World.ActiveCamera;
        // a paused frame (dt 0) emits nothing.
        if (sprays.Count == 0 || dt <= 0f || camera == null)
        {
            Spent(Cost.Emit, started);
            return;
        }
        var quality = CurrentQuality;
        var eye = camera.transform.position;
        var lengths = Lengths;
        var clodSpeedMin = LeviathanTuning.DirtSpeedMin.Current * lengths;
        var clodSpeedMax = Mathf.Max(clodSpeedMin, LeviathanTuning.DirtSpeedMax.Current * lengths);
        var cloudSpeedMin = LeviathanTuning.CloudSpeedMin.Current * lengths;
        var cloudSpeedMax = Mathf.Max(cloudSpeedMin, LeviathanTuning.CloudSpeedMax.Current * lengths);
        var cloudSizeMin = LeviathanTuning.CloudSizeMin.Current * lengths * Size;
        var cloudSizeMax = Mathf.Max(cloudSizeMin, LeviathanTuning.CloudSizeMax.Current * lengths * Size);

        // a different first spray each frame, so a spent budget doesn't always starve the same ones
        var first = (int)((long)Time.frameCount * 7919 % sprays.Count);
        // the first spray turns with the frame: 7919 × the frame count, modulo the number of
        // sprays. E.g. frame 10 with 3 sprays starts at the third (79190 % 3 = 2). The product is
        // taken as a long because an int would overflow after about 271,000 frames.
        for (var i = 0; i < sprays.Count; i++)
        {
            var spray = sprays[(first + i) % sprays.Count];
            // the budget is shared by every call in the frame. Once it is spent, the rest of this
            // call's sprays get nothing, and the hit is counted once.
            if (budget <= 0)
            {
                BudgetHits++;
                break;
            }
            var distance = Vector3.Distance(eye, spray.At);
            // the distance's strength × the quality's rate. Beyond Far this is 0, which counts as
            // a far skip.
            var rate = Strength(distance) * quality.Rate;
            if (rate <= 0f)
            {
                FarSkipped++;
                continue;
            }
            var stream = StreamOf(spray.Surface);
            // a stream is set up again only when the settings or the daylight have moved, or when
            // Build or StreamOf reset its version to -1.
            if (spray.Surface.AppliedVersion != Applied)
            {
                // Applied is Version × 4096 + LightStep, e.g. version 2 and light step 5 give
                // 8197. A change to any panel setting or a daylight step gives a new number, so
                // every stream is set up again on its next spray.
                spray.Surface.AppliedVersion = Applied;
                Apply(stream, 1f, false, spray.Surface);
                var far = Child(stream, FarName);
                if (far != null) Clods(far, 0.5f, Lengths);
                var trail = Child(stream, TrailName);
                if (trail != null) TrailValues(trail);
                TrailColour(spray.Surface);
            }
            // mesh clods only within the quality's MeshWithin; beyond it, the far layer's low
            // clods.
            var near = distance < quality.MeshWithin;
            var darkStream = Dark(stream);
            var farStream = near ? null : Child(stream, FarName);
            // with no far layer in the stream, the near meshes are used at every distance.
            if (!near && farStream == null) near = true;
            var clouds = CloudsOn ? Child(stream, CloudsName) : null;
            var up = spray.Normal.sqrMagnitude > 0.0001f ? spray.Normal.normalized : Vector3.up;
            // near a vertical axis the cross product is taken with world right, because crossing
            // with world up would give a zero vector.
            var across = Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var along = Vector3.Cross(up, across);

            var trailStream = TrailOn ? Child(stream, TrailName) : null;
            if (trailStream != null)
            {
                var size = LeviathanTuning.TrailSize.Current * lengths * Size;
                var life = LeviathanTuning.TrailLife.Current * Life;
                var sideShare = LeviathanTuning.TrailSideShare.Current / 100f;
                var sidePush = LeviathanTuning.TrailSidePush.Current;
                // the spray's per-second amount × dt, made a whole count.
                var wanted = Count(spray.Trail * LeviathanTuning.TrailAmount.Current * Amount * rate * dt);
                // counted when the cap was already reached before anything was emitted.
                if (wanted > 0 && liveTrail >= TrailCap) CapTrail++;
                for (var left = wanted; left > 0 && budget > 0 && liveTrail < TrailCap; left--)
                {
                    var offset = Random.insideUnitCircle * spray.Spread;
                    var drift = Random.insideUnitCircle * Random.Range(0.3f, 1.5f);
                    // a trail puff starts 0.8 m out along the normal.
                    var position = spray.At + across * offset.x + along * offset.y + up * 0.8f;
                    var velocity = (new Vector3(drift.x, Random.Range(0.6f, 1.8f), drift.y) + up * 0.5f) * lengths;

                    // at an edge, or for a share of a wide spray, the dust is pushed out sideways
                    if (spray.Edge || (spray.Half > 0f && Random.value < sideShare))
                    {
                        // at an edge every puff goes out along the spray's Side; otherwise a share
                        // of a wide spray goes to either side at even odds.
                        var side = spray.Edge || Random.value < 0.5f ? spray.Side : -spray.Side;
                        var scatter = Random.insideUnitCircle * 1.5f;
                        // at an edge the puff starts at the spray's point, otherwise Half out to
                        // that side, and 0.5 m up in world space.
                        position = spray.At + (spray.Edge ? Vector3.zero : side * spray.Half) + new Vector3(scatter.x, 0.5f, scatter.y);
                        velocity = (side * (sidePush * Random.Range(0.6f, 1.2f)) + Vector3.up * Random.Range(0.4f, 1.2f) + new Vector3(drift.x, 0f, drift.y) * 0.3f) * lengths;
                    }
                    trailStream.Emit(new ParticleSystem.EmitParams
                    {
                        position = position,
                        velocity = velocity,
                        startSize = size * Random.Range(0.6f, 1.4f),
                        startLifetime = life * Random.Range(0.7f, 1.3f),
                        rotation = Random.Range(0f, 360f),
                        applyShapeToPosition = false
                    }, 1);
                    budget--;
                    liveTrail++;
                    EmittedTrail++;
                }
            }

            var clodCount = Count(spray.Clods * rate * dt);
            if (clodCount > 0 && liveClods + liveFar >= quality.Clods) CapClods++;
            for (var left = clodCount; left > 0 && budget > 0 && liveClods + liveFar < quality.Clods; left--)
            {
                var offset = Random.insideUnitCircle * spray.Spread;
                var emit = new ParticleSystem.EmitParams
                {
                    position = spray.At + across * offset.x + along * offset.y + up * 0.3f,
                    velocity = Cone(up, spray.Cone) * Random.Range(clodSpeedMin, clodSpeedMax) * spray.Speed,
                    applyShapeToPosition = false
                };
                // near clods go to the dark child at even odds when there is one.
                if (near)
                {
                    (darkStream != null && Random.value < 0.5f ? darkStream : stream).Emit(emit, 1);
                    liveClods++;
                    EmittedClods++;
                }
                else
                {
                    farStream.Emit(emit, 1);
                    liveFar++;
                    EmittedFar++;
                }
                budget--;
            }

            if (clouds == null) continue;
            var cloudCount = Count(spray.Clouds * rate * dt);
            if (cloudCount > 0 && liveClouds >= quality.Clouds) CapClouds++;
            for (var left = cloudCount; left > 0 && budget > 0 && liveClouds < quality.Clouds; left--)
            {
                var offset = Random.insideUnitCircle * spray.Spread;
                // clouds from a stream start at 30 % of the cloud speed and 40 % of the cloud
                // size.
                clouds.Emit(new ParticleSystem.EmitParams
                {
                    position = spray.At + across * offset.x + along * offset.y + up * 0.6f,
                    velocity = Cone(up, spray.Cone) * Random.Range(cloudSpeedMin, cloudSpeedMax) * 0.3f,
                    startSize = Random.Range(cloudSizeMin, cloudSizeMax) * 0.4f,
                    applyShapeToPosition = false
                }, 1);
                budget--;
                liveClouds++;
                EmittedClouds++;
            }
        }
        Spent(Cost.Emit, started);
    }

    // a whole count from an expected one: the fraction adds one at its own chance
    private static int Count(float expected)
    {
        // a count of 2.3 gives 3 with a 30 % chance, else 2. At a few per second and a small dt,
        // most frames give 0 or 1.
        var whole = Mathf.FloorToInt(expected);
        return Random.value < expected - whole ? whole + 1 : whole;
    }

    // a random direction within a cone around the axis
    private static Vector3 Cone(Vector3 axis, float degrees)
    {
        var turn = Random.Range(0f, Mathf.PI * 2f);
        // the offset is uniform in the tangent of the angle, up to tan 85° (about 11.4), so the
        // cone never opens out into a plane. At 45° the direction tilts up to 45° off the axis.
        var spread = Random.Range(0f, Mathf.Tan(Mathf.Clamp(degrees, 0f, 85f) * Mathf.Deg2Rad));
        var across = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        var along = Vector3.Cross(axis, across);
        return (axis + (across * Mathf.Cos(turn) + along * Mathf.Sin(turn)) * spread).normalized;
    }

    /// <summary>
    /// the passes whose on/off switches Swap carries over to the new shader.
    /// </summary>
    private static readonly string[] Passes = { "DistortionVectors", "MOTIONVECTORS", "TransparentDepthPrepass", "TransparentDepthPostpass", "TransparentBackface", "RayTracingPrepass" };
    /// <summary>
    /// the map keywords cleared on the clod copies; a template with none of them on is preferred.
    /// </summary>
    private static readonly string[] MapKeywords = { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_EMISSIVE_COLOR_MAP", "_DETAIL_MAP", "_BENTNORMALMAP", "_HEIGHTMAP", "_ANISOTROPYMAP", "_SPECULARCOLORMAP", "_SUBSURFACE_MASK_MAP", "_THICKNESSMAP", "_IRIDESCENCE_THICKNESSMAP", "_TANGENTMAP", "_TRANSMISSION_MASK_MAP" };
    /// <summary>
    /// the known colour-map property names, tried first and in this order.
    /// </summary>
    private static readonly string[] TextureNames = { "_UnlitColorMap", "_BaseColorMap", "_MainTex", "_BaseMap", "_ColorMap" };

    // the ring's light dust colour at 30 % opacity on the lit dust
    private static readonly Color RingLit = new Color(0.62f, 0.55f, 0.46f, 0.3f);
    private static readonly List<ParticleSystem> pool = new List<ParticleSystem>();
    private static readonly Dictionary<string, Mesh[]> meshes = new Dictionary<string, Mesh[]>();

    // the directional lights' strength against the brightest seen on this level
    internal static float Daylight { get; private set; } = 1f;
    private static Light[] suns = new Light[0];
    internal static string Problem { get; private set; } = "";
    internal static string DustState { get; private set; } = "not checked yet";
    internal static string CloudState { get; private set; } = "not checked yet";
    internal static string RingState { get; private set; } = "not checked yet";

    /// <summary>
    /// per level: name, the distance unit for Near and Far, mesh clods within (m), rate, live
    /// clods, live clouds, emissions a frame, scans a frame, burst shadows. High's 10000 m puts
    /// mesh clods at every distance.
    /// </summary>
    private static readonly LeviathanDirt.Quality[] Qualities =
    {
        new LeviathanDirt.Quality("Low", 0.6f, 25f, 0.4f, 150, 30, 45, 6, false),
        new LeviathanDirt.Quality("Medium", 1f, 50f, 0.7f, 300, 60, 90, 10, false),
        new LeviathanDirt.Quality("High", 2.5f, 10000f, 1f, 1000, 200, 150, 20, true)
    };

    /// <summary>
    /// the default surface has no materials of its own, so Use always gives it the shared ones.
    /// </summary>
    private static readonly LeviathanDirt.Surface defaultSurface = new() { Name = "the default dirt", IsDefault = true, Built = true };
    private static readonly HashSet<string> badLogged = new HashSet<string>();
    private static readonly Dictionary<long, Surface> surfaces = new Dictionary<long, Surface>();
    private static readonly Dictionary<int, Surface> byCollider = new Dictionary<int, Surface>();
    private static readonly Dictionary<int, (byte[], int, int)?> terrainMaps = new Dictionary<int, (byte[], int, int)?>();
    private static readonly Queue<Surface> toBuild = new Queue<Surface>();
    private static int frame = -1;
    private static int buildFrame = -1;
    /// <summary>
    /// the dirt trail's live caps, by the same level as Qualities.
    /// </summary>
    private static readonly int[] TrailCaps = { 120, 300, 700 };
    /// <summary>
    /// ticks spent, indexed by Cost.
    /// </summary>
    private static readonly long[] spent = new long[3];
    private static int spentFrame = -1;
    private static int firstFrame = -1;
    /// <summary>
    /// -1 so the first report comes at once.
    /// </summary>
    private static float lastCostReport = -1f;

    // a layer's state for the test: its load state when it has no material, else whether the panel has it on
    internal static string LayerState(Material m, LeviathanTuning.Value toggle, string state)
    {
        if (m == null) return state;
        return toggle.Enabled ? "on" : "switched off in the panel";
    }

    // a debris quality level: its distances, rate and per-frame limits
    internal readonly struct Quality
    {
        public readonly string Name;
        public readonly float Distance;
        public readonly float MeshWithin;
        public readonly float Rate;
        public readonly int Clods;
        public readonly int Clouds;
        public readonly int PerFrame;
        public readonly int ScanPerFrame;
        public readonly bool BurstShadows;

        public Quality(string name, float distance, float meshWithin, float rate, int clods, int clouds, int perFrame, int scanPerFrame, bool burstShadows)
        {
            Name = name;
            Distance = distance;
            MeshWithin = meshWithin;
            Rate = rate;
            Clods = clods;
            Clouds = clouds;
            PerFrame = perFrame;
            ScanPerFrame = scanPerFrame;
            BurstShadows = burstShadows;
        }

        /// <summary>
        /// DebrisNear and DebrisFar scale the quality's Distance.
        /// </summary>
        public float Near => LeviathanTuning.DebrisNear.Current * Distance;

        /// <summary>
        /// Far is at least 1 m beyond Near, so Strength never divides by zero.
        /// </summary>
        public float Far => Mathf.Max(Near + 1f, LeviathanTuning.DebrisFar.Current * Distance);
    }

    // a surface the dirt is matched to, with its materials and its stream
    internal sealed class Surface
    {
        public bool IsDefault;
        public bool Built;
        public Texture Texture;
        public Color? Tint;
        public Material Source;
        public Material Clods;
        public Material DarkClods;
        public Material Cloud;
        public Material Trail;
        public Color CloudColour;
        public Color TrailColour;
        /// <summary>
        /// the texture's average × the tint, the tint alone, or null when neither is known.
        /// </summary>
        public Color? Flat;
        public ParticleSystem Stream;
        public string Name = "";
        /// <summary>
        /// -1 marks a stream as not yet set up.
        /// </summary>
        public int AppliedVersion = -1;
    }

    /// <summary>
    /// the kinds of time Spent adds up, as indexes into spent.
    /// </summary>
    internal enum Cost
    {
        Scan = 0,
        Emit = 1,
        Surface = 2
    }

    // one spray of the stream: where, which way and how much of each kind per second
    internal struct Spray
    {
        public Vector3 At;
        public Vector3 Normal;
        public float Spread;
        /// <summary>
        /// per-second amounts, scaled in Stream by the strength, the quality's rate and dt.
        /// </summary>
        public float Clods;
        public float Clouds;
        public float Trail;
        public float Speed;
        public float Cone;
        /// <summary>
        /// Side is the direction out to a side; side puffs start Half along it, or at the point
        /// itself when Edge is set.
        /// </summary>
        public Vector3 Side;
        public float Half;
        public bool Edge;
        public Surface Surface;
    }
}
