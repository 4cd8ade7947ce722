// Stand-in for the game's RoundManager, the members the nest uses: the level being played, its
// spawned enemies, AI nodes and vents, the round's enemy power and scrap. Spawning an enemy and
// syncing the scrap values are plain bodies (the latter through the On.RoundManager hook).
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public partial class RoundManager : NetworkBehaviour
{
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new();
    public GameObject[] insideAINodes = new GameObject[0];
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public Transform spawnedScrapContainer;
    public float currentEnemyPower;
    public float currentEnemyPowerNoDeaths;
    public float currentMaxInsidePower;
    public bool firstTimeSpawningEnemies = true;
    public float scrapValueMultiplier = 1f;
    public float totalScrapValueInLevel;

    /// <summary>The enemy of that type (else the level's enemy of that index) made at the position, spawned and counted.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var type = enemyType ?? currentLevel.Enemies[enemyNumber].enemyType;
        var enemy = Object.Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var network = enemy.GetComponent<NetworkObject>();
        network.Spawn(true);
        var ai = enemy.GetComponent<EnemyAI>();
        if (ai != null)
        {
            ai.thisEnemyIndex = SpawnedEnemies.Count;
            SpawnedEnemies.Add(ai);
        }
        return network;
    }

    /// <summary>Each spawned scrap item takes its value; the level's total is their sum.</summary>
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue) =>
        On.RoundManager.SyncScrapValuesClientRpc_(this, spawnedScrap, allScrapValue, (self, scrap, values) =>
        {
            self.totalScrapValueInLevel = 0;
            for (var i = 0; i < scrap.Length && i < values.Length; i++)
            {
                if (!scrap[i].TryGet(out var network)) continue;
                network.GetComponent<GrabbableObject>()?.SetScrapValue(values[i]);
                self.totalScrapValueInLevel += values[i];
            }
        });
}

namespace On
{
    public static partial class RoundManager
    {
        public delegate void orig_SyncScrapValuesClientRpc(global::RoundManager self, NetworkObjectReference[] spawnedScrap, int[] allScrapValue);
        public delegate void hook_SyncScrapValuesClientRpc(orig_SyncScrapValuesClientRpc orig, global::RoundManager self, NetworkObjectReference[] spawnedScrap, int[] allScrapValue);
        public static event hook_SyncScrapValuesClientRpc SyncScrapValuesClientRpc;
        internal static void SyncScrapValuesClientRpc_(global::RoundManager self, NetworkObjectReference[] scrap, int[] values, orig_SyncScrapValuesClientRpc body) =>
            HookChain.Build(SyncScrapValuesClientRpc, body, (h, next) => (s, a, v) => ((hook_SyncScrapValuesClientRpc)h)(next, s, a, v))(self, scrap, values);
    }
}
