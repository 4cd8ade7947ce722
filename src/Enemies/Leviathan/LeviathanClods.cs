using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// The clods the dirt throws, built here with UVs so a surface's texture can go on them: four lumpy, flattened
/// stones about a metre across (two for the sand renderer, two for the dark earth), each one submesh of
/// 240 vertices, and the same four as low ones of 60 vertices for the far layer.
/// </summary>
internal static class LeviathanClods
{
    private const int Count = 4;
    private const int Rows = 12, Columns = 20;
    private const int LowRows = 6, LowColumns = 10;
    private const int Bumps = 5;
    /// <summary>How flat a clod is: its height against its width.</summary>
    private const float Flat = 0.7f;

    /// <summary>The near clods: sand, sand, dark earth, dark earth.</summary>
    internal static Mesh[] Build() => Make(Rows, Columns, "clod");

    /// <summary>The same clods with a quarter of the vertices, for the far layer.</summary>
    internal static Mesh[] BuildLow() => Make(LowRows, LowColumns, "far clod");

    private static Mesh[] Make(int rows, int columns, string what)
    {
        var meshes = new Mesh[Count];
        for (var k = 0; k < Count; k++) meshes[k] = Clod(k, rows, columns, what);
        return meshes;
    }

    // A sphere of rows × columns vertices (the seam and the poles repeated so each has its own UV), pushed out by a
    // few bumps of its own and flattened.
    private static Mesh Clod(int k, int rows, int columns, string what)
    {
        // The bumps come from the clod's number only, so the near and the far clod have one shape.
        var rng = new System.Random(7919 * (k + 1));
        var at = new Vector3[Bumps];
        var size = new float[Bumps];
        for (var b = 0; b < Bumps; b++)
        {
            at[b] = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f).normalized;
            size[b] = 0.35f * ((float)rng.NextDouble() - 0.4f);
        }

        var vertices = new List<Vector3>(rows * columns);
        var uvs = new List<Vector2>(rows * columns);
        for (var i = 0; i < rows; i++)
        {
            var v = (float)i / (rows - 1);
            var theta = Mathf.PI * (1f - v);
            for (var j = 0; j < columns; j++)
            {
                var u = (float)j / (columns - 1);
                var phi = 2f * Mathf.PI * u;
                var dir = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                var r = 1f;
                for (var b = 0; b < Bumps; b++) r += size[b] * Mathf.Pow(Mathf.Max(0f, Vector3.Dot(dir, at[b])), 3f);
                vertices.Add(new Vector3(dir.x, dir.y * Flat, dir.z) * (0.5f * r));
                uvs.Add(new Vector2(u, v));
            }
        }

        var triangles = new List<int>((rows - 1) * (columns - 1) * 6);
        for (var i = 0; i + 1 < rows; i++)
        {
            for (var j = 0; j + 1 < columns; j++)
            {
                // Wound so the faces look outwards.
                int a = i * columns + j, b = a + columns, c = b + 1, d = a + 1;
                triangles.Add(a); triangles.Add(b); triangles.Add(c);
                triangles.Add(a); triangles.Add(c); triangles.Add(d);
            }
        }

        var mesh = new Mesh { name = $"BestiaryRedux Leviathan {what} {k}" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
