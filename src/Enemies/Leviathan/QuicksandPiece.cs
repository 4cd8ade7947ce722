using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// One piece of the quicksand trail: a strip on the ground from <see cref="From"/> to <see cref="To"/>, as wide as the
/// body was across the ground at each end, or a round patch (<see cref="Patch"/>) at one spot; it lives
/// <see cref="Life"/> seconds from <see cref="Born"/>.
/// </summary>
internal struct QuicksandPiece
{
    /// <summary>The ground points at the strip's two ends (the same point for a patch).</summary>
    public Vector3 From, To;
    /// <summary>Level directions across the strip at each end (none for a patch).</summary>
    public Vector3 FromSide, ToSide;
    public float FromWidth, ToWidth;
    public bool Patch;
    /// <summary>Picks one of the stamp's looks.</summary>
    public byte Variant;
    public float Born;
    public float Life;
    /// <summary>The colour of the ground under it, when known.</summary>
    public Color32? Ground;
    /// <summary>Numbered when it is added to the trail.</summary>
    public int Id;

    /// <summary>The strip's middle on the ground.</summary>
    public Vector3 Middle => (From + To) * 0.5f;

    /// <summary>The level direction from its start to its end; forward for a patch or a strip too short to have one.</summary>
    public Vector3 Along
    {
        get
        {
            var d = To - From;
            d.y = 0f;
            return d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
        }
    }

    /// <summary>Its width: the wider of its ends.</summary>
    public float Width => Mathf.Max(FromWidth, ToWidth);

    /// <summary>Its level length between the two ends.</summary>
    public float Length => new Vector2(To.x - From.x, To.z - From.z).magnitude;

    /// <summary>
    /// Its edge on the ground, round it: a circle for a patch; for a strip its two straight sides, each end rounded
    /// out by a fifth of its width as the stamp is. The round parts have a point at most <paramref name="step"/>
    /// metres apart.
    /// </summary>
    public void Outline(float step, List<Vector3> into)
    {
        into.Clear();
        step = Mathf.Max(0.1f, step);
        if (Patch)
        {
            var r = FromWidth * 0.5f;
            var n = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * r / step));
            for (var i = 0; i < n; i++)
            {
                var a = 2f * Mathf.PI * i / n;
                into.Add(From + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
            return;
        }

        var along = Along;
        End(To, Side(ToSide, along), ToWidth, along, step, into);
        End(From, -Side(FromSide, along), FromWidth, -along, step, into);
    }

    // A side given as none is taken square to the strip.
    private static Vector3 Side(Vector3 side, Vector3 along)
    {
        side.y = 0f;
        return side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.Cross(Vector3.up, along);
    }

    // One end's half: from its right edge round the rounded end to its left edge.
    private static void End(Vector3 at, Vector3 side, float width, Vector3 outward, float step, List<Vector3> into)
    {
        var half = width * 0.5f;
        var n = Mathf.Max(2, Mathf.CeilToInt(Mathf.PI * half / step));
        for (var i = 0; i <= n; i++)
        {
            var a = Mathf.PI * i / n;
            into.Add(at + side * (Mathf.Cos(a) * half) + outward * (Mathf.Sin(a) * 0.2f * width));
        }
    }
}
