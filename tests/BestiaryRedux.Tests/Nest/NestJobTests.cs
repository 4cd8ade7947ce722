/*
 * Drives a Hoarding Bug nest through a landed round using the Nests helpers. It covers where a bug
 * places it, the model made from its seed, growth from bug time and items, storing items up to
 * capacity, breaking it by shot and swing, and the chunk a broken stage 3 nest leaves in the save.
 * It also covers a pre-formed nest at landing, bugs hiding inside, and a client mirroring the
 * host's nest. Each test builds its world afresh through Nests.Start or Nests.Grown and lands
 * before any bug is made. Time moves through Nests.Until or StandIn, so waits are counted in game
 * seconds.
 */
using System.Linq;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.Enemies.HoarderBug.Nest;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace BestiaryRedux.Tests.Nest;

[Collection("World")]
public class NestJobTests
{
    /// <summary>
    /// Distance across the floor with height left out, which is how the door's clearance is
    /// measured here.
    /// </summary>
    static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    [Fact]
    public void ABugChoosingItsNestGetsANestClearOfDoors()
    {
        Nests.Start();
        Nests.Land();
        // The door stands 1 m from where the bug stands, well inside the reach the nest must keep
        // from it.
        var door = new GameObject("Door").AddComponent<DoorLock>().transform;
        door.position = new Vector3(1, 0, 0);
        var bug = Nests.Bug(Vector3.zero);
        Assert.True(Nests.Until(() => Nests.Nest != null, 2f));
        // clear of the door by the largest stage's reach and a metre
        Assert.True(Flat(Nests.Nest.Pivot - door.position) >= NestVisual.Reach(NestStage.Stage5) + 1f);
        // The bug is pointed at the nest's BugSpot.
        Assert.Equal(Nests.Nest.BugSpot, bug.nestPosition);
        // A nest still at stage 0 has no model.
        Assert.Null(Nests.Nest.Model);
    }

    [Fact]
    public void ItsModelIsGeneratedFromItsSeed()
    {
        Nests.Grown(1);
        var nest = Nests.Nest;
        var model = nest.Model;
        Assert.Equal("BestiaryRedux Nest_Stage1", model.name);
        Assert.True(model.GetComponentsInChildren<MeshFilter>().Length > 1);
        // Besides the drawn meshes there is an LOD1 child and a Solid child carrying mesh
        // colliders.
        Assert.NotNull(model.transform.Find("LOD1"));
        Assert.NotEmpty(model.transform.Find("Solid").GetComponents<MeshCollider>());
        Assert.Equal("Hoarding Bug Nest", model.GetComponentInChildren<ScanNodeProperties>().headerText);
        // A carving obstacle cuts the nest out of the navigation mesh, so agents path round it.
        Assert.True(model.GetComponent<NavMeshObstacle>().carving);
        // the same seed gives the same shape; another seed another one
        NestGenerator.Result Shape(int seed) => NestGenerator.Generate(NestGenerator.Vary(NestVisual.Settings(), nest.Variation, seed), 0, nest.Surroundings);
        Assert.Equal(nest.ShownResult.Hash, Shape(nest.Seed).Hash);
        Assert.NotEqual(nest.ShownResult.Hash, Shape(nest.Seed + 1).Hash);
    }

    [Fact]
    public void ItGrowsFromBugsNearItAndItemsBroughtHome()
    {
        // A growth speed of 1000 % scales every score, so a single item takes the nest past stage
        // 1.
        Nests.Start("Nest growth speed = 1000");
        Nests.Land();
        var bug = Nests.Bug(Vector3.zero);
        Nests.Until(() => Nests.Nest != null, 2f);
        // an item is 20 points at 1000 %: stage 1 at 8
        Nests.BringHome(bug, Nests.Item<PhysicsProp>("Bolt", bug.nestPosition));
        Assert.True(Nests.Until(() => Nests.Nest.Growth.Stage == 1, 10f));
        // stage 2 at 25: the bug's time at the nest makes up the rest, 30 s after the first step at the soonest
        var grewAt = Time.time;
        Assert.True(Nests.Until(() => Nests.Nest.Growth.Stage == 2, 60f));
        Assert.True(Time.time - grewAt >= 30f);
        // Drawn follows Stage only once the new model is made, so it has to be waited for
        // separately.
        Assert.True(Nests.Until(() => Nests.Nest.Drawn == NestStage.Stage2, 5f));
        Assert.Equal("BestiaryRedux Nest_Stage2", Nests.Nest.Model.name);
    }

    [Fact]
    public void ItemsBroughtHomeAreStoredUpToItsCapacityAndShownWhenTaken()
    {
        // Grown(1) brought exactly one bolt home, and it is the one stored item.
        var bug = Nests.Grown(1);
        var nest = Nests.Nest;
        var bolt = nest.StoredItems.Single();
        var cup = Nests.BringHome(bug, Nests.Item<PhysicsProp>("Cup", bug.nestPosition));
        var mug = Nests.BringHome(bug, Nests.Item<PhysicsProp>("Mug", bug.nestPosition));
        // stage 1 holds three: the fourth stays in the pile
        var vase = Nests.BringHome(bug, Nests.Item<PhysicsProp>("Vase", bug.nestPosition));
        // Stored items keep the order they came in. The vase, beyond stage 1's room, is not among
        // them.
        Assert.Equal(new[] { bolt, cup, mug }, nest.StoredItems);
        // A stored item cannot be grabbed and its collider is off. The vase left in the pile stays
        // grabbable.
        Assert.Equal((false, true), (cup.grabbable, vase.grabbable));
        Assert.False(cup.GetComponent<BoxCollider>().enabled);
        // a player takes the cup out of the nest
        cup.isHeld = true;
        // Once a player holds the cup, the nest lets it go within 2 s, and its grabbing and
        // collider come back.
        Assert.True(Nests.Until(() => !nest.IsStored(cup), 2f));
        Assert.True(cup.grabbable);
        Assert.True(cup.GetComponent<BoxCollider>().enabled);
    }

    [Fact]
    public void AShotAndASwingBreakItAngeringItsBugsAndItTossesOutWhatItHeld()
    {
        var bug = Nests.Grown(1);
        var nest = Nests.Nest;
        Nests.GameAssets();
        // The bug is 6 m off and the player 5 m the other way, so the shot along +x from 1 m up
        // crosses the nest.
        bug.transform.position = nest.Pivot + new Vector3(0, 0, 6);
        var player = Nests.Player(0, nest.Pivot + new Vector3(-5, 0, 0));
        var bolt = nest.StoredItems.Single();
        // a shotgun shot from 5 m does "Nest shotgun damage" (3) of its "Nest health" (4)
        var shotgun = Nests.Item<ShotgunItem>("Shotgun", player.transform.position);
        (shotgun.isHeld, shotgun.playerHeldBy, player.currentlyHeldObjectServer) = (true, player, shotgun);
        shotgun.ShootGun(player.transform.position + Vector3.up, Vector3.right);
        // Health drops 4 − 3 = 1, the nest's bug is angry at the shooter, and the bug is in
        // behaviour state 2.
        Assert.Equal((1, player, 2), (nest.Growth.Health, bug.angryAtPlayer, bug.currentBehaviourStateIndex));
        // a swing breaks it
        StandIn.Run(0.3f);
        player.transform.position = nest.Pivot + Vector3.left * 2f;
        // From 2 m off, Hit returns true and its 1 damage takes the last health.
        Assert.True(nest.Model.GetComponent<NestHitbox>().Hit(1, Vector3.right, player));
        Assert.True(nest.Growth.Broken);
        // Breaking lets the stored items go: the bolt is grabbable again and no longer stored.
        Assert.True(bolt.grabbable && !nest.IsStored(bolt));
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.name == "BestiaryRedux_NestBreak" && s.isPlaying);
        Assert.NotEmpty(Object.FindObjectOfType<NestBreakFx>().GetComponentsInChildren<ParticleSystem>());
        // tossed out, landing where it was thrown
        StandIn.Run(1.5f);
        Assert.False(bolt.GetComponent<NestToss>().enabled);
        // Once the bolt has landed, the toss is switched off and the bolt rests at its target
        // floor position, not 0.3 m above the pivot.
        Assert.Equal(bolt.targetFloorPosition, bolt.transform.position);
        Assert.NotEqual(nest.Pivot + Vector3.up * 0.3f, bolt.transform.position);
    }

    [Fact]
    public void ABrokenStage3NestDropsAChunkKeptInTheDawnSaveUntilSold()
    {
        Nests.Grown(3);
        // Client 1 joins and sends its version in a Hello.
        World.Join(1);
        World.Receive(1, "Hello", w => w.WriteValueSafe("1.0.0"));
        World.Sent();
        // Break swings every 0.3 s until Broken, with at most 20 hits.
        Nests.Break(Nests.Player(0, Nests.Nest.Pivot + Vector3.right * 3f));
        Assert.True(Nests.Until(() => Object.FindObjectOfType<NestChunkTag>() != null, 10f));
        var tag = Object.FindObjectOfType<NestChunkTag>();
        var chunk = tag.GetComponent<GrabbableObject>();
        var save = Dawn.DawnLib.GetCurrentSave();
        Assert.True(tag.Id > 0);
        // The chunk is kept in the save under "nest_chunk_" plus its id, with a scrap value of 70
        // to 110.
        Assert.Contains(save.Keys, k => k.Key == "nest_chunk_" + tag.Id);
        Assert.InRange(chunk.scrapValue, 70, 110);
        // its shape goes to the other players
        StandIn.Step();
        // After one step the chunk message is addressed to client 1.
        Assert.Contains(World.Sent(), m => m.Name.EndsWith(NestChunks.ChunkMessage) && m.To == 1);
        // saved with the ship, then sold
        chunk.isInShipRoom = true;
        GameNetworkManager.Instance.SaveItemsInShip();
        // The ship's one saved item carries the chunk's id as its data.
        Assert.Equal(tag.Id, GameNetworkManager.Instance.savedShipItems.Single().data);
        var desk = new GameObject("Desk").AddComponent<DepositItemsDesk>();
        desk.itemsOnCounter.Add(chunk);
        desk.SellItemsOnServer();
        // Selling the chunk at the desk removes its entry from the save.
        Assert.DoesNotContain(save.Keys, k => k.Key == "nest_chunk_" + tag.Id);
    }

    [Fact]
    public void APreformedNestOnLandingHasItsBugsAndScrap()
    {
        // A chance of 100 with both stage bounds at 2 makes the nest pre-formed at stage 2.
        Nests.Start("Pre-formed nest chance = 100\nPre-formed nest min stage = 2\nPre-formed nest max stage = 2");
        var round = RoundManager.Instance;
        // Made under a switched-off holder, so the prefab itself never counts among the active
        // bugs below.
        var bugPrefab = Nests.Prefab("HoarderBug", typeof(Unity.Netcode.NetworkObject), typeof(NavMeshAgent), typeof(HoarderBugAI));
        var type = ScriptableObject.CreateInstance<EnemyType>();
        (type.enemyName, type.enemyPrefab, type.MaxCount) = ("Hoarding bug", bugPrefab, 5);
        var bug = bugPrefab.GetComponent<HoarderBugAI>();
        (bug.enemyType, bug.agent) = (type, bugPrefab.GetComponent<NavMeshAgent>());
        var scrap = ScriptableObject.CreateInstance<Item>();
        (scrap.itemName, scrap.isScrap, scrap.minValue, scrap.maxValue) = ("Bottles", true, 40, 60);
        scrap.spawnPrefab = Nests.Prefab("Bottles", typeof(Unity.Netcode.NetworkObject), typeof(BoxCollider), typeof(PhysicsProp));
        scrap.spawnPrefab.GetComponent<PhysicsProp>().itemProperties = scrap;
        // The level's only enemy is the Hoarding bug and its only scrap is bottles worth 40 to 60.
        round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        round.currentLevel.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = type, rarity = 50 });
        round.currentLevel.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = scrap, rarity = 10 });
        round.currentMaxInsidePower = 10;
        // One vent and one inside AI node are the only inside spots the round is given.
        var vent = new GameObject("Vent").AddComponent<EnemyVent>();
        vent.floorNode = vent.transform;
        vent.transform.position = new Vector3(4, 0, 4);
        round.allEnemyVents = new[] { vent };
        round.insideAINodes = new[] { new GameObject("AINode") };
        round.insideAINodes[0].transform.position = new Vector3(4, 0, 3);

        Nests.Land();
        round.SyncScrapValuesClientRpc(new Unity.Netcode.NetworkObjectReference[0], new int[0]);
        // Waits up to 15 s for the pre-formed nest to hold its scrap.
        Assert.True(Nests.Until(() => Nests.Nest is { StoredCount: > 0 }, 15f));
        var nest = Nests.Nest;
        Assert.True(nest.Preformed);
        Assert.Equal((2, "BestiaryRedux Nest_Stage2"), (nest.Growth.Stage, nest.Model.name));
        // two bugs inside (one per stage) and one on guard, all of this nest
        var bugs = Object.FindObjectsOfType<HoarderBugAI>(true).Where(b => b.gameObject.activeInHierarchy).ToList();
        // FindObjectsOfType(true) also finds inactive objects, so only those active in the scene
        // are counted.
        Assert.Equal((3, 2), (bugs.Count, bugs.Count(NestHiddenBug.IsHidden)));
        Assert.All(bugs, b => Assert.Equal(nest.BugSpot, b.nestPosition));
        // Every pre-formed scrap item is stored, and the level's total scrap value is exactly
        // theirs.
        Assert.Equal(nest.PreformScrap.Count, nest.StoredCount);
        Assert.Equal(nest.PreformTotal, round.totalScrapValueInLevel);
    }

    [Fact]
    public void BugsHideInsideAndComeOutAndItsSoundsAreMadeFromTheirClips()
    {
        var guard = Nests.Grown(1);
        var nest = Nests.Nest;
        // A second bug at the same nest, in addition to Grown's bug.
        var resting = Nests.Bug(nest.BugSpot);
        foreach (var bug in new[] { guard, resting })
        {
            bug.transform.position = nest.BugSpot;
            // Each bug gets clips of known length for the nest's sounds to be made from.
            bug.bugFlySFX = Nests.Clip("Fly", 1f);
            bug.chitterSFX = new[] { Nests.Clip("Chitter1", 0.3f) };
        }
        // one per stage goes in; the first at the nest stays out on guard
        Assert.True(Nests.Until(() => NestHiddenBug.IsHidden(resting), 5f));
        Assert.False(NestHiddenBug.IsHidden(guard));
        // A hidden bug's body is not drawn.
        Assert.False(resting.GetComponentInChildren<MeshRenderer>(true).enabled);
        StandIn.Run(1.5f);
        // Single requires exactly one source of that name after 1.5 s.
        var loop = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "BestiaryRedux_NestInsideOne");
        Assert.True(loop.isPlaying);
        Assert.Equal(("BestiaryRedux_NestInsideOne", 1f), (loop.clip.name, loop.volume));
        // a hit: it comes out after the warning, angry
        Nests.Player(0, nest.Pivot + Vector3.right * 2f);
        // The player in slot 0 strikes from 2 m off.
        nest.Model.GetComponent<NestHitbox>().Hit(1, Vector3.forward, StartOfRound.Instance.allPlayerScripts[0]);
        Assert.True(Nests.Until(() => !NestHiddenBug.IsHidden(resting), 3f));
        Assert.NotNull(resting.angryAtPlayer);
        Assert.True(resting.GetComponentInChildren<MeshRenderer>().enabled);
        // a chitter still sounding at the loop's end goes on at its start at the same level, not faded in
        var chitter = new NestSoundRecipes.Source { Data = Enumerable.Repeat(0.5f, 8 * 8000).ToArray(), Rate = 8000 };
        var made = NestSoundRecipes.One(new NestSoundRecipes.Clips { Chitters = { chitter } }, 8000, 1);
        // The last sample and sample 800, 0.1 s in, agree to three places, so the chitter's tail
        // wraps round at full level.
        Assert.Equal(made[^1], made[800], 3);
    }

    [Fact]
    public void AClientMirrorsTheHostsNestUntilTheShipLeaves()
    {
        // As a client the local player is slot 1, and the nest is built from the host's message.
        Nests.Start(host: false);
        Nests.Land();
        var bug = Nests.Bug(new Vector3(3, 0, 0));
        var stored = Nests.Item<PhysicsProp>("Bolt", Vector3.zero);
        // A body the bug carries, parented to its mouth.
        var body = Nests.Item<RagdollGrabbableObject>("Body", Vector3.zero);
        body.ragdoll = new GameObject("Ragdoll").AddComponent<DeadBodyInfo>();
        (body.heldByEnemy, body.parentObject, body.ragdoll.attachedTo) = (true, bug.grabTarget, bug.grabTarget);
        // the host's nest: stage 1 at the origin, the bolt in it, the bug inside; its shape's hash as this game makes it too
        var (pivot, turn, seed, variation) = (new Vector3(0, -0.04f, 0), 30f, 4242, 0.6f);
        // The hash is worked out here from the same pivot, turn, seed and variation, so the
        // client's own model can be checked against it.
        var around = NestSurroundings.Gather(pivot, Quaternion.Euler(0, turn, 0), StartOfRound.Instance.collidersAndRoomMaskAndDefault, BugNest.StaticMap);
        var hash = NestGenerator.Generate(NestGenerator.Vary(NestVisual.Settings(), variation, seed), 0, around).Hash;
        // Fields are written in the order the nest's state is read. Among them are stage 1, the
        // seed, variation and hash, one stored item (the bolt) and one hidden bug.
        World.Receive(0, "Nest.State", w =>
        {
            w.WriteValueSafe(true); w.WriteValueSafe(pivot); w.WriteValueSafe(turn); w.WriteValueSafe(new Vector3(2, 0, 0));
            w.WriteValueSafe(1); w.WriteValueSafe(false); w.WriteValueSafe(false); w.WriteValueSafe(4); w.WriteValueSafe(10f);
            w.WriteValueSafe(seed); w.WriteValueSafe(variation); w.WriteValueSafe(hash); w.WriteValueSafe("");
            w.WriteValueSafe(1); w.WriteValueSafe(stored.NetworkObjectId); w.WriteValueSafe(3);
            w.WriteValueSafe(1); w.WriteValueSafe(bug.NetworkObjectId);
            w.WriteValueSafe(false); w.WriteValueSafe(""); w.WriteValueSafe(0);
        });
        Assert.True(Nests.Until(() => Nests.Nest?.Model != null, 5f));
        Assert.Equal((1, seed, "BestiaryRedux Nest_Stage1"), (Nests.Nest.Growth.Stage, Nests.Nest.Seed, Nests.Nest.Model.name));
        // The log line confirms the client's model came out with the host's hash.
        Assert.True(World.Logged("is the same as the host's"));
        Assert.True(Nests.Nest.IsStored(stored) && !stored.grabbable);
        Assert.True(NestHiddenBug.IsHidden(bug));
        // the carried body is held at the bug's mouth, once the scene's bodies are searched again (each half second)
        StandIn.Run(0.5f);
        // The body is now held by a BestiaryRedux_BodyHold child of the mouth.
        Assert.Equal("BestiaryRedux_BodyHold", body.ragdoll.attachedTo.name);
        Assert.Equal(bug.grabTarget, body.ragdoll.attachedTo.parent);
        var model = Nests.Nest.Model;
        // After the ship leaves, one step clears the nest, destroys its model (Unity's == null),
        // and shows the bug again.
        StartOfRound.Instance.ShipHasLeft();
        StandIn.Step();
        Assert.Null(Nests.Nest);
        Assert.True(model == null);
        Assert.False(NestHiddenBug.IsHidden(bug));
    }
}
