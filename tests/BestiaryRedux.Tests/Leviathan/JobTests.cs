using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Enemies.Leviathan;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using State = BestiaryRedux.Enemies.Leviathan.LeviathanBrain.WormState;

namespace BestiaryRedux.Tests.Leviathan;

/// <summary>The Earth Leviathan's jobs (28-34), on the stand-in moon with the module started as Plugin.Awake does.</summary>
[Collection("World")]
public class JobTests
{
    /// <summary>
    /// Far out from the origin, where the ship's concrete pad lies.
    /// </summary>
    static readonly Vector3 Far = new(-300f, 0f, -300f);

    /// <summary>
    /// Hello with a version from the given client; the sync test expects the worm's messages to be
    /// sent to that client.
    /// </summary>
    static void Hello(ulong from) => World.Receive(from, "Hello", w => w.WriteValueSafe("1.0.0"));

    /// <summary>A hunt of the local player standing near the worm (it looks for a random target every 2 s), stepped
    /// until it attacked; the states it went through.</summary>
    static List<State> Hunt(LeviathanBrain worm)
    {
        // Random target checks every 2 s keep the hunt short. The player goes 50 m off the far
        // spawn in both x and z, about 71 m away.
        LeviathanTuning.RandomCheckEvery.Set(2f);
        Moon.Me.transform.position = new Vector3(-250f, 0f, -250f);
        var states = new List<State> { worm.State };
        Assert.True(Moon.Until(() =>
        {
            // Adds a state only when it differs from the last one recorded. Reaching Recovering
            // ends the wait, which is allowed up to 200 s.
            if (states[^1] != worm.State) states.Add(worm.State);
            return worm.State == State.Recovering;
        }, 200f));
        return states;
    }

    [Fact]
    public void HostTakesOverOutsideWormsAndHandsThemBack()
    {
        Moon.Land();
        var worm = Moon.Spawn(Far);
        // Fetched including inactive children, so it can be checked after the brain hides it and
        // again after hand-back.
        var vanilla = worm.GetComponentInChildren<SkinnedMeshRenderer>(true);
        var brain = Moon.Brain(worm);

        Assert.False(vanilla.enabled);
        Assert.True(worm.inSpecialAnimation);
        // 4.5 times the vanilla worm's 92 m, in pieces of its own
        Assert.InRange(brain.Body.Length, 400f, 425f);
        // The replacement body is built from more than 8 skinned meshes.
        Assert.True(brain.Body.Root.GetComponentsInChildren<SkinnedMeshRenderer>().Length > 8);

        // Marking it dead makes the next step detach the brain and re-enable the vanilla mesh.
        worm.isEnemyDead = true;
        StandIn.Step();
        Assert.Null(Moon.Brain(worm));
        Assert.True(vanilla.enabled);
        Assert.True(World.Logged("handed back to vanilla (it died or was removed)"));

        var second = Moon.Spawn(Far);
        Assert.NotNull(Moon.Brain(second));
        // Turning the module off hands back a live worm too, and clears its special-animation
        // flag.
        LeviathanConfig.Enabled.Set(false);
        StandIn.Step();
        Assert.Null(Moon.Brain(second));
        Assert.False(second.inSpecialAnimation);
    }

    [Fact]
    public void WormsStayVanillaOnListedMoonsAndInside()
    {
        // Experimentation on the list matches the landed "41 Experimentation".
        Moon.Land(settings: () => LeviathanConfig.VanillaMoons.Set("Offense, Experimentation"));
        var listed = Moon.Spawn(Far);
        Assert.Null(Moon.Brain(listed));
        Assert.True(World.Logged("Leviathan #0: stays vanilla (vanilla on this moon (blacklist))"));

        Moon.Land();
        // 150 m below ground counts as inside the facility, so this worm stays vanilla and keeps
        // its visible mesh.
        var inside = Moon.Spawn(new Vector3(0f, -150f, 0f));
        Assert.Null(Moon.Brain(inside));
        Assert.True(inside.GetComponentInChildren<SkinnedMeshRenderer>(true).enabled);
        Assert.True(World.Logged("stays vanilla (it's inside the facility"));
    }

    [Fact]
    public void BodyFollowsItsPathRoamingAndRelocatingOutOfTheSafeZones()
    {
        Moon.Land();
        // spawned by the ship: its territory is elsewhere, so it passes the ship and the doors
        var brain = Moon.Brain(Moon.Spawn(new Vector3(40f, 0f, 40f)));
        var territory = brain.Territory;
        // Head is a position along the path, given as a number; At turns it into a point in the
        // world.
        var last = brain.At(brain.Head).Position;
        var travelled = 0f;
        var surfaced = 0;
        // 30 s in 0.05 s frames, 600 steps.
        for (var t = 0f; t < 30f; t += 0.05f)
        {
            StandIn.Step(0.05f);
            var head = brain.At(brain.Head).Position;
            // it moves along its path, a frame's travel at a time
            Assert.True(Vector3.Distance(head, last) < 0.05f * brain.Speed + 1f);
            travelled += Vector3.Distance(head, last);
            last = head;
            // Frames where the head, raised by its radius, is still below the ground are skipped.
            // Every surfaced frame must lie outside all safe zones, and the assertion names the
            // zone if it does not.
            if (brain.Rise(brain.Head, out var ground) + brain.Radius <= 0f) continue;
            surfaced++;
            Assert.False(brain.Zones.Inside(ground, 0f, out var zone), zone);
        }

        // Over the 30 s it must surface in more than 20 frames and cover more than 20 × 28 = 560.
        Assert.True(surfaced > 20);
        Assert.True(travelled > 20f * 28f);
        // its time in the territory up
        LeviathanBrain.Clock = () => Time.time + 200f;
        StandIn.Step();
        Assert.True(brain.Relocating);
        Assert.NotEqual(territory, brain.Territory);
        Assert.True(World.Logged("Leviathan #0: relocating (its time was up)"));
    }

    [Fact]
    public void HuntedPlayerGetsAPlannedAttackWithAWarningFirst()
    {
        Moon.Land();
        var worm = Moon.Brain(Moon.Spawn(Far));

        var states = Hunt(worm);

        // Each state's first index must exist and rise in this order. States may repeat, but none
        // may first appear out of sequence.
        var order = new[] { State.Roaming, State.Approaching, State.Preparing, State.Warning, State.Attacking, State.Recovering };
        var first = order.Select(s => states.IndexOf(s)).ToList();
        Assert.DoesNotContain(-1, first);
        Assert.Equal(first.OrderBy(i => i), first);
        // Chosen holds the attack kind picked for this hunt, and its name goes into the warning
        // log.
        Assert.True(World.Logged($"attack mode: {LeviathanAttack.Name(worm.Chosen.Value)} warning at Player #0"));
        Assert.True(World.Logged("happened"));
        // "Leviathan sounds" is off: its shakes too
        Assert.Empty(HUDManager.Instance.cameraShakes);
        // Six seconds after recovering it roams again, with more than 20 s of cooldown still
        // ahead.
        StandIn.Run(6f, 0.05f);
        Assert.Equal(State.Roaming, worm.State);
        Assert.True(worm.CooldownUntil - LeviathanBrain.Now > 20f);
    }

    [Fact]
    public void HeadKillsAndBodyHitsAndPushes()
    {
        // Body hits deal 25, taking the player from 100 to 75.
        Moon.Land(settings: () => LeviathanConfig.BodyHitDamage.Set(25));
        var worm = Moon.Brain(Moon.Spawn(Far));
        var me = Moon.Me;
        // A bare enemy outside with 5 HP, registered as spawned so the worm's hits can find it.
        var bug = new GameObject("Bug").AddComponent<EnemyAI>();
        bug.isOutside = true;
        bug.enemyHP = 5;
        RoundManager.Instance.SpawnedEnemies.Add(bug);

        // Waits for a stretch of body at least 40 behind the head to break the ground, then puts
        // the player and the enemy on it.
        Assert.True(Moon.Until(() => Moon.Out(worm, 40f) != null, 60f));
        me.transform.position = bug.transform.position = Moon.Out(worm, 40f).Value;
        StandIn.Step(0.02f);
        Assert.Equal((75, false), (me.health, me.isPlayerDead));
        // The push moves the player away with no downward part.
        Assert.True(me.externalForceAutoFade.magnitude > 1f && me.externalForceAutoFade.y >= 0f);
        Assert.Equal((4, false), (bug.enemyHP, bug.isEnemyDead));
        // out of its way until the head comes up
        me.transform.position = bug.transform.position = Vector3.zero;

        // Waits for the head itself to rise more than 1 above the ground, then puts both on it;
        // the head kills where the body only hurt.
        Assert.True(Moon.Until(() => worm.Rise(worm.Head, out _) + worm.Radius > 1f, 90f));
        me.transform.position = bug.transform.position = Moon.Out(worm, 0f).Value;
        StandIn.Step(0.02f);
        Assert.True(me.isPlayerDead);
        Assert.True(bug.isEnemyDead);
        Assert.True(World.Logged("Player #0 touched its head, killing them"));
    }

    [Fact]
    public void SoundsRoarsWarningsAndShakesFollowTheToggle()
    {
        Moon.Land();
        var sand = Moon.Spawn(Far);
        var worm = Moon.Brain(sand);
        // the worm's own sounds are off by default, its shakes too
        Assert.True(sand.creatureSFX.mute && sand.creatureVoice.mute);
        // Sounds at 1 unmute the worm on the next step.
        LeviathanTuning.Sounds.Set(1f);
        // standing right over its head: a growl from below
        Moon.Me.transform.position = worm.At(worm.Head).Position + Vector3.up * (worm.Radius + 5f);
        StandIn.Step();
        Assert.False(sand.creatureSFX.mute);
        Assert.Contains(LeviathanAudio.Heard, h => h.clip == "BurrowingGrowl1" && h.why == "the proximity growl");

        // Now that sounds are on, the hunt brings a roar, the approach rumble log and camera
        // shakes.
        Hunt(worm);

        Assert.Contains(LeviathanAudio.Heard, h => h.clip.StartsWith("SandWormRoar"));
        Assert.True(World.Logged("Leviathan warning: Leviathan #0: approach rumble starts"));
        Assert.NotEmpty(HUDManager.Instance.cameraShakes);
    }

    [Fact]
    public void QuicksandTrailIsLaidWhereItGrazesAndDriesUp()
    {
        Moon.Land();
        var worm = Moon.Brain(Moon.Spawn(Far));
        // Pieces fills the list with each live piece and its current size and fade factors.
        var pieces = new List<(QuicksandPiece Piece, float Size, float Fade)>();
        var holes = new List<(Vector3 At, bool Structure)>();
        var props = RoundManager.Instance.mapPropsContainer.transform;

        // Waits up to 60 s for the worm to lay its first piece.
        Assert.True(Moon.Until(() => worm.QuickMade > 0, 60f));
        LeviathanQuicksand.Pieces(pieces);
        var first = pieces[0].Piece;
        // The first piece is the first child of the map props container, named with its id.
        var made = props.GetChild(0).gameObject;
        Assert.Equal($"BestiaryRedux Leviathan quicksand {first.Id}", made.name);
        Assert.NotNull(made.GetComponentInChildren<QuicksandTrigger>());
        var decal = made.GetComponentInChildren<DecalProjector>();
        var full = decal.size;
        // Crossings fills the holes list, and at least one entry is expected by now.
        worm.Crossings(holes);
        Assert.NotEmpty(holes);

        Assert.InRange(first.Life, 40f, 90f);

        // from 40 % of its life on it dries up, smaller and fading, and at its end it's gone
        LeviathanBrain.Clock = () => Time.time + 0.8f * first.Life;
        StandIn.Step();
        LeviathanQuicksand.Pieces(pieces);
        var drying = pieces.Single(p => p.Piece.Id == first.Id);
        Assert.InRange(drying.Size, 0.45f, 0.55f);
        Assert.InRange(drying.Fade, 0.25f, 0.35f);
        // The decal's width and fade track the piece's own factors to 3 places.
        Assert.Equal(drying.Size * full.x, decal.size.x, 3);
        Assert.Equal(drying.Fade, decal.fadeFactor, 3);
        LeviathanBrain.Clock = () => Time.time + first.Life;
        StandIn.Step();
        LeviathanQuicksand.Pieces(pieces);
        Assert.DoesNotContain(pieces, p => p.Piece.Id == first.Id);
        // Unity's overloaded bool conversion is false once the GameObject is destroyed.
        Assert.False(made);
    }

    [Fact]
    public void ClientsFollowTheHostsWormFromItsMessages()
    {
        Moon.Land();
        // Client 1 joins and says hello, then 3 s of running gathers what the host sends it.
        World.Join(1);
        Hello(1);
        var host = Moon.Brain(Moon.Spawn(Far));
        StandIn.Run(3f, 0.05f);
        var sent = World.Sent().Where(s => s.Name.StartsWith("BestiaryRedux.Leviathan") && s.To == 1).ToList();
        var head = host.Head;
        // Two points 20 and 100 further along the path than the head, recorded to compare against
        // the follower.
        var spots = new[] { head + 20f, head + 100f }.Select(s => host.At(s).Position).ToArray();
        var time = Time.time;

        // another game, a player joining late: the worm spawned there, then the host's messages
        Moon.Land(host: false);
        var sand = Moon.Spawn(Far);
        StandIn.Run(time - Time.time, 0.05f);
        // Each captured message is replayed as if it came from the host, client 0.
        foreach (var message in sent) NetworkManager.Singleton.CustomMessagingManager.Receive(message.Name, 0, message.Data);
        StandIn.Step(0.05f);

        var follower = Moon.Brain(sand);
        Assert.True(follower.Follower);
        Assert.False(sand.GetComponentInChildren<SkinnedMeshRenderer>(true).enabled);
        Assert.Equal(host.Territory, follower.Territory);
        // The follower's head must lie within 15 behind to 1 ahead of the host's.
        Assert.InRange(follower.Head, head - 15f, head + 1f);
        // Points along the path match to 0.01, showing the follower took on the host's path.
        Assert.True(Vector3.Distance(spots[0], follower.At(head + 20f).Position) < 0.01f);
        Assert.True(Vector3.Distance(spots[1], follower.At(head + 100f).Position) < 0.01f);
    }
}
