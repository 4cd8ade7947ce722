// Stand-in for the DawnLib plug-in: a small working replacement of what the mod calls. Namespaced
// keys, item definitions (kept by key, their network prefabs listed for the network manager), and
// one persistent data container per game save file that really keeps and removes values.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.3.0")]
    public class DawnPlugin : BaseUnityPlugin { }

    public class NamespacedKey : IEquatable<NamespacedKey>
    {
        protected NamespacedKey(string @namespace, string key) { Namespace = @namespace; Key = key; }

        public string Namespace { get; }
        public string Key { get; }

        public static NamespacedKey From(string @namespace, string key) => new(@namespace, key);

        public bool Equals(NamespacedKey other) => other is not null && other.Namespace == Namespace && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as NamespacedKey);
        public override int GetHashCode() => HashCode.Combine(Namespace, Key);
        public override string ToString() => Namespace + ":" + Key;
    }

    /// <summary>A key naming a thing of type T.</summary>
    public sealed class NamespacedKey<T> : NamespacedKey where T : class
    {
        NamespacedKey(string @namespace, string key) : base(@namespace, key) { }

        public static new NamespacedKey<T> From(string @namespace, string key) => new(@namespace, key);
    }

    public sealed class DawnItemInfo
    {
        internal DawnItemInfo(NamespacedKey<DawnItemInfo> key, Item item) { Key = key; Item = item; }

        public NamespacedKey<DawnItemInfo> Key { get; }
        public Item Item { get; }
    }

    /// <summary>Handed to an item definition's callback to set more on the item.</summary>
    public sealed class ItemInfoBuilder
    {
        internal ItemInfoBuilder(Item item) => Item = item;

        public Item Item { get; }
    }

    /// <summary>Values kept under namespaced keys.</summary>
    public class PersistentDataContainer
    {
        readonly Dictionary<NamespacedKey, object> values = new();

        public IEnumerable<NamespacedKey> Keys => new List<NamespacedKey>(values.Keys);

        public bool TryGet<T>(NamespacedKey key, out T value)
        {
            if (values.TryGetValue(key, out var kept) && kept is T typed)
            {
                value = typed;
                return true;
            }
            value = default;
            return false;
        }

        public void Set<T>(NamespacedKey key, T value) => values[key] = value;

        public void Remove(NamespacedKey key) => values.Remove(key);
    }

    public static class DawnLib
    {
        static readonly Dictionary<string, PersistentDataContainer> saves = new();

        /// <summary>The items defined so far, by key.</summary>
        public static readonly Dictionary<NamespacedKey, DawnItemInfo> Items = new();

        /// <summary>Prefabs to add to the network manager's prefab list.</summary>
        public static readonly List<GameObject> NetworkPrefabs = new();

        public static DawnItemInfo DefineItem(NamespacedKey<DawnItemInfo> key, Item item, Action<ItemInfoBuilder> build)
        {
            build?.Invoke(new ItemInfoBuilder(item));
            return Items[key] = new DawnItemInfo(key, item);
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab != null && !NetworkPrefabs.Contains(prefab)) NetworkPrefabs.Add(prefab);
        }

        /// <summary>The container of the save file the game is on; null when no game is loaded.</summary>
        public static PersistentDataContainer GetCurrentSave()
        {
            var file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (string.IsNullOrEmpty(file)) return null;
            if (!saves.TryGetValue(file, out var save)) saves[file] = save = new PersistentDataContainer();
            return save;
        }
    }
}
