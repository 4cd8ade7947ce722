/*
 * Gives each Leviathan configuration entry its display name, and in the nested Defaults class its
 * default value under the same identifier. Three switch methods turn the speed, wave height and
 * surface time enum settings into numbers. Any enum value not named explicitly in a switch falls
 * to that switch's middle number.
 */
namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// The names and defaults of the Leviathan's configuration entries.
    /// </summary>
    internal static class LeviathanOptions
    {
        /// <summary>Every entry's default.</summary>
        internal static class Defaults
        {
            internal const float BodyLength = 4.5f;
            /// <summary>
            /// Rarely maps through SurfaceShare to 0.5, half of the 1 that the middle setting gets.
            /// </summary>
            internal const SurfaceTime Surface = SurfaceTime.Rarely;
            /// <summary>
            /// High maps through ArcHeight to a 55 metre arc, the tallest of the three.
            /// </summary>
            internal const WaveHeight Height = WaveHeight.High;
            /// <summary>
            /// Normal isn't named in MetresPerSecond, so it takes the fallback arm and gives 28
            /// metres per second.
            /// </summary>
            internal const Speed Pace = Speed.Normal;

            internal const float TerritoryRadius = 110f;
            internal const float TerritoryOpenPart = 0.5f;
            /// <summary>
            /// In every min/max pair of defaults the min is the smaller value: 60 and 180 here, 100
            /// and 500 for distance, and likewise for prep, leap, from-below length and quicksand
            /// life.
            /// </summary>
            internal const float RelocationMin = 60f;
            internal const float RelocationMax = 180f;
            internal const float RelocationDistanceMin = 100f;
            internal const float RelocationDistanceMax = 500f;
            internal const float RelocationBias = 0.3f;
            /// <summary>
            /// One of only two int defaults, with BodyHitDamage; every other number here is a
            /// float.
            /// </summary>
            internal const int RandomTargetChance = 10;
            internal const float AttackSpeed = 1.8f;
            internal const float ChargeSpeed = 2.5f;
            /// <summary>
            /// The three attack-kind weights all default to the same value, 1.
            /// </summary>
            internal const float LeapWeight = 1f;
            internal const float FromBelowWeight = 1f;
            internal const float ChargeWeight = 1f;

            internal const int BodyHitDamage = 10;
            internal const float BodyPushStrength = 12f;

            internal const float RecoveryTime = 5f;
            internal const float AttackCooldown = 30f;
            internal const float AttackPrepMin = 2f;
            internal const float AttackPrepMax = 6f;
            internal const float LeapDistanceMin = 80f;
            internal const float LeapDistanceMax = 150f;
            internal const float FromBelowHeight = 70f;
            internal const float FromBelowLengthMin = 120f;
            internal const float FromBelowLengthMax = 140f;

            internal const float ShipSafeRadius = 15f;
            internal const float EntranceSafeRadius = 15f;

            /// <summary>
            /// Both boolean defaults are on.
            /// </summary>
            internal const bool QuicksandTrail = true;
            internal const bool ScreenShake = true;

            internal const float QuicksandLifeMin = 40f;
            internal const float QuicksandLifeMax = 90f;

            /// <summary>
            /// Both surface defaults are comma-separated text: the roam list is the single word
            /// All, and the attack list holds five surface names.
            /// </summary>
            internal const string RoamSurfaces = "All";
            internal const string AttackSurfaces = "Grass, Gravel, Snow, Rock, Puddle";
        }

        /// <summary>
        /// Each name below shares its identifier with a default above. Height and Pace are the
        /// exceptions in wording, named "Wave height" and "Speed", so pair entries by identifier
        /// rather than by text.
        /// </summary>
        internal const string BodyLength = "Body length";
        internal const string Surface = "Surface time";
        internal const string Height = "Wave height";
        internal const string Pace = "Speed";

        internal const string TerritoryRadius = "Territory radius";
        internal const string TerritoryOpenPart = "Territory open part";
        internal const string RelocationMin = "Relocation every min";
        internal const string RelocationMax = "Relocation every max";
        internal const string RelocationDistanceMin = "Relocation distance min";
        internal const string RelocationDistanceMax = "Relocation distance max";
        internal const string RelocationBias = "Relocation player bias";
        internal const string RandomTargetChance = "Random target chance";

        internal const string AttackSpeed = "Attack speed multiplier";
        internal const string ChargeSpeed = "Charge speed multiplier";
        internal const string LeapWeight = "Leap weight";
        internal const string FromBelowWeight = "From below weight";
        internal const string ChargeWeight = "Charge weight";
        internal const string BodyHitDamage = "Body hit damage";
        internal const string BodyPushStrength = "Body push strength";

        internal const string RecoveryTime = "Recovery time";
        internal const string AttackCooldown = "Attack cooldown";
        internal const string AttackPrepMin = "Attack prep min";
        internal const string AttackPrepMax = "Attack prep max";
        internal const string LeapDistanceMin = "Leap distance min";
        internal const string LeapDistanceMax = "Leap distance max";
        internal const string FromBelowHeight = "From below height";
        internal const string FromBelowLengthMin = "From below length min";
        internal const string FromBelowLengthMax = "From below length max";

        internal const string ShipSafeRadius = "Ship safe radius";
        internal const string EntranceSafeRadius = "Entrance safe radius";
        internal const string QuicksandTrail = "Quicksand trail";
        internal const string QuicksandLifeMin = "Quicksand life min";
        internal const string QuicksandLifeMax = "Quicksand life max";
        internal const string ScreenShake = "Screen shake";
        /// <summary>
        /// These two names carry a "Worm" prefix that their identifiers and defaults lack.
        /// </summary>
        internal const string RoamSurfaces = "Worm roam surfaces";
        internal const string AttackSurfaces = "Worm attack surfaces";

        /// <summary>Metres per second of the body moving.</summary>
        internal static float MetresPerSecond(Speed s) => s switch
        {
            Speed.Fast => 40f,
            Speed.Slow => 18f,
            _ => 28f,
        };

        /// <summary>The arc height for a wave height setting, in metres.</summary>
        internal static float ArcHeight(WaveHeight h) => h switch
        {
            WaveHeight.High => 55f,
            WaveHeight.Low => 20f,
            _ => 35f,
        };

        /// <summary>The surfacing share for a surface time setting.</summary>
        internal static float SurfaceShare(SurfaceTime t) => t switch
        {
            SurfaceTime.Often => 1.7f,
            SurfaceTime.Rarely => 0.5f,
            _ => 1f,
        };
    }
}
