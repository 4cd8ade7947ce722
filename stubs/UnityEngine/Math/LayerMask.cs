// Stand-in for the Unity engine's LayerMask (value math only): written from the plug-in's calls, not from Unity's source.
#nullable enable
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A bit mask of layers, one bit per layer number 0 to 31, with a fixed table of layer names.</summary>
    public struct LayerMask
    {
        int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Player"] = 3, ["Water"] = 4, ["UI"] = 5,
            ["Props"] = 6, ["LineOfSight"] = 7, ["Room"] = 8, ["InteractableObject"] = 9, ["Foliage"] = 10,
            ["Colliders"] = 11, ["Anomaly"] = 12, ["Triggers"] = 13, ["Railing"] = 14, ["Enemies"] = 19,
            ["PlayerRagdoll"] = 20, ["MapHazards"] = 21, ["ScanNode"] = 22, ["EnemiesNotRendered"] = 23,
            ["MiscLevelGeometry"] = 24, ["Terrain"] = 25, ["PlaceableShipObjects"] = 26, ["PhysicsObject"] = 27,
            ["DecalStickableSurface"] = 29,
        };

        static readonly string[] names = MakeNames();

        static string[] MakeNames()
        {
            var result = new string[32];
            for (int i = 0; i < 32; i++) result[i] = "";
            foreach (var pair in layers) result[pair.Value] = pair.Key;
            return result;
        }

        /// <summary>The layer's number, or -1 for a name that isn't in the table.</summary>
        public static int NameToLayer(string layerName) =>
            layerName != null && layers.TryGetValue(layerName, out int layer) ? layer : -1;

        /// <summary>The layer's name, or "" for a number without one.</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";

        /// <summary>The mask with the named layers' bits set; unknown names are skipped.</summary>
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new System.ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (var name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
