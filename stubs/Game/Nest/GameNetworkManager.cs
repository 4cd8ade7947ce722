// Stand-in for the game's GameNetworkManager: the save file in use and saving
// the ship's items (through the On.GameNetworkManager hook).
using System.Collections.Generic;
using UnityEngine;

public partial class GameNetworkManager : MonoBehaviour
{
    public string currentSaveFileName = "LCSaveFile1";
    /// <summary>The ship's items as last saved: which item, where, its value and its save data.</summary>
    public readonly List<(Item item, Vector3 position, int value, int data)> savedShipItems = new();

    public void SaveItemsInShip() => On.GameNetworkManager.SaveItemsInShip_(this, self =>
    {
        self.savedShipItems.Clear();
        foreach (var item in FindObjectsOfType<GrabbableObject>())
        {
            if (!item.isInShipRoom || item.deactivated || item.itemProperties == null) continue;
            self.savedShipItems.Add((item.itemProperties, item.transform.position, item.scrapValue,
                item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0));
        }
    });
}

namespace On
{
    public static partial class GameNetworkManager
    {
        public delegate void orig_SaveItemsInShip(global::GameNetworkManager self);
        public delegate void hook_SaveItemsInShip(orig_SaveItemsInShip orig, global::GameNetworkManager self);
        public static event hook_SaveItemsInShip SaveItemsInShip;
        internal static void SaveItemsInShip_(global::GameNetworkManager self, orig_SaveItemsInShip body) =>
            HookChain.Build(SaveItemsInShip, body, (h, next) => s => ((hook_SaveItemsInShip)h)(next, s))(self);
    }
}
