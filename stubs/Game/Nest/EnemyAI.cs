// Stand-in for the game's EnemyAI, the members the nest uses: its type, whether it is dead or
// outside, its agent and synced position, its behaviour state and ownership, its sound source.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public partial class EnemyAI : NetworkBehaviour
{
    public bool isOutside;
    public NavMeshAgent agent;
    public Vector3 serverPosition;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public float stunNormalizedTimer;
    public bool inSpecialAnimation;
    public AudioSource creatureSFX;

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        if (NetworkObject != null) NetworkObject.OwnerClientId = newOwnerClientId;
    }
}
