/*
 * Defines the Earth Leviathan's config entries and, in Load, binds them under one section and then
 * hands the worm's runtime its log, settings, world, assets and input from LeviathanAdapters. Load
 * runs in a fixed order: the log goes first, then each key is migrated, replaced or dropped before
 * or after its Bind as shown, and every setting except the Enabled switch is placed in a group
 * that depends on Enabled. Once all keys are bound, 36 of the 38 settings are passed to
 * SharedSettings, and the runtime hookup comes last so that LeviathanAdapters.Settings() runs only
 * after every field has been assigned.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// Holds the worm's settings as static fields. They keep their default value until Load assigns
    /// them, so any code that reads them has to run after Load.
    /// </summary>
    internal static class LeviathanConfig
    {
        private const string Section = "2. Earth Leviathan";

        /// <summary>
        /// This is the master switch. It is bound outside the worm group, so it stays available
        /// while the group is switched off.
        /// </summary>
        internal static ConfigLayout.Setting<bool> Enabled;
        /// <summary>
        /// Empty by default, with no range. It is never passed to SharedSettings.
        /// </summary>
        internal static ConfigLayout.Setting<string> VanillaMoons;
        internal static ConfigLayout.Setting<float> BodyLength;
        internal static ConfigLayout.Setting<SurfaceTime> Surface;
        internal static ConfigLayout.Setting<WaveHeight> Height;
        internal static ConfigLayout.Setting<Speed> Pace;
        internal static ConfigLayout.Setting<float> TerritoryRadius;
        internal static ConfigLayout.Setting<float> TerritoryOpenPart;
        internal static ConfigLayout.Setting<float> RelocationMin;
        internal static ConfigLayout.Setting<float> RelocationMax;
        internal static ConfigLayout.Setting<float> RelocationDistanceMin;
        internal static ConfigLayout.Setting<float> RelocationDistanceMax;
        internal static ConfigLayout.Setting<float> RelocationBias;
        internal static ConfigLayout.Setting<int> RandomTargetChance;
        internal static ConfigLayout.Setting<float> AttackSpeed;
        internal static ConfigLayout.Setting<float> ChargeSpeed;
        internal static ConfigLayout.Setting<float> LeapWeight;
        internal static ConfigLayout.Setting<float> FromBelowWeight;
        internal static ConfigLayout.Setting<float> ChargeWeight;
        internal static ConfigLayout.Setting<int> BodyHitDamage;
        internal static ConfigLayout.Setting<float> BodyPushStrength;
        internal static ConfigLayout.Setting<float> RecoveryTime;
        internal static ConfigLayout.Setting<float> AttackCooldown;
        internal static ConfigLayout.Setting<float> AttackPrepMin;
        internal static ConfigLayout.Setting<float> AttackPrepMax;
        internal static ConfigLayout.Setting<float> LeapDistanceMin;
        internal static ConfigLayout.Setting<float> LeapDistanceMax;
        internal static ConfigLayout.Setting<float> FromBelowHeight;
        internal static ConfigLayout.Setting<float> FromBelowLengthMin;
        internal static ConfigLayout.Setting<float> FromBelowLengthMax;
        internal static ConfigLayout.Setting<float> ShipSafeRadius;
        internal static ConfigLayout.Setting<float> EntranceSafeRadius;
        internal static ConfigLayout.Setting<bool> QuicksandTrail;
        internal static ConfigLayout.Setting<float> QuicksandLifeMin;
        internal static ConfigLayout.Setting<float> QuicksandLifeMax;
        internal static ConfigLayout.Setting<bool> ScreenShake;
        internal static ConfigLayout.Setting<string> RoamSurfaces;
        internal static ConfigLayout.Setting<string> AttackSurfaces;

        /// <summary>
        /// Load has to run once before LeviathanRuntime is used, because the runtime's Settings,
        /// World, Assets and Input are only assigned at its end.
        /// </summary>
        internal static void Load()
        {
            // The log is wired before any ConfigLayout call, so it is already set when everything
            // below runs.
            LeviathanRuntime.Log = LeviathanAdapters.Log;

            // Every ResetOldDefault call is given an id string, the section, the key and a value,
            // and each one runs before the Bind for that same key.
            ConfigLayout.ResetOldDefault("leviathan-on-by-default", Section, "Earth Leviathan", "false");
            // Body length gets two calls, one for 3 and one for 6, and both come before its Bind
            // with the default 4.5.
            ConfigLayout.ResetOldDefault("leviathan-body-length-4.5-from-3", Section, "Body length", 3f);
            ConfigLayout.ResetOldDefault("leviathan-body-length-4.5-from-6", Section, "Body length", 6f);
            ConfigLayout.ResetOldDefault("leviathan-surface-time-rarely", Section, "Surface time", "Sometimes");
            ConfigLayout.ResetOldDefault("leviathan-wave-height-high", Section, "Wave height", "Medium");

            // Enabled is bound before AddGroup because the group's predicate reads Enabled.Value.
            Enabled = ConfigLayout.Bind(Section, "Earth Leviathan", true, "Earth Leviathans get a long snake-like body, roam their own territory and attack players outside.");
            // The predicate is a lambda, so Enabled.Value is read each time the group is checked
            // rather than once here. Every later Bind passes worm as its group.
            ConfigLayout.Group worm = ConfigLayout.AddGroup("2. Earth Leviathan > Earth Leviathan settings", Section, () => Enabled.Value, "Earth Leviathan off");
            VanillaMoons = ConfigLayout.Bind(Section, "Vanilla worm moons", "", "Moons where Earth Leviathans stay vanilla, comma-separated (\"Offense\", \"21 Offense\"; modded moons by name).", null, worm);
            BodyLength = ConfigLayout.Bind(Section, "Body length", 4.5f, "Body length, times the vanilla worm's.", new AcceptableValueRange<float>(1f, 6f), worm);
            Pace = ConfigLayout.Bind(Section, "Speed", Speed.Normal, "Roaming speed: Slow 18 m/s, Normal 28 m/s, Fast 40 m/s.", null, worm);
            Surface = ConfigLayout.Bind(Section, "Surface time", SurfaceTime.Rarely, "How often it travels just under the surface, its back showing.", null, worm);
            Height = ConfigLayout.Bind(Section, "Wave height", WaveHeight.High, "How high its big arcs rise above the ground: Low about 20 m, Medium about 35 m, High about 55 m.", null, worm);
            TerritoryRadius = ConfigLayout.Bind(Section, "Territory radius", 110f, "How big the area it circles is (its radius, in metres).", new AcceptableValueRange<float>(60f, 200f), worm);
            // Ranges from 0.2 to 1. For example, the default of 0.5 with a radius of 110 m
            // describes half of that circle as open ground.
            TerritoryOpenPart = ConfigLayout.Bind(Section, "Territory open part", 0.5f, "How much of its territory must be open ground where it can surface (0.5 = half); the rest may be safe zones it passes deep under.", new AcceptableValueRange<float>(0.2f, 1f), worm);
            RelocationMin = ConfigLayout.Bind(Section, "Relocation every min", 60f, "The shortest time (seconds) it roams a territory before moving to a new one.", new AcceptableValueRange<float>(20f, 600f), worm);
            RelocationMax = ConfigLayout.Bind(Section, "Relocation every max", 180f, "The longest time (seconds) it roams a territory before moving to a new one.", new AcceptableValueRange<float>(20f, 600f), worm);
            RelocationDistanceMin = ConfigLayout.Bind(Section, "Relocation distance min", 100f, "The shortest distance (metres) a new territory's centre is from the old one.", new AcceptableValueRange<float>(50f, 1500f), worm);
            RelocationDistanceMax = ConfigLayout.Bind(Section, "Relocation distance max", 500f, "The longest distance (metres) a new territory's centre is from the old one.", new AcceptableValueRange<float>(50f, 1500f), worm);
            RelocationBias = ConfigLayout.Bind(Section, "Relocation player bias", 0.3f, "How much new territories lean towards players who are outside (0 = not at all, 1 = strongly); it only knows where they are roughly.", new AcceptableValueRange<float>(0f, 1f), worm);
            // This runs before the Bind on the next line, just like the other resets. The value 3f
            // is handed over as a float, while the setting itself is bound as an int.
            ConfigLayout.ResetOldDefault("leviathan-random-target-chance-10", Section, "Random target chance", 3f);
            // Ranges from 0 to 100. Per its text, 0 turns off random targeting and 100 passes
            // every check, which happens every 10 seconds.
            RandomTargetChance = ConfigLayout.Bind(Section, "Random target chance", 10, "While roaming, the chance (percent, checked every 10 seconds) that it picks a random player who is outside and goes after them.", new AcceptableValueRange<int>(0, 100), worm);
            AttackSpeed = ConfigLayout.Bind(Section, "Attack speed multiplier", 1.8f, "How much faster than its roaming speed it moves while approaching a target and during the Leap and From below attacks.", new AcceptableValueRange<float>(1f, 4f), worm);
            ChargeSpeed = ConfigLayout.Bind(Section, "Charge speed multiplier", 2.5f, "How much faster than its roaming speed it rushes during the Charge attack.", new AcceptableValueRange<float>(1f, 5f), worm);
            LeapWeight = ConfigLayout.Bind(Section, "Leap weight", 1f, "How often it picks the Leap (from far, an arc onto the target). 0 = never.", new AcceptableValueRange<float>(0f, 10f), worm);
            FromBelowWeight = ConfigLayout.Bind(Section, "From below weight", 1f, "How often it picks From below (it erupts under the target's spot and leaps away). 0 = never.", new AcceptableValueRange<float>(0f, 10f), worm);
            ChargeWeight = ConfigLayout.Bind(Section, "Charge weight", 1f, "How often it picks the Charge (it rushes at the target skimming the surface and goes through). 0 = never.", new AcceptableValueRange<float>(0f, 10f), worm);
            // Replace runs before the Bind of "Body hit damage" and maps the old key's value. An
            // old "false", in any letter case, becomes "0", and any other value makes the lambda
            // return null.
            ConfigLayout.Replace(Section, "Surfaced body kills", "Body hit damage", old => old.Equals("false", StringComparison.OrdinalIgnoreCase) ? "0" : null);
            BodyHitDamage = ConfigLayout.Bind(Section, "Body hit damage", 10, "Its head kills; the rest of its body hurts this much and pushes you away.", new AcceptableValueRange<int>(0, 100), worm);
            BodyPushStrength = ConfigLayout.Bind(Section, "Body push strength", 12f, "How hard (m/s) the body behind the head pushes players and enemies away from itself (it also pushes along the way it's moving).", new AcceptableValueRange<float>(0f, 40f), worm);
            RecoveryTime = ConfigLayout.Bind(Section, "Recovery time", 5f, "After each attack it stays underground at roaming speed and can't attack for this long (seconds).", new AcceptableValueRange<float>(1f, 30f), worm);
            AttackCooldown = ConfigLayout.Bind(Section, "Attack cooldown", 30f, "The shortest time (seconds) between two attacks.", new AcceptableValueRange<float>(0f, 300f), worm);
            // Prep min and max both take 0 to 30, and the defaults of 2 and 6 describe a random
            // wait between them.
            AttackPrepMin = ConfigLayout.Bind(Section, "Attack prep min", 2f, "Once its attack fits, it waits underground a random time (seconds) before the warning: the shortest wait.", new AcceptableValueRange<float>(0f, 30f), worm);
            AttackPrepMax = ConfigLayout.Bind(Section, "Attack prep max", 6f, "Once its attack fits, it waits underground a random time (seconds) before the warning: the longest wait.", new AcceptableValueRange<float>(0f, 30f), worm);
            // The min has a range of 30 to 300 and the max, at the next line, has 40 to 300.
            LeapDistanceMin = ConfigLayout.Bind(Section, "Leap distance min", 80f, "The Leap comes from far: the shortest distance (metres) it launches from (From below is for close, Charge for middle distances).", new AcceptableValueRange<float>(30f, 300f), worm);
            LeapDistanceMax = ConfigLayout.Bind(Section, "Leap distance max", 150f, "The longest distance (metres) the Leap launches from; it aims for the middle of the two.", new AcceptableValueRange<float>(40f, 300f), worm);
            FromBelowHeight = ConfigLayout.Bind(Section, "From below height", 70f, "How high (metres) it flies after erupting under the target in the From below attack.", new AcceptableValueRange<float>(20f, 120f), worm);
            // The single old "From below length" key is dropped before its min and max
            // replacements are bound.
            ConfigLayout.Drop(Section, "From below length");
            // Min and max share the range of 60 to 250, with defaults of 120 and 140.
            FromBelowLengthMin = ConfigLayout.Bind(Section, "From below length min", 120f, "How far (metres) from the target it dives back in after the From below arc: the shortest (each attack picks a random length between min and max).", new AcceptableValueRange<float>(60f, 250f), worm);
            FromBelowLengthMax = ConfigLayout.Bind(Section, "From below length max", 140f, "The longest distance (metres) from the target it dives back in after the From below arc.", new AcceptableValueRange<float>(60f, 250f), worm);
            ConfigLayout.Drop(Section, "Attacks in a row");
            ConfigLayout.Drop(Section, "Give-up cooldown");
            ConfigLayout.ResetOldDefault("leviathan-ship-safe-radius-30", Section, "Ship safe radius", 60f);
            ConfigLayout.ResetOldDefault("leviathan-entrance-safe-radius-15", Section, "Entrance safe radius", 35f);
            ConfigLayout.ResetOldDefault("leviathan-ship-safe-radius-15", Section, "Ship safe radius", 30f);
            // The default of 15 sits at the very bottom of the 15 to 150 range.
            ShipSafeRadius = ConfigLayout.Bind(Section, "Ship safe radius", 15f, "Around the ship (metres), it never surfaces or attacks; it only passes deep underneath.", new AcceptableValueRange<float>(15f, 150f), worm);
            // Its lowest value, 10, is below the ship radius's lowest value of 15.
            EntranceSafeRadius = ConfigLayout.Bind(Section, "Entrance safe radius", 15f, "Around the main entrance and every fire exit (metres), it never surfaces or attacks; it only passes deep underneath.", new AcceptableValueRange<float>(10f, 100f), worm);
            QuicksandTrail = ConfigLayout.Bind(Section, "Quicksand trail", true, "Where its body grazes the ground it leaves a strip of quicksand that dries up after a while.", null, worm);
            // Quicksand life min and max both take 5 to 300, with defaults of 40 and 90.
            QuicksandLifeMin = ConfigLayout.Bind(Section, "Quicksand life min", 40f, "How long (seconds) each piece of its quicksand strip lasts at least before it has dried up (each piece picks a random time between min and max).", new AcceptableValueRange<float>(5f, 300f), worm);
            QuicksandLifeMax = ConfigLayout.Bind(Section, "Quicksand life max", 90f, "How long (seconds) each piece of its quicksand strip lasts at most.", new AcceptableValueRange<float>(5f, 300f), worm);
            // Defaults to "All". Per its text, any surface not in the list makes the worm pass
            // deep.
            RoamSurfaces = ConfigLayout.Bind(Section, "Worm roam surfaces", "All", "Surfaces the Earth Leviathan can surface through while roaming, comma-separated (the game's footstep surface names), or All. Under any other surface it passes deep.", null, worm);
            // The default lists five surface names, and "All" is also accepted per the text.
            AttackSurfaces = ConfigLayout.Bind(Section, "Worm attack surfaces", "Grass, Gravel, Snow, Rock, Puddle", "Surfaces the Earth Leviathan can attack from (come out of and go back into), comma-separated (the game's footstep surface names, e.g. Grass, Gravel, Snow, Rock; add Concrete or Metal to allow those too), or All.", null, worm);
            // This is never passed to SharedSettings, which matches its text calling it your own
            // setting.
            ScreenShake = ConfigLayout.Bind(Section, "Screen shake", true, "Your view trembles gently while it moves underground near you. Your own setting.", null, worm);
            ConfigLayout.Drop(Section, "Waves");
            ConfigLayout.Drop(Section, "Dust amount");
            ConfigLayout.Drop(Section, "Built-up safe margin");

            // Each setting is passed to SharedSettings except VanillaMoons and ScreenShake. That
            // makes 36 of the 38 fields, and they are added in a fixed order after every Bind has
            // assigned them.
            SharedSettings.Add(Enabled);
            SharedSettings.Add(BodyLength);
            SharedSettings.Add(Surface);
            SharedSettings.Add(Height);
            SharedSettings.Add(Pace);
            SharedSettings.Add(TerritoryRadius);
            SharedSettings.Add(TerritoryOpenPart);
            SharedSettings.Add(RelocationMin);
            SharedSettings.Add(RelocationMax);
            SharedSettings.Add(RelocationDistanceMin);
            SharedSettings.Add(RelocationDistanceMax);
            SharedSettings.Add(RelocationBias);
            SharedSettings.Add(RandomTargetChance);
            SharedSettings.Add(AttackSpeed);
            SharedSettings.Add(ChargeSpeed);
            SharedSettings.Add(LeapWeight);
            SharedSettings.Add(FromBelowWeight);
            SharedSettings.Add(ChargeWeight);
            SharedSettings.Add(BodyHitDamage);
            SharedSettings.Add(BodyPushStrength);
            SharedSettings.Add(RecoveryTime);
            SharedSettings.Add(AttackCooldown);
            SharedSettings.Add(AttackPrepMin);
            SharedSettings.Add(AttackPrepMax);
            SharedSettings.Add(LeapDistanceMin);
            SharedSettings.Add(LeapDistanceMax);
            SharedSettings.Add(FromBelowHeight);
            SharedSettings.Add(FromBelowLengthMin);
            SharedSettings.Add(FromBelowLengthMax);
            SharedSettings.Add(ShipSafeRadius);
            SharedSettings.Add(EntranceSafeRadius);
            SharedSettings.Add(QuicksandTrail);
            SharedSettings.Add(QuicksandLifeMin);
            SharedSettings.Add(QuicksandLifeMax);
            SharedSettings.Add(RoamSurfaces);
            SharedSettings.Add(AttackSurfaces);

            // Settings() is called here, unlike the three plain assignments below, so it sits
            // after the binds and the SharedSettings calls, when every field is already set.
            LeviathanRuntime.Settings = LeviathanAdapters.Settings();
            // World, Assets and Input are read from LeviathanAdapters as they are at this point in
            // Load.
            LeviathanRuntime.World = LeviathanAdapters.World;
            LeviathanRuntime.Assets = LeviathanAdapters.Assets;
            LeviathanRuntime.Input = LeviathanAdapters.Input;
        }
    }
}
