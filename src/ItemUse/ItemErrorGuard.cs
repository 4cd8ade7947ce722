using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.Net;

namespace BestiaryRedux.ItemUse;

/// <summary>
/// Keeps items that break the enemy's trick - an exception in the code
/// the enemy triggers - out of the way for good. Modded code cannot be
/// read for it in advance and an exception can kill the enemy's update.
/// </summary>
///
/// <remarks>
/// Two ways an item gets on the list:
/// - at once, when the use itself throws (caught by
///   BestiaryRedux.Enemies.HoarderBug.ItemUseGuard)
/// - an error logged within five seconds after the use whose throwing
///   frame names the item's class
/// A watch on the log is needed: Unity reports exceptions from a
/// MonoBehaviour's Update by logging, not by throwing, so
/// the watch lives in Unity's log event (logMessageReceived).
/// A blocked item gets a warning in the log saying how to unblock it.
/// </remarks>
internal static class ItemErrorGuard {
    private const float WatchSeconds = 5f;

    private sealed class Watch {
        public GrabbableObject Item;
        public string ItemName = "";
        public string[] TypeNames = Array.Empty<string>();
        public float Until;
    }

    private static readonly List<Watch> watches = new();
    private static bool listening;
    /// <summary>
    /// Set while this class writes the config or stops a use, so log lines raised then are not
    /// treated as item errors.
    /// </summary>
    private static bool blocking;                     // we are adding to the list ourselves
    private static HashSet<string> blocked = new(StringComparer.OrdinalIgnoreCase);
    private static string blockedFrom = "";

    /// <summary>The config-backed block list handed to ItemUseGuard.</summary>
    private sealed class ConfigList : IBlockList {
        public bool IsBlocked(string itemName) => ItemErrorGuard.IsBlocked(itemName);
        public void Add(string itemName) => ItemErrorGuard.AddBlocked(itemName);
    }

    private static readonly ConfigList list = new();

    internal static void Init() {
        // Subscribes only once, so one log line is never handled twice.
        if (listening) return;                        // once per game session
        Application.logMessageReceived += OnUnityLog;
        listening = true;
    }

    /// <summary>True if this host's list of things to leave alone (ModConfig.AutoBlockedItems, "General", plus what gets added when an item fails at what the enemy does with it) contains the item, by item name.</summary>
    internal static bool IsBlocked(string itemName) {
        var items = ModConfig.AutoBlockedItems;
        // The set is rebuilt whenever the config string differs from the last one read, so edits
        // take effect on the next check.
        if (items != blockedFrom) {                   // the Config change event is not relied on
            blockedFrom = items;
            blocked = new HashSet<string>(
                items.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }
        // Names are compared trimmed and without regard to case, as they are stored.
        return blocked.Contains(itemName.Trim());
    }

    /// <summary>
    /// Runs a use for an enemy through
    /// BestiaryRedux.Enemies.HoarderBug.ItemUseGuard: an exception blocks
    /// the item at once, a blocked item is not run (unless checkBlock is
    /// false), and a use that went ahead is watched for a while for later
    /// errors.
    /// </summary>
    internal static bool Run(GrabbableObject item, string what, Action use, bool checkBlock = true) {
        var itemName = item.itemProperties?.itemName ?? item.name;
        var proceeded = ItemUseGuard.Run(list, itemName, checkBlock, use,
            (n, e) => Blocked(item, n, what + ": " + e.GetType().Name + ": " + e.Message, e),
            // blocking ourselves: the undo failed too - again the log does not throw
            (n, e) => Log.Debug(
                $"Item use: \"{n}\" (blocked) failed again ({what}: {e.GetType().Name}: {e.Message})"));
        if (proceeded) {
            // Expired watches are pruned here as well as on log events, so the list does not grow
            // while no errors are logged.
            watches.RemoveAll(w => w.Until < Time.realtimeSinceStartup);
            // Every class from the item's type up to GrabbableObject is watched, so an error in an
            // inherited method also counts.
            var names = ItemClassRules.Line(item.GetType(), typeof(GrabbableObject))
                .Select(t => t.FullName ?? t.Name).ToArray();
            watches.Add(new Watch {
                Item = item,
                ItemName = itemName,
                TypeNames = names,
                Until = Time.realtimeSinceStartup + WatchSeconds,
            });
        }
        return proceeded;
    }

    private static void OnUnityLog(string message, string stackTrace, LogType type) {
        // Ignored when nothing is watched, so unrelated errors cost nearly nothing.
        if (blocking || watches.Count == 0) return;
        if (type != LogType.Error && type != LogType.Exception) return;   // not warnings
        var now = Time.realtimeSinceStartup;
        watches.RemoveAll(w => w.Until < now);
        var frame = ThrowingFrame(stackTrace);
        if (frame == null) return;                    // engine message, nothing of an item
        var hit = watches.FirstOrDefault(w => w.TypeNames.Any(t => StartsWithType(frame, t)));
        if (hit == null) return;
        // Every watch for that item name is dropped, so one error blocks the item once even if
        // several enemies used it.
        watches.RemoveAll(w => w.ItemName == hit.ItemName);
        // Already blocked (for example by another watch): nothing more to add or warn about.
        if (IsBlocked(hit.ItemName)) return;          // another enemy, say, still watching
        AddBlocked(hit.ItemName);
        Blocked(hit.Item, hit.ItemName, "error shortly after use: " + message, null);
    }

    /// <summary>
    /// The first stack frame outside Unity and System code. A Harmony
    /// patch's wrapper is shown by the Unity log as
    /// "(wrapper dynamic-method) Class.Method"; the prefix is cut so the
    /// class still matches.
    /// </summary>
    internal static string ThrowingFrame(string stackTrace) {
        // Frames from UnityEngine, Unity and System are skipped, so the first frame left is the
        // code that threw.
        foreach (var raw in stackTrace.Split('\n')) {
            var frame = raw.Trim();
            if (frame.StartsWith("at ")) frame = frame[3..];                     // .NET's stack trace format
            if (frame.StartsWith("(wrapper dynamic-method) ")) frame = frame["(wrapper dynamic-method) ".Length..];
            if (frame.Length == 0) continue;
            if (frame.StartsWith("UnityEngine.") || frame.StartsWith("Unity.") || frame.StartsWith("System."))
                continue;
            return frame;
        }
        return null;
    }

    /// <summary>
    /// Whether the frame is in the type: "Type.Method" (.NET's stack trace),
    /// "Type:Method" (Unity's) or "Type+Nested" for a compiler-made nested
    /// type such as an iterator.
    /// </summary>
    internal static bool StartsWithType(string frame, string typeName) {
        // The separator is required so a type name that is a prefix of another, such as Foo and
        // FooBar, does not match.
        return frame.StartsWith(typeName + ".") || frame.StartsWith(typeName + ":") || frame.StartsWith(typeName + "+");
    }

    private static void AddBlocked(string itemName) {
        // Writing the config may log; the flag keeps that from being read as an item error.
        blocking = true;
        try {
            var names = Split(ModConfig.AutoBlockedItems).ToList();
            // The name is added even if already present; callers check IsBlocked first.
            names.Add(itemName.Trim());
            ModConfig.SetAutoBlockedItems(string.Join(", ", names));
        } finally {
            blocking = false;
        }
    }

    private static void Blocked(GrabbableObject item, string itemName, string why, Exception e) {
        Log.Warning(
            $"Item use: \"{itemName}\"" + (item != null ? $" ({item.GetType().Name})" : "") +
            $" is now auto-blocked for enemies after an error ({why}). "
            + "Clear it from \"Auto-blocked items\" in 1. General to try it again.");
        if (e != null) Log.Debug($"Item use: {itemName} error: {e}");
        // Only the host stops the use; the flag covers errors logged while the undo runs.
        if (item != null && NetChannel.IsHost) {      // host's list is the one that counts
            blocking = true;
            try { ActiveUseTracker.Stop(item, "auto-blocked"); } finally { blocking = false; }
        }
    }

    private static IEnumerable<string> Split(string list)
        => list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
}
