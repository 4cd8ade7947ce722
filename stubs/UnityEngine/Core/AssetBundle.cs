// Stand-in for the Unity engine's AssetBundle. The real bundle holds art made in the engine's
// editor; the placeholder file beside the plug-in lists its asset paths, one a line ('#' starts a
// comment), and each asset loads as a blank object of the asked type under that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<string> paths;
        readonly Dictionary<string, Object> loaded = new();

        AssetBundle(List<string> paths) => this.paths = paths;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var names = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.ToLowerInvariant()).ToList();
            return new AssetBundle(names) { name = Path.GetFileName(path) };
        }

        public string[] GetAllAssetNames() => paths.ToArray();

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            var path = paths.FirstOrDefault(p => p == name.ToLowerInvariant());
            if (path == null) return null;
            if (loaded.TryGetValue(path, out var asset) && type.IsInstanceOfType(asset)) return asset;
            var title = Path.GetFileNameWithoutExtension(path);
            if (path.EndsWith(".prefab"))
            {
                if (!type.IsAssignableFrom(typeof(GameObject))) return null;
                var go = new GameObject(title);
                go.asset = true;
                asset = go;
            }
            else
            {
                if (type == typeof(GameObject) || type.IsAbstract) return null;
                // A texture is made blank at the smallest size; anything else by its empty constructor.
                asset = type == typeof(Texture2D) ? new Texture2D(1, 1) : (Object)Activator.CreateInstance(type, true);
                asset.name = title;
            }
            return loaded[path] = asset;
        }

        public T[] LoadAllAssets<T>() where T : Object =>
            paths.Select(p => LoadAsset(p, typeof(T))).OfType<T>().ToArray();
    }
}
