using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// The ground look of quicksand: builds the stamp textures drawn over a spot and marks the renderers
/// beneath it with the rendering layer the stamp's decal is projected onto.
/// </summary>
internal static class LeviathanQuicksandLook
{
    /// <summary>
    /// The key is shape, variant and the source texture's instance id, with 0 standing for the
    /// plain colour; a cached texture that Unity has destroyed is rebuilt.
    /// </summary>
    private static readonly Dictionary<(bool patch, int variant, int source), Texture2D> stamps = [];
    private static readonly HashSet<Object> marked = [];

    internal static int Marked => marked.Count;

    private static readonly RaycastHit[] hits = new RaycastHit[8];
    /// <summary>
    /// -1 means the mask hasn't been looked up yet; it is filled on the first call and kept from
    /// then on.
    /// </summary>
    private static int notGround = -1;

    /// <summary>
    /// Casts down over a three by three grid across the stamp and marks the ground renderers it hits.
    /// Returns how many renderers were newly marked.
    /// </summary>
    internal static int MarkGround(Vector3 middle, Vector3 along, Vector2 stamp, float above, float depth, int mask)
    {
        // Destroyed objects are dropped once the set grows large.
        if (marked.Count > 2000)
        {
            marked.RemoveWhere(o => o == null);
        }

        // Layers that are never ground.
        if (notGround == -1)
        {
            notGround = LayerMask.GetMask("Player", "Enemies", "EnemiesNotRendered", "Props", "PlayerRagdoll", "PhysicsObject", "Triggers");
        }

        along.y = 0f;
        // A direction with no horizontal part falls back to world forward, so the grid still has
        // two axes.
        along = along.sqrMagnitude > 0.0001f ? along.normalized : Vector3.forward;
        var across = Vector3.Cross(Vector3.up, along);
        var reached = 0;
        for (var va = 0; va < 3; va++)
        {
            for (var wa = 0; wa < 3; wa++)
            {
                // Offsets of -0.45, 0 and +0.45 of the stamp on each axis: a stamp 4 wide gives
                // rays at -1.8, 0 and +1.8 across.
                var from = middle + (across * ((va - 1) * 0.45f * stamp.x)) + (along * ((wa - 1) * 0.45f * stamp.y)) + (Vector3.up * above);
                // Only the first eight hits of each ray are kept; the ray starts above the ground
                // and reaches one unit further than the depth.
                var n = Physics.RaycastNonAlloc(from, Vector3.down, hits, depth + 1f, mask & ~notGround, QueryTriggerInteraction.Ignore);
                for (var i = 0; i < n; i++)
                {
                    reached += Mark(hits[i].collider, hits[i].point);
                }
            }
        }

        return reached;
    }

    private static int Mark(Collider c, Vector3 at)
    {
        switch (c)
        {
            // Terrain is marked through its own component.
            case TerrainCollider:
                var terrain = c.GetComponent<Terrain>();
                // Set.Add returning false means the terrain was marked before, so each terrain
                // counts once.
                if (terrain == null || !marked.Add(terrain))
                {
                    return 0;
                }

                terrain.renderingLayerMask |= RenderingBit;
                return 1;
        }

        // The collider's own renderers come first, then the nearest one above it.
        var list = new List<Renderer>(c.GetComponents<Renderer>());
        if (list.Count == 0)
        {
            var here = c.GetComponentInParent<Renderer>();
            if (here != null) { list.Add(here); }
        }

        // Otherwise the child renderers whose bounds lie over the hit point.
        if (list.Count == 0)
        {
            foreach (var r in c.GetComponentsInChildren<Renderer>())
            {
                var box = r.bounds;
                // Only x and z are compared, so a child renderer at any height over the hit point
                // is taken.
                if (at.x < box.min.x || at.x > box.max.x || at.z < box.min.z || at.z > box.max.z)
                {
                    continue;
                }

                list.Add(r);
            }
        }

        // Every level of detail of the same object.
        var group = c.GetComponentInParent<LODGroup>();
        if (group != null)
        {
            foreach (var lod in group.GetLODs())
            {
                list.AddRange(lod.renderers);
            }
        }

        var done = 0;
        foreach (var r in list)
        {
            // Skinned and particle renderers, renderers on non-ground layers and anything already
            // marked are skipped; a renderer listed twice through its LOD group counts only once.
            if (r == null || r is SkinnedMeshRenderer || r is ParticleSystemRenderer || ((1 << r.gameObject.layer) & notGround) != 0 || !marked.Add(r))
            {
                continue;
            }

            // The bit is added to whatever mask is already set.
            r.renderingLayerMask |= RenderingBit;
            done++;
        }

        return done;
    }

    internal const int DecalLayer = 7, Variants = 4;
    internal const uint RenderingBit = 1u << 15;
    internal const float Footprint = 0.55f;
    private const int Size = 256;
    private const float Fade = 0.6f, Wobble = 0.14f;

    /// <summary>How large the stamp of one spot is, for a patch and for a strip.</summary>
    internal static Vector2 StampSize(in QuicksandPiece p)
    {
        // Divided by the footprint so the visible disc, which fills about that share of the
        // texture, matches the spot; a strip is lengthened by 0.4 of its width to cover its
        // rounded ends.
        return p.Patch
            ? new Vector2(p.FromWidth / Footprint, p.FromWidth / Footprint)
            : new Vector2(p.Width / Footprint, (p.Length + (0.4f * p.Width)) / Footprint);
    }

    /// <summary>
    /// The ground stamp: the source texture, or a grained plain colour, cut to a disc with a noisy edge
    /// that fades out. Stamps are cached per shape, variant and source.
    /// </summary>
    internal static Texture2D Stamp(bool patch, int variant, Texture source, Color plain)
    {
        var id = source != null ? source.GetInstanceID() : 0;
        // Negative and large variants wrap into 0 to 3, so -5 and 1 share a stamp.
        variant = Mathf.Abs(variant) % Variants;
        if (stamps.TryGetValue((patch, variant, id), out var cached) && cached != null)
        {
            return cached;
        }

        var basis = source != null ? Copy(source) : Plain(plain, variant);
        // A strip is squarer than a patch.
        var exponent = patch ? 2f : 4f;
        // Per variant, so a pool looks scattered rather than made of copies.
        var seedX = (17.3f * variant) + (patch ? 101f : 0f);
        var seedY = (9.1f * variant) + 3.7f;
        var alphas = new Color32[Size * Size];
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                var q = ((x + 0.5f) / Size * 2f) - 1f;
                var v = ((y + 0.5f) / Size * 2f) - 1f;
                // Superellipse distance: 1 on the texture's edge, and squarer as the exponent
                // grows.
                var d = Mathf.Pow(Mathf.Pow(Mathf.Abs(q), exponent) + Mathf.Pow(Mathf.Abs(v), exponent), 1f / exponent);
                var angle = Mathf.Atan2(v, q);
                var rim = (Footprint * Mathf.PerlinNoise(seedX + (Mathf.Cos(angle) * 1.6f), seedY + (Mathf.Sin(angle) * 1.6f)))
                    + (0.30f * Mathf.PerlinNoise(seedX + 40f + (Mathf.Cos(angle) * 4.5f), seedY + 40f + (Mathf.Sin(angle) * 4.5f)))
                    + (0.15f * Mathf.PerlinNoise(seedX + 80f + (Mathf.Cos(angle) * 11f), seedY + 80f + (Mathf.Sin(angle) * 11f)));
                // The noise can pull the edge in by up to the wobble, from 1 down to 0.86 when the
                // rim noise is 1.
                var drawn = 1f - (Wobble * Mathf.Clamp01(rim));
                // Alpha is full inside the edge less the fade band and reaches 0 at the edge: with
                // an edge at 1 and fade 0.6, a pixel at d 0.7 gets 0.5.
                var fade = Mathf.Clamp01((1f - (d / drawn)) / Fade);
                var p = basis[(y * Size) + x];
                // Smoothstep of the fade, so the edge eases in and out rather than falling off
                // linearly.
                p.a = (byte)Mathf.RoundToInt(255f * fade * fade * (3f - (2f * fade)));
                alphas[(y * Size) + x] = p;
            }
        }

        var t = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
        {
            name = $"BestiaryRedux Leviathan quicksand stamp ({(patch ? "patch" : "strip")} {variant})",
            wrapMode = TextureWrapMode.Clamp
        };
        t.SetPixels32(alphas);
        // Mipmaps are built and the texture is made unreadable, which frees its CPU copy.
        t.Apply(true, true);
        stamps[(patch, variant, id)] = t;
        return t;
    }

    private static Color32[] Copy(Texture source)
    {
        // Blitting through a render texture scales any source size to 256 and reads it even when
        // the source itself isn't readable.
        var rt = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        Graphics.Blit(source, rt);
        RenderTexture.active = rt;
        var copy = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
        copy.Apply();
        // The active render texture is restored before the temporary one is released.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        var pixels = copy.GetPixels32();
        Object.Destroy(copy);
        return pixels;
    }

    private static Color32[] Plain(Color colour, int variant)
    {
        var pixels = new Color32[Size * Size];
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                // Grain so it isn't a flat disc.
                var grain = 0.8f + (0.4f * Mathf.PerlinNoise((variant * 7.7f) + (x * 0.09f), y * 0.09f));
                pixels[(y * Size) + x] = new Color(colour.r * grain, colour.g * grain, colour.b * grain, 1f);
            }
        }

        return pixels;
    }

    /// <summary>
    /// How far out the stamp stays above a given fade before it starts to thin, or 0 where it never
    /// reaches it.
    /// </summary>
    internal static float SolidRadius(float fade)
    {
        // t is the smoothstep value that, times the fade, gives 0.3; at a fade of 0.3 or less it
        // is 1 or more and no part of the stamp reaches it.
        var t = 0.3f / Mathf.Max(fade, 1e-3f);
        if (t >= 1f)
        {
            return 0f;
        }

        // 0.86 matches the innermost the noisy rim can reach (1 minus the wobble), so the radius
        // holds all around.
        const float edge = 0.86f;
        var lo = 0f;
        var hi = 1f;
        // Inverts the smoothstep by bisection.
        for (var i = 0; i < 20; i++)
        {
            var mid = (lo + hi) / 2f;
            var v = mid * mid * (3f - (2f * mid));
            if (v < t)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        // hi is the fade value wanted; the radius is how far in from the edge that value is
        // reached, as a share of the texture's half width.
        return edge * (1f - (Fade * hi));
    }

    /// <summary>How far the reach of a spot extends, relative to its footprint.</summary>
    internal static float TriggerRadius => Footprint * Mathf.Pow(2f, 0.25f);
}
