using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BestiaryRedux.Core;
using Unity.Netcode;
namespace BestiaryRedux.Net;

/// <summary>The settings the host shares with the other players, and the values the host sent.</summary>
internal static class SharedSettings
{
    /// <summary>Settings to send from the host to the other players.</summary>
    private static readonly List<ConfigLayout.Setting> synced = [];

    /// <summary>The host's values for the shared settings, by section and key.</summary>
    private static readonly Dictionary<string, object> fromHost = [];

    /// <summary>The last <see cref="Snapshot"/> seen by <see cref="TakeChange"/>.</summary>
    private static string lastSeen = "";

    /// <summary>
    /// Section and key together, since the same key can appear in two sections.
    /// </summary>
    private static string Id(ConfigLayout.Setting s) => s.Definition.Section + "/" + s.Definition.Key;

    internal static void Add(ConfigLayout.Setting s) => synced.Add(s);

    /// <summary>The host's value for a shared setting if the host sent one (on the other players), otherwise this game's own value.</summary>
    internal static T Get<T>(ConfigLayout.Setting<T> s)
    {
        // See if the host synced this one, and if not, just get our own value the classic way.
        return !NetChannel.IsHost && fromHost.TryGetValue(Id(s), out var value) && value is T fromHostValue ? fromHostValue : s.Value;
    }

    /// <summary>
    /// The shared settings and their values as text, to log them and to tell whether they changed.
    /// </summary>
    internal static string Snapshot() => string.Join(", ", synced.Select(s => s.Definition.Key + "=" + s.Serialized));

    /// <summary>Writes all of <see cref="synced"/> to the message the host sends the other players.</summary>
    internal static void Write(ref FastBufferWriter w)
    {
        // The count goes first so Read knows how many id and value pairs follow.
        w.WriteValueSafe(synced.Count);
        foreach (var entry in synced)
        {
            // These two strings come back in the same order in Read.
            w.WriteValueSafe(Id(entry), false);
            w.WriteValueSafe(entry.Serialized, false);
        }
    }

    /// <summary>
    /// For a resetting lobby (awaiting a new round/day start)
    /// </summary>
    internal static void Clear()
    {
        fromHost.Clear();
        // The current values become the baseline, so the first TakeChange in a new lobby reports
        // only real changes.
        lastSeen = Snapshot();
    }

    /// <summary>
    /// Returns whether the settings show a new change since this was last called.
    /// </summary>
    internal static bool TakeChange()
    {
        var current = Snapshot();
        // Serialized text is compared, so setting a value back to what it was sends nothing.
        if (current == lastSeen) return false;       // nothing the guests share has changed
        lastSeen = current;
        return true;
    }

    /// <summary>Reads what the host sent into <see cref="fromHost"/>; names anything that can't be used.</summary>
    internal static string Read(FastBufferReader reader)
    {
        // Each message replaces all previous host values; a setting the host left out reverts to
        // this game's own.
        fromHost.Clear();
        reader.ReadValueSafe(out int count);
        var shown = new List<string>();
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out string id);
            reader.ReadValueSafe(out string text);
            // Only the key after the first slash is shown; an id without a slash is shown whole.
            shown.Add($"{id[(id.IndexOf('/') + 1)..]}={text}");
            // A setting the host sends that this game doesn't share is only shown in the log, not
            // used.
            var setting = synced.FirstOrDefault(x => Id(x) == id);
            if (setting != null)
            {
                // A value that won't convert is skipped, and this game keeps its own.
                try { fromHost[id] = TomlTypeConverter.ConvertToValue(text, setting.SettingType); }
                catch { Log.Warning($"Network: host value \"{text}\" for {id} could not be read; using your own."); }
            }
        }
        return string.Join(", ", shown);
    }
}
