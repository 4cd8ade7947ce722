#nullable enable
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace BestiaryRedux.Enemies.Leviathan
{
    // A game leviathan as the brain sees it: the ways into vanilla code live here; the logic
    // lives in LeviathanBrain.
    internal sealed class LeviathanWorm : IWormHost
    {
        private readonly SandWormAI worm;
        private readonly LeviathanModule module;
        private readonly SkinnedMeshRenderer? vanillaRenderer;
        private readonly VanillaAI vanilla;
        private Transform? scanNode;
        private Vector3 scanLocalPosition;
        private Quaternion scanLocalRotation;
        private readonly bool follower;
        /// <summary>
        /// -1 never equals a landing count, so the first OnVanillaList always reads the moons even
        /// before any Landed call.
        /// </summary>
        private static int readAt = -1;

        // Counted once per landing (see Landed).
        private static int landings;
        private readonly List<Collider> vanillaColliders = new List<Collider>();

        private sealed class VanillaAI : IVanillaWormAI
        {
            private readonly SandWormAI worm;
            internal VanillaAI(SandWormAI worm) => this.worm = worm;

            public bool SpecialAnimation
            {
                get => worm.inSpecialAnimation;
                set => worm.inSpecialAnimation = value;
            }

            public bool AgentEnabled
            {
                get => worm.agent != null && worm.agent.enabled;
                set { if (worm.agent != null) worm.agent.enabled = value; }
            }

            public bool Searching =>
                (worm.currentSearch != null && worm.currentSearch.inProgress)
                || (worm.roamMap != null && worm.roamMap.inProgress);

            public void StopSearch()
            {
                if (worm.currentSearch != null && worm.currentSearch.inProgress)
                    worm.StopSearch(worm.currentSearch, true);
                if (worm.roamMap != null && worm.roamMap.inProgress)
                    worm.StopSearch(worm.roamMap, true);
            }
        }
        private LeviathanWorm(SandWormAI worm, LeviathanModule module, bool follower = false)
        {
            this.worm = worm;
            vanilla = new VanillaAI(worm);
            this.module = module;
            this.follower = follower;
            Label = $"Leviathan #{worm.thisEnemyIndex}";
            Parts = new LeviathanAdapters.ModWormParts(worm);
            vanillaRenderer = worm.GetComponentInChildren<SkinnedMeshRenderer>(true);
        }

        /// <summary>
        /// A brain that handed back doesn't count: the worm is vanilla again and may be taken over
        /// anew.
        /// </summary>
        internal static bool Runs(SandWormAI worm) => worm.GetComponents<LeviathanBrain>().Any(brain => !brain.HandedBack);

        // The worm with this network id on this client, for the follower's brain.
        internal static IWormHost? ForFollower(ulong id, LeviathanModule module)
        {
            var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
            var worm = spawned != null && spawned.TryGetValue(id, out var obj) && obj != null ? obj.GetComponent<SandWormAI>() : null;
            // A worm this client already runs a brain for gets no follower copy.
            return worm != null && !Runs(worm) ? new LeviathanWorm(worm, module, follower: true) : null;
        }

        // Called for every worm that spawns; only the host takes one over.
        internal static void TryTakeOver(SandWormAI worm, LeviathanModule module)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer || Runs(worm))
                return;
            var name = $"Leviathan #{worm.thisEnemyIndex}";

            string? why = LeviathanTakeOver.WhyVanilla(worm.isEnemyDead, LeviathanZones.CompanyMoon, OnVanillaList(),
                !worm.isOutside || worm.transform.position.y < -80f, module.Paused);
            // Only checked when no earlier reason was found; the first reason wins.
            why ??= LeviathanVariants.Conflict(worm);
            if (why != null) { StayVanilla(name, why); return; }
            // The brain component is added before Init, so a failed Init or a throw must hand it
            // back to leave the worm vanilla.
            var brain = worm.gameObject.AddComponent<LeviathanBrain>();
            try
            {
                if (!brain.Init(new LeviathanWorm(worm, module), out why))
                {
                    brain.HandBack(null);
                    StayVanilla(name, why!);
                }
                else
                    LeviathanQuicksandParts.Available(out _);
            }
            catch (Exception e)
            {
                brain.HandBack("error while taking over: " + e.GetType().Name + ": " + e.Message);
                module.Report(e);
            }
        }

        // A new landing: the vanilla worm moons are read again.
        internal static void Landed()
        {
            landings++;
            ReadVanillaMoons();
        }

        // Resolve "Vanilla worm moons" once per landing, and decide whether this moon is
        // among them.
        private static void ReadVanillaMoons()
        {
            var level = StartOfRound.Instance?.currentLevel;
            // Stamped before the level check, so a missing level still counts as read for this
            // landing and stays non-vanilla.
            readAt = landings;
            LeviathanMoons.VanillaThisLanding = null;
            if (level == null) return;
            var entry = LeviathanMoons.Listed(LeviathanConfig.VanillaMoons.Value,
                new[] { level.PlanetName, level.sceneName, level.name });
            if (entry == null) return;
            LeviathanMoons.VanillaThisLanding = level.PlanetName;
            Log.Debug("Leviathan: " + level.PlanetName + " is on \"Vanilla worm moons\" (\"" + entry
                + "\"): its Earth Leviathans stay vanilla this landing");
        }

        private static bool OnVanillaList()
        {
            // Read again when a landing came since the last read.
            if (readAt != landings) ReadVanillaMoons();
            return LeviathanMoons.VanillaThisLanding != null;
        }

        private static void StayVanilla(string label, string why)
        {
            LeviathanBrain.LastVanilla = label + ": " + why;
            Log.Debug(label + ": stays vanilla (" + why + ")");
        }

        // IWormHost
        public string Label { get; }
        public ILeviathanWormParts Parts { get; }
        public Vector3 SpawnPosition => worm.transform.position;
        public SkinnedMeshRenderer? VanillaRenderer => vanillaRenderer;
        public string Variant => LeviathanVariants.Name(worm);
        public SkinnedMeshRenderer? PrefabRenderer => worm.enemyType?.enemyPrefab != null
            ? worm.enemyType.enemyPrefab.GetComponentInChildren<SkinnedMeshRenderer>(true)
            : null;
        public int? VanillaLayer => vanillaRenderer != null ? vanillaRenderer.gameObject.layer : (int?)null;
        public ulong NetworkId => worm.NetworkObjectId;
        public bool Emerged => worm.emerged;
        public string? Gone() => worm != null && !worm.isEnemyDead
            ? (worm.isOutside ? (string?)null : "another mod moved it inside")
            : "it died or was removed";

        public string? SessionProblem() => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer
            ? module.Paused
            : "this machine isn't the host any more";

        // Hide the vanilla body and hand its AI over. Its colliders are turned off with it
        // and kept to be turned on again on hand-back.
        public void HideVanilla()
        {
            // Init must have found a renderer before this runs; a null renderer throws here.
            vanillaRenderer!.enabled = false;
            foreach (var collider in worm.GetComponentsInChildren<Collider>(true))
            {
                // Scan nodes are left alone; the head node's local pose is kept to be restored
                // on hand-back.
                if (collider.enabled && collider.GetComponent<ScanNodeProperties>() == null)
                {
                    collider.enabled = false;
                    vanillaColliders.Add(collider);
                }
            }
            var head = worm.GetComponentInChildren<ScanNodeProperties>(true);
            if (head != null)
            {
                scanNode = head.transform;
                scanLocalPosition = scanNode.localPosition;
                scanLocalRotation = scanNode.localRotation;
            }
            // The vanilla AI is held from here on; FollowHead holds it again each frame.
            LeviathanVanillaAI.Hold(vanilla);
            worm.emerged = false;
            worm.inEmergingState = false;
        }

        // The vanilla body follows the head every frame: set on the ground facing the head's
        // flat heading, with the scan node at the head.
        public void FollowHead(Vector3 ground, Vector3 flatForward, Vector3 head)
        {
            worm.transform.SetPositionAndRotation(ground,
                flatForward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flatForward) : worm.transform.rotation);
            LeviathanVanillaAI.Hold(vanilla);
            if (scanNode != null)
                scanNode.position = head;
        }

        public void SetEmerged(bool emerged) => worm.emerged = emerged;

        // The vanilla warning flag and behaviour state follow the brain's.
        public void StateChanged(bool warning, bool hunting)
        {
            worm.inEmergingState = warning;
            int state = hunting ? 1 : 0; // 1 = hunting the player, 0 = patrolling
            if (worm.currentBehaviourStateIndex != state)
                worm.SwitchToBehaviourStateOnLocalClient(state);
        }

        // Chase the given player, else the local one.
        public void KeepChasing(ILeviathanPlayer target)
        {
            var controller = target is LeviathanAdapters.ModPlayer mod ? mod.Controller : GameNetworkManager.Instance?.localPlayerController;
            worm.targetPlayer = controller;
            worm.chaseTimer = 0f;
        }

        public void StopChasing() => worm.targetPlayer = null;

        // ILeviathanPlayer in, PlayerControllerB out.
        public void KillPlayer(ILeviathanPlayer player) => worm.EatPlayer(((LeviathanAdapters.ModPlayer)player).Controller);

        public void HitPlayer(ILeviathanPlayer player, int damage, Vector3 push)
        {
            var controller = ((LeviathanAdapters.ModPlayer)player).Controller;
            // Only the local player is hit here, and never one already dead.
            if (controller == null || controller != GameNetworkManager.Instance?.localPlayerController
                || controller.isPlayerDead) return;

            // Health first, then the push as external force.
            if (damage > 0)
                controller.DamagePlayer(damage, true, true, CauseOfDeath.Crushing, 0, false, push);
            if (controller.isPlayerDead || controller.inVehicleAnimation)
                return;
            // Special-trigger poses (climbing, using a device) yield to a strong shove.
            if (push.magnitude > 10f)
                controller.CancelSpecialTriggerAnimations();
            controller.externalForceAutoFade += push;
        }

        // The living outside enemies the worm may hit or swallow; sand worms are never among them.
        public IEnumerable<ILeviathanEnemy> OutsideEnemies()
        {
            if (RoundManager.Instance == null) yield break;
            if (follower) yield break; // only the host's body thrashes and swallows
            // A bite's kills can change SpawnedEnemies while this enumerates, so it walks a copy.
            foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToList()) // a bite's kills run while this runs: snapshot
                if (enemy != null && !enemy.isEnemyDead && enemy is not SandWormAI && enemy.isOutside)
                    yield return new Enemy(enemy);
        }

        // Give the body back to vanilla: shown again, its colliders on, the scan node where it
        // was. A follower's copy stays where it is; the host's is set down where vanilla can
        // roam from.
        public void HandBack()
        {
            if (worm != null)
            {
                worm.targetPlayer = null;
                // State 0 is patrolling, so vanilla takes over with no target.
                worm.SwitchToBehaviourStateOnLocalClient(0);
            }
            if (vanillaRenderer != null)
                vanillaRenderer.enabled = true;
            foreach (var collider in vanillaColliders)
                if (collider != null)
                    collider.enabled = true;
            if (scanNode != null)
            {
                scanNode.localPosition = scanLocalPosition;
                scanNode.localRotation = scanLocalRotation;
            }
            if (worm != null && follower)
            {
                worm.emerged = false;
                worm.inEmergingState = false;
                worm.inSpecialAnimation = false;
                worm.serverPosition = worm.transform.position;
                return;
            }
            if (worm != null)
            {
                worm.emerged = false;
                worm.inEmergingState = false;
                var spot = worm.transform.position;
                // A navmesh point within 80 m of the body, or none.
                Vector3? onNavMesh = NavMesh.SamplePosition(spot, out var hit, 80f, NavMesh.AllAreas)
                    ? hit.position : (Vector3?)null;
                // The worm's own AI nodes first, else the round's outside nodes; nulls are dropped
                // and an empty list is allowed.
                var nodes = worm.allAINodes != null && worm.allAINodes.Length != 0
                    ? worm.allAINodes : RoundManager.Instance?.outsideAINodes;
                var nodePositions = nodes?.Where(n => n != null).Select(n => n.transform.position).ToList()
                    ?? new List<Vector3>();
                spot = LeviathanVanillaAI.HandBackSpot(spot, onNavMesh, nodePositions,
                    worm.roamMap != null ? worm.roamMap.searchWidth : 200f);
                worm.transform.position = spot;
                worm.serverPosition = spot;
                // Released before Warp, so the agent is back on when it is moved to the spot.
                LeviathanVanillaAI.Release(vanilla);
                worm.agent.Warp(spot);
            }
        }

        public void Report(Exception e) => module.Report(e);

        // One wrapper per game enemy; its Key is the enemy itself.
        private sealed class Enemy : ILeviathanEnemy
        {
            private readonly EnemyAI enemy;
            internal Enemy(EnemyAI enemy) { this.enemy = enemy; }
            public object Key => enemy;
            public Vector3 Position => enemy.transform.position;
            public string Name => enemy.enemyType?.enemyName ?? enemy.name;
            public void Kill()
            {
                // The owner kills it through the owner path; else only the server may, and other
                // clients do nothing.
                if (enemy.IsOwner)
                    enemy.KillEnemyOnOwnerClient(true);
                else if (enemy.IsServer)
                    enemy.KillEnemy(true);
            }
            public void Hit(int force, Vector3 push, bool pushIt)
            {
                if (enemy.isEnemyDead) return;
                // Vanilla damage through EnemyAI.HitEnemyOnLocalClient; the push only on the
                // enemy's owner.
                if (force > 0)
                    enemy.HitEnemyOnLocalClient(force,
                        push.sqrMagnitude > 0.0001f ? push.normalized : Vector3.zero, null, true);
                if (pushIt && !enemy.isEnemyDead && enemy.IsOwner && !LeviathanEnemyPush.Start(enemy, push, out var why))
                    LeviathanRuntime.Debug("Leviathan: " + Name + " not pushed (" + why + ")");
            }
        }
    }
}
