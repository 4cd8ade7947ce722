// Stand-in for the game's DepositItemsDesk (the Company's counter): selling what is on it, through
// the On.DepositItemsDesk hook.
using System.Collections.Generic;
using Unity.Netcode;

public partial class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new();
    /// <summary>What the items sold so far were worth.</summary>
    public int soldValue;

    /// <summary>The items on the counter are sold: their value counted, the items gone.</summary>
    public void SellItemsOnServer() => On.DepositItemsDesk.SellItemsOnServer_(this, self =>
    {
        foreach (var item in self.itemsOnCounter)
        {
            if (item == null) continue;
            self.soldValue += item.scrapValue;
            if (item.NetworkObject != null) item.NetworkObject.Despawn();
            else UnityEngine.Object.Destroy(item.gameObject);
        }
        self.itemsOnCounter.Clear();
    });
}

namespace On
{
    public static partial class DepositItemsDesk
    {
        public delegate void orig_SellItemsOnServer(global::DepositItemsDesk self);
        public delegate void hook_SellItemsOnServer(orig_SellItemsOnServer orig, global::DepositItemsDesk self);
        public static event hook_SellItemsOnServer SellItemsOnServer;
        internal static void SellItemsOnServer_(global::DepositItemsDesk self, orig_SellItemsOnServer body) =>
            HookChain.Build(SellItemsOnServer, body, (h, next) => s => ((hook_SellItemsOnServer)h)(next, s))(self);
    }
}
