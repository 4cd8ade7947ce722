using System;
using System.Collections.Generic;
using System.Linq;

namespace BestiaryRedux.Enemies.HoarderBug;

/// <summary>
/// The items kept in a nest, held as a list and hidden rather than parented
/// under it.
///
/// Everything that touches the game goes through the world, which keeps this
/// free of Unity.
/// </summary>
public sealed class NestStorage<TItem, TBug> where TItem : class where TBug : class
{
    private readonly INestWorld<TItem, TBug> world;
    private readonly List<TItem> stored = new();
    private readonly HashSet<TItem> flagged = new();

    public NestStorage(INestWorld<TItem, TBug> world) => this.world = world;

    public int Count => stored.Count;

    /// <summary>
    /// Items destroyed since they were stored are left out, though they stay in the list until Tick
    /// drops them.
    /// </summary>
    public IEnumerable<TItem> Items => stored.Where(i => !world.Gone(i));

    public bool Contains(TItem item) => stored.Contains(item);

    /// <summary>
    /// Hides the item and keeps it, clearing any bug that was after it. If
    /// hiding it fails, it is shown again and refused.
    /// </summary>
    public NestStoreResult Store(TItem item)
    {
        if (world.Gone(item)) return NestStoreResult.Gone;
        // Storing an item twice is not an error; it reports it as stored.
        if (stored.Contains(item)) return NestStoreResult.Stored;
        if (!world.Storable(item)) return NestStoreResult.Refused;
        if (world.Busy(item)) return NestStoreResult.NotYet;
        try
        {
            world.Hide(item);
        }
        catch (Exception ex)
        {
            world.Failed(item, "hiding it", ex);
            // The item is shown again in case the hide had half happened, and then refused so it
            // is not tried again.
            Show(item);
            world.Refuse(item);
            return NestStoreResult.Failed;
        }
        // The item is listed only once hiding it has worked, so a failed store leaves nothing
        // behind.
        stored.Add(item);
        ClearTargets(item);
        return NestStoreResult.Stored;
    }

    public bool Take(TItem item)
    {
        if (!stored.Remove(item)) return false;
        flagged.Remove(item);
        // A destroyed item is taken out without being shown.
        if (!world.Gone(item)) Show(item);
        return true;
    }

    /// <summary>Takes everything, so that it is not destroyed by whatever happens to the nest.</summary>
    public List<TItem> TakeAll()
    {
        // Taken from Items, so destroyed ones are not returned; the clears below drop those as
        // well.
        var taken = Items.ToList();
        foreach (var item in taken) Take(item);
        stored.Clear();
        flagged.Clear();
        return taken;
    }

    public void Refuse(TItem item) => world.Refuse(item);

    public void Clear()
    {
        stored.Clear();
        flagged.Clear();
    }

    /// <summary>
    /// One pass: drops what was destroyed, gives up what a player or a bug has
    /// picked up, warns once about anything unsafe, and stops bugs chasing or
    /// holding what is stored or gone.
    /// </summary>
    public Report Tick()
    {
        var report = new Report();
        // The loop runs backwards because Take and RemoveAt both remove from the list during it.
        for (var i = stored.Count - 1; i >= 0; i--)
        {
            var item = stored[i];
            if (world.Gone(item))
            {
                stored.RemoveAt(i);
                flagged.Remove(item);
                report.Destroyed++;
            }
            else if (world.HeldByPlayer(item))
            {
                report.TakenByPlayer.Add(world.Name(item));
                Take(item);
            }
            else if (world.HeldByBug(item))
            {
                report.TakenByBug.Add(world.Name(item));
                Take(item);
            }
            else
            {
                string risk;
                try { risk = world.Check(item); }
                catch (Exception ex)
                {
                    world.Failed(item, "checking it", ex);
                    risk = "checking it threw " + ex.GetType().Name;
                }
                // flagged.Add is false for an item already reported, so each unsafe item is
                // reported once until it leaves the nest.
                if (risk.Length > 0 && flagged.Add(item)) report.Unsafe.Add((item, risk));
            }
        }
        foreach (var bug in world.Bugs())
        {
            var target = world.Target(bug);
            // Bugs stop chasing items that are now stored or destroyed.
            if (target != null && (world.Gone(target) || stored.Contains(target)))
            {
                world.ClearTarget(bug);
                report.TargetsCleared++;
            }
            if (world.HoldsGone(bug))
            {
                world.LetGo(bug);
                report.LetGo++;
            }
        }
        report.Forgotten = world.ForgetGone();
        return report;
    }

    private void Show(TItem item)
    {
        try { world.Show(item); }
        catch (Exception ex) { world.Failed(item, "showing it again", ex); }
    }

    private void ClearTargets(TItem item)
    {
        foreach (var bug in world.Bugs())
            if (ReferenceEquals(world.Target(bug), item)) world.ClearTarget(bug);
    }

    /// <summary>What one tick did. Kept so the caller can explain it to someone watching.</summary>
    public sealed class Report
    {
        public int Destroyed;
        public int TargetsCleared;
        public int LetGo;
        public int Forgotten;
        public readonly List<string> TakenByPlayer = new();
        public readonly List<string> TakenByBug = new();
        public readonly List<(TItem, string)> Unsafe = new();

        public bool Any => Destroyed + TargetsCleared + LetGo + Forgotten + TakenByPlayer.Count + TakenByBug.Count + Unsafe.Count > 0;
    }
}
