using System;
using System.Collections.Generic;
using System.Linq;

namespace BestiaryRedux.Enemies.HoarderBug;

/// Who lives in the nest and who looks out.
public sealed class NestResidents<TBug> where TBug : class {
	/// <summary>
	/// The world is asked for its bugs on every tick; only those it returns keep a state here.
	/// </summary>
	private readonly INestBugs<TBug> world;
	private readonly Random rng;
	/// <summary>
	/// Keyed by reference, so a bug that the world stops returning loses its state on the next
	/// tick.
	/// </summary>
	private readonly Dictionary<TBug, State> states = new();
	private readonly List<TBug> bugs = new();
	private readonly List<TBug> gone = new();
	public NestResidents(INestBugs<TBug> world, int seed) { this.world = world; rng = new Random(seed); }
	/// How many at most may be inside at once: the stage × the bugs per stage.
	public int PerStage = 1;
	/// In %: how often a bug that rolls decides to leave
	public int LeaveChance = 50;
	/// A bug may decide every this much, in random order
	public const float RollMin = 30, RollMax = 90;

	public TBug Guard { get; private set; }
	/// <summary>
	/// Counts only the bugs the last tick kept, so it can fall behind the world until the next
	/// tick.
	/// </summary>
	public int InsideCount => states.Values.Count(s => s.Inside);
	public IEnumerable<TBug> Inside => states.Where(kv => kv.Value.Inside).Select(kv => kv.Key).ToList();
	/// <summary>
	/// Negative stage or PerStage counts as zero, e.g. stage 3 with PerStage 2 lets 6 in and stage
	/// -1 lets none in.
	/// </summary>
	public int Capacity(int stage) => Math.Max(0, stage) * Math.Max(0, PerStage);
	public bool IsInside(TBug bug) => states.TryGetValue(bug, out var s) && s.Inside;
	/// The next time anything here might happen (seconds from now).
	public float NextRoll(float now) => states.Count == 0 ? -1
		: Math.Max(0, states.Where(kv => kv.Key != Guard).Select(kv => kv.Value.NextRoll).DefaultIfEmpty(now - 1).Min() - now);

	/// One pass over the bugs the world still has.
	public void Tick(float now, int stage, int entrances, Func<TBug, int> nearest) {
		// Reused lists keep the tick from allocating; they are cleared first because they hold the
		// last tick's bugs.
		bugs.Clear();
		bugs.AddRange(world.Bugs());
		gone.Clear();
		// Gone bugs are gathered first because removing from the dictionary while iterating its
		// keys would throw.
		foreach (var b in states.Keys) if (!bugs.Contains(b)) gone.Add(b);
		foreach (var b in gone) states.Remove(b);

		foreach (var b in bugs) {
			// A new bug gets its first roll 30 to 90 s from now, so it never decides on the tick
			// it appears.
			if (!states.ContainsKey(b)) states[b] = new State { NextRoll = now + Roll() };
			var s = states[b];
			// far enough out: back in business
			if (s.Leaving && !s.Inside && !world.AtNest(b)) s.Leaving = false;
		}

		// the bug that stays out and watches, if there is none
		if (Guard == null || !bugs.Contains(Guard) || IsInside(Guard) || !world.AtNest(Guard)) {
			// The guard is cleared when it left the world, went inside or wandered off from the
			// nest.
			Guard = default;
			foreach (var b in bugs)
				if (!IsInside(b) && world.AtNest(b)) { Guard = b; break; }
			// nobody out and watching: one of those in goes to it
			if (Guard == null && entrances > 0) {
				// A bug is only pulled out when there is an entrance to send it through.
				TBug pick = default;
				foreach (var b in bugs) if (IsInside(b)) { pick = b; break; }
				// It is marked out before Exit so the world sees the state already changed.
				if (pick != null) { states[pick].Inside = false; world.Exit(pick, nearest(pick), angry: false); Guard = pick; }
			}
		}
		// Hold is called only when the world reports the guard as not busy.
		if (Guard != null && !world.Busy(Guard)) world.Hold(Guard);

		// everyone else decides, in random order, from time to time
		foreach (var b in bugs) {
			var s = states[b];
			// The guard never rolls, and the next roll is set even when the bug then does nothing.
			if (b == Guard || now < s.NextRoll) continue;
			s.NextRoll = now + Roll();
			// A bug that is out and away from the nest skips the roll; it cannot leave from there.
			if (!s.Inside && !world.AtNest(b)) continue;
			// With LeaveChance 50, Next(100) gives 0 to 49 half the time, so half the rolls lead
			// to leaving.
			if (rng.Next(100) >= LeaveChance) continue;
			s.Leaving = true;
			// A bug inside comes out through a random entrance; with no entrances it is given
			// entrance 0.
			if (s.Inside) { s.Inside = false; world.Exit(b, entrances > 0 ? rng.Next(entrances) : 0, angry: false); }
			else if (!world.Busy(b)) world.Leave(b);
		}

		// an empty looking-out post: in from some entrance
		if (entrances <= 0 || InsideCount >= Capacity(stage)) return;
		// At most one bug enters per tick, so the nest fills up gradually to its capacity.
		foreach (var b in bugs) {
			var s = states[b];
			// Leaving bugs are kept out until they have been away from the nest, so they do not
			// turn straight back.
			if (s.Inside || s.Leaving || b == Guard || !world.AtNest(b) || world.Carrying(b) || world.Busy(b)) continue;
			s.Inside = true;
			world.Enter(b, nearest(b));
			break;
		}
	}

	/// Everyone in the nest comes out, spread over the entrances.
	/// Returns how many there are.
	public int AllOut(int entrances, bool angry) {
		int n = 0;
		// Inside is a copied list, so changing states inside the loop does not break the
		// enumeration.
		foreach (var b in Inside) {
			states[b].Inside = false;
			// Bugs sent out angry are not marked leaving, so they may enter again as soon as they
			// are back at the nest.
			states[b].Leaving = !angry;
			// Entrances are dealt in turn: with 2 entrances the bugs use 0, 1, 0, 1 and so on.
			world.Exit(b, entrances > 0 ? n % entrances : 0, angry);
			n++;
		}
		return n;
	}

	/// Marks this bug as inside.
	public void PutInside(TBug bug, float now) {
		// An unknown bug is added with a fresh roll time, as in Tick, so that its state exists.
		if (!states.TryGetValue(bug, out var s)) states[bug] = s = new State { NextRoll = now + Roll() };
		s.Inside = true;
		s.Leaving = false;
	}

	/// <summary>
	/// Uniform between RollMin and RollMax: a value of 0.5 gives 60 s.
	/// </summary>
	private float Roll() => RollMin + (float)rng.NextDouble() * (RollMax - RollMin);

	/// <summary>
	/// A class rather than a struct, so that changes made through a local variable reach the
	/// dictionary.
	/// </summary>
	private sealed class State {
		public bool Inside;
		/// Time of its next roll
		public float NextRoll;
		/// Left on its own; cleared once it is away from the nest
		public bool Leaving;
	}
}
