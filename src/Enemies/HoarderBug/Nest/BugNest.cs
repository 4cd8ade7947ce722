/*
 * Keeps one Hoarding Bug nest: where it sits, the model drawn for its growth stage, and the items
 * hidden inside it. Each stage's model is generated on a worker task from surroundings gathered
 * once on the calling thread. Tick then polls those tasks, swaps in the finished model, and
 * compares its hash with the host's. Stores go through NestStorage, backed by the nested GameItems
 * adapter, which hides items, records their prior state and restores it on Show. On clients,
 * stores for items not yet spawned wait in a five-second pending queue that Tick retries. Remove
 * must run last: it unhooks the Unity log listener and destroys the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.ItemUse;
using BestiaryRedux.Net;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest
{
    internal sealed class BugNest
    {
        internal static BugNest Current;

        internal readonly Vector3 Pivot;
        internal readonly float Turn;
        /// <summary>
        /// Not readonly, unlike Pivot; Uses compares a bug's nestPosition against it.
        /// </summary>
        internal Vector3 BugSpot;
        private GameObject model;
        private NestStage shown;
        private readonly GameItems world;
        private readonly NestStorage<GrabbableObject, HoarderBugAI> storage;
        internal readonly int Seed;
        internal readonly float Variation;
        internal bool ChunkDropped;
        internal bool Preformed;
        internal NestInside Inside;
        /// <summary>
        /// The host's model hash for comparison; zero means none is known yet, and CheckHash skips.
        /// </summary>
        internal int HostHash;
        /// <summary>
        /// The last HostHash that CheckHash compared, so each new host hash is compared and logged
        /// once.
        /// </summary>
        private int hashChecked;
        private NestSurroundings around;
        internal int HostCapacity;
        /// <summary>
        /// Running counter handed out by Arrived; it only grows.
        /// </summary>
        private int arrived;
        internal readonly NestGrowth Growth = new NestGrowth();
        internal readonly List<GrabbableObject> Ejected = new List<GrabbableObject>();
        /// <summary>
        /// Network ids of items waiting to be stored, mapped to the Time.time at which Tick gives
        /// up on them.
        /// </summary>
        private readonly Dictionary<ulong, float> pending = new Dictionary<ulong, float>();
        internal string StopReason = "";
        internal string PreformInfo = "";
        internal readonly List<(ulong Id, int Scrap)> PreformScrap = new List<(ulong, int)>();
        internal int PreformTotal => PreformScrap.Sum(s => s.Scrap);
        internal float ScrapTotalSet = float.NaN;
        /// <summary>
        /// Null while the nest is broken or the current stage has no generated model, such as after
        /// a failure or while one is still being made; DropModel relies on this to tell generated
        /// models from bundle prefabs.
        /// </summary>
        internal NestGenerator.Result ShownResult => shown != NestStage.Broken && made.TryGetValue(Key(shown), out var r) ? r : null;
        internal bool Making => making.Count > 0;
        internal NestSurroundings Surroundings => around;

        /// <summary>
        /// Finished models keyed by Key; in-flight tasks and failed keys use the same keys, and a
        /// key sits in at most one of made and making at a time.
        /// </summary>
        private readonly Dictionary<int, NestGenerator.Result> made = new Dictionary<int, NestGenerator.Result>();
        private readonly Dictionary<int, System.Threading.Tasks.Task<NestGenerator.Result>> making = new Dictionary<int, System.Threading.Tasks.Task<NestGenerator.Result>>();
        private readonly HashSet<int> failed = new HashSet<int>();
        private readonly Dictionary<ulong, int> arrivals = new Dictionary<ulong, int>();
        /// <summary>
        /// GameItems subscribes to Unity's log in its constructor, so every nest built here stays
        /// subscribed until Remove detaches it.
        /// </summary>
        internal BugNest(Vector3 pivot, float turn, Vector3 bugSpot, int seed, float variation)
        {
            Pivot = pivot; Turn = turn; BugSpot = bugSpot;
            world = new GameItems(this);
            storage = new NestStorage<GrabbableObject, HoarderBugAI>(world);
            Seed = seed; Variation = Mathf.Clamp01(variation);
        }
        internal Quaternion Rotation => Quaternion.Euler(0f, Turn, 0f);
        /// <summary>
        /// Growing stages map to (int)stage - 1, which stays below 10. Broken maps to 10 plus the
        /// growth stage it broke from, never less than 11. A nest broken at stage 3 uses key 13, so
        /// each broken variant is cached separately.
        /// </summary>
        internal int Key(NestStage stage) => stage == NestStage.Broken ? 10 + Mathf.Max(1, Growth.Stage) : (int)stage - 1;
        private static string KeyName(int key) => key < 10 ? NestGenerator.StageName(key) : $"Nest_Broken (from stage {key - 10})";

        /// <summary>
        /// Never blocks. It returns the cached model, or null while one is being made, after a
        /// failure, or for Stage0. The first call for a key starts generation, and a later call
        /// picks up the result once PollModels has moved it into made.
        /// </summary>
        internal NestGenerator.Result Made(NestStage stage)
        {
            if (stage == NestStage.Stage0)
            {
                return null;
            }
            var key = Key(stage);
            if (made.TryGetValue(key, out var result))
            {
                return result;
            }
            if (making.ContainsKey(key) || failed.Contains(key))
            {
                return null;
            }
            // The surroundings are gathered here on the calling thread; the worker task only
            // receives the gathered data.
            var surroundings = Gather();
            var variety = NestGenerator.Vary(NestVisual.Settings(), Variation, Seed);
            // Broken models are built from the stage-5 base and told which stage they broke from.
            // For key 13, base_ is 5, from is 3, and chunk is true when 3 reaches the configured
            // minimum chunk stage.
            var base_ = key >= 10 ? 5 : key;
            var from = key >= 10 ? key - 10 : 0;
            var chunk = from > 0 && from >= SharedSettings.Get<int>(HoarderBugConfig.NestChunkMinStage);
            making[key] = System.Threading.Tasks.Task.Run(() => NestGenerator.Generate(variety, base_, surroundings, from, chunk));
            return null;
        }

        /// <summary>
        /// Built once per nest and cached in around; later calls return the same object, including
        /// the KeepClear points added below.
        /// </summary>
        private NestSurroundings Gather()
        {
            if (around != null)
            {
                return around;
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Without StartOfRound the mask -5 covers every layer except layer 2.
            var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            around = NestSurroundings.Gather(Pivot, Rotation, mask, StaticMap);
            var inverse = Quaternion.Inverse(Rotation);
            foreach (var (position, _) in NestSite.KeepAway())
            {
                // Turns each keep-away point into nest-local space. Only points within 4 m
                // vertically and 6.75 m horizontally of the pivot are kept clear.
                var local = inverse * (position - Pivot);
                if (Mathf.Abs(local.y) < 4f && new Vector2(local.x, local.z).magnitude < 6.75f)
                {
                    around.KeepClear.Add(local);
                }
            }
            Log.Debug($"Nest: what's round it gathered in {watch.ElapsedMilliseconds} ms: {around.SurfaceCells} cells of the level's surfaces");
            return around;
        }

        /// <summary>
        /// Decides which colliders count as fixed level geometry. It rejects triggers, rigidbodies,
        /// objects whose root name starts with the mod's prefix, and anything under an animator,
        /// door lock, item, enemy, player, terminal object or animated trigger. It also rejects
        /// anything with a NetworkObject on itself or its first two parents.
        /// </summary>
        internal static bool StaticMap(Collider c)
        {
            if (c.isTrigger || c.attachedRigidbody != null || c.transform.root.name.StartsWith("BestiaryRedux "))
            {
                return false;
            }
            if (c.GetComponentInParent<Animator>() != null || c.GetComponentInParent<DoorLock>() != null ||
                c.GetComponentInParent<GrabbableObject>() != null || c.GetComponentInParent<EnemyAI>() != null ||
                c.GetComponentInParent<EnemyAICollisionDetect>() != null || c.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null ||
                c.GetComponentInParent<TerminalAccessibleObject>() != null || c.GetComponentInParent<AnimatedObjectTrigger>() != null)
            {
                return false;
            }
            var part = c.transform;
            for (int depth = 0; depth < 3 && part != null; depth++, part = part.parent)
            {
                if (part.GetComponent<NetworkObject>() != null)
                {
                    return false;
                }
            }
            return true;
        }

        private void PollModels()
        {
            if (making.Count == 0)
            {
                return;
            }
            // Iterates over a copy of the keys, because finished entries are removed from making
            // inside the loop.
            foreach (var key in making.Keys.ToList())
            {
                var task = making[key];
                if (!task.IsCompleted)
                {
                    continue;
                }
                making.Remove(key);
                if (task.IsFaulted || task.IsCanceled)
                {
                    // A failed key stays failed, so Made won't start it again, and RefreshModel
                    // falls back to the bundle's prefab for it.
                    failed.Add(key);
                    Log.Error($"Nest: its {KeyName(key)} model couldn't be made ({task.Exception?.GetBaseException()}); it shows the bundle's bare model for that stage");
                    continue;
                }
                var result = task.Result;
                made[key] = result;
                Log.Debug($"Nest: {result.Name} made: {result.Triangles} triangles, LOD1 {result.LodTriangles}, collision {result.CollisionTriangles}, {result.Above.max.y:0.00} m tall; against a wall {result.OnWall}, round a pipe {result.OnPipe}, under a ceiling {result.UnderCeiling}, on a crate {result.OnCrate}, crates half buried {result.Buried}; hash {result.Hash:x8}");
            }
        }

        /// <summary>
        /// Runs after RefreshModel in Tick, so it checks the model actually drawn. It does nothing
        /// until both a generated model and a host hash exist.
        /// </summary>
        private void CheckHash()
        {
            var shown = ShownResult;
            if (shown == null || HostHash == 0 || hashChecked == HostHash)
            {
                return;
            }
            hashChecked = HostHash;
            if (shown.Hash == HostHash)
            {
                Log.Debug($"Nest: {shown.Name} is the same as the host's (hash {shown.Hash:x8})");
            }
            else
            {
                Log.Warning($"Nest: this machine's {shown.Name} (hash {shown.Hash:x8}) isn't the same as the host's ({HostHash:x8}): the level round it may differ here; it still works, its shape just differs a little");
            }
        }

        /// <summary>
        /// Broken overrides the growth stage; otherwise the growth stage number is cast straight to
        /// the enum.
        /// </summary>
        internal NestStage Shown => Growth.Broken ? NestStage.Broken : (NestStage)Growth.Stage;

        /// <summary>
        /// Swaps the drawn model when the stage changes. If the stage's generated model isn't ready
        /// and hasn't failed, it returns without touching the current model or the recorded stage,
        /// so the old model stays visible and the next Tick tries again. Broken draws no model at
        /// all.
        /// </summary>
        internal void RefreshModel()
        {
            var shown = Shown;
            if (shown == this.shown && (model != null || shown == NestStage.Broken))
            {
                return;
            }
            GameObject made = null;
            if (shown != NestStage.Broken)
            {
                var generated = Made(shown);
                if (generated != null)
                {
                    made = NestVisual.CreateGenerated(generated, Pivot, Rotation);
                }
                else if (failed.Contains(Key(shown)))
                {
                    made = NestVisual.Create(shown, Pivot, Rotation);
                }
                else
                {
                    return;
                }
                if (made != null)
                {
                    made.AddComponent<NestHitbox>();
                }
            }
            // Must run before this.shown is updated: DropModel checks ShownResult, which reads the
            // old stage to decide whether the outgoing model's meshes were generated.
            DropModel();
            model = made;
            this.shown = shown;
        }

        /// <summary>
        /// Generated meshes are destroyed together with the object; bundle models only lose their
        /// instance.
        /// </summary>
        private void DropModel()
        {
            if (model == null)
            {
                return;
            }
            // the generated rock was assigned new meshes; the bundle's prefab still owns the one it shipped with
            if (ShownResult != null)
            {
                NestModel.DestroyMeshes(model);
            }
            UnityEngine.Object.Destroy(model);
            model = null;
        }


        internal GameObject Model => model;

        internal BoxCollider HitArea => model != null ? model.GetComponent<BoxCollider>() : null;

        internal IEnumerable<GrabbableObject> StoredItems => storage.Items;

        internal bool IsStored(GrabbableObject item) => item != null && storage.Contains(item);

        /// <summary>
        /// Matches a bug whose nest position lies within 0.5 m of BugSpot, since the squared
        /// distance must stay under 0.25.
        /// </summary>
        internal bool Uses(HoarderBugAI bug)
        {
            return bug != null && (bug.nestPosition - BugSpot).sqrMagnitude < 0.25f;
        }

        /// <summary>
        /// The host reads capacity from its own growth; clients use the value received from the
        /// host.
        /// </summary>
        internal int Capacity => NetChannel.IsHost ? Growth.Capacity : HostCapacity;

        internal int StoredCount => storage.Count;
        /// <summary>
        /// Also counts stores still waiting in pending, not only items already inside.
        /// </summary>
        internal int Filling => storage.Count + pending.Count;
        internal NestStage Drawn => shown;

        /// <summary>
        /// A repeated arrival overwrites the id's earlier number with a newer, larger one.
        /// </summary>
        internal void Arrived(ulong id) => arrivals[id] = arrived++;

        /// <summary>
        /// Ids that never arrived return int.MaxValue, so they sort after every recorded arrival.
        /// </summary>
        internal int ArrivalOrder(ulong id) => arrivals.TryGetValue(id, out var n) ? n : int.MaxValue;

        /// <summary>
        /// If the item isn't spawned yet, clients queue it for five seconds while the host just
        /// reports NotYet. A NotYet from storage is queued on either side. Refused items are only
        /// logged and left where they are. Failed items are put out of the nest.
        /// </summary>
        internal NestStoreResult Store(ulong id)
        {
            var item = Item(id);
            if (item == null)
            {
                if (!NetChannel.IsHost)
                {
                    pending[id] = Time.time + 5f;
                }
                return NestStoreResult.NotYet;
            }
            var result = storage.Store(item);
            if (result == NestStoreResult.NotYet)
            {
                pending[id] = Time.time + 5f;
            }
            else if (result == NestStoreResult.Refused)
            {
                Refused(item);
            }
            else if (result == NestStoreResult.Failed)
            {
                PutOut(item);
            }
            return result;
        }

        internal bool Storable(GrabbableObject item) => world.Storable(item);

        private static void Refused(GrabbableObject item)
        {
            Log.Debug($"Nest: \"{ItemName(item)}\" not stored: it can't be stored safely; it stays at the nest");
        }

        /// <summary>
        /// The host only adds the item to Ejected. A client tosses it straight to the first break
        /// spot.
        /// </summary>
        private void PutOut(GrabbableObject item)
        {
            if (NetChannel.IsHost)
            {
                Ejected.Add(item);
                return;
            }
            Release(item, BreakSpots(1)[0]);
        }

        /// <summary>
        /// If storage didn't hold the item and someone is holding or pocketing it, nothing happens.
        /// Ragdolls are placed with the game's own safe positioning. Other items start 0.9 m above
        /// the pivot and are thrown to a landing point.
        /// </summary>
        internal void Release(GrabbableObject item, Vector3 spot)
        {
            if (item == null)
            {
                return;
            }
            if (!storage.Take(item))
            {
                if (item.isHeld || item.isPocketed || item.isHeldByEnemy)
                {
                    return;
                }
            }
            if (item is RagdollGrabbableObject doll)
            {
                if (doll.ragdoll != null)
                {
                    doll.ragdoll.SetRagdollPositionSafely(spot, true);
                }
                return;
            }
            var room = item.transform.parent;
            var from = Pivot + Vector3.up * 0.9f;
            var landing = NestToss.Landing(from, spot, item.itemProperties != null ? item.itemProperties.verticalOffset : 0f);
            item.transform.position = from;
            // The fall fields are in the parent's local space and marked as already landed, so the
            // game's own falling logic doesn't pull the item elsewhere.
            item.startFallingPosition = item.targetFloorPosition = room != null ? room.InverseTransformPoint(landing) : landing;
            item.floorYRot = -1;
            item.fallTime = 1f;
            item.hasHitGround = true;
            item.reachedFloorTarget = true;
            NestToss.Throw(item, from, landing, (int)item.NetworkObjectId);
        }

        /// <summary>
        /// Polling comes before RefreshModel, so a model that finished this frame is drawn in the
        /// same Tick, and CheckHash then sees it.
        /// </summary>
        internal void Tick()
        {
            PollModels();
            RefreshModel();
            CheckHash();
            if (pending.Count > 0)
            {
                foreach (var id in pending.Keys.ToList())
                {
                    var item = Item(id);
                    // An expired id is dropped even if its item has just appeared.
                    if (Time.time > pending[id])
                    {
                        pending.Remove(id);
                    }
                    else if (item != null)
                    {
                        var result = storage.Store(item);
                        if (result != NestStoreResult.NotYet)
                        {
                            pending.Remove(id);
                            if (result == NestStoreResult.Refused)
                            {
                                Refused(item);
                            }
                            else if (result == NestStoreResult.Failed)
                            {
                                PutOut(item);
                            }
                        }
                    }
                }
            }
            var left = storage.Tick();
            if (left.Any)
            {
                foreach (var (item, reason) in left.Unsafe)
                {
                    var name = ItemName(item);
                    // Clients only report the problem; the host refuses the item by name and
                    // queues it in Ejected.
                    if (!NetChannel.IsHost)
                    {
                        Log.Warning($"Nest: \"{name}\" can't stay stored here ({reason}); the host drops it at the nest");
                        continue;
                    }
                    // The refusal is stored by item name in a static set, so every nest stops
                    // storing items of that name from then on.
                    storage.Refuse(item);
                    Ejected.Add(item);
                    Log.Warning($"Nest: \"{name}\" ({item.GetType().Name}) can't stay stored ({reason}): dropped at the nest, and \"{name}\" isn't stored again this session");
                }
                if (left.Destroyed > 0)
                {
                    Log.Warning($"Nest: {left.Destroyed} stored item{(left.Destroyed == 1 ? " was" : "s were")} destroyed by the game (not by the nest); {storage.Count} left inside");
                }
                if (ModConfig.DebugLogging)
                {
                    foreach (var name in left.TakenByPlayer)
                    {
                        Log.Debug($"Nest: \"{name}\" was taken out of the nest by a player; shown again");
                    }
                    foreach (var name in left.TakenByBug)
                    {
                        Log.Debug($"Nest: \"{name}\" was picked up out of the nest by a Hoarding Bug; shown again (stored again when it's brought home)");
                    }
                    if (left.TargetsCleared > 0)
                    {
                        Log.Debug($"Nest: {left.TargetsCleared} Hoarding Bug{(left.TargetsCleared == 1 ? "" : "s")} stopped going for a stored or destroyed item");
                    }
                    if (left.Forgotten > 0)
                    {
                        Log.Debug($"Nest: {left.Forgotten} destroyed items taken off the bugs' item lists");
                    }
                }
                if (left.LetGo > 0)
                {
                    Log.Warning($"Nest: {left.LetGo} Hoarding Bug{(left.LetGo == 1 ? " was" : "s were")} holding an item the game destroyed; let go of it (vanilla would throw every interval)");
                }
            }
        }

        /// <summary>
        /// Spots lie on a ring at 0.55 of the stage-5 reach around the pivot, 0.1 m up, and are
        /// snapped to the NavMesh within 1.5 m. When no NavMesh point is found, the raw spot is
        /// used.
        /// </summary>
        internal List<Vector3> BreakSpots(int count)
        {
            var ring = NestVisual.Reach(NestStage.Stage5) * 0.55f;
            var spots = new List<Vector3>();
            for (var number = 0; number < count; number++)
            {
                var raw = Pivot + NestGrowth.BreakSpot(number, count, Turn, ring) + Vector3.up * 0.1f;
                spots.Add(UnityEngine.AI.NavMesh.SamplePosition(raw, out var hit, 1.5f, -1) ? hit.position : raw);
            }
            return spots;
        }

        /// <summary>
        /// Uses a 0.5 m ring round BugSpot. When no NavMesh point lies within 0.75 m, that spot
        /// falls back to BugSpot itself.
        /// </summary>
        internal List<Vector3> PileSpots(int count)
        {
            var spots = new List<Vector3>();
            for (var number = 0; number < count; number++)
            {
                var raw = BugSpot + NestGrowth.BreakSpot(number, count, Turn, 0.5f) + Vector3.up * 0.1f;
                spots.Add(UnityEngine.AI.NavMesh.SamplePosition(raw, out var hit, 0.75f, -1) ? hit.position : BugSpot);
            }
            return spots;
        }

        /// <summary>
        /// With release set, each stored item is tossed to its own break spot, so the spots and the
        /// items have the same count. The items are listed before storage is cleared.
        /// </summary>
        internal void Remove(bool release)
        {
            if (release)
            {
                var items = StoredItems.ToList();
                var spots = BreakSpots(items.Count);
                for (var drop = 0; drop < items.Count; drop++)
                {
                    Release(items[drop], spots[drop]);
                }
            }
            storage.Clear();
            pending.Clear();
            Ejected.Clear();
            world.Detach();
            DropModel();
        }

        internal static string ItemName(GrabbableObject item) => item?.itemProperties?.itemName ?? "an item";

        /// <summary>
        /// Returns null when there is no network manager or the id isn't currently spawned.
        /// </summary>
        internal static GrabbableObject Item(ulong id)
        {
            if (NetworkManager.Singleton?.SpawnManager is not { } spawn || !spawn.SpawnedObjects.TryGetValue(id, out var network) || network == null)
            {
                return null;
            }
            return network.GetComponent<GrabbableObject>();
        }

        /// <summary>
        /// Player scripts are indexed by client id, and ids past the array's end give null.
        /// </summary>
        internal static GameNetcodeStuff.PlayerControllerB Player(ulong playerClientId)
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            return players != null && playerClientId < (ulong)players.Length ? players[playerClientId] : null;
        }

        /// <summary>
        /// A generated model's space is a square box from the nest's base up to 0.15 m above its
        /// top. For a top at 1.2 m and sizes 2 by 1.5, the box is 2.1 wide, 1.35 tall and centred
        /// 0.675 up. Otherwise the prefab's BoxCollider is used, or a 2 m cube centred 1 m up.
        /// </summary>
        internal Bounds SpaceOf(NestStage stage)
        {
            if (stage != NestStage.Broken && made.TryGetValue(Key(stage), out var generates))
            {
                var height = generates.Above.max.y + 0.15f;
                var width = Mathf.Max(generates.Above.size.x, generates.Above.size.z) + 0.1f;
                return new Bounds(new Vector3(generates.Above.center.x, height / 2f, generates.Above.center.z), new Vector3(width, height, width));
            }
            var box = Bundle.Prefab(NestVisual.PrefabName(stage))?.GetComponent<BoxCollider>();
            return new Bounds(box != null ? box.center : Vector3.up, box != null ? box.size : Vector3.one * 2f);
        }

        /// <summary>
        /// The game-side half of NestStorage. It hides and restores items, reports their state, and
        /// handles the bugs' targets and item lists.
        /// </summary>
        private sealed class GameItems : INestWorld<GrabbableObject, HoarderBugAI>
        {
            /// <summary>
            /// Seconds between reassertions of a stored item's hidden state in Check.
            /// </summary>
            private const float KeepEvery = 0.5f;

            private readonly BugNest nest;
            private bool listening;
            /// <summary>
            /// One entry for each item currently hidden; Show removes the entry.
            /// </summary>
            private readonly Dictionary<GrabbableObject, ItemState> states = new Dictionary<GrabbableObject, ItemState>();

            /// <summary>
            /// Grabbable, ToEnemies, Radar and InMap are the item's values before hiding. Own lists
            /// the item's classes that come from neither the game nor this mod. Error keeps the
            /// first logged error traced to them.
            /// </summary>
            private sealed class ItemState
            {
                public bool Grabbable, ToEnemies, Radar, InMap;
                public NestHiddenParts Parts;
                public string[] Own = Array.Empty<string>();
                public string Error;
                public float NextKeep;
            }

            private static readonly System.Reflection.Assembly GameAssembly = typeof(GrabbableObject).Assembly;

            internal GameItems(BugNest nest)
            {
                this.nest = nest;
                Application.logMessageReceived += OnUnityLog;
                listening = true;
            }

            internal void Detach()
            {
                if (listening)
                {
                    Application.logMessageReceived -= OnUnityLog;
                }
                listening = false;
            }

            /// <summary>
            /// Static and case-insensitive, keyed by item name, so refusals are shared by every
            /// nest.
            /// </summary>
            private static readonly HashSet<string> refused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public bool Storable(GrabbableObject item) => !refused.Contains(ItemName(item));
            public void Refuse(GrabbableObject item) => refused.Add(ItemName(item));

            public void Failed(GrabbableObject item, string what, Exception e)
            {
                Log.Warning($"Nest: \"{ItemName(item)}\" ({item?.GetType().Name}) threw while {what} ({e.GetType().Name}: {e.Message}); it isn't kept in the nest");
                Log.Debug($"Nest: {ItemName(item)} error: {e}");
            }

            /// <summary>
            /// An empty string means the item may stay. A recorded error is returned at once;
            /// otherwise, at most every KeepEvery seconds, the grab flags and physics are forced
            /// off again and the hidden parts are checked.
            /// </summary>
            public string Check(GrabbableObject item)
            {
                if (!states.TryGetValue(item, out var state))
                {
                    return "";
                }
                if (state.Error != null)
                {
                    return $"its own code threw while stored: {state.Error}";
                }
                if (Time.time < state.NextKeep)
                {
                    return "";
                }
                state.NextKeep = Time.time + KeepEvery;
                item.grabbable = false;
                item.grabbableToEnemies = false;
                item.EnablePhysics(false);
                return state.Parts?.Keep() ?? "";
            }

            /// <summary>
            /// Only errors and exceptions are examined, and only while something is stored. The
            /// throwing frame is matched against each item's own class names, and only the first
            /// message per item is kept.
            /// </summary>
            private void OnUnityLog(string message, string stackTrace, LogType type)
            {
                if (states.Count == 0 || (type != LogType.Exception && type != LogType.Error))
                {
                    return;
                }
                var frame = ItemErrorGuard.ThrowingFrame(stackTrace);
                if (frame == null)
                {
                    return;
                }
                foreach (var state in states.Values)
                {
                    if (state.Error == null && state.Own.Any(t => ItemErrorGuard.StartsWithType(frame, t)))
                    {
                        state.Error = message;
                    }
                }
            }

            /// <summary>
            /// Unity's overloaded null check also treats destroyed items as gone, as well as
            /// ragdolls that have lost their body.
            /// </summary>
            public bool Gone(GrabbableObject item)
            {
                if (item == null)
                {
                    return true;
                }
                return item is RagdollGrabbableObject doll && doll.ragdoll == null;
            }

            /// <summary>
            /// Ragdolls are busy while held by anyone; other items are busy while parented to a
            /// holder or held by an enemy.
            /// </summary>
            public bool Busy(GrabbableObject item)
            {
                if (item is RagdollGrabbableObject doll)
                {
                    return doll.heldByEnemy || doll.isHeldByEnemy || doll.isHeld;
                }
                return item.parentObject != null || item.isHeldByEnemy;
            }

            public bool HeldByPlayer(GrabbableObject item) => item.isHeld || item.isPocketed;
            public bool HeldByBug(GrabbableObject item) => item.isHeldByEnemy;

            public string Name(GrabbableObject item) => ItemName(item);

            /// <summary>
            /// Ragdolls are first detached from whatever carries them, moved under the props
            /// container and their body deactivated. The prior flags are recorded before being
            /// changed. The item leaves the bugs' map list so bugs stop seeking it, and it rests
            /// 0.3 m above the pivot. Parts tagged DoNotSet or InteractTrigger are left unhidden.
            /// </summary>
            public void Hide(GrabbableObject item)
            {
                if (item is RagdollGrabbableObject doll && doll.ragdoll != null)
                {
                    doll.bodySetToHold = false;
                    doll.heldByEnemyThisFrame = false;
                    doll.ragdoll.attachedTo = null;
                    doll.ragdoll.attachedLimb = null;
                    doll.ragdoll.matchPositionExactly = false;
                    doll.parentObject = null;
                    doll.transform.SetParent(StartOfRound.Instance.propsContainer, true);
                    doll.ragdoll.isInShip = false;
                    doll.ragdoll.gameObject.SetActive(false);
                }
                var state = new ItemState
                {
                    Grabbable = item.grabbable,
                    ToEnemies = item.grabbableToEnemies,
                    Radar = item.radarIcon != null && item.radarIcon.gameObject.activeSelf,
                    InMap = HoarderBugAI.grabbableObjectsInMap.Contains(item.gameObject),
                    Own = ItemClassRules.Line(item.GetType(), typeof(GrabbableObject))
                        .Where(t => t.Assembly != GameAssembly && t.Assembly != typeof(BugNest).Assembly)
                        .Select(t => t.FullName ?? t.Name).ToArray()
                };
                states[item] = state;
                item.grabbable = false;
                item.grabbableToEnemies = false;
                item.EnablePhysics(false);
                item.EnableItemMeshes(false);
                if (item.radarIcon != null)
                {
                    item.radarIcon.gameObject.SetActive(false);
                }
                HoarderBugAI.grabbableObjectsInMap.Remove(item.gameObject);
                var position = nest.Pivot + Vector3.up * 0.3f;
                var room = item.transform.parent;
                var rest = room != null ? room.InverseTransformPoint(position) : position;
                item.startFallingPosition = rest;
                item.targetFloorPosition = rest;
                item.fallTime = 1f;
                item.hasHitGround = true;
                item.reachedFloorTarget = true;
                item.transform.position = position;
                state.Parts = NestHiddenParts.Hide(item.gameObject, position, component => component.gameObject.CompareTag("DoNotSet") || component.gameObject.CompareTag("InteractTrigger"));
                state.NextKeep = Time.time + KeepEvery;
            }

            /// <summary>
            /// Items that weren't hidden by Hide are ignored. The map list entry is restored only
            /// if the item was in it, and never added twice. A ragdoll is reattached to body part 5
            /// with physics back on.
            /// </summary>
            public void Show(GrabbableObject item)
            {
                if (!states.TryGetValue(item, out var state))
                {
                    return;
                }
                states.Remove(item);
                state.Parts?.Restore();
                if (state.InMap && !HoarderBugAI.grabbableObjectsInMap.Contains(item.gameObject))
                {
                    HoarderBugAI.grabbableObjectsInMap.Add(item.gameObject);
                }
                if (item is RagdollGrabbableObject doll && doll.ragdoll != null)
                {
                    doll.ragdoll.gameObject.SetActive(true);
                    var hips = doll.ragdoll.bodyParts[5].transform;
                    doll.parentObject = hips;
                    doll.transform.SetParent(hips);
                    doll.ragdoll.SetBodyPartsKinematic(false);
                }
                item.grabbable = state.Grabbable;
                item.grabbableToEnemies = state.ToEnemies;
                item.EnablePhysics(true);
                item.EnableItemMeshes(true);
                if (item.radarIcon != null)
                {
                    item.radarIcon.gameObject.SetActive(state.Radar);
                }
            }

            /// <summary>
            /// The bug != null check also drops destroyed bugs still listed among the spawned
            /// enemies.
            /// </summary>
            public IEnumerable<HoarderBugAI> Bugs()
            {
                if (RoundManager.Instance?.SpawnedEnemies is not { } enemies)
                {
                    yield break;
                }
                foreach (var enemy in enemies)
                {
                    if (enemy is HoarderBugAI bug && bug != null && !bug.isEnemyDead)
                    {
                        yield return bug;
                    }
                }
            }

            public GrabbableObject Target(HoarderBugAI bug) => bug.targetItem;
            public void ClearTarget(HoarderBugAI bug) => bug.targetItem = null;
            /// <summary>
            /// True when a bug holds an entry whose item object has been destroyed.
            /// </summary>
            public bool HoldsGone(HoarderBugAI bug) => bug.heldItem != null && bug.heldItem.itemGrabbableObject == null;
            public void LetGo(HoarderBugAI bug) => bug.heldItem = null;

            /// <summary>
            /// Returns the total removed from both lists: bug item entries that are null or missing
            /// their item, plus null map objects.
            /// </summary>
            public int ForgetGone() =>
                HoarderBugAI.HoarderBugItems.RemoveAll(h => h == null || h.itemGrabbableObject == null) +
                HoarderBugAI.grabbableObjectsInMap.RemoveAll(g => g == null);
        }
    }
}
