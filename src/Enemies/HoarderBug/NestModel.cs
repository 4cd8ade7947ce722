namespace BestiaryRedux.Enemies.HoarderBug;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns generated geometry into Unity objects, and works out where a bug can
/// stand beside one.
/// </summary>
public static class NestModel
{
    /// <summary>The layer of the model's visible parts.</summary>
    public const int HitLayer = 21;
    /// <summary>The layer of the solid colliders. Every piece is convex, so each can be its own collider.</summary>
    public const int SolidLayer = 11;
    /// <summary>
    /// The layer of the scan node's trigger.
    /// </summary>
    public const int ScanLayer = 22;

    // The bug's body, for the overlap checks.
    public const float BugRadius = 0.45f;
    public const float BugHeight = 1.1f;

    public static Mesh ToMesh(NestGenerator.PartData data, string name)
    {
        var mesh = new Mesh
        {
            name = name,
        };
        // The default 16-bit index format cannot address this many vertices, so larger meshes
        // switch to 32-bit.
        if (data.Vertices.Length > 65000)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        mesh.vertices = data.Vertices;
        if (data.Normals.Length == data.Vertices.Length)
        {
            mesh.normals = data.Normals;
        }

        if (data.Uvs.Length == data.Vertices.Length)
        {
            mesh.uv = data.Uvs;
        }

        mesh.triangles = data.Triangles;
        // Normals are worked out from the triangles only when none of matching length were given;
        // this must come after the triangles are set.
        if (data.Normals.Length != data.Vertices.Length)
        {
            mesh.RecalculateNormals();
        }

        // Tangents only where there are UVs to build them from.
        if (data.Uvs.Length == data.Vertices.Length)
        {
            mesh.RecalculateTangents();
        }

        mesh.RecalculateBounds();

        return mesh;
    }

    /// <returns>The game object, with every mesh under it.</returns>
    public static GameObject Build(
        NestGenerator.Result result,
        string name,
        List<Mesh> meshes = null)
    {
        var instance = new GameObject(name)
        {
            layer = HitLayer,
        };

        // Every mesh made here goes into meshes when a list is given, so the caller can destroy
        // them later.
        foreach (var (group, data) in result.Parts)
        {
            Part(instance.transform, group, ToMesh(data, $"{result.Name}_{group}"), meshes);
        }

        if (result.Lod.Count > 0)
        {
            var coarse = new GameObject("LOD1")
            {
                layer = HitLayer,
            };
            coarse.transform.SetParent(instance.transform, false);

            foreach (var (group, data) in result.Lod)
            {
                Part(coarse.transform, group, ToMesh(data, $"{result.Name}_LOD1_{group}"), meshes);
            }
        }

        if (result.Solids.Count > 0)
        {
            var floor = new GameObject("Solid")
            {
                layer = SolidLayer,
            };
            floor.transform.SetParent(instance.transform, false);

            GameObject high = null;

            for (var i = 0; i < result.Solids.Count; i++)
            {
                var place = floor;
                // Solids from HighSolidsFrom on go under a separate High child, which is made only
                // when the first one is needed.
                if (i >= result.HighSolidsFrom)
                {
                    if (high == null)
                    {
                        high = new GameObject("High")
                        {
                            layer = SolidLayer,
                        };
                        high.transform.SetParent(floor.transform, false);
                    }

                    place = high;
                }

                var shell = ToMesh(result.Solids[i], $"{result.Name}_Solid{i}");
                meshes?.Add(shell);

                var collider = place.AddComponent<MeshCollider>();
                collider.sharedMesh = shell;
                // Each solid is convex, so it can be a convex mesh collider on its own.
                collider.convex = true;
            }
        }

        var bounds = result.Above;
        var top = bounds.max.y;
        // A square trigger as wide as the model's widest side plus 0.1 m, reaching from the ground
        // to 0.15 m above its top.
        var reach = Mathf.Max(bounds.size.x, bounds.size.z) + 0.1f;
        var column = top + 0.15f;
        var body = instance.AddComponent<BoxCollider>();
        body.isTrigger = true;
        body.center = new Vector3(bounds.center.x, column / 2f, bounds.center.z);
        body.size = new Vector3(reach, column, reach);

        // A small scan trigger above the centre of the model.
        var scan = new GameObject("ScanNode")
        {
            layer = ScanLayer,
        };
        scan.transform.SetParent(instance.transform, false);
        scan.transform.localPosition = new Vector3(
            bounds.center.x,
            Mathf.Min(top * 0.6f, 1.6f),
            bounds.center.z);

        var probe = scan.AddComponent<BoxCollider>();
        probe.isTrigger = true;
        probe.size = Vector3.one * 0.5f;

        return instance;
    }

    private static void Part(Transform parent, string group, Mesh mesh, List<Mesh> meshes)
    {
        meshes?.Add(mesh);

        var piece = new GameObject(group)
        {
            layer = HitLayer,
        };
        piece.transform.SetParent(parent, false);
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.AddComponent<MeshRenderer>();
    }

    /// <summary>
    /// For use outside play, where Destroy cannot be used; DestroyMeshes is the play-time version.
    /// </summary>
    public static void DestroyMeshesImmediate(GameObject model)
    {
        if (model == null)
        {
            return;
        }

        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh != null)
            {
                UnityEngine.Object.DestroyImmediate(filter.sharedMesh);
            }
        }

        foreach (var collider in model.GetComponentsInChildren<MeshCollider>(true))
        {
            if (collider.sharedMesh != null)
            {
                UnityEngine.Object.DestroyImmediate(collider.sharedMesh);
            }
        }
    }

    /// <summary>Takes the meshes it owns, and nothing else.</summary>
    public static void DestroyMeshes(GameObject model)
    {
        // Unlike DestroyMeshesImmediate, this has no null check on the model.
        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(filter.sharedMesh);
            }
        }

        foreach (var collider in model.GetComponentsInChildren<MeshCollider>(true))
        {
            if (collider.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(collider.sharedMesh);
            }
        }
    }

    /// <summary>
    /// The distance from the pivot to the farthest corner of the bounds in the ground plane.
    /// </summary>
    public static float CornerReach(NestGenerator.Result result)
    {
        var along = Mathf.Max(Mathf.Abs(result.Above.min.x), Mathf.Abs(result.Above.max.x));
        var across = Mathf.Max(Mathf.Abs(result.Above.min.z), Mathf.Abs(result.Above.max.z));

        return Mathf.Sqrt((along * along) + (across * across));
    }

    /// <summary>Whether the bug's body would cross any solid part of this model, where it stands now.</summary>
    public static bool Inside(
        GameObject model,
        Vector3 foot,
        float radius = BugRadius,
        float height = BugHeight)
    {
        // A collider that was just moved is not in the physics scene yet until
        // the transforms are synced.
        Physics.SyncTransforms();

        // The capsule starts 0.05 m above the foot, so the floor under the bug is not counted as a
        // hit.
        var bottom = foot + (Vector3.up * (radius + 0.05f));
        // The top is kept above the bottom even when the height is less than twice the radius.
        var top = foot + (Vector3.up * Mathf.Max(height - radius, radius + 0.05f));

        foreach (var target in Physics.OverlapCapsule(
            bottom,
            top,
            radius,
            1 << SolidLayer,
            QueryTriggerInteraction.Ignore))
        {
            // Only this model's solids count; other colliders on the solid layer are ignored.
            if (target.transform.IsChildOf(model.transform))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The nearest walkable ground where the bug's body is clear of the model, out from
    /// where it was put: a quarter metre further each time, turning to either side.
    /// </summary>
    public static Vector3? FreeSpot(
        GameObject model,
        Vector3 pivot,
        Vector3 foot,
        Func<Vector3, Vector3?> walkable,
        float radius = BugRadius,
        float height = BugHeight)
    {
        var away = foot - pivot;
        away.y = 0f;
        // A foot at the pivot has no direction, so it heads forward.
        away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;

        for (var step = 0.25f; step <= 6f; step += 0.25f)
        {
            for (var i = 0; i < 16; i++)
            {
                // Sixteen tries per distance, turning 0, +22.5, -22.5, +45 and so on, out to 180
                // degrees to either side.
                var side = ((i + 1) / 2) * (i % 2 == 0 ? -1 : 1) * 22.5f;
                var spot = walkable(foot + (Quaternion.Euler(0f, side, 0f) * away * step));
                if (spot.HasValue && !Inside(model, spot.Value, radius, height))
                {
                    return spot;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Where a bug goes to get out: just past the mouth, on the floor there,
    /// or the nearest clear ground to it.
    /// </summary>
    public static Vector3? ExitSpot(
        GameObject model,
        Vector3 pivot,
        Vector3 mouth,
        Vector3 outward,
        float floorY,
        Func<Vector3, Vector3?> walkable)
    {
        var away = new Vector3(outward.x, 0f, outward.z);
        away = away.sqrMagnitude > 0.0001f
            ? away.normalized
            : new Vector3(mouth.x - pivot.x, 0f, mouth.z - pivot.z).normalized;

        // The start is 0.3 m past the mouth; the pivot passed in is one metre behind it, so the
        // search heads outward.
        var from = new Vector3(mouth.x, floorY, mouth.z) + (away * 0.3f);
        return FreeSpot(model, from - away, from, walkable);
    }
}
