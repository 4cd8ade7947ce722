/*
 * Sorts an item's class into one of four routes by walking its class chain, most-derived first, up
 * to but not including a given root. Classify tries three tests in order, and the first match
 * wins: the nearest class the caller's known predicate accepts, then the class declaring an
 * ItemActivate(bool, bool) method below the root, then the nearest class isGame accepts. Line
 * builds the chain that every step shares. ChangedBelow separately reports which of the given
 * method names some class in the chain redeclares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BestiaryRedux.Enemies.HoarderBug
{
    public static class ItemClassRules
    {
        public const string Activate = "ItemActivate";

        /// <summary>
        /// The walk stops at root, at object or at a null base, so if root is not an ancestor the
        /// list runs to the top. Example: with C : B : A and root A, the result is [C, B]. If type
        /// is root or null, the list is empty.
        /// </summary>
        public static List<Type> Line(Type type, Type root)
        {
            var line = new List<Type>();
            for (var t = type; t != null && t != root && t != typeof(object); t = t.BaseType)
            {
                line.Add(t);
            }
            return line;
        }

        /// <summary>
        /// Returns null when no class in the chain passes known.
        /// </summary>
        public static Type NearestKnown(Type type, Type root, Func<Type, bool> known) =>
            Line(type, root).FirstOrDefault(known);

        /// <summary>
        /// Returns the class that declares the ItemActivate(bool, bool) overload found on type. It
        /// returns null if there is none, or if the declaring class is root itself, so only
        /// declarations below root count.
        /// </summary>
        public static Type ActivationFrom(Type type, Type root)
        {
            var method = type.GetMethod(Activate,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(bool), typeof(bool) }, null);
            return method != null && method.DeclaringType != root ? method.DeclaringType : null;
        }

        // The given method names that some class between type and below declares itself.
        public static string[] ChangedBelow(Type type, Type below, IEnumerable<string> names) => names
            .Where(n => Line(type, below).Any(t =>
                t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Any(m => m.Name == n)))
            .ToArray();

        /// <summary>
        /// The outcome of Classify. LikeVanilla and VanillaRule come with a Base class, while
        /// OwnActivation and Nothing carry null.
        /// </summary>
        public enum Route
        {
            LikeVanilla,
            VanillaRule,
            OwnActivation,
            Nothing,
        }

        public readonly struct Result
        {
            public readonly Route Route;
            public readonly Type Base;

            public Result(Route route, Type b)
            {
                Route = route;
                Base = b;
            }
        }

        // type starts at the item's own type, and root is the class the walk stops at.
        public static Result Classify(Type type, Type root,
            Func<Type, bool> known, Func<Type, bool> isGame)
        {
            // This check comes first, so a known class wins even when a subclass also declares its
            // own activation.
            var fit = NearestKnown(type, root, known);
            if (fit != null)
            {
                return new Result(Route.LikeVanilla, fit);
            }

            var activation = ActivationFrom(type, root);
            if (activation != null && isGame(activation))
            {
                return new Result(Route.VanillaRule, activation);
            }

            // The activation is declared below root by a class that isGame rejects, so no base
            // class applies.
            if (activation != null)
            {
                return new Result(Route.OwnActivation, null);
            }

            // No class below root declares the activation, so the route falls back to the nearest
            // class in the chain that isGame accepts.
            var inherited = Line(type, root).FirstOrDefault(isGame);
            return inherited != null
                ? new Result(Route.VanillaRule, inherited)
                : new Result(Route.Nothing, null);
        }
    }
}
