/*
 * Tests the nest's rules mostly without a round. It covers the signed distance and shape queries
 * of its surroundings in the nest's turned frame, growth scores and the wait between steps,
 * capacity per stage and how brought items fill it, and chunk data through bytes and a save. Two
 * tests run a landed round instead. In one, a nearby enemy holds growth and a low slab stops it;
 * in the other, a late joiner is sent the nest's state and switching the module off removes the
 * nest.
 */
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.Enemies.HoarderBug.Nest;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests.Nest;

[Collection("World")]
public class NestRuleTests
{
    [Fact]
    public void SurroundingsGiveTheSignedDistanceToTheLevelInTheNestsFrame()
    {
        // Only the boxes made below exist; Nests.Start's room is not built here.
        World.Reset();
        // A floor whose top is at y 0.
        Nests.Solid("Floor", new Vector3(0, -0.5f, 0), new Vector3(20, 1, 20));
        // turned 90°: the crate at world x 1..2 lies at local z 1..2; the beam overhead runs along local z
        Nests.Solid("Crate", new Vector3(1.5f, 0.5f, 0), Vector3.one);
        // The beam spans y 1.5 to 1.7 and world z −1.6 to −1.4, which is local x 1.4 to 1.6 in the
        // nest's frame.
        Nests.Solid("Beam", new Vector3(0, 1.6f, -1.5f), new Vector3(6, 0.2f, 0.2f));
        // Every layer and every collider is taken in. Prepare runs before any query.
        var around = NestSurroundings.Gather(Vector3.zero, Quaternion.Euler(0, 90, 0), -1, c => true);
        around.Prepare();

        Assert.True(around.Any);
        // A point 0.2 inside the crate's face at local z 1 gives −0.2, and 0.3 in front of it
        // gives 0.3. A point 0.2 above its top at y 1 gives 0.2.
        Assert.InRange(around.Distance(new Vector3(0, 0.5f, 1.2f)), -0.23f, -0.17f);
        Assert.InRange(around.Distance(new Vector3(0, 0.5f, 0.7f)), 0.27f, 0.33f);
        Assert.InRange(around.Distance(new Vector3(0.2f, 1.2f, 1.5f)), 0.17f, 0.23f);
        // Blocked is true inside the crate and false 0.1 in front of it.
        Assert.True(around.Blocked(new Vector3(0.3f, 0.5f, 1.3f)));
        Assert.False(around.Blocked(new Vector3(0.3f, 0.5f, 0.9f)));
        // the floor it stands on is not in the way
        Assert.True(around.Distance(new Vector3(-1f, 0.05f, -0.5f)) > 0.4f);

        var (low, high, top) = around.FloorObjects(3f, 2.4f, 1.7f).Single();
        // The crate alone counts as a floor object: local x −0.5 to 0.5, z 1 to 2, top 1.
        Assert.Equal((-0.5f, 1f, 0.5f, 2f, 1f), (Round(low.x), Round(low.z), Round(high.x), Round(high.z), Round(top)));

        Assert.True(around.Along(new Vector3(1.5f, 1.6f, 0.5f), out var center, out var outward, out var height));
        // Along finds the beam: centre at local x 1.5 and y 1.6, 0.2 thick, outward along local z.
        // Inside the crate there is nothing to run along.
        Assert.Equal((1.5f, 1.6f, 0.2f), (Round(center.x), Round(center.y), Round(height)));
        Assert.Equal(1f, Mathf.Abs(outward.z), 2);
        Assert.False(around.Along(new Vector3(0, 0.5f, 1.5f), out _, out _, out _));
    }

    [Fact]
    public void GrowthNeedsItsScoreAndThirtySecondsBetweenStepsAndWaitsWhileBlocked()
    {
        var growth = new NestGrowth();
        // two bugs for 30 s make a point; an item two, once
        Assert.Equal((1f, 2f, 0f), (growth.AddBugTime(2, 30f), growth.AddItem(7), growth.AddItem(7)));
        Assert.False(growth.ReadyToGrow);
        growth.AddBugTime(1, 300f);
        // 300 s of one bug adds 5, giving 1 + 2 + 5 = 8.
        Assert.Equal(8f, growth.Score);
        // A reason passed in from outside comes back as the reason not to grow.
        Assert.Equal("an enemy is near", growth.WhyNotGrow(0f, "an enemy is near"));
        growth.Grow(100f);
        // Stage 1 starts at its full health of 4.
        Assert.Equal((1, 4, 4), (growth.Stage, growth.Health, growth.MaxHealth));
        growth.AddItem(8); growth.AddItem(9); growth.AddItem(10); growth.AddItem(11); growth.AddItem(12); growth.AddItem(13); growth.AddItem(14); growth.AddItem(15); growth.AddItem(16);
        // Nine new items add 18 points. At 110, 10 s after growing at 100, 20 s of the 30 remain;
        // at 130 nothing stands in the way.
        Assert.Equal("20 s until the next step may come", growth.WhyNotGrow(110f, null));
        Assert.Null(growth.WhyNotGrow(130f, null));
        growth.Stop();
        // After Stop the nest is not ready to grow, whatever its score.
        Assert.False(growth.ReadyToGrow);
    }

    [Fact]
    public void AnEnemyNearKeepsTheNestFromGrowingAndALowCeilingStopsItForGood()
    {
        Nests.Start("Nest growth speed = 1000");
        Nests.Land();
        var bug = Nests.Bug(Vector3.zero);
        Nests.Until(() => Nests.Nest != null, 2f);
        // A live enemy 5 m from the nest, listed among the round's spawned enemies.
        var thumper = new GameObject("Thumper").AddComponent<EnemyAI>();
        thumper.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        thumper.enemyType.enemyName = "Crawler";
        thumper.transform.position = new Vector3(5, 0, 0);
        RoundManager.Instance.SpawnedEnemies.Add(thumper);
        // a slab 25 cm over the floor
        Nests.Solid("Slab", new Vector3(0, 0.5f, 0), new Vector3(6, 0.5f, 6));
        Nests.BringHome(bug, Nests.Item<PhysicsProp>("Bolt", bug.nestPosition));
        // The condition never holds, so this runs the full 10 s.
        Nests.Until(() => false, 10f);
        Assert.Equal(0, Nests.Nest.Growth.Stage);
        Assert.True(World.Logged("stage 1 waits (Crawler is near)"));
        // the enemy gone, the slab leaves no room for even the first stage
        thumper.isEnemyDead = true;
        // With the enemy dead, growth stops for good instead of waiting.
        Assert.True(Nests.Until(() => Nests.Nest.Growth.Stopped, 10f));
        Assert.Equal(0, Nests.Nest.Growth.Stage);
        Assert.StartsWith("no room for stage 1: nothing of it fits there", Nests.Nest.StopReason);
    }

    [Fact]
    public void CapacityGrowsWithTheStageAndWhatLandsInItFillsItFirst()
    {
        // With 5 and 3 the capacity is 3 per stage, up to 12 at stage 4, and unlimited at stage 5.
        Assert.Equal(new[] { 0, 3, 6, 9, 12, NestGrowth.Unlimited }, Enumerable.Range(0, 6).Select(s => NestGrowth.CapacityFor(s, 5, 3)));
        // Room is 0, not negative, when more is stored than fits. Unlimited capacity gives
        // int.MaxValue.
        Assert.Equal((0, int.MaxValue), (NestGrowth.Room(3, 5), NestGrowth.Room(NestGrowth.Unlimited, 99)));
        var (store, putOut) = (new List<string>(), new List<string>());
        // With room for 2, the new a and b take it and c goes to putOut. b counts once though it
        // is also old, and "old" is left out of both lists.
        NestGrowth.Swallow(2, new[] { "a", "b", "c" }, new[] { "old", "b" }, store, putOut);
        Assert.Equal(new[] { "a", "b" }, store);
        Assert.Equal(new[] { "c" }, putOut);
        store.Clear(); putOut.Clear();
        // With room for 3, the new a and the old items all fit; a appears once, new before old.
        NestGrowth.Swallow(3, new[] { "a" }, new[] { "a", "old", "older" }, store, putOut);
        Assert.Equal(new[] { "a", "old", "older" }, store);
    }

    /// <summary>A save kept in a dictionary, as the game's keeps it.</summary>
    sealed class Save : INestChunkSave
    {
        /// <summary>
        /// Set overwrites, and Remove of an absent key does nothing.
        /// </summary>
        internal readonly Dictionary<string, string> Values = new();
        public IEnumerable<string> Keys => Values.Keys;
        public bool TryGet(string key, out string value) => Values.TryGetValue(key, out value);
        public void Set(string key, string value) => Values[key] = value;
        public void Remove(string key) => Values.Remove(key);
    }

    [Fact]
    public void AChunksDataComesBackTheSameFromBytesAndFromItsSave()
    {
        var broken = NestGenerator.Generate(new NestSettings(), 5, null, 1, true);
        // The value 42 survives the round trip through bytes; three bytes are not read as a chunk.
        var data = NestChunkData.From(broken.Chunk, 1, 42);
        Assert.True(NestChunkData.TryFromBytes(data.ToBytes(), out var back));
        Assert.Equal((data.Hash, 42, data.Triangles.Length), (back.Hash, back.Value, back.Triangles.Length));
        Assert.False(NestChunkData.TryFromBytes(new byte[] { 1, 2, 3 }, out _));
        var store = new NestChunkStore(new Save());
        // Ids start at 1 and count up.
        Assert.Equal((1, 2), (store.Add(data), store.Add(NestChunkData.Generic())));
        Assert.True(store.TryGet(1, out var kept) && kept.Hash == data.Hash);
        // Keep drops the ids not listed, here 1.
        Assert.Equal((1, false), (store.Keep(new[] { 2 }), store.TryGet(1, out _)));
        Assert.Equal((true, false), (store.Remove(2), store.Remove(2)));
        // Ids are not reused: after 1 and 2 are gone, the next is 3.
        Assert.Equal(3, store.Add(data));
    }

    [Fact]
    public void ALateJoinerGetsTheNestAsItIsAndTurningTheModuleOffPutsItsItemsBack()
    {
        Nests.Grown(1);
        var bolt = Nests.Nest.StoredItems.Single();
        var model = Nests.Nest.Model;
        World.Join(1);
        World.Receive(1, "Hello", w => w.WriteValueSafe("1.0.0"));
        StandIn.Step();
        // One step after the Hello, the nest's state goes to client 1.
        Assert.Contains(World.Sent(), m => m.Name.EndsWith("Nest.State") && m.To == 1);
        HoarderBugConfig.Nest.Set(false);
        // One step after the setting turns off, the nest and its model are gone and the bolt is
        // grabbable again.
        StandIn.Step();
        Assert.Null(Nests.Nest);
        Assert.True(model == null);
        Assert.True(bolt.grabbable);
    }

    /// <summary>
    /// Rounds to one decimal, so box edges compare despite float error.
    /// </summary>
    static float Round(float v) => Mathf.Round(v * 10f) / 10f;
}
