namespace BestiaryRedux.Enemies.HoarderBug
{
    // The HoarderBug brain's timing knobs: the pauses between its steps, the hold range, and
    // the use loop's cooldown range per frequency.
    internal static class HoarderBugTiming
    {
        // The pause between steps: 0.5 to 1.5 s.
        internal const float UseDelayMin = 0.5f, UseDelayMax = 1.5f;
        // The hold range: 2 to 5 s.
        internal const float HoldMin = 2f, HoldMax = 5f;

        /// <summary>
        /// Cooldown bounds in seconds; any other frequency gets 30-90 s.
        /// </summary>
        internal static (float min, float max) CooldownRange(UseFrequency frequency, float customMin, float customMax) =>
            frequency switch
            {
                UseFrequency.Rare => (90f, 180f),
                UseFrequency.Frequent => (10f, 30f),
                UseFrequency.Chaos => (3f, 10f),
                UseFrequency.Custom => customMin <= customMax ? (customMin, customMax) : (customMax, customMin),
                _ => (30f, 90f),
            };
    }
}
