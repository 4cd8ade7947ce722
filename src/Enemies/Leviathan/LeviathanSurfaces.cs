using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

// Leviathan: what the surface a point is on is called, and which surfaces the worm is
// allowed to roam on and attack.
internal static class LeviathanSurfaces
{
    internal const string NaturalDefault = "Grass, Gravel, Snow, Rock, Puddle";

    /// <summary>
    /// "\0" differs from any setting value read, so the first access always builds an Allowed.
    /// </summary>
    private static string roamRead = "\0";
    private static string attackRead = "\0";
    private static Allowed roam = new Allowed("All");
    private static Allowed attack = new Allowed("All");

    // What the worm may roam on, re-read when the setting changes.
    internal static Allowed Roam
    {
        get
        {
            var raw = LeviathanRuntime.Settings.RoamSurfaces;
            // A reference or value change of the setting string rebuilds the list; an unchanged
            // string reuses it.
            if (raw != roamRead) { roamRead = raw; roam = new Allowed(raw); }
            return roam;
        }
    }

    // What an attack's aim may land on, likewise re-read.
    internal static Allowed Attack
    {
        get
        {
            var raw = LeviathanRuntime.Settings.AttackSurfaces;
            if (raw != attackRead) { attackRead = raw; attack = new Allowed(raw); }
            return attack;
        }
    }

    // What a collider's surface is called: the terrain's surface when there is one, else the
    // collider's tag, with an untagged Terrain-layer collider counted as the moon's ground.
    internal static string Of(Collider c, Vector3 point) {
        var biome = LeviathanRuntime.World.TerrainSurface(c, point);
        if (biome != null) return biome;
        var tag = c.tag;
        // Only untagged colliders on the Terrain layer are mapped; other untagged colliders return
        // "Untagged" as their surface.
        if (tag == "Untagged" && c.gameObject.layer == TerrainLayer) {
            return MoonGround;
        }
        return tag;
    }

    private static int? terrainLayer;
    /// <summary>
    /// NameToLayer is looked up once; -1 when the layer does not exist, which no collider layer
    /// matches.
    /// </summary>
    private static int TerrainLayer => terrainLayer ??= LayerMask.NameToLayer("Terrain");
    private static string groundKey = "";
    private static string moonGround = "Gravel";
    // The most common tag among the level's tagged Terrain-layer colliders (limited to the
    // footstep surfaces when there are any), worked out once per level.
    internal static string MoonGround {
        get {
            var key = LeviathanRuntime.World.LevelKey;
            // The scan below runs once per level key and the result is cached until the key
            // changes.
            if (key == groundKey) return moonGround;
            groundKey = key;
            var counts = new Dictionary<string, int>();
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Collider>()) {
                if (c.isTrigger || c.gameObject.layer != TerrainLayer || c.tag == "Untagged") continue;
                counts[c.tag] = counts.TryGetValue(c.tag, out var n) ? n + 1 : 1;
            }
            var footsteps = LeviathanRuntime.World.FootstepSurfaces ?? Array.Empty<string>();
            // The most common tag that is also a footstep surface; if none matches, Key is null
            // and the fallbacks apply.
            var most = counts.OrderByDescending(x => x.Value).FirstOrDefault(x => footsteps.Length == 0 || footsteps.Contains(x.Key));
            // Falls back to the first natural surface tag, then to "Gravel", when no tagged
            // Terrain collider qualifies.
            moonGround = most.Key ?? (LeviathanRuntime.World.NaturalSurfaceTags ?? Array.Empty<string>()).FirstOrDefault() ?? "Gravel";
            LeviathanRuntime.Debug($"Leviathan surfaces: the moon's Untagged ground counts as {moonGround} (" + (counts.Count > 0 ? string.Join(", ", counts.OrderByDescending(x => x.Value).Select(x => $"{x.Key} {x.Value}")) : "no tagged Terrain-layer colliders") + ")");
            return moonGround;
        }
    }

    // The surface under a point, read by a ray straight down from above it onto the ground
    // layer; false when nothing is hit.
    internal static bool Top(Vector3 at, float above, out string surface, out RaycastHit hit)
    {
        LeviathanCost.Rays++;
        surface = "";
        // Starts above the point so ground just over it is still found; the reach of above + 400
        // allows 400 m below the point.
        if (!UnityEngine.Physics.Raycast(
                new Vector3(at.x, at.y + above, at.z), Vector3.down, out hit, above + 400f,
                LeviathanRuntime.World.GroundMask, QueryTriggerInteraction.Ignore)) return false;
        surface = Of(hit.collider, hit.point);
        return true;
    }

    // The refusal an attack's aim gets when its surface is not in the attack surfaces.
    // Null is an aim the worm may take; All is nothing to check.
    internal static string AttackOut(Vector3 at, string what, float above = 300f)
    {
        var allow = Attack;
        // With All set no ray is cast at all, so an aim off the map is accepted too.
        if (allow.All) return null;
        if (!Top(at, above, out var surface, out _)) return what + " is off the map";
        return allow.Allows(surface) ? null : what + " on " + surface + ": not in Worm attack surfaces";
    }

    // The surface under a feet point, read from a unit above it.
    internal static bool Under(Vector3 feet, out string surface, out RaycastHit hit) =>
        Top(feet, 1f, out surface, out hit);

    // A surface list read from a setting, compared case-insensitively: empty or "All" is
    // every surface.
    internal sealed class Allowed
    {
        private readonly HashSet<string> names;
        internal readonly string Setting;
        internal Allowed(string setting)
        {
            Setting = setting?.Trim() ?? "";
            // Commas and semicolons both separate entries, so "Grass; Rock" and "Grass, Rock" are
            // the same list.
            var list = Setting.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            // A single "All" among other names makes the whole list All, and a blank setting does
            // too; null names then stands for every surface.
            names = list.Length == 0 || list.Any(x => string.Equals(x, "All", StringComparison.OrdinalIgnoreCase))
                ? null
                : new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        }
        internal bool All => names == null;
        internal bool Allows(string surface) => names == null || names.Contains(surface);
        /// <summary>
        /// Reflects the set, not the setting, so duplicates read once and their order is not kept.
        /// </summary>
        internal string Text => names != null ? string.Join(", ", names) : "All";
    }
}
