/*
 * Contract a worm instance offers its controller. It exposes identity and network id, its
 * ILeviathanWormParts, spawn position, renderers and emerged state. It takes callbacks for state
 * changes, chasing, killing or hitting players, listing outside enemies, HandBack and reporting
 * exceptions. Gone and SessionProblem return strings rather than bools.
 */
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal interface IWormHost
{
    string Label { get; }
    ILeviathanWormParts Parts { get; }
    Vector3 SpawnPosition { get; }
    SkinnedMeshRenderer VanillaRenderer { get; }
    string Variant { get; }
    SkinnedMeshRenderer PrefabRenderer { get; }
    int? VanillaLayer { get; }
    ulong NetworkId { get; }
    bool Emerged { get; }

    string Gone();
    string SessionProblem();
    void HideVanilla();

    void FollowHead(Vector3 ground, Vector3 flatForward, Vector3 head);

    void SetEmerged(bool emerged);
    void StateChanged(bool warning, bool hunting);
    void KeepChasing(ILeviathanPlayer target);
    void StopChasing();
    void KillPlayer(ILeviathanPlayer player);
    void HitPlayer(ILeviathanPlayer player, int damage, Vector3 push);

    System.Collections.Generic.IEnumerable<ILeviathanEnemy> OutsideEnemies();

    void HandBack();
    void Report(System.Exception e);
}
