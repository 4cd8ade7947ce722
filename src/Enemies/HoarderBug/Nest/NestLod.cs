using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

/// <summary>A nest's level of detail: the full model up close, its LOD1 proxy further away, and nothing
/// at all beyond the cull distance, judged by the distance to the active camera.</summary>
internal sealed class NestLod : MonoBehaviour
{
    /// <summary>Beyond this the LOD1 proxy, if the model has one, stands in for the full model.</summary>
    internal const float LodDistance = 15f;
    /// <summary>Beyond this the nest is not drawn at all.</summary>
    internal const float CullDistance = 40f;
    /// <summary>
    /// The camera distance is checked only every 0.2 seconds, not every frame.
    /// </summary>
    private const float CheckEvery = 0.2f;

    private readonly List<Renderer> full = [];
    private readonly List<Renderer> low = [];
    private float nextCheck;
    /// <summary>
    /// -1 matches no level, so the first Apply always sets the renderers.
    /// </summary>
    private int level = -1;

    internal int Level => level;

    /// <summary>Triangle counts of the full model and of its LOD1 proxy.</summary>
    internal static int FullTriangles(GameObject nest) => Triangles(nest, lod: false);
    internal static int LodTriangles(GameObject nest) => Triangles(nest, lod: true);

    private void Awake()
    {
        foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(includeInactive: true))
        {
            (IsLod(r.transform) ? low : full).Add(r);
        }
        // Full detail until the first check.
        Apply(0);
    }

    private void Update()
    {
        if (Time.time < nextCheck)
        {
            return;
        }
        nextCheck = Time.time + CheckEvery;
        Camera camera = StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null
            ? StartOfRound.Instance.activeCamera
            : Camera.main;
        if (camera == null)
        {
            return;
        }
        float distance = Vector3.Distance(camera.transform.position, transform.position);
        // Level 2 hides both sets; level 1 is used only when a proxy exists, so without one the
        // full model stays until culled.
        int want = distance > CullDistance ? 2 : distance > LodDistance && low.Count > 0 ? 1 : 0;
        Apply(want);
    }

    private void Apply(int want)
    {
        // Renderers are only touched when the level changes.
        if (want == level)
        {
            return;
        }
        level = want;
        foreach (Renderer r in full)
        {
            if (r != null)
            {
                r.enabled = want == 0;
            }
        }
        foreach (Renderer r in low)
        {
            if (r != null)
            {
                r.enabled = want == 1;
            }
        }
    }

    private static bool IsLod(Transform t)
    {
        for (Transform a = t; a != null; a = a.parent)
        {
            if (a.name == "LOD1")
            {
                return true;
            }
        }
        return false;
    }

    private static int Triangles(GameObject nest, bool lod)
    {
        int n = 0;
        foreach (MeshFilter filter in nest.GetComponentsInChildren<MeshFilter>(includeInactive: true))
        {
            if (filter.sharedMesh == null || IsLod(filter.transform) != lod)
            {
                continue;
            }
            for (int sub = 0; sub < filter.sharedMesh.subMeshCount; sub++)
            {
                // Each triangle takes three indices, so 36 indices in a submesh give 12 triangles.
                n += (int)filter.sharedMesh.GetIndexCount(sub) / 3;
            }
        }
        return n;
    }
}
