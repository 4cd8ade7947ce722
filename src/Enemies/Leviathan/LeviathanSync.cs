/*
 * Turns the host's worm activity into compact byte messages and applies those messages to follower
 * worms on the other machines. Every message starts with a kind byte and the worm's network id. On
 * the host, the send methods write fields with Writer and hand the bytes to the network. On a
 * client, FromHost reads the header and Apply routes the rest to the follower with that id, or
 * creates one for a Take. A Take that finds no follower host yet is queued with everything after
 * it, and Tick retries the queue. Reader must read fields in exactly the order Writer wrote them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// Keeps every machine's worms in step. The host owns every worm, plays it forward like single-player,
    /// and announces each body change, each behaviour change and each head movement to every other machine,
    /// where a follower worm applies them.
    ///
    /// Each segment's path points are sent as millimetre differences in 16 bits where they fit; a step
    /// that doesn't fit is marked and sent as an absolute position instead.
    /// Messages for a worm that hasn't spawned on this machine yet are held for a while and replayed in
    /// order once it does. A client's head touch on a player asks the host to confirm the kill (Ask).
    /// </summary>
    internal static class LeviathanSync
    {
        /// <summary>
        /// The numeric value is the first byte on the wire, and both ends cast it back, so changing
        /// a value changes what the other machine decodes.
        /// </summary>
        internal enum Kind : byte
        {
            Take = 1,      // whole body: label, factor, head, speed, time, territory
            Segment = 2,   // one segment: number, offset, head start and end, cause, path points
            Head = 3,      // head: measure, speed, outgoing speed, timestamp
            State = 4,     // the machine's behaviour, cooldowns and attack plan
            HandBack = 5,  // the worm is handed back
            Quicksand = 6, // pieces of a mound: From, To, FromSide, ToSide, FromWidth, ToWidth, Life,
                           // age, Ground, Patch, Variant
            KillAnswer = 7, // the host's answer to a kill request: player slot, yes/no, reason
            Ask = 100,     // a player's screen asks the host to confirm a kill (client to host only)
        }

        /// <summary>What a State message carries.</summary>
        internal class StateData
        {
            public LeviathanBrain.WormState State;
            /// <summary>
            /// Seconds left in the current state, sent as StateUntil minus the sender's Now rather
            /// than as a clock reading.
            /// </summary>
            public float Left;
            /// <summary>
            /// CooldownLeft is relative to the sender's Now, like Left; the other three are copied
            /// as they stand.
            /// </summary>
            public float CooldownLeft, EmergeDelay, PrepLength, TerritoryRadius;
            public Cue Cues;
            public int TargetSlot;       // -2 the dummy, -1 nobody, else a player's slot
            /// <summary>
            /// Null when the wire byte is 255.
            /// </summary>
            public AttackKind? Chosen;
            public Vector3 Territory;
            public bool Relocating;
            public AttackPlan Plan;      // set when the worm has an attack plan
        }
        /// <summary>
        /// Flags combine with bitwise OR and travel as a single byte.
        /// </summary>
        [Flags]
        internal enum Cue : byte
        {
            None = 0,
            Dive = 1,
            Emerge = 2,
            DiveQuiet = 4,
        }
        /// <summary>
        /// Apply fills these fields in the same order that Take writes them.
        /// </summary>
        internal struct TakeData
        {
            public string Label;
            public float Factor, Head, Speed, Radius;
            public double Time;
            public Vector3 Territory;
        }

        // ------------------------------------------------------------------ accounting

        /// <summary>Bytes and messages each kind has cost over the session.</summary>
        internal static readonly Dictionary<Kind, (long bytes, int count)> Sent = new Dictionary<Kind, (long, int)>();
        internal static readonly Dictionary<Kind, (long bytes, int count)> Received = new Dictionary<Kind, (long, int)>();
        /// <summary>
        /// When the kind is missing, TryGetValue leaves v at (0, 0), so the first message of a kind
        /// records its own size and a count of 1.
        /// </summary>
        private static void Count(Dictionary<Kind, (long bytes, int count)> into, Kind k, int bytes)
        {
            into.TryGetValue(k, out var v);
            into[k] = (v.bytes + bytes, v.count + 1);
        }
        /// <summary>
        /// Kinds are listed by their numeric value, each as, for example, "Take 3 (1.2 KB)", with
        /// bytes divided by 1024.
        /// </summary>
        internal static string Counts(Dictionary<Kind, (long bytes, int count)> d)
            => d.Count == 0 ? "none"
                            : string.Join(", ", d.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} {kv.Value.count} ({kv.Value.bytes / 1024f:0.0} KB)"));

        /// <summary>
        /// True only when a network exists, other machines are present and this machine is host;
        /// every host-side send method returns at once when it is false.
        /// </summary>
        internal static bool Online => LeviathanRuntime.Net is { Others: true } && LeviathanRuntime.World.IsHost;
        /// <summary>
        /// Snapshot subtracts this total before from the total after to report what a late joiner
        /// cost.
        /// </summary>
        internal static long SentBytes => Sent.Values.Sum(v => v.bytes);

        /// <summary>
        /// Swappable delegate; ReadQuicksand counts a piece as made only when it returns true.
        /// </summary>
        internal static Func<QuicksandPiece, bool> AddQuicksand = LeviathanQuicksand.Add;

        // ------------------------------------------------------------------ sending

        private static Writer Start(Kind kind, ulong id)
        {
            var w = new Writer();
            w.Byte((byte)kind);
            w.ULong(id);
            return w;
        }

        /// <summary>
        /// A null recipient is passed to the network unchanged; HandBack always sends with null.
        /// </summary>
        private static void Send(Kind kind, Writer message, ulong? to)
        {
            var bytes = message.Bytes();
            Count(Sent, kind, bytes.Length);
            LeviathanRuntime.Net.Send(bytes, to);
        }

        /// <summary>
        /// The timestamp is the network's time, not LeviathanBrain.Now.
        /// </summary>
        internal static void Take(LeviathanBrain worm, ulong? to = null)
        {
            if (!Online) return;
            var w = Start(Kind.Take, worm.Host.NetworkId);
            w.Text(worm.Label);
            w.Float(worm.BodyFactor);
            w.Float(worm.Head);
            w.Float(worm.Speed);
            w.Double(LeviathanRuntime.Net.Time);
            w.Vector(worm.Territory);
            w.Float(worm.TerritoryRadius);
            Send(Kind.Take, w, to);
        }

        /// <summary>One segment: its number, its offset, the path's head start and end, what moved it,
        /// then the path points and the ground under them.</summary>
        internal static void Segment(LeviathanBrain worm, int number, float offset, string cause,
                                     LeviathanPath path, ulong? to = null)
        {
            if (!Online) return;
            var w = Start(Kind.Segment, worm.Host.NetworkId);
            w.Int(number);
            w.Float(offset);
            w.Float(path.HeadStart);
            w.Float(path.End);
            w.Text(cause);
            // The first point goes as an absolute vector and float (16 bytes). Each later point
            // goes as four 2-byte differences (8 bytes), or as a 2-byte marker followed by a full
            // 16-byte point when any difference is out of range.
            var n = path.Count;
            w.Int(n);
            var point = path.Point(0);
            var ground = path.GroundUnder(0);
            w.Vector(point);
            w.Float(ground);
            var prevPoint = point;
            var prevGround = ground;
            for (var i = 1; i < n; i++)
            {
                point = path.Point(i);
                ground = path.GroundUnder(i);
                var x = Mm(point.x - prevPoint.x);
                var y = Mm(point.y - prevPoint.y);
                var z = Mm(point.z - prevPoint.z);
                // Example: a step of 0.0123 m becomes 12 mm; a 40 m jump gives 40000, which fails
                // Fits, so that point goes absolute.
                var g = Mm(ground - prevGround);
                if (Fits(x) && Fits(y) && Fits(z) && Fits(g))
                {
                    w.Short((short)x);
                    w.Short((short)y);
                    w.Short((short)z);
                    w.Short((short)g);
                    // Carry the next difference forward as the *rounded* value: the difference between
                    // two rounded floats is an integer, and accumulating the unrounded ones would walk
                    // off over a long spine.
                    prevPoint = new Vector3(prevPoint.x + x / 1000f, prevPoint.y + y / 1000f, prevPoint.z + z / 1000f);
                    prevGround += g / 1000f;
                }
                else
                {
                    // The marker is written only in place of x; ReadSegment checks just the first
                    // short of each point for it.
                    w.Short(short.MinValue);
                    w.Vector(point);
                    w.Float(ground);
                    // After an absolute point, both ends restart the difference chain from the
                    // same exact value.
                    prevPoint = point;
                    prevGround = ground;
                }
            }
            Send(Kind.Segment, w, to);
        }
        /// <summary>
        /// Metres to whole millimetres, rounded to the nearest.
        /// </summary>
        private static int Mm(float metres) => Mathf.RoundToInt(metres * 1000f);
        /// <summary>
        /// Allows -32767 to 32767 mm, about ±32.8 m per step; short.MinValue itself is excluded
        /// because it is the escape marker.
        /// </summary>
        private static bool Fits(int mm) => mm > short.MinValue && mm <= short.MaxValue;

        /// <summary>
        /// If no outgoing speed is given, the current speed is sent twice.
        /// </summary>
        internal static void Head(LeviathanBrain worm, ulong? to = null, float? speedOut = null)
        {
            if (!Online) return;
            var w = Start(Kind.Head, worm.Host.NetworkId);
            w.Float(worm.Head);
            w.Float(worm.Speed);
            w.Float(speedOut ?? worm.Speed);
            w.Double(LeviathanRuntime.Net.Time);
            Send(Kind.Head, w, to);
        }

        internal static void State(LeviathanBrain worm, Cue cues, ulong? to = null)
        {
            if (!Online) return;
            var w = Start(Kind.State, worm.Host.NetworkId);
            var now = LeviathanBrain.Now;
            w.Byte((byte)worm.State);
            w.Float(worm.StateUntil - now);
            w.Byte((byte)cues);
            // -2 for the dummy target, -1 for no target or a target with no player, otherwise the
            // player's slot, narrowed to a short.
            w.Short((short)(worm.Target != null ? (worm.Target.IsDummy ? -2 : (worm.Target.Player?.Slot ?? -1)) : -1));
            // 255 stands for no chosen attack, so an AttackKind value of 255 could not be sent.
            w.Byte(worm.Chosen.HasValue ? (byte)worm.Chosen.Value : (byte)255);
            w.Vector(worm.Territory);
            w.Float(worm.TerritoryRadius);
            w.Bool(worm.Relocating);
            w.Float(worm.CooldownUntil - now);
            w.Float(worm.EmergeDelay);
            w.Float(worm.PrepLength);
            var plan = worm.Plan;
            // A presence flag comes before the plan fields; ReadState reads the same flag to
            // decide whether a plan follows.
            w.Bool(plan != null);
            if (plan != null)
            {
                w.Byte((byte)plan.Kind);
                w.Float(plan.Offset);
                w.Vector(plan.Exit);
                w.Vector(plan.Target);
                w.Vector(plan.Dive);
                w.Float(plan.WarnUntil);
                w.Float(plan.BreakOut);
                w.Float(plan.DiveAt);
                w.Float(plan.WarnSpeed);
                w.Float(plan.Hold);
                w.Float(plan.Height);
                // Peak is optional and uses the same flag-then-value pattern.
                w.Bool(plan.Peak.HasValue);
                if (plan.Peak is { } peak) w.Vector(peak);
            }
            Send(Kind.State, w, to);
        }

        internal static void HandBack(LeviathanBrain worm, string why)
        {
            if (!Online) return;
            var w = Start(Kind.HandBack, worm.Host.NetworkId);
            w.Text(why);
            Send(Kind.HandBack, w, null);
        }

        /// <summary>
        /// The live pieces of the mounds. Each entry carries the piece's age, so a machine that wasn't
        /// watching counts from there and the piece lives out the rest of its life.
        /// </summary>
        internal static void Quicksand(IList<(QuicksandPiece piece, float age)> pieces, ulong? to = null)
        {
            // An empty list sends nothing. The id is 0 because these pieces belong to no worm;
            // FromHost handles Quicksand before any id lookup.
            if (!Online || pieces.Count == 0) return;
            var w = Start(Kind.Quicksand, 0);
            w.Int(pieces.Count);
            foreach (var (p, age) in pieces)
            {
                w.Vector(p.From);
                w.Vector(p.To);
                w.Vector(p.FromSide);
                w.Vector(p.ToSide);
                w.Float(p.FromWidth);
                w.Float(p.ToWidth);
                w.Float(p.Life);
                w.Float(age);
                w.Bool(p.Ground.HasValue);
                // The colour travels as four raw bytes in r, g, b, a order.
                if (p.Ground is { } cl) { w.Byte(cl.r); w.Byte(cl.g); w.Byte(cl.b); w.Byte(cl.a); }
                w.Bool(p.Patch);
                w.Byte(p.Variant);
            }
            Send(Kind.Quicksand, w, to);
        }

        // ------------------------------------------------------------------ late joiners and re-hosting

        /// <summary>
        /// Everything the host's worms are doing, to one machine that just arrived, then the live
        /// quicksand pieces.
        /// </summary>
        internal static void Snapshot(ulong to)
        {
            // Only worms this machine runs on the current network are sent: not followers, not
            // handed back. SendEverything's return value is added to the segment tally.
            if (!Online) return;
            var worms = 0;
            var segments = 0;
            var bytesBefore = SentBytes;
            foreach (var worm in LeviathanBrain.All.Where(x => !x.Follower && !x.HandedBack && ReferenceEquals(x.Net, LeviathanRuntime.Net)).ToList())
            {
                worms++;
                segments += worm.SendEverything(to);
            }
            // Quicksand: the live pieces go over now, with their ages.
            var sand = new List<(QuicksandPiece, float)>();
            // Each piece's age is Now minus its Born time; the other two values that Pieces
            // supplies are not used here.
            foreach (var (p, _, _) in LiveQuicksand()) sand.Add((p, LeviathanBrain.Now - p.Born));
            Quicksand(sand, to);
            // The summary is logged only when at least one worm or piece went out.
            if (worms > 0 || sand.Count > 0)
                LeviathanRuntime.Debug($"Leviathan: sync for a player joining (client {to}): {worms} worm{(worms == 1 ? "" : "s")}, {segments} segments, {sand.Count} quicksand pieces, {(SentBytes - bytesBefore) / 1024f:0.0} KB");
        }

        /// <summary>
        /// Collects the current pieces into a new list through LeviathanQuicksand.Pieces.
        /// </summary>
        private static List<(QuicksandPiece, float, float)> LiveQuicksand()
        {
            var list = new List<(QuicksandPiece, float, float)>();
            LeviathanQuicksand.Pieces(list);
            return list;
        }

        // ------------------------------------------------------------------ receiving

        /// <summary>
        /// What this client has seen from a worm that hasn't spawned here yet. The held messages are
        /// replayed in order the moment it spawns, or dropped after HoldFor seconds.
        /// </summary>
        private class Held
        {
            public float Until;
            public readonly List<byte[]> Messages = new List<byte[]>();
        }
        /// <summary>
        /// Keyed by network as well as id, so a queue built under one network object is never
        /// matched against the same id on another.
        /// </summary>
        private static readonly Dictionary<(ILeviathanNet net, ulong id), Held> held = new Dictionary<(ILeviathanNet, ulong), Held>();
        /// <summary>
        /// Tick copies keys here first, because it removes entries from held while it loops.
        /// </summary>
        private static readonly List<(ILeviathanNet, ulong)> heldNow = new List<(ILeviathanNet, ulong)>();
        /// <summary>
        /// Measured against Time.realtimeSinceStartup.
        /// </summary>
        private const float HoldFor = 10f;

        /// <summary>
        /// The player's screen asks the host: may they die here? worm, slot, head measure, where their
        /// screen put the player.
        /// </summary>
        internal static void Ask(LeviathanBrain worm, ILeviathanPlayer player)
        {
            // Unlike the host's sends, this needs only a network, not Online; it goes through
            // SendToHost, so it records its own Sent entry.
            if (LeviathanRuntime.Net is null) return;
            var w = Start(Kind.Ask, worm.Host.NetworkId);
            w.Short((short)player.Slot);
            w.Float(worm.Head);
            w.Vector(player.Position);
            var bytes = w.Bytes();
            Count(Sent, Kind.Ask, bytes.Length);
            LeviathanRuntime.Net.SendToHost(bytes);
        }

        /// <summary>
        /// Every message is counted as received, but only an Ask reaching the host is acted on;
        /// anything else stops after the header.
        /// </summary>
        internal static void FromClient(ulong sender, byte[] bytes)
        {
            var r = new Reader(bytes);
            var kind = (Kind)r.Byte();
            var id = r.ULong();
            Count(Received, kind, bytes.Length);
            if (kind != Kind.Ask || !LeviathanRuntime.World.IsHost) return;
            int slot = r.Short();
            var measured = r.Float();
            var head = r.Vector();
            // The worm must be one this host runs on the current network and whose id matches.
            var worm = LeviathanBrain.All.FirstOrDefault(b =>
                !b.Follower && !b.HandedBack && ReferenceEquals(b.Net, LeviathanRuntime.Net) && b.Host.NetworkId == id);
            bool ok; string why;
            // A refusal has three possible sources: the host no longer runs that worm, the sender
            // doesn't own that slot, or ConfirmKill refuses and supplies the reason.
            if (worm == null) { ok = false; why = "the host doesn't run that worm (any more)"; }
            else if (LeviathanRuntime.Net is { } net && !net.Owns(sender, slot))
            { ok = false; why = $"client {sender} isn't that player's machine"; }
            else ok = worm.ConfirmKill(head, measured, out why);
            var player = LeviathanRuntime.World.Players.FirstOrDefault(x => x.Slot == slot);
            var who = player?.Name ?? $"player {slot}";
            if (LeviathanRuntime.Debugging)
                LeviathanRuntime.Debug($"{worm?.Label ?? $"Leviathan {id}"}: {who} (client {sender}) touched its head on their screen: {(ok ? "confirmed, they die" : "not confirmed (" + why + ")")}");
            // An answer always goes back to the asking client, refusals included, with the reason
            // text.
            var w = Start(Kind.KillAnswer, id);
            w.Short((short)slot);
            w.Bool(ok);
            w.Text(why);
            Send(Kind.KillAnswer, w, sender);
        }

        internal static void FromHost(byte[] bytes)
        {
            var r = new Reader(bytes);
            var kind = (Kind)r.Byte();
            var id = r.ULong();
            Count(Received, kind, bytes.Length);
            // A host counts what it receives from a host but ignores it.
            if (LeviathanRuntime.World.IsHost) return;
            if (kind == Kind.Quicksand)
            {
                // Quicksand is applied at once and never queued.
                ReadQuicksand(r);
                return;
            }
            // Once an id has a queue, every newer message for it joins the back even if the worm
            // now exists, so Tick applies them in arrival order.
            if (held.TryGetValue((LeviathanRuntime.Net, id), out var waiting))
            {
                waiting.Messages.Add(bytes);
                return;
            }
            if (!Apply(kind, id, r)) Hold(id, bytes);
        }

        /// <summary>
        /// The deadline is set only when the queue is created; later messages don't extend it.
        /// </summary>
        private static void Hold(ulong id, byte[] bytes)
        {
            if (!held.TryGetValue((LeviathanRuntime.Net, id), out var h))
            {
                h = new Held { Until = Time.realtimeSinceStartup + HoldFor };
                held[(LeviathanRuntime.Net, id)] = h;
            }
            h.Messages.Add(bytes);
        }

        internal static void Tick()
        {
            // Keys from a network other than the current one are skipped and stay until Clear.
            if (held.Count == 0) return;
            heldNow.Clear();
            foreach (var key in held.Keys)
                if (ReferenceEquals(key.net, LeviathanRuntime.Net)) heldNow.Add(key);
            foreach (var key in heldNow)
            {
                var id = key.Item2;
                var h = held[key];
                // Only the head of the queue is tried first; until it applies, nothing behind it
                // is touched.
                var first = new Reader(h.Messages[0]);
                var firstKind = (Kind)first.Byte();
                first.ULong();
                if (!Apply(firstKind, id, first))
                {
                    // Past the deadline the whole queue is dropped with a warning; otherwise it
                    // waits for the next Tick.
                    if (Time.realtimeSinceStartup > h.Until)
                    {
                        held.Remove(key);
                        LeviathanRuntime.Warning($"Leviathan: {h.Messages.Count} messages for worm {id} dropped: it never spawned here in {HoldFor:0} s");
                    }
                    continue;
                }
                // After the head applies, the rest drain in order until one fails; the remainder
                // waits and keeps the original deadline.
                h.Messages.RemoveAt(0);
                while (h.Messages.Count > 0)
                {
                    var r = new Reader(h.Messages[0]);
                    var kind = (Kind)r.Byte();
                    r.ULong();
                    if (!Apply(kind, id, r)) break;
                    h.Messages.RemoveAt(0);
                }
                if (h.Messages.Count == 0)
                {
                    held.Remove(key);
                    if (LeviathanRuntime.Debugging)
                        LeviathanRuntime.Debug($"Leviathan: worm {id} spawned here; its held messages applied");
                }
            }
        }

        /// <summary>
        /// Empties every queue, whatever network it belongs to.
        /// </summary>
        internal static void Clear() => held.Clear();

        /// <summary>
        /// Returns false only for a Take that finds no follower host. Every other message returns
        /// true, including one for a worm not present here, which is discarded.
        /// </summary>
        private static bool Apply(Kind kind, ulong id, Reader r)
        {
            var worm = LeviathanBrain.All.FirstOrDefault(x =>
                x.Follower && !x.HandedBack && ReferenceEquals(x.Net, LeviathanRuntime.Net) && x.Host.NetworkId == id);
            if (kind == Kind.Take)
            {
                // A repeated Take for the same id hands back the existing follower before the new
                // one is set up.
                if (worm != null) worm.HandBack(null);
                var host = LeviathanRuntime.Net?.FollowerHost(id);
                if (host == null) return false;
                var take = new TakeData
                {
                    Label = r.Text(), Factor = r.Float(), Head = r.Float(), Speed = r.Float(),
                    Time = r.Double(), Territory = r.Vector(), Radius = r.Float(),
                };
                LeviathanBrain.Follow(host, take);
                return true;
            }
            if (worm == null) return true;
            switch (kind)
            {
                case Kind.Segment:
                    worm.ReceiveSegment(ReadSegment(r, worm.Radius, out var number, out var offset, out var cause), number, offset, cause);
                    break;
                case Kind.Head:
                    // C# evaluates arguments left to right, which matches the write order: head,
                    // speed, outgoing speed, time.
                    worm.ReceiveHead(r.Float(), r.Float(), r.Float(), r.Double());
                    break;
                case Kind.State:
                    worm.ReceiveState(ReadState(r));
                    break;
                case Kind.HandBack:
                    worm.HandBack("the host handed it back (" + r.Text() + ")");
                    break;
                case Kind.KillAnswer:
                    // Reads slot, verdict and reason in the order FromClient wrote them.
                    worm.KillAnswer(r.Short(), r.Bool(), r.Text());
                    break;
            }
            return true;
        }

        /// <summary>
        /// Mirrors Segment field by field: the header fields, the count, the first absolute point,
        /// then n−1 points that are each differences or marker-plus-absolute.
        /// </summary>
        private static LeviathanPath ReadSegment(Reader r, float radius, out int number, out float offset, out string cause)
        {
            number = r.Int();
            offset = r.Float();
            var headStart = r.Float();
            var end = r.Float();
            cause = r.Text();
            var n = r.Int();
            var points = new List<Vector3>();
            var grounds = new List<float>();
            var point = r.Vector();
            var ground = r.Float();
            points.Add(point);
            grounds.Add(ground);
            for (var i = 1; i < n; i++)
            {
                var x = r.Short();
                if (x == short.MinValue)
                {
                    point = r.Vector();
                    ground = r.Float();
                }
                else
                {
                    var y = r.Short();
                    var z = r.Short();
                    var g = r.Short();
                    // This is the same float arithmetic the sender used for prevPoint, so both
                    // ends hold the same value. Each point ends up within about half a millimetre
                    // of the host's.
                    point = new Vector3(point.x + x / 1000f, point.y + y / 1000f, point.z + z / 1000f);
                    ground += g / 1000f;
                }
                points.Add(point);
                grounds.Add(ground);
            }
            // The radius is not on the wire; it comes from the receiving worm.
            return LeviathanPath.FromSamples(points, grounds, radius, headStart, end);
        }

        private static StateData ReadState(Reader r)
        {
            // Object initialisers run in the order written, so this order is the wire order.
            var s = new StateData
            {
                State = (LeviathanBrain.WormState)r.Byte(), Left = r.Float(), Cues = (Cue)r.Byte(), TargetSlot = r.Short(),
            };
            var chosen = r.Byte();
            s.Chosen = chosen != 255 ? (AttackKind)chosen : (AttackKind?)null;
            s.Territory = r.Vector();
            s.TerritoryRadius = r.Float();
            s.Relocating = r.Bool();
            s.CooldownLeft = r.Float();
            s.EmergeDelay = r.Float();
            s.PrepLength = r.Float();
            if (r.Bool())
            {
                var plan = new AttackPlan
                {
                    Kind = (AttackKind)r.Byte(), Offset = r.Float(), Exit = r.Vector(), Target = r.Vector(),
                    Dive = r.Vector(), WarnUntil = r.Float(), BreakOut = r.Float(), DiveAt = r.Float(),
                    WarnSpeed = r.Float(), Hold = r.Float(), Height = r.Float(),
                };
                if (r.Bool()) plan.Peak = r.Vector();
                s.Plan = plan;
            }
            return s;
        }

        /// <summary>
        /// Each piece's Born is rebuilt as Now minus its age, so its remaining life is Life minus
        /// age. Example: with Life 20 and age 5, Born is 5 s ago and 15 s remain.
        /// </summary>
        private static void ReadQuicksand(Reader r)
        {
            var count = r.Int();
            var made = 0;
            for (var i = 0; i < count; i++)
            {
                var p = new QuicksandPiece
                {
                    From = r.Vector(), To = r.Vector(), FromSide = r.Vector(), ToSide = r.Vector(),
                    FromWidth = r.Float(), ToWidth = r.Float(), Life = r.Float(),
                };
                var age = r.Float();
                if (r.Bool()) p.Ground = new Color32(r.Byte(), r.Byte(), r.Byte(), r.Byte());
                p.Patch = r.Bool();
                p.Variant = r.Byte();
                p.Born = LeviathanBrain.Now - age;
                // A piece already at or past its life is skipped without calling AddQuicksand.
                if (age < p.Life && AddQuicksand(p)) made++;
            }
            // Single-piece messages are not logged.
            if (count > 1 && LeviathanRuntime.Debugging)
                LeviathanRuntime.Debug($"Leviathan: {made} of {count} quicksand pieces from the host made here");
        }

        // ------------------------------------------------------------------ encoding

        internal sealed class Writer
        {
            /// <summary>
            /// Values are appended using BitConverter's byte order, and Reader decodes them with
            /// BitConverter as well.
            /// </summary>
            private readonly List<byte> data = new List<byte>(256);

            internal void Byte(byte v) => data.Add(v);
            internal void Bool(bool v) => data.Add((byte)(v ? 1 : 0));
            /// <summary>
            /// Sizes: short 2 bytes, int 4, ulong 8, float 4, double 8.
            /// </summary>
            internal void Short(short v) => data.AddRange(BitConverter.GetBytes(v));
            internal void Int(int v) => data.AddRange(BitConverter.GetBytes(v));
            internal void ULong(ulong v) => data.AddRange(BitConverter.GetBytes(v));
            internal void Float(float v) => data.AddRange(BitConverter.GetBytes(v));
            internal void Double(double v) => data.AddRange(BitConverter.GetBytes(v));
            /// <summary>
            /// Three floats, 12 bytes.
            /// </summary>
            internal void Vector(Vector3 v)
            {
                Float(v.x);
                Float(v.y);
                Float(v.z);
            }
            internal void Text(string s)
            {
                // The string is cut to 200 UTF-16 characters, so its UTF-8 length fits the short
                // prefix. A null string would throw at s.Length.
                var bytes = System.Text.Encoding.UTF8.GetBytes(s.Length > 200 ? s.Substring(0, 200) : s);
                Short((short)bytes.Length);
                data.AddRange(bytes);
            }
            internal byte[] Bytes() => data.ToArray();
        }

        internal sealed class Reader
        {
            private readonly byte[] data;
            /// <summary>
            /// Read cursor; each read advances it by that field's size, so calls must follow the
            /// writer's order exactly.
            /// </summary>
            private int at;

            internal Reader(byte[] bytes)
            {
                data = bytes;
            }

            internal byte Byte() => data[at++];
            internal bool Bool() => data[at++] != 0;
            internal short Short()
            {
                var v = BitConverter.ToInt16(data, at);
                at += 2;
                return v;
            }
            internal int Int()
            {
                var v = BitConverter.ToInt32(data, at);
                at += 4;
                return v;
            }
            internal ulong ULong()
            {
                var v = BitConverter.ToUInt64(data, at);
                at += 8;
                return v;
            }
            internal float Float()
            {
                var v = BitConverter.ToSingle(data, at);
                at += 4;
                return v;
            }
            internal double Double()
            {
                var v = BitConverter.ToDouble(data, at);
                at += 8;
                return v;
            }
            internal Vector3 Vector() => new Vector3(Float(), Float(), Float());
            internal string Text()
            {
                // The byte length written by Writer.Text, then that many UTF-8 bytes.
                int length = Short();
                var s = System.Text.Encoding.UTF8.GetString(data, at, length);
                at += length;
                return s;
            }
        }
    }
}
