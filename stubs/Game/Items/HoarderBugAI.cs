// Stand-in for the game's HoarderBugAI: the item it holds in its mouth (grabTarget), taken and
// dropped by plain bodies reached through the On.HoarderBugAI hooks. Its AI (searching, carrying
// home, chasing) is not played; the host's part or a test plays it with these calls.
using Unity.Netcode;
using UnityEngine;

public partial class HoarderBugAI : EnemyAI
{
    public HoarderBugItem heldItem;
    public Transform grabTarget;

    public override void Start() => On.HoarderBugAI.Start_(this, self => base.Start());

    /// <summary>Takes the item into its mouth.</summary>
    public void GrabItem(NetworkObject item)
    {
        var grabbable = item.GetComponent<GrabbableObject>();
        heldItem = new HoarderBugItem(grabbable);
        grabbable.parentObject = grabTarget != null ? grabTarget : transform;
        grabbable.isHeldByEnemy = true;
    }

    /// <summary>Lets go of the item at its floor position and tells the others.</summary>
    public void DropItemAndCallDropRPC(NetworkObject dropItemNetworkObject, bool droppedInNest = true) =>
        On.HoarderBugAI.DropItemAndCallDropRPC_(this, dropItemNetworkObject, droppedInNest, (self, item, inNest) =>
        {
            Vector3 floor = item.GetComponent<GrabbableObject>().GetItemFloorPosition();
            self.DropItemClientRpc(item, floor, inNest);
        });

    /// <summary>
    /// Without Netcode's ClientRpc attribute this is a plain method, so the drop is played on this
    /// machine only and no other client hears of it.
    /// </summary>
    public void DropItemClientRpc(NetworkObjectReference objectRef, Vector3 targetFloorPosition, bool droppingInNest = true)
    {
        if (objectRef.TryGet(out NetworkObject item)) DropItem(item, targetFloorPosition, droppingInNest);
    }

    public void DropItem(NetworkObject item, Vector3 targetFloorPosition, bool droppingInNest = true) =>
        On.HoarderBugAI.DropItem_(this, item, targetFloorPosition, droppingInNest, (self, dropped, floor, inNest) =>
        {
            self.heldItem = null;
            dropped.GetComponent<GrabbableObject>().FallToGround(floor);
        });
}

namespace On
{
    public static partial class HoarderBugAI
    {
        public delegate void orig_Start(global::HoarderBugAI self);
        public delegate void hook_Start(orig_Start orig, global::HoarderBugAI self);
        public static event hook_Start Start;
        internal static void Start_(global::HoarderBugAI self, orig_Start body) =>
            HookChain.Build(Start, body, (h, next) => s => ((hook_Start)h)(next, s))(self);

        public delegate void orig_DropItemAndCallDropRPC(global::HoarderBugAI self, global::Unity.Netcode.NetworkObject dropItemNetworkObject, bool droppedInNest);
        public delegate void hook_DropItemAndCallDropRPC(orig_DropItemAndCallDropRPC orig, global::HoarderBugAI self, global::Unity.Netcode.NetworkObject dropItemNetworkObject, bool droppedInNest);
        public static event hook_DropItemAndCallDropRPC DropItemAndCallDropRPC;
        internal static void DropItemAndCallDropRPC_(global::HoarderBugAI self, global::Unity.Netcode.NetworkObject item, bool inNest, orig_DropItemAndCallDropRPC body) =>
            HookChain.Build(DropItemAndCallDropRPC, body, (h, next) => (s, i, n) => ((hook_DropItemAndCallDropRPC)h)(next, s, i, n))(self, item, inNest);

        public delegate void orig_DropItem(global::HoarderBugAI self, global::Unity.Netcode.NetworkObject item, global::UnityEngine.Vector3 targetFloorPosition, bool droppingInNest);
        public delegate void hook_DropItem(orig_DropItem orig, global::HoarderBugAI self, global::Unity.Netcode.NetworkObject item, global::UnityEngine.Vector3 targetFloorPosition, bool droppingInNest);
        public static event hook_DropItem DropItem;
        internal static void DropItem_(global::HoarderBugAI self, global::Unity.Netcode.NetworkObject item, global::UnityEngine.Vector3 floor, bool inNest, orig_DropItem body) =>
            HookChain.Build(DropItem, body, (h, next) => (s, i, f, n) => ((hook_DropItem)h)(next, s, i, f, n))(self, item, floor, inNest);
    }
}
