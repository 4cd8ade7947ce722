namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// Whether a Leviathan should go back to being an ordinary worm, and why.
    /// </summary>
    internal static class LeviathanTakeOver
    {
        internal const string Blacklisted = "vanilla on this moon (blacklist)";

        /// <param name="paused">Why, right now, or null.</param>
        internal static string? WhyVanilla(bool dead, bool companyMoon, bool listedMoon,
            bool inside, string? paused)
        {
            // Checked in order, so the first reason that applies wins; a pause reason is reported
            // only when none of the fixed ones holds.
            if (dead) return "it's dead";
            if (companyMoon) return "the Company moon is a safe zone";
            if (listedMoon) return Blacklisted;
            if (inside) return "it's inside the facility (spawned there by another mod)";
            return paused;
        }
    }
}
