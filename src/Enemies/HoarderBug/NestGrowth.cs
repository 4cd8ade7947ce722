namespace BestiaryRedux.Enemies.HoarderBug;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// How a spawned nest feeds, grows, stores items, and breaks.
/// </summary>
internal sealed class NestGrowth
{
    /// <summary>
    /// Score is per bug per minute at full speed; items add a flat amount each, scaled by the same
    /// speed percent.
    /// </summary>
    internal const float ScorePerMinute = 1f;
    internal const float ScorePerItem = 2f;
    internal const float AtNestRange = 6f;
    internal const float BugCheckEvery = 5f;
    internal const float GrowCheckEvery = 3f;
    /// <summary>
    /// Growth steps are spaced at least this far apart, even when the score already passes the next
    /// threshold.
    /// </summary>
    internal const float MinSecondsBetweenSteps = 30f;
    /// <summary>
    /// Stage 1 is the first stage that stores items and the one that sets health to full.
    /// </summary>
    internal const int StoreFromStage = 1;
    internal const int DefaultHealth = 4;
    internal const int MaxStage = 5;
    internal const int DefaultStorePerStage = 3;
    /// <summary>
    /// Marks a capacity with no cap; it is never a count, so Room turns it into int.MaxValue.
    /// </summary>
    internal const int Unlimited = -1;

    /// <summary>Each stage past the first adds one hit point to the base.</summary>
    internal static int MaxHealthFor(int stage, int baseHealth) => stage > 0 ? baseHealth + (stage - 1) : 0;
    /// <summary>The score needed to reach a stage.</summary>
    internal static float Threshold(int stage) => Thresholds[Mathf.Clamp(stage, 1, MaxStage) - 1];

    internal float SpeedPercent = 100f;
    internal int BaseHealth = DefaultHealth;
    internal int StorePerStage = DefaultStorePerStage;

    internal float Score { get; private set; }
    internal int Stage { get; private set; }
    internal bool Broken { get; private set; }
    internal int Health { get; private set; }
    /// <summary>
    /// Zero before the first stage, so an unspawned nest cannot be hit.
    /// </summary>
    internal int MaxHealth => MaxHealthFor(Stage, BaseHealth);
    /// <summary>Once set, it never grows from then on.</summary>
    internal bool Stopped { get; private set; }

    /// <summary>
    /// Threshold clamps its stage, but Stage + 1 here is at most MaxStage because of the check
    /// before it.
    /// </summary>
    internal bool ReadyToGrow => !Broken && !Stopped && Stage < MaxStage && Score >= Threshold(Stage + 1);
    internal bool Stores => !Broken && Stage >= StoreFromStage;
    internal int Capacity => CapacityFor(Stage, MaxStage, StorePerStage);
    internal bool HasRoom(int stored) => Stores && Room(Capacity, stored) > 0;

    /// <summary>
    /// How many things it may hold. Below <see cref="StoreFromStage"/>, none;
    /// unlimited from the last stage on.
    /// </summary>
    internal static int CapacityFor(int stage, int lastStage, int perStage)
    {
        if (stage < StoreFromStage)
        {
            return 0;
        }

        // With three per stage, stages 1 to 4 hold 3, 6, 9 and 12, and stage 5 is unlimited. A
        // negative perStage counts as zero.
        return stage >= lastStage ? Unlimited : stage * Mathf.Max(0, perStage);
    }

    /// <summary>The spaces left. Unlimited is the biggest number there is, not a number to add.</summary>
    internal static int Room(int capacity, int stored) =>
        capacity == Unlimited ? int.MaxValue : Mathf.Max(0, capacity - stored);

    /// <summary>The capacity, written so it can be printed.</summary>
    internal static string CapacityText(int capacity) => capacity == Unlimited ? "unlimited" : capacity.ToString();

    /// <summary>
    /// Takes what lands in the nest's space into its store while there is room,
    /// and puts the rest out. Whatever room is left is then filled from
    /// <paramref name="pileOldestFirst"/>, oldest first, skipping anything
    /// already stored or put out.
    /// </summary>
    internal static void Swallow<T>(
        int room,
        IList<T> inSpace,
        IList<T> pileOldestFirst,
        List<T> store,
        List<T> putOut)
    {
        // Items in the nest's space come first, in the given order; once room runs out the rest go
        // to putOut, never into store.
        foreach (var item in inSpace)
        {
            if (room > 0)
            {
                store.Add(item);
                room--;
                continue;
            }

            putOut.Add(item);
        }

        foreach (var item in pileOldestFirst)
        {
            if (room <= 0)
            {
                break;
            }

            // Contains on a list is linear, so a large pile costs store size times pile size here.
            if (store.Contains(item) || putOut.Contains(item))
            {
                continue;
            }

            store.Add(item);
            room--;
        }
    }
    /// <summary>
    /// Item ids already scored, so a second AddItem for the same id adds nothing until Reset.
    /// </summary>
    private readonly HashSet<ulong> counted = new();

    /// <summary>When it last grew, or never.</summary>
    internal float LastStepAt { get; private set; } = float.NegativeInfinity;

    /// <summary>
    /// Adds score for the time bugs spent at the nest, more for more bugs.
    /// Nothing is added when no bug is there.
    /// </summary>
    internal float AddBugTime(int bugsAtNest, float seconds)
    {
        if (Broken || bugsAtNest <= 0 || seconds <= 0f)
        {
            return 0f;
        }

        // Two bugs for 30 s at 100% add 2 * 1 * 30 / 60 = 1 point.
        var add = bugsAtNest * ScorePerMinute * seconds / 60f * SpeedPercent / 100f;
        Score += add;
        return add;
    }

    /// <summary>An item counts once, however long it sits at the nest.</summary>
    internal float AddItem(ulong id)
    {
        if (Broken || !counted.Add(id))
        {
            return 0f;
        }

        var add = ScorePerItem * SpeedPercent / 100f;
        Score += add;
        return add;
    }

    /// <summary>
    /// Why a nest that is ready to grow has not: the wait since the last step,
    /// or else <paramref name="blocked"/>. Empty when it is not ready.
    /// </summary>
    internal string WhyNotGrow(float now, string blocked)
    {
        if (!ReadyToGrow)
        {
            return "";
        }

        // With the last step at 100 and now 110, this gives 20, shown as "20 s until the next step
        // may come".
        if (now - LastStepAt < MinSecondsBetweenSteps)
        {
            var wait = MinSecondsBetweenSteps - (now - LastStepAt);
            return $"{wait:0} s until the next step may come";
        }

        return blocked;
    }

    /// <summary>
    /// One more stage. The first stage starts at full health; later ones add
    /// the hit points the stage gains.
    /// </summary>
    internal void Grow(float now)
    {
        if (Broken || Stage >= MaxStage)
        {
            return;
        }

        // The old maximum is taken before Stage changes, so the difference below is the hit points
        // this stage adds.
        var beforeMax = MaxHealth;

        Stage++;
        LastStepAt = now;
        // With base 4, going from stage 2 to 3 raises the maximum from 5 to 6, so health 3 becomes
        // 4. Damage taken earlier stays taken.
        Health = Stage == StoreFromStage ? MaxHealth : Mathf.Min(MaxHealth, Health + MaxHealth - beforeMax);
    }

    /// <summary>Stops all further growth.</summary>
    internal void Stop()
    {
        Stopped = true;
    }

    /// <summary>A new base hit point count; health keeps the same share of the maximum.</summary>
    internal void SetBaseHealth(int value)
    {
        // Base health is never below one.
        value = Mathf.Max(1, value);
        if (value == BaseHealth)
        {
            return;
        }

        // A nest at stage 0 has no maximum, so it counts as whole.
        var fraction = MaxHealth > 0 ? (float)Health / MaxHealth : 1f;

        BaseHealth = value;
        // A grown nest keeps at least one hit point, so a change of base health never breaks it.
        Health = Mathf.Max(Stage > 0 ? 1 : 0, Mathf.RoundToInt(MaxHealth * fraction));
    }

    /// <returns>Whether that hit broke it.</returns>
    internal bool Hit(int damage)
    {
        if (Broken || Stage <= 0 || damage <= 0)
        {
            return false;
        }

        // Health never goes below zero; reaching zero sets Broken, and Broken is never cleared
        // except by Reset or Apply.
        Health = Mathf.Max(0, Health - damage);
        if (Health > 0)
        {
            return false;
        }

        Broken = true;
        return true;
    }

    /// <summary>
    /// Where the <paramref name="i"/>th of <paramref name="count"/> goes when it breaks:
    /// rings of ten, each one wider and turned a little further.
    /// </summary>
    internal static Vector3 BreakSpot(int i, int count, float turnDegrees, float radius)
    {
        var ring = i / 10;
        // The last ring may hold fewer than ten, so its items are spread evenly around the full
        // circle.
        var perRing = System.Math.Min(10, count - ring * 10);
        // Each ring is turned a further 0.3 radians and sits 0.6 m further out, so rings do not
        // line up.
        var angle = turnDegrees * Mathf.Deg2Rad + i % 10 * Mathf.PI * 2f / perRing + ring * 0.3f;
        var at = radius + ring * 0.6f;

        return new Vector3(Mathf.Cos(angle) * at, 0f, Mathf.Sin(angle) * at);
    }

    /// <summary>Puts back a recorded state.</summary>
    internal void Apply(int stage, bool broken, bool stopped, int health, float score)
    {
        // Only the stage is clamped; health and score are taken as given, and LastStepAt and the
        // counted items are left as they were.
        Stage = Mathf.Clamp(stage, 0, MaxStage);
        Broken = broken;
        Stopped = stopped;
        Health = health;
        Score = score;
    }

    internal void Reset()
    {
        Score = 0f;
        Stage = 0;
        Broken = false;
        Stopped = false;
        Health = 0;
        LastStepAt = float.NegativeInfinity;
        counted.Clear();
    }

    /// <summary>
    /// The score needed for stages 1 to 5, in order; MaxStage indexes into this array.
    /// </summary>
    internal static readonly float[] Thresholds =
    {
        8f, 25f, 50f, 95f, 160f,
    };
}
