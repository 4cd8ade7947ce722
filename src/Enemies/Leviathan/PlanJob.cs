using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// One attack's planning (<see cref="LeviathanAttack.Steps"/>) run a step at a time: each <see cref="Step"/> goes on
/// while the frame's shared planning budget lasts, so a plan can span frames. Once <see cref="Done"/>, the plan is in
/// <see cref="Result"/>, or <see cref="Why"/> says why nothing fits.
/// </summary>
internal sealed class PlanJob
{
    internal readonly AttackKind Kind;
    internal readonly Vector3 Start;
    internal readonly Vector3 Target;
    internal readonly LeviathanBrain Worm;
    internal readonly System.Random Rng;
    internal readonly bool FitOnly;
    /// <summary>Where on the followed path the plan will be joined; null plans from the head as it is.</summary>
    internal readonly float? JoinAt;

    internal bool Done { get; private set; }
    internal AttackPlan Result { get; private set; }
    /// <summary>Why nothing fits (set by the planner), "" once it succeeded.</summary>
    internal string Why = "";
    /// <summary>Time spent in the steps so far.</summary>
    internal double Ms { get; private set; }
    /// <summary>Rays the steps cast so far.</summary>
    internal int Rays { get; private set; }
    /// <summary>Frames that ran a step of it.</summary>
    internal int Frames { get; private set; }

    private readonly IEnumerator<bool> steps;
    private int lastFrame = -1;

    internal PlanJob(AttackKind kind, Vector3 start, Vector3 target, LeviathanBrain worm, System.Random rng, bool fitOnly, float? joinAt)
    {
        Kind = kind;
        Start = start;
        Target = target;
        Worm = worm;
        Rng = rng;
        FitOnly = fitOnly;
        JoinAt = joinAt;
        steps = LeviathanAttack.Steps(this).GetEnumerator();
    }

    /// <summary>Runs steps while this frame's planning budget lasts; a step once begun runs to its end.</summary>
    internal void Step()
    {
        while (!Done && LeviathanPlanBudget.Left) Advance();
    }

    /// <summary>Runs every step now, whatever the budget.</summary>
    internal void RunAll()
    {
        while (!Done) Advance();
    }

    /// <summary>The planner's result; ends the job.</summary>
    internal void Succeed(AttackPlan plan)
    {
        Result = plan;
        Why = "";
        Done = true;
    }

    /// <summary>A line of the planner's for the log.</summary>
    internal void Note(string text) => LeviathanRuntime.Debug(text);

    private void Advance()
    {
        if (lastFrame != Time.frameCount)
        {
            lastFrame = Time.frameCount;
            Frames++;
        }
        var mark = LeviathanCost.Start();
        bool more;
        try
        {
            more = steps.MoveNext();
        }
        finally
        {
            double ms = mark.Ms;
            Ms += ms;
            Rays += mark.RaysSince;
            LeviathanPlanBudget.Spend(ms);
        }
        if (more && !Done) return;
        // A plan ends the search at once; a search that ran out without one says why.
        if (!Done && string.IsNullOrEmpty(Why)) Why = "nothing fits";
        Done = true;
        steps.Dispose();
    }
}
