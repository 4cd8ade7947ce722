using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>The time every worm's attack planning shares in one frame (<see cref="PlanJob.Step"/>): a job goes on
/// while the frame has some left.</summary>
internal static class LeviathanPlanBudget
{
    /// <summary>The frame's planning time in milliseconds (the "budget 2 ms" of the hunt cost in the log).</summary>
    internal const double FrameMs = 2.0;

    private static int frame = -1;
    private static double spent;

    /// <summary>Starts the accounting afresh: nothing spent yet.</summary>
    internal static void Prepare()
    {
        frame = Time.frameCount;
        spent = 0;
    }

    /// <summary>What the planning has spent this frame so far.</summary>
    internal static double SpentMs
    {
        get
        {
            Roll();
            return spent;
        }
    }

    /// <summary>Whether this frame has planning time left.</summary>
    internal static bool Left => SpentMs < FrameMs;

    internal static void Spend(double ms)
    {
        Roll();
        spent += ms;
    }

    // A new frame starts with the whole budget.
    private static void Roll()
    {
        if (frame == Time.frameCount) return;
        frame = Time.frameCount;
        spent = 0;
    }
}
