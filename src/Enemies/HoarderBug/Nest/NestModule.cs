/*
 * Runs one shared Hoarding Bug nest per round, with the host deciding everything and clients
 * mirroring it. On the host, Tick places the nest at the first eligible bug's nest position,
 * points bugs at its door spot, scores the bugs near it, grows it stage by stage and moves bugs
 * and loose items out of each grown model. Game hooks add the items bugs drop at home and redirect
 * their nest choices. A client's hit travels to the host as Nest.Hit, and only the host applies
 * damage, storing and breaking; it then broadcasts Nest.State, Nest.Store, Nest.Break, Nest.Defend
 * and Nest.Warning so each client applies the same result. A second, phased path spawns a
 * pre-formed nest once the round's scrap values sync, and both paths share the static
 * BugNest.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.ItemUse;
using BestiaryRedux.Net;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

/// <summary>
/// The Hoarding Bug nest: one built nest per round that the bugs use instead of
/// their own nest spots.
///
/// The host places it at a bug's chosen nest spot, grows it stage by stage from the
/// bugs near it and the items they bring home, stores items in it and lets bugs go
/// inside. Players can hit or shoot it; its bugs then get angry and come to defend
/// it, and a broken nest drops what it stored. On landing the host may also spawn a
/// pre-formed nest with its own bugs and scrap. Clients follow the host's state and
/// report their hits to the host, which decides.
/// </summary>
internal class NestModule : Module
{
    public override string Name => "Hoarding Bug nest";
    /// <summary>
    /// Both conditions must hold: the shared nest setting has to be on and the asset bundle has to
    /// have loaded, or the module stays off.
    /// </summary>
    public override bool ShouldRun =>
        SharedSettings.Get<bool>(HoarderBugConfig.Nest) && Bundle.Loaded;
    public override bool NeedsClients => true;

    /// <summary>
    /// These names are the channel keys that host and clients must agree on, and each payload
    /// written under a name has to be read back in exactly the same order and types by its handler.
    /// </summary>
    private const string StateMessage = "Nest.State";
    private const string StoreMessage = "Nest.Store";
    private const string BreakMessage = "Nest.Break";
    private const string HitMessage = "Nest.Hit";
    private const string DefendMessage = "Nest.Defend";
    /// <summary>
    /// Radius in metres around the pivot; any living enemy that isn't a Hoarding Bug inside it
    /// makes Blocked hold the next grow back.
    /// </summary>
    private const float EnemyNear = 12f;
    /// <summary>
    /// A sample point of the nest farther than this from a player's camera is never counted as seen
    /// in Sees.
    /// </summary>
    private const float SightRange = 60f;
    /// <summary>
    /// Added to the shown model's reach to give the farthest a melee hitter may stand from the
    /// pivot; for shotgun hits ShotRange is added instead.
    /// </summary>
    private const float HitReach = 3f;
    /// <summary>
    /// Per-player spacing between accepted hits: with hits at 0.0 s, 0.2 s and 0.3 s, the second is
    /// dropped (0.2 &lt; 0.25) and the third counts because it's measured from the last accepted
    /// one.
    /// </summary>
    private const float HitEvery = 0.25f;
    /// <summary>
    /// Shots farther than ShotRange or more than ShotCone degrees off the barrel don't count; shots
    /// beyond ShotFullRange count but deal only 1 damage.
    /// </summary>
    private const float ShotRange = 30f;
    private const float ShotCone = 30f;
    private const float ShotFullRange = 15f;
    /// <summary>
    /// Seconds of anger given to each nest bug by Defend; a break adds it on top of what's left, a
    /// surviving hit only tops it up.
    /// </summary>
    private const float AngryFor = 18f;
    // how long after a hit the bugs inside come out, after the warning sound
    private const float WarningDelay = 1.5f;
    /// <summary>
    /// Sent by the host with an empty payload; a client that receives it plays the warning on its
    /// current nest.
    /// </summary>
    internal const string WarningMessage = "Nest.Warning";
    private const float DefendRange = 25f;
    /// <summary>
    /// Seconds a bug that found no path to the nest is skipped by AssignBugs before it's tried
    /// again.
    /// </summary>
    private const float UnreachableRetry = 30f;
    /// <summary>
    /// Weapon codes written into the hit message; the host uses them to pick the reach, the damage
    /// and whether a shotgun must be in hand.
    /// </summary>
    private const byte Melee = 0;
    private const byte Shotgun = 1;

    /// <summary>
    /// Set by the constructor so static entry points such as Active and LocalHit can reach the
    /// module.
    /// </summary>
    private static NestModule? instance;

    /// <summary>
    /// The hidden object carrying the NestRunner component; created in RegisterHooks and destroyed
    /// in OnDisable.
    /// </summary>
    private GameObject? runner;
    /// <summary>
    /// Time.time thresholds for the host's throttled work in Tick: nextLook covers placement or bug
    /// assignment once a second, nextBugs counting every 5 s, nextGrow growing every 3 s.
    /// </summary>
    private float nextLook;
    private float nextBugs;
    private float nextGrow;
    /// <summary>
    /// -1 means no delayed exit is pending; otherwise the time at which the bugs inside come out
    /// after a hit that didn't break the nest, for the player whose id is in outFor.
    /// </summary>
    private float outAt = -1;
    private ulong outFor;
    private float nextInside;
    /// <summary>
    /// The last reason logged for a waiting grow, so each reason is logged once and only again
    /// after it changes or the grow succeeds.
    /// </summary>
    private string lastWait = "";
    private float lastScoreLog;
    /// <summary>
    /// Last accepted hit time per player client id, used for the HitEvery spacing; cleared with the
    /// nest.
    /// </summary>
    private readonly Dictionary<ulong, float> lastHit = new();
    /// <summary>
    /// Bug to the time it may be tried again; the key stays after the time passes, so the "can't
    /// reach" log isn't repeated for that bug.
    /// </summary>
    private readonly Dictionary<HoarderBugAI, float> unreachable = new();
    /// <summary>
    /// Holds the host's latest state when it arrives while the module is off; a later state
    /// replaces an earlier one.
    /// </summary>
    private Snapshot? waiting;

    internal NestModule()
    {
        // Handlers are registered here, before the module is ever on, so each one checks Active
        // itself or, for the state, keeps it for later.
        instance = this;
        NetChannel.On(StateMessage, OnState);
        NetChannel.On(StoreMessage, OnStore);
        NetChannel.On(BreakMessage, OnBreak);
        NetChannel.On(HitMessage, OnHit);
        NetChannel.On(DefendMessage, OnDefend);
        NetChannel.On(WarningMessage, (sender, reader) =>
        {
            // Only a client acts on a warning, and only if the host sent it and a nest exists
            // locally.
            if (Active && !NetChannel.IsHost && sender == NetChannel.HostClientId &&
                BugNest.Current is { } nest)
                Run(() => NestSounds.Warn(nest));
        });
        NetChannel.On("Nest.Release", (sender, reader) =>
        {
            // Release and inside messages are handed straight to NestBodies and NestInside, which
            // read their own payloads.
            if (Active)
                Run(() => NestBodies.OnRelease(sender, reader));
        });
        NetChannel.On("Nest.Inside", (sender, reader) =>
        {
            if (Active)
                Run(() => NestInside.OnInside(sender, reader));
        });
        // A player who becomes ready while a nest exists is sent the full state alone; on a client
        // SendAll returns without sending.
        NetworkModule.PlayerReady += id => Run(() =>
        {
            if (BugNest.Current is not null)
                SendState(new[] { id });
        });
    }

    internal static bool Active => instance is { State: ModuleState.On };

    /// <summary>
    /// Each Hook call pairs a subscription with its removal; after the hooks, the runner object is
    /// created and given this module.
    /// </summary>
    protected override void RegisterHooks()
    {
        Hook(() => On.HoarderBugAI.DropItem += HoarderBugAI_DropItem,
            () => On.HoarderBugAI.DropItem -= HoarderBugAI_DropItem);
        Hook(() => On.HoarderBugAI.ChooseNestPosition += HoarderBugAI_ChooseNestPosition,
            () => On.HoarderBugAI.ChooseNestPosition -= HoarderBugAI_ChooseNestPosition);
        Hook(() => On.HoarderBugAI.SyncNestPositionClientRpc += HoarderBugAI_SyncNestPositionClientRpc,
            () => On.HoarderBugAI.SyncNestPositionClientRpc -= HoarderBugAI_SyncNestPositionClientRpc);
        Hook(() => On.ShotgunItem.ShootGun += ShotgunItem_ShootGun,
            () => On.ShotgunItem.ShootGun -= ShotgunItem_ShootGun);
        Hook(() => On.StartOfRound.ShipHasLeft += StartOfRound_ShipHasLeft,
            () => On.StartOfRound.ShipHasLeft -= StartOfRound_ShipHasLeft);
        Hook(() => On.StartOfRound.OnDestroy += StartOfRound_OnDestroy,
            () => On.StartOfRound.OnDestroy -= StartOfRound_OnDestroy);
        Hook(() => On.RoundManager.SyncScrapValuesClientRpc += RoundManager_SyncScrapValuesClientRpc,
            () => On.RoundManager.SyncScrapValuesClientRpc -= RoundManager_SyncScrapValuesClientRpc);
        Hook(() => On.StartOfRound.StartGame += StartOfRound_StartGame,
            () => On.StartOfRound.StartGame -= StartOfRound_StartGame);

        runner = new GameObject("BestiaryRedux Nest");
        // The runner survives scene loads and is hidden from the hierarchy and from saving, so it
        // lasts until OnDisable destroys it.
        UnityEngine.Object.DontDestroyOnLoad(runner);
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<NestRunner>().Init(this);

        // the host sent its state while this module was off: a client applies it now
        if (waiting is { } early)
        {
            // Cleared before scheduling so the early state is applied once; the host never applies
            // a snapshot, as its own state is the source.
            waiting = null;
            if (!NetChannel.IsHost)
                Runner.EndOfFrame("Nest state", () => Run(() => Apply(early)));
        }
    }

    /// <summary>
    /// Turning the module off removes the nest with true, logged as putting its stored items back
    /// around it, whereas Clear passes false and leaves them with the level.
    /// </summary>
    protected override void OnDisable()
    {
        if (runner != null)
            UnityEngine.Object.Destroy(runner);
        runner = null;
        NestHiddenBug.ReleaseAll();
        NestSounds.Forget();
        outAt = -1f;
        if (BugNest.Current is { } nest)
        {
            Log.Debug($"Nest: module turned off, {nest.StoredCount} stored items put back round it");
            nest.Remove(true);
            BugNest.Current = null;
        }
        lastHit.Clear();
        unreachable.Clear();
    }

    internal void Report(Exception e) => ReportError(e);

    private void HoarderBugAI_DropItem(On.HoarderBugAI.orig_DropItem orig, HoarderBugAI self,
        NetworkObject item, Vector3 targetFloorPosition, bool droppingInNest)
    {
        // The held item is read before the original drop runs, because the check afterwards needs
        // the bug to have let go of it.
        var held = self.heldItem?.itemGrabbableObject;
        orig(self, item, targetFloorPosition, droppingInNest);
        // Only a drop into the nest, after which the bug holds nothing, counts as bringing the
        // item home.
        if (!droppingInNest || held == null || self.heldItem is not null)
            return;

        Run(() => BroughtHome(self, held));
    }

    private void HoarderBugAI_ChooseNestPosition(On.HoarderBugAI.orig_ChooseNestPosition orig,
        HoarderBugAI self)
    {
        orig(self);
        Run(() =>
        {
            // A bug already using the nest, one not running the nest variant, or one with no path
            // to the door spot keeps the position the game just chose.
            if (BugNest.Current is not { } nest || nest.Uses(self) ||
                !HoarderBugVariants.Runs(self, "the nest") ||
                !NestSite.Reachable(self.transform.position, nest.BugSpot))
                return;
            self.nestPosition = nest.BugSpot;
            // Both the local nestPosition and the server RPC are set, so the owner and every
            // client see the nest's door spot.
            self.SyncNestPositionServerRpc(nest.BugSpot);
        });
    }

    private void HoarderBugAI_SyncNestPositionClientRpc(
        On.HoarderBugAI.orig_SyncNestPositionClientRpc orig, HoarderBugAI self,
        Vector3 newNestPosition)
    {
        orig(self, newNestPosition);
        // Only the owner acts, only in behaviour state 1, and only when the synced position
        // matches the one it holds within 0.1 m (0.01 squared); clearing inReturnToNestMode is the
        // redirect.
        Run(() =>
        {
            // a bug on its way home goes to the new nest position instead
            if (!self.IsOwner || self.currentBehaviourStateIndex != 1 ||
                (self.nestPosition - newNestPosition).sqrMagnitude > 0.01f)
                return;
            self.inReturnToNestMode = false;
        });
    }

    private void StartOfRound_ShipHasLeft(On.StartOfRound.orig_ShipHasLeft orig, StartOfRound self)
    {
        orig(self);
        // The nest goes with the level when the ship leaves; Tick also clears it every frame while
        // in orbit.
        Run(() => Clear("the ship left"));
    }

    private void StartOfRound_StartGame(On.StartOfRound.orig_StartGame orig, StartOfRound self)
    {
        orig(self);
        // the landing: the host starts the round's pre-formed nest over
        Run(() =>
        {
            // Only the host resets the pre-formed nest for the landing; clients get any pre-formed
            // nest through the state.
            if (NetChannel.IsHost)
                PreformLanded();
        });
    }

    private void RoundManager_SyncScrapValuesClientRpc(
        On.RoundManager.orig_SyncScrapValuesClientRpc orig, RoundManager self,
        NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        orig(self, spawnedScrap, allScrapValue);
        // Runs on every peer: each keeps the pre-formed scrap in the level total, and only the
        // host goes on to try the pre-formed nest.
        Run(ScrapSynced);
    }

    private void StartOfRound_OnDestroy(On.StartOfRound.orig_OnDestroy orig, StartOfRound self)
    {
        // leaving the lobby removes the nest
        Run(() => Clear("left the lobby"));
        // The nest is cleared first, then the game's own OnDestroy runs.
        orig(self);
    }

    private void Clear(string why)
    {
        // Hidden bugs are released even when there's no nest; the hit, reachability and wait
        // bookkeeping is reset only when a nest existed.
        NestHiddenBug.ReleaseAll();
        if (BugNest.Current is null)
            return;
        Log.Debug($"Nest: removed ({why}); its {BugNest.Current.StoredCount} stored items go with the level");
        BugNest.Current.Remove(false);
        BugNest.Current = null;
        lastHit.Clear();
        unreachable.Clear();
        lastWait = "";
    }

    internal void Tick()
    {
        // Runs on every peer: sounds, bodies and the nest's own Tick happen everywhere, and
        // everything after the IsHost check below is host work.
        var round = StartOfRound.Instance;
        if (round == null)
            return;
        // In ship phase sounds and bodies are given null instead of the nest, and Clear then runs
        // each frame while in orbit.
        NestSounds.Tick(round.inShipPhase ? null : BugNest.Current);
        NestBodies.Tick(round.inShipPhase ? null : BugNest.Current);
        if (round.inShipPhase)
        {
            Clear("in orbit");
            return;
        }
        var nest = BugNest.Current;
        nest?.Tick();
        if (NetChannel.IsHost)
            TickPreform();
        if (nest is not null && nest.Ejected.Count > 0)
        {
            // Only the host releases ejected items across the network, but every peer empties the
            // list so it never grows on a client.
            if (NetChannel.IsHost)
                NestBodies.ReleaseEverywhere(nest,
                    nest.Ejected.Where(i => i != null).ToList());
            nest.Ejected.Clear();
        }

        if (nest is not null && !nest.Growth.Broken && nest.Growth.Stage > 0 &&
            nest.Growth.Health < nest.Growth.MaxHealth)
            // a damaged nest gets its broken model made ahead of the break
            nest.Made(NestStage.Broken);

        if (!NetChannel.IsHost)
            return;
        // the next stage's model is made ahead of the grow
        if (nest is not null && nest.Growth.ReadyToGrow)
            nest.Made((NestStage)(nest.Growth.Stage + 1));
        var now = Time.time;
        // With no nest the host looks once a second, and only while every client is ready; a
        // failed site in TryPlace pushes the next look 20 s out.
        if (nest is null)
        {
            if (now < nextLook)
                return;
            nextLook = now + 1f;
            if (ClientsReady())
                TryPlace();
            return;
        }

        // the settings are the host's; clients get them with the state
        nest.Growth.SpeedPercent = HoarderBugConfig.NestGrowthSpeed.Value;
        var storePerStage = HoarderBugConfig.NestStorePerStage.Value;
        // Store-per-stage and base health are sent to clients only when they change, so an
        // unchanged setting doesn't send state every frame.
        if (nest.Growth.StorePerStage != storePerStage)
        {
            nest.Growth.StorePerStage = storePerStage;
            SendState();
        }
        var setHealth = HoarderBugConfig.NestHealth.Value;
        if (nest.Growth.BaseHealth != setHealth)
        {
            nest.Growth.SetBaseHealth(setHealth);
            SendState();
        }

        // The delayed exit runs once: outAt goes back to -1 first, and clients get comeOut true so
        // their own nearby bugs also switch to chasing.
        if (outAt >= 0 && now >= outAt)
        {
            // the hit that didn't break it, now that the warning's been played
            outAt = -1f;
            var id = outFor;
            AllOut(nest, "hit");
            SendState();
            Defend(nest, id, true);
            SendAll(DefendMessage, (ref FastBufferWriter w) => { w.WriteValueSafe(id); w.WriteValueSafe(true); });
        }
        // A broken nest stops all further host work here, so nothing below counts, assigns or
        // grows it.
        if (nest.Growth.Broken)
        {
            // a broken nest from a high enough stage drops its chunk once
            if (!nest.ChunkDropped && nest.Growth.Stage >= SharedSettings.Get<int>(
                    HoarderBugConfig.NestChunkMinStage))
            {
                // A null broken model leaves ChunkDropped false, so the drop is tried again next
                // tick; it's set when the drop succeeds or the model has no chunk.
                var broken = nest.Made(NestStage.Broken);
                if (broken is not null)
                    nest.ChunkDropped = NestChunks.Drop(nest, broken, nest.Growth.Stage) ||
                        broken.Chunk is null;
            }
            return;
        }

        // Bugs going in and out are handled once a second, before the ClientsReady gate, so a nest
        // is emptied when an unmodded player is present.
        if (now >= nextInside)
        {
            nextInside = now + 1f;
            TickInside(nest, now);
        }
        // Assignment shares nextLook with placement: once a nest exists, each look is a pass of
        // AssignBugs.
        if (now >= nextLook)
        {
            nextLook = now + 1f;
            AssignBugs(nest);
        }
        // Counting bugs and growing pause while any client isn't ready, so the nest doesn't grow
        // then.
        if (!ClientsReady())
            return;
        if (now >= nextBugs)
        {
            nextBugs = now + 5f;
            CountBugs(nest);
        }
        if (now >= nextGrow)
        {
            nextGrow = now + 3f;
            TryGrow(nest, now, false);
        }
    }

    private void TryPlace()
    {
        // the nest goes where a bug inside has chosen its nest position
        var bug = Object.FindObjectsOfType<HoarderBugAI>()
            .FirstOrDefault(b => b != null && !b.isEnemyDead && b.choseNestPosition &&
                !b.isOutside && HoarderBugVariants.Runs(b, "the nest"));
        // The first living bug inside the building that has chosen a nest position and runs the
        // nest variant is used; with none, the host simply looks again a second later.
        if (bug == null)
            return;
        var spot = NestSite.Find(bug.nestPosition, out var note);
        if (spot is null)
        {
            Log.Debug($"Nest: not placed yet: {note}");
            // A site that can't be found waits 20 s instead of the usual 1 s before the next look.
            nextLook = Time.time + 20f;
            return;
        }

        var pivot = NestPlacement.Anchor(spot.Value);
        // The seed is between 1 and int.MaxValue - 1; clients compare it, with the pivot, to tell
        // a new nest from the current one.
        var seed = Random.Range(1, int.MaxValue);
        // The nest starts at stage 0 with a random turn; shape variation is the config percentage
        // over 100, so 25 becomes 0.25.
        var nest = new BugNest(pivot, Random.Range(0f, 360f), Vector3.zero, seed,
            HoarderBugConfig.NestShapeVariation.Value / 100f);
        nest.BugSpot = NestSite.Foot(pivot); // the door spot, before the first model
        nest.Growth.SpeedPercent = HoarderBugConfig.NestGrowthSpeed.Value;
        nest.Growth.BaseHealth = HoarderBugConfig.NestHealth.Value;
        nest.Growth.StorePerStage = HoarderBugConfig.NestStorePerStage.Value;
        BugNest.Current = nest;
        Log.Debug($"Nest: placed at {pivot} ({note}, from {HoarderBugItemUse.BugName(bug)}), " +
            $"turned {nest.Turn:0}°, seed {seed}, shape variation {nest.Variation * 100:0} %; " +
            "stage 0 (no model yet)");
        // The state goes out before assignment so clients already have the nest when bugs are
        // pointed at its door spot.
        SendState();
        AssignBugs(nest);
    }

    private void AssignBugs(BugNest nest)
    {
        var now = Time.time;
        foreach (var bug in Object.FindObjectsOfType<HoarderBugAI>())
        {
            // Bugs that haven't chosen a nest, already use this one, or don't run the nest variant
            // are left alone.
            if (bug == null || bug.isEnemyDead || !bug.choseNestPosition ||
                nest.Uses(bug) || !HoarderBugVariants.Runs(bug, "the nest"))
                continue;
            // a bug that can't reach the nest is tried again later
            if (unreachable.TryGetValue(bug, out var retry) && now < retry)
                continue;
            // A bug with no path is logged only the first time and skipped for UnreachableRetry
            // seconds: found unreachable at 100 s, it's tried again from 130 s.
            if (!NestSite.Reachable(bug.transform.position, nest.BugSpot))
            {
                if (!unreachable.ContainsKey(bug))
                    Log.Debug($"Nest: {HoarderBugItemUse.BugName(bug)} can't reach the nest; " +
                        "it keeps its own for now");
                unreachable[bug] = now + UnreachableRetry;
                continue;
            }
            // Reaching the nest clears the bug's retry entry, so a later failure logs again.
            unreachable.Remove(bug);
            bug.nestPosition = nest.BugSpot;
            bug.SyncNestPositionClientRpc(nest.BugSpot);
            Log.Debug($"Nest: {HoarderBugItemUse.BugName(bug)} uses the nest");
        }
    }

    /// <summary>
    /// Counts the bugs at the nest every 5 s and feeds the count, with that 5 s span, to the growth
    /// score.
    /// </summary>
    private void CountBugs(BugNest nest)
    {
        var near = 0;
        foreach (var bug in Object.FindObjectsOfType<HoarderBugAI>())
        {
            if (bug == null || bug.isEnemyDead || !nest.Uses(bug))
                continue;
            // a bug hidden inside the nest counts; the others by where they stand
            if (NestHiddenBug.IsHidden(bug) || (bug.transform.position - nest.BugSpot).magnitude <= 6f)
                near++;
        }
        nest.Growth.AddBugTime(near, 5f);
        // the score is logged at most once a minute
        if (near > 0 && Time.time - lastScoreLog >= 60f)
        {
            // Logged at most once a minute and only while some bug is at the nest.
            lastScoreLog = Time.time;
            Log.Debug($"Nest: score {nest.Growth.Score:0.0} ({near} bug{(near == 1 ? "" : "s")} at the nest)");
        }
    }

    private void BroughtHome(HoarderBugAI bug, GrabbableObject item)
    {
        var nest = BugNest.Current;
        // Only the host counts arrivals, and not for a broken nest, a bug that doesn't use it, or
        // while any client isn't ready.
        if (!NetChannel.IsHost || nest is null || nest.Growth.Broken || !nest.Uses(bug) ||
            !ClientsReady())
            return;
        var id = item.NetworkObjectId;
        // Scoring and Arrived run before the storage checks, so an item that stays in the pile
        // still counts toward growth.
        var added = nest.Growth.AddItem(id);
        if (added > 0f)
            Log.Debug($"Nest: score {nest.Growth.Score:0.0} (+{added:0.#} item \"{BugNest.ItemName(item)}\")");
        nest.Arrived(id);
        // A stage that doesn't store leaves every item where the bug dropped it.
        if (!nest.Growth.Stores)
            return;
        // A full nest leaves the item in the pile; Filling is compared against the growth's
        // capacity.
        if (!nest.Growth.HasRoom(nest.Filling))
        {
            Log.Debug($"Nest: \"{BugNest.ItemName(item)}\" stays in the pile: the nest is full " +
                $"({nest.Filling} / {NestGrowth.CapacityText(nest.Growth.Capacity)})");
            return;
        }
        StoreEverywhere(nest, item, "brought home by " + HoarderBugItemUse.BugName(bug));
    }

    /// <summary>
    /// Stores an item on the host and tells clients to store it too; returns true only when the
    /// host's store succeeded and the message was sent.
    /// </summary>
    private bool StoreEverywhere(BugNest nest, GrabbableObject item, string how)
    {
        if (!nest.Storable(item))
        {
            Log.Debug($"Nest: \"{BugNest.ItemName(item)}\" not stored ({how}): " +
                "it can't be stored safely; it stays at the nest");
            return false;
        }
        // Any active use of the item is stopped before storing, even if the store is then refused.
        ActiveUseTracker.Stop(item, "stored in the nest");
        var result = nest.Store(item.NetworkObjectId);
        // Refused, Failed and Gone send nothing; any other result is treated as stored and
        // broadcast.
        if (result is NestStoreResult.Refused or NestStoreResult.Failed or NestStoreResult.Gone)
            return false;
        SendAll(StoreMessage, (ref FastBufferWriter w) => w.WriteValueSafe(item.NetworkObjectId));
        Log.Debug($"Nest: \"{BugNest.ItemName(item)}\" stored ({how}); " +
            $"{nest.Filling} / {NestGrowth.CapacityText(nest.Growth.Capacity)} inside");
        return true;
    }

    /// <summary>
    /// Grows the nest one stage; force, used by the debug key, skips readiness and the blocking
    /// checks but still refuses a broken, stopped or stage-5 nest.
    /// </summary>
    internal void TryGrow(BugNest nest, float now, bool force)
    {
        if (!force && !nest.Growth.ReadyToGrow)
            return;
        if (force && (nest.Growth.Broken || nest.Growth.Stopped || nest.Growth.Stage >= 5))
            return;
        // Stage 5 is the top: a forced grow stops there, and the next stage is the current one
        // plus one.
        var next = (NestStage)(nest.Growth.Stage + 1);
        if (!force)
        {
            // what keeps the next stage from growing now, logged once per reason
            var whyNot = nest.Growth.WhyNotGrow(now, Blocked(nest, next));
            // A non-null reason means wait; an empty reason waits without logging, and a repeated
            // reason isn't logged again.
            if (whyNot is not null)
            {
                if (whyNot != lastWait && whyNot.Length > 0)
                    Log.Debug($"Nest: stage {(int)next} waits ({whyNot})");
                lastWait = whyNot;
                return;
            }

            // Cleared so the next wait reason is logged even if it equals the previous one.
            lastWait = "";
        }

        // A null model means the next stage is still being made, so the grow is tried again on a
        // later tick.
        var grown = nest.Made(next);
        if (grown is null)
        {
            lastWait = "its next model is being made";
            return;
        }

        if (!force)
            Log.Debug($"Nest: ready for stage {(int)next} (score {nest.Growth.Score:0.0})");
        // If the next model has no room where the current one stands, growth stops for good at
        // this stage and clients get the stop and its reason.
        var wont = NoRoom(nest.ShownResult, grown);
        if (wont != null)
        {
            nest.Growth.Stop();
            nest.StopReason = $"no room for stage {(int)next}: {wont}";
            Log.Debug($"Nest: stays at stage {nest.Growth.Stage} for good: {nest.StopReason}");
            SendState();
            return;
        }

        // The old door spot is kept to find items lying at it and to redirect bugs that were
        // heading to it.
        var oldSpot = nest.BugSpot;
        nest.Growth.Grow(now);
        nest.RefreshModel();
        // the door spot is found again outside the grown model and its carve
        var grownNow = nest.Model;
        // The new door spot must lie outside both the grown model (0.45 and 1.1 margins) and its
        // nav mesh carve, searched from the model's corner reach and the old spot.
        nest.BugSpot = NestSite.Foot(nest.Pivot, NestModel.CornerReach(grown), oldSpot,
            p => grownNow != null && (InCarve(grownNow, p) ||
                NestModel.Inside(grownNow, p, 0.45f, 1.1f)));
        Log.Debug($"Nest: grew to stage {(int)next}{(force ? " (debug key)" : "")}; " +
            $"health {nest.Growth.Health}/{nest.Growth.MaxHealth}");

        // Loose items inside the next stage's footprint and owned items at the old door are
        // gathered before anything is stored.
        var (inNest, atDoor) = Lying(nest, oldSpot, next);
        // what can't be stored is always carried out into the pile after a grow
        var unstorable = inNest.Concat(atDoor).Where(item => !nest.Storable(item)).ToList();
        var swallowed = new List<GrabbableObject>();
        var pile = new List<GrabbableObject>();
        // The room left is the capacity minus what's already stored; both lists are ordered oldest
        // arrival first and what's unstorable is taken out of them.
        NestGrowth.Swallow(NestGrowth.Room(nest.Growth.Capacity, nest.Filling),
            Oldest(nest, inNest.Except(unstorable)), Oldest(nest, atDoor.Except(unstorable)),
            swallowed, pile);
        // Each swallowed item is stored on the host and broadcast to clients one by one.
        foreach (var item in swallowed)
            StoreEverywhere(nest, item, "it grew over it");
        // what the new stage can't hold goes out onto the pile
        if (unstorable.Count > 0)
            NestBodies.ReleaseEverywhere(nest, unstorable);
        if (pile.Count > 0)
        {
            // Overflow items are laid out at pile spots, one spot per item.
            NestBodies.ReleaseEverywhere(nest, pile, nest.PileSpots(pile.Count));
            Log.Debug($"Nest: {pile.Count} item{(pile.Count == 1 ? "" : "s")} where it " +
                $"grew put out onto the pile: it's full " +
                $"({nest.Filling} / {NestGrowth.CapacityText(nest.Growth.Capacity)})");
        }

        // State is sent after the stores so clients rebuild the grown model with its new door
        // spot.
        SendState();
        // a bug that was going to walk to the old spot goes to the new one
        foreach (var bug in Object.FindObjectsOfType<HoarderBugAI>())
        {
            if (bug == null || bug.isEnemyDead)
                continue;
            // Any living bug whose nest position lies within 0.5 m of the old spot (0.25 squared)
            // is pointed at the new door spot.
            if (((bug.nestPosition - oldSpot).sqrMagnitude) <= 0.25f)
            {
                bug.nestPosition = nest.BugSpot;
                bug.SyncNestPositionClientRpc(nest.BugSpot);
            }
        }

        // Bugs are pushed out last, once the new model exists.
        PushBugsOut(nest);
    }

    /// <summary>
    /// Moves each visible living bug that stands inside the model or its carve to a free nav mesh
    /// spot with a clear walk from where it stands.
    /// </summary>
    private static void PushBugsOut(BugNest nest)
    {
        var model = nest.Model;
        if (model == null)
            return;
        // a bug hidden inside the nest stays where it is
        foreach (var bug in Object.FindObjectsOfType<HoarderBugAI>())
        {
            if (bug == null || bug.isEnemyDead || NestHiddenBug.IsHidden(bug))
                continue;
            // The same 0.45 and 1.1 margins as the door spot search decide whether a bug is inside
            // the model.
            if (!NestModel.Inside(model, bug.transform.position, 0.45f, 1.1f) &&
                !InCarve(model, bug.transform.position))
                continue;
            // a free spot on the nav mesh, outside the carve, with a clear way from the bug
            var from = bug.transform.position;
            // A candidate is snapped to the nav mesh within 1 m and rejected if it lies in the
            // carve or if Clear fails from the bug's position.
            var target = NestModel.FreeSpot(model, nest.Pivot, from, p =>
            {
                if (!NavMesh.SamplePosition(p, out var n, 1f, NavMesh.AllAreas) ||
                    InCarve(model, n.position) || !Clear(model, from, n.position))
                    return null;
                return n.position;
            }, 0.45f, 1.1f);
            if (target is null)
            {
                Log.Warning($"Nest: no free spot for a Hoarding Bug inside stage {nest.Growth.Stage} " +
                    $"at {bug.transform.position}");
                continue;
            }
            // This peer takes ownership first, since it then warps the agent and sets the server
            // position itself.
            if (!bug.IsOwner)
                bug.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId);
            // Height is zeroed so the bug turns only about the vertical; the squared length guard
            // avoids a zero look direction when the spot is right under the pivot.
            var toward = nest.Pivot - target.Value; toward.y = 0;
            bug.agent.Warp(target.Value);
            if (toward.sqrMagnitude > 0.0001f)
                bug.transform.rotation = Quaternion.LookRotation(toward);
            bug.serverPosition = target.Value;
            Log.Debug($"Nest: moved a Hoarding Bug out of stage {nest.Growth.Stage} to " +
                $"{target.Value}");
        }
    }

    /// <summary>
    /// Tests whether a point lies in the nav mesh obstacle's box in the model's local frame, padded
    /// 0.7 sideways, 1 below and 0.5 above; a model without an obstacle has no carve.
    /// </summary>
    internal static bool InCarve(GameObject model, Vector3 p)
    {
        var obstacle = model.GetComponent<NavMeshObstacle>();
        if (obstacle == null)
            return false;
        var local = model.transform.InverseTransformPoint(p) - obstacle.center;
        // With size (4, 2, 4) and a zero center the half size is (2, 1, 2), so a point is inside
        // when |x| and |z| are under 2.7 and y is between -2 and 1.5.
        var e = obstacle.size * 0.5f;
        return Mathf.Abs(local.x) < e.x + 0.7f && Mathf.Abs(local.z) < e.z + 0.7f &&
            local.y > -e.y - 1f && local.y < e.y + 0.5f;
    }

    /// <summary>
    /// Overloads Clear(string) by signature; true when the two points differ in height by under 1 m
    /// and a ray 0.6 m above the ground hits nothing that isn't part of the model.
    /// </summary>
    internal static bool Clear(GameObject model, Vector3 from, Vector3 to)
    {
        var a = from + Vector3.up * 0.6f;
        var b = to + Vector3.up * 0.6f;
        return Mathf.Abs(to.y - from.y) < 1f && !Physics.RaycastAll(a, b - a, (b - a).magnitude,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore).Any(h => !h.collider.transform.IsChildOf(model.transform));
    }

    private void TickInside(BugNest nest, float now)
    {
        // The inside handler is made on first use and kept on the nest.
        var inside = nest.Inside ?? (nest.Inside = new NestInside(nest));
        if (!ClientsReady())
        {
            // While any client isn't ready, every bug inside is let out and nothing else happens.
            if (inside.Rules.InsideCount > 0)
                AllOut(nest, "a player without the mod");
            return;
        }
        if (nest.Growth.Stage <= 0 || nest.Model == null)
            // nothing to go inside until a model's there
            return;
        // The per-stage limit and leave chance are copied from the config each pass, so a changed
        // setting applies on the next tick.
        inside.Rules.PerStage = HoarderBugConfig.BugsInsidePerStage.Value;
        inside.Rules.LeaveChance = HoarderBugConfig.BugLeaveChance.Value;
        var before = inside.Rules.InsideCount;
        inside.Rules.Tick(now, nest.Growth.Stage, inside.Mouths().Count, inside.Nearest);
        // State is sent only when the count inside changed during the tick.
        if (inside.Rules.InsideCount != before)
            SendState();
    }

    private static void AllOut(BugNest nest, string why)
    {
        if (nest.Inside is null || nest.Inside.Rules.InsideCount == 0)
            return;
        // The flag passed is false only for the exact reason string used in TickInside, so that
        // string must match for the call to behave differently.
        var n = nest.Inside.Rules.AllOut(nest.Inside.Mouths().Count, why != "a player without the mod");
        Log.Debug($"Nest: {n} of its bugs came out ({why})");
    }

    /// <summary>
    /// Why the next model can't be built where this one stands, or null if it can.
    /// </summary>
    private static string? NoRoom(NestGenerator.Result? now, NestGenerator.Result? next) =>
        NestPreform.NoRoom(now, next);

    /// <summary>
    /// Returns the first reason found, in order: an enemy near, a player seeing the next shape,
    /// then a player or enemy standing where it would grow; null means nothing blocks.
    /// </summary>
    private static string? Blocked(BugNest nest, NestStage next)
    {
        foreach (var enemy in RoundManager.Instance?.SpawnedEnemies ?? new List<EnemyAI>())
        {
            // Hoarding Bugs and dead enemies never block.
            if (enemy == null || enemy.isEnemyDead || enemy is HoarderBugAI)
                continue;
            if ((enemy.transform.position - nest.Pivot).magnitude < EnemyNear)
                return $"{enemy.enemyType?.enemyName ?? "an enemy"} is near";
        }
        // the shape it's about to take
        var space = nest.SpaceOf(next);
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                continue;
            if (Sees(player, nest, space))
                return $"{player.playerUsername} sees it";
        }
        var center = nest.Pivot + nest.Rotation * space.center;
        // The next shape's box, widened 0.2 m per side and turned with the nest, is tested
        // including trigger colliders, so enemy collision triggers count.
        foreach (var hit in Physics.OverlapBox(center, space.extents + Vector3.one * 0.2f,
            nest.Rotation, 524360, QueryTriggerInteraction.Collide))
        {
            var player = hit.GetComponentInParent<PlayerControllerB>();
            if (player != null && player.isPlayerControlled && !player.isPlayerDead)
                return $"{player.playerUsername} is where it would grow";
            var hitEnemy = hit.GetComponent<EnemyAICollisionDetect>();
            // A collider found through EnemyAICollisionDetect blocks only when its enemy is alive
            // and isn't a Hoarding Bug.
            if (hitEnemy != null && hitEnemy.mainScript != null && !hitEnemy.mainScript.isEnemyDead &&
                hitEnemy.mainScript is not HoarderBugAI)
                return $"{hitEnemy.mainScript.enemyType?.enemyName ?? "an enemy"} is where it would grow";
        }
        return null;
    }

    /// <summary>
    /// True when any of nine sample points of the next shape is in the camera's frame, within
    /// SightRange and not hidden behind anything other than the nest itself.
    /// </summary>
    private static bool Sees(PlayerControllerB player, BugNest nest, Bounds space)
    {
        var cam = player.gameplayCamera;
        if (cam == null)
            return false;
        var eye = cam.transform.position;
        // checked at three heights across the nest's footprint, not only at its center
        var right = Vector3.Cross(Vector3.up, nest.Pivot - eye).normalized * space.extents.x;
        // Samples are taken 0.3 m up, at half the shape's height and at 90 %, each at the
        // footprint center and one half-width to either side across the player's view.
        var heights = new[] { new Vector3(0, 0.3f, 0), new Vector3(0, space.size.y * 0.5f, 0),
            new Vector3(0, space.size.y * 0.9f, 0) };
        foreach (var h in heights)
        {
            var basePoint = nest.Pivot + nest.Rotation *
                new Vector3(space.center.x, 0, space.center.z) + h;
            foreach (var s in new[] { basePoint, basePoint + right, basePoint - right })
            {
                if ((s - eye).magnitude > SightRange)
                    continue;
                var viewport = cam.WorldToViewportPoint(s);
                // A point behind the camera (z at or below 0) or outside the 0 to 1 viewport range
                // can't be seen.
                if (viewport.z <= 0 || viewport.x < 0 || viewport.x > 1 ||
                    viewport.y < 0 || viewport.y > 1)
                    continue;
                // A line of sight that hits nothing means the point is seen.
                if (!Physics.Linecast(eye, s, out var hit,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
                    return true;
                // a sight ray that stops on the nest's own model still sees it
                if (hit.collider.transform.root.name.StartsWith("BestiaryRedux Nest_"))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sorted by each item's arrival order as the nest records it, smallest first.
    /// </summary>
    private static List<GrabbableObject> Oldest(BugNest nest, IEnumerable<GrabbableObject> items) =>
        items.OrderBy(i => nest.ArrivalOrder(i.NetworkObjectId)).ToList();

    /// <summary>
    /// Splits loose items into those inside the next stage's footprint and those at the old door
    /// spot; an item inside the footprint is never also counted at the door.
    /// </summary>
    private static (List<GrabbableObject> inNest, List<GrabbableObject> atDoor) Lying(
        BugNest nest, Vector3 oldSpot, NestStage stage)
    {
        // the next model's own footprint, in the nest's frame
        var bounds = nest.SpaceOf(stage);
        var center = nest.Pivot + nest.Rotation * bounds.center;
        // The inverse transform puts each item in the footprint's own frame, centered on the shape
        // and turned with the nest.
        var inverse = Matrix4x4.TRS(center, nest.Rotation, Vector3.one).inverse;
        var inNest = new List<GrabbableObject>();
        var atDoor = new List<GrabbableObject>();
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
        {
            // Held, pocketed and enemy-held items are skipped, as are parented items except
            // ragdoll bodies.
            if (item == null || item.isHeld || item.isPocketed || item.isHeldByEnemy)
                continue;
            if (item.parentObject != null && item is not RagdollGrabbableObject)
                continue;
            // a body counts only if it's loose and bugs may carry bodies
            if (item is RagdollGrabbableObject dropped &&
                (dropped.heldByEnemy || dropped.ragdoll == null ||
                    !SharedSettings.Get<bool>(HoarderBugConfig.BugsCarryBodies)))
                continue;
            // Only active, grabbable items outside the ship and elevator that aren't already
            // stored are considered.
            if (!item.deactivated && item.grabbable && !item.isInShipRoom && !item.isInElevator &&
                !nest.IsStored(item))
            {
                var local = inverse.MultiplyPoint3x4(item.transform.position);
                // Inside means within the half size plus 0.3 m sideways and plus 0.5 m vertically,
                // measured from the footprint's center.
                var in_ = Mathf.Abs(local.x) <= bounds.extents.x + 0.3f &&
                    Mathf.Abs(local.z) <= bounds.extents.z + 0.3f &&
                    Mathf.Abs(local.y) <= bounds.extents.y + 0.5f;
                // An item is at the door when the bugs list it as their item, with any status but
                // Stolen, and it lies within 2.5 m of the old door spot.
                var atDoorSpot = HoarderBugAI.HoarderBugItems.Any(h => h.itemGrabbableObject == item &&
                        h.status != HoarderBugItemStatus.Stolen) &&
                    (item.transform.position - oldSpot).magnitude < 2.5f;
                if (in_)
                    inNest.Add(item);
                else if (atDoorSpot)
                    atDoor.Add(item);
            }
        }
        return (inNest, atDoor);
    }

    /// <summary>
    /// A melee hit reports distance 0; returns false when the module isn't active.
    /// </summary>
    internal static bool LocalHit(PlayerControllerB player) => SendHit(player, Melee, 0f);

    /// <summary>
    /// The host handles the hit at once; a client sends the player id, weapon and distance to the
    /// host in that order.
    /// </summary>
    private static bool SendHit(PlayerControllerB player, byte weapon, float distance)
    {
        var module = instance;
        if (module is null || !Active)
            return false;
        return module.Run(() =>
        {
            if (NetChannel.IsHost)
                module.HostHit(player.playerClientId, weapon, distance);
            else
                NetChannel.SendToHost(HitMessage, (ref FastBufferWriter w) =>
                {
                    w.WriteValueSafe(player.playerClientId);
                    w.WriteValueSafe(weapon);
                    w.WriteValueSafe(distance);
                });
            return true;
        }, false);
    }

    private void OnHit(ulong sender, FastBufferReader reader)
    {
        // Only the host handles reports, and only while active.
        if (!NetChannel.IsHost || !Active)
            return;
        reader.ReadValueSafe(out ulong playerId);
        reader.ReadValueSafe(out byte weapon);
        reader.ReadValueSafe(out float distance);
        var player = BugNest.Player(playerId);
        // The reported player must belong to the client that sent the message, so a client can
        // report hits only for its own player.
        if (player == null || player.actualClientId != sender)
            return;
        Run(() => HostHit(playerId, weapon, distance));
    }

    private void ShotgunItem_ShootGun(On.ShotgunItem.orig_ShootGun orig, ShotgunItem self,
        Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        orig(self, shotgunPosition, shotgunForward);
        // only the player holding the shotgun judges the shot and reports it
        Run(() =>
        {
            var holder = self.playerHeldBy;
            // Only the local player holding the shotgun goes on; shots by enemies or from another
            // player's gun are ignored here.
            if (self.heldByEnemy != null || !self.isHeld || holder == null ||
                holder != GameNetworkManager.Instance?.localPlayerController)
                return;
            var nest = BugNest.Current;
            var area = nest?.HitArea;
            // Nothing counts without a hit area, on a broken nest, or at stage 0.
            if (nest is null || area == null || nest.Growth.Broken || nest.Growth.Stage <= 0)
                return;
            // The aim point is the bounds center projected onto the shot ray, kept in front of the
            // barrel; e.g. a center 10 m ahead and 2 m to the side gives the ray point 10 m out.
            var closest = shotgunPosition + shotgunForward *
                Mathf.Max(0, Vector3.Dot(area.bounds.center - shotgunPosition, shotgunForward));
            // The nearest point of the hit collider to that ray point is what's tested for range,
            // cone and line of sight.
            var point = area.ClosestPoint(closest);
            var distance = Vector3.Distance(shotgunPosition, point);
            if (distance > ShotRange ||
                Vector3.Angle(shotgunForward, point - shotgunPosition) > ShotCone)
                return;
            // Anything in the way that isn't under the nest's own root blocks the shot.
            if (Physics.Linecast(shotgunPosition, point, out var hit,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore) &&
                hit.collider.transform.root.name.StartsWith("BestiaryRedux Nest_") == false)
                return;
            SendHit(holder, Shotgun, distance);
        });
    }

    private void HostHit(ulong playerId, byte weapon, float distance)
    {
        // Applies a hit on the host: checks reach, weapon and spacing, then either damages the
        // nest and calls its bugs, or breaks it.
        var nest = BugNest.Current;
        var player = BugNest.Player(playerId);
        if (nest is null || player == null || player.isPlayerDead ||
            nest.Growth.Broken || nest.Growth.Stage <= 0)
            return;
        // a hit from farther than the nest's reach is ignored
        var range = (player.transform.position - nest.Pivot).magnitude;
        // The limit is measured from the player to the pivot: with a shown reach of 2 m, a melee
        // hit counts up to 5 m and a shot up to 32 m.
        if (range > NestVisual.Reach(nest.Shown) + (weapon == Shotgun ? ShotRange : HitReach))
        {
            Log.Debug($"Nest: hit from {player.playerUsername} ignored (too far: {range:0.0} m)");
            return;
        }
        // A shot counts only if the host sees a shotgun in that player's hands.
        if (weapon == Shotgun && player.currentlyHeldObjectServer is not ShotgunItem)
        {
            Log.Debug($"Nest: shot from {player.playerUsername} ignored (no shotgun in hand)");
            return;
        }
        var now = Time.time;
        // The time is recorded only for accepted hits, so hits spaced too closely don't push the
        // next allowed time out.
        if (lastHit.TryGetValue(playerId, out var last) && now - last < HitEvery)
            return;
        lastHit[playerId] = now;

        // Melee deals 1; a shot within 15 m deals the configured shot damage and a farther shot
        // deals 1, e.g. config 3 at 10 m gives 3 and at 20 m gives 1.
        var damage = weapon == Shotgun
            ? (distance <= ShotFullRange ? HoarderBugConfig.NestShotgunDamage.Value : 1)
            : 1;
        // A configured shot damage of 0 or less makes close shots do nothing.
        if (damage <= 0)
            return;
        var what = weapon == Shotgun
            ? $"shot by {player.playerUsername} from {distance:0.0} m"
            : $"hit by {player.playerUsername}";
        // A false from Growth.Hit is handled as the nest surviving: state goes out and the bugs
        // are sent to defend it.
        if (!nest.Growth.Hit(damage))
        {
            Log.Debug($"Nest: {what} (-{damage}), health {nest.Growth.Health}/{nest.Growth.MaxHealth}");
            SendState();
            Defend(nest, playerId, true);
            SendAll(DefendMessage, (ref FastBufferWriter w) => { w.WriteValueSafe(playerId); w.WriteValueSafe(true); });
            // the bugs inside come out after a warning
            if (nest.Inside is not null && nest.Inside.Rules.InsideCount > 0 && outAt < 0)
            {
                // Set only when no exit is pending, so further hits during the warning don't delay
                // the bugs coming out.
                outAt = Time.time + WarningDelay;
                outFor = playerId;
                NestSounds.Warn(nest);
                SendAll(WarningMessage, (ref FastBufferWriter w) => { });
            }
            return;
        }
        Log.Debug($"Nest: {what} (-{damage})");
        Break(nest, player);
    }

    /// <summary>
    /// Breaks the nest on the host and sends the break, the state and an anger message to clients,
    /// who then apply the same break.
    /// </summary>
    internal void Break(BugNest nest, PlayerControllerB by)
    {
        // the bugs inside all come out, and the stored items fall out
        var bugsInside = nest.Inside is not null && nest.Inside.Rules.InsideCount > 0;
        // Whether bugs were inside is taken before AllOut empties it, and any pending delayed exit
        // is cancelled.
        outAt = -1f;
        AllOut(nest, "broken");
        // A nest not yet broken is hit for its full health, which covers callers that break it
        // directly.
        if (!nest.Growth.Broken)
            nest.Growth.Hit(nest.Growth.Health);
        var items = nest.StoredItems.ToList();
        // One break spot per stored item; the lists stay paired by index in the message and in
        // ApplyBreak.
        var spots = nest.BreakSpots(items.Count);
        Log.Debug($"Nest: broken by {by.playerUsername} at stage {nest.Growth.Stage}; " +
            $"{items.Count} stored items fall out");
        ApplyBreak(nest, items.Select(i => i.NetworkObjectId).ToList(), spots, bugsInside);
        // Payload order: the item count, then each item's id and spot, then whether bugs were
        // inside; OnBreak reads it back in that order.
        SendAll(BreakMessage, (ref FastBufferWriter w) =>
        {
            w.WriteValueSafe(items.Count);
            for (var i = 0; i < items.Count; i++)
            {
                w.WriteValueSafe(items[i].NetworkObjectId);
                w.WriteValueSafe(spots[i]);
            }
            w.WriteValueSafe(bugsInside);
        });
        SendState();
        // On a break, bugs get extra anger but aren't switched to chasing.
        Defend(nest, by.playerClientId, false);
        SendAll(DefendMessage, (ref FastBufferWriter w) => { w.WriteValueSafe(by.playerClientId); w.WriteValueSafe(false); });
    }

    /// <summary>
    /// Shared by host and clients: shows the broken model, plays the sounds and burst, then
    /// releases each stored item that exists on this peer at its spot.
    /// </summary>
    private static void ApplyBreak(BugNest nest, List<ulong> ids, List<Vector3> spots,
        bool bugsInside)
    {
        // the broken model is shown first
        nest.RefreshModel();
        NestSounds.Break(nest, bugsInside);
        // A failing burst is logged and skipped so the items still fall out.
        try
        {
            NestBreak.Play(nest);
        }
        catch (Exception e)
        {
            Log.Warning($"Nest: the break burst failed ({e.GetType().Name}: {e.Message}); " +
                "the nest breaks without it");
        }
        for (var i = 0; i < ids.Count; i++)
        {
            var item = BugNest.Item(ids[i]);
            if (item != null)
                nest.Release(item, spots[i]);
        }
    }

    /// <summary>
    /// Runs on every peer, each on its local bugs; only the owner of a bug switches it to behaviour
    /// state 2.
    /// </summary>
    private static void Defend(BugNest nest, ulong playerId, bool comeOut)
    {
        var player = BugNest.Player(playerId);
        if (player == null)
            return;
        var angry = 0;
        var came = 0;
        foreach (var bug in Object.FindObjectsOfType<HoarderBugAI>())
        {
            // Bugs that don't use this nest, and hidden ones, are left alone.
            if (bug == null || bug.isEnemyDead || !nest.Uses(bug) || NestHiddenBug.IsHidden(bug))
                continue; // a bug hidden inside the nest
            // local on every client: each one's bugs get angry
            bug.angryAtPlayer = player;
            // With a timer at 5 s, a surviving hit sets it to 18 s while a break sets it to 23 s;
            // a negative timer counts as 0 before the addition.
            bug.angryTimer = comeOut ? Mathf.Max(bug.angryTimer, AngryFor) : Mathf.Max(bug.angryTimer, 0f) + AngryFor;
            angry++;
            // Only an owned bug within 25 m of the door spot that isn't already in state 2 is sent
            // to chase the player.
            if (comeOut && bug.IsOwner && bug.currentBehaviourStateIndex != 2 &&
                (bug.transform.position - nest.BugSpot).magnitude <= DefendRange)
            {
                bug.watchingPlayer = player;
                bug.targetPlayer = player;
                bug.timeSinceSeeingAPlayer = 0f;
                bug.lostPlayerInChase = false;
                bug.SwitchToBehaviourState(2);
                came++;
            }
        }
        Log.Debug($"Nest: {angry} of its bugs are angry at {player.playerUsername}" +
            (comeOut ? $", {came} come out to defend it" : ""));
    }

    /// <summary>
    /// Writes the whole nest to clients, to the given ones or to every modded client but the host;
    /// the field order must match OnState exactly.
    /// </summary>
    private static void SendState(IReadOnlyList<ulong>? to = null)
    {
        var nest = BugNest.Current;
        SendAll(StateMessage, (ref FastBufferWriter w) =>
        {
            // A false first field tells clients there's no nest and nothing else follows.
            w.WriteValueSafe(nest is not null);
            if (nest is null)
                return;
            w.WriteValueSafe(nest.Pivot);
            w.WriteValueSafe(nest.Turn);
            w.WriteValueSafe(nest.BugSpot);
            w.WriteValueSafe(nest.Growth.Stage);
            w.WriteValueSafe(nest.Growth.Broken);
            w.WriteValueSafe(nest.Growth.Stopped);
            w.WriteValueSafe(nest.Growth.Health);
            w.WriteValueSafe(nest.Growth.Score);
            w.WriteValueSafe(nest.Seed);
            w.WriteValueSafe(nest.Variation);
            // A nest with no shown result sends 0 as the hash.
            w.WriteValueSafe(nest.ShownResult?.Hash ?? 0); // the shape for the stage
            w.WriteValueSafe(nest.StopReason);
            var stored = nest.StoredItems.Select(i => i.NetworkObjectId).ToList();
            w.WriteValueSafe(stored.Count);
            foreach (var id in stored)
                w.WriteValueSafe(id);
            // Sent after the stored ids so the client keeps the host's capacity.
            w.WriteValueSafe(nest.Capacity);
            // the bugs inside the nest
            var mine = nest.Inside?.Rules.Inside.Where(b => b != null).Select(b => b.NetworkObjectId)
                .ToList() ?? new List<ulong>();
            w.WriteValueSafe(mine.Count);
            foreach (var id in mine)
                w.WriteValueSafe(id);
            // the pre-formed nest and its scrap
            w.WriteValueSafe(nest.Preformed);
            w.WriteValueSafe(nest.PreformInfo);
            w.WriteValueSafe(nest.PreformScrap.Count);
            foreach (var (id, value) in nest.PreformScrap)
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(value);
            }
        }, to);
    }

    private void OnState(ulong sender, FastBufferReader reader)
    {
        // Only state from the host counts, and the host ignores it.
        if (NetChannel.IsHost || sender != NetChannel.HostClientId)
            return;
        var snapshot = new Snapshot();
        reader.ReadValueSafe(out snapshot.Placed);
        if (snapshot.Placed)
        {
            reader.ReadValueSafe(out snapshot.Pivot);
            reader.ReadValueSafe(out snapshot.Turn);
            reader.ReadValueSafe(out snapshot.BugSpot);
            reader.ReadValueSafe(out snapshot.Stage);
            reader.ReadValueSafe(out snapshot.Broken);
            reader.ReadValueSafe(out snapshot.Stopped);
            reader.ReadValueSafe(out snapshot.Health);
            reader.ReadValueSafe(out snapshot.Score);
            reader.ReadValueSafe(out snapshot.Seed);
            reader.ReadValueSafe(out snapshot.Variation);
            reader.ReadValueSafe(out snapshot.Hash);
            reader.ReadValueSafe(out snapshot.StopReason);
            reader.ReadValueSafe(out int count);
            for (var i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out ulong id);
                snapshot.Stored.Add(id);
            }
            reader.ReadValueSafe(out snapshot.Capacity);
            reader.ReadValueSafe(out int inside);
            for (var i = 0; i < inside; i++)
            {
                reader.ReadValueSafe(out ulong id);
                snapshot.Inside.Add(id);
            }
            reader.ReadValueSafe(out snapshot.Preformed);
            reader.ReadValueSafe(out snapshot.PreformInfo);
            reader.ReadValueSafe(out int scrap);
            for (var i = 0; i < scrap; i++)
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int value);
                snapshot.PreformScrap.Add((id, value));
            }
        }
        // While the module is off, the snapshot is kept and applied once the hooks are registered.
        if (!Active)
        {
            waiting = snapshot;
            return;
        }
        Run(() => Apply(snapshot));
    }

    /// <summary>
    /// Brings the local nest in line with the host's snapshot, replacing it when the host has
    /// placed a different one.
    /// </summary>
    private static void Apply(Snapshot snapshot)
    {
        var nest = BugNest.Current;
        if (!snapshot.Placed)
        {
            nest?.Remove(false);
            BugNest.Current = null;
            return;
        }
        // A local nest more than 0.1 m from the host's pivot (0.01 squared) or with another seed
        // is removed and built anew.
        if (nest is null || nest.Pivot - snapshot.Pivot is var gap && gap.sqrMagnitude > 0.01f
            || nest.Seed != snapshot.Seed)
        {
            nest?.Remove(false);
            nest = BugNest.Current = new BugNest(snapshot.Pivot, snapshot.Turn, snapshot.BugSpot,
                snapshot.Seed, snapshot.Variation);
            Log.Debug($"Nest: the host placed it at {snapshot.Pivot}, turned " +
                $"{snapshot.Turn:0}°, seed {snapshot.Seed}, shape variation " +
                $"{snapshot.Variation * 100:0} %");
        }
        nest.HostHash = snapshot.Hash;
        nest.StopReason = snapshot.StopReason;
        nest.HostCapacity = snapshot.Capacity;
        var before = nest.Growth.Stage;
        // The door spot comes from the host, not found again here.
        nest.BugSpot = snapshot.BugSpot;
        // the growth first, so the model follows it
        nest.Growth.Apply(snapshot.Stage, snapshot.Broken, snapshot.Stopped, snapshot.Health,
            snapshot.Score);
        // The model is rebuilt after the growth values change, so it matches the host's stage and
        // broken flag.
        nest.RefreshModel();
        if (snapshot.Stage != before)
            Log.Debug($"Nest: stage {snapshot.Stage}{(snapshot.Broken ? " (broken)" : "")}");
        if (!snapshot.Broken)
        {
            // a broken nest holds nothing
            foreach (var id in snapshot.Stored)
                nest.Store(id);
        }
        // The bugs inside are matched to the host's list of ids.
        NestInside.Reconcile(nest, snapshot.Inside);
        nest.Preformed = snapshot.Preformed;
        nest.PreformInfo = snapshot.PreformInfo;
        // An empty scrap list leaves what the client already had, so scrap values aren't cleared
        // by a later state.
        if (snapshot.PreformScrap.Count > 0)
        {
            nest.PreformScrap.Clear();
            nest.PreformScrap.AddRange(snapshot.PreformScrap);
            ApplyPreformScrap(nest);
        }
    }

    private void OnStore(ulong sender, FastBufferReader reader)
    {
        if (NetChannel.IsHost || sender != NetChannel.HostClientId || !Active)
            return;
        reader.ReadValueSafe(out ulong id);
        // Only the host's store message counts; the item is stored only if a nest exists here.
        Run(() => BugNest.Current?.Store(id));
    }

    private void OnBreak(ulong sender, FastBufferReader reader)
    {
        if (NetChannel.IsHost || sender != NetChannel.HostClientId || !Active)
            return;
        // The whole payload is read before queueing the work, so the reader isn't used later.
        reader.ReadValueSafe(out int count);
        var ids = new List<ulong>();
        var spots = new List<Vector3>();
        for (var i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out Vector3 spot);
            ids.Add(id);
            spots.Add(spot);
        }
        reader.ReadValueSafe(out bool bugsInside);
        Run(() =>
        {
            if (BugNest.Current is not { } nest)
                return;
            // Marks the nest broken at health 0, keeping its stage, stopped flag and score.
            nest.Growth.Apply(nest.Growth.Stage, true, nest.Growth.Stopped, 0, nest.Growth.Score);
            ApplyBreak(nest, ids, spots, bugsInside);
            Log.Debug($"Nest: broken; {ids.Count} stored items fall out");
        });
    }

    private void OnDefend(ulong sender, FastBufferReader reader)
    {
        if (NetChannel.IsHost || sender != NetChannel.HostClientId || !Active)
            return;
        reader.ReadValueSafe(out ulong playerId);
        reader.ReadValueSafe(out bool comeOut);
        // Clients repeat the host's Defend on their own bugs.
        Run(() =>
        {
            if (BugNest.Current is { } nest)
                Defend(nest, playerId, comeOut);
        });
    }

    private static void SendAll(string name, NetChannel.Writer write,
        IReadOnlyList<ulong>? to = null)
    {
        // Only the host sends; a client call does nothing.
        if (!NetChannel.IsHost)
            return;
        // The local client is taken out so the host never messages itself.
        var targets = (to ?? NetworkModule.ModdedClients.ToList())
            .Where(c => c != NetChannel.LocalClientId).ToList();
        NetChannel.SendTo(name, targets, write, false);
    }

    /// <summary>
    /// Holds one decoded state message; its fields are filled in OnState's read order, not the
    /// order shown here.
    /// </summary>
    private sealed class Snapshot
    {
        public bool Placed;
        public Vector3 Pivot;
        public Vector3 BugSpot;
        public float Turn;
        public float Score;
        public int Stage;
        public int Health;
        public int Seed;
        public int Hash;
        public float Variation;
        public bool Broken;
        public bool Stopped;
        public string StopReason = "";
        public int Capacity;
        public List<ulong> Stored = new();
        public List<ulong> Inside = new();
        public bool Preformed;
        public string PreformInfo = "";
        public List<(ulong id, int value)> PreformScrap = new();
    }

    // the pre-formed nest: on landing the host may place a nest that's already grown,
    // with its own Hoarding Bugs and scrap stored inside
    private PreformPhase preformPhase;
    /// <summary>
    /// The pre-formed nest is a step machine, Idle to Models to Bugs to Items to Done, moved on by
    /// TickPreform; preformSince holds when the current step began, for its time limits.
    /// </summary>
    private bool preformTried;
    private float preformSince;
    /// <summary>
    /// The stage rolled from the config range, which may come down to what fits and to what the bug
    /// quota allows.
    /// </summary>
    private int preformWanted;
    private NestPreform.Bugs preformPlan;
    private readonly List<HoarderBugAI> preformBugs = new();
    private readonly List<GrabbableObject> preformItems = new();
    /// <summary>
    /// A System.Random of its own drives the rolls, picks and vent order; placement seed and turn
    /// still use Unity's Random.
    /// </summary>
    private readonly System.Random preformRng = new();

    private enum PreformPhase { Idle, Models, Bugs, Items, Done }

    /// <summary>
    /// The landing, on the host: the pre-formed nest may be tried again this round.
    /// </summary>
    private void PreformLanded()
    {
        // Clearing preformTried lets the next scrap sync try a pre-formed nest again.
        preformTried = false;
        preformPhase = PreformPhase.Idle;
        preformBugs.Clear();
        preformItems.Clear();
    }

    /// <summary>
    /// The round's scrap values are synced: the scrap total is kept, and the host
    /// tries the pre-formed nest once per round, a second later.
    /// </summary>
    private void ScrapSynced()
    {
        // Runs on every peer at each sync, so a level total set anew gets the pre-formed scrap
        // added back.
        KeepScrapTotal();
        if (!NetChannel.IsHost || preformTried)
            return;
        // Set before the delay, so a second sync in the same round doesn't start another attempt.
        preformTried = true;
        Runner.After(1f, () => Run(StartPreform));
    }

    private void StartPreform()
    {
        var round = RoundManager.Instance;
        var level = round?.currentLevel;
        // Levels that don't spawn enemies and scrap never get a pre-formed nest.
        if (round == null || level == null || !level.spawnEnemiesAndScrap)
            return;
        if (!Active || !ClientsReady())
        {
            Log.Debug("Nest: no pre-formed nest this landing (the module is off or paused)");
            return;
        }
        // A nest already placed this round stops the pre-formed one.
        if (BugNest.Current is not null)
            return;
        // Each level enemy with a prefab gives a pair of whether it's a nest-running Hoarding Bug
        // and its rarity.
        if (!NestPreform.CanSpawnBugs(level.Enemies
            .Where(e => e?.enemyType?.enemyPrefab != null)
            .Select(e => (NestBug(e) != null, e.rarity))))
        {
            Log.Debug($"Nest: no pre-formed nest on {level.PlanetName} (no Hoarding Bugs can spawn inside there)");
            return;
        }
        var chance = HoarderBugConfig.PreformedChance.Value;
        if (!NestPreform.Rolls(chance, false, preformRng))
        {
            Log.Debug($"Nest: no pre-formed nest this landing (the {chance} % roll said no)");
            return;
        }
        // The stage is rolled between the configured minimum and maximum with the same random
        // source.
        preformWanted = NestPreform.Stage(HoarderBugConfig.PreformedMinStage.Value,
            HoarderBugConfig.PreformedMaxStage.Value, preformRng);
        var spot = PreformSite(round, out var note);
        if (spot is null)
        {
            Log.Debug($"Nest: no pre-formed nest this landing: no spot for it ({note})");
            return;
        }

        var pivot = NestPlacement.Anchor(spot.Value);
        // Set up like a grown-placed nest, plus the Preformed flag.
        var seed = Random.Range(1, int.MaxValue);
        var nest = new BugNest(pivot, Random.Range(0f, 360f), Vector3.zero, seed,
            HoarderBugConfig.NestShapeVariation.Value / 100f);
        nest.BugSpot = NestSite.Foot(pivot);
        nest.Growth.SpeedPercent = HoarderBugConfig.NestGrowthSpeed.Value;
        nest.Growth.BaseHealth = HoarderBugConfig.NestHealth.Value;
        nest.Growth.StorePerStage = HoarderBugConfig.NestStorePerStage.Value;
        nest.Preformed = true;
        BugNest.Current = nest;
        // every model up to the rolled stage is started now
        for (var s = 1; s <= preformWanted; s++)
            nest.Made((NestStage)s);
        // The step machine starts with the models; preformSince starts the 30 s limit on making
        // them.
        preformPhase = PreformPhase.Models;
        preformSince = Time.time;
        Log.Debug($"Nest: a pre-formed nest{""}: stage {preformWanted} rolled " +
            $"({HoarderBugConfig.PreformedMinStage.Value}-{HoarderBugConfig.PreformedMaxStage.Value}), " +
            $"at {pivot} ({note}), seed {seed}; its models are being made");
    }

    /// <summary>
    /// A spot for the pre-formed nest near an enemy vent, vents away from the main
    /// entrance first. Null if there's no usable spot.
    /// </summary>
    private Vector3? PreformSite(RoundManager round, out string note)
    {
        // Stays as the note when there are no vents; otherwise each failed Find overwrites it, so
        // the last failure is what gets logged.
        note = "no enemy vents";
        // the main entrance, seen from inside the building
        var entrance = Object.FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(e => e.entranceId == 0 && !e.isEntranceToBuilding);
        // With no main entrance found, no vent is sorted last.
        Vector3? door = entrance != null ? entrance.transform.position : null;
        var insideNodes = round.insideAINodes ?? new GameObject[0];
        // in random order, the vents within 40 m of the main entrance last
        foreach (var vent in (round.allEnemyVents ?? new EnemyVent[0])
            .Where(v => v != null && v.floorNode != null)
            .OrderBy(_ => preformRng.Next())
            .OrderBy(v => door.HasValue && (v.floorNode.position - door.Value).magnitude < 40
                ? 1 : 0)
            .ToList())
        {
            // The nest is sought from the inside AI node nearest to each vent's floor node.
            var node = insideNodes.Where(n => n != null)
                .OrderBy(n => (n.transform.position - vent.floorNode.position).sqrMagnitude)
                .FirstOrDefault();
            if (node == null)
                continue;
            var spot = NestSite.Find(node.transform.position, out note);
            if (spot is { } picked)
            {
                // The note notes the vent's distance from the main entrance when there is one.
                note = "by a vent " + (door.HasValue ? $"{(vent.floorNode.position - door.Value).magnitude:0} m from the main entrance" : "") + $"; {note}";
                return picked;
            }
        }
        return null;
    }

    /// <summary>
    /// The pre-formed nest, step by step: its models, then its bugs, then its scrap.
    /// </summary>
    private void TickPreform()
    {
        // Idle and Done do nothing; any other step runs on the host each tick.
        if (preformPhase is PreformPhase.Idle or PreformPhase.Done)
            return;
        var nest = BugNest.Current;
        // If the nest is gone or was replaced by an ordinary one, the pre-formed steps end.
        if (nest is null || !nest.Preformed)
        {
            preformPhase = PreformPhase.Done;
            return;
        }
        switch (preformPhase)
        {
            case PreformPhase.Models:
                PreformModels(nest);
                break;
            case PreformPhase.Bugs:
                PreformBugsIn(nest);
                break;
            case PreformPhase.Items:
                PreformItemsIn(nest);
                break;
        }
    }

    private void PreformModels(BugNest nest)
    {
        // Each stage up to the rolled one is asked for its model; a null means it's still being
        // made.
        var shapes = new Dictionary<int, NestGenerator.Result?>();
        var building = false;
        for (var s = 1; s <= preformWanted; s++)
        {
            shapes[s] = nest.Made((NestStage)s);
            if (shapes[s] is null)
                building = true;
        }
        // Waits while any model is still being made, but only up to 30 s; after that it goes on
        // with what exists.
        if (building && Time.time - preformSince < 30f)
            return; // a model is still being made
        // the rolled stage, or the highest one below it that fits the site
        var stage = NestPreform.HighestFit(preformWanted, s => shapes.TryGetValue(s, out var r) ? r : null);
        // A nest that doesn't fit even at stage 1 is removed and the round gets none.
        if (stage <= 0)
        {
            Log.Debug("Nest: the pre-formed nest doesn't fit at its spot (not even stage 1); " +
                "none this landing");
            nest.Remove(false);
            BugNest.Current = null;
            preformPhase = PreformPhase.Done;
            return;
        }

        var round = RoundManager.Instance!;
        // the most common Hoarding Bug entry on the level
        var best = round.currentLevel.Enemies
            .Where(e => NestBug(e) != null).OrderByDescending(e => e.rarity).First();
        // The spawn index of the most common Hoarding Bug entry on the level is used for every bug
        // spawned.
        var enemyIndex = round.currentLevel.Enemies.IndexOf(best);
        var type = best!.enemyType;
        // The quota comes from the round's indoor power and the type's power, count limit, spawned
        // count and disabled flag.
        var quota = NestPreform.Allowed(round.currentMaxInsidePower,
            round.currentEnemyPower, type.PowerLevel, type.MaxCount, type.numberSpawned,
            type.spawningDisabled);

        // the stage can come down to what the round's bug quota allows
        var perStage = HoarderBugConfig.BugsInsidePerStage.Value;
        preformPlan = NestPreform.Plan(stage, perStage, quota);
        // The planned stage may be lower than the fitted one; growth is set to it at full health
        // and at its threshold score.
        var realStage = preformPlan.Stage;
        nest.Growth.Apply(realStage, false, false,
            NestGrowth.MaxHealthFor(realStage, nest.Growth.BaseHealth),
            NestGrowth.Threshold(realStage));
        nest.RefreshModel();
        var shown = nest.Model;
        var shape = shapes[realStage]!;
        // The door spot is found again outside the shown model and its carve, as after a grow.
        nest.BugSpot = NestSite.Foot(nest.Pivot, NestModel.CornerReach(shape), nest.BugSpot,
            p => shown != null && (InCarve(shown, p) ||
                NestModel.Inside(shown, p, 0.45f, 1.1f)));
        // The info note records the rolled, fitted and, if lower, planned stage with the quota.
        nest.PreformInfo =
            $"stage {preformWanted} rolled, {stage} fits there" +
            (realStage < stage ? $", {realStage} for the bugs the round allows ({quota})" : "");

        // the nest's bugs, around its bug spot; the round's spawn counts are kept by hand
        preformBugs.Clear();
        var bugIndex = 0;
        var total = preformPlan.Total;
        for (var i = 0; i < total; i++)
        {
            // The first bug stands on the spot, the others 0.6 m out at 72° steps: the second at
            // 72°, the third at 144°, and a sixth would be straight ahead.
            var at = nest.BugSpot + Quaternion.Euler(0, bugIndex++ * 72f, 0) * Vector3.forward *
                (i == 0 ? 0f : 0.6f); // the first one at the spot itself, the rest around it
            // A point within 1 m of the nav mesh is snapped onto it; otherwise the unsnapped point
            // is used.
            if (NavMesh.SamplePosition(at, out var near, 1f, NavMesh.AllAreas))
                at = near.position;
            var ngo = round.SpawnEnemyGameObject(at, Random.Range(0f, 360f), enemyIndex);
            // Power and counts are added by hand for each spawned bug, since SpawnEnemyGameObject
            // is called directly.
            round.currentEnemyPower += type.PowerLevel;
            round.currentEnemyPowerNoDeaths += type.PowerLevel;
            type.numberSpawned++;
            type.hasSpawnedAtLeastOne = true;
            // Only spawned objects that carry a HoarderBugAI join the nest's bug list.
            if (ngo.TryGet(out var no) && no.TryGetComponent(out HoarderBugAI bug))
                preformBugs.Add(bug);
        }
        if (round.firstTimeSpawningEnemies)
        {
            // the game's first-vent reset of the spawn counts, done now so that the
            // nest's bugs are counted
            var all = Object.FindObjectsOfType<EnemyAI>();
            // Each type's spawned count is recounted from the enemies now present, so the nest's
            // bugs are included.
            foreach (var e in round.currentLevel.Enemies.Where(e => e?.enemyType != null))
            {
                e.enemyType.numberSpawned = all.Count(a => a != null &&
                    a.enemyType == e.enemyType);
                e.enemyType.hasSpawnedAtLeastOne = e.enemyType.numberSpawned > 0;
            }
            round.firstTimeSpawningEnemies = false;
            Log.Debug("Nest: the round's first enemy count reset done now (before the " +
                $"first vent), counting the pre-formed nest's bugs");
        }
        // Clients get the planned stage before the bugs go in.
        SendState();
        preformPhase = PreformPhase.Bugs;
        preformSince = Time.time;
        Log.Debug($"Nest: the pre-formed nest at stage {realStage} ({nest.PreformInfo}); {preformBugs.Count} " +
            $"Hoarding Bugs spawned for it ({preformPlan.Inside} to go inside" +
            $"{(preformPlan.Guard ? ", one guard" : "")}), the round's indoor power " +
            $"{round.currentEnemyPower:0.#}/{round.currentMaxInsidePower:0.#}");
    }

    private static HoarderBugAI? NestBug(SpawnableEnemyWithRarity? e)
    {
        // Returns the prefab's bug only when it runs the nest variant; null otherwise, including
        // for a missing entry or prefab.
        var prefab = e?.enemyType?.enemyPrefab;
        var bug = prefab != null ? prefab.GetComponent<HoarderBugAI>() : null;
        if (bug == null || !HoarderBugVariants.Runs(bug, "the nest"))
            return null;
        return bug;
    }

    private void PreformBugsIn(BugNest nest)
    {
        // waits until the bugs are set up, or 5 s at most
        var walked = preformBugs.All(b => b == null || (b.agent != null &&
            b.choseNestPosition));
        // Waits until every bug has an agent and a chosen nest position, or 5 s at most.
        if (!walked && Time.time - preformSince < 5f)
            return;
        var inside = nest.Inside ?? (nest.Inside = new NestInside(nest));
        inside.Rules.PerStage = HoarderBugConfig.BugsInsidePerStage.Value;
        inside.Rules.LeaveChance = HoarderBugConfig.BugLeaveChance.Value;
        var entered = 0;
        // Every living bug is pointed at the door spot; up to the planned number go in, and a
        // failed entry leaves room for the next bug.
        foreach (var bug in preformBugs.Where(b => b != null && !b.isEnemyDead))
        {
            bug.nestPosition = nest.BugSpot;
            bug.choseNestPosition = true;
            bug.SyncNestPositionClientRpc(nest.BugSpot);
            if (entered < preformPlan.Inside &&
                inside.EnterNow(bug))
                entered++;
        }
        // the nest's scrap, picked by rarity from the level's scrap and spawned at the nest
        var round = RoundManager.Instance!;
        var items = round.currentLevel.spawnableScrap
            .Where(s => s?.spawnableItem?.spawnPrefab != null).ToList();
        // The count is rolled from the stage and capacity; a pick below 0 ends the spawning early.
        var count = NestPreform.ItemCount(nest.Growth.Stage, preformRng, nest.Growth.Capacity);
        var parent = round.spawnedScrapContainer != null ? round.spawnedScrapContainer :
            StartOfRound.Instance.propsContainer;
        preformItems.Clear();
        nest.PreformScrap.Clear();
        for (var i = 0; i < count; i++)
        {
            var pick = NestPreform.Pick(items.Select(s => s.rarity).ToList(), preformRng);
            if (pick < 0)
                break;
            var item = items[pick].spawnableItem;
            // Each value is rolled from the item's range and the round's scrap multiplier.
            var value = NestPreform.Value(item.minValue, item.maxValue,
                round.scrapValueMultiplier, preformRng);
            var obj = UnityEngine.Object.Instantiate(item.spawnPrefab, nest.Pivot + Vector3.up * 0.3f,
                Quaternion.Euler(item.restingRotation), parent);
            var grab = obj.GetComponent<GrabbableObject>();
            // The fall time is zeroed and the value set before spawning, then set again after so
            // the value is applied to the spawned network object.
            grab.fallTime = 0f;
            grab.scrapValue = value;
            obj.GetComponent<NetworkObject>().Spawn(false);
            grab.SetScrapValue(value);
            preformItems.Add(grab);
            // The id and value are kept so clients get them with the state.
            nest.PreformScrap.Add((grab.NetworkObjectId, value));
        }
        // preformSince restarts for the half-second wait before storing.
        preformPhase = PreformPhase.Items;
        preformSince = Time.time;
    }

    private void PreformItemsIn(BugNest nest)
    {
        // a moment for the spawned scrap to arrive on the clients
        if (Time.time - preformSince < 0.5f)
            return;
        // what fits is stored; the rest stays in the pile
        var stored = 0;
        // Every item is stored if it can be and, stored or not, registered as owned by the bugs at
        // the door spot unless they already list it.
        foreach (var item in preformItems.Where(i => i != null))
        {
            if (StoreEverywhere(nest, item, "a pre-formed nest's scrap"))
                stored++;
            // the game's bugs take the scrap as theirs, at the nest
            if (!HoarderBugAI.HoarderBugItems.Any(h => h.itemGrabbableObject == item))
                HoarderBugAI.HoarderBugItems.Add(new HoarderBugItem(item,
                    HoarderBugItemStatus.Owned, nest.BugSpot));
        }
        // The level total is adjusted before the state goes out, which carries the stored items.
        KeepScrapTotal();
        preformPhase = PreformPhase.Done;
        SendState(); // with the stored items now
        Log.Debug($"Nest: the pre-formed nest is ready: stage {nest.Growth.Stage}, " +
            $"{nest.Inside?.Rules.InsideCount ?? 0} bugs inside{(preformPlan.Guard ? " and a guard" : "")}, " +
            $"{stored} of {preformItems.Count} scrap items stored worth {nest.PreformTotal} " +
            $"(added to the round's scrap total, now {RoundManager.Instance!.totalScrapValueInLevel:0})");
    }

    /// <summary>
    /// Adds the pre-formed nest's scrap to the round's scrap total once; it's added
    /// again only if the total was set anew since.
    /// </summary>
    private static void KeepScrapTotal()
    {
        // Only a pre-formed nest with scrap worth more than 0 changes the total.
        var nest = BugNest.Current;
        var round = RoundManager.Instance;
        if (nest is null || !nest.Preformed || nest.PreformTotal <= 0 || round == null)
            return;
        // NaN means the total hasn't been adjusted yet; a total within 0.5 of the last adjusted
        // one means it's already counted.
        if (!float.IsNaN(nest.ScrapTotalSet) &&
            Mathf.Abs(round.totalScrapValueInLevel - nest.ScrapTotalSet) < 0.5f)
            return;
        // With a total of 500 and scrap worth 120 the total becomes 620 and is recorded; if the
        // game later sets it to 480, the next call makes it 600.
        round.totalScrapValueInLevel += nest.PreformTotal;
        nest.ScrapTotalSet = round.totalScrapValueInLevel;
    }

    /// <summary>The host's values for the pre-formed nest's scrap onto the items here,
    /// each item taken as the bugs' own at the nest, and the scrap total kept.</summary>
    private static void ApplyPreformScrap(BugNest nest)
    {
        // Client side: items not yet spawned here are skipped, and a later state tries them again.
        foreach (var (id, value) in nest.PreformScrap)
        {
            var item = BugNest.Item(id);
            if (item == null)
                continue;
            // The value is set only when it differs from the host's.
            if (item.scrapValue != value)
                item.SetScrapValue(value);
            if (!HoarderBugAI.HoarderBugItems.Any(h => h.itemGrabbableObject == item))
                HoarderBugAI.HoarderBugItems.Add(new HoarderBugItem(item,
                    HoarderBugItemStatus.Owned, nest.BugSpot));
        }
        // The same total rule as on the host keeps the scrap from being added twice.
        KeepScrapTotal();
    }
}
