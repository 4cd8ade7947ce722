using System;
using Unity.Netcode;
using UnityEngine;
using BestiaryRedux.Core;
using BestiaryRedux.Net;

namespace BestiaryRedux.Enemies.HoarderBug;

internal class HoarderItemUser : MonoBehaviour
{
    private const float MinDelay = 0.5f;
    private const float MaxDelay = 1.5f;

	    private static int scheduledUses;
	    private static int lostUses;

	    private HoarderBugItemUse module;
	    private HoarderBugAI bug;
	    private float cooldown;
	    private bool ready;

        internal float HoldUntil = -1f;
	    internal GrabbableObject HoldItem;
	    private GrabbableObject carried;   // what this bug is carrying
	    private float useAt = -1f;          // <0 none scheduled
	    private float pickedUpAt;           // host clock - logging only
	    private bool deathHandled;
	    private float nextSpentDrop;

	    internal bool Ready => ready;
	    internal HoarderBugAI Bug => bug;
	    internal float CooldownLeft => cooldown;
	    internal float UseIn => useAt < 0f ? -1f : useAt - Time.time;

    private void SetReady(bool value)
    {
        // Only the host calls this; clients get the state through ReceiveReady, which does not
        // send it back.
        ready = value;
        HoarderBugItemUse.SendReady(bug, value);
    }

    /// <summary>
    /// Client side of SetReady: stores the value without sending, so the flag never echoes back to
    /// the host.
    /// </summary>
    internal void ReceiveReady(bool value)
    {
        ready = value;
    }

    internal void Init(HoarderBugItemUse owner, HoarderBugAI target)
    {
        module = owner;
        bug = target;
        // Every bug starts on a rolled cooldown, so a bug that spawns carrying an item waits
        // before its first use.
        cooldown = HoarderBugItemUse.RollCooldown();

        if (NetChannel.IsHost && ModConfig.DebugLogging)
            Log.Debug("Hoarding Bug item use: watching " + HoarderBugItemUse.BugName(bug)
                + ", first use ready in " + cooldown.ToString("0.#") + " s");
    }

    /// <summary>
    /// Hold bookkeeping and clearing a destroyed item run on every peer; everything after the early
    /// return runs only on the host, once per bug until it dies.
    /// </summary>
    private void Update()
    {
        // the hold ends once the bug no longer carries that item
        if (HoldItem != null && (bug == null || bug.heldItem == null || bug.heldItem.itemGrabbableObject != HoldItem))
        {
            HoldItem = null;
            HoldUntil = -1;
        }

        // an item destroyed while held leaves its entry behind
        if (bug != null && bug.heldItem != null && bug.heldItem.itemGrabbableObject == null)
            bug.heldItem = null;

        if (module == null || !module.Active || !NetChannel.IsHost || bug == null || deathHandled)
            return;

        // spent items stay in the bug's mouth, so nothing else lets go of them
        if (!bug.isEnemyDead && bug.heldItem != null
            && bug.heldItem.itemGrabbableObject is { deactivated: true } spent
            && Time.time >= nextSpentDrop)
        {
            // Throttles the drop RPC to once a second while the spent item is still reported as
            // held.
            nextSpentDrop = Time.time + 1f;
            ItemUse.ItemErrorGuard.Run(spent, "letting go of it", () =>
                bug.DropItemClientRpc(spent.NetworkObject, spent.GetItemFloorPosition(), false));

            if (ModConfig.DebugLogging)
                Log.Debug("Hoarding Bug item use: " + HoarderBugItemUse.BugName(bug)
                    + " lets go of the spent \"" + spent.itemProperties?.itemName + "\"");
        }

        try
        {
            // Once death is handled, deathHandled stops later frames from reaching either branch.
            if (bug.isEnemyDead)
                OnDeath();
            else
                Tick();
        }
        catch (Exception e)
        {
            module.Report(e);
        }
    }

    private void OnDeath()
    {
        deathHandled = true;
        if (carried != null) LogCarryEnd(Time.time, "the bug died");
        useAt = -1f;
        carried = null;
        ItemUse.ActiveUseTracker.StopAllBy(bug, "the bug died");
    }

    private void Tick()
    {
        GrabbableObject item = bug.heldItem?.itemGrabbableObject;
        // Unity's overloaded null check catches a destroyed object; the assignment turns it into a
        // real null so the reference comparisons below treat it as no item.
        if (item == null)
            item = null;   // a destroyed item is only null to Unity
        // a player took the item from the bug
        if (item != null && (item.isHeld || item.isPocketed))
        {
            ItemUse.ActiveUseTracker.Stop(item, "a player took it");
            item = null;
        }

        float now = Time.time;

        // 1) Item changed - start new relation. The relation is the item.
        if (item != carried)
        {
            if (carried != null)
            {
                LogCarryEnd(now, item == null ? "dropped" : "swapped for another item");
                ItemUse.ActiveUseTracker.Stop(carried, item == null ? "dropped" : "swapped for another item");
            }

            carried = item;
            pickedUpAt = now;
            useAt = -1f;

            // A ready bug waits 0.5 to 1.5 s after a pickup before using it, e.g. 0.9 s.
            if (item != null && ready)
                Schedule(now, UnityEngine.Random.Range(MinDelay, MaxDelay), "picked up");
        }

        // 2) Cooldown
        if (!ready)
        {
            cooldown -= Time.deltaTime;

            if (cooldown > 0f)
                return;

            SetReady(true);

            if (ModConfig.DebugLogging)
                Log.Debug("Hoarding Bug item use: " + HoarderBugItemUse.BugName(bug) + " is ready");

            // The bug is already carrying something - start a use now.
            if (carried != null)
                Schedule(now, 0f, "is carrying");
        }

        // 3) Use once the scheduled delay is over
        if (carried == null || useAt < 0f || now < useAt)
            return;

        // Cleared before the use so a failed use is not retried every frame; the bug stays ready
        // and tries again after the pause between steps.
        useAt = -1f;

        if (!module.Use(bug, carried))
        { Schedule(now, UnityEngine.Random.Range(MinDelay, MaxDelay), "tries again with"); return; }

        // Readiness and the cooldown roll only after a use that succeeded.
        SetReady(false);
        cooldown = HoarderBugItemUse.RollCooldown();
        Log.Debug("Hoarding Bug item use: " + HoarderBugItemUse.BugName(bug)
            + " next use ready in " + cooldown.ToString("0.#") + " s");
    }

    // An item that cannot be used is not scheduled; the bug stays ready.
    private void Schedule(float now, float delay, string why)
    {
        string name = carried?.itemProperties?.itemName ?? "?";

        string reason;
        if (!HoarderBugItemUse.Usable(carried, out reason))
        {
            Log.Debug("Hoarding Bug item use: " + HoarderBugItemUse.BugName(bug) + " " + why + " \"" + name + "\" - not usable: " + reason + ", stays ready");
            return;
        }

        useAt = now + delay;
        scheduledUses++;
        Log.Debug("Hoarding Bug item use: " + HoarderBugItemUse.BugName(bug) + " " + why + " \"" + name + "\", use in " + delay.ToString("0.0") + " s");
    }

    /// <summary>
    /// The lost count is shared by all bugs, e.g. "3 of 10" means three of ten schedules across
    /// every bug ended before their use.
    /// </summary>
    private void LogCarryEnd(float now, string how)
    {
        string name = carried?.itemProperties?.itemName ?? "?";
        string scheduled = "";
        if (useAt >= 0f)
        {
            lostUses++;
            scheduled = "; its use " + (useAt - now).ToString("0.0")
                      + " s later was lost (" + lostUses + " of " + scheduledUses + " scheduled uses lost so far)";
        }
        Log.Debug("Hoarding Bug item use: " + HoarderBugItemUse.BugName(bug)
            + " held \"" + name + "\" for " + (now - pickedUpAt).ToString("0.0") + " s (" + how + ")" + scheduled);
    }

    private void OnDestroy()
    {
        try
        {
            // The bug is going away - stop any use still running.
            if (NetChannel.IsHost && bug != null) ItemUse.ActiveUseTracker.StopAllBy(bug, "the bug is gone");
        }
        catch (Exception e) { module?.Report(e); }

        // Runs even if stopping threw, so the module never keeps a destroyed user.
        module?.Forget(this);
    }
}
