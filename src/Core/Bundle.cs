using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BestiaryRedux.Core;

/// <summary>
/// The mod's asset bundle, beside its DLL. The nest prefabs, its clay textures and its numbers are in it,
/// so their look can be changed without rebuilding the mod.
/// </summary>
internal static class Bundle
{
    /// <summary>
    /// Asset bundle file names have no extension; this name has to match the file exactly.
    /// </summary>
    private const string FileName = "bestiaryredux";
    private static AssetBundle? bundle;

    internal static bool Loaded => bundle != null;

    internal static void Load()
    {
        // A null directory turns into a search in the working directory, which File.Exists then
        // rejects.
        var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", FileName);
        if (!File.Exists(path)) { Log.Warning("Bundle: bestiaryredux not found next to the mod (" + path + "); the Hoarding Bug nest can't be shown."); return; }

        try
        {
            bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) { Log.Warning("Bundle: bestiaryredux could not be loaded."); return; }

            // Asset bundle names are lower case, so the listed prefab names are too.
            var prefabs = bundle.GetAllAssetNames().Where(n => n.EndsWith(".prefab")).Select(Path.GetFileNameWithoutExtension).ToArray();
            Log.Debug($"Bundle: {FileName} loaded, {prefabs.Length} prefabs: {string.Join(", ", prefabs)}");
            // Debug listing only; the prefabs are loaded again by name when they're needed.
            foreach (var go in bundle.LoadAllAssets<GameObject>())
            {
                var vertices = go.GetComponentsInChildren<MeshFilter>().Sum(f => f.sharedMesh != null ? f.sharedMesh.vertexCount : 0);
                Log.Debug($"Bundle: {go.name}: {go.transform.childCount} parts, {vertices} vertices, layer {go.layer}");
            }
        }
        catch (System.Exception ex)
        {
            // Cleared so Loaded stays false and every lookup returns null after a failed load.
            bundle = null;
            Log.Warning("Bundle: bestiaryredux could not be loaded: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    internal static GameObject? Prefab(string name) => Asset<GameObject>(name);

    /// <summary>
    /// Any asset in the bundle by its file name, case aside; null when the bundle isn't loaded or doesn't hold it.
    /// </summary>
    internal static T? Asset<T>(string name) where T : Object
    {
        if (bundle == null) return null;
        // Bundle paths are lower case, so the name is compared lower case; when two assets share a
        // file name, the first listed wins.
        var path = bundle.GetAllAssetNames().FirstOrDefault(n => Path.GetFileNameWithoutExtension(n) == name.ToLowerInvariant());
        return path != null ? bundle.LoadAsset<T>(path) : null;
    }
}
