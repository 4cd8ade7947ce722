/*
 * Three pace levels returned by ILeviathanSettings.Pace, implicitly numbered 0–2.
 */
namespace BestiaryRedux.Enemies.Leviathan;

public enum Speed
{
    Slow,
    Normal,
    Fast,
}
