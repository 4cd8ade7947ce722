// Stand-in for the game's EnemyAI, what the Earth Leviathan's code uses of it: where the enemy is
// and what it does (its agent, search, target, state), its sounds and animator, and plain bodies
// for switching its state, stopping a search, and killing or hitting it on this machine.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

public partial class EnemyAI
{
    public bool isOutside;
    public bool inSpecialAnimation;
    public NavMeshAgent agent;
    public AISearchRoutine currentSearch;
    public PlayerControllerB targetPlayer;
    public Vector3 serverPosition;
    public GameObject[] allAINodes;
    public int currentBehaviourStateIndex;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public Animator creatureAnimator;

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search != null) search.inProgress = false;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
}
