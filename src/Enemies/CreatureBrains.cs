using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Enemies.HoarderBug;

namespace BestiaryRedux.Enemies;

/// <summary>
/// Tells which of this mod's features an enemy's AI leaves room for: a feature that needs vanilla
/// methods is skipped for a subclass (another mod's variant) that declares any of them itself, since
/// its own code would fight the feature's.
/// </summary>
public static class CreatureBrains
{
    /// <summary>A feature and the vanilla AI methods it takes over.</summary>
    public readonly struct Needs
    {
        public readonly string Feature;
        public readonly string[] Methods;

        public Needs(string feature, params string[] methods)
        {
            Feature = feature;
            Methods = methods;
        }
    }

    /// <summary>An AI type derived from the vanilla one; the vanilla type itself is not.</summary>
    internal static bool IsSubclass(Type type, Type vanilla) => type != vanilla && type.IsSubclassOf(vanilla);

    /// <summary>The features the type's own methods leave out, each with why; empty for the vanilla type.</summary>
    internal static List<(string, string)> Skipped(Type type, Type vanilla, IEnumerable<Needs> features)
    {
        var skipped = new List<(string, string)>();
        if (!IsSubclass(type, vanilla)) return skipped;
        foreach (var need in features)
        {
            // ChangedBelow looks only at the classes between the type and the vanilla AI.
            var own = ItemClassRules.ChangedBelow(type, vanilla, need.Methods);
            if (own.Length > 0) skipped.Add((need.Feature, "its own " + string.Join(", ", own)));
        }
        return skipped;
    }
}
