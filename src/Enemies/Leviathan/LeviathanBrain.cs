/*
 * Runs one Leviathan as a single number, Head, which is the distance in metres along a chain of
 * path segments. Every pose, ground reading and body placement is read back from that chain
 * through At and Rise. On the host, Frame calls Move each frame: it advances Head at the current
 * state's speed, runs the roam-and-hunt state machine, adds a segment when the head nears the last
 * join, and lays quicksand. New segments, state changes and timed head samples go out through
 * LeviathanSync. A follower on another machine receives those same three things and eases Head
 * towards the host's, a short delay behind network time. Around the movement, each frame places
 * the body, drives sounds, contact kills and hits, the mouth and the dirt and debris sprays; an
 * exception, a lost host or lost pieces hands the worm back to vanilla.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace BestiaryRedux.Enemies.Leviathan {
    /// <summary>One Leviathan taken over from vanilla: a smooth body laid over the vanilla pieces,
    /// following a planned path around its territory, roaming, hunting and attacking, with the dirt
    /// and quicksand along it. The host plans the path; the other players follow the host's.</summary>
    internal sealed class LeviathanBrain : MonoBehaviour {
        /// <summary>
        /// Every running brain, host-driven or following. Init and InitFollower add to it; HandBack
        /// and OnDestroy remove from it. PickRelocation reads it to keep territories apart, and
        /// WithId reads it to find a brain by network id.
        /// </summary>
        internal static readonly List<LeviathanBrain> All = new();

        /// <summary>
        /// InTheWay scans AvoidAhead metres ahead every 4 m. A player found at least SteerFrom
        /// metres ahead gets a steering segment; a closer one only gets a dive under them. Radius
        /// is the body's ContactScale times BodyRadius.
        /// </summary>
        private const float AvoidAhead = 250f;
        private const float SteerFrom = 70f;
        private const float BodyRadius = 1.12f;
        /// <summary>
        /// PlanNext adds a segment once the head is within PlanAhead of the last segment's join,
        /// which lies JoinAfterEnd past that path's end. ContinuationLead and AvoidLead are the
        /// leads handed to the path builder for ordinary and steering segments.
        /// </summary>
        private const float PlanAhead = 250f;
        private const float JoinAfterEnd = 20f;
        private const float ContinuationLead = 60f;
        private const float AvoidLead = 20f;
        /// <summary>
        /// SurfaceStep is the stride of the depth searches in Cut and StartRelocation, and of
        /// SurfacedMetres, where each sample above the ground counts a whole step. MinTerritory is
        /// both the smallest territory radius and the slack kept behind the tail before old
        /// segments or the dirt scan are dropped.
        /// </summary>
        private const float SurfaceStep = 8f;
        private const float MinTerritory = 50f;
        /// <summary>
        /// MaxCandidates caps the ground spots asked of the zones. MaxChecked caps how many of the
        /// clearest centres are scored at each radius. ClearanceCap caps the clearance read per
        /// centre; since it is 100, the log also uses it to turn a 0–1 share into a percentage.
        /// </summary>
        private const int MaxCandidates = 2500;
        private const int MaxChecked = 300;
        private const float ClearanceCap = 100f;
        /// <summary>
        /// PickBefore is a time in UpdateRelocation: the next territory is picked this many seconds
        /// before NextMoveAt. It is a depth in Cut and StartRelocation: a spot counts as deep when
        /// the path is more than Radius + PickBefore metres under the ground.
        /// </summary>
        private const float PickBefore = 15f;
        private const int RelocationCandidates = 8;
        /// <summary>
        /// Each outside player's position is moved randomly within PlayerBlur metres before it
        /// weights a relocation; the weight falls back to 1 at BiasReach metres or farther.
        /// TransitTimeout ends a relocation trip even when the head has not arrived.
        /// </summary>
        private const float PlayerBlur = 60f;
        private const float BiasReach = 500f;
        private const float TransitTimeout = 240f;
        /// <summary>
        /// Headroom scales the turn limit given to every join, so a 40 m limit is joined with 44 m.
        /// BlendTime is how long a follower eases from its old path onto one the host has changed.
        /// </summary>
        private const float Headroom = 1.1f;
        private const float BlendTime = 0.3f;
        /// <summary>
        /// Sound groups for SoundOnce; each group plays at most once per second per worm.
        /// </summary>
        internal const string Bursting = "bursting";
        internal const string AttackRoar = "attack roar";
        /// <summary>
        /// DebrisStep is the scan stride along the path, and FurrowEvery is the spacing of furrow
        /// points in a ground run. The Furrow, Hole and Crossing values size the sprays built in
        /// Gather. The last BowLength metres of a run behind its front throw BowBoost times as
        /// much.
        /// </summary>
        private const float DebrisStep = 2.5f;
        private const float FurrowEvery = 5f;
        private const float FurrowClods = 5.6f;
        private const float FurrowClouds = 1.2f;
        private const float BowLength = 30f;
        private const float BowBoost = 2.5f;
        private const float HoleTrail = 5f;
        private const float FurrowTrail = 1.2f;
        private const float CrossingTrail = 3f;
        /// <summary>
        /// A natural-ground collider with a bounds diagonal above GroundMeshSize counts as the
        /// moon's ground rather than a structure. NewSegment also uses it as the base length of a
        /// skim leg.
        /// </summary>
        private const float GroundMeshSize = 150f;
        /// <summary>
        /// These constants tune the follower. More than SnapGap metres off, the head jumps to the
        /// host's; closer, it eases at rate CatchUp. Silence seconds without any packet hands the
        /// worm back. KillLag and KillTolerance widen the host's check of a follower's kill report.
        /// </summary>
        private const float SnapGap = 30f;
        private const float CatchUp = 4f;
        private const float AheadSlack = 0.5f;
        private const float Silence = 20f;
        private const float KillLag = 0.75f;
        private const float KillTolerance = 1f;
        /// <summary>
        /// A follower shows the host's head ShowDelay seconds behind the network clock, so that
        /// head samples usually exist on both sides of the shown time.
        /// </summary>
        internal const float ShowDelay = 0.25f;
        /// <summary>
        /// DipWait is how long past its warning time the Leap may wait for the head to stop
        /// dipping. SpeedEase is the ease in seconds from the submerged speed to the recovery
        /// speed. SubmergeGiveUp ends an attack that many metres past its dive point even when the
        /// head never got fully under; it also sets the random part of a skim leg.
        /// </summary>
        private const float DipWait = 3f;
        internal const float SpeedEase = 2.5f;
        private const float SubmergeGiveUp = 200f;
        /// <summary>
        /// PlanSlack adds that many seconds of travel to the plan lead. MouthOpens and MouthCloses
        /// are mouth units per second: fully open in a third of a second, shut in one second.
        /// EatFor keeps the mouth open for that many seconds after a kill.
        /// </summary>
        private const float PlanSlack = 0.3f;
        private const float MouthOpens = 3f;
        private const float MouthCloses = 1f;
        private const float EatFor = 2f;
        /// <summary>
        /// Quicksand is sampled every QuickStep metres and laid at least QuickMinWidth wide.
        /// PatchReach is seconds of travel, at no less than 10 m/s, kept clear ahead of the head
        /// before the path may be cut. TightKept caps TightTurns; WatchStep and WatchSlack set the
        /// turn watch's stride and how far under its limit a turn must be to count.
        /// </summary>
        private const float QuickStep = 2f;
        private const float QuickMinWidth = 3f;
        private const float PatchReach = 1.5f;
        private const int TightKept = 40;
        private const float WatchStep = 2f;
        private const float WatchSlack = 0.5f;

        /// <summary>The host this runs in (created and hosted by the game).</summary>
        internal IWormHost Host { get; private set; }

        /// <summary>The game objects standing in for the vanilla pieces.</summary>
        internal ILeviathanWormParts Parts => Host.Parts;

        internal LeviathanBody Body { get; private set; }
        internal LeviathanZones Zones { get; private set; }
        /// <summary>
        /// The radius of the body's tube, used by every ground, contact, dirt and quicksand test in
        /// this class.
        /// </summary>
        internal float Radius { get; private set; }
        /// <summary>
        /// The territory centre and radius the roaming path is built around; on a follower both
        /// come from the host's packets.
        /// </summary>
        internal Vector3 Territory { get; private set; }
        internal float TerritoryRadius { get; private set; }
        /// <summary>
        /// Relocating stays true while the worm travels to a new territory; PreviousTerritory is
        /// kept for the log. NextTerritory is chosen PickBefore seconds early and taken over at
        /// NextMoveAt.
        /// </summary>
        internal bool Relocating { get; private set; }
        internal float RelocatingSince { get; private set; }
        internal Vector3 PreviousTerritory { get; private set; }
        internal Vector3? NextTerritory { get; private set; }
        internal float NextMoveAt { get; private set; }
        internal WormState State { get; private set; }
        internal float StateSince { get; private set; }
        /// <summary>
        /// Head grows by Speed each frame. Each body piece is posed at Head minus its distance back
        /// along the body.
        /// </summary>
        internal float Head { get; private set; }
        internal float Speed { get; private set; }
        /// <summary>Metres of the body standing above the ground right now (a rough surfacing gauge).</summary>
        internal float Surfaced { get; private set; }

        /// <summary>
        /// The newest segment's number; 0 before any segment exists.
        /// </summary>
        internal int SegmentNumber => segments.Count > 0 ? segments[^1].Number : 0;
        /// <summary>
        /// Metres from the head to the last segment's join; PlanApproach re-plans at once when this
        /// falls below 350 m.
        /// </summary>
        internal float ToNextSegment =>
            segments.Count > 0 ? segments[^1].Join - Head : 0f;
        internal bool HandedBack => handedBack;

        /// <summary>
        /// Segments sorted by Offset; each one covers from its Offset up to the next one's. Callers
        /// remove every segment starting at or after a new offset before Place appends, which keeps
        /// the order.
        /// </summary>
        private readonly List<Segment> segments = [];
        /// <summary>
        /// Drives every path, territory and attack roll. Init seeds it from Unity's random, so no
        /// two runs repeat.
        /// </summary>
        private System.Random rng;
        /// <summary>
        /// The last number Place handed out; a follower raises it to the highest number it has
        /// received.
        /// </summary>
        private int segmentNumber;
        private bool handedBack;
        /// <summary>
        /// Times are Now seconds. lastSteer, lastDirt and lastRoar start in the past so the first
        /// steer, burst or roar isn't held back. The nullable flags stay null until their first
        /// reading, so the first frame records a state instead of treating it as a change.
        /// </summary>
        private float nextAvoidCheck;
        private float lastSteer = -10f;
        private float lastDirt = -10f;
        private float lastRoar = -100f;
        private float lastRoarSkipLog = -100f;
        private bool wasEmerged;
        private bool? headOut;
        private bool crossed;
        private float crossedRise;
        private bool breakInDue;
        private bool? airborne;
        private bool? wasHigh;
        /// <summary>
        /// Outside players as positions and names, refilled by Obstacles at each avoid check.
        /// </summary>
        private readonly List<(Vector3 At, string What)> obstacles = [];
        /// <summary>
        /// The smallest gap between the body's surface and any player over the scanned path, from
        /// the last avoid check; MaxValue when nobody was near.
        /// </summary>
        internal float RoamClearance { get; private set; } = float.MaxValue;
        internal string RoamClearanceWho { get; private set; } = "";
        internal string LastContact { get; private set; } = "";

        /// <summary>The body's points above the ground this frame, for the contact tests.</summary>
        private readonly List<Part> contactParts = [];
        /// <summary>
        /// The last body-hit time per player object or enemy key, for the per-target hit cooldown.
        /// </summary>
        private readonly Dictionary<object, float> lastBodyHit = new();
        /// <summary>
        /// Behind is how far back from the head the point lies; Nearest uses it to decide whether
        /// contact kills or only hits.
        /// </summary>
        private struct Part { public Vector3 At, Forward; public float Behind; }

        /// <summary>
        /// The session problem already logged, so the wait-until-underground message is printed
        /// once per problem.
        /// </summary>
        private string deferredProblem = "";
        private string nextNote = "";
        /// <summary>
        /// The last play time per SoundOnce group.
        /// </summary>
        private readonly Dictionary<string, float> lastSound = new();
        /// <summary>
        /// The length factor the body was built with; a follower takes the host's.
        /// </summary>
        internal float BodyFactor { get; private set; } = 1f;
        internal string Label { get; private set; } = "Leviathan";
        /// <summary>Why a Leviathan went back to vanilla most recently (for the dump).</summary>
        internal static string LastVanilla { get; set; }

        /// <summary>
        /// Looked up once and cached. NameToLayer gives -1 for a missing layer, and that value is
        /// cached too.
        /// </summary>
        private static int? hiddenLayer;
        private static int HiddenLayer {
            get {
                hiddenLayer ??= LayerMask.NameToLayer("EnemiesNotRendered");
                return hiddenLayer.Value;
            }
        }

        /// <summary>Takes the worm over on the host: builds the body, picks a territory and lays
        /// the first path; false (with the reason) when it can't.</summary>
        internal bool Init(IWormHost host, out string why) {
            Host = host;
            Label = host.Label;
            Net = LeviathanRuntime.Net;
            // Both generators come from one seed. Quicksand gets its own stream (the seed xored
            // with a constant), so quicksand life rolls never shift the path or attack rolls.
            int seed = UnityEngine.Random.Range(0, int.MaxValue);
            rng = new System.Random(seed);
            quickRng = new System.Random(seed ^ 1372346957);

            float factor = LeviathanRuntime.Settings.BodyLength;
            BodyFactor = factor;
            // ForWorm returns null with the reason when the body can't be built. It may also start
            // a background smooth-body build, which SwapSmooth picks up later.
            LeviathanBody body = LeviathanBody.ForWorm(host, factor, out why, out smoothJob);
            if (body == null) return false;
            Body = body;
            Radius = body.ContactScale * BodyRadius;
            sounds = new LeviathanSounds(Parts);
            sounds.Gate = SoundOnce;
            Zones = LeviathanZones.Current();

            Vector3 spawn = host.SpawnPosition;
            // The territory is chosen before the vanilla worm is hidden, so a failed Init returns
            // with the vanilla pieces untouched.
            if (!PickTerritory(spawn, out string territoryNote)) {
                why = "no open area for a territory: " + territoryNote;
                return false;
            }

            host.HideVanilla();
            // The first path heads from the spawn towards the territory centre, flattened. If the
            // spawn is within a metre of the centre, a random flat direction is used instead; it
            // is normalized afterwards, so its length doesn't matter.
            Vector3 heading = Territory - spawn;
            heading.y = 0;
            if (heading.sqrMagnitude < 1f)
                heading = new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f);
            // The first segment starts at offset 0 with no lead. taken is still false here, so
            // Place only logs it; SendEverything below sends the whole starting state instead.
            Segment first = NewSegment(spawn, heading.normalized, default, 0f, "the first path");
            Head = first.Path.HeadStart;
            StateSince = Now;
            ScheduleRelocation();
            All.Add(this);
            why = "";
            // From here on every placed segment and state change is sent to the peers.
            taken = true;

            if (!Follower) LeviathanPlanBudget.Prepare();
            if (LeviathanSync.Online) {
                // The default of ulong? is null, which sends to every peer.
                int sent = SendEverything(default);
                LeviathanRuntime.Debug($"{Label}: sent to the other players ({sent} segment)");
            }
            LeviathanRuntime.Debug($"{Label}: taken over (Roaming); spawned at {Flat(spawn)}, territory {Flat(Territory)} radius {TerritoryRadius:0} m ({territoryNote}); body {factor:0.##}× ({body.Middles + 2} pieces, ~{body.Length:0} m{(body.Look != "vanilla" ? ", the " + body.Look + "'s own look" : "")}, bending {body.Bending})" +
                (body.Layer == HiddenLayer ? "; its mesh is hidden for now (the ship's doors are closed with you inside, as vanilla), shown when they open" : ""));
            return true;
        }

        private static string Flat(Vector3 p) => $"({p.x:0}, {p.z:0})";


        /// <summary>Wider to narrower until some centre holds at least TerritoryOpenPart of its area
        /// on open natural ground: among those the most open, clearest of the safe zones and
        /// closest to the spawn wins.</summary>
        private bool PickTerritory(Vector3 spawn, out string note) {
            // Before any scoring, the setting's radius and the open share a centre needs are read.
            var timing = LeviathanCost.Start();
            float start = LeviathanRuntime.Settings.TerritoryRadius, open = LeviathanRuntime.Settings.TerritoryOpenPart;
            var radii = new List<float>();
            // Radii shrink by 15% from the setting while above 50.5 m, and then 50 m ends the
            // list. From 200 m: 200, 170, 144.5, 122.8, 104.4, 88.7, 75.4, 64.1, 54.5, 50.
            for (float r = start; r > 50.5f; r *= .85f) radii.Add(r);
            radii.Add(MinTerritory);

            var pool = Candidates(Zones);
            int spots = pool.Spots;
            var onGround = pool.OnGround;
            // Each valid centre gets its distance to the nearest safe zone, capped at 100 m. The
            // clearest come first, with ties broken by nearness to the spawn, and only the first
            // MaxChecked are scored.
            var scored = pool.Valid
                .Select(p => (p, clearance: Zones.Clearance(p, ClearanceCap)))
                .OrderByDescending(c => c.clearance).ThenBy(c => (c.p - spawn).sqrMagnitude)
                .Take(MaxChecked).ToList();

            float bestMax = 0f, bestAt = 0f;
            foreach (float r in radii) {
                int fits = 0;
                float best = float.MinValue;
                (Vector3 c, float clearance, float share) pick = default;
                // One batch of 48 ground casts per centre, for this radius.
                float[] part = OpenParts(scored, r);
                for (int t = 0; t < scored.Count; t++) {
                    var (c, clearance) = scored[t];
                    float share = part[t];
                    // The most open share seen at any radius is kept for the failure note.
                    if (share > bestMax) { bestMax = share; bestAt = r; }
                    if (share < open) continue;
                    fits++;
                    // Score is openness (0 to 1), plus up to 0.3 for clearance, minus 0.1 per 500
                    // m from the spawn. For share .9, clearance 50 m and 500 m away: .9 + .15 − .1
                    // = .95.
                    float score = share + 0.3f * clearance / ClearanceCap - Vector3.Distance(c, spawn) / 5000f;
                    if (score <= best) continue;
                    best = score;
                    pick = (c, clearance, share);
                }
                // Radii go largest first, so the first radius at which any centre fits becomes the
                // territory radius.
                if (fits > 0) {
                    Territory = pick.c;
                    TerritoryRadius = r;
                    float ship = Zones.ShipDistance(pick.c);
                    note = $"{(r < start - .5f ? $"smaller than the {start:0} m setting, nothing bigger fits; " : "")}{pick.share * ClearanceCap:0} % open, " +
                        $"{(ship < float.MaxValue ? $"{ship:0} m from the ship" : "no ship")}, {Vector3.Distance(pick.c, spawn):0} m from the spawn";
                    LeviathanRuntime.Debug(
                        $"{Label}: territory search: {spots} candidates tried, {onGround.Count} on the outside ground, {scored.Count} outside safe zones on natural ground checked, " +
                        $"{fits} passed at {r:0} m (at least {open * ClearanceCap:0} % open); chosen {Flat(pick.c)}, {ship:0} m from the ship, {pick.share * ClearanceCap:0} % open, {pick.clearance:0} m from the nearest safe zone; search cost: {timing}");
                    return true;
                }
            }
            // Reached only when no centre fits even at 50 m.
            note = $"{spots} candidates tried, {onGround.Count} on the outside ground, {scored.Count} outside safe zones on natural ground; " +
                (scored.Count == 0
                    ? "none to check"
                    : $"the most open was {bestMax * ClearanceCap:0} % at {bestAt:0} m (needs {open * ClearanceCap:0} %)");
            return false;
        }

        /// <summary>Whether the surface under p is one the worm may roam on.</summary>
        private static bool RoamsOn(Vector3 p) =>
            LeviathanSurfaces.Roam.All
            || LeviathanSurfaces.Top(p, 300f, out string surface, out _) && LeviathanSurfaces.Roam.Allows(surface);

        /// <summary>The share of 48 points (16 directions, three distances) around the centre that
        /// sit on roamable ground outside the safe zones.</summary>
        private float OpenPart(Vector3 centre, float r) {
            // 16 directions 22.5° apart, each sampled at r/3, 2r/3 and r, give 48 points. A point
            // counts when ground is found under it, it is outside every safe zone and its surface
            // may be roamed; 36 good points give 0.75.
            int good = 0, total = 0;
            for (int k = 0; k < 16; k++) {
                float angle = k * Mathf.PI / 8f;
                var dir = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                foreach (float part in new[] { 1f / 3f, 2f / 3f, 1f }) {
                    var p = centre + dir * r * part;
                    total++;
                    if (LeviathanZones.Ground(p, out float gy) && !Zones.Inside(new Vector3(p.x, gy, p.z), 0f, out _) &&
                        RoamsOn(new Vector3(p.x, gy, p.z))) good++;
                }
            }
            return (float)good / total;
        }

        /// <summary><see cref="OpenPart"/> for many centres at once, with one batch of ground casts.</summary>
        private float[] OpenParts(List<(Vector3 At, float Clearance)> centres, float r) {
            // An empty list returns an empty array without casting.
            var shares = new float[centres.Count];
            if (centres.Count == 0) return shares;
            // Points are stored 48 per centre in the same order as in OpenPart, so block k belongs
            // to centre k.
            var points = new Vector3[centres.Count * 48];
            for (int k = 0; k < centres.Count; k++) {
                int n = k * 48;
                for (int a = 0; a < 16; a++) {
                    float angle = a * Mathf.PI / 8f;
                    var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    foreach (float part in new[] { 1f / 3f, 2f / 3f, 1f })
                        points[n++] = centres[k].At + dir * r * part;
                }
            }
            // One batched ground query for all points; hit i answers point i.
            var hits = LeviathanZones.GroundBatch(points);
            var roam = LeviathanSurfaces.Roam;
            for (int k = 0; k < centres.Count; k++) {
                int good = 0;
                // A centre whose whole circle is clear of every safe zone skips the per-point zone
                // test.
                bool clear = Zones.FarFromAll(centres[k].At, r);
                for (int i = k * 48; i < (k + 1) * 48; i++) {
                    var p = points[i];
                    // A hit with no collider means no ground was found there; that point counts
                    // against the share.
                    if (hits[i].colliderInstanceID == 0) continue;
                    if (!clear && Zones.Inside(new Vector3(p.x, hits[i].point.y, p.z), 0f, out _)) continue;
                    if (roam.All || roam.Allows(LeviathanSurfaces.Of(hits[i].collider, hits[i].point))) good++;
                }
                shares[k] = good / 48f;
            }
            return shares;
        }

        /// <summary>
        /// Spots is how many spots were tried. OnGround holds those moved onto the navigation mesh.
        /// Valid holds those that are also outside the safe zones and on natural ground.
        /// </summary>
        private sealed class Pool {
            public LeviathanZones Zones;
            public int Spots;
            public List<Vector3> OnGround = new();
            public List<Vector3> Valid = new();
        }
        /// <summary>
        /// One pool is shared by every brain and rebuilt when the zones object changes.
        /// </summary>
        private static Pool pool;

        /// <summary>Every centre that could become a territory: the zones' ground spots and the
        /// outside nodes, moved onto the navigation mesh, outside the safe zones and on natural
        /// ground. Kept until the zones change.</summary>
        private static Pool Candidates(LeviathanZones zones) {
            // Compared by reference, so a new LeviathanZones instance rebuilds the pool.
            if (pool != null && ReferenceEquals(pool.Zones, zones)) return pool;
            var timing = LeviathanCost.Start();
            var spots = zones.GroundSpots(MaxCandidates);
            var outsideNodes = LeviathanRuntime.World.OutsideNodes();
            if (outsideNodes != null) spots.AddRange(outsideNodes);
            var built = new Pool { Zones = zones, Spots = spots.Count };
            // each spot moved onto the navigation mesh close to it
            foreach (var p in spots) {
                LeviathanCost.NavChecks++;
                // A spot is moved only when the mesh is within 6 m and less than 6 m off in
                // height, so a spot isn't carried onto a very different level.
                if (NavMesh.SamplePosition(p, out var hit, 6f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - p.y) < 6f)
                    built.OnGround.Add(hit.position);
            }
            // When no spot lands on the mesh, the raw spots are used as they are rather than
            // leaving the pool empty.
            if (built.OnGround.Count == 0) built.OnGround = spots;
            var rejected = new Dictionary<string, int>();
            int inSafeZone = 0;
            foreach (var p in built.OnGround) {
                if (zones.Inside(p, 0f, out _)) {
                    inSafeZone++;
                    continue;
                }
                // natural ground only
                if (LeviathanPath.NaturalGroundAt(p, out string not)) built.Valid.Add(p);
                else rejected[not] = rejected.TryGetValue(not, out int r) ? r + 1 : 1;
            }

            string why = string.Join(", ", rejected.OrderByDescending(x => x.Value).Take(5)
                .Select(x => $"{x.Key}: {x.Value}"));
            LeviathanRuntime.Debug(
                $"Leviathan: territory centres: {built.Spots} spots, {built.OnGround.Count} on the outside ground, {inSafeZone} in safe zones, " +
                $"{built.Valid.Count} on natural ground{(rejected.Count > 0 ? "; not natural ground: " + why : "")} ({timing})");
            pool = built;
            return built;
        }

        // --- relocation ---

        private static float FlatDistance(Vector3 a, Vector3 b) =>
            new Vector2(a.x - b.x, a.z - b.z).magnitude;

        private void ScheduleRelocation() {
            // The next move comes at a uniform time between the two settings, with max raised to
            // min if lower. With min 120 s, max 300 s and a roll of .5, the move is 210 s from
            // now. Any chosen destination is dropped.
            float min = LeviathanRuntime.Settings.RelocationMin;
            float max = Mathf.Max(min, LeviathanRuntime.Settings.RelocationMax);
            NextMoveAt = Now + min + (max - min) * (float)rng.NextDouble();
            NextTerritory = null;
        }

        private void UpdateRelocation() {
            // The trip ends when the head is within 80% of the new radius from its centre, or
            // after TransitTimeout seconds, whichever comes first. The next move is then scheduled
            // and the new state sent.
            if (Relocating) {
                Rise(Head, out var at);
                if (FlatDistance(at, Territory) < TerritoryRadius * .8f || Now - RelocatingSince > TransitTimeout) {
                    Relocating = false;
                    LeviathanRuntime.Debug(FlatDistance(at, Territory) < TerritoryRadius * .8f
                        ? $"{Label}: reached its new territory {Flat(Territory)} after {Now - RelocatingSince:0} s; roaming there"
                        : $"{Label}: still {FlatDistance(at, Territory):0} m from its new territory after {TransitTimeout:0} s; roaming towards it");
                    ScheduleRelocation();
                    SendState();
                }
                return;
            }
            // The destination is picked once, PickBefore seconds early. A failed pick restarts the
            // whole wait.
            if (NextTerritory == null && Now >= NextMoveAt - PickBefore) {
                NextTerritory = PickRelocation(out nextNote);
                if (NextTerritory == null) {
                    LeviathanRuntime.Debug($"{Label}: no valid new territory ({nextNote}); stays, tries again later");
                    ScheduleRelocation();
                    return;
                }
            }
            // The move starts at NextMoveAt, but only if a destination is waiting.
            if (NextTerritory != null && Now >= NextMoveAt)
                StartRelocation("its time was up");
        }

        /// <summary>A valid territory at roughly the chosen distance that is open enough and clear of
        /// every other worm's territory, weighted towards players outside. Returns null when nothing
        /// fits, and a note reporting the candidates and why they failed.</summary>
        private Vector3? PickRelocation(out string note) {
            var pool = Candidates(Zones);
            float distance = LeviathanRuntime.Settings.RelocationDistanceMin, maximum = Mathf.Max(distance, LeviathanRuntime.Settings.RelocationDistanceMax);
            float open = LeviathanRuntime.Settings.TerritoryOpenPart;
            float bias = LeviathanRuntime.Settings.RelocationBias;
            var blurredPlayers = new List<Vector3>();
            // Players in the ship room don't count here. Each outside player is moved uniformly
            // within a PlayerBlur-metre disc; the square root spreads the offsets evenly over the
            // disc's area rather than bunching them at its centre.
            foreach (var p in LeviathanRuntime.World.Players)
                if (p.Controlled && !p.Dead && !p.InsideFactory && !p.InShipRoom) {
                    double angle = rng.NextDouble() * Math.PI * 2;
                    float off = PlayerBlur * Mathf.Sqrt((float)rng.NextDouble());
                    blurredPlayers.Add(p.Position + new Vector3(Mathf.Cos((float)angle) * off, 0, Mathf.Sin((float)angle) * off));
                }

            var invalid = new Dictionary<string, int>();
            var valid = new List<(Vector3 at, float weight, float nearest)>();
            // Eight independent tries; each one that passes adds one weighted option.
            for (int k = 0; k < RelocationCandidates; k++) {
                // The wanted distance from the current centre is uniform between the two settings,
                // with a tolerance of 15% of it but at least 40 m. For a wanted 400 m, centres
                // 340–460 m away qualify.
                float want = distance + (maximum - distance) * (float)rng.NextDouble();
                float tolerance = Mathf.Max(40f, want * .15f);
                var candidates = pool.Valid.Where(c => Mathf.Abs(FlatDistance(c, Territory) - want) < tolerance).ToList();
                void Invalid(string why) => invalid[why] = invalid.TryGetValue(why, out int i) ? i + 1 : 1;
                if (candidates.Count == 0) { Invalid($"nothing that far"); continue; }
                Vector3 at = candidates[rng.Next(candidates.Count)];
                // The new centre must be as open, at the current radius, as the territory search
                // demanded.
                if (OpenPart(at, TerritoryRadius) < open) { Invalid("not open enough"); continue; }
                // another worm's territory, or the one it is about to move to, is taken
                if (All.Any(o => !ReferenceEquals(o, this) && !o.Follower &&
                        (FlatDistance(at, o.Territory) < TerritoryRadius + o.TerritoryRadius ||
                         o.NextTerritory is {} n && FlatDistance(at, n) < TerritoryRadius + o.TerritoryRadius))) { Invalid("overlaps another worm's territory"); continue; }
                // closeness to a blurred player position, clamped at BiasReach; with no players
                // (or the bias at 0) plain weighted-random
                float nearest = blurredPlayers.Count > 0 ? blurredPlayers.Min(q => FlatDistance(q, at)) : float.MaxValue;
                // The weight is 1 plus bias times nearness. With bias 2 and the nearest blurred
                // player 100 m away: 1 + 2 × 0.8 = 2.6. At BiasReach or farther it stays 1.
                float weight = 1f + bias * Mathf.Clamp01(1f - nearest / BiasReach);
                valid.Add((at, weight, nearest));
            }
            string summary = $"{RelocationCandidates} candidates at {distance:0}-{maximum:0} m, {RelocationCandidates - valid.Count} invalid" +
                (invalid.Count > 0 ? $" ({string.Join(", ", invalid.Select(i => $"{i.Key} {i.Value}"))})" : "");
            if (valid.Count == 0) {
                note = summary;
                return null;
            }
            // weighted random pick
            float r = (float)rng.NextDouble() * valid.Sum(v => v.weight);
            var chosen = valid[^1];
            foreach (var v in valid) {
                r -= v.weight;
                if (r <= 0) { chosen = v; break; }
            }
            string detail = blurredPlayers.Count == 0 ? "player bias not used (nobody outside)"
                : bias <= 0 ? "player bias off"
                : chosen.weight > 1.001f ? $"player bias used: weight {chosen.weight:0.00}, the nearest player (blurred) {chosen.nearest:0} m from it"
                : $"player bias had no effect (the nearest player, blurred, {chosen.nearest:0} m from it)";
            note = $"{summary}; {detail}";
            return chosen.at;
        }

        /// <summary>Switch to the new territory and turn off towards it at the first deep spot
        /// ahead on the current path.</summary>
        private void StartRelocation(string why) {
            // Without a destination nothing happens.
            if (NextTerritory == null) return;
            PreviousTerritory = Territory;
            Territory = (Vector3)NextTerritory;
            NextTerritory = null;
            Relocating = true;
            RelocatingSince = Now;
            // The new territory is sent before the path changes.
            SendState();
            Rise(Head, out var at);
            LeviathanRuntime.Debug($"{Label}: relocating ({why}) from {Flat(PreviousTerritory)} to {Flat(Territory)}: {FlatDistance(PreviousTerritory, Territory):0} m between the centres, the head {FlatDistance(at, Territory):0} m from the new one; {nextNote}");
            // The search starts past where a change could be seen at the head: at 20 m/s, 20 × 1.5
            // + 10 = 40 m ahead. It ends at the last join.
            float from = Head + Mathf.Max(Speed, 10f) * PatchReach + 10f, last = segments[^1].Join;
            for (float f = from; f <= last; f += SurfaceStep) {
                // At the first spot deeper than Radius + PickBefore, the path from there on is
                // replaced by a transit towards the new centre.
                if (Rise(f, out _) < -(Radius + PickBefore)) {
                    // Segments starting at or after f are dropped. The segment containing f stays,
                    // but from f on SegmentIn prefers the new segment, whose Offset is the latest.
                    segments.RemoveAll(x => x.Offset >= f);
                    var pose = At(f);
                    var fwd = pose.Rotation * Vector3.forward;
                    fwd.y = 0;
                    Rise(f, out var ground);
                    var start = new Vector3(pose.Position.x, ground.y, pose.Position.z);
                    // The transit is 1.3 times the flat distance plus 60 m; a centre 300 m away
                    // gives a 450 m transit.
                    NewSegment(start, fwd.normalized, ContinuationLead, f, "a relocation", FlatDistance(start, Territory) * 1.3f + 60f);
                    return;
                }
            }
            // Territory has already switched, so segments NewSegment builds later are planned
            // round the new centre.
            LeviathanRuntime.Debug($"{Label}: no deep spot ahead to turn off at; the next path segment heads there");
        }

        private Segment NewSegment(Vector3 start, Vector3 heading, float? lead, float offset, string cause, float transit = 0f, IList<Vector3> avoid = null) {
            // The skim share and arc height come from the host's settings.
            float skim = LeviathanOptions.SurfaceShare(LeviathanRuntime.Settings.Surface), height = LeviathanOptions.ArcHeight(LeviathanRuntime.Settings.Height);
            var route = new List<LeviathanPath.Leg>();
            int arcs = 0;
            string note = "";
            // A relocation puts a transit leg first. It skims with chance skim/(skim+1): 50% at a
            // share of 1, 75% at 3.
            if (transit > 0f) {
                bool skimming = rng.NextDouble() < skim / (skim + 1f);
                route.Add(new(skimming ? LeviathanPath.Mode.Skim : LeviathanPath.Mode.Deep, transit));
                note = $", transit {(skimming ? "skimming" : "deep")} {transit:0} m";
            }
            // Three to five rounds, since Next's upper bound is exclusive. Each round is a skim of
            // 150–350 m times the share; with 35% chance an arc and a 60–140 m skim; then a deep
            // leg of 120–280 m divided by the share. A larger share means longer skims and shorter
            // deep runs.
            for (int k = rng.Next(3, 6); k > 0; k--) {
                route.Add(new(LeviathanPath.Mode.Skim, (GroundMeshSize + SubmergeGiveUp * (float)rng.NextDouble()) * skim));
                if (rng.NextDouble() < .35) {
                    route.Add(new(LeviathanPath.Mode.Arc, 0));
                    route.Add(new(LeviathanPath.Mode.Skim, (60 + 80 * (float)rng.NextDouble()) * skim));
                    arcs++;
                }
                route.Add(new(LeviathanPath.Mode.Deep, (120 + 160 * (float)rng.NextDouble()) / skim));
            }
            var notes = new List<string>();
            var path = LeviathanPath.Build(Territory, TerritoryRadius, start, heading, Body.Length, Radius, route,
                height, rng.Next(), notes, Zones, lead, avoid, Radius + LeviathanTuning.RoamClearance.Current + 10f);
            // Placed as a roaming segment, so it is joined with the roaming turn limit.
            var placed = Place(path, offset, cause, false);
            LeviathanRuntime.Debug($"{Label}: path segment {placed.Number}, {path.Length:0} m ({route.Count} legs, {arcs} arcs planned{note})" +
                (notes.Count > 0 ? $"; {string.Join("; ", notes)}" : ""));
            return placed;
        }

        private Segment Place(LeviathanPath path, float offset, string cause, bool attacking) {
            // Where names a spot by its distance into this segment, calling it the join when
            // within JoinBlend + 10 m. Num prints 10000 m or more as "none", for a stretch without
            // a measurable turn.
            string Where(float at) => at - offset < LeviathanTuning.JoinBlend.Current + 10f
                ? $"at the join ({at - offset:0} m in)"
                : $"{at - offset:0} m in";
            string Num(float r) => r < 10000f ? $"{r:0} m" : "none";

            // joined at the path being followed at the segment's offset (or, before the first
            // segment exists, to the new path's own start), with headroom above the turn limit
            float inLimit = attacking ? LeviathanTuning.MinTurnAttack.Current : LeviathanTuning.MinTurn.Current;
            // The join direction is the 2 m chord ending at the boundary on the current path.
            // Callers have already removed every segment from offset on, so At still reads the old
            // path there.
            if (segments.Count > 0) {
                var boundary = At(offset).Position;
                var before = At(offset - 2f).Position;
                path.Join(boundary, boundary - before, inLimit * Headroom, inLimit * Headroom, LeviathanTuning.JoinBlend.Current);
            } else {
                // With no segments yet, the path is joined to its own starting direction, taken
                // over its first 4 m.
                Vector3 first = path.At(0).Position, second = path.At(4).Position;
                path.Join(first, second - first, inLimit * Headroom, inLimit * Headroom, LeviathanTuning.JoinBlend.Current);
            }
            // Limit records the turn limit this segment was planned with, for LimitAt and the turn
            // watch.
            var made = new Segment { Path = path, Offset = offset, Number = ++segmentNumber, Cause = cause, Limit = inLimit };
            segments.Add(made);
            // Once the worm has been announced, each placed segment goes to every peer under its
            // number.
            if (taken) LeviathanSync.Segment(this, made.Number, offset, cause, path, null);

            // Checks the tightest turns from the new segment's offset to its end, as the followed
            // path now runs.
            var (sway, swayS, climb, climbS) = Turns(offset, offset + path.End);
            LeviathanRuntime.Debug($"{Label}: turn check, segment {made.Number} ({cause}): tightest {Num(sway)} sideways {Where(swayS)}, {Num(climb)} up/down {Where(climbS)} (limit {inLimit:0} m)");
            // A turn is logged as sharp only when it is more than WatchSlack under the limit.
            if (sway < inLimit - WatchSlack || climb < inLimit - WatchSlack)
                LeviathanRuntime.Debug($"{Label}: sharp turn in segment {made.Number} ({cause}): {(sway < inLimit - WatchSlack ? $"{Num(sway)} sideways {Where(swayS)}" : "")}{(sway < inLimit - WatchSlack && climb < inLimit - WatchSlack ? ", " : "")}{(climb < inLimit - WatchSlack ? $"{Num(climb)} up/down {Where(climbS)}" : "")}, under the {inLimit:0} m limit");
            return made;
        }

        /// <summary>A copy of <paramref name="path"/> joined to the followed path at
        /// <paramref name="offset"/> as <see cref="Place"/> would join it, without placing it.</summary>
        internal LeviathanPath Joined(LeviathanPath path, float offset, bool attacking) {
            // Copies first, so the plan's own path stays unjoined; with no segments the copy is
            // returned as it is.
            var joined = path.Copy();
            if (segments.Count == 0) return joined;
            float inLimit = attacking ? LeviathanTuning.MinTurnAttack.Current : LeviathanTuning.MinTurn.Current;
            var boundary = At(offset).Position;
            var before = At(offset - 2f).Position;
            joined.Join(boundary, boundary - before, inLimit * Headroom, inLimit * Headroom, LeviathanTuning.JoinBlend.Current);
            return joined;
        }

        /// <summary>The tightest sideways and up/down turn of the followed path between from and to,
        /// with where each is, sampled every <see cref="WatchStep"/> metres.</summary>
        internal (float Sway, float SwayS, float Climb, float ClimbS) Turns(float from, float to) {
            // Three points WatchStep apart slide along, with prev starting one step before from.
            // Positions come from At, so the check runs across segment joins.
            float minSway = float.MaxValue, minClimb = float.MaxValue;
            float swayS = from, climbS = from;
            var prev = At(from - WatchStep).Position;
            var cur = At(from).Position;
            for (float s = from; s <= to; s += WatchStep) {
                var far = At(s + WatchStep).Position;
                var (sway, climb) = LeviathanPath.TurnRadii(prev, cur, far);
                if (sway < minSway) { minSway = sway; swayS = s; }
                if (climb < minClimb) { minClimb = climb; climbS = s; }
                prev = cur;
                cur = far;
            }
            return (minSway, swayS, minClimb, climbS);
        }

        /// <summary>The sharpest allowed turn: the roaming limit while roaming, the attack limit
        /// in every hunting state.</summary>
        internal float TurnLimit => State != WormState.Roaming ? LeviathanTuning.MinTurnAttack.Current : LeviathanTuning.MinTurn.Current;

        private Segment SegmentAt(float s) => SegmentIn(segments, s);

        private static Segment SegmentIn(List<Segment> list, float s) {
            // Searches from the newest segment back for the latest one starting at or before s. A
            // position before the second segment's start falls to the first segment, read at a
            // negative local distance if need be.
            for (int k = list.Count - 1; k > 0; k--)
                if (s >= list[k].Offset) return list[k];
            return list[0];
        }

        internal static LeviathanBrain WithId(ulong id) {
            // Brains whose pieces are gone are skipped.
            foreach (var b in All) if (b.Parts.Exists && b.Host.NetworkId == id) return b;
            return null;
        }

        internal LeviathanBody.PathPose At(float s) {
            var seg = SegmentAt(s);
            var pose = seg.Path.At(s - seg.Offset);
            // The host never sets blendOld, so it always reads the plain path.
            if (blendOld == null || Now >= blendStart + BlendTime) return pose;
            // just after a segment from the host changed the path: eased from the old path onto
            // the new one over BlendTime
            var oldSeg = SegmentIn(blendOld, s);
            // The old chain is read the same way as the new one.
            var old = oldSeg.Path.At(s - oldSeg.Offset);
            // Smoothstep of the elapsed fraction: 0.15 s into 0.3 s gives 0.5, half-way between
            // the old and new poses.
            float k = Mathf.SmoothStep(0, 1, (Now - blendStart) / BlendTime);
            return new(Vector3.Lerp(old.Position, pose.Position, k), Quaternion.Slerp(old.Rotation, pose.Rotation, k), pose.Near);
        }

        /// <summary>
        /// A follower's segment list from before the last path change, read until BlendTime has
        /// passed.
        /// </summary>
        private List<Segment> blendOld;
        private float blendStart;

        /// <summary>How far ahead of the head a change to the path may start.</summary>
        internal float PathLeadMetres => Mathf.Max(Speed, 10f) * LeviathanTuning.PathLead.Current + 5f;

        /// <summary>Ground under s and the upward distance from there to the path (negative
        /// once the path is below the ground).</summary>
        internal float Rise(float s, out Vector3 ground) {
            // The distance is turned into the owning segment's local distance before asking its
            // path.
            var seg = SegmentAt(s);
            return seg.Path.Rise(s - seg.Offset, out ground);
        }

        // --- movement and the state machine ---

        /// <summary>The clock the brain runs on (<see cref="Now"/>), swapped for the dump's tests.</summary>
        internal static Func<float> Clock { get; set; }

        /// <summary>
        /// Tests set Clock; otherwise this is Unity's game time.
        /// </summary>
        internal static float Now => Clock != null ? Clock() : Time.time;

        internal void Move(float dt) {
            // A follower only chases the host's head; it plans nothing.
            if (Follower) {
                FollowMove(dt);
                return;
            }
            // Speed comes from the state at the start of the frame, so a state change made in
            // Think takes effect next frame.
            Speed = CurrentSpeed();
            Head += Speed * dt;
            // Think runs after the head has moved. PlanNext then extends or trims the path, and
            // the turn, quicksand and crossing detectors work from the new head.
            Think();
            PlanNext();
            WatchTurns();
            QuicksandAlong();
            HeadCrossing();
        }

        private void Update() {
            // After a hand-back the component may linger until Destroy takes effect, so nothing
            // more runs.
            if (handedBack) return;
            Frame(UnityEngine.Time.deltaTime);
        }

        /// <summary>One frame's work: move, place, direct the sounds, and check whether the worm
        /// has to be handed back.</summary>
        internal void Frame(float dt) {
            if (handedBack) return;
            try {
                // Gone gives a reason once the vanilla worm itself is gone.
                if (Host.Gone() is {} gone) { HandBack(gone); return; }
                if (!Body.Intact) { HandBack("its body pieces were removed with the game's scene"); return; }
                // A follower's problem is silence from the host; the host's is whatever the
                // session reports.
                if ((Follower ? Now - lastHeard > Silence ? $"no word from the host for {Silence:0} s" : null : Host.SessionProblem()) is {} problem) {
                    // A follower hands back at once. The host waits until no part of the body is
                    // above the ground, so the swap to vanilla isn't seen, and logs the wait once
                    // per problem.
                    if (Follower || Surfaced <= 0f) { HandBack(problem); return; }
                    if (deferredProblem != problem) {
                        deferredProblem = problem;
                        LeviathanRuntime.Debug($"{Label}: goes back to vanilla once it's fully underground ({problem})");
                    }
                }
                // a follower waits for the host's first segment
                if (Follower && segments.Count == 0) return;

                // The swap happens first, so this frame places the new body.
                SwapSmooth();
                Move(dt);
                // Head is copied to a local, so the placement callback reads this frame's value.
                float head = Head;
                // Place asks for the pose d metres back from the head for each piece, and returns
                // false once the pieces are gone.
                if (!Body.Place(d => At(head - d))) { HandBack("its body pieces were removed with the game's scene"); return; }

                var pose = At(Head);
                float rise = Rise(Head, out var ground);
                var fwd = pose.Rotation * Vector3.forward;
                fwd.y = 0;
                // The vanilla worm is moved with the head: its ground point, flat facing and
                // position.
                Host.FollowHead(ground, fwd, pose.Position);

                // The body takes the vanilla mesh's layer whenever it changes. A null layer keeps
                // the current one, and a negative one is ignored.
                int layer = Host.VanillaLayer ?? Body.Layer;
                if (layer >= 0 && layer != Body.Layer) {
                    Body.SetLayer(layer);
                    LeviathanRuntime.Debug($"{Label}: body " + (layer == HiddenLayer ? "hidden" : "shown") + $" with the vanilla mesh (layer {LayerMask.LayerToName(layer)})");
                }
                // The vanilla worm is marked emerged while any sampled part of the body is near or
                // above the ground.
                Surfaced = SurfacedMetres();
                bool emerged = Surfaced > 0f;
                Host.SetEmerged(emerged);
                if (emerged != wasEmerged) {
                    wasEmerged = emerged;
                    LeviathanRuntime.Debug($"{Label}: " + (emerged ? "surfaced (marked emerged)" : "fully underground again"));
                }
                sounds.Update();
                SurfacingWarning();
                Contact();
                Mouth(dt, rise);
                DirtAtSurface(ground);
                // Only the host rolls roars and sends head updates.
                if (!Follower) {
                    RoarCheck();
                    HostSync();
                }
                DirtAlongBody();
            } catch (Exception e) {
                HandBack("error: " + e.GetType().Name + ": " + e.Message);
                Host.Report(e);
            }
        }

        /// <summary>A dirt burst where the head crossed the ground (<see cref="HeadCrossing"/>), on
        /// the face behind the head when it broke through a wall.</summary>
        private void DirtAtSurface(Vector3 ground) {
            // The flag from HeadCrossing is used once; bursts come at most once every 0.8 s.
            if (!crossed) return;
            crossed = false;
            if (Now - lastDirt < .8f) return;
            lastDirt = Now;

            bool roaming = State == WormState.Roaming;
            Vector3? face = null;
            // A crossing that happened more than a radius above the ground was a break through a
            // wall. The burst then moves to the face behind the head, pointing out of it.
            if (crossedRise > Radius && Face(out var hit)) { ground = hit.point; face = hit.normal; }
            // While roaming, the ring and the clouds appear only when their tunings are on; while
            // hunting they always appear.
            LeviathanDirt.Burst(ground, 1, !roaming || LeviathanTuning.RingRoaming.Enabled,
                !roaming || LeviathanTuning.CloudsRoaming.Enabled, face);
        }

        /// <summary>A wall or face right behind the head, within two radii.</summary>
        private bool Face(out RaycastHit hit) {
            var pose = At(Head);
            // Casts backwards along the head's axis for two radii, against both structures and
            // ground.
            var dir = -(pose.Rotation * Vector3.forward);
            LeviathanCost.Rays++;
            bool hitSomething = Physics.Raycast(pose.Position, dir, out hit, Radius * 2, StructureMask | LeviathanRuntime.World.GroundMask,
                QueryTriggerInteraction.Ignore);
            return hitSomething && Mathf.Abs(hit.normal.y) < .7f;       // a wall, a face: not the ground
        }

        /// <summary>The head passing out of or into the ground, with a small band against flicker:
        /// marks the crossing for the dirt and plays the ground break of a leap or an eruption.</summary>
        private void HeadCrossing() {
            // With Radius 4 the band is 1 m. Once out, the head stays out until the path is 1 m
            // below the ground; once in, it stays in until 1 m above. A path grazing the surface
            // therefore doesn't toggle every frame.
            float band = .25f * Radius;
            float rise = Rise(Head, out var ground);
            bool now = headOut == true ? rise > -band : rise > band;
            bool? was = headOut;
            headOut = now;
            // The first reading only records; later readings act only on a change.
            if (was == null || was == now) return;
            crossed = true;
            crossedRise = rise;
            // Breaking out of the ground runs the attack's break-out cues.
            if (now) LeftTheGround();

            // preparing means the plan is a Leap or a From below; bursting means that plan is in
            // its attack state.
            bool preparing = Plan != null && (Plan.Kind == AttackKind.Leap || Plan.Kind == AttackKind.FromBelow);
            bool bursting = State == WormState.Attacking && preparing;
            // With the kind's tuning on (LeapBOn or BelowAOn), breaking out during the attack
            // plays nothing here and only marks the break-in as due, so the ground break sounds
            // when the head goes back in.
            bool ringsIn = bursting && now
                && (Plan.Kind == AttackKind.Leap && LeviathanTuning.LeapBOn.Enabled || Plan.Kind == AttackKind.FromBelow && LeviathanTuning.BelowAOn.Enabled);
            if (ringsIn) breakInDue = true;
            else if (bursting || (!now && breakInDue && State == WormState.Recovering) && preparing) {
                if (!LeviathanTuning.GroundBreakOn.Enabled || SoundOnce(Bursting, "the ground break TunnelIntoGround1")) {
                    sounds.GroundBreak(ground);
                    GroundBreaks.Add((now, Plan.Kind, rise));
                    if (GroundBreaks.Count > 32) GroundBreaks.RemoveAt(0);
                    // The flag stays set after breaking out and clears after breaking in.
                    breakInDue = now;
                }
            }
        }

        /// <summary>
        /// The most recent 32 ground breaks, kept for the dump.
        /// </summary>
        internal readonly List<(bool Out, AttackKind Kind, float Rise)> GroundBreaks = [];

        // --- sound scheduling ---

        /// <summary>Whether this worm may play <paramref name="group"/> now: never twice within a
        /// second; a true return records the play.</summary>
        internal bool SoundOnce(string group, string what) {
            // Per group: a Bursting play at 0 s blocks another at 0.6 s and allows one at 1.1 s.
            // Only a true return records the time, so a refused try doesn't extend the wait.
            if (lastSound.TryGetValue(group, out float at) && Now - at < 1f) {
                LeviathanRuntime.Debug($"{Label}: {what} skipped: the last {group} sound played {(Now - at):0.00} s ago (never twice within 1 s)");
                return false;
            }
            lastSound[group] = Now;
            return true;
        }

        private void LeftTheGround() {
            // The host alone plays these cues, and only while attacking with a Leap or a From
            // below.
            if (Follower) return;
            if (State != WormState.Attacking || Plan == null || (Plan.Kind != AttackKind.Leap && Plan.Kind != AttackKind.FromBelow)) return;
            // The Leap's break-out cue goes through the Bursting group when LeapBOn is on.
            if (Plan.Kind == AttackKind.Leap)
                if (!LeviathanTuning.LeapBOn.Enabled || SoundOnce(Bursting, "Leap B's break-out EmergeFromGround1"))
                    LeviathanWarnings.Host(this, WarningCue.LeapOut, 0, At(Head).Position);
            // the attack roar, rate-limited like the roaming one
            if (!LeviathanTuning.AttackRoarOn.Enabled || Now - lastRoar < LeviathanTuning.RoarCooldown.Current || !SoundOnce(AttackRoar, "the attack roar")) return;
            lastRoar = Now;
            bool leap = Plan.Kind == AttackKind.Leap && LeviathanTuning.LeapBOn.Enabled, eruption = Plan.Kind == AttackKind.FromBelow && LeviathanTuning.BelowAOn.Enabled;
            // Roar 0 for the Leap and 1 for From below when their tunings are on; otherwise a
            // random one of the two.
            LeviathanRoar.Host(this, leap ? 0 : eruption ? 1 : rng.Next(2));
        }

        /// <summary>Plays one random roar when the path a little ahead of the head rises into open
        /// air while roaming, rate-limited by RoarCooldown.</summary>
        private void RoarCheck() {
            // Probes the path RoarLead metres ahead of the head.
            float lead = Head + LeviathanTuning.RoarLead.Current;
            float rise = Rise(lead, out Vector3 ground);              // (height above the ground)
            bool high = rise > Radius;
            string under = "";
            // Open air means high, and not inside, under or over a structure, tested within 0.9 of
            // a radius.
            bool inAir = high && !InStructure(At(lead).Position, Radius * .9f, true, out under);
            // On the first call the previous reading equals the current one, so no roar fires on
            // the first frame.
            bool wasInAir = airborne ?? inAir;
            airborne = inAir;
            // When the probe rises high but into a structure, this is logged at most once per
            // cooldown.
            if (high && !inAir && wasHigh == false && LeviathanTuning.RoarOn.Enabled && State == WormState.Roaming && Now - lastRoarSkipLog >= LeviathanTuning.RoarCooldown.Current) {
                lastRoarSkipLog = Now;
                LeviathanRuntime.Debug($"Leviathan roar: {Label} rose above the natural ground {under}: not in open air, no roar");
            }
            wasHigh = high;
            // A roar fires only on the frame the probe enters open air, while roaming and off
            // cooldown.
            if (!inAir || wasInAir || !LeviathanTuning.RoarOn.Enabled || State != WormState.Roaming || Now - lastRoar < LeviathanTuning.RoarCooldown.Current) return;
            lastRoar = Now;
            LeviathanRoar.Host(this, rng.Next(2));
        }

        private void PlanNext() {
            var seg = segments[^1];
            // Triggers once the head is within PlanAhead of the last join.
            if (Head >= seg.Join - PlanAhead) {
                // The join's local distance in the last segment, JoinAfterEnd past that path's
                // end.
                float local = seg.Join - seg.Offset;
                var pose = seg.Path.At(local);
                var fwd = pose.Rotation * Vector3.forward;
                fwd.y = 0;
                Rise(seg.Join, out var ground);
                // The next segment starts on the ground under the join point, facing the join's
                // flat direction.
                NewSegment(new Vector3(pose.Position.x, ground.y, pose.Position.z), fwd.normalized, ContinuationLead, seg.Join, "the next roaming stretch");
            }
            // segments the whole body has left behind are dropped
            while (segments.Count > 1 && segments[1].Offset < Head - Body.Length - MinTerritory)
                segments.RemoveAt(0);
        }

        /// <summary>Metres of the body above the ground, sampled every 8 m.</summary>
        private float SurfacedMetres() {
            // Samples every 8 m from the head back over the body; each sample whose top is above
            // ground or within 0.9 radius below adds 8 m. A 40 m body has six samples, so the
            // reading runs from 0 to 48 m.
            float up = 0;
            for (float d = 0; d <= Body.Length; d += SurfaceStep)
                if (Rise(Head - d, out var _) + Radius * .9f > 0f) up += SurfaceStep;
            return up;
        }

        /// <summary>Gives the worm back to vanilla: the pieces go back where they were, the own
        /// body and sounds are destroyed and this component removed. Runs once.</summary>
        internal void HandBack(string why) {
            // Runs once; later calls do nothing.
            if (handedBack) return;
            handedBack = true;
            // Cancelled first, so SwapSmooth never picks up a body after this.
            smoothJob?.Cancel();
            smoothJob = null;
            // Peers hear of it only from the host, and only once the worm had been announced.
            if (!Follower && taken) LeviathanSync.HandBack(this, why ?? "handed back");
            // An approach rumble started by SetState is stopped. The call is guarded, so a sound
            // error doesn't stop the hand-back.
            if (!Follower && (State == WormState.Approaching || State == WormState.Preparing))
                LeviathanAudio.Safe("the approach rumble's stop", () =>
                    LeviathanWarnings.Host(this, WarningCue.ApproachStop, 0, At(Head).Position));
            All.Remove(this);
            // The destroys are guarded, so the component still goes away and LastVanilla is still
            // set after an error.
            try {
                Body?.Destroy();
                sounds?.Destroy(true);
                Host?.HandBack();
            } catch (Exception e) {
                LeviathanRuntime.Error($"{Label}: error while handing it back to vanilla: {e}");
            }
            // A null reason is the quiet case used when a follower fails to start: nothing is
            // logged and LastVanilla is left alone.
            if (why != null) {
                LastVanilla = $"{Label}: {why}";
                LeviathanRuntime.Debug($"{Label}: handed back to vanilla ({why})");
            }
            // Outside play mode (the dump's tests) the component has to go immediately.
            if (Application.isPlaying) Destroy(this);
            else DestroyImmediate(this);
        }

        private void OnDestroy() {
            // Covers destruction by anything else, such as the scene unloading: there is no peer
            // message and no vanilla hand-back; only this brain's own body and sounds are
            // destroyed.
            if (handedBack) return;     // HandBack destroys the body itself
            handedBack = true;
            All.Remove(this);
            Body?.Destroy();
            sounds?.Destroy(false);
        }

        // --- ground dirt along the body ---

        private readonly List<GroundRun> runs = [];
        /// <summary>
        /// Structure hits found along the scanned path, each kept until the tail passes it.
        /// </summary>
        private readonly List<Crossing> crossingsAlong = [];
        /// <summary>
        /// Rebuilt every frame by Gather and handed to LeviathanDirt.Stream.
        /// </summary>
        private readonly List<LeviathanDirt.Spray> sprays = [];
        /// <summary>
        /// The path distance scanned so far; NaN restarts the scan from the tail.
        /// </summary>
        private float scannedTo = float.NaN;
        /// <summary>
        /// The previous sample's rise, position, rotation and ground height, which Cross joins to
        /// the current sample.
        /// </summary>
        private float lastRise;
        private Vector3 lastAt;
        private Quaternion lastRotation = Quaternion.identity;
        private float lastGround;
        private float nextDebrisReport;
        /// <summary>
        /// Counters for the 10-second debris log, reset after each report.
        /// </summary>
        private int statSamples;
        private int statCasts;
        private int statRaycasts;
        private int statSideOnly;
        private readonly Dictionary<string, int> structureHits = new();

        private void DirtAlongBody() {
            // With no stream wanted, the scan state is cleared, so it starts fresh from the tail
            // when wanted again.
            if (!LeviathanDirt.StreamWanted) {
                scannedTo = float.NaN;
                runs.Clear();
                crossingsAlong.Clear();
                return;
            }
            // The scan and the gathering are timed together under the Scan cost.
            long mark = LeviathanDirt.Now;
            ScanAhead();
            Gather();
            LeviathanDirt.Spent(LeviathanDirt.Cost.Scan, mark);
            LeviathanDirt.Stream(sprays);
            ReportDebris();
        }

        /// <summary>Samples the path up to the head, as far as this frame's allowance reaches,
        /// every <see cref="DebrisStep"/> metres of arc.</summary>
        private void ScanAhead() {
            float tail = Head - Body.Length;
            // Restarts when never started, or when the scan has fallen more than 50 m behind the
            // tail (after a snap, say). It then begins one step behind the tail with fresh
            // previous-sample values.
            if (float.IsNaN(scannedTo) || scannedTo < tail - MinTerritory) {
                scannedTo = tail - DebrisStep;
                runs.Clear();
                crossingsAlong.Clear();
                var pose = At(scannedTo);
                lastAt = pose.Position;
                lastRotation = pose.Rotation;
                lastRise = Rise(scannedTo, out var groundAt);
                lastGround = groundAt.y;
                SurveyLevel();
            }
            // Samples per frame are capped by the quality setting; what is left is scanned on
            // later frames, so a fast head can stay ahead of the scan for a while.
            int budget = LeviathanDirt.CurrentQuality.ScanPerFrame;
            while (scannedTo + DebrisStep <= Head && budget-- > 0) {
                scannedTo += DebrisStep;
                Sample(scannedTo);
            }
            // Closed runs and crossings behind the tail are dropped; an open run stays while the
            // body still lies along it.
            runs.RemoveAll(r => !r.Open && r.S1 < tail - DebrisStep);
            crossingsAlong.RemoveAll(c => c.S < tail - DebrisStep);
        }

        private void Sample(float s) {
            statSamples++;
            var pose = At(s);
            var at = pose.Position;
            float rise = Rise(s, out var ground);
            // Only the newest run can still be open.
            var open = runs.Count > 0 && runs[^1].Open ? runs[^1] : null;
            var side = Level(pose.Rotation * Vector3.right);
            // the centre touches when the path is within a radius of the ground; otherwise the
            // ground under both side edges is tried
            bool centreTouches = Mathf.Abs(rise) < Radius;
            bool leftTouches = false, rightTouches = false;
            var gl = ground;
            var gr = ground;
            // The two side edges are tested only when the centre is between one and three radii
            // from the ground; beyond that nothing touches.
            if (!centreTouches && Mathf.Abs(rise) < 3 * Radius)
                Across(at, side, rise, out leftTouches, out rightTouches, out gl, out gr);

            if (centreTouches || leftTouches || rightTouches) {
                if (!centreTouches) statSideOnly++;
                // The contact point is the centre's ground if the centre touches, else the left
                // edge's, else the right edge's.
                var g = centreTouches ? ground : leftTouches ? gl : gr;
                // Half is the body's half-width at the ground for centre contact; a contact at the
                // sides only records 0.
                float half = centreTouches ? Half(rise) : 0f;
                if (open == null) {
                    // A new run starts at the first touching sample.
                    open = new() { S0 = s, G0 = g, Surface0 = Surface(g), Side0 = side, Half0 = half };
                    open.Surface1 = open.Surface0;
                    runs.Add(open);
                }
                open.S1 = s;
                open.G1 = g;
                open.Side1 = side;
                open.Half1 = half;
                // For the nearest approach, a centre touch counts its distance from the ground and
                // a side graze counts a full radius, so a centre touch beats any graze. That
                // sample becomes the run's hole.
                float reach = centreTouches ? Mathf.Abs(rise) : Radius;
                if (reach < open.Nearest || open.Nearest == float.MaxValue) {
                    open.Nearest = reach;
                    open.HoleS = s;
                    open.HoleG = g;
                    open.HoleSide = side;
                    open.HoleHalf = half;
                }
                // A furrow point every FurrowEvery metres; LastFurrow starts at MinValue, so a
                // run's first sample gets one.
                if (s - open.LastFurrow >= FurrowEvery) {
                    open.LastFurrow = s;
                    open.Furrow.Add(centreTouches
                        ? Furrow(s, rise, ground)
                        : SideFurrow(s, side, leftTouches, rightTouches, gl, gr));
                    // The run's end surface follows its latest furrow point.
                    open.Surface1 = open.Furrow[^1].Surface;
                }
            } else if (open != null) {
                open.Open = false;               // this run's ground was left behind
            }

            // Structures are cast only while this sample or the previous one is above, or within
            // Radius + 3 m below, the ground.
            if (LeviathanTuning.Structures.Enabled && (rise >= -(Radius + 3f) || lastRise >= -(Radius + 3f)))
                Cross(s, lastAt, lastRotation, lastGround, at, pose.Rotation, ground);
            // This sample becomes the previous one for the next call.
            lastAt = at;
            lastRotation = pose.Rotation;
            lastGround = ground.y;
            lastRise = rise;
        }

        private const float SideOut = .85f;      // the side edges, in radii from the centre

        /// <summary>The ground under the body's two side edges, <see cref="SideOut"/> radii each
        /// way, and whether each one touches it.</summary>
        private void Across(Vector3 at, Vector3 side, float rise, out bool left, out bool right, out Vector3 gl, out Vector3 gr) {
            // The edges sit 0.85 R out, where the round cross-section's half-height is sqrt(1 −
            // 0.7225) R ≈ 0.53 R. For R = 4 that is 3.4 m out and ±2.1 m high.
            float sideways = SideOut * Radius;
            float half = Mathf.Sqrt(1f - SideOut * SideOut) * Radius;     // the body's half height at the edge
            // Where the centre's ground lies: 0 when the path is more than a radius above it, 2
            // when more than a radius below, 1 within.
            int touchPattern = rise > Radius ? 0 : rise < -Radius ? 2 : 1;
            left = Touches(at - side * sideways, at.y, half, touchPattern, out gl);
            right = Touches(at + side * sideways, at.y, half, touchPattern, out gr);
        }

        /// <summary>Whether the ground at p lies within the edge's height band, or on the other side
        /// of it than the centre's ground.</summary>
        private bool Touches(Vector3 p, float centreY, float half, int centre, out Vector3 ground) {
            statRaycasts++;
            // When no ground is found, ground stays p and the edge doesn't touch.
            ground = p;
            if (!LeviathanPath.GroundAt(p, out float gy)) return false;
            ground = new(p.x, gy, p.z);
            // Same bands for the edge: 0 with the ground under the edge's span, 1 within it, 2
            // over it.
            int mine = gy < centreY - half ? 0 : gy > centreY + half ? 2 : 1;
            // An edge touches when its ground is within its span, or on the other side from the
            // centre's ground, since then the surface passes between them.
            return mine == 1 || mine != centre;
        }

        /// <summary>A furrow point from the side edges only, when the ground runs under an edge but
        /// not the centre (<see cref="Across"/>).</summary>
        private FurrowPoint SideFurrow(float s, Vector3 side, bool left, bool right, Vector3 gl, Vector3 gr) => new() {
            S = s, Right = gr, Left = gl,
            OutRight = side * .9f + Vector3.up, OutLeft = -side * .9f + Vector3.up,
            HasRight = right, HasLeft = left, Surface = Surface(right ? gr : gl),
        };

        private static Vector3 Level(Vector3 v) {
            // A near-vertical input falls back to world right, so the result is always a unit flat
            // vector.
            v.y = 0;
            return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.right;
        }

        /// <summary>
        /// Above the ground the full radius; below it, half the chord where the ground cuts the
        /// circle. R = 4 and rise −2.4 give sqrt(16 − 5.76) = 3.2.
        /// </summary>
        private float Half(float rise) =>
            rise >= 0 ? Radius : Mathf.Sqrt(Mathf.Max(0f, Radius * Radius - rise * rise));

        private LeviathanDirt.Surface Surface(Vector3 g) {
            // Each surface lookup is counted as a raycast in the debris log.
            statRaycasts++;
            return LeviathanDirt.SurfaceUnder(g);
        }

        /// <summary>A furrow point on both sides of the body where the centre touches the ground.</summary>
        private FurrowPoint Furrow(float s, float rise, Vector3 g) {
            // Furrow points go a metre beyond the body's half-width at the ground, one each side,
            // both thrown out and upwards.
            float reach = Half(rise) + 1f;
            var side = Level(At(s).Rotation * Vector3.right);
            return new FurrowPoint {
                S = s, Right = g + side * reach, Left = g - side * reach,
                OutRight = side * .9f + Vector3.up, OutLeft = -side * .9f + Vector3.up,
                HasLeft = true, HasRight = true, Surface = Surface(g),
            };
        }

        // --- cutting into structures ---

        /// <summary>Debris counts of the last 10 seconds, for the log.</summary>
        private void ReportDebris() {
            // Reports every 10 s; the first call only arms the timer.
            if (Now < nextDebrisReport) return;
            bool first = nextDebrisReport == 0;
            nextDebrisReport = Now + 10f;
            if (first) return;
            int points = 0;
            foreach (var r in runs) points += r.Furrow.Count;
            LeviathanRuntime.Debug($"{Label}: debris kept along the path: {runs.Count} ground runs, {points} furrow points, {crossingsAlong.Count} structure crossings, {sprays.Count} sprays now; " +
                $"the last 10 s: {statSamples} path samples looked at ({statSideOnly} touching only with a side: grazes along a slope), {statCasts} linecasts, {statRaycasts} surface raycasts" +
                (structureHits.Count > 0 ? "; structures hit: " + string.Join(", ", structureHits.OrderByDescending(kv => kv.Value).Take(6).Select(kv => $"{kv.Key} ×{kv.Value}")) : "") +
                (LeviathanTuning.Structures.Enabled ? "" : "; \"Debris from structures\" is off"));
            // Counters restart for the next window.
            statSamples = statCasts = statRaycasts = statSideOnly = 0;
            structureHits.Clear();
            string cost = LeviathanDirt.CostReport();
            if (cost != null) LeviathanRuntime.Debug("Leviathan: " + cost);
        }

        private void NoteStructure(RaycastHit hit) {
            // Keyed by layer, tag, collider type and name, so repeats of the same collider add up.
            var key = $"{LayerMask.LayerToName(hit.collider.gameObject.layer)}/{hit.collider.tag}/{hit.collider.GetType().Name} \"{hit.collider.name}\"";
            structureHits[key] = structureHits.TryGetValue(key, out int n) ? n + 1 : 1;
        }

        /// <summary>
        /// The last level key surveyed.
        /// </summary>
        private static string surveyed = "";

        /// <summary>Logs the level's enabled colliders by layer, tag and kind, once per level.</summary>
        private static void SurveyLevel() {
            string key = LeviathanRuntime.World.SurveyKey;
            // Runs once per level key, and not before the world is ready; FindObjectsOfType
            // searches the whole scene.
            if (key == surveyed || !LeviathanRuntime.World.Ready) return;
            surveyed = key;
            int mask = StructureMask;
            var byLayer = new Dictionary<string, int>();
            var byTag = new Dictionary<string, int>();
            var byKind = new Dictionary<string, int>();
            int solid = 0, triggers = 0, concave = 0;
            var all = UnityEngine.Object.FindObjectsOfType<Collider>();
            foreach (var c in all) {
                if (!c) continue;
                if (!c.enabled) continue;
                if (c.isTrigger) { triggers++; continue; }
                solid++;
                int layer = c.gameObject.layer;
                // Each layer is named along with whether StructureMask casts against it.
                string name = LayerMask.LayerToName(layer) + " (" + ((mask & 1 << layer) != 0 ? "cast" : "NOT cast") + ")";
                byLayer[name] = byLayer.TryGetValue(name, out int a) ? a + 1 : 1;
                byTag[c.tag] = byTag.TryGetValue(c.tag, out int b) ? b + 1 : 1;
                string kind = c is MeshCollider m ? m.convex ? "MeshCollider convex" : "MeshCollider" : c.GetType().Name;
                if (c is MeshCollider { convex: false }) concave++;
                byKind[kind] = byKind.TryGetValue(kind, out int d) ? d + 1 : 1;
            }
            LeviathanRuntime.Debug($"Leviathan debris: colliders on {key}: {solid} solid enabled ({triggers} triggers skipped, as the casts do); " +
                $"by layer: {Top(byLayer)}; by tag: {Top(byTag)}; by kind: {Top(byKind)} " +
                $"({concave} non-convex mesh colliders: hit from their front only, so the casts go both ways); " +
                $"the structure casts' layers: {string.Join(", ", Enumerable.Range(0, 32).Where(i => (mask & 1 << i) != 0).Select(LayerMask.LayerToName))}");
            // The ten most frequent entries of a tally.
            static string Top(Dictionary<string, int> t) =>
                string.Join(", ", t.OrderByDescending(kv => kv.Value).Take(10).Select(kv => $"{kv.Key} {kv.Value}"));
        }

        /// <summary>Six lines along the body: the centre, the top and the sides.</summary>
        private static readonly Vector2[] CrossLines = [ // across, up: fractions of the radius
            new(0, 0), new(0, .8f), new(.8f, 0), new(-.8f, 0), new(.55f, .55f), new(-.55f, .55f)];
        /// <summary>
        /// A buffer shared by every brain for InStructure; each call reads only the first count
        /// entries it returns.
        /// </summary>
        private static readonly Collider[] overlap = new Collider[16];

        /// <summary>Casts each line of the body from the last sample to this one, both ways: a
        /// structure hit on the way is a crossing that sprays debris.</summary>
        private void Cross(float s, Vector3 b, Quaternion rb, float gb, Vector3 a, Quaternion ra, Vector3 g) {
            // Returns at once when no cross line hits a structure.
            int mask = StructureMask;
            int first = crossingsAlong.Count;
            foreach (var cl in CrossLines) {
                // Each line is offset across and up in the body's frame, at the previous sample
                // (p) and at this one (q).
                var p = b + rb * new Vector3(cl.x * Radius, cl.y * Radius, 0);
                var q = a + ra * new Vector3(cl.x * Radius, cl.y * Radius, 0);
                if (p.y < gb - 1f && q.y < g.y - 1f) continue;      // that line is underground at both ends
                // Cast both ways, because a non-convex mesh collider only reports hits on its
                // front.
                for (int side = 0; side < 2; side++) {
                    statCasts++;
                    var from = side == 0 ? p : q;
                    var to = side == 0 ? q : p;
                    if (!Physics.Linecast(from, to, out var hit, mask, QueryTriggerInteraction.Ignore)) continue;
                    if (!IsStructure(hit, out string _)) continue;
                    // The fraction of the way from p to q where the hit lies; the max guards a
                    // zero-length step.
                    float onSegment = Vector3.Distance(p, hit.point) / Mathf.Max(.01f, Vector3.Distance(p, q));
                    // The crossing is dated back to where the body met it: a hit 40% of the way
                    // along a 2.5 m step lies at s − 1.5 m. Half shrinks for off-centre lines, so
                    // x = 0.8 gives 0.2 R.
                    crossingsAlong.Add(new() {
                        S = s - DebrisStep * (1 - onSegment),          // where the body met it
                        At = hit.point, Normal = hit.normal, Surface = LeviathanDirt.SurfaceOf(hit),
                        Share = 1f,
                        Side = Level(ra * Vector3.right), Half = Radius * (1 - Mathf.Abs(cl.x)),
                    });
                    NoteStructure(hit);
                }
            }
            // The n hits of this sample share min(1, 2/n) each; four hits get 0.5, so one sample
            // never sprays more than two full crossings' worth.
            int n = crossingsAlong.Count - first;
            for (int k = first; k < crossingsAlong.Count; k++) {
                var c = crossingsAlong[k];
                c.Share = Mathf.Min(1f, 2f / n);
                crossingsAlong[k] = c;
            }
        }

        /// <summary>The layers the structure casts look at: the ground layers and the level's
        /// geometry layers.</summary>
        internal static int StructureMask {
            get {
                // Built once the world is ready and then kept. Before that it stays 0, which
                // InStructure treats as nothing to test.
                if (structureMask == 0 && LeviathanRuntime.World.Ready)
                    structureMask = LeviathanRuntime.World.GroundMask |
                        LayerMask.GetMask("Default", "Room", "Colliders", "Terrain", "MiscLevelGeometry", "Railing", "DecalStickableSurface");
                return structureMask;
            }
        }

        private static int structureMask;

        /// <summary>Anything but terrain and the moon's big ground meshes.</summary>
        private static bool StructureCollider(Collider c) {
            // Terrain never counts. Natural ground counts only when small (bounds diagonal at most
            // 150 m); everything else counts.
            if (c is TerrainCollider) return false;
            if (LeviathanPath.IsNaturalGround(c)) return !(c.bounds.size.magnitude > GroundMeshSize);
            return true;
        }

        /// <summary>Whether p is inside a structure, or (with <paramref name="full"/>) under one
        /// or over one above the natural ground; what says which.</summary>
        internal static bool InStructure(Vector3 p, float radius, bool full, out string what) {
            what = "";
            int mask = StructureMask;
            // No mask yet means no structures to find.
            if (mask == 0) return false;
            int count = Physics.OverlapSphereNonAlloc(p, radius, overlap, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) {
                if (overlap[i] != null && StructureCollider(overlap[i])) {
                    what = $"inside \"{overlap[i].name}\" ({LayerMask.LayerToName(overlap[i].gameObject.layer)}, tag {overlap[i].tag})";
                    return true;
                }
            }
            if (!full) return false;
            // A structure within 40 m straight above.
            if (Physics.Raycast(p, Vector3.up, out var above, 40f, mask, QueryTriggerInteraction.Ignore) && StructureCollider(above.collider)) {
                what = $"under \"{above.collider.name}\" ({above.distance:0} m above)";
                return true;
            }
            // The downward ray stops 0.5 m above the natural ground, so only something between p
            // and that ground counts.
            if (LeviathanPath.GroundAt(p, out float gy) && Physics.Raycast(p, Vector3.down, out var below, Mathf.Max(0f, p.y - gy - .5f), mask, QueryTriggerInteraction.Ignore) && StructureCollider(below.collider)) {
                what = $"over \"{below.collider.name}\" ({below.distance:0} m below, above the natural ground)";
                return true;
            }
            return false;
        }

        /// <summary>Whether a hit is a structure rather than the ground; why says what it was otherwise.</summary>
        private static bool IsStructure(RaycastHit hit, out string why) {
            // Three cases are ground rather than structure; anything else is a structure.
            var c = hit.collider;
            if (c is TerrainCollider) {
                why = "a terrain";
                return false;
            }
            if (LeviathanPath.IsNaturalGround(c) && c.bounds.size.magnitude > GroundMeshSize) {
                why = "the moon's ground mesh";
                return false;
            }
            // An upward-facing hit (normal.y above 0.6) within 1.5 m of the natural ground height
            // just above it is the ground's own top.
            if (hit.normal.y > .6f && LeviathanPath.GroundAt(hit.point + Vector3.up * .5f, out float gy) && Mathf.Abs(hit.point.y - gy) < 1.5f) {
                why = "the ground's top";
                return false;
            }
            why = "";
            return true;
        }

        /// <summary>This frame's sprays: the holes and furrows of the ground runs and the structure
        /// crossings along the body.</summary>
        private void Gather() {
            sprays.Clear();
            float tail = Head - Body.Length;
            // Both rates scale with the overall ParticleAmount.
            float rate = LeviathanTuning.ContinuousRate.Current * LeviathanTuning.ParticleAmount.Current;
            float furrow = LeviathanTuning.FurrowAmount.Current * LeviathanTuning.ParticleAmount.Current;
            foreach (var r in runs) {
                // Runs not under any part of the body are skipped.
                if (r.S1 < tail || r.S0 > Head) continue;
                // A closed run no longer than three radii is a single dip: it gets one hole at its
                // nearest point, until that point passes the tail.
                if (!r.Open && r.S1 - r.S0 <= 3f * Radius) {
                    if (r.HoleS >= tail) sprays.Add(Hole(r.HoleG, .8f, rate, r.Surface0, r.HoleSide, r.HoleHalf));
                    continue;
                }
                // A longer or still open run gets a hole at its latest ground point and, while the
                // body still covers it, one at its entry.
                sprays.Add(Hole(r.G1, .6f, rate, r.Surface1, r.Side1, r.Half1));
                if (r.S0 >= tail) sprays.Add(Hole(r.G0, .6f, rate, r.Surface0, r.Side0, r.Half0));
                if (furrow <= 0f) continue;
                // end is the run's front, capped at the head.
                float end = Mathf.Min(r.S1, Head);
                foreach (var f in r.Furrow) {
                    if (f.S < tail || f.S > Head) continue;
                    bool bow = end - f.S < BowLength;       // the stretch right behind the front throws more
                    // Inside the bow stretch the amount is BowBoost (2.5) times the base, thrown a
                    // little faster.
                    float amount = furrow * (bow ? BowBoost : 1f);
                    float speed = bow ? .8f : .6f;
                    if (f.HasRight)
                        sprays.Add(new LeviathanDirt.Spray {
                            At = f.Right, Normal = f.OutRight, Spread = 2f, Clods = FurrowClods * amount, Clouds = FurrowClouds * amount,
                            Trail = FurrowTrail, Speed = speed, Cone = 20f, Surface = f.Surface, Edge = true, Side = Level(f.OutRight),
                        });
                    if (f.HasLeft)
                        sprays.Add(new LeviathanDirt.Spray {
                            At = f.Left, Normal = f.OutLeft, Spread = 2f, Clods = FurrowClods * amount, Clouds = FurrowClouds * amount,
                            Trail = FurrowTrail, Speed = speed, Cone = 20f, Surface = f.Surface, Edge = true, Side = Level(f.OutLeft),
                        });
                }
            }
            if (!LeviathanTuning.Structures.Enabled) return;
            // With structures on, each crossing still under the body sprays, scaled by its Share.
            foreach (var c in crossingsAlong) {
                if (c.S < tail || c.S > Head) continue;
                sprays.Add(new LeviathanDirt.Spray {
                    At = c.At, Normal = c.Normal, Spread = .5f * Radius, Clods = rate * c.Share, Clouds = rate * .2f * c.Share,
                    Trail = CrossingTrail * c.Share, Speed = .5f, Cone = 40f, Surface = c.Surface, Side = c.Side, Half = c.Half,
                });
            }
        }

        /// <summary>
        /// Sprays straight up, spread over a share of the radius, with the DirtAngle cone.
        /// </summary>
        private LeviathanDirt.Spray Hole(Vector3 g, float spread, float rate, LeviathanDirt.Surface surface, Vector3 side, float half) => new() {
            At = g, Normal = Vector3.up, Spread = spread * Radius, Clods = rate, Clouds = rate * .15f, Trail = HoleTrail,
            Speed = .5f, Cone = LeviathanTuning.DirtAngle.Current, Surface = surface, Side = side, Half = half,
        };

        /// <summary>The places along the body where it meets the ground or a structure.</summary>
        internal void Crossings(List<(Vector3 At, bool Structure)> into) {
            // Chooses the same points Gather turns into holes, so the list matches the sprays.
            into.Clear();
            float tail = Head - Body.Length;
            foreach (var r in runs) {
                if (r.S1 < tail || r.S0 > Head) continue;
                if (!r.Open && r.S1 - r.S0 <= 3f * Radius) into.Add((r.HoleG, false));
                else { into.Add((r.G1, false)); if (r.S0 >= tail) into.Add((r.G0, false)); }
            }
            foreach (var c in crossingsAlong) if (c.S >= tail && c.S <= Head) into.Add((c.At, true));
        }

        // --- quicksand under the body ---

        internal int QuickMade { get; private set; }
        /// <summary>
        /// QuickPatches counts single patches. QuickSkipped counts pieces refused as overlapping or
        /// not sinkable.
        /// </summary>
        internal int QuickPatches { get; private set; }
        internal int QuickSkipped { get; private set; }

        /// <summary>Lays quicksand where the body runs along the ground, every
        /// <see cref="QuickStep"/> metres behind the head: strips along runs long enough for them,
        /// a single patch for short ones. Host only.</summary>
        private void QuicksandAlong() {
            // With quicksand off, missing, or on a non-host, the run is cleared so it starts fresh
            // later.
            if (!LeviathanTuning.QuicksandOn.Enabled || LeviathanRuntime.Quicksand == null || !LeviathanRuntime.World.IsHost) {
                quickTo = float.NaN;
                quickRun.Clear();
                return;
            }
            // Restarts at the head when unset, or when outside the body's span.
            if (float.IsNaN(quickTo) || quickTo < Head - Body.Length || quickTo > Head) {
                quickTo = Head;
                quickRun.Clear();
            }
            while (quickTo + QuickStep <= Head) {
                quickTo += QuickStep;
                float rise = Rise(quickTo, out var ground);
                // A sample touches when the path is within a radius of the ground.
                if (Mathf.Abs(rise) < Radius) {
                    var side = Level(At(quickTo).Rotation * Vector3.right);
                    // The width is the body's width at the ground times QuicksandWidth, at least 3
                    // m; R 4, rise 0 and width 1 give 8 m.
                    float width = Mathf.Max(QuickMinWidth, 2f * Half(rise) * LeviathanTuning.QuicksandWidth.Current);
                    // A fresh run resets strip mode and the piece cursor.
                    if (quickRun.Count == 0) { quickStrip = false; quickNext = 0; }
                    quickRun.Add(new() { S = quickTo, Ground = ground, Side = side, Width = width });
                    // Strips begin once the run spans 3 R × QuicksandWidth flat (12 m for R 4,
                    // width 1); before that the run may still end as one patch.
                    if (!quickStrip && Vector2.Distance(new(quickRun[0].Ground.x, quickRun[0].Ground.z), new(ground.x, ground.z)) >= 3 * Radius * LeviathanTuning.QuicksandWidth.Current)
                        quickStrip = true;      // the run is long enough now: strips start
                    if (quickStrip) StripPieces(last: false);
                } else if (quickRun.Count > 0) {
                    if (quickStrip) StripPieces(last: true);
                    else HolePatch();
                    quickRun.Clear();
                }
            }
        }

        /// <summary>Lays the open run's strips, each at least QuicksandPiece metres long; the run's
        /// last, shorter one only once the run is over.</summary>
        private void StripPieces(bool last) {
            // Each piece runs from the cursor to the first sample at least pieceLength further
            // along. With 2 m samples and a 6 m piece, each spans three steps.
            float pieceLength = LeviathanTuning.QuicksandPiece.Current;
            while (quickNext < quickRun.Count - 1) {
                int to = quickNext + 1;
                while (to < quickRun.Count - 1 && quickRun[to].S - quickRun[quickNext].S < pieceLength) to++;
                // Too short, and the run not over: waits for more samples.
                if (quickRun[to].S - quickRun[quickNext].S < pieceLength && !last) break;
                var a = quickRun[quickNext];
                var b = quickRun[to];
                Piece(new() {
                    From = a.Ground, To = b.Ground, FromSide = a.Side, ToSide = b.Side,
                    FromWidth = a.Width, ToWidth = b.Width,
                });
                quickNext = to;
            }
            // Once more than 64 samples are used up they are dropped and the cursor restarts,
            // which keeps a long run's list short.
            if (quickNext > 64) {
                quickRun.RemoveRange(0, quickNext);
                quickNext = 0;
            }
        }

        /// <summary>A short run gets one patch at its middle, as wide as its widest sample.</summary>
        private void HolePatch() {
            // The patch sits at the average ground point of the run's samples.
            var middle = Vector3.zero;
            float width = 0;
            foreach (var s in quickRun) {
                middle += s.Ground;
                width = Mathf.Max(width, s.Width);
            }
            middle /= quickRun.Count;
            // Re-grounded from 20 m up, since the average of points on uneven ground can float or
            // sink.
            if (LeviathanPath.GroundAt(middle + Vector3.up * 20f, out float gy)) middle.y = gy;
            if (Piece(new() { From = middle, To = middle, FromWidth = width, ToWidth = width, Patch = true }))
                QuickPatches++;
        }

        /// <summary>Checks, times and adds one piece, queuing it for the other players; true when
        /// it was added.</summary>
        private bool Piece(QuicksandPiece piece) {
            // The variant counter wraps at 256.
            piece.Variant = quickVariant++;
            // A refused piece is counted, and its reason kept for the dump.
            if (LeviathanQuicksand.Overlaps(in piece)) { QuickSkipped++; QuickLastSkip = "already quicksand there"; return false; }
            if (!LeviathanQuicksand.Sinkable(piece.Middle, out var groundColour, out string why)) {
                QuickSkipped++; QuickLastSkip = why; return false;
            }
            // Life is uniform between min (at least 1 s) and max (raised to min if lower), rolled
            // from quickRng.
            float min = Mathf.Max(1f, LeviathanTuning.QuicksandLifeMin.Current), max = Mathf.Max(min, LeviathanTuning.QuicksandLifeMax.Current);
            piece.Born = Now;
            piece.Life = min + (max - min) * (float)quickRng.NextDouble();
            piece.Ground = groundColour;
            // When Add refuses the piece, nothing is counted.
            if (!LeviathanQuicksand.Add(piece)) return false;
            // Queued only while online; HostSync sends the queue.
            if (LeviathanSync.Online) quickOut.Add((piece, 0));
            QuickMade++;
            return true;
        }

        internal string QuickLastSkip { get; private set; } = "";

        /// <summary>
        /// The path distance quicksand has been laid up to; NaN restarts at the head.
        /// </summary>
        private float quickTo = float.NaN;
        private readonly List<QuickSample> quickRun = [];
        private System.Random quickRng = new(1);
        /// <summary>
        /// Pieces waiting to be sent to the other players.
        /// </summary>
        private readonly List<(QuicksandPiece Piece, float At)> quickOut = [];
        /// <summary>
        /// quickStrip: whether the current run has turned into strips. quickNext: the index of the
        /// first sample not yet covered by a piece.
        /// </summary>
        private bool quickStrip;
        private int quickNext;
        private byte quickVariant;

        private struct QuickSample { public float S; public float Width; public Vector3 Ground; public Vector3 Side; }

        // --- turn limits ---

        /// <summary>Instrumentation only: the followed path's turns under the limit, checked every
        /// <see cref="WatchStep"/> metres as the head passes.</summary>
        private void WatchTurns() {
            if (segments.Count == 0) return;
            // The first call only seeds the two trailing points.
            if (float.IsNaN(watchedTo)) {
                watchedTo = Mathf.Floor(Head / WatchStep) * WatchStep;
                watchA = At(watchedTo - WatchStep).Position;
                watchB = At(watchedTo).Position;
                return;
            }
            // After a jump of more than a body length, the watch skips forward to the tail.
            if (Head - watchedTo > Body.Length)
                watchedTo = Mathf.Floor((Head - Body.Length) / WatchStep) * WatchStep;
            while (watchedTo + WatchStep <= Head) {
                float s = watchedTo;
                var c = At(s + WatchStep).Position;
                var (sway, climb) = LeviathanPath.TurnRadii(watchA, watchB, c);
                var seg = SegmentAt(s + WatchStep);
                // The limit is the stricter of the two segments' planned limits, so a join is
                // judged by the tighter side.
                float limit = Mathf.Min(LimitAt(s), LimitAt(s + WatchStep));
                // Reports the tighter of the sideways and up/down turns.
                bool sideways = sway <= climb;
                float radius = Mathf.Min(sway, climb);
                // A stretch of tight samples keeps its tightest one; the first sample back within
                // the limit closes the stretch and logs it.
                if (radius < limit - WatchSlack) {
                    if (tightRun == null || radius < tightRun.Radius)
                        tightRun = new() {
                            At = watchB, Radius = radius, Limit = limit, Time = Now,
                            Sideways = sideways, What = WhatAt(s, seg),
                        };
                } else if (tightRun != null) EndTightRun();
                watchA = watchB;
                watchB = c;
                watchedTo += WatchStep;
            }
        }

        /// <summary>
        /// The latest TightKept tight turns; TightTurnCount counts them all.
        /// </summary>
        internal readonly List<TightTurn> TightTurns = [];
        internal int TightTurnCount { get; private set; }
        private TightTurn tightRun;
        private float watchedTo = float.NaN;
        private Vector3 watchA;
        private Vector3 watchB;

        /// <summary>
        /// A joined copy of the current plan's path, rebuilt only when the plan object changes.
        /// </summary>
        private AttackPlan previewOf;
        private LeviathanPath preview;
        private float previewDive;

        /// <summary>The current plan's path as it joins the followed path, and where on it the dive
        /// point lies; null without a plan.</summary>
        internal LeviathanPath PlannedPath(out float diveAt) {
            var plan = Plan;
            diveAt = 0f;
            if (plan == null || plan.Path == null || segments.Count == 0) return null;
            // Rebuilt only for a new plan object.
            if (!ReferenceEquals(previewOf, plan)) {
                previewOf = plan;
                preview = plan.Path.Copy();
                float limit = LeviathanTuning.MinTurnAttack.Current * Headroom;
                var boundary = At(plan.Offset).Position;
                // Joined the way PutOn would join it, with the attack limit, so it shows the path
                // the head would follow.
                preview.Join(boundary, boundary - At(plan.Offset - 2f).Position, limit, limit, LeviathanTuning.JoinBlend.Current);
                // Map carries DiveAt over to the joined copy's distances.
                previewDive = preview.Map(plan.DiveAt);
            }
            diveAt = previewDive;
            return preview;
        }

        /// <summary>The turn limit the segment at s was planned with.</summary>
        internal float LimitAt(float s) {
            // Before any segment exists, or for a segment without a stored limit, the current
            // state's limit applies.
            if (segments.Count == 0) return TurnLimit;
            var seg = SegmentAt(s);
            return seg.Limit > 0f ? seg.Limit : TurnLimit;
        }

        private void EndTightRun() {
            var run = tightRun;
            tightRun = null;
            TightTurnCount++;
            TightTurns.Add(run);
            if (TightTurns.Count > TightKept) TightTurns.RemoveAt(0);
            LeviathanRuntime.Debug($"{Label}: tight turn: {run.Radius:0} m {(run.Sideways ? "sideways" : "up/down")} at {Flat(run.At)} ({run.At.y:0} m up), under the {run.Limit:0} m limit; {run.What}");
        }

        private string WhatAt(float s, Segment seg) {
            // The phase comes from the distance into the plan: the warning, rising to break out,
            // the run or arc, a 60 m dive, then deep running.
            float into = s - seg.Offset;
            string phase = "";
            if (seg.Attack != null) {
                var plan = seg.Attack;
                float p = s - plan.Offset;
                phase = p < plan.WarnUntil ? ", the warning"
                    : p < plan.BreakOut ? ", rising to break out"
                    : p < plan.DiveAt ? plan.Kind == AttackKind.Charge ? ", the run" : ", the arc"
                    : p < plan.DiveAt + 60f ? ", the dive"
                    : ", the deep run after the dive";
                phase = " (" + LeviathanAttack.Name(plan.Kind) + phase + ")";
            }
            string join = "";
            // Near its start, the segment is described by its join and by what it joined from.
            if (into < LeviathanTuning.JoinBlend.Current + 10f) {
                var before = SegmentAt(seg.Offset - .5f);
                join = !ReferenceEquals(before, seg)
                    ? $", at its join from segment {before.Number} ({before.Cause}{(before.Attack != null ? ": " + LeviathanAttack.Name(before.Attack.Kind) : "")})"
                    : ", at its join";
            }
            return $"{State}, segment {seg.Number}: {seg.Cause}{phase}, {into:0} m in{join}";
        }

        // --- keeping clear of players while roaming ---

        private void AvoidPlayers() {
            // Checks four times a second.
            if (Now < nextAvoidCheck) return;
            nextAvoidCheck = Now + .25f;
            // Reset, so the reading reflects this check only.
            RoamClearance = float.MaxValue;
            RoamClearanceWho = "";
            Obstacles();
            if (obstacles.Count == 0) return;
            float want = LeviathanTuning.RoamClearance.Current;
            var hit = InTheWay(want);
            if (hit is null) return;
            var (s, _, who, dist) = hit.Value;
            float ahead = s - Head;
            // With the problem far enough ahead and no steer in the last 1.5 s, the path is cut
            // PathLeadMetres ahead and rebuilt with every outside player passed as a point to
            // avoid; the new path is then checked again.
            if (ahead >= SteerFrom && Now - lastSteer > 1.5f) {
                lastSteer = Now;
                float cut = Head + PathLeadMetres;
                var avoid = new List<Vector3>();
                foreach (var o in obstacles) avoid.Add(o.At);
                ReplaceFrom(cut, "steering round " + who, false, (start, heading) => {
                    NewSegment(start, heading, AvoidLead, cut, "steering round " + who, avoid: avoid);
                    // null: NewSegment has already placed the segment.
                    return null;
                });
                LeviathanRuntime.Debug($"{Label}: roaming: steers round {who}, {dist:0.0} m from its body on the path {ahead:0} m ahead (keeps {want:0} m)");
                hit = InTheWay(want);
                if (hit is null) return;
                (s, _, who, dist) = hit.Value;
                ahead = s - Head;
                LeviathanRuntime.Debug($"{Label}: roaming: the new path still passes {dist:0.0} m from {who}, {ahead:0} m ahead");
            }
            // When the problem is too close to steer round, or the new path still passes too
            // close, the path dips under at s.
            Dive(s, who, ahead);
        }

        private void Obstacles() {
            // Players in the ship room count here, unlike in PickRelocation.
            obstacles.Clear();
            foreach (var p in LeviathanRuntime.World.Players)
                if (p.Controlled && !p.Dead && !p.InsideFactory)
                    obstacles.Add((p.Position, p.Name));
        }

        /// <summary>The nearest point on the path ahead that comes within <paramref name="clearance"/>
        /// metres of a player's body (from the feet up to standing height); also records the
        /// closest approach.</summary>
        private (float S, Vector3 At, string Who, float Dist)? InTheWay(float clearance) {
            (float S, Vector3 At, string Who, float Dist)? best = null;
            // Samples 0–248 m ahead every 4 m (63 samples). A player is a vertical line from the
            // feet up to StandingHeight, and the gap is the distance to its closest point minus
            // Radius. With the centre 5 m up, 1 m aside, a 2 m standing height and R 4: sqrt(1 +
            // 9) − 4 ≈ −0.84, inside the body.
            float standing = LeviathanTuning.StandingHeight.Current;
            for (float ds = 0; ds <= AvoidAhead; ds += 4f) {
                float s = Head + ds;
                var centre = At(s).Position;
                foreach (var (pos, who) in obstacles) {
                    var body = new Vector3(pos.x, Mathf.Clamp(centre.y, pos.y, pos.y + standing), pos.z);
                    float dist = Vector3.Distance(centre, body) - Radius;
                    // The overall closest gap is kept for display.
                    if (dist < RoamClearance) { RoamClearance = dist; RoamClearanceWho = who; }
                    // Since ds grows, the first sample under the clearance is the nearest point
                    // along the path.
                    if (best is null && dist < clearance) best = (s, pos, who, dist);
                }
            }
            return best;
        }

        private void Dive(float s, string name, float ahead) {
            // The target depth is the radius, the clearance and 6 m more. The dip must not start
            // before PathLeadMetres ahead of the head.
            var seg = SegmentAt(s);
            float limit = LeviathanTuning.MinTurn.Current;
            float want = Radius + LeviathanTuning.RoamClearance.Current + 6f;
            float eased = seg.Path.Dip(s - seg.Offset, want, Radius + LeviathanTuning.RoamClearance.Current + 1f, limit, Head - seg.Offset + PathLeadMetres, out float fullyDeep, out float tightest);
            if (eased < 0) return;
            // The same segment is sent again under its number, so followers replace their copy.
            if (taken) LeviathanSync.Segment(this, seg.Number, seg.Offset, seg.Cause, seg.Path, null);
            LeviathanRuntime.Debug($"{Label}: roaming: dives under {name}, {ahead:0} m ahead ({(ahead >= SteerFrom ? "the new path still passed too close" : "too close to steer round")}; eased over {eased:0} m, tightest turn in it {(tightest < 10000f ? $"{tightest:0} m" : "none")}" + (fullyDeep > .5f ? $"; fully deep only {fullyDeep:0} m late (no room to dive sooner within the turn limit; roaming never kills)" : "") + ")");
        }

        // --- reaching the players ---

        internal float HeadReach => Mathf.Min(LeviathanTuning.HeadReach.Current, Body.Length);

        /// <summary>The contact tests, once a frame: a player or an enemy within reach of the head
        /// part of the body is killed, one within reach of the rest is hit and pushed. A follower
        /// asks the host to confirm its local player's kill and tests no enemies.</summary>
        private void Contact() {
            contactParts.Clear();
            // Parts every 4 m down the body, skipping those whose top is no more than 0.2 m above
            // the ground.
            for (float k = 0; k <= Body.Length; k += 4f) {
                if (Rise(Head - k, out _) + Radius <= .2f) continue;
                var pose = At(Head - k);
                contactParts.Add(new() { At = pose.Position, Forward = pose.Rotation * Vector3.forward, Behind = k });
            }
            if (contactParts.Count == 0) return; // straight underground

            // While warning or attacking the log names the attack; otherwise it names the state.
            bool attacking = State is WormState.Warning or WormState.Attacking;
            string phase = attacking && Chosen.HasValue ? LeviathanAttack.Name(Chosen.Value) : State.ToString();
            // Contact reach is the body radius plus KillReach.
            float reach = Radius + LeviathanTuning.KillReach.Current;
            var local = LeviathanRuntime.World.LocalPlayer;
            if (local is not null && local.Controlled && !local.Dead && !local.InsideFactory) {
                var (near, dist, part) = Nearest(local.Position, LeviathanTuning.StandingHeight.Current);
                // A head part within reach kills. Otherwise a body part within reach hits and
                // pushes; each has its own per-target cooldown.
                if (near < reach) {
                    if (KillReady(local)) {
                        // A follower can't kill on its own; it asks the host, and KillAnswer
                        // finishes the kill.
                        if (Follower) {
                            Say($"{local.Name} touched its head here ({phase}); asking the host");
                            LeviathanSync.Ask(this, local);
                        } else {
                            Say($"{local.Name} touched its head, killing them ({phase})");
                            Ate();
                            Host.KillPlayer(local);
                        }
                    }
                } else if (dist < reach && BodyHitReady(local)) {
                    int hurt = Mathf.RoundToInt(LeviathanTuning.BodyHitDamage.Current);
                    var push = Push(part, local.Position);
                    Say($"{local.Name} hit by its body: {hurt} damage, pushed at {push.magnitude:0.0} m/s ({phase}, {part.Behind:0} m behind the head)");
                    Host.HitPlayer(local, hurt, push);
                }
            }
            // Enemies are tested on the host only, as 2 m tall and with half a metre more reach.
            if (Follower) return;
            foreach (var other in Host.OutsideEnemies()) {
                var (near, dist, part) = Nearest(other.Position, 2f);
                if (near < reach + .5f) {
                    if (KillReady(other.Key)) {
                        Say($"{other.Name} touched its head, killing it ({phase})");
                        other.Kill();
                    }
                } else if (dist < reach + .5f && BodyHitReady(other.Key)) {
                    var push = Push(part, other.Position);
                    int hurt = Mathf.RoundToInt(LeviathanTuning.BodyHitEnemies.Current);
                    Say($"{other.Name} hit by its body: {hurt} hit, pushed at {push.magnitude:0.0} m/s ({phase})");
                    other.Hit(hurt, push, LeviathanTuning.PushEnemies.Enabled);
                }
            }
        }

        private void Say(string text) {
            LastContact = text;
            LeviathanRuntime.Debug($"{Label}: {text}");
        }

        /// <summary>The nearest distance to the parts within <see cref="HeadReach"/> of the head,
        /// and the nearest of the parts behind them with that part; the body stands from the feet
        /// up to <paramref name="height"/>.</summary>
        private (float Any, float Body, Part Part) Nearest(Vector3 feet, float height) {
            // nearest starts at the first part, so a valid Part is returned even when every part
            // is within HeadReach; Body then stays MaxValue.
            float any = float.MaxValue, body = float.MaxValue;
            var nearest = contactParts[0];
            float behind = HeadReach;
            foreach (var part in contactParts) {
                var p = new Vector3(feet.x, Mathf.Clamp(part.At.y, feet.y, feet.y + height), feet.z);
                float d = (part.At - p).magnitude;
                // Parts within HeadReach count only towards Any, even when closer than every body
                // part.
                if (part.Behind <= behind) { any = Mathf.Min(any, d); continue; }
                if (d < body) { body = d; nearest = part; }
            }
            return (any, body, nearest);
        }

        /// <summary>The push off the player's centre, from the part's axis outwards with its speed forwards.</summary>
        private Vector3 Push(Part part, Vector3 at) {
            var outward = at - part.At;
            // The component along the body's axis is removed, then the result flattened.
            outward -= Vector3.Dot(outward, part.Forward) * part.Forward;
            outward.y = 0;
            if (outward.sqrMagnitude < 1e-4f) {      // straight down its own axis: any side will do
                outward = Vector3.Cross(Vector3.up, part.Forward);
                outward.y = 0;
            }
            // Outward push at BodyPushStrength, plus forward push of speed times PushInertia: at
            // 20 m/s with inertia 0.5 that adds 10 m/s along the body.
            var push = outward.normalized * LeviathanTuning.BodyPushStrength.Current + part.Forward * (Speed * LeviathanTuning.PushInertia.Current);
            // The outward part is flat, so any lift comes from a rising body; it is clamped to
            // 0..PushUpMax and never pushes down.
            push.y = Mathf.Clamp(push.y, 0, LeviathanTuning.PushUpMax.Current);
            return push;
        }

        private bool BodyHitReady(object who) {
            // A true return records the hit, starting the cooldown for that target.
            if (lastBodyHit.TryGetValue(who, out float at) && Now - at < LeviathanTuning.BodyHitCooldown.Current) return false;
            lastBodyHit[who] = Now;
            return true;
        }

        /// <summary>
        /// The last kill attempt time per player object or enemy key.
        /// </summary>
        private readonly Dictionary<object, float> lastKill = new();

        private bool KillReady(object who) {
            // One kill attempt per target per second, which also keeps a follower from asking the
            // host every frame.
            if (lastKill.TryGetValue(who, out float at) && Now - at < 1f) return false;
            lastKill[who] = Now;
            return true;
        }

        // --- following as a clone ---

        internal bool Follower { get; private set; }
        /// <summary>
        /// A follower reads its time from Net; without it, Now is used.
        /// </summary>
        internal ILeviathanNet Net { get; private set; }
        internal float PrepLength => prepLength;
        /// <summary>
        /// FollowGap is the last gap to the host's head; Snaps counts the jumps.
        /// </summary>
        internal float FollowGap { get; private set; }
        internal int Snaps { get; private set; }

        /// <summary>
        /// True once the worm has been announced on the host; a follower never sets it.
        /// </summary>
        private bool taken;
        private float nextHeadSync;
        /// <summary>
        /// Cues gathered until the next SendState carries them.
        /// </summary>
        private LeviathanSync.Cue pendingCue;
        /// <summary>
        /// The Now of the last packet from the host, for the Silence check.
        /// </summary>
        private float lastHeard;
        /// <summary>
        /// The host's head samples: network time, head, speed arriving at the sample, speed leaving
        /// it.
        /// </summary>
        private readonly List<(double Time, float Head, float In, float Out)> heads = [];

        /// <summary>Sends the whole current path to one peer (or everyone), returning how many path
        /// segments were sent.</summary>
        internal int SendEverything(ulong? to) {
            // Sent in order: the take, every segment oldest first, the state with no cue, then the
            // head. A null to sends to everyone; an id sends to that peer only.
            LeviathanSync.Take(this, to);
            foreach (var seg in segments)
                LeviathanSync.Segment(this, seg.Number, seg.Offset, seg.Cause, seg.Path, to);
            LeviathanSync.State(this, LeviathanSync.Cue.None, to);
            LeviathanSync.Head(this, to, null);
            return segments.Count;
        }

        private void HostSync() {
            // Quicksand pieces are flushed every frame. Head packets go every 0.2 s while hunting
            // and every 1 s while roaming.
            if (quickOut.Count > 0) { LeviathanSync.Quicksand(quickOut, null); quickOut.Clear(); }
            if (!LeviathanSync.Online || Now < nextHeadSync) return;
            nextHeadSync = Now + (Hunting ? .2f : 1f);
            LeviathanSync.Head(this, null, null);
        }

        private void SendState() {
            if (!taken) return;     // the take packet carries the whole starting state itself
            // Any pending cue goes out with this state and is then cleared.
            LeviathanSync.State(this, pendingCue, null);
            pendingCue = LeviathanSync.Cue.None;
            // The head goes with the new state's speed, so followers move at it straight away; the
            // periodic head timer restarts.
            LeviathanSync.Head(this, null, CurrentSpeed());
            nextHeadSync = Now + (Hunting ? .2f : 1f);
        }

        /// <summary>Whether a client's kill report holds on the host: its view of the head may lag
        /// the host's by a little, and the host's head at that point had to be within reach of
        /// the player's feet.</summary>
        internal bool ConfirmKill(Vector3 feet, float clientHead, out string why) {
            // A positive drift means the client saw the worm behind the host.
            float drift = Head - clientHead;
            // The allowed lag at 20 m/s: 20 × 0.75 + 10 = 25 m.
            float slack = Mathf.Max(Speed, 10f) * KillLag + 10f;
            // A client head more than 5 m ahead of the host's is refused.
            if (drift < -5f) {
                why = $"its head there was {-drift:0} m ahead of the host's";
                return false;
            }
            if (drift > slack) {
                why = $"its view of the worm was {drift:0} m behind the host's (at most {slack:0} m)";
                return false;
            }
            // The reach is widened by KillTolerance.
            float reach = Radius + LeviathanTuning.KillReach.Current + KillTolerance;
            float standing = LeviathanTuning.StandingHeight.Current;
            float best = float.MaxValue;
            // The host's path is sampled every 2 m back over HeadReach from the client's head,
            // skipping underground points, and measured to the player's feet-to-standing line.
            for (float behind = 0; behind <= HeadReach; behind += 2f) {
                float s = clientHead - behind;
                if (Rise(s, out _) + Radius <= .2f) continue;
                var centre = At(s).Position;
                var p = new Vector3(feet.x, Mathf.Clamp(centre.y, feet.y, feet.y + standing), feet.z);
                best = Mathf.Min(best, (centre - p).magnitude);
            }
            why = best <= reach ? $"on the host its head was {best:0.0} m from them there"
                : best < float.MaxValue ? $"on the host its head was {best:0.0} m from them there (reach {reach:0.0} m)"
                : "on the host its head was under the ground there";
            return best <= reach;
        }

        /// <summary>Runs the host's worm as a clone from its take packet; null if the pieces
        /// can't come back (then the client just keeps its own vanilla roll).</summary>
        internal static LeviathanBrain Follow(IWormHost host, LeviathanSync.TakeData take) {
            // A follower needs a root object to attach to.
            var root = host.Parts.Exists ? host.Parts.Root : null;
            if (root == null) { LeviathanRuntime.Warning(take.Label + ": can't follow the host's worm here: it has no object"); return null; }
            var brain = root.AddComponent<LeviathanBrain>();
            // A failed start hands back quietly (null reason) and leaves vanilla running.
            if (!brain.InitFollower(host, take, out string why)) {
                brain.HandBack(null);
                LeviathanRuntime.Warning($"{take.Label}: can't follow the host's worm here ({why}); it stays vanilla on this machine");
                return null;
            }
            return brain;
        }

        private bool InitFollower(IWormHost host, LeviathanSync.TakeData take, out string why) {
            // Mirrors Init without the territory search or any path: territory, head and speed
            // come from the take, and segments arrive separately.
            Host = host;
            Label = take.Label;
            Follower = true;
            Net = LeviathanRuntime.Net;
            rng = new(UnityEngine.Random.Range(0, int.MaxValue));
            BodyFactor = take.Factor;
            LeviathanBody body = LeviathanBody.ForWorm(host, take.Factor, out why, out smoothJob);
            if (body == null) return false;
            Body = body;
            Radius = body.ContactScale * BodyRadius;
            sounds = new(Parts);
            sounds.Gate = SoundOnce;
            Zones = LeviathanZones.Current();
            Territory = take.Territory;
            TerritoryRadius = take.Radius;
            host.HideVanilla();
            Head = take.Head;
            // The first head sample, with both speeds the take's speed.
            heads.Add((take.Time, take.Head, take.Speed, take.Speed));
            Speed = take.Speed;
            // The silence timer starts now.
            lastHeard = Now;
            StateSince = Now;
            All.Add(this);
            why = "";
            LeviathanRuntime.Debug($"{Label}: following the host's worm (body {take.Factor:0.##}×, {body.Middles + 2} pieces, ~{body.Length:0} m{(body.Look != "vanilla" ? ", the " + body.Look + "'s own look" : "")}, bending {body.Bending})");
            return true;
        }

        internal void ReceiveSegment(LeviathanPath path, int number, float offset, string cause) {
            lastHeard = Now;
            // Copied for the blend, before the list changes.
            var from = new List<Segment>(segments);
            var oldHead = segments.Count > 0 ? At(Head).Position : Vector3.zero;
            int existing = segments.FindIndex(x => x.Number == number);
            // The limit isn't sent, so the roaming limit is assumed.
            var made = new Segment { Path = path, Offset = offset, Number = number, Cause = cause, Limit = LeviathanTuning.MinTurn.Current };
            // A number already held (one resent after a dive, say) is replaced in place, keeping
            // its attached plan.
            if (existing >= 0) { made.Attack = segments[existing].Attack; segments[existing] = made; }
            else {
                int prev = segments.Count > 0 ? segments[^1].Number : number - 1;
                // A new number drops the segments at or after its offset, as the host did, then
                // re-sorts.
                segments.RemoveAll(x => x.Offset >= offset);
                segments.Add(made);
                segments.Sort((a, b) => a.Offset.CompareTo(b.Offset));
                // A skipped number means the host replaced the segments between before sending
                // them.
                if (number > prev + 1)
                    LeviathanRuntime.Debug($"{Label}: segment {number} came after {prev} (the ones between were replaced on the host before they came)");
            }
            segmentNumber = Mathf.Max(segmentNumber, number);
            // The blend runs only when the shown head position moved by more than 2 cm.
            if (from.Count > 0 && Vector3.Distance(oldHead, At(Head).Position) > .02f) {
                blendOld = from;
                blendStart = Now;
                LeviathanRuntime.Debug($"{Label}: segment {number} changed the path where it shows the worm; easing onto it over {BlendTime:0.0} s");
            }
            LeviathanRuntime.Debug($"{Label}: segment {number} from the host at s {offset:0} m ({cause}, {path.Length:0} m)");
        }

        internal void ReceiveHead(float head, float speedIn, float speedOut, double time) {
            lastHeard = Now;
            // A sample time earlier than the last one means a new session, so old samples go.
            if (heads.Count > 0 && time < heads[^1].Time) heads.Clear();    // session restarted
            heads.Add((time, head, speedIn, speedOut));
            while (heads.Count > 2 && heads[1].Time < time - 5) heads.RemoveAt(0);
        }

        internal void ReceiveState(LeviathanSync.StateData received) {
            lastHeard = Now;
            var before = State;
            // The target is found by slot; a negative slot means no target.
            var target = received.TargetSlot >= 0
                ? LeviathanRuntime.World.Players.FirstOrDefault(p => p.Slot == received.TargetSlot) : null;
            Target = target != null ? new HuntTarget(target) : null;
            Chosen = received.Chosen;
            var plan = received.Plan;
            if (plan != null) {
                // the path rode with the segment packet (sent first): the dive and sound code
                // read the plan's own shape
                var seg = segments.LastOrDefault(x => Mathf.Abs(x.Offset - plan.Offset) < .01f);
                if (seg != null) { plan.Path = seg.Path; seg.Attack = plan; }
            }
            Plan = plan;
            Territory = received.Territory;
            TerritoryRadius = received.TerritoryRadius;
            Relocating = received.Relocating;
            // Times arrive as time left and are turned into local Now times.
            CooldownUntil = Now + received.CooldownLeft;
            EmergeDelay = received.EmergeDelay;
            prepLength = received.PrepLength;
            StateUntil = Now + received.Left;
            // The states seen, for the dump.
            StatesReceived.Add(received.State);
            // State cues run only on a change.
            if (received.State != before) {
                State = received.State;
                StateSince = Now;
                Changed(before, received.State, received.Cues);
                Host.StateChanged(received.State == WormState.Warning, received.State != WormState.Roaming);
                LeviathanRuntime.Debug($"{Label}: {before} -> {received.State} (from the host{(Plan != null ? "; " + LeviathanAttack.Name(Plan.Kind) : "")}{(Target != null ? " at " + Target.Name : "")})");
            }
            // The emerge cue can come without a state change.
            if ((received.Cues & LeviathanSync.Cue.Emerge) != 0 && Plan != null) {
                EmergeWarnedAt = Now;
                sounds.EmergeWarning(Plan.Target);
            }
        }

        private void Changed(WormState from, WormState to, LeviathanSync.Cue cues) {
            // Leaving Preparing for anything but Warning stops the prep sound.
            if (from == WormState.Preparing && to != WormState.Warning) sounds.StopPrep();
            switch (to) {
                case WormState.Preparing:
                    sounds.PrepStart(HeadGround());
                    break;
                case WormState.Warning:
                    sounds.StopPrep();
                    // A fresh warning clears the break-out and emerge markers.
                    brokeOut = false;
                    EmergeWarnedAt = -1f;
                    breakInDue = false;
                    if (Plan != null) {
                        if (Plan.Kind == AttackKind.Leap) sounds.LeapWarning(Plan.Exit);
                        else if (Plan.Kind == AttackKind.FromBelow) sounds.FromBelowWarning(Plan.Target);
                        else sounds.ChargeStart(At(Head).Position);
                    }
                    break;
                case WormState.Attacking:
                    SubmergedAt = -1f;
                    SubmergedTime = -1f;
                    if (Plan != null) {
                        if (Plan.Kind == AttackKind.Leap) sounds.LeapLaunch(Plan.Exit);
                        else if (Plan.Kind == AttackKind.FromBelow) sounds.FromBelowEruption(Plan.Target);
                        // If the head is already out when the attack starts, the break-in is due.
                        breakInDue = headOut == true && (Plan.Kind == AttackKind.Leap || Plan.Kind == AttackKind.FromBelow);
                    }
                    break;
                case WormState.Recovering:
                    // Recovering after a dive cue plays the dive, quietly if asked; otherwise it
                    // only stops the prep sound.
                    if ((cues & LeviathanSync.Cue.Dive) != 0 && Plan != null) sounds.Dive(Plan.Dive, (cues & LeviathanSync.Cue.DiveQuiet) != 0);
                    else sounds.StopPrep();
                    break;
                case WormState.Roaming:
                    sounds.StopPrep();
                    break;
            }
        }

        internal void KillAnswer(int slot, bool ok, string why) {
            // Answers are for the local player's own slot only.
            lastHeard = Now;
            var local = LeviathanRuntime.World.LocalPlayer;
            if (local is null || local.Slot != slot) return;
            LastAnswer = ok ? $"the host confirmed {local.Name}'s kill ({why})" : $"the host didn't confirm {local.Name}'s kill ({why})";
            // A refusal, or a player already dead or no longer controlled, is only logged.
            if (!ok || local.Dead || !local.Controlled) {
                LeviathanRuntime.Debug($"{Label}: {LastAnswer}" + (ok ? "; already dead" : ""));
                return;
            }
            Say($"{local.Name} touched its head, killing them (the host confirmed: {why})");
            Ate();
            Host.KillPlayer(local);
        }

        /// <summary>Follows the host's head <see cref="ShowDelay"/> behind the network time: snaps
        /// when more than <see cref="SnapGap"/> metres off, eases towards it otherwise, never past
        /// the end of the received path.</summary>
        private void FollowMove(float dt) {
            // The head never runs past 2 m short of the received path's end.
            float limit = segments[^1].Offset + segments[^1].Path.Length - 2f;
            // Shown ShowDelay behind network time.
            double t = (Net != null ? Net.Time : Now) - ShowDelay;
            float target = Mathf.Min(HostHeadAt(t, out var speed), limit);
            float gap = target - Head;
            FollowGap = gap;
            // More than SnapGap off, the head jumps.
            if (Mathf.Abs(gap) > SnapGap) {
                Head = target;
                Snaps++;
                LeviathanRuntime.Debug($"{Label}: head snapped {gap:0} m to the host's");
            } else {
                // aim is where the head would be at the host's speed. eased pulls it towards the
                // target by the factor exp(−4 dt): about 0.936 at 60 fps, closing roughly 6% of
                // the gap per frame.
                float aim = Head + speed * dt;
                float eased = target + (aim - target) * Mathf.Exp(-CatchUp * dt);
                // The head moves only forward unless it is more than 0.5 m ahead of the target;
                // then it moves only back. Either way it is capped at the limit.
                Head = Mathf.Min(gap < -AheadSlack ? Mathf.Min(Head, eased) : Mathf.Max(Head, eased), limit);
            }
            Speed = speed;
            // Old segments are dropped as on the host.
            while (segments.Count > 1 && segments[1].Offset < Head - Body.Length - MinTerritory)
                segments.RemoveAt(0);
            HeadCrossing();
            FollowerSounds();
        }

        /// <summary>A cubic Hermite through the host's head positions and speeds; past the last one
        /// extrapolated at its speed.</summary>
        private float HostHeadAt(double t, out float speed) {
            // With no samples the head stays put.
            if (heads.Count == 0) { speed = 0; return Head; }
            // Before the first sample, that sample is used.
            if (t <= heads[0].Time) { speed = heads[0].Out; return heads[0].Head; }
            // Finds the newest pair of samples around t.
            for (int k = heads.Count - 1; k > 0; k--) {
                var (t0, p0, _, o0) = heads[k - 1];
                if (t0 > t) continue;
                var (t1, p1, i1, _) = heads[k];
                if (t > t1) break;
                float dt = (float)Math.Max(1e-6, t1 - t0);
                float f = (float)((t - t0) / dt), f2 = f * f, f3 = f2 * f;
                speed = Mathf.Lerp(o0, i1, f);
                // Cubic Hermite with speeds times dt as tangents. At f = 0.5 this gives (p0 +
                // p1)/2 + dt(o0 − i1)/8; heads 100 and 120 a second apart at 20 m/s each give 110.
                return (2 * f3 - 3 * f2 + 1) * p0 + (f3 - 2 * f2 + f) * dt * o0 + (-2 * f3 + 3 * f2) * p1 + (f3 - f2) * dt * i1;
            }
            // After the last sample, the head runs on at that sample's speed.
            var (lastTime, p, _, lastSpeed) = heads[^1];
            speed = lastSpeed;
            return p + lastSpeed * (float)(t - lastTime);
        }

        private void FollowerSounds() {
            // The prep sound follows the share of the received prep length that has passed.
            if (State == WormState.Preparing) {
                // follows the prep's progress from the received length
                sounds.PrepFollow(HeadGround(), prepLength > 0 ? 1f - Mathf.Clamp01((StateUntil - Now) / prepLength) : 1f);
                return;
            }
            // a charge's break-out and dirt skim
            if (Plan == null || Plan.Kind != AttackKind.Charge || State != WormState.Warning && State != WormState.Attacking) return;
            // A charge's break-out is tracked from the local head.
            if (!brokeOut && Head - Plan.Offset >= Plan.BreakOut) brokeOut = true;
            if (State != WormState.Attacking) return;
            if (brokeOut && Head - lastSkim >= LeviathanTuning.DirtSkimEvery.Current) { lastSkim = Head; if (Rise(Head, out var skimG) > -Radius) LeviathanDirt.Skim(skimG); }
        }

        // --- the attack choice ---

        private LeviathanSounds sounds;
        /// <summary>
        /// Times of the next random-target roll and the next attack check.
        /// </summary>
        private float nextRandomCheck;
        private float nextAttackCheck;
        private float approachSince;
        private float approachPlannedAt;
        /// <summary>
        /// Planning counts and times for the hunt's cost line.
        /// </summary>
        private int fitChecks;
        private int fitRays;
        private int replans;
        private int replanRays;
        private double fitMs;
        private double fitWorstMs;
        private double replanMs;
        private double replanWorstMs;
        /// <summary>
        /// The aim of the last approach re-plan; a new plan waits until the aim moves ReAim metres.
        /// </summary>
        private Vector3 approachAim;
        private bool brokeOut;
        private bool surfacingWarned;
        private float creepSpeed;
        private float lastSkim;
        private float prepLength;
        private float lastRangeCheck;
        /// <summary>
        /// holding: in range with the wider slack. forced: the attack was given, not rolled, so it
        /// is never swapped.
        /// </summary>
        private bool holding;
        private bool forced;
        private float missLoggedAt;
        /// <summary>
        /// A plan that may run over several frames, and which stage of the choice it serves.
        /// </summary>
        private PlanJob planJob;
        private double planWorstFrameMs;
        private PlanStage planStage;
        private AttackKind? fallbackNow;
        private bool fallbackTimeout;
        private LeviathanBody.SmoothJob smoothJob;
        /// <summary>
        /// The flat distance from the head's ground to the target at the last check.
        /// </summary>
        private float approachDistance = float.MaxValue;
        /// <summary>
        /// Seconds in range added up over the checks; -1 means never in range yet.
        /// </summary>
        private float inRangeFor = -1f;
        private string lastMiss = "";
        /// <summary>
        /// When each wait began; -1 means not waiting.
        /// </summary>
        private float airWaitSince = -1f;
        private float surfaceWaitSince = -1f;
        private float dipWaitSince = -1f;
        /// <summary>
        /// True while no approach rumble is playing.
        /// </summary>
        private bool rumbleFading = true;
        /// <summary>
        /// True once the end of the cooldown has been logged, or when there is no cooldown.
        /// </summary>
        private bool cooldownLogged = true;
        /// <summary>
        /// The attacks left to try, the reasons of those that failed, and why the fallback started.
        /// </summary>
        private List<AttackKind> fallbackLeft = [];
        private readonly List<string> fallbackTried = [];
        private string fallbackReason = "";
        private float lastEat = float.NegativeInfinity;

        /// <summary>
        /// The order used for the counts and the weight log: Leap, From below, Charge.
        /// </summary>
        private static readonly AttackKind[] Kinds = [AttackKind.Leap, AttackKind.FromBelow, AttackKind.Charge];

        /// <summary>The planning cost of this hunt, for the log.</summary>
        internal string HuntCost => $"{fitChecks} fit checks ({fitMs:0.0} ms, {fitRays} rays, worst {fitWorstMs:0.0} ms), its worst planning frame {planWorstFrameMs:0.0} ms (budget 2 ms), " +
            $"{replans} approach re-plans ({replanMs:0.0} ms, {replanRays} rays, worst {replanWorstMs:0.0} ms)";

        private void ResetHuntCost() {
            // Cleared when the hunt ends, after its cost is logged.
            fitChecks = fitRays = replans = replanRays = 0;
            fitMs = fitWorstMs = replanMs = replanWorstMs = planWorstFrameMs = 0;
        }

        internal float EmergeDelay { get; private set; }
        internal float EmergeWarnedAt { get; private set; } = -1f;
        internal int AirWaits { get; private set; }
        internal HuntTarget Target { get; private set; }
        internal AttackKind? Chosen { get; private set; }
        internal AttackPlan Plan { get; private set; }
        internal float CooldownUntil { get; private set; }
        internal float StateUntil { get; private set; }
        /// <summary>
        /// True in every state but Roaming.
        /// </summary>
        internal bool Hunting => State != WormState.Roaming;
        internal readonly HashSet<WormState> StatesReceived = [];

        /// <summary>
        /// Session counts shared by all worms, per attack kind.
        /// </summary>
        internal static readonly Dictionary<AttackKind, int> ChosenCount = new(), HappenedCount = new();

        /// <summary>
        /// Shows each kind as happened/chosen.
        /// </summary>
        internal static string Counts() => string.Join(", ", Kinds.Select(k =>
            $"{LeviathanAttack.Name(k)} {(HappenedCount.TryGetValue(k, out int a) ? a : 0)}/{(ChosenCount.TryGetValue(k, out int b) ? b : 0)}"));

        private static void Count(Dictionary<AttackKind, int> counts, AttackKind k) =>
            counts[k] = counts.TryGetValue(k, out int a) ? a + 1 : 1;

        /// <summary>
        /// Speed, head and time when the head went fully under after an attack; -1 means not yet.
        /// </summary>
        internal float SubmergedSpeed { get; private set; }
        internal float SubmergedAt { get; private set; } = -1f;
        internal float SubmergedTime { get; private set; } = -1f;
        internal string LastAnswer { get; private set; } = "";

        /// <summary>The speed <see cref="WormState.Recovering"/> eases to, from the host's pace.</summary>
        internal float RecoverySpeedNow => LeviathanOptions.MetresPerSecond(LeviathanRuntime.Settings.Pace) * LeviathanTuning.RecoverySpeed.Current;
        /// <summary>The speed of an attack other than the charge, from the host's pace.</summary>
        internal float AttackSpeedNow => LeviathanOptions.MetresPerSecond(LeviathanRuntime.Settings.Pace) * LeviathanRuntime.Settings.AttackSpeed;

        /// <summary>The metres per second the current state rides at, from the host's settings.</summary>
        private float CurrentSpeed() {
            // The host's pace in metres per second.
            float pace = LeviathanOptions.MetresPerSecond(LeviathanRuntime.Settings.Pace);
            switch (State) {
                case WormState.Approaching: {
                    // full attack speed far off, slowing to the hold speed towards the attack's ideal range
                    float attack = pace * LeviathanRuntime.Settings.AttackSpeed, hold = Mathf.Min(LeviathanTuning.HoldSpeed.Current, attack);
                    if (Chosen == null) return attack;
                    float nearest = LeviathanAttack.Range(Chosen.Value, Radius).Item1;
                    // Too close, the worm speeds up again away from the range's near edge;
                    // otherwise it slows towards the ideal distance. With attack 20, hold 5,
                    // SlowDownOver 40, ideal 60 and range 30–100: at 80 m, lerp(5, 20, 0.5) =
                    // 12.5; at 20 m, lerp(5, 20, 0.25) = 8.75.
                    if (approachDistance < nearest) return Mathf.Lerp(hold, attack, Mathf.Clamp01((nearest - approachDistance) / LeviathanTuning.SlowDownOver.Current));
                    return Mathf.Lerp(hold, attack, Mathf.Clamp01((approachDistance - LeviathanAttack.Ideal(Chosen.Value, Radius)) / LeviathanTuning.SlowDownOver.Current));
                }
                case WormState.Preparing:
                    return Mathf.Min(LeviathanTuning.HoldSpeed.Current, pace);
                case WormState.Warning: {
                    // the eruption's creep once its emerge warning is out
                    if (EmergeWarnedAt >= 0f && creepSpeed > 0f) return creepSpeed;
                    // The plan's own warning speed if set, else LeapWarnSpeed.
                    return Plan?.WarnSpeed > 0f ? Plan.WarnSpeed : LeviathanTuning.LeapWarnSpeed.Current;
                }
                case WormState.Attacking: {
                    // A charge rides at ChargeSpeed, the other attacks at AttackSpeed.
                    return pace * (Chosen == AttackKind.Charge ? LeviathanRuntime.Settings.ChargeSpeed : LeviathanRuntime.Settings.AttackSpeed);
                }
                case WormState.Recovering: {
                    // eased from the speed it went under at to the recovery speed
                    float later = SubmergedTime >= 0f ? Mathf.Clamp01((Now - SubmergedTime) / SpeedEase) : 1;
                    // With no submerge time recorded, it is already at recovery speed.
                    return Mathf.Lerp(SubmergedSpeed, RecoverySpeedNow, Mathf.SmoothStep(0, 1, later));
                }
                default:
                    return pace;
            }
        }

        private void SetState(WormState state, string why) {
            // Setting the current state again does nothing.
            if (state == State) return;
            // Any plan in progress belongs to the old state and is dropped.
            planJob = null;
            planStage = PlanStage.None;
            fallbackNow = null;
            LeviathanRuntime.Debug($"{Label}: {State} -> {state} ({why})");
            // A warning that ends other than in the attack stops its cue.
            if (State == WormState.Warning && state != WormState.Attacking)
                LeviathanWarnings.Host(this, WarningCue.Stop, 0, At(Head).Position);
            // The approach rumble starts on entering Approaching or Preparing and stops on leaving
            // both.
            bool was = State == WormState.Approaching || State == WormState.Preparing;
            bool own = state == WormState.Approaching || state == WormState.Preparing;
            if (own && !was) { rumbleFading = false; LeviathanWarnings.Host(this, WarningCue.ApproachStart, 0, At(Head).Position); }
            else if (was && !own && !rumbleFading) { rumbleFading = true; LeviathanWarnings.Host(this, WarningCue.ApproachStop, 0, At(Head).Position); }
            State = state;
            StateSince = Now;
            // The host is told whether the worm is warning and whether it hunts.
            Host.StateChanged(state == WormState.Warning, state != WormState.Roaming);
            SendState();
        }

        private void Think() {
            // While hunting, the vanilla chase is kept pointed at the target.
            if (Hunting) Host.KeepChasing(Target?.Player);
            switch (State) {
                case WormState.Roaming:
                    // The end of the cooldown is logged once.
                    if (!cooldownLogged && Now >= CooldownUntil) {
                        cooldownLogged = true;
                        LeviathanRuntime.Debug($"{Label}: attack cooldown over; it can hunt again");
                    }
                    // Roaming: relocation, then player avoidance, then the random hunt roll.
                    UpdateRelocation();
                    AvoidPlayers();
                    RandomTarget();
                    break;
                case WormState.Approaching:
                    Approach();
                    break;
                case WormState.Preparing:
                    Prepare();
                    break;
                case WormState.Warning:
                    Warn();
                    break;
                case WormState.Attacking:
                    Attack();
                    break;
                case WormState.Recovering:
                    // Recovery lasts until its timer runs out.
                    if (Now >= StateUntil) AfterRecovery();
                    break;
            }
        }

        // --- start / approach / preparing ---

        /// <summary>Whether the target is still worth hunting: there, alive, outside, not in the ship
        /// and not near a safe zone; the why says which of these failed, for the log.</summary>
        private bool Valid(HuntTarget t, out string why) {
            // The first failing check gives the reason.
            var p = t?.Player;
            if (p is null || !p.Controlled) why = "left";
            else if (p.Dead) why = "died";
            else if (p.InsideFactory) why = "went inside";
            else if (p.InShipRoom) why = "is in the ship";
            else if (Zones.Inside(p.Position, LeviathanTuning.SafeMargin.Current, out var what)) why = $"is near {what}";
            else { why = ""; return true; }
            return false;
        }
        private string TargetName => Target?.Name ?? "the target";
        private Vector3 TargetPosition => Target.Position;
        private Vector3 HeadGround() { Rise(Head, out var g); return g; }

        private void RandomTarget() {
            // Rolls every RandomCheckEvery seconds, and only after the cooldown.
            if (Now < nextRandomCheck || Now < CooldownUntil) return;
            nextRandomCheck = Now + LeviathanTuning.RandomCheckEvery.Current;
            int chance = LeviathanRuntime.Settings.RandomTargetChance;
            // The chance is a percentage: 25 hunts when Next(100) rolls 0–24.
            if (chance <= 0 || rng.Next(100) >= chance) return;
            var head = HeadGround();
            // Only valid players within HuntReach, flat, of the head's ground point.
            var candidates = LeviathanRuntime.World.Players.Select(p => new HuntTarget(p)).Where(
                t => Valid(t, out _) && FlatDistance(t.Position, head) < LeviathanTuning.HuntReach.Current).ToList();
            if (candidates.Count == 0) return;
            StartHunt(candidates[rng.Next(candidates.Count)], null, "picked at random");
        }

        private float Weight(AttackKind kind) => kind switch {
            AttackKind.Leap => LeviathanRuntime.Settings.LeapWeight,
            AttackKind.FromBelow => LeviathanRuntime.Settings.FromBelowWeight,
            _ => LeviathanRuntime.Settings.ChargeWeight,
        };

        /// <summary>Weighted pick among the given attacks (a weight of 0 switches that attack off);
        /// null when every one of them is off.</summary>
        private AttackKind? PickKind(IEnumerable<AttackKind> from) {
            // With weights 1, 1, 2: r is in [0, 4); under 1 gives the Leap, 1–2 From below, the
            // rest the Charge.
            var kinds = from.Where(k => Weight(k) > 0).ToList();
            if (kinds.Count == 0) return null;
            float r = (float)rng.NextDouble() * kinds.Sum(Weight);
            foreach (var k in kinds) if ((r -= Weight(k)) <= 0) return k;
            return kinds[^1];
        }

        private void StartHunt(HuntTarget target, AttackKind? kind, string why) {
            // An attack given by the caller is used as it is; otherwise one is rolled.
            var chosen = kind ?? PickKind(Kinds);
            if (chosen == null) { LeviathanRuntime.Debug($"{Label}: won't hunt {target.Name}: every attack's weight is 0"); return; }
            // A hunt ends any relocation and drops a picked destination.
            if (Relocating) {
                // the hunt ends the relocation; the new territory stays
                Relocating = false;
                LeviathanRuntime.Debug($"{Label}: relocation stopped for the hunt (its territory stays the new one)");
            }
            NextTerritory = null;
            Target = target;
            Chosen = chosen;
            // An attack given by the caller is forced.
            forced = kind != null;
            Count(ChosenCount, chosen.Value);
            var rolled = string.Join(" / ", Kinds.Select(k => $"{Weight(k):0.#}"));
            LeviathanRuntime.Debug($"{Label}: attack mode: hunting {target.Name} ({why}), {FlatDistance(target.Position, HeadGround()):0} m away; chosen attack {LeviathanAttack.Name(chosen.Value)}{(kind != null ? " (forced)" : " (weights Leap / From below / Charge " + rolled + ")")}");
            BeginApproach("a new hunt");
        }

        private void BeginApproach(string why) {
            // Every approach starts with clean timers and no plan.
            airWaitSince = -1;
            Plan = null;
            approachSince = Now;
            nextAttackCheck = 0;
            inRangeFor = -1;
            lastRangeCheck = Now;
            holding = false;
            lastMiss = "";
            // The distance is taken now, so the first speed reading is right.
            approachDistance = Target != null ? FlatDistance(Target.Position, HeadGround()) : float.MaxValue;
            SetState(WormState.Approaching, why);
            // A plan is made at once rather than waiting for the throttle.
            PlanApproach(true);
        }

        /// <summary>Re-plans the run-up towards the target: while holding (or preparing) it aims at
        /// the attack's ideal distance from the target, turned aside by HoldLead towards the side
        /// the head is heading; too close, it aims back out. Only when the aim moved enough, a
        /// second has passed or the path is running out (or when asked to right now).</summary>
        private void PlanApproach(bool now) {
            if (Target == null || Chosen == null) return;
            var aim = Target.Position;
            // The direction from the target to the head's ground point, flat; within a metre it
            // falls back to forward.
            var away = HeadGround() - aim;
            away.y = 0;
            away = away.sqrMagnitude > 1f ? away.normalized : Vector3.forward;
            float ideal = LeviathanAttack.Ideal(Chosen.Value, Radius);
            // While holding or preparing, it aims at the ideal distance from the target, rotated
            // HoldLead degrees. With ideal 60 m and HoldLead 30°, the aim is 60 m from the target,
            // 30° off the line back to the head.
            if (State == WormState.Preparing || InHold(Chosen.Value, approachDistance)) {
                var forward = At(Head).Rotation * Vector3.forward;
                float side = Mathf.Sign(Vector3.Cross(away, forward).y);
                aim += Quaternion.AngleAxis(side >= 0 ? LeviathanTuning.HoldLead.Current : -LeviathanTuning.HoldLead.Current, Vector3.up) * away * ideal;
            } else if (approachDistance < LeviathanAttack.Range(Chosen.Value, Radius).Item1) {
                float middle = (ideal + LeviathanAttack.Range(Chosen.Value, Radius).Item2) / 2f;
                aim += away * Mathf.Min(ideal + LeviathanTuning.BackOut.Current, middle);
            }
            // A path about to run out re-plans regardless of the throttle.
            bool near = ToNextSegment < 350f;
            if (!now && !near && (Now - approachPlannedAt < 1f || FlatDistance(aim, approachAim) < LeviathanTuning.ReAim.Current)) return;
            // The cut may fall on a shallower spot when no deep one is ahead; with no spot at all,
            // nothing changes.
            float cut = Cut(true);
            if (cut < 0) return;
            approachAim = aim;
            approachPlannedAt = Now;
            var timing = LeviathanCost.Start();
            // One 900 m deep leg towards the aim, with a 20 m aim radius and no obstacles.
            ReplaceFrom(cut, "an approach re-plan", true, (start, heading) => LeviathanPath.Build(aim, 20f, start, heading,
                Body.Length, Radius, new List<LeviathanPath.Leg> { new(LeviathanPath.Mode.Deep, 900f) },
                0f, rng.Next(), new List<string>(), Zones, ContinuationLead, null, 0f));
            // The cost goes into the hunt's cost line.
            double ms = timing.Ms;
            replans++;
            replanMs += ms;
            replanRays += timing.RaysSince;
            if (ms > replanWorstMs) replanWorstMs = ms;
        }

        /// <summary>The first spot far enough ahead of the head where the path is deep underground,
        /// for a re-plan to start at; with <paramref name="hidden"/> a shallower spot will do when
        /// there's no deep one. -1 when there's none.</summary>
        private float Cut(bool hidden) {
            // Starts past both the patch reach and the path lead; at 20 m/s that is at least 40 m
            // ahead.
            float lead = Head + Mathf.Max(Mathf.Max(Speed, 10f) * PatchReach + 10f, PathLeadMetres);
            float end = segments[^1].Join;
            // The first pass wants the path more than Radius + 15 m under the ground.
            for (float f = lead; f <= end; f += SurfaceStep)
                if (Rise(f, out var _) < -(Radius + PickBefore)) return f;
            if (!hidden) return -1;
            // The second pass, allowed only when hidden, accepts Radius + 3 m.
            for (float f = lead; f <= end; f += SurfaceStep)
                if (Rise(f, out var _) < -(Radius + 3f)) return f;
            return -1;
        }

        /// <summary>Cuts the path from s and places what <paramref name="build"/> makes from there
        /// (nothing when it returns null).</summary>
        private void ReplaceFrom(float s, string cause, bool attacking, Func<Vector3, Vector3, LeviathanPath> build) {
            // The pose is read before the removal, so the start lies on the current path.
            var pose = At(s);
            var fwd = pose.Rotation * Vector3.forward;
            fwd.y = 0;
            Rise(s, out var ground);
            segments.RemoveAll(x => x.Offset >= s);
            var start = new Vector3(pose.Position.x, ground.y, pose.Position.z);
            // build may place its own segment and return null.
            var path = build(start, fwd.normalized);
            if (path != null) Place(path, s, cause, attacking);
        }

        /// <summary>Puts a plan's path on the followed path from s.</summary>
        private void PutOn(AttackPlan plan, float s) {
            // Everything from s on is replaced by the attack.
            segments.RemoveAll(x => x.Offset >= s);
            plan.Offset = s;
            Place(plan.Path, s, "the attack: " + LeviathanAttack.Name(plan.Kind), true).Attack = plan;
            // Rejoined runs after the join, once the path has been placed.
            plan.Rejoined();
        }

        /// <summary>Runs one attack's plan within the frame's planning budget, spanning frames when
        /// it runs out; true once it is done (plan null with why when it doesn't fit).</summary>
        private bool Planned(AttackKind kind, bool fitOnly, out AttackPlan plan, out string why, out float at) {
            plan = null;
            why = "";
            // Asking for another kind or another fit mode drops the job.
            if (planJob is not null && (planJob.Kind != kind || planJob.FitOnly != fitOnly)) planJob = null;     // another attack's plan goes first
            if (planJob == null) {
                // Starts at the head plus the path lead plus 0.3 s of travel; at 20 m/s with a 35
                // m lead, 41 m ahead.
                float lead = Head + PathLeadMetres + Speed * PlanSlack;
                planJob = new PlanJob(kind, At(lead).Position, Target.Position, this, rng, fitOnly, lead);
            }
            var job = planJob;
            at = job.JoinAt.Value;
            // Step works within this frame's planning budget.
            job.Step();
            planWorstFrameMs = Math.Max(planWorstFrameMs, LeviathanPlanBudget.SpentMs);
            if (!job.Done) return false;
            planJob = null;
            fitChecks++;
            fitMs += job.Ms;
            fitRays += job.Rays;
            if (job.Ms > fitWorstMs) fitWorstMs = job.Ms;
            // the head got too close to the plan's start while it was being planned
            if (job.Result != null && !fitOnly && at - Head < PathLeadMetres) {
                LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(kind)} took {job.Frames} frames to plan, its start only {at - Head:0} m ahead (the lead is {PathLeadMetres:0} m)" +
                    $"; planning again");
                return false;
            }
            plan = job.Result;
            why = job.Why;
            // Fits is a shared marker for a fit-only success and takes no offset.
            if (plan != null && !ReferenceEquals(plan, LeviathanAttack.Fits)) plan.Offset = at;
            return true;
        }

        /// <summary>One attack's plan from just ahead of the head, in one go.</summary>
        private AttackPlan TryPlan(AttackKind kind, out string why, out float at, bool fitOnly = false) {
            // Starts 1 m ahead and plans in one go, without the frame budget.
            at = Head + 1;
            var timing = LeviathanCost.Start();
            var plan = LeviathanAttack.Plan(kind, At(at).Position, Target.Position, this, rng, out why,
                fitOnly, at);
            if (plan != null) plan.Offset = at;
            double ms = timing.Ms;
            fitChecks++;
            fitMs += ms;
            fitRays += timing.RaysSince;
            if (ms > fitWorstMs) fitWorstMs = ms;
            return plan;
        }

        /// <summary>Whether this distance is inside this attack's range, widened by HoldSlack while
        /// holding and while preparing.</summary>
        private bool InHold(AttackKind kind, float d) {
            // Outside holding and preparing, the plain range applies. With range 30–100 and slack
            // 10, holding accepts 20–110, so it doesn't flap at the edges.
            if (!holding && State != WormState.Preparing)
                return LeviathanAttack.InRange(kind, d, Radius);
            var (min, max) = LeviathanAttack.Range(kind, Radius);
            float slack = LeviathanTuning.HoldSlack.Current;
            return d >= min - slack && d <= max + slack;
        }

        private void LogMiss(AttackKind kind, float d, string why) {
            // The same reason within a second isn't logged again.
            if (why == lastMiss && Now < missLoggedAt + 1f) return;
            missLoggedAt = Now;
            LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(kind)} doesn't fit from {d:0} m: {why}");
        }

        private static void Tip(string header, string text) => LeviathanRuntime.World.Tip(header, text);

        private void Approach() {
            if (!Valid(Target, out var why)) {
                GiveUp(TargetName + " " + why);
                return;
            }
            var chosen = Chosen.Value;
            float d = FlatDistance(TargetPosition, HeadGround());
            approachDistance = d;
            PlanApproach(false);
            // A plan spanning frames carries on before the 0.2 s throttle.
            if (planStage == PlanStage.Chosen) { TryChosen(chosen, d); return; }
            if (planStage == PlanStage.Others) { TryOthers(chosen, d); return; }
            if (Now < nextAttackCheck) return;
            nextAttackCheck = Now + .2f;
            // an attack that can't reach the target where it stands is swapped for one that can;
            // a forced attack waits for the player
            if (!forced && LeviathanAttack.TargetSurface(chosen, TargetPosition, out _) is {} whyNot) {
                if (PickKind(Kinds.Where(k => k != chosen && LeviathanAttack.TargetSurface(k, TargetPosition, out _) == null)) is {} other) {
                    LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(chosen)} can't reach {TargetName} ({whyNot}); {LeviathanAttack.Name(other)} instead");
                    Chosen = other;
                    BeginApproach(LeviathanAttack.Name(other) + " instead");
                    return;
                }
                LogMiss(chosen, d, whyNot + ", and no other attack can reach them there; waiting");
            }
            // the time in range adds up across the checks
            float dt = Mathf.Min(Now - lastRangeCheck, .5f);
            lastRangeCheck = Now;
            var (rangeMin, rangeMax) = LeviathanAttack.Range(chosen, Radius);
            bool holds = InHold(chosen, d);
            if (holds != holding) {
                holding = holds;
                LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(chosen)} {(holds ? "now in" : "out of")} its range ({rangeMin:0}-{rangeMax:0} m) at {d:0} m");
            }
            if (holds) {
                // The first in-range check starts at 0. Leaving the range doesn't reset it (only
                // BeginApproach does), so time in range adds up across visits.
                inRangeFor = inRangeFor < 0 ? 0 : inRangeFor + dt;
                planStage = PlanStage.Chosen;
                TryChosen(chosen, d);
            } else Fallback(chosen, d);
        }

        private void TryChosen(AttackKind chosen, float d) {
            // false means still planning; a null plan is a miss and moves on to the fallback.
            if (Planned(chosen, false, out var plan, out var why, out float at)) {
                planStage = PlanStage.None;
                if (plan != null) StartPreparing(d, plan);
                else { LogMiss(chosen, d, why); lastMiss = why; Fallback(chosen, d); }
            }
        }

        private void Fallback(AttackKind chosen, float d) {
            // Waits until the worm has been in range FallbackAfter seconds in total, or the
            // approach has run past ApproachTimeout.
            var (rangeMin, rangeMax) = LeviathanAttack.Range(chosen, Radius);
            bool longHunt = Now - approachSince > LeviathanTuning.ApproachTimeout.Current;
            if (!longHunt && (inRangeFor < 0 || inRangeFor < LeviathanTuning.FallbackAfter.Current)) return;
            fallbackReason = inRangeFor < 0
                ? $"it never got within its range ({rangeMin:0}-{rangeMax:0} m)"
                : $"in its range for {inRangeFor:0} s (added up) it never fit (last: {lastMiss})";
            // A forced attack waits for the player until the timeout, then gives up.
            if (forced) {
                if (!longHunt) return;
                LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(chosen)} (forced) couldn't happen ({fallbackReason}); a forced attack is never swapped for another");
                Tip(LeviathanAttack.Name(chosen) + " couldn't happen", inRangeFor < 0 ? $"It never got within {rangeMin:0}-{rangeMax:0} m of the target." : lastMiss);
                GiveUp($"the forced {LeviathanAttack.Name(chosen)} couldn't happen in {LeviathanTuning.ApproachTimeout.Current:0} s");
                return;
            }
            // the other attacks in range with a weight above 0 are tried, in weighted random order
            fallbackLeft = Kinds.Where(k => k != chosen && LeviathanAttack.InRange(k, d, Radius) && Weight(k) > 0).ToList();
            fallbackTried.Clear();
            fallbackNow = null;
            // Remembered, so TryOthers gives the hunt up only after the timeout.
            fallbackTimeout = longHunt;
            planStage = PlanStage.Others;
            TryOthers(chosen, d);
        }

        private void TryOthers(AttackKind chosen, float d) {
            while (fallbackNow != null || fallbackLeft.Count > 0) {
                // The kind is taken off the list as soon as it is tried, and kept in fallbackNow
                // while its plan runs over frames.
                var kind = fallbackNow ?? (PickKind(fallbackLeft) ?? fallbackLeft[0]);
                fallbackNow = kind;
                fallbackLeft.Remove(kind);
                // Still planning: it resumes this kind next frame.
                if (!Planned(kind, false, out var plan, out var why, out float at)) return;
                fallbackNow = null;
                if (plan == null) fallbackTried.Add($"{LeviathanAttack.Name(kind)}: {why}");
                else {
                    planStage = PlanStage.None;
                    LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(chosen)} couldn't happen ({fallbackReason}); {LeviathanAttack.Name(kind)} instead");
                    Chosen = kind;
                    StartPreparing(d, plan);
                    return;
                }
            }
            planStage = PlanStage.None;
            // Everything failed. Without the timeout the approach goes on, and Fallback runs again
            // at a later check.
            if (fallbackTimeout) {
                LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(chosen)} couldn't happen ({fallbackReason}) and nothing else fit" +
                    (fallbackTried.Count > 0 ? $" ({string.Join("; ", fallbackTried)})" : ""));
                GiveUp($"no attack in {LeviathanTuning.ApproachTimeout.Current:0} s");
            }
        }

        private void StartPreparing(float distance, AttackPlan plan) {
            Plan = plan;
            holding = true;
            float a = LeviathanRuntime.Settings.AttackPrepMin, b = Mathf.Max(a, LeviathanRuntime.Settings.AttackPrepMax);
            // The prep length is uniform between the settings: 3–6 s with a roll of .5 gives 4.5
            // s.
            prepLength = a + (b - a) * (float)rng.NextDouble();
            StateUntil = Now + prepLength;
            // The fit is checked again every PrepCheck seconds while preparing.
            nextAttackCheck = Now + LeviathanTuning.PrepCheck.Current;
            LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(Chosen.Value)} fits from {distance:0} m; preparing for {prepLength:0.0} s (rolled between {a:0.#} and {b:0.#} s)");
            sounds.PrepStart(HeadGround());
            SetState(WormState.Preparing, $"{prepLength:0.0} s");
        }

        private void Prepare() {
            if (!Valid(Target, out var why)) {
                sounds.StopPrep();
                GiveUp(TargetName + " " + why + " while it prepared");
                return;
            }
            float d = FlatDistance(TargetPosition, HeadGround());
            approachDistance = d;
            PlanApproach(false);
            // the prep sound follows the time left
            sounds.PrepFollow(HeadGround(), prepLength > 0 ? 1f - Mathf.Clamp01((StateUntil - Now) / prepLength) : 1f);
            bool due = Now >= StateUntil;
            // the warning waits while the head is in the air
            if (due) { if (HeadInAir(LeviathanAttack.Name(Chosen.Value) + "'s warning")) due = false; }
            // Between checks nothing happens, unless the prep is due or a plan is in progress.
            if (!due && planJob == null && Now < nextAttackCheck) return;
            // The check timer restarts only when no plan is in progress.
            if (planJob == null) nextAttackCheck = Now + LeviathanTuning.PrepCheck.Current;
            var chosen = Chosen.Value;
            string whyNot = $"out of its range ({d:0} m, with {LeviathanTuning.HoldSlack.Current:0} m slack)";
            bool holds = InHold(chosen, d);
            AttackPlan plan = null;
            float at = Head + 1;
            // while the time isn't up only the fit is checked
            if (holds && !Planned(chosen, !due, out plan, out whyNot, out at)) return;
            // A lost fit goes back to approaching.
            if (plan == null) {
                sounds.StopPrep();
                holding = holds;
                lastMiss = whyNot;
                LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(chosen)} stopped fitting while it prepared ({whyNot}); approaching again");
                Plan = null;
                SetState(WormState.Approaching, "the attack stopped fitting");
            } else if (due) {
                Plan = plan;
                StartWarning(plan, at, d);
            }
        }

        /// <summary>Whether the head is at the surface heading down (more than 10° down and within
        /// reach of the ground): the Leap's launch waits until it is under.</summary>
        private bool HeadGoingIn() {
            // The direction over the 2 m around the head; 10° down means y below −0.174.
            var next = At(Head + 1).Position;
            var dir = next - At(Head - 1).Position;
            bool dips = dir.sqrMagnitude > 1e-4f && dir.normalized.y < -Mathf.Sin(10f * Mathf.Deg2Rad);
            // Not dipping, or not at the surface: any wait ends.
            if (!dips || !LeviathanAttack.AtSurface(next, Radius, out float terrain)) {
                if (surfaceWaitSince >= 0)
                    LeviathanRuntime.Debug($"{Label}: attack mode: the head is under the ground after {Now - surfaceWaitSince:0.0} s; the Leap's launch goes on");
                surfaceWaitSince = -1f;
                return false;
            }
            if (surfaceWaitSince < 0) {
                surfaceWaitSince = Now;
                LeviathanRuntime.Debug($"{Label}: attack mode: Leap's launch{(forced ? " (forced)" : "")}: the head is at the surface going down ({next.y - terrain:0.0} m from the ground, {-Mathf.Asin(dir.normalized.y) * Mathf.Rad2Deg:0}° down); waiting until it's under");
            }
            return true;
        }

        /// <summary>Whether the head is more than a radius above the ground: what waits for it to
        /// be back in the ground is named by <paramref name="what"/> in the log.</summary>
        private bool HeadInAir(string what) {
            // At or under a radius above the ground, the head counts as in the ground.
            float rise = Rise(Head, out var ground);
            if (rise <= Radius) {
                if (airWaitSince >= 0) LeviathanRuntime.Debug($"{Label}: attack mode: the head is back in the ground after {Now - airWaitSince:0.0} s; the {what} goes on");
                airWaitSince = -1f;
                return false;
            }
            if (airWaitSince < 0) {
                airWaitSince = Now;
                AirWaits++;
                LeviathanRuntime.Debug($"{Label}: attack mode: {what}{(forced ? " (forced)" : "")}: the head is in the air ({rise - Radius:0} m over the ground); waiting until it's back in the ground");
            }
            return true;
        }

        private void StartWarning(AttackPlan plan, float at, float distance) {
            // A warning starts with every wait and break-out marker clear.
            airWaitSince = dipWaitSince = -1f;
            sounds.StopPrep();
            brokeOut = false;
            EmergeWarnedAt = -1f;
            breakInDue = false;
            creepSpeed = 0;
            LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(plan.Kind)} warning at {TargetName} from {distance:0} m");
            // The Leap only starts its timer here.
            if (plan.Kind == AttackKind.Leap) {
                // just the timer: the leap itself is planned again and placed when it's due
                Plan = plan;
                StateUntil = Now + LeviathanTuning.LeapWarnTime.Current;
                sounds.LeapWarning(plan.Exit);
                // The cue runs for the warning time plus the break-out distance at attack speed: 3
                // s + 30 m at 15 m/s = 5 s.
                LeviathanWarnings.Host(this, WarningCue.LeapWarn, LeviathanTuning.LeapWarnTime.Current + plan.BreakOut / AttackSpeedNow, At(Head).Position);
            } else {
                // From below and the Charge go on the path now.
                PutOn(plan, at);
                Plan = plan;
                if (plan.Kind == AttackKind.FromBelow) {
                    sounds.FromBelowWarning(plan.Target);
                } else {
                    sounds.ChargeStart(At(Head).Position);
                    // The charge's rise cue runs for the metres left to its break-out (at least
                    // 0.3 m) over WarnSpeed, or for ChargeWarnTime when there is no warn speed.
                    LeviathanWarnings.Host(this, WarningCue.ChargeRise, plan.WarnSpeed > 0 ? Mathf.Max(.3f, plan.BreakOut - (Head - plan.Offset)) / plan.WarnSpeed : LeviathanTuning.ChargeWarnTime.Current, At(Head).Position);
                }
            }
            SetState(WormState.Warning, LeviathanAttack.Name(plan.Kind) ?? "");
        }

        private void Warn() {
            // A warning without a plan goes straight to recovery.
            if (Plan == null) { Recover("no plan"); return; }
            if (Plan.Kind == AttackKind.Leap) {
                // the Leap launches once its warning time is up and the head is under the ground
                if (Now < StateUntil || HeadInAir("Leap's launch") || HeadGoingIn()) return;
                string gone;
                // The target is checked only once the waits are over.
                if (!Valid(Target, out gone)) {
                    LeviathanRuntime.Debug($"{Label}: attack mode: Leap didn't happen (the target {gone} during the warning)");
                    Recover("the target " + gone + " before the leap");
                    return;
                }
                // The Leap is planned again now, from the current head.
                if (!Planned(AttackKind.Leap, false, out var take, out var why, out float takeAt)) return;
                // Recognised by its reason text; this wait lasts at most DipWait seconds past the
                // warning time.
                if (take == null && why.StartsWith("joined to its heading, the head would go back under the ground before the crest", StringComparison.Ordinal) && Now < StateUntil + DipWait) {
                    // the head is dipping: waits a little for a better start
                    if (dipWaitSince < 0) {
                        dipWaitSince = Now;
                        LeviathanRuntime.Debug($"{Label}: attack mode: Leap's launch{(forced ? " (forced)" : "")}: {why}; waiting");
                    }
                    return;
                }
                if (dipWaitSince >= 0) {
                    LeviathanRuntime.Debug($"{Label}: attack mode: Leap's launch after {Now - dipWaitSince:0.0} s{(take != null ? "" : " (still dipping)")}");
                    dipWaitSince = -1f;
                }
                // No plan now means the try is wasted and the worm recovers.
                if (take == null) {
                    LeviathanRuntime.Debug($"{Label}: attack mode: Leap didn't happen (no room for it any more: {why})");
                    if (forced) Tip("Leap didn't happen", why);
                    Recover("no room for the leap any more (" + why + "): a wasted try");
                    return;
                }
                // Placed and launched.
                PutOn(take, takeAt);
                Plan = take;
                sounds.LeapLaunch(take.Exit);
                // The timing cue runs for the metres left to the break-out at attack speed, at
                // least 0.05 s.
                LeviathanWarnings.Host(this, WarningCue.LeapTiming, Mathf.Max(.05f, (take.BreakOut - (Head - take.Offset)) / AttackSpeedNow), At(Head).Position);
                Happened(take);
                return;
            }
            // From below's emerge warning fires once the head is Hold metres into the plan; a Hold
            // of 0 never fires it.
            if (Plan.Kind == AttackKind.FromBelow && EmergeWarnedAt < 0 && Plan.Hold > 0 && Head - Plan.Offset >= Plan.Hold)
                EmergeWarning();
            // A charge's break-out during its warning plays its cue once.
            if (Plan.Kind == AttackKind.Charge && !brokeOut && Head - Plan.Offset >= Plan.BreakOut) {
                brokeOut = true;
                if (!LeviathanTuning.ChargeAOn.Enabled || SoundOnce(Bursting, "Charge A's break-out EmergeFromGround1"))
                    LeviathanWarnings.Host(this, WarningCue.ChargeOut, 0, At(Head).Position);
            }
            // The warning lasts until the head is WarnUntil metres into the plan.
            if (Head - Plan.Offset < Plan.WarnUntil) return;
            if (Plan.Kind == AttackKind.FromBelow) {
                sounds.FromBelowEruption(Plan.Target);
                if (!LeviathanTuning.BelowAOn.Enabled || SoundOnce(Bursting, "From below A's eruption EmergeFromGround1"))
                    LeviathanWarnings.Host(this, WarningCue.BelowOut, 0, Plan.Target);
            }
            Happened(Plan);
        }

        /// <summary>From below's emerge warning under the spot: the eruption follows after a rolled
        /// delay, the head creeping up to it meanwhile.</summary>
        private void EmergeWarning() {
            if (Plan == null) return;
            // The delay is uniform between the tunings, with at least 0.1 s and max raised to min.
            float a = Mathf.Max(.1f, LeviathanTuning.FromBelowEmergeMin.Current), b = Mathf.Max(a, LeviathanTuning.FromBelowEmergeMax.Current);
            EmergeDelay = a + (b - a) * (float)rng.NextDouble();
            EmergeWarnedAt = Now;
            // The head creeps over the metres left to WarnUntil in that delay, at least 0.5 m/s; 6
            // m in 2 s gives 3 m/s.
            creepSpeed = Mathf.Max(.5f, (Plan.WarnUntil - (Head - Plan.Offset)) / EmergeDelay);
            float rise = Rise(Head, out var ground);
            LeviathanRuntime.Debug($"{Label}: attack mode: From below: under the spot ({FlatDistance(ground, Plan.Target):0.0} m from it, the head's top {-(rise + Radius):0.0} m down); the emerge warning, erupting in {EmergeDelay:0.00} s");
            sounds.EmergeWarning(Plan.Target);
            LeviathanWarnings.Host(this, WarningCue.BelowWarn, EmergeDelay, Plan.Target);
            // The emerge cue goes out with this state.
            pendingCue |= LeviathanSync.Cue.Emerge;
            SendState();
        }

        private void Happened(AttackPlan plan) {
            // The submerge markers clear, and the kind counts as happened.
            SubmergedAt = SubmergedTime = -1;
            Count(HappenedCount, plan.Kind);
            LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(plan.Kind)} happened" +
                (plan.Peak != null ? $" (arc {plan.Height:0} m high, {plan.ArcLength:0} m long, launched {plan.Launch:0} m from the target{(plan.Kind == AttackKind.Leap ? $", breaking out {plan.RunUp:0} m ahead of the head" : " (from the head)")}; {plan.Shape})" : "") +
                "; this session (happened / chosen): " + Counts());
            SetState(WormState.Attacking, LeviathanAttack.Name(plan.Kind));
            // If the head is already out, its break-out cues play at once.
            if (headOut == true) LeftTheGround();     // the head is already out of the ground
            breakInDue = headOut == true && (plan.Kind == AttackKind.Leap || plan.Kind == AttackKind.FromBelow);
        }

        private void Attack() {
            if (Plan == null) { Recover("no plan"); return; }
            // The distance into the plan drives the attack.
            float s = Head - Plan.Offset;
            if (Plan.Kind == AttackKind.Charge) {
                var ahead = At(Head).Position;
                if (!brokeOut && s >= Plan.BreakOut) {
                    brokeOut = true;
                    if (!LeviathanTuning.ChargeAOn.Enabled || SoundOnce(Bursting, "Charge A's break-out EmergeFromGround1"))
                        LeviathanWarnings.Host(this, WarningCue.ChargeOut, 0, ahead);
                }
                // A charge skims dirt every DirtSkimEvery metres while the head is near the
                // surface.
                if (brokeOut && Head - lastSkim >= LeviathanTuning.DirtSkimEvery.Current) { lastSkim = Head; if (Rise(Head, out var skimG) > -Radius) LeviathanDirt.Skim(skimG); }
            }
            if (s < Plan.DiveAt) return;
            // past the dive point the attack ends once the head is fully under the ground, or
            // SubmergeGiveUp metres later
            float rise = Rise(Head, out var _);
            // Past the dive point, the attack waits until the head's top is under the ground, or
            // until SubmergeGiveUp metres past the dive.
            if (rise + Radius >= 0 && s < Plan.DiveAt + SubmergeGiveUp) return;
            // Recorded so Recovering eases from this speed.
            SubmergedAt = Head;
            SubmergedSpeed = Speed;
            SubmergedTime = Now;
            LeviathanRuntime.Debug($"{Label}: attack mode: {LeviathanAttack.Name(Plan.Kind)}: the head is fully under the ground {s - Plan.DiveAt:0} m after the dive point (its top {-(rise + Radius):0.0} m down); easing from {Speed:0} to {RecoverySpeedNow:0} m/s over {SpeedEase:0.#} s");
            // Quiet for the charge, or with the ground break off.
            bool quiet = Plan.Kind == AttackKind.Charge || !LeviathanTuning.GroundBreakOn.Enabled;
            sounds.Dive(Plan.Dive, quiet);
            pendingCue |= LeviathanSync.Cue.Dive | (quiet ? LeviathanSync.Cue.DiveQuiet : LeviathanSync.Cue.None);
            Recover("the attack is over");
        }

        private void Recover(string why) {
            sounds.StopPrep();
            // Recovery lasts RecoveryTime seconds.
            StateUntil = Now + LeviathanRuntime.Settings.RecoveryTime;
            SetState(WormState.Recovering, why);
        }

        private void AfterRecovery() {
            GiveUp($"its attack ({(Chosen.HasValue ? LeviathanAttack.Name(Chosen.Value) : "?")}) and recovery are over");
        }

        private void GiveUp(string why) {
            float cooldown = LeviathanRuntime.Settings.AttackCooldown;
            // The cooldown starts now. With no cooldown, there is nothing to log as over.
            CooldownUntil = Now + cooldown;
            cooldownLogged = cooldown <= 0;
            LeviathanRuntime.Debug($"{Label}: attack mode over ({why}); back to roaming" +
                (cooldown > 0 ? $", no new attack for {cooldown:0} s" : ""));
            LeviathanRuntime.Debug($"{Label}: attack mode cost: {HuntCost}");
            ResetHuntCost();
            Target = null;
            Chosen = null;
            Plan = null;
            sounds.StopPrep();
            Host.StopChasing();
            SetState(WormState.Roaming, why);
            // A new relocation wait starts.
            ScheduleRelocation();
            // back to roaming from the first deep spot ahead
            float s = Cut(false);
            if (s >= 0) ReplaceFrom(s, "back to roaming after the hunt", false, (start, heading) => {
                NewSegment(start, heading, ContinuationLead, s, "back to roaming after the hunt");
                return null;
            });
        }

        /// <summary>Outside the warning and the attack: warns once when the head is underground and
        /// a second of travel ahead the path is above it.</summary>
        private void SurfacingWarning() {
            // The attack states have their own warnings.
            if (State == WormState.Warning || State == WormState.Attacking) return;
            bool under = Rise(Head, out _) + Radius * .9f < 0f;
            // Looks Speed metres ahead, one second of travel.
            bool rising = Rise(Head + Speed, out var ahead) + Radius * .9f > 0f;
            // Warns once per rise, and re-arms once the path ahead is under the ground again.
            if (under && rising && !surfacingWarned) {
                surfacingWarned = true;
                sounds.SurfacingWarning(ahead);
                return;
            }
            if (under && !rising) surfacingWarned = false;
        }

        // --- the mouth ---

        private void Ate() => lastEat = Now;

        private void Mouth(float dt, float headRise) {
            if (!Body.HasMouth) return;
            // Open while attacking (unless the head is more than two radii under), for 2 s after a
            // kill, or while the head is more than a radius above the ground.
            bool open = State == WormState.Attacking && headRise > -2 * Radius || Now - lastEat < EatFor
                        || headRise > Radius;
            // Moves at MouthOpens per second when opening and MouthCloses per second when closing.
            Body.SetMouth(Mathf.MoveTowards(Body.MouthOpen, open ? 1 : 0, dt * (open ? MouthOpens : MouthCloses)));
        }

        // --- smooth body built in the background ---

        /// <summary>Swaps to the background-built smooth body as soon as it is ready; a build that
        /// fails (or comes out at another length) leaves the worm on its current body, with the
        /// reason said once.</summary>
        private void SwapSmooth() {
            // Does nothing until the background job has a result.
            if (smoothJob is null || !smoothJob.Poll(out var fresh, out string failure)) return;
            smoothJob = null;
            // A body of another length is refused, since every pose depends on Body.Length.
            if (fresh != null && Mathf.Abs(fresh.Length - Body.Length) > .01f) {
                failure = $"the smooth body is {fresh.Length:0.0} m, not {Body.Length:0.0} m";
                fresh.Destroy();
                fresh = null;
            }
            if (fresh == null) {
                // For the vanilla look the failure is only logged.
                if (Body.Look == "vanilla") {
                    LeviathanRuntime.Debug($"{Label}: the vanilla mesh can't be read back from the GPU ({failure}); it bends {Body.Bending}");
                    return;
                }
                LeviathanBody.Warn(Body.Look, $"{Label}: {Body.Look}'s mesh can't be read back from the GPU ({failure}); it keeps bending {Body.Bending}");
                return;
            }
            // The layer and mouth carry over to the new body.
            int layer = Body.Layer;
            float mouth = Body.MouthOpen;
            Body.Destroy();
            Body = fresh;
            if (layer >= 0) Body.SetLayer(layer);
            Body.SetMouth(mouth);
            LeviathanRuntime.Debug($"{Label}: {(Body.Look == "vanilla" ? "the vanilla" : Body.Look + "'s")} body now bends {Body.Bending}: {Body.SpineBones} bones of our own every 4 m, the same {Body.Length:0} m; its mesh: {Body.Carries}");
        }

        // --- nested types ---

        private sealed class Segment {
            /// <summary>
            /// A path in its own local distances, placed on the followed path.
            /// </summary>
            public LeviathanPath Path;
            /// <summary>
            /// Where the path's local 0 sits on the followed path; a local distance is s − Offset.
            /// </summary>
            public float Offset;
            public int Number;
            /// <summary>
            /// The turn limit it was planned with; 0 for none.
            /// </summary>
            public float Limit;
            /// <summary>
            /// The attack plan placed on this segment, if any.
            /// </summary>
            public AttackPlan Attack;
            /// <summary>
            /// Where the next segment starts: JoinAfterEnd past this path's end.
            /// </summary>
            public float Join => Offset + Path.End + JoinAfterEnd;
            public string Cause = "";
        }

        private sealed class GroundRun {
            /// <summary>
            /// S0 and S1 are the first and latest touching samples; G0 and G1 are the ground there.
            /// </summary>
            public float S0;
            public float S1;
            /// <summary>
            /// HoleS and the other Hole fields are the sample that came closest to the ground.
            /// </summary>
            public float HoleS;
            public Vector3 G0;
            public Vector3 G1;
            public Vector3 HoleG;
            public Vector3 Side0;
            public Vector3 Side1;
            public Vector3 HoleSide;
            public float Half0;
            public float Half1;
            public float HoleHalf;
            public LeviathanDirt.Surface Surface0;
            public LeviathanDirt.Surface Surface1;
            /// <summary>
            /// MaxValue until the first touching sample.
            /// </summary>
            public float Nearest = float.MaxValue;
            /// <summary>
            /// MinValue, so the first sample gets a furrow point.
            /// </summary>
            public float LastFurrow = float.MinValue;
            /// <summary>
            /// Stays true until a sample doesn't touch.
            /// </summary>
            public bool Open = true;
            public readonly List<FurrowPoint> Furrow = [];
        }

        internal sealed class TightTurn {
            /// <summary>
            /// The tightest point of a stretch of tight samples, with the limit it fell under.
            /// </summary>
            public Vector3 At;
            public float Radius;
            public float Limit;
            public float Time;
            public bool Sideways;
            public string What = "";
        }

        private struct Crossing {
            /// <summary>
            /// S is where the body met the structure; Share scales its spray.
            /// </summary>
            public float S;
            public Vector3 At;
            public Vector3 Normal;
            public LeviathanDirt.Surface Surface;
            public float Share;
            public Vector3 Side;
            public float Half;
        }

        private struct FurrowPoint {
            /// <summary>
            /// The ground points on each side of the body at S, their outward throw directions, and
            /// which sides apply.
            /// </summary>
            public float S;
            public Vector3 Left;
            public Vector3 Right;
            public Vector3 OutLeft;
            public Vector3 OutRight;
            public bool HasLeft;
            public bool HasRight;
            public LeviathanDirt.Surface Surface;
        }

        private enum PlanStage {
            /// <summary>
            /// None: no choice in progress; Chosen: planning the chosen attack; Others: trying the
            /// fallback attacks.
            /// </summary>
            None,
            Chosen,
            Others,
        }

        internal enum WormState {
            /// <summary>
            /// Roaming, then Approaching, Preparing, Warning, Attacking and Recovering make up one
            /// hunt; GiveUp returns to Roaming from any of them.
            /// </summary>
            Roaming,
            Approaching,
            Preparing,
            Warning,
            Attacking,
            Recovering,
        }
    }
}
