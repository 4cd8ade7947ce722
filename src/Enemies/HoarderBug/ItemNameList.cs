/*
 * Tests whether an item name appears in a comma-separated list, ignoring case, both ends'
 * whitespace and the length of inner whitespace runs, so " Big  Bolt ,x" contains "big bolt".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BestiaryRedux.Enemies.HoarderBug
{
    public static class ItemNameList
    {
        // Collapses every run of whitespace to one space and trims both ends.
        public static string Clean(string name) =>
            string.Join(" ", name.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        public static List<string> Entries(string list) => list
            .Split(',')
            .Select(Clean)
            .Where(s => s.Length > 0)
            .ToList();

        /// <summary>
        /// A null or empty list, or a blank name, never matches, and empty entries such as those in
        /// ",," are dropped before comparing.
        /// </summary>
        public static bool Contains(string list, string itemName) =>
            !string.IsNullOrEmpty(list) && !string.IsNullOrWhiteSpace(itemName)
            && Entries(list).Any(e => string.Equals(e, Clean(itemName), StringComparison.OrdinalIgnoreCase));
    }
}
