using System.Diagnostics;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>Counts the work the worms' searches do (ground rays and navigation mesh checks) and times it, for the
/// log and the planning budget.</summary>
internal static class LeviathanCost
{
    /// <summary>Rays cast so far this session, counted by whoever casts them.</summary>
    internal static int Rays;
    /// <summary>Navigation mesh checks so far this session.</summary>
    internal static int NavChecks;

    /// <summary>A mark to measure from.</summary>
    internal static Mark Start() => new Mark(Stopwatch.GetTimestamp(), Rays, NavChecks);

    internal readonly struct Mark
    {
        private readonly long at;
        private readonly int rays;
        private readonly int navChecks;

        internal Mark(long at, int rays, int navChecks)
        {
            this.at = at;
            this.rays = rays;
            this.navChecks = navChecks;
        }

        /// <summary>Milliseconds since the mark.</summary>
        internal double Ms => (Stopwatch.GetTimestamp() - at) * 1000.0 / Stopwatch.Frequency;
        internal int RaysSince => Rays - rays;
        internal int NavChecksSince => NavChecks - navChecks;

        /// <summary>The cost since the mark, for the log: "1.2 ms, 340 rays".</summary>
        public override string ToString() =>
            $"{Ms:0.0} ms, {RaysSince} rays" + (NavChecksSince > 0 ? $", {NavChecksSince} navigation checks" : "");
    }
}
