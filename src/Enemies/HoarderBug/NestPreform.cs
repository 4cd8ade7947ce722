namespace BestiaryRedux.Enemies.HoarderBug;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What one preformed nest starts a round with, as numbers.
/// </summary>
public static class NestPreform
{
    /// <summary>
    /// Whether any enemy that is indoors can spawn bugs.
    /// </summary>
    public static bool CanSpawnBugs(
        IEnumerable<(bool Indoors, int BugPower)> indoorEnemies) =>
        indoorEnemies.Any(e => e.Indoors && e.BugPower > 0);

    /// <summary>Whether this slot grows at all: a nest is rollable, not a certainty.</summary>
    public static bool Rolls(int chance, bool forced, Random rng) =>
        forced || rng.Next(100) < Math.Max(0, Math.Min(100, chance));

    /// <summary>
    /// One round's stage, inclusive of both ends.
    /// </summary>
    public static int Stage(int min, int max, Random rng)
    {
        min = Math.Max(1, Math.Min(NestGrowth.MaxStage, min));
        max = Math.Max(1, Math.Min(NestGrowth.MaxStage, max));
        // The ends are clamped to 1..MaxStage; when max is below min, min is used. Next's upper
        // bound is exclusive, hence the +1.
        return max > min ? rng.Next(min, max + 1) : min;
    }

    /// <summary>
    /// The highest stage up to <paramref name="wanted"/> whose model still fits and is
    /// bigger than the one before it; 0 when not even the first one is.
    /// </summary>
    public static int HighestFit(int wanted, Func<int, NestGenerator.Result> model)
    {
        var chosen = 0;
        NestGenerator.Result at = null;
        for (var i = 1; i <= wanted; i++)
        {
            var next = model(i);
            // The search stops at the first stage that fails, even if a later one would fit.
            if (next == null || NoRoom(at, next) != null)
            {
                break;
            }

            chosen = i;
            at = next;
        }

        return chosen;
    }

    /// <summary>
    /// Why a candidate nest is refused, written for the log that shows it. Null means
    /// there is nothing to refuse.
    /// </summary>
    public static string NoRoom(NestGenerator.Result now, NestGenerator.Result next)
    {
        // A model with no triangles or shorter than 0.3 m is refused, even as the first stage.
        if (next.Triangles == 0 || next.Above.max.y < 0.3f)
        {
            return "nothing of it fits there";
        }

        if (now == null)
        {
            return null;
        }

        var rises = next.Above.max.y - now.Above.max.y;
        var broad = System.Math.Max(next.Above.size.x, next.Above.size.z) - System.Math.Max(now.Above.size.x, now.Above.size.z);

        // A rise and a widening both smaller than this count as none.
        return rises < 0.05f && broad < 0.05f
            ? $"it would be no bigger ({next.Above.max.y:0.00} m tall, {System.Math.Max(next.Above.size.x, next.Above.size.z):0.00} m wide)"
            : null;
    }

    /// <summary>
    /// How many more bugs may spawn now, by the power left and by the count left.
    /// </summary>
    public static int Allowed(float maxPower, float power, float bugPower, int maxCount, int spawned, bool disabled)
    {
        if (disabled)
        {
            return 0;
        }

        // The small epsilon keeps a float sum that lands just under a whole bug from losing it.
        // Zero bug power leaves only the count as the limit.
        var byPower = bugPower <= 0f ? int.MaxValue : (int)System.Math.Floor((maxPower - power) / bugPower + 1e-4);
        return System.Math.Max(0, System.Math.Min(byPower, maxCount - spawned));
    }

    /// <summary>
    /// How many bugs a stage gets for itself, and whether a guard comes with them.
    /// The stage comes down until they fit; at the first stage, what is allowed
    /// goes to the guard first and the rest inside.
    /// </summary>
    public static Bugs Plan(int stage, int perStage, int allowed)
    {
        stage = Math.Max(NestGrowth.StoreFromStage, stage);
        perStage = Math.Max(0, perStage);
        allowed = Math.Max(0, allowed);

        // Each stage wants stage * perStage bugs inside plus one guard. With perStage 2 and 5
        // allowed, stage 3 wants 7, so it drops to stage 2, which wants 5.
        while (stage > NestGrowth.StoreFromStage && (stage * perStage) + 1 > allowed)
        {
            stage--;
        }

        var wanted = (stage * perStage) + 1;
        return allowed >= wanted
            ? new Bugs(stage, stage * perStage, true)
            : new Bugs(stage, Math.Max(0, allowed - 1), allowed >= 1);
    }

    /// <summary>
    /// One round's load of items: one or two per stage, capped by
    /// <paramref name="capacity"/> unless that is unlimited.
    /// </summary>
    public static int ItemCount(int stage, Random rng, int capacity = NestGrowth.Unlimited)
    {
        var count = 0;
        for (var i = 0; i < stage; i++)
        {
            count += 1 + rng.Next(2);
        }

        // A negative capacity counts as unlimited here.
        return capacity >= 0 ? Math.Min(count, capacity) : count;
    }

    /// <summary>
    /// Which entry a roll with these rarities lands on, or -1 when there is nothing
    /// to roll: no entries at all, or every entry weighted to nothing.
    /// </summary>
    public static int Pick(IList<int> rarities, Random rng)
    {
        var total = 0;
        foreach (var rarity in rarities)
        {
            total += Math.Max(0, rarity);
        }

        if (total <= 0)
        {
            return -1;
        }

        // With rarities 3, 0 and 2, rolls 0-2 land on entry 0 and 3-4 on entry 2; negative weights
        // count as zero.
        var roll = rng.Next(total);
        for (var i = 0; i < rarities.Count; i++)
        {
            roll -= Math.Max(0, rarities[i]);
            if (roll < 0)
            {
                return i;
            }
        }

        return rarities.Count - 1;
    }

    /// <summary>
    /// One roll's worth of scrap value, scaled by <paramref name="multiplier"/>.
    /// The high end is never allowed below the low one.
    /// </summary>
    public static int Value(int min, int max, float multiplier, Random rng) =>
        (int)(rng.Next(min, Math.Max(min, max)) * multiplier);

    /// <summary>A stage's own bugs: how many are inside, and whether a guard stands with them.</summary>
    public readonly struct Bugs
    {
        public readonly int Stage;
        public readonly int Inside;
        public readonly bool Guard;
        public int Total => this.Inside + (this.Guard ? 1 : 0);

        public Bugs(int stage, int inside, bool guard)
        {
            this.Stage = stage;
            this.Inside = inside;
            this.Guard = guard;
        }
    }
}
