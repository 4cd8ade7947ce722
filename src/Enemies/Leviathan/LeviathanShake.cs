/*
 * Shake kinds passed to ILeviathanWorld.Shake, with fixed int values 0–3.
 */
namespace BestiaryRedux.Enemies.Leviathan;

internal enum LeviathanShake : int
{
    Small = 0,
    Long = 1,
    VeryStrong = 2,
    Big = 3,
}
