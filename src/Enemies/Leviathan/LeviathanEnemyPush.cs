using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace BestiaryRedux.Enemies.Leviathan
{
    // Pushes an enemy away from where the snake's body is, over a short time, rather than
    // snapping it, so bodies the worm runs into fan out instead of stacking. The push moves
    // the enemy's navmesh agent and only runs on the enemy's owner; a new push for the same
    // enemy replaces the one it still had.
    internal sealed class LeviathanEnemyPush : MonoBehaviour
    {
        /// <summary>
        /// With the default push strength of 12 m/s, one push moves the enemy 12 × 0.3 = 3.6 m in
        /// total.
        /// </summary>
        private const float PushTime = 0.3f;

        /// <summary>
        /// Static, so every instance shares one list. Any instance's OnDisable or error clears
        /// pushes for all enemies.
        /// </summary>
        private static readonly List<Push> pushes = new List<Push>();

        private Action<Exception> report;

        internal void Init(Action<Exception> onError) => report = onError;

        internal static bool Start(EnemyAI enemy, Vector3 velocity, out string why)
        {
            NavMeshAgent agent = enemy.agent;
            // An empty string means the push may start. The first failing check is the reason
            // returned.
            why = enemy.isEnemyDead ? "it's dead"
                : !enemy.IsOwner ? "another player owns it"
                : enemy.inSpecialAnimation ? "it's in a special animation"
                : agent == null || !agent.enabled ? "it has no navmesh agent (flying, or switched off)"
                : !agent.isOnNavMesh ? "it isn't on the navmesh"
                : "";
            if (why.Length > 0)
            {
                return false;
            }

            // Removing the old push first keeps at most one push per enemy, so two pushes never
            // add up.
            pushes.RemoveAll(p => p.Enemy == enemy);
            pushes.Add(new Push
            {
                Enemy = enemy,
                Velocity = new Vector3(velocity.x, 0f, velocity.z),
                Left = PushTime,
            });
            return true;
        }

        private void Update()
        {
            try
            {
                float dt = Time.deltaTime;
                // The loop goes backwards so RemoveAt doesn't shift entries that haven't been
                // visited yet.
                for (int i = pushes.Count - 1; i >= 0; i--)
                {
                    Push p = pushes[i];
                    NavMeshAgent agent = p.Enemy == null ? null : p.Enemy.agent;
                    // These are rechecked every frame, because the enemy can die, be destroyed or
                    // lose its agent while the push is still running.
                    if (p.Enemy == null || p.Enemy.isEnemyDead || p.Enemy.inSpecialAnimation ||
                        agent == null || !agent.enabled || !agent.isOnNavMesh || p.Left <= 0f)
                    {
                        pushes.RemoveAt(i);
                        continue;
                    }

                    // Clamping to Left makes the total distance exactly Velocity × PushTime, even
                    // when a frame is longer than the time left.
                    float step = Mathf.Min(dt, p.Left);
                    p.Left -= step;
                    // Move() so the push holds against the enemy's own movement, not its next set-destination.
                    agent.Move(p.Velocity * step);
                }
            }
            catch (Exception ex)
            {
                // The list is cleared before reporting, so a bad entry can't throw again on every
                // frame.
                pushes.Clear();
                report(ex);
            }
        }

        private void OnDisable() => pushes.Clear();

        private sealed class Push
        {
            public EnemyAI Enemy;
            public Vector3 Velocity;
            public float Left;
        }
    }
}
