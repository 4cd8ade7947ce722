using System;
using System.Collections.Generic;
using System.Linq;

namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// Deciding which names mean the same moon. Names are compared by a key: lowercase, letters and
    /// digits only, with a leading moon number and a "level" prefix or suffix removed. That makes
    /// "CompanyBuilding" and "(DAY 5) CompanyBuilding" one name.
    /// </summary>
    internal static class LeviathanMoons
    {
        internal static string? VanillaThisLanding;

        internal static string Key(string name)
        {
            var letters = new System.Text.StringBuilder();
            foreach (var ch in name.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(ch)) letters.Append(ch);
            }

            var whole = letters.ToString();
            var key = whole;

            // Stripping repeats until nothing changes, so layered forms such as a number, then
            // "level", then a number all come off.
            var stripped = true;
            while (stripped && key.Length > 0)
            {
                stripped = false;
                var before = key;

                key = key.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                // A "level" prefix is removed only when a digit follows, so a name that merely
                // starts with those letters keeps them.
                if (key.StartsWith("level") && key.Length > 5 && char.IsDigit(key[5])) key = key.Substring(5);
                if (key.EndsWith("level") && key.Length > 5) key = key.Substring(0, key.Length - 5);

                stripped = key != before;
            }

            // When stripping leaves nothing, as for an all-digit name, the unstripped letters are
            // the key, so such names never all match each other.
            return key.Length > 0 ? key : whole;
        }

        /// <summary>The entries of one of the config's comma-separated lists, trimmed, empties dropped.</summary>
        internal static IEnumerable<string> Entries(string list) =>
            list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);

        /// <summary>The first listed name that is the given moon, or null.</summary>
        internal static string? Listed(string list, IEnumerable<string> moonNames)
        {
            // Blank moon names are skipped and an empty key is removed, so an entry that reduces
            // to nothing never matches.
            var want = new HashSet<string>(moonNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(Key));
            want.Remove("");
            return Entries(list).FirstOrDefault(e => want.Contains(Key(e)));
        }
    }
}
