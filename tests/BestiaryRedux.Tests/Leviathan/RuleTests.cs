using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Enemies.Leviathan;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests.Leviathan;

/// <summary>The rules the Earth Leviathan's jobs rest on: surfaces, moons, its messages, the quicksand and the
/// proximity sounds.</summary>
[Collection("World")]
public class RuleTests
{
    [Fact]
    public void SurfacesAllowedForRoamingAndAttacks()
    {
        // Names split on ";" or ",", compare ignoring case, and the trailing blank entry is
        // dropped, so the list is not All.
        var list = new LeviathanSurfaces.Allowed("Grass; rock ,");
        Assert.True(list.Allows("ROCK") && list.Allows("Grass") && !list.Allows("Concrete") && !list.All);
        // A blank list, or one containing "all", allows every surface.
        Assert.True(new LeviathanSurfaces.Allowed(" ").All && new LeviathanSurfaces.Allowed("Concrete, all").All);

        // the ship's pad is concrete, the rest of the moon grass
        Moon.Land(settings: () => LeviathanConfig.AttackSurfaces.Set("Grass"));
        // x = 200 is grass, so no reason is returned; null means allowed.
        Assert.Null(LeviathanSurfaces.AttackOut(new Vector3(200f, 0f, 0f), "its landing"));
        Assert.Equal("its landing on Concrete: not in Worm attack surfaces", LeviathanSurfaces.AttackOut(Vector3.zero, "its landing"));
        Assert.Equal(LeviathanAttack.TargetOn + " Concrete: not in Worm attack surfaces", LeviathanAttack.TargetSurface(AttackKind.Charge, Vector3.zero, out _));
        // the Leap comes down anywhere
        Assert.Null(LeviathanAttack.TargetSurface(AttackKind.Leap, Vector3.zero, out var top));
        Assert.Equal(0.05f, top, 3);

        // nowhere to roam: no territory, so it stays vanilla
        Moon.Land(settings: () => LeviathanConfig.RoamSurfaces.Set("Snow"));
        // With only snow allowed for roaming, the worm finds no territory and gets no brain.
        Assert.Null(Moon.Brain(Moon.Spawn(new Vector3(-300f, 0f, -300f))));
        Assert.True(World.Logged("stays vanilla (no open area for a territory"));
    }

    [Fact]
    public void MoonsListedByTheirNamesKey()
    {
        // Key lowercases the name and drops a leading number or a "Level" plus digit prefix. A
        // bare number stays as it is, and a word that merely starts with Level keeps it.
        Assert.Equal("experimentation", LeviathanMoons.Key("41 Experimentation"));
        Assert.Equal("experimentation", LeviathanMoons.Key("Level1Experimentation"));
        Assert.Equal("levelheaded", LeviathanMoons.Key("Levelheaded"));
        Assert.Equal("123", LeviathanMoons.Key("123"));
        // The first matching key is returned; blank list entries and blank names are skipped.
        Assert.Equal("experimentation", LeviathanMoons.Listed(" Offense ,, experimentation", new[] { "41 Experimentation", " " }));
        // The bare "41" matches nothing, since the moon's key drops its number.
        Assert.Null(LeviathanMoons.Listed("Offense, 41", new[] { "41 Experimentation", "Level1Experimentation" }));

        // the first reason wins, a pause only when nothing else holds
        Assert.Equal("it's dead", LeviathanTakeOver.WhyVanilla(true, true, true, true, "paused"));
        Assert.Equal("the Company moon is a safe zone", LeviathanTakeOver.WhyVanilla(false, true, true, true, null));
        Assert.Equal(LeviathanTakeOver.Blacklisted, LeviathanTakeOver.WhyVanilla(false, false, true, true, null));
        Assert.Equal("paused", LeviathanTakeOver.WhyVanilla(false, false, false, false, "paused"));
    }

    [Fact]
    public void SyncMessagesReadBackAsWritten()
    {
        // Values written in order must be read back in the same order.
        var w = new LeviathanSync.Writer();
        w.Byte(7);
        w.Bool(true);
        w.Short(-2);
        w.Int(123456);
        w.ULong(ulong.MaxValue);
        w.Float(1.5f);
        w.Double(2.25);
        w.Vector(new Vector3(1f, -2f, 3f));
        // A 250-character string reads back as 200, so text is capped at 200 characters; non-ASCII
        // letters come back intact.
        w.Text(new string('x', 250));
        w.Text("Ærø");
        var r = new LeviathanSync.Reader(w.Bytes());
        Assert.Equal((7, true, -2, 123456, ulong.MaxValue, 1.5f, 2.25), (r.Byte(), r.Bool(), r.Short(), r.Int(), r.ULong(), r.Float(), r.Double()));
        Assert.Equal(new Vector3(1f, -2f, 3f), r.Vector());
        Assert.Equal(new string('x', 200), r.Text());
        Assert.Equal("Ærø", r.Text());

        // the quicksand the host sends is made on a client as it was, as old as it was; a dried-up one is not
        Moon.Land();
        World.Join(1);
        World.Receive(1, "Hello", m => m.WriteValueSafe("1.0.0"));
        var piece = new QuicksandPiece
        {
            From = new Vector3(1f, 2f, 3f), To = new Vector3(4f, 5f, 6f), FromSide = Vector3.right, ToSide = Vector3.left,
            FromWidth = 4f, ToWidth = 5f, Life = 60f, Ground = new Color32(10, 20, 30, 255), Variant = 3,
        };
        // The same piece is sent to client 1 at ages 2 s and 70 s; the 70 s copy is past its 60 s
        // life and is not made.
        LeviathanSync.Quicksand(new List<(QuicksandPiece, float)> { (piece, 2f), (piece, 70f) }, 1);
        // The sync message body is read out as a byte array.
        new FastBufferReader(World.Sent().Single(s => s.Name == "BestiaryRedux.Leviathan.Sync").Data, Allocator.None).ReadValueSafe(out byte[] message);

        Moon.Land(host: false);
        var made = new List<QuicksandPiece>();
        // Replaced so the pieces are captured instead of built.
        LeviathanSync.AddQuicksand = p => { made.Add(p); return true; };
        LeviathanSync.FromHost(message);
        var back = Assert.Single(made);
        Assert.Equal((piece.From, piece.To, piece.FromSide, piece.ToSide, piece.FromWidth, piece.ToWidth, piece.Life, piece.Ground, piece.Patch, piece.Variant),
            (back.From, back.To, back.FromSide, back.ToSide, back.FromWidth, back.ToWidth, back.Life, back.Ground, back.Patch, back.Variant));
        // Born is set 2 s before now, so the client's piece is as old as the host's was.
        Assert.Equal(LeviathanBrain.Now - 2f, back.Born, 3);
    }

    [Fact]
    public void QuicksandOnlyOnNaturalGroundOnceAndUpToItsMaximum()
    {
        Moon.Land();
        LeviathanTuning.QuicksandMax.Set(10f);
        // An 8-long, 4-wide strip along z at the given x.
        static QuicksandPiece At(float x) => new() { From = new Vector3(x, 0f, 0f), To = new Vector3(x, 0f, 8f), FromWidth = 4f, ToWidth = 4f, Life = 60f };

        // The origin is the concrete pad, so it is not sinkable.
        Assert.False(LeviathanQuicksand.Sinkable(Vector3.zero, out _, out var why));
        Assert.StartsWith("not natural ground (tag Concrete", why);
        Assert.True(LeviathanQuicksand.Sinkable(new Vector3(200f, 0f, 0f), out _, out _));
        Assert.True(LeviathanQuicksand.Add(At(200f)));
        // The strips are 4 wide: 1.5 apart they overlap, 5 apart they do not.
        Assert.True(LeviathanQuicksand.Overlaps(At(201.5f)));
        Assert.False(LeviathanQuicksand.Overlaps(At(205f)));

        // Ten more makes 11 against a maximum of 10. The oldest, id 1, goes, leaving ids 2 to 11.
        for (var i = 1; i <= 10; i++) LeviathanQuicksand.Add(At(200f + 10f * i));
        var live = new List<(QuicksandPiece Piece, float, float)>();
        LeviathanQuicksand.Pieces(live);
        // the oldest went first
        Assert.Equal(Enumerable.Range(2, 10), live.Select(p => p.Piece.Id));
        StandIn.Step();
        // After a step the scene holds one prop per live piece.
        Assert.Equal(10, RoundManager.Instance.mapPropsContainer.transform.childCount);
    }

    [Fact]
    public void ProximityRumbleFollowsTheGapAndGrowlsComeNowAndThen()
    {
        Moon.Land();
        LeviathanTuning.RumbleOn.Set(1f);
        var worm = Moon.Brain(Moon.Spawn(new Vector3(-300f, 0f, -300f)));
        AudioSource rumble = null;
        int Growls() => LeviathanAudio.Heard.Count(h => h.why == "the proximity growl");
        void Gap(float gap)
        {
            // Puts the player gap − 0.9 above the top of the head's radius, steps briefly, then
            // finds the rumble source by name.
            Moon.Me.transform.position = worm.At(worm.Head).Position + Vector3.up * (worm.Radius + gap - 0.9f);
            StandIn.Step(0.01f);
            rumble = Object.FindObjectsOfType<AudioSource>().SingleOrDefault(s => s.name == "BestiaryRedux_ProximityRumble");
        }

        Gap(5f);
        // At gap 5 the loud rumble plays at half volume, and the first growl sounds.
        Assert.True(rumble.isPlaying);
        Assert.Equal("BurrowingRumbleLoud1", rumble.clip.name);
        Assert.Equal(0.5f, rumble.volume, 3);
        Assert.Equal(1, Growls());
        Gap(25f);
        Assert.InRange(rumble.volume, 0.1f, 0.4f);
        Gap(60f);
        // At gap 60 the rumble stops.
        Assert.False(rumble.isPlaying);

        // near again: a growl as it comes, then one within 20-40 s while it stays
        Gap(5f);
        // Staying near adds no growl. With the clock 41 s ahead, past the 20–40 s window, a third
        // growl comes.
        Gap(5f);
        Assert.Equal(2, Growls());
        LeviathanBrain.Clock = () => Time.time + 41f;
        Gap(5f);
        Assert.Equal(3, Growls());
    }
}
