using System;
using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// The quicksand trail of every worm: the pieces laid (on the host by the brains, on the others from the host's
/// messages), made through <see cref="LeviathanRuntime.Quicksand"/>. Each frame every piece ages from its
/// <see cref="QuicksandPiece.Born"/>: from "Quicksand dries from" of its <see cref="QuicksandPiece.Life"/> on it
/// shrinks to 30 % and fades, and at its end it is removed. At most "Quicksand pieces max" live at once, the oldest
/// removed first.
/// </summary>
internal sealed class LeviathanQuicksand : MonoBehaviour
{
    private const float DriedSize = 0.3f;
    /// <summary>How far the size or fade moves before the look is set again.</summary>
    private const float LookStep = 0.01f;

    private sealed class Live
    {
        public QuicksandPiece Piece;
        public object Handle;
        public float Size = 1f;
        public float Fade = 1f;
    }

    /// <summary>Oldest first.</summary>
    private static readonly List<Live> live = new List<Live>();
    private static int made;

    private Action<Exception> report = _ => { };

    internal void Init(Action<Exception> onError) => report = onError;

    /// <summary>Makes the piece and keeps it; false when it couldn't be made here.</summary>
    internal static bool Add(QuicksandPiece piece)
    {
        var sand = LeviathanRuntime.Quicksand;
        if (sand == null) return false;
        piece.Id = ++made;
        var handle = sand.Make(in piece);
        if (handle == null) return false;
        live.Add(new Live { Piece = piece, Handle = handle });
        var max = Mathf.Max(1, Mathf.RoundToInt(LeviathanTuning.QuicksandMax.Current));
        while (live.Count > max) Remove(0);
        return true;
    }

    /// <summary>Whether the piece would lie on a live one: the middle of either inside the other.</summary>
    internal static bool Overlaps(in QuicksandPiece piece)
    {
        foreach (var l in live)
            if (Covers(l.Piece, piece.Middle) || Covers(piece, l.Piece.Middle)) return true;
        return false;
    }

    // Whether the point lies within half the piece's width of its middle line, on the level.
    private static bool Covers(in QuicksandPiece piece, Vector3 at)
    {
        var a = new Vector3(piece.From.x, 0f, piece.From.z);
        var ab = new Vector3(piece.To.x, 0f, piece.To.z) - a;
        var p = new Vector3(at.x, 0f, at.z);
        var t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return (p - (a + ab * t)).magnitude < piece.Width * 0.5f;
    }

    /// <summary>Whether quicksand can lie at the spot: the level has the vanilla quicksand to make it from and the
    /// ground there is natural. The ground's colour comes with it when known.</summary>
    internal static bool Sinkable(Vector3 at, out Color32? ground, out string why)
    {
        ground = null;
        var sand = LeviathanRuntime.Quicksand;
        if (sand == null)
        {
            why = "no quicksand layer";
            return false;
        }
        if (!sand.Available(out why)) return false;
        if (!LeviathanPath.NaturalGroundAt(at, out var surface))
        {
            why = "not natural ground (" + surface + ")";
            return false;
        }
        var under = LeviathanDirt.SurfaceUnder(at);
        var colour = under.Flat ?? under.Tint;
        if (colour.HasValue) ground = colour.Value;
        why = "";
        return true;
    }

    /// <summary>The live pieces, oldest first, each with its size and fade now.</summary>
    internal static void Pieces(List<(QuicksandPiece, float, float)> into)
    {
        into.Clear();
        foreach (var l in live) into.Add((l.Piece, l.Size, l.Fade));
    }

    private void Update()
    {
        try
        {
            Age(LeviathanBrain.Now);
        }
        catch (Exception e)
        {
            report(e);
        }
    }

    private static void Age(float now)
    {
        var sand = LeviathanRuntime.Quicksand;
        var dries = Mathf.Clamp(LeviathanTuning.QuicksandDries.Current, 0f, 0.95f);
        for (var i = live.Count - 1; i >= 0; i--)
        {
            var l = live[i];
            var age = (now - l.Piece.Born) / Mathf.Max(0.01f, l.Piece.Life);
            if (age >= 1f || sand == null)
            {
                Remove(i);
                continue;
            }
            // Fresh until it starts drying up, then down to DriedSize and out, evenly to its end.
            var dry = Mathf.Clamp01((age - dries) / (1f - dries));
            var size = Mathf.Lerp(1f, DriedSize, dry);
            var fade = 1f - dry;
            if (Mathf.Abs(size - l.Size) < LookStep && Mathf.Abs(fade - l.Fade) < LookStep) continue;
            l.Size = size;
            l.Fade = fade;
            sand.Look(l.Handle, size, fade);
            sand.Shrink(l.Handle, size);
        }
    }

    private static void Remove(int i)
    {
        var l = live[i];
        live.RemoveAt(i);
        LeviathanRuntime.Quicksand?.Remove(l.Handle);
    }

    /// <summary>The module is off: every piece goes.</summary>
    private void OnDestroy()
    {
        for (var i = live.Count - 1; i >= 0; i--) Remove(i);
    }
}
