using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

// How a worm gets from ambush to the attack on the target.
internal enum AttackKind
{
    Leap,
    FromBelow,
    Charge,
}

internal interface ILeviathanAssets
{
    GameObject BundlePrefab(string name);
    T BundleAsset<T>(string name) where T : Object;
    ILeviathanWormParts AnyWorm();
    SkinnedMeshRenderer WormPrefabRenderer();
}

internal interface ILeviathanLog
{
    void Debug(string msg);
    void Info(string msg);
    void Warning(string msg);
    void Error(string msg);
}
