using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// One planned attack: its kind, the path the head follows from <see cref="Offset"/> on the followed path, and the
/// distances along that path where its phases begin, with the spots its sounds and warnings play at.
/// </summary>
internal sealed class AttackPlan
{
    public AttackKind Kind;
    /// <summary>The attack's own path; joined in place to the followed path when it is put on.</summary>
    public LeviathanPath Path;
    /// <summary>Where on the followed path the attack's path starts.</summary>
    public float Offset;
    public Vector3 Exit;
    public Vector3 Target;
    public Vector3 Dive;
    /// <summary>Along <see cref="Path"/>: where the warning ends, the head breaks out, the dive begins, the Charge's
    /// run ends and the From below holds; 0 where the kind has none.</summary>
    public float WarnUntil, BreakOut, DiveAt, DiveFrom, Hold;
    /// <summary>How fast it rides through the warning; 0 leaves it to the tuning.</summary>
    public float WarnSpeed;
    public float Height, ArcLength, Launch, RunUp;
    /// <summary>The arc's highest point; none for the Charge.</summary>
    public Vector3? Peak;
    public string Shape = "";
    /// <summary>Points along the path up to a little past the dive, for the display.</summary>
    public readonly List<Vector3> Preview = new List<Vector3>();

    /// <summary>After <see cref="Path"/> was joined in place, carries the distances along it across the join, as
    /// <see cref="LeviathanBrain.PlannedPath"/> does for the dive.</summary>
    internal void Rejoined()
    {
        if (Path == null) return;
        WarnUntil = Path.Map(WarnUntil);
        BreakOut = Path.Map(BreakOut);
        DiveAt = Path.Map(DiveAt);
        DiveFrom = Path.Map(DiveFrom);
        Hold = Path.Map(Hold);
    }
}
