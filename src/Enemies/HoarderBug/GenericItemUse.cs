namespace BestiaryRedux.Enemies.HoarderBug
{
    using System;

    // The HoarderBug brain's generic-item step.
    public static class GenericItemUse
    {
        // How long a generic use is held (0.5-1.5 s).
        public const float HoldMin = 0.5f, HoldMax = 1.5f;

        // The next IsBeingUsed (the vanilla flag: the item's own update holds the animation
        // while set). A trigger's own update toggles it on its own, so a trigger never gets
        // true here - only false gets through.
        public static bool NextUsed(bool trigger, bool automaticPower, bool holdButton, bool buttonDown, bool current)
        {
            // A trigger toggles its own flag, so the result here is only ever false for it.
            if (trigger) return false;
            if (!automaticPower) return current;
            // A hold-button item follows the button; any other automatic item flips each call,
            // pressing then releasing.
            return holdButton ? buttonDown : !current;
        }

        // Where a use's bite runs: the sync message reaches every client, an item without one
        // reaches its owner's client only.
        public static bool RunsHere(bool syncUse, bool isOwner) => syncUse || isOwner;

        // IsBeingUsed before Activate, never after; a throw puts the flag back.
        public static void Activate(IUsableItem item, bool used, bool buttonDown)
        {
            var previous = item.IsBeingUsed;
            // Set before Activate so the item's code sees the new flag.
            item.IsBeingUsed = used;
            try
            {
                item.Activate(used, buttonDown);
            }
            catch
            {
                // Put back so a failed use leaves the flag as it was before the call.
                item.IsBeingUsed = previous;
                throw;
            }
        }
    }

    // The brain's per-item don't-do list and the run-and-let-it-go that feeds it: one item's
    // trouble must not block the bug's other uses.
    public static class ItemUseGuard
    {
        // Runs use() unless itemName is on the block-list (checkBlock). A throw blocks the item
        // and reports it through blocked; when it was blocked already, again is told instead.
        public static bool Run(IBlockList list, string itemName, bool checkBlock,
            Action use, Action<string, Exception> blocked, Action<string, Exception>? again = null)
        {
            // checkBlock false runs the item even when it is blocked, but a throw still goes
            // through the block-list.
            if (checkBlock && list.IsBlocked(itemName)) return false;
            try { use(); }
            catch (Exception e)
            {
                // Already blocked: no new entry, and only the optional again callback hears it.
                if (list.IsBlocked(itemName))
                    again?.Invoke(itemName, e);
                else
                {
                    list.Add(itemName);
                    blocked(itemName, e);
                }
                // Any throw returns false and is swallowed, so other uses of the bug go on.
                return false;
            }
            return true;
        }
    }

    /// <summary>The block-list, matched case-insensitively on trimmed item names.</summary>
    public sealed class BlockList : IBlockList
    {
        private readonly System.Collections.Generic.HashSet<string> names =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// " Key " and "key" match the same entry.
        /// </summary>
        public bool IsBlocked(string itemName) => names.Contains(itemName.Trim());
        public void Add(string itemName) => names.Add(itemName.Trim());
        public int Count => names.Count;
    }
    /// <summary>The HoarderBug brain's pure decisions: the mouth it grabs from and the
    /// features it needs.</summary>
    public static class HoarderBugBrain
    {
        public const string ItemUse = "item use";

        public const string Nest = "the nest";
        // The name of the mod's mouth child.
        public const string MouthName = "BestiaryRedux_Mouth";

        // The mouth named at init: the prefab's own grab target when it has one, else the
        // mod's child.
        public static UnityEngine.Transform Mouth(UnityEngine.Transform root,
            UnityEngine.Transform grabTarget, out bool fallback)
        {
            // fallback is true only when the prefab has no grab target and the mod's child is
            // used.
            fallback = grabTarget == null;
            if (grabTarget != null)
                return grabTarget;
            var child = root.Find(MouthName);
            // The child is created once and reused on later inits.
            if (child == null)
            {
                child = new UnityEngine.GameObject(MouthName).transform;
                // false keeps the local pose, so VanillaMouth is relative to root.
                child.SetParent(root, false);
                child.localPosition = VanillaMouth;
            }
            return child;
        }

        // The brain's features and the vanilla methods each needs.
        public static readonly CreatureBrains.Needs[] Features =
        {
            new CreatureBrains.Needs(ItemUse, "Start", "DoAIInterval", "Update"),
            new CreatureBrains.Needs(Nest, "DoAIInterval", "Update"),
        };

        // The mod's mouth child's local position when the prefab has no grab target.
        public static readonly UnityEngine.Vector3 VanillaMouth = new UnityEngine.Vector3(-0.034f, 2.771f, 2.779f);
    }
    // The HoarderBug brain's item-use decision. The brain only decides and runs a use.
    public static class HoarderBugItemActions
    {
        // Thrown ordnance lands a random 2-5 m away.
        public const float ThrowMin = 2f, ThrowMax = 5f;

        // Kinds the brain's generic step leaves to the use loop: a shotgun it shoots, melee,
        // and ordnance - everything else takes the generic press/release alternation.
        public static bool IsWeapon(UseItemKind k)
            => k == UseItemKind.Shotgun || k == UseItemKind.Melee
            || k == UseItemKind.StunGrenade || k == UseItemKind.Flashbang || k == UseItemKind.EasterEgg;

        // What the brain should do with its item, with the reason when it does nothing.
        public static UseAction Decide(UseItemKind kind, State state, Settings s,
            System.Random? rng, out string reason)
        {
            reason = "";
            // The blacklist and the nest are checked before the kind, so they win over every
            // setting.
            if (state.NeverUse) { reason = "on \"Use Item Blacklist\""; return UseAction.None; }
            if (state.InNest) { reason = "in the nest"; return UseAction.None; }
            switch (kind)
            {
                case UseItemKind.Noisemaker:   return UseAction.Noise;
                case UseItemKind.Flashlight:   return UseAction.Light;
                case UseItemKind.Shotgun:      return UseAction.Shot;
                case UseItemKind.Melee:        return UseAction.Swing;
                case UseItemKind.Generic:
                    if (!s.ModdedItems) { reason = "\"Use modded items\" is off"; return UseAction.None; }
                    return UseAction.Generic;
                case UseItemKind.StunGrenade:
                case UseItemKind.Flashbang:
                    // Spent or armed ordnance is never armed again.
                    if (state.Exploded) { reason = "it went off already"; return UseAction.None; }
                    if (state.PinPulled) { reason = "its pin is out already (on its fuse)"; return UseAction.None; }
                    if (kind == UseItemKind.Flashbang)
                        return s.Flashbang == FlashbangUse.Off ? Deny("\"Homemade flashbang use\" is Off", out reason)
                             : UseAction.PullPin;
                    switch (s.StunGrenade)
                    {
                        case StunGrenadeUse.Off:              return Deny("\"Stun grenade use\" is Off", out reason);
                        case StunGrenadeUse.PullPin:          return UseAction.PullPin;
                        case StunGrenadeUse.PullPinAndThrow:  return UseAction.PullPinAndThrow;
                        default: // Chance
                            // 50/50; without a random source the pin is only pulled.
                            return rng != null && rng.Next(2) != 0 ? UseAction.PullPinAndThrow : UseAction.PullPin;
                    }
                case UseItemKind.EasterEgg:
                    if (state.Exploded) { reason = "it went off already"; return UseAction.None; }
                    return s.EasterEgg == EasterEggUse.Off
                        ? Deny("\"Easter egg use\" is Off", out reason) : UseAction.Throw;
                default:
                    reason = "no use for this item type"; return UseAction.None;
            }
            // Sets the reason and returns None.
            UseAction Deny(string why, out string denied) { denied = why; return UseAction.None; }
        }

        // Drawn 2-5 m, capped short of the wall behind the mouth, and never below 0.3 m.
        public static float ThrowDistance(System.Random rng, float wallAt)
            => System.Math.Max(0.3f, System.Math.Min(ThrowMin + (float)rng.NextDouble() * (ThrowMax - ThrowMin), wallAt - 0.3f));

        public struct Settings
        {
            public StunGrenadeUse StunGrenade;
            public FlashbangUse Flashbang;
            public EasterEggUse EasterEgg;
            public bool ModdedItems; // the Generic brain feature (UseItemConfig.ModdedItems)
        }
        public struct State
        {
            public bool InNest, PinPulled, NeverUse, Exploded;
        }
    }
}
