/*
 * Read-only tuning contract for the worm. It groups body and surfacing choices through the Speed,
 * SurfaceTime and WaveHeight enums, territory and relocation ranges, attack weights and timings,
 * and ship and entrance safe radii. Surface lists are held as single strings, and values can also
 * be read or written by string key.
 */
namespace BestiaryRedux.Enemies.Leviathan;

internal interface ILeviathanSettings
{
    float BodyLength { get; }
    SurfaceTime Surface { get; }
    WaveHeight Height { get; }
    Speed Pace { get; }

    float TerritoryRadius { get; }
    float TerritoryOpenPart { get; }

    /// <summary>
    /// Min and Max come as separate properties, and nothing here requires Min not to exceed Max.
    /// </summary>
    float RelocationMin { get; }
    float RelocationMax { get; }
    float RelocationDistanceMin { get; }
    float RelocationDistanceMax { get; }
    float RelocationBias { get; }
    int RandomTargetChance { get; }

    float AttackSpeed { get; }
    float ChargeSpeed { get; }
    float LeapWeight { get; }
    float FromBelowWeight { get; }
    float ChargeWeight { get; }
    float RecoveryTime { get; }
    float AttackCooldown { get; }
    float AttackPrepMin { get; }
    float AttackPrepMax { get; }
    float LeapDistanceMin { get; }
    float LeapDistanceMax { get; }
    float FromBelowHeight { get; }
    float FromBelowLengthMin { get; }
    float FromBelowLengthMax { get; }

    float ShipSafeRadius { get; }
    float EntranceSafeRadius { get; }

    string RoamSurfaces { get; }
    string AttackSurfaces { get; }

    bool DebugLogging { get; }
    string TuningFilePath { get; }
    float GetConfig(string key);
    void SetConfig(string key, float value);
    bool SaveConfigValue(string key);
}
