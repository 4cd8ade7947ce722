// Stand-in for the game's SandWormAI (the Earth Leviathan): its clips, audio sources, particles and
// state flags, Start reached through the On.SandWormAI hooks, and a plain body for eating a player.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

public partial class SandWormAI : EnemyAI
{
    public AudioClip[] groundRumbleSFX = new AudioClip[0];
    public AudioClip[] ambientRumbleSFX = new AudioClip[0];
    public AudioClip[] roarSFX = new AudioClip[0];
    public AudioClip emergeFromGroundSFX;
    public AudioClip hitGroundSFX;
    public AudioSource groundAudio;
    public ParticleSystem emergeFromGroundParticle1;
    public ParticleSystem emergeFromGroundParticle2;
    public ParticleSystem hitGroundParticle;
    public AISearchRoutine roamMap = new();
    public bool emerged;
    public bool inEmergingState;
    public float chaseTimer;

    public override void Start() => On.SandWormAI.Start_(this, self => self.StartBody());

    // Set up where it spawned: its agent, outside above the facility's depth with the outside nodes, roaming.
    void StartBody()
    {
        base.Start();
        agent = GetComponent<NavMeshAgent>();
        serverPosition = transform.position;
        isOutside = transform.position.y > -80f;
        if (isOutside && RoundManager.Instance != null) allAINodes = RoundManager.Instance.outsideAINodes;
        roamMap.inProgress = true;
        currentSearch = roamMap;
    }

    /// <summary>The player swallowed: dead, no body left.</summary>
    public void EatPlayer(PlayerControllerB playerScript) => playerScript.KillPlayer(Vector3.zero, false, CauseOfDeath.Crushing);
}

namespace On
{
    public static class SandWormAI
    {
        public delegate void orig_Start(global::SandWormAI self);
        public delegate void hook_Start(orig_Start orig, global::SandWormAI self);
        public static event hook_Start Start;
        internal static void Start_(global::SandWormAI self, orig_Start body) =>
            HookChain.Build(Start, body, (h, next) => s => ((hook_Start)h)(next, s))(self);
    }
}
