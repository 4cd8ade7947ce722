// Stand-in for the game's HoarderBugAI, its nest members: where its nest is, the items the bugs
// keep, its anger and sounds. Choosing and syncing the nest spot are plain bodies reached
// through the On.HoarderBugAI hooks.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

public partial class HoarderBugAI : EnemyAI
{
    public static List<GameObject> grabbableObjectsInMap = new();
    public static List<HoarderBugItem> HoarderBugItems = new();

    public Vector3 nestPosition;
    public bool choseNestPosition;
    public GrabbableObject targetItem;
    public bool inReturnToNestMode;
    public bool waitingAtNest;
    public float waitingAtNestTimer;
    public PlayerControllerB angryAtPlayer;
    public PlayerControllerB watchingPlayer;
    public float angryTimer;
    public float timeSinceSeeingAPlayer;
    public bool lostPlayerInChase;
    public AudioClip bugFlySFX;
    public AudioClip[] chitterSFX;
    public AudioClip[] angryScreechSFX;
    public AudioClip angryVoiceSFX;

    /// <summary>The game picks the spot the bug stands on as its nest, then syncs it.</summary>
    public void ChooseNestPosition() => On.HoarderBugAI.ChooseNestPosition_(this, self =>
    {
        // The game picks the nest differently: it can join another bug's nest or take the AI node
        // nearest the bug.
        self.nestPosition = self.transform.position;
        self.choseNestPosition = true;
        self.SyncNestPositionServerRpc(self.nestPosition);
    });

    /// <summary>
    /// In the game these are a server RPC and a client RPC sent over the network; here the call
    /// goes straight through on the same object.
    /// </summary>
    public void SyncNestPositionServerRpc(Vector3 newNestPosition) => SyncNestPositionClientRpc(newNestPosition);

    public void SyncNestPositionClientRpc(Vector3 newNestPosition) =>
        On.HoarderBugAI.SyncNestPositionClientRpc_(this, newNestPosition, (self, at) => self.nestPosition = at);
}

namespace On
{
    public static partial class HoarderBugAI
    {
        public delegate void orig_ChooseNestPosition(global::HoarderBugAI self);
        public delegate void hook_ChooseNestPosition(orig_ChooseNestPosition orig, global::HoarderBugAI self);
        public static event hook_ChooseNestPosition ChooseNestPosition;
        internal static void ChooseNestPosition_(global::HoarderBugAI self, orig_ChooseNestPosition body) =>
            HookChain.Build(ChooseNestPosition, body, (h, next) => s => ((hook_ChooseNestPosition)h)(next, s))(self);

        public delegate void orig_SyncNestPositionClientRpc(global::HoarderBugAI self, Vector3 newNestPosition);
        public delegate void hook_SyncNestPositionClientRpc(orig_SyncNestPositionClientRpc orig, global::HoarderBugAI self, Vector3 newNestPosition);
        public static event hook_SyncNestPositionClientRpc SyncNestPositionClientRpc;
        internal static void SyncNestPositionClientRpc_(global::HoarderBugAI self, Vector3 at, orig_SyncNestPositionClientRpc body) =>
            HookChain.Build(SyncNestPositionClientRpc, body, (h, next) => (s, p) => ((hook_SyncNestPositionClientRpc)h)(next, s, p))(self, at);
    }
}
