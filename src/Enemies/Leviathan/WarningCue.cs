/*
 * Ten cues, implicitly numbered 0–9 in declaration order, so reordering changes values.
 */
namespace BestiaryRedux.Enemies.Leviathan;

internal enum WarningCue : int
{
    LeapWarn,
    LeapTiming,
    LeapOut,
    ChargeRise,
    ChargeOut,
    BelowWarn,
    BelowOut,
    Stop,
    ApproachStart,
    ApproachStop,
}
