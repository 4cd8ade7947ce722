/*
 * Turns broken-off pieces of a hoarder bug nest into sellable scrap. Register builds two hidden,
 * networked prefabs over one generic mesh, defines them as a small and a large item, installs game
 * hooks and starts listening for chunk messages. On the host, Drop spawns a chunk with a rolled
 * value and files its shape data in the save under a shape number, which the item's save variable
 * carries. When a chunk's Start runs, Started picks its data, rebuilds its mesh and value, and the
 * host sends the bytes to modded clients. A client applies them at once or parks them in pending
 * until that chunk starts. Players who join late get every known chunk through SendAllTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using Dawn;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

// A fallen nest chunk: two registered scrap items (small and large) over one shared generic model. Each chunk's own
// shape and value are kept on the host and in the save file under a shape number, and sent to the clients; chunks
// that are sold, or no longer around when the ship's items are saved, leave the save.
internal static class NestChunks
{
    /// <summary>
    /// Used both for the item keys and for the save keys; DawnSave only sees save entries under
    /// this namespace.
    /// </summary>
    private const string Namespace = "bestiary_redux";

    /// <summary>
    /// The same name is used to listen in Register and to send in Send, so host and clients meet on
    /// it.
    /// </summary>
    internal const string ChunkMessage = "Nest.Chunk";

    private static readonly NamespacedKey<DawnItemInfo> SmallKey = NamespacedKey<DawnItemInfo>.From(Namespace, "nest_chunk");
    private static readonly NamespacedKey<DawnItemInfo> LargeKey = NamespacedKey<DawnItemInfo>.From(Namespace, "nest_chunk_large");

    /// <summary>
    /// Both are null if registration failed; Drop checks this before spawning anything.
    /// </summary>
    private static Item small;
    private static Item large;
    private static GameObject holder;
    /// <summary>
    /// Shared by both prefabs and by every chunk that keeps the generic shape, so Apply never
    /// destroys it.
    /// </summary>
    private static Mesh genericMesh;
    /// <summary>
    /// Set only once Borrow has found the item list, so the donor copy happens at most once per
    /// run.
    /// </summary>
    private static bool borrowed;
    /// <summary>
    /// Host data keyed by NetworkObjectId that arrived before its chunk started; Started on a
    /// client takes it out and applies it.
    /// </summary>
    private static readonly Dictionary<ulong, NestChunkData> pending = [];
    
    internal static void Register()
    {
        try
        {
            // An inactive parent keeps the prefab templates' components from running, and the hide
            // and no-destroy flags keep them out of scenes across loads.
            holder = new GameObject("BestiaryRedux NestChunk prefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;

            // Built before Make, because Prefab sizes the collider from this mesh's bounds.
            genericMesh = NestModel.ToMesh(NestChunkData.Generic().ToPart(), "NestChunk_Generic");
            small = Make(SmallKey, false);
            large = Make(LargeKey, true);
            Hooks();
            NetChannel.On(ChunkMessage, OnChunk);
            NetworkModule.PlayerReady += SendAllTo;
            Log.Debug($"DawnLib: registered {SmallKey} and {LargeKey}");
        }
        catch (Exception e)
        {
            Log.Error($"Nest chunk: couldn't register the item ({e}); nests won't leave chunks");
            // Both are cleared so that Drop reports the drop as handled but spawns nothing.
            large = null;
            small = null;
        }
    }

    private static Item Make(NamespacedKey<DawnItemInfo> key, bool twoHanded)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = key.Key;
        item.itemName = "Nest chunk";
        item.isScrap = true;
        // These are item-wide bounds; each spawned chunk gets its own value through SetScrapValue
        // in Drop or Started.
        item.minValue = NestChunkValue.Default(3).Item1;
        item.maxValue = NestChunkValue.Default(5).Item2;
        item.weight = twoHanded ? 1.2f : 1.14f;
        item.twoHanded = twoHanded;
        item.twoHandedAnimation = twoHanded;
        item.itemSpawnsOnGround = true;
        item.saveItemVariable = true; // a free int a save can keep - which chunk this is
        item.canBeGrabbedBeforeGameStart = true;
        item.verticalOffset = 0.02f;
        item.restingRotation = Vector3.zero;
        item.positionOffset = twoHanded ? new Vector3(0, -0.25f, 0.05f) : new Vector3(0, -0.12f, 0.05f);
        item.toolTips = [];
        // The prefab must exist before DefineItem and RegisterNetworkPrefab are called with it.
        item.spawnPrefab = Prefab(key, item);
        DawnLib.DefineItem(key, item, _ => { });
        DawnLib.RegisterNetworkPrefab(item.spawnPrefab);
        return item;
    }

    private static GameObject Prefab(NamespacedKey<DawnItemInfo> key, Item item)
    {
        var prefab = new GameObject($"BestiaryRedux {key.Key}");
        prefab.transform.SetParent(holder.transform, false);
        prefab.layer = 6;
        prefab.tag = "PhysicsProp";

        prefab.AddComponent<MeshFilter>().sharedMesh = genericMesh;
        var renderer = prefab.AddComponent<MeshRenderer>();
        var box = prefab.AddComponent<BoxCollider>();
        // Fits the generic shape for now; Apply refits the box to each chunk's real mesh.
        Fit(box, genericMesh.bounds);
        var rb = prefab.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        var audio = prefab.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1;

        var net = prefab.AddComponent<Unity.Netcode.NetworkObject>();
        // Netcode matches spawned objects to prefabs by GlobalObjectIdHash, so it is set from the
        // key to get the same value on every machine; if the field isn't found, the
        // null-conditional skips the assignment.
        var hashField = net.GetType().GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        hashField?.SetValue(net, StableHash($"{key}"));

        var grab = prefab.AddComponent<PhysicsProp>();
        grab.itemProperties = item;
        grab.grabbable = true;
        grab.grabbableToEnemies = true;
        grab.mainObjectRenderer = renderer;

        // Its Start is what calls NestChunks.Started for every spawned chunk.
        prefab.AddComponent<NestChunkTag>();

        // A scan node on a child with a trigger collider, like every other scrap's.
        var scan = new GameObject("ScanNode") { layer = NestModel.ScanLayer };
        scan.transform.SetParent(prefab.transform, false);
        scan.transform.localPosition = Vector3.up * 0.2f;
        var node = scan.AddComponent<BoxCollider>();
        node.isTrigger = true;
        node.size = Vector3.one * 0.4f;
        var properties = scan.AddComponent<ScanNodeProperties>();
        properties.headerText = "Nest chunk";
        properties.subText = "Value: ";
        properties.nodeType = 2;
        properties.minRange = 1;
        properties.maxRange = 13;
        properties.requiresLineOfSight = true;
        properties.creatureScanID = -1;
        return prefab;
    }

    /// <summary>
    /// 32-bit FNV-1a over the string's UTF-16 chars, with unchecked wrapping multiplication; "a"
    /// gives 0xE40C292C.
    /// </summary>
    private static uint StableHash(string text)
    {
        unchecked
        {
            var h = 2166136261u;
            foreach (var c in text) h = (h ^ c) * 16777619u;
            // A zero hash is replaced by 1, so the result is never zero.
            return h == 0 ? 1u : h;
        }
    }

    private static void Fit(BoxCollider box, Bounds b)
    {
        box.center = b.center;
        // Each axis is at least 0.1, so a flat or tiny mesh still gets a grabbable box: bounds
        // size (0.5, 0, 0.3) gives (0.5, 0.1, 0.3).
        box.size = Vector3.Max(b.size, Vector3.one * 0.1f);
    }

    // A vanilla scrap of the same hold lends each item its sounds, icon and handling.
    private static void Borrow()
    {
        // Returning before borrowed is set lets a later call retry once the round's item list
        // exists; it is called both from the StartOfRound hook and from Started.
        if (borrowed || StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null) return;
        borrowed = true;
        // Our own two items are left out so they can't pick each other as donor.
        var pool = StartOfRound.Instance.allItemsList.itemsList.Where(i => i != null && i.isScrap && i != small && i != large).ToList();
        foreach (var ours in new[] { small, large })
        {
            if (ours == null) continue;
            // A donor is first looked for by name with matching handedness; failing that, the
            // first scrap with the same handedness that has a grab sound is used.
            var donor = pool.FirstOrDefault(i => i.itemName == (ours.twoHanded ? "Large axle" : "Metal sheet")
                                                 && i.twoHanded == ours.twoHanded)
                        ?? pool.FirstOrDefault(i => i.twoHanded == ours.twoHanded && i.grabSFX != null);
            if (donor == null)
            {
                Log.Warning($"Nest chunk: no vanilla {(ours.twoHanded ? "two" : "one")}-handed scrap to borrow sounds from");
                continue;
            }

            ours.grabSFX = donor.grabSFX;
            ours.dropSFX = donor.dropSFX;
            ours.pocketSFX = donor.pocketSFX;
            ours.throwSFX = donor.throwSFX;
            ours.itemIcon = donor.itemIcon;
            ours.grabAnim = donor.grabAnim;
            ours.twoHandedAnimation = donor.twoHandedAnimation;
            // Cloned so that our tooltips don't share the donor's array.
            if (donor.toolTips != null) ours.toolTips = (string[])donor.toolTips.Clone();
            Log.Debug($"Nest chunk: {(ours.twoHanded ? "the large one" : "the small one")} uses the sounds, icon and hold of \"{donor.itemName}\"");
        }
    }

    private static void Hooks()
    {
        On.StartOfRound.Start += (orig, self) =>
        {
            // The original runs first, so the round's item list is in place before Borrow reads
            // it.
            orig(self);
            TryRun("borrowing", Borrow);
        };

        // A chunk saves its shape number in the item's save variable. Selling a chunk takes its shape out of the
        // save, and saving the ship's items keeps only the shapes of chunks that are still around.
        On.GrabbableObject.GetItemDataToSave += (orig, self) => self.TryGetComponent<NestChunkTag>(out var tag) ? tag.Id : orig(self);
        On.GrabbableObject.LoadItemSaveData += (orig, self, saveData) =>
        {
            // The loaded save variable becomes the shape number; Started later looks that number
            // up in the store.
            if (self.TryGetComponent<NestChunkTag>(out var tag)) tag.Id = saveData;
            else orig(self, saveData);
        };
        On.DepositItemsDesk.SellItemsOnServer += (orig, self) =>
        {
            // The ids are read before orig runs, so they reflect the counter as it was when the
            // sale began.
            var sold = self.itemsOnCounter.Where(i => i != null).Select(i => i.GetComponent<NestChunkTag>())
                .Where(t => t != null && t.Id > 0).Select(t => t.Id).ToList();
            orig(self);
            TryRun("selling", () =>
            {
                var store = Store();
                foreach (var id in sold)
                {
                    if (store != null && store.Remove(id)) Log.Debug($"Nest chunk #{id}: sold; its data is gone from this save");
                }
            });
        };
        On.GameNetworkManager.SaveItemsInShip += (orig, self) =>
        {
            orig(self);
            TryRun("saving", () =>
            {
                // Only the host prunes the save.
                if (!NetChannel.IsHost) return;
                var store = Store();
                if (store == null) return;
                // Every chunk tag loaded in the scene with a shape number; Keep drops the other
                // entries and returns how many it removed, e.g. a store holding 1, 2 and 3 with
                // chunks 1 and 3 present removes 1.
                var kept = (from tag in UnityEngine.Object.FindObjectsOfType<NestChunkTag>() where tag.Id > 0 select tag.Id).ToHashSet();
                var removed = store.Keep(kept);
                Log.Debug($"Nest chunk: saved; {kept.Count} chunk{(kept.Count == 1 ? "" : "s")} kept in this save{(removed > 0 ? $", {removed} gone with the level or sold" : "")}");
            });
        };
    }

    /// <summary>
    /// Errors are logged rather than thrown, so a failure in our part of a hook doesn't escape
    /// after the game's original method has already run.
    /// </summary>
    private static void TryRun(string what, Action run)
    {
        try { run(); }
        catch (Exception e) { Log.Error($"Nest chunk: {what} failed: {e}"); }
    }

    /// <summary>
    /// Wraps whatever save DawnLib reports right now, or returns null when there is none; callers
    /// must handle null.
    /// </summary>
    private static NestChunkStore Store()
    {
        var save = DawnLib.GetCurrentSave();
        return save == null ? null : new NestChunkStore(new DawnSave(save));
    }

    // The save container, keyed under this mod's namespace.
    private sealed class DawnSave(PersistentDataContainer container) : INestChunkSave
    {
        /// <summary>
        /// Keys are returned without the namespace and copied into a collection.
        /// </summary>
        public IEnumerable<string> Keys =>
            [.. container.Keys.Where(k => k.Namespace == Namespace).Select(k => k.Key)];

        public bool TryGet(string key, out string value)
        {
            if (container.TryGet<string>(NamespacedKey.From(Namespace, key), out var raw) && raw != null)
            {
                value = raw;
                return true;
            }
            value = "";
            return false;
        }

        public void Set(string key, string value) => container.Set(NamespacedKey.From(Namespace, key), value);

        public void Remove(string key) => container.Remove(NamespacedKey.From(Namespace, key));
    }

    // A kept piece fell off (host only). True if this module handled the drop.
    internal static bool Drop(BugNest nest, NestGenerator.Result broken, int stage)
    {
        // False means this module didn't handle the drop: on clients, or when the piece carries no
        // chunk.
        if (!NetChannel.IsHost || broken.Chunk == null) return false;
        if (small == null || large == null)
        {
            Log.Warning("Nest chunk: the item isn't registered; no chunk");
            // Reported as handled even though nothing spawns, since the item can't exist.
            return true;
        }

        // Stage is 1-based here: stage 1 reads index 0 of the config arrays.
        var lo = SharedSettings.Get(HoarderBugConfig.NestChunkValueMin[stage - 1]);
        var hi = SharedSettings.Get(HoarderBugConfig.NestChunkValueMax[stage - 1]);
        // Mixing the nest seed with milliseconds since startup makes repeated drops from the same
        // nest roll differently.
        var value = NestChunkValue.Roll(lo, hi, new(nest.Seed ^ (int)(Time.realtimeSinceStartup * 1000)));
        var data = NestChunkData.From(broken.Chunk, stage, value);
        var count = data.Triangles.Length / 3;
        var hash = data.Hash;
        var prefabItem = data.TwoHanded ? large : small;
        // The chunk's local offset is turned by the nest's rotation and added to its pivot.
        var pos = nest.Pivot + nest.Rotation * broken.ChunkAt;
        // A ray from 1 m above, 3 m long, snaps the height to ground lying between 1 m above and 2
        // m below the point; with no hit, the height stays.
        if (Physics.Raycast(pos + Vector3.up * 1f, Vector3.down, out var hit, 3f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            pos = new(pos.x, hit.point.y, pos.z);
        var parent = RoundManager.Instance.spawnedScrapContainer != null
            ? RoundManager.Instance.spawnedScrapContainer
            : StartOfRound.Instance.propsContainer;
        var obj = UnityEngine.Object.Instantiate(prefabItem.spawnPrefab, pos + Vector3.up * 0.05f, nest.Rotation, parent);
        var tag = obj.GetComponent<NestChunkTag>();
        // Data is set before the chunk's Start runs, so the host's Started uses it instead of
        // searching the store.
        tag.Data = data;
        var store = Store();
        // Id stays 0 without a store; the save hooks skip such chunks, and after a reload it can't
        // be found, so it gets the generic shape.
        tag.Id = store?.Add(data) ?? 0; // this module's shape number: its shape, kept in the save, from now on
        if (store == null) Log.Warning("Nest chunk: no save container (DawnLib); this chunk's shape won't be saved");
        obj.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
        obj.GetComponent<GrabbableObject>().SetScrapValue(value);
        Log.Debug($"Nest: a nest chunk #{tag.Id} fell off ({(data.TwoHanded ? "large, two-handed" : "one-handed")}, worth {value}, {count} triangles, hash {hash:x8})");
        return true;
    }

    // The chunk's Start ran: the host (or a game without a session) takes the data the chunk has, or the save's, or
    // the generic shape, puts model and value on and sends them to the clients; a client applies what the host sent.
    internal static void Started(NestChunkTag tag)
    {
        TryRun("showing a chunk", () =>
        {
            Borrow();
            var grabbable = tag.GetComponent<GrabbableObject>();
            // The host, or a game with no network session, decides the chunk's data itself.
            if (NetChannel.IsHost || !NetChannel.InSession)
            {
                if (tag.Data == null)
                {
                    var store = Store();
                    if (store != null && store.TryGet(tag.Id, out var kept))
                    {
                        tag.Data = kept;
                    }
                    else
                    {
                        Log.Warning($"Nest chunk #{tag.Id}: its shape isn't in this save; it gets the generic chunk shape");
                        tag.Data = NestChunkData.Generic();
                        // The generic shape takes the item's current scrap value, so a chunk whose
                        // shape is lost keeps its price.
                        tag.Data.Value = grabbable.scrapValue;
                    }
                }

                Apply(tag, tag.Data);
                grabbable.SetScrapValue(tag.Data.Value);
                // A null target list means every modded client.
                Send(grabbable, tag.Data, null);
            }
            else if (pending.TryGetValue(grabbable.NetworkObjectId, out var data))
            {
                pending.Remove(grabbable.NetworkObjectId);
                Apply(tag, data);
                grabbable.SetScrapValue(data.Value);
            }
        });
    }

    private static void Apply(NestChunkTag tag, NestChunkData data)
    {
        tag.Data = data;
        // Each chunk gets its own mesh built from its data.
        var mesh = NestModel.ToMesh(data.ToPart(), "NestChunk");
        var filter = tag.GetComponent<MeshFilter>();
        // The previous mesh is destroyed only if it was this chunk's own, so repeated Apply calls
        // don't pile up meshes and the shared generic one survives.
        if (filter.sharedMesh != null && filter.sharedMesh != genericMesh) UnityEngine.Object.Destroy(filter.sharedMesh);
        filter.sharedMesh = mesh;
        Fit(tag.GetComponent<BoxCollider>(), mesh.bounds);
        var node = tag.GetComponentInChildren<ScanNodeProperties>();
        // The scan node moves to the mesh's centre so it sits on the chunk's actual shape.
        if (node != null) node.transform.localPosition = mesh.bounds.center;
        var material = NestVisual.MaterialFor("Shell");
        if (material != null) tag.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static void Send(GrabbableObject prop, NestChunkData data, IReadOnlyList<ulong> to)
    {
        if (!NetChannel.IsHost) return;
        // The local client, the host itself, is taken out of the targets.
        var targets = (to ?? NetworkModule.ModdedClients.ToList()).Where(c => c != NetChannel.LocalClientId).ToList();
        var id = prop.NetworkObjectId;
        var bytes = data.ToBytes();
        // The payload is the object id, then the data bytes; OnChunk reads them back in this
        // order.
        NetChannel.SendTo(ChunkMessage, targets, (ref Unity.Netcode.FastBufferWriter w) => { w.WriteValueSafe(id); w.WriteValueSafe(bytes); }, true);
    }

    /// <summary>
    /// Hooked to PlayerReady: sends that one client every chunk that already has data.
    /// </summary>
    private static void SendAllTo(ulong client)
    {
        TryRun("sending the chunks", () =>
        {
            foreach (var tag in UnityEngine.Object.FindObjectsOfType<NestChunkTag>())
            {
                if (tag.Data != null) Send(tag.GetComponent<GrabbableObject>(), tag.Data, [client]);
            }
        });
    }

    private static void OnChunk(ulong sender, Unity.Netcode.FastBufferReader r)
    {
        // Only non-host peers act, and only on messages from the host.
        if (NetChannel.IsHost || sender != NetChannel.HostClientId) return;
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out byte[] bytes);
        if (!NestChunkData.TryFromBytes(bytes, out var data))
        {
            Log.Warning($"Nest chunk: the host's data for item {id} couldn't be read; it keeps the generic shape");
            return;
        }

        TryRun("receiving a chunk", () =>
        {
            // If the object isn't spawned or its Start hasn't run, the data is parked for Started;
            // a later message for the same id replaces the parked one.
            if (Unity.Netcode.NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)
                && obj.TryGetComponent<NestChunkTag>(out var tag) && tag.Started)
            {
                Apply(tag, data);
                obj.GetComponent<GrabbableObject>().SetScrapValue(data.Value);
            }
            else
            {
                pending[id] = data;
            }
        });
    }
}

// On the chunk: its shape number in the save, its data once it has one, and whether it has started.
internal sealed class NestChunkTag : MonoBehaviour
{
    /// <summary>
    /// The shape number in the save; 0 means none.
    /// </summary>
    internal int Id;
    internal NestChunkData Data;
    internal bool Started;

    private void Start()
    {
        // Set before calling Started, so a message arriving afterwards is applied directly instead
        // of being parked.
        Started = true;
        NestChunks.Started(this);
    }
}
