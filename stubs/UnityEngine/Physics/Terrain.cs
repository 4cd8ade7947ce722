// Stand-in for the Unity engine's Terrain, TerrainData and TerrainLayer: the terrain's data holds
// its size, its splat layers and their weight maps (alphamaps) as set on it; its ground is the
// TerrainCollider's plane.
using System;

namespace UnityEngine
{
    public partial class Terrain : Behaviour
    {
        public TerrainData terrainData;
        public uint renderingLayerMask = 1;
    }

    public sealed partial class TerrainData : Object
    {
        TerrainLayer[] layers = new TerrainLayer[0];
        int resolution = 16;
        float[,,] maps = new float[16, 16, 0];

        public Vector3 size;

        /// <summary>Setting the layers or the resolution starts the maps afresh, all weight on the first layer.</summary>
        public TerrainLayer[] terrainLayers { get => (TerrainLayer[])layers.Clone(); set { layers = (TerrainLayer[])(value ?? new TerrainLayer[0]).Clone(); Fresh(); } }
        public int alphamapResolution { get => resolution; set { resolution = Math.Max(1, value); Fresh(); } }
        public int alphamapWidth => resolution;
        public int alphamapHeight => resolution;
        public int alphamapLayers => layers.Length;

        void Fresh()
        {
            maps = new float[resolution, resolution, layers.Length];
            if (layers.Length > 0)
                for (int y = 0; y < resolution; y++) for (int x = 0; x < resolution; x++) maps[y, x, 0] = 1f;
        }

        /// <summary>The weights of a block of cells, indexed [y, x, layer].</summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > resolution || y + height > resolution)
                throw new ArgumentException("Trying to access out-of-bounds terrain alphamap information.");
            var block = new float[height, width, layers.Length];
            for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) for (int l = 0; l < layers.Length; l++) block[j, i, l] = maps[y + j, x + i, l];
            return block;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map.GetLength(2) != layers.Length || x < 0 || y < 0 || x + map.GetLength(1) > resolution || y + map.GetLength(0) > resolution)
                throw new ArgumentException("The alphamap block doesn't fit the terrain's maps.");
            for (int j = 0; j < map.GetLength(0); j++) for (int i = 0; i < map.GetLength(1); i++) for (int l = 0; l < layers.Length; l++) maps[y + j, x + i, l] = map[j, i, l];
        }
    }

    public sealed partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture;
        public Vector4 diffuseRemapMax = new Vector4(1f, 1f, 1f, 1f);
    }
}
