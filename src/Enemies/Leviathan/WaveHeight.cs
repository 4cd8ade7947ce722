/*
 * Three height levels returned by ILeviathanSettings.Height, implicitly numbered 0–2.
 */
namespace BestiaryRedux.Enemies.Leviathan;

public enum WaveHeight
{
    Low,
    Medium,
    High,
}
