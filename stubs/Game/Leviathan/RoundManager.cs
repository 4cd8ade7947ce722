// Stand-in for the game's RoundManager, what the Earth Leviathan's code uses of it: the moon's
// outside AI nodes, props container and quicksand prefab, the enemies spawned, with plain bodies for
// loading a moon (MoonScene stands in for its scene) and spawning an enemy from its prefab.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public partial class RoundManager : NetworkBehaviour
{
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new();
    public GameObject mapPropsContainer;
    public GameObject quicksandPrefab;
    int enemiesSpawned;

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel) => MoonScene.Load(this, newLevel, randomSeed);

    /// <summary>A copy of the enemy's prefab at the spot, spawned on the network and counted.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var copy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var enemy = copy.GetComponent<EnemyAI>();
        enemy.thisEnemyIndex = enemiesSpawned++;
        var net = copy.GetComponent<NetworkObject>();
        net.Spawn(true);
        SpawnedEnemies.Add(enemy);
        return net;
    }
}
