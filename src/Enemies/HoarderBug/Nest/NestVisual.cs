using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

/// <summary>
/// The nest model from the mod's bundle: one prefab per stage, or a generated layout, dressed with a
/// nav mesh carve, the clay materials, an LOD and a scan node.
/// </summary>
internal static class NestVisual
{
    internal static string PrefabName(NestStage stage) => "Nest_" + stage;

    /// <summary>The vanilla material the clay is copied from, once found.</summary>
    private static Material? clayTemplate;
    /// <summary>
    /// Set on the first search whether or not a material was found, so a failed search isn't
    /// repeated on every part.
    /// </summary>
    private static bool claySearched;
    /// <summary>
    /// Once set, no part tries the clay again; every later part goes straight to the plain
    /// material.
    /// </summary>
    private static bool clayFailed;

    private const string ClayAlbedo = "NestClay_Albedo";
    private const string ClayNormal = "NestClay_Normal";
    private const string ClayMask = "NestClay_Mask";
    private const string ClayAccent = "NestClay_Accent";

    /// <summary>Per part: its colour map and how often the maps tile on it.</summary>
    private static readonly Dictionary<string, (string Texture, float Scale)> clayParts = new Dictionary<string, (string, float)>
    {
        ["Shell"]  = (ClayAlbedo, 1f),
        ["Accent"] = (ClayAccent, 2f),
        ["Tunnel"] = (ClayAlbedo, 1f),
        ["Inside"] = (ClayAlbedo, 1f),
    };

    #region Clay material

    /// <summary>
    /// A copy of a vanilla HDRP/Lit material that has a colour map, a normal map and a mask map, with the
    /// bundle's clay textures and the part's tint put on it. Null when the textures or such a material
    /// aren't there, so a plain HDRP/Lit stands in.
    /// </summary>
    private static Material? ClayMaterial(string part)
    {
        // A part not in the table, or any part after a failure, gets null here and falls back to
        // the plain material.
        if (clayFailed || !clayParts.TryGetValue(part, out var clay)) return null;
        try
        {
            var albedo = Core.Bundle.Asset<Texture2D>(clay.Texture);
            var normal = Core.Bundle.Asset<Texture2D>(ClayNormal);
            var mask = Core.Bundle.Asset<Texture2D>(ClayMask);
            if (albedo == null || normal == null || mask == null)
            {
                ClayFailed("its textures aren't in the bundle");
                return null;
            }

            var template = ClayTemplate();
            if (template == null)
            {
                ClayFailed("no vanilla material with a colour, normal and mask map to copy was found");
                return null;
            }

            // A copy, so the vanilla material the game itself uses keeps its own maps and numbers.
            var m = new Material(template) { name = "BestiaryRedux Nest " + part };
            m.SetTexture("_BaseColorMap", albedo);
            m.SetTexture("_NormalMap", normal);
            m.SetTexture("_MaskMap", mask);
            // Offsets are reset because the copy keeps whatever tiling and offset the vanilla
            // material had; a scale of 2 repeats each map twice across the part.
            foreach (var map in new[] { "_BaseColorMap", "_NormalMap", "_MaskMap" })
            {
                m.SetTextureScale(map, Vector2.one * clay.Scale);
                m.SetTextureOffset(map, Vector2.zero);
            }

            var tint = NestLook.Tint(part);
            // Alpha is forced to 1 since the template is opaque; only the tint's colour is taken.
            m.SetColor("_BaseColor", new Color(tint.r, tint.g, tint.b, 1f));

            // Matt, non-metallic clay with no coat and no glow.
            foreach (var (prop, value) in new (string, float)[]
            {
                ("_NormalScale", 1f),
                ("_Metallic", 0f),
                ("_MetallicRemapMin", 0f),
                ("_MetallicRemapMax", 0f),
                ("_Smoothness", 0f),
                ("_SmoothnessRemapMin", 0f),
                ("_SmoothnessRemapMax", 0.04f),
                ("_AORemapMin", 0f),
                ("_AORemapMax", 1f),
                ("_CoatMask", 0f),
            })
                if (m.HasProperty(prop)) m.SetFloat(prop, value);
            // Black so any glow colour the template carried doesn't show through, even with no
            // emissive map.
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);

            return m;
        }
        catch (System.Exception ex)
        {
            // Any failure turns the clay off for all parts, logged once, and this part falls back
            // like the rest.
            ClayFailed(ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private static void ClayFailed(string why)
    {
        // Warns only the first time, however many parts fail after.
        if (clayFailed) return;
        clayFailed = true;
        Core.Log.Warning("Nest: the nest's own surface can't be used (" + why + "); it's drawn in the clay's plain colours instead");
    }

    /// <summary>
    /// The vanilla HDRP/Lit material to copy: the first, by name, that is opaque and standard, has a normal map
    /// and a mask map, and none of the maps the nest doesn't get. Searched for once.
    /// </summary>
    private static Material? ClayTemplate()
    {
        // Null stays cached too, so the material search runs at most once.
        if (claySearched) return clayTemplate;
        claySearched = true;

        var required = new[] { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP" };
        var excluded = new[] { "_DETAIL_MAP", "_HEIGHTMAP", "_EMISSIVE_COLOR_MAP", "_BENTNORMALMAP", "_MAPPING_PLANAR", "_MAPPING_TRIPLANAR", "_PIXEL_DISPLACEMENT", "_VERTEX_DISPLACEMENT", "_TANGENTMAP", "_ANISOTROPYMAP", "_SUBSURFACE_MASK_MAP", "_THICKNESSMAP", "_IRIDESCENCE_THICKNESSMAP", "_SPECULARCOLORMAP" };

        // Ordinal by name, so the pick is the same every time.
        var materials = Resources.FindObjectsOfTypeAll<Material>().OrderBy(c => c != null ? c.name : "", System.StringComparer.Ordinal);
        foreach (var m in materials)
        {
            if (m == null || m.shader == null) continue;
            if (m.shader.name != "HDRP/Lit") continue;
            // Skips the nest's own copies, which are HDRP/Lit too and would otherwise match.
            if (m.name.StartsWith("BestiaryRedux")) continue;                                // Ours, once made.
            // A missing property counts as passing; only a present value that differs rejects the
            // material.
            if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") != 0f) continue;  // Opaque.
            if (m.HasProperty("_AlphaCutoffEnable") && m.GetFloat("_AlphaCutoffEnable") != 0f) continue; // No holes in the nest.
            if (m.HasProperty("_MaterialID") && m.GetFloat("_MaterialID") != 1f) continue;   // Standard.
            if (m.HasProperty("_UVBase") && m.GetFloat("_UVBase") != 0f) continue;           // Maps on UV0.
            // All three keywords must be on; one normal-map keyword alone isn't enough.
            if (!required.All(m.IsKeywordEnabled)) continue;                                      // Normal and mask map.
            // Any extra map would still apply to the copy, since only the colour, normal and mask
            // maps are replaced.
            if (excluded.Any(m.IsKeywordEnabled)) continue;                                       // None of the maps the nest doesn't get.

            clayTemplate = m;
            Core.Log.Debug("Nest: the clay surface goes on a copy of \"" + m.name + "\"");
            break;
        }
        return clayTemplate;
    }

#endregion

    /// <summary>
    /// The part's material, made once: the clay copy when it can be built, else the plain one; null when neither can.
    /// </summary>
    internal static Material? MaterialFor(string part)
    {
        // A destroyed material compares equal to null in Unity, so it is made again instead of
        // being returned.
        if (materials.TryGetValue(part, out var m) && m != null) return m;
        var made = ClayMaterial(part) ?? PlainMaterial(part);
        // Not cached, so a later call tries again.
        if (made == null) return null;
        Describe(part, made);
        // Only the first successful material per part is logged.
        return materials[part] = made;
    }

#region Plain material

    private static Material? PlainMaterial(string part)
    {
        var template = Enemies.Leviathan.LeviathanDirt.LitTemplate();
        if (template == null) { Core.Log.Warning("Nest: no opaque vanilla HDRP Lit material is loaded; the nest is drawn without its colours"); return null; }
        var m = Enemies.Leviathan.LeviathanDirt.Clod(template, "nest " + part);
        m.name = "BestiaryRedux Nest " + part;
        m.SetColor("_BaseColor", NestLook.Plain(part));
        return m;
    }

    /// <summary>
    /// Logs, with debug logging on, what the part's material came out as: shader, queue, maps, base colour and keywords.
    /// </summary>
    private static void Describe(string part, Material m)
    {
        if (!Core.ModConfig.DebugLogging) return;
        string Tex(string name)
        {
            if (!m.HasProperty(name)) return "-";
            var t = m.GetTexture(name);
            return t is null ? "none" : t.name + " " + t.width + "x" + t.height;
        }
        var c = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
        Core.Log.Debug($"Nest: part {part}: material \"{m.name}\" (shader {(m.shader != null ? m.shader.name : "none")}, queue {m.renderQueue}); colour map {Tex("_BaseColorMap")}, normal map {Tex("_NormalMap")}, mask map {Tex("_MaskMap")}; base colour {c.r:0.00} / {c.g:0.00} / {c.b:0.00}; keywords {string.Join(" ", m.shaderKeywords)}");
    }

#endregion

    /// <summary>The nest's settings from the bundle file, or the built-in numbers. Lets the values be tuned without rebuilding the mod.</summary>
    internal static NestSettings Settings()
    {
        if (settings != null) return settings;
        var text = Core.Bundle.Asset<TextAsset>("NestPreset");

        // JsonUtility leaves fields missing from the file at their defaults, so a partial file
        // still gives a full set of numbers.
        try { settings = text != null ? JsonUtility.FromJson<NestSettings>(text.text) : null; }
        catch (System.Exception ex) { Core.Log.Warning("Nest: the bundle's nest numbers can't be read (" + ex.Message + "); using the built-in ones."); }

        // Also logged after a parse failure, since settings is still null then.
        if (settings == null) Core.Log.Debug("Nest: no nest numbers in the bundle; using the built-in ones");

        settings ??= new NestSettings();
        return settings;
    }
    private static NestSettings? settings;

    /// <summary>One material per part, so nothing is re-made per nest.</summary>
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

    /// <summary>The nest's footprint radius, from its box collider.</summary>
    internal static float Reach(NestStage stage)
    {
        var col = Core.Bundle.Prefab(PrefabName(stage))?.GetComponent<BoxCollider>();
        if (col == null) return 1f;
        // Centre offset plus half the longer side: a centre at (3, 4) and size 2 by 6 give 5 + 3 =
        // 8. This reaches farther than the farthest corner when the box is longer than it is wide.
        return new Vector2(col.center.x, col.center.z).magnitude + Mathf.Max(col.size.x, col.size.z) * 0.5f;
    }

    /// <summary>
    /// How far the box collider's farthest corner lies from the nest's root, across the ground.
    /// </summary>
    internal static float CornerReach(NestStage stage)
    {
        var col = Core.Bundle.Prefab(PrefabName(stage))?.GetComponent<BoxCollider>();
        if (col == null) return 1.5f;
        // With a centre at (1, 0) and a size of 4 by 2, x = 3 and z = 1, giving about 3.16.
        var x = Mathf.Abs(col.center.x) + col.size.x * 0.5f;
        var z = Mathf.Abs(col.center.z) + col.size.z * 0.5f;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>How many triangles the nest's mesh colliders have.</summary>
    internal static int CollisionTriangles(GameObject nest)
    {
        var solid = nest.transform.Find("Solid");
        if (solid == null) return 0;
        var total = 0;
        foreach (var part in solid.GetComponents<MeshCollider>())
            if (part.sharedMesh != null) total += (int)part.sharedMesh.GetIndexCount(0) / 3;
        return total;
    }

    /// <summary>How high a nest of this stage stands.</summary>
    internal static float Height(NestStage stage) => stage == NestStage.Stage0 ? 0f : Size(stage).y - 0.15f;

    /// <summary>Its size, from the box collider it comes with, so nothing here needs to know the dimensions.</summary>
    internal static Vector3 Size(NestStage stage)
    {
        var col = Core.Bundle.Prefab(PrefabName(stage))?.GetComponent<BoxCollider>();
        // Vector3.one when the prefab or its collider is missing, so heights and sizes never come
        // out zero.
        return col != null ? col.size : Vector3.one;
    }

    /// <summary>A copy of the stage's prefab, dressed; null when the bundle doesn't have it.</summary>
    internal static GameObject? Create(NestStage stage, Vector3 position, Quaternion rotation)
    {
        var prefab = Core.Bundle.Prefab(PrefabName(stage));
        if (prefab == null) return null;
        var nest = Object.Instantiate(prefab, position, rotation);
        nest.name = "BestiaryRedux " + PrefabName(stage);
        Decorate(nest);
        return nest;
    }

    /// <summary>
    /// A nest built from a generated layout, placed and dressed like the prefab ones.
    /// </summary>
    internal static GameObject CreateGenerated(NestGenerator.Result result, Vector3 position, Quaternion rotation)
    {
        var nest = NestModel.Build(result, "BestiaryRedux " + result.Name, null);
        nest.transform.SetPositionAndRotation(position, rotation);
        Decorate(nest);
        return nest;
    }

    #region Decoration

    /// <summary>Nav mesh carve, materials, LOD and scan node, on every nest either way.</summary>
    private static void Decorate(GameObject nest)
    {
        var solid = nest.transform.Find("Solid");
        Bounds? bounds = null;
        if (solid != null)
            foreach (var part in solid.GetComponents<MeshCollider>())
            {
                // Mesh bounds are in the mesh's own space, so the box assumes the Solid child sits
                // at the nest's origin, unscaled and unrotated.
                if (part.sharedMesh == null) continue;
                var b = part.sharedMesh.bounds;
                // The first mesh starts the box; each later one grows it to hold both.
                if (bounds == null) bounds = b;
                else { b.Encapsulate(bounds.Value); bounds = b; }
            }

        if (bounds != null)
        {
            var carve = nest.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            carve.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
            carve.center = bounds.Value.center;
            carve.size = bounds.Value.size;
            carve.carving = true;
            // Carving only while still, so a nest being moved doesn't re-carve the nav mesh every
            // frame.
            carve.carveOnlyStationary = true;
        }

        foreach (var r in nest.GetComponentsInChildren<MeshRenderer>())
        {
            // Renderers are matched to parts by their GameObject name; a name with no table entry
            // still gets a plain material.
            var m = MaterialFor(r.gameObject.name);
            if (m != null) r.sharedMaterial = m;
        }

        nest.AddComponent<NestLod>();

        var node = nest.transform.Find("ScanNode");
        if (node != null)
        {
            var scan = node.gameObject.AddComponent<ScanNodeProperties>();
            scan.headerText = "Hoarding Bug Nest";
            scan.subText = "";
            scan.nodeType = 1;
            scan.minRange = 1;
            scan.maxRange = 25;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;
        }
    }

    #endregion
}
