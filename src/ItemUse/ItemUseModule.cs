using BestiaryRedux.Core;
using BestiaryRedux.Net;

namespace BestiaryRedux.ItemUse;

/// <summary>
/// The part of enemy item use every enemy shares: it starts the error guard, has the item catalog
/// looked at again in each lobby, answers whether an item may be used, and stops the uses still
/// running when it turns off.
/// </summary>
internal class ItemUseModule : Module
{
    private static ItemUseModule instance;

    internal ItemUseModule() => instance = this;

    public override string Name => "Item use";
    // The enemy modules decide for themselves whether their enemies use items; this part stays on
    // for them.
    public override bool ShouldRun => true;

    protected override void RegisterHooks()
    {
        ItemErrorGuard.Init();
        Hook(() => On.StartOfRound.Start += StartOfRound_Start, () => On.StartOfRound.Start -= StartOfRound_Start);
    }

    protected override void OnDisable()
    {
        // Only the host turned items on, so only the host turns them off; clients just forget.
        if (NetChannel.IsHost) ActiveUseTracker.StopAll("item use turned off");
        else ActiveUseTracker.Clear();
    }

    private void StartOfRound_Start(On.StartOfRound.orig_Start orig, StartOfRound self)
    {
        orig(self);
        Run(() =>
        {
            // Every mod has loaded its items by the time a lobby starts, so they are classified anew.
            ItemCatalog.Clear();
            ItemCatalog.DumpToLog();
        });
    }

    /// <summary>Whether an enemy may ever use this kind of item: its class allows it and it is not auto-blocked.</summary>
    internal static bool CanEverUse(GrabbableObject item, out string reason)
    {
        if (item == null || item.itemProperties == null) { reason = "no item definition"; return false; }
        ItemCatalog.Entry entry = ItemCatalog.Get(item);
        if (!entry.UsableByDefault) { reason = ItemCatalog.Display(entry.Class) + ": " + entry.Reason; return false; }
        if (ItemErrorGuard.IsBlocked(entry.Name)) { reason = "on \"Auto-blocked items\""; return false; }
        reason = "";
        return true;
    }

    /// <summary>Whether this item may be used right now: item use is running and no player has it or used it up.</summary>
    internal static bool CanUse(GrabbableObject item, out string reason)
    {
        reason = instance == null || instance.State != ModuleState.On ? "item use is off"
            : item == null ? "no item"
            : item.isHeld || item.isPocketed ? "a player has it"
            : item.deactivated || item.itemUsedUp ? "used up"
            : "";
        return reason.Length == 0;
    }

    /// <summary>An item that runs on a battery with none left.</summary>
    internal static bool BatteryEmpty(GrabbableObject item)
        => item.itemProperties != null && item.itemProperties.requiresBattery
           && (item.insertedBattery == null || item.insertedBattery.empty || item.insertedBattery.charge <= 0f);
}
