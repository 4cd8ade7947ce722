/*
 * Lets Hoarding Bugs use the items they carry: Use checks readiness, whether the item is usable
 * and the action HoarderBugItemActions picks, then either acts directly (shotgun fire, melee
 * sweep, grenade throw) or sends a named item-use message whose handler, registered in
 * RegisterHooks, plays the effect. Each bug gets one HoarderItemUser component, added when the bug
 * starts or when the module registers for bugs already present, and listed in users until
 * OnDisable destroys it. Grenades this module armed or threw are kept in a shared set, so the
 * hit-ground and explosion hooks change only those. A ready message carries each bug's readiness
 * from the host to the other modded clients.
 */
using System;
using System.Collections.Generic;
using BestiaryRedux.Core;
using BestiaryRedux.ItemUse;
using BestiaryRedux.Net;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug
{
    // Hoarding Bug: lets bugs use the items they hold - noisemakers, flashlights, shotguns,
    // shovels and knives, grenades and any other item through its own use.
    internal class HoarderBugItemUse : Module
    {
        public override string Name => "Hoarding Bug item use";
        /// <summary>
        /// Both conditions are read on every check, so turning the shared setting off or setting
        /// PausedBySymbiosis stops the module without a restart.
        /// </summary>
        public override bool ShouldRun => Net.SharedSettings.Get<bool>(HoarderBugConfig.ItemUse) && !HoarderBugConfig.PausedBySymbiosis;
        public override bool NeedsClients => true;

        /// <summary>
        /// Each action string pairs a Send in this file with the handler registered under the same
        /// constant in RegisterHooks, so sender and receiver must use the same name.
        /// </summary>
        internal const string TestAction = "HoarderBug.Test";
        internal const string NoiseAction = "HoarderBug.Noise";
        internal const string LightAction = "HoarderBug.Light";
        /// <summary>
        /// Values sent with LightAction: SwitchLight calls ItemActivate(true) for LightOn,
        /// ItemActivate(false) for LightOff, and SwitchFlashlight(false) for LightOffQuiet.
        /// </summary>
        private const int LightOn = 1, LightOff = 0;
        private const int LightOffQuiet = 2;  // off, without the switch-off click
        internal const string ShotgunClickAction = "HoarderBug.ShotgunClick";

        /// <summary>
        /// Values sent with ShotgunClickAction; ShotgunClick plays the safety sound for ClickSafety
        /// and the no-ammo sound for any other value.
        /// </summary>
        private const int ClickEmpty = 0, ClickSafety = 1;
        private GameObject overlay;

        internal const string MeleeAction = "HoarderBug.Melee";
        /// <summary>
        /// Sent alone with MeleeAction for a shovel's reel-up; as -1 has every bit set, PlayMelee
        /// must test for it before reading the swing bits.
        /// </summary>
        private const int MeleeReel = -1;
        internal const string GenericAction = "HoarderBug.Generic";
        /// <summary>
        /// Bit flags for GenericAction: GenericUsed carries the item's next used state and
        /// GenericDown marks a press rather than a let-go. Example: used on a press gives 1|2 = 3,
        /// the tracker's stop message gives 0|2 = 2.
        /// </summary>
        private const int GenericUsed = 1, GenericDown = 2;
        internal const string PinAction = "HoarderBug.Pin";
        internal const string ThrownAction = "HoarderBug.Thrown";
        /// <summary>
        /// A raw NetChannel message: SendReady writes the bug's NetworkObjectId then a bool, and
        /// OnReadyMessage reads them in the same order.
        /// </summary>
        private const string ReadyMessage = "HoarderBug.Ready";

        // one per bug
        private readonly List<HoarderItemUser> users = new List<HoarderItemUser>();

        internal HoarderBugItemUse()
        {
            // The lambda calls WeaponRules at each lookup, so a bug's damage rules follow later
            // setting changes; for any enemy that is not a HoarderBugAI it yields null.
            ItemUse.WeaponDamage.AddRules(enemy => enemy is HoarderBugAI
                ? WeaponRules()
                : (ItemUse.WeaponDamage.Rules?)null);
        }

        // Re-asked at every use, because it follows Net.SharedSettings.
        internal static ItemUse.WeaponDamage.Rules WeaponRules()
        {
            bool players = Net.SharedSettings.Get<bool>(HoarderBugConfig.WeaponsHurtPlayers);
            bool enemies = Net.SharedSettings.Get<bool>(HoarderBugConfig.WeaponsHurtEnemies);
            // Why is only logged in this file after a flag is found off. Example: players on,
            // enemies off gives the third text; both off gives the first.
            string why = !players && !enemies ? "\"Weapons hurt players\" and \"Weapons hurt enemies\" are off"
                       : !players             ? "\"Weapons hurt players\" is off"
                       :                        "\"Weapons hurt enemies\" is off";
            return new ItemUse.WeaponDamage.Rules(players, enemies, why);
        }

        protected override void RegisterHooks()
        {
            // The test action is the fallback Use sends for item types it has no specific handling
            // for; its handler only logs.
            ItemUseMessage.On(TestAction, (EnemyAI enemy, GrabbableObject item, int value) =>
                Log.Debug("Hoarding Bug item use: use received for " + BugName(enemy) + " with \"" + item.itemProperties?.itemName + "\""));
            // Each handler gets the bug, the item and the int value given to Send, and checks the
            // item's type itself, so a message for a mismatched item does nothing.
            ItemUseMessage.On(NoiseAction,      PlayNoise);
            ItemUseMessage.On(LightAction,      SwitchLight);
            ItemUseMessage.On(ShotgunClickAction, ShotgunClick);
            ItemUseMessage.On(MeleeAction,      PlayMelee);
            ItemUseMessage.On(PinAction,        PullPin);
            ItemUseMessage.On(ThrownAction,     MarkThrown);
            ItemUseMessage.On(GenericAction,    RunGeneric);

            // The grenade hooks change only grenades in armed; any other grenade goes through the
            // game's method as before.
            Hook(() => On.StunGrenadeItem.OnHitGround += StunGrenadeItem_OnHitGround,
                 () => On.StunGrenadeItem.OnHitGround -= StunGrenadeItem_OnHitGround);
            Hook(() => On.StunGrenadeItem.ExplodeStunGrenade += StunGrenadeItem_ExplodeStunGrenade,
                 () => On.StunGrenadeItem.ExplodeStunGrenade -= StunGrenadeItem_ExplodeStunGrenade);

            NetChannel.On(ReadyMessage, OnReadyMessage);
            // Bugs that start later are attached here; Attach skips a bug that already has the
            // component, so a bug caught by both this hook and the scan below gets one.
            Hook(() => On.HoarderBugAI.Start += HoarderBugAI_Start,
                 () => On.HoarderBugAI.Start -= HoarderBugAI_Start);

            // a bug can arrive before this module woke up
            foreach (HoarderBugAI bug in UnityEngine.Object.FindObjectsOfType<HoarderBugAI>())
                Attach(bug);
        }

        /// <summary>
        /// On the host the tracker first stops every use started under this module's Name (lit
        /// lights, held buttons), then the armed set, overlay and per-bug components are dropped.
        /// </summary>
        protected override void OnDisable()
        {
            if (NetChannel.IsHost)
                ActiveUseTracker.StopAllFrom(Name, "module turned off");
            armed.Clear();

            if (overlay != null) UnityEngine.Object.Destroy(overlay);
            overlay = null;

            // Loops over a copy, so the users list can change during the loop without breaking
            // enumeration; null entries are components already destroyed.
            foreach (HoarderItemUser user in users.ToArray())
                if (user != null) UnityEngine.Object.Destroy(user);
            users.Clear();
        }

        private void HoarderBugAI_Start(On.HoarderBugAI.orig_Start orig, HoarderBugAI self)
        {
            // The game's Start runs first, so the bug is set up before the component is attached.
            orig(self);
            Run(() => Attach(self));
        }

        private void Attach(HoarderBugAI bug)
        {
            // A null bug, or one that already carries a HoarderItemUser, is skipped, so calling
            // Attach again for the same bug has no effect.
            if (bug == null || bug.GetComponent<HoarderItemUser>() != null) return;
            // A bug that HoarderBugVariants excludes from item use gets no component at all.
            if (!HoarderBugVariants.Runs(bug, "item use")) return;
            HoarderItemUser user = bug.gameObject.AddComponent<HoarderItemUser>();
            // Init gives the component the module and its bug before it is added to users.
            user.Init(this, bug);
            users.Add(user);
        }

        internal void Forget(HoarderItemUser user) => users.Remove(user);
        internal IReadOnlyList<HoarderItemUser> Users => users;
        internal void Report(Exception e) => ReportError(e);
        /// <summary>
        /// True only while State is On, not in any other module state.
        /// </summary>
        internal bool Active => State == ModuleState.On;

        // --- which items exist ---------------------------------------------------------------

        // Can a bug use this item at all. A body is never an item to a bug.
        internal static bool Usable(GrabbableObject item, out string reason)
        {
            if (item is RagdollGrabbableObject)
            {
                reason = "a player's body";
                return false;
            }
            // CanEverUse fills reason itself when it refuses the item.
            if (!ItemUseModule.CanEverUse(item, out reason)) return false;

            // Decide is asked with no bug and no random source, so only item-level state counts;
            // an item with no possible action is rejected with Decide's reason.
            if (HoarderBugItemActions.Decide(KindOf(item), StateOf(null, item), ActionSettings(), null, out reason) == UseAction.None) return false;

            // Checked after the action test, so an item that has no action is reported for that,
            // not for its battery.
            if (ItemUseModule.BatteryEmpty(item)) { reason = "battery empty"; return false; }
            // An empty shotgun clicks instead - used only while "Empty shotgun click" is on
            if (item is ShotgunItem gun && gun.shellsLoaded <= 0 && !HoarderBugConfig.EmptyShotgunClick.Value)
            { reason = "no shells"; return false; }

            // A weapon whose damage rules are not Ready is refused unless the current WeaponRules
            // report AllowsAll.
            if (IsWeapon(ItemCatalog.Get(item).Class) && !ItemUse.WeaponDamage.Ready)
            {
                if (!WeaponRules().AllowsAll) { reason = "weapon damage rules unavailable (their hooks failed to install)"; return false; }
            }
            return true;
        }

        // --- using them ----------------------------------------------------------------------

        // false = keep the item ready.
        internal bool Use(HoarderBugAI bug, GrabbableObject item)
        {
            // Returns false when the item should stay ready for a later turn (clients not ready,
            // not usable, no action, own cooldown), and true when the turn is spent, including a
            // weapon-chance refusal.
            ItemCatalog.Entry entry = ItemCatalog.Get(item);
            string what = BugName(bug) + " with \"" + entry.Name + "\" (" + ItemCatalog.Display(entry.Class) + ")";

            // While clients are not ready the item is kept, so the next turn can try again.
            if (!ClientsReady()) { Log.Debug("Hoarding Bug item use: " + what + " - not used: paused this round (" + NetworkModule.ClientPause + "), stays ready"); return false; }

            // Short-circuit: if CanUse fails, why keeps its reason and Usable is not called.
            if (!ItemUseModule.CanUse(item, out string why) || !Usable(item, out why))
            { Log.Debug("Hoarding Bug item use: " + what + " - not used: " + why + ", stays ready"); return false; }

            // Now the bug and Rng are given, so nest state and random choices count.
            UseAction action = HoarderBugItemActions.Decide(KindOf(item), StateOf(bug, item), ActionSettings(), Rng, out why);
            if (action == UseAction.None)
            { Log.Debug("Hoarding Bug item use: " + what + " - not used: " + why + ", stays ready"); return false; }

            // weapons get their own chance on top of the cooldown; a "no" still consumes this turn
            if (IsWeapon(entry.Class))
            {
                // Example: a chance of 30 passes rolls 0 to 29; the integer Range(0, 100) never
                // returns 100, so 100 always passes and 0 never does.
                int chance = HoarderBugConfig.WeaponChance.Value;
                if (UnityEngine.Random.Range(0, 100) >= chance)
                { Log.Debug($"Hoarding Bug item use: {what} - not used: weapon chance ({chance}%) said no"); return true; }
            }

            if (action == UseAction.Generic) return UseGeneric(bug, item, what);

            if (action == UseAction.Swing)
            {
                Log.Debug("Hoarding Bug item use: " + what + " - used: swings it once ahead");
                Swing(bug, item);
                return true;
            }
            // Only the three grenade actions take this path; any other action for a grenade falls
            // through to the fallback below.
            if (item is StunGrenadeItem grenade && (action == UseAction.PullPin || action == UseAction.PullPinAndThrow || action == UseAction.Throw))
            { Throwable(bug, grenade, action, what); return true; }
            if (item is NoisemakerProp)
            { Log.Debug("Hoarding Bug item use: " + what + " - used: plays its sound"); ItemUseMessage.Send(bug, item, NoiseAction); return true; }
            // An empty shotgun never reloads: it clicks instead (empty, or on safety).
            if (item is ShotgunItem gun)
            {
                // Emptiness is checked before safety, so an empty gun with safety on gives the
                // empty click.
                if (gun.shellsLoaded <= 0)
                { Log.Debug("Hoarding Bug item use: " + what + " - used: empty click (never reloads)"); ItemUseMessage.Send(bug, item, ShotgunClickAction, ClickEmpty); return true; }
                // With ShotgunRespectsSafety off, a gun with safety on goes on to fire.
                if (gun.safetyOn && HoarderBugConfig.ShotgunRespectsSafety.Value)
                { Log.Debug("Hoarding Bug item use: " + what + " - used: safety click (\"Shotgun respects safety\" is on)"); ItemUseMessage.Send(bug, item, ShotgunClickAction, ClickSafety); return true; }
                // Fire's result only decides the log line; the turn is spent either way.
                if (Fire(bug, gun)) Log.Debug($"Hoarding Bug item use: {what} - used: fired ({gun.shellsLoaded} shells left)");
                return true;
            }
            if (item is FlashlightItem light)
            {
                // The tracker branch reads isBeingUsed after Send, so it follows the state the
                // light actually has then, not the intended on.
                bool on = !light.isBeingUsed;
                ItemUseMessage.Send(bug, item, LightAction, on ? LightOn : LightOff);
                // A lit light is tracked with a stop action that switches it off quietly; an unlit
                // one is removed from the tracker.
                if (light.isBeingUsed)
                    ActiveUseTracker.Started(item, bug, Name, "turned on",
                        () => ItemUseMessage.Send(bug, item, LightAction, LightOffQuiet, true));
                else ActiveUseTracker.Forget(item);

                Log.Debug("Hoarding Bug item use: " + what + " - used: switched " + (light.isBeingUsed ? "on" : "off"));
                return true;
            }

            // Item types with no specific handling only send the test message, yet the turn counts
            // as spent.
            Log.Debug("Hoarding Bug item use: " + what + " - would be used (not done yet for this item type)");
            ItemUseMessage.Send(bug, item, TestAction);
            return true;
        }

        private static void PlayNoise(EnemyAI enemy, GrabbableObject item, int value)
        {
            if (!(item is NoisemakerProp noisemaker)) return;
            // Runs on each machine that receives the message, playing the noisemaker there.
            noisemaker.ItemActivate(true);
            Log.Debug("Hoarding Bug item use: " + BugName(enemy) + " played \"" + item.itemProperties?.itemName + "\"");
        }

        private static void SwitchLight(EnemyAI enemy, GrabbableObject item, int value)
        {
            if (!(item is FlashlightItem light)) return;

            // Any value other than LightOn and LightOffQuiet activates the light with false,
            // switching it off.
            if (value == LightOffQuiet) light.SwitchFlashlight(false); else light.ItemActivate(value == LightOn);

            // where this machine is not the light's owner, the bulb follows the item's state directly
            if (!light.IsOwner && HeldByBug(enemy, item))
            { light.flashlightBulb.enabled = light.isBeingUsed; light.flashlightBulbGlow.enabled = light.isBeingUsed; }
            // Logs the state the light has after the switch, not the value received.
            Log.Debug("Hoarding Bug item use: " + BugName(enemy) + " switched \"" + item.itemProperties?.itemName + "\" " + (light.isBeingUsed ? "on" : "off"));
        }

        // --- the shotgun ---------------------------------------------------------------------

        private static bool Fire(HoarderBugAI bug, ShotgunItem gun)
        {
            // The facing is flattened to the horizontal plane; when that leaves a squared length
            // of 0.001 or less the bug's unflattened forward is used.
            Vector3 facing = bug.transform.forward; facing.y = 0f;
            facing = facing.sqrMagnitude > 0.001f ? facing.normalized : bug.transform.forward;
            // Shots start at the eye transform, or half a unit above the bug's position when it
            // has none.
            Vector3 origin = bug.eye != null ? bug.eye.position : bug.transform.position + Vector3.up * 0.5f;

            // Returns the guard's result, which Use only uses to decide whether to log the shot.
            return ItemErrorGuard.Run(gun, "firing", () =>
            {
                // the vanilla call: ShootGun() here, ShootGunServerRpc for everyone else
                gun.ShootGun(origin, facing);
                gun.localClientSendingShootGunRPC = true;
                gun.ShootGunServerRpc(origin, facing);
            });
        }

        private static void ShotgunClick(EnemyAI enemy, GrabbableObject item, int value)
        {
            if (!(item is ShotgunItem gun)) return;
            // Plays once on the gun's own audio source on every machine that gets the message.
            gun.gunAudio.PlayOneShot(value == ClickSafety ? gun.gunSafetySFX : gun.noAmmoSFX);
            Log.Debug("Hoarding Bug item use: " + BugName(enemy) + " clicked \"" + item.itemProperties?.itemName + "\" (" + (value == ClickSafety ? "safety on" : "empty") + ")");
        }

        // --- which KIND of item --------------------------------------------------------------

        internal static UseItemKind KindOf(GrabbableObject item)
        {
            // Order matters: the catalog's Generic flag is checked before any type test, so a
            // generic-marked flashlight or shotgun is treated as generic; the null check keeps
            // items without properties out of the catalog lookup.
            if (item.itemProperties != null && ItemCatalog.Get(item).Generic) return UseItemKind.Generic;
            if (item is NoisemakerProp) return UseItemKind.Noisemaker;
            if (item is FlashlightItem) return UseItemKind.Flashlight;
            if (item is ShotgunItem) return UseItemKind.Shotgun;
            if (item is Shovel || item is KnifeItem) return UseItemKind.Melee;
            // A grenade whose ThrowableKind matches none of the three cases falls through to
            // Other.
            if (item is StunGrenadeItem grenade) switch (Throwables.Kind(grenade))
            {
                case ThrowableKind.LandingExplosive: return UseItemKind.EasterEgg;
                case ThrowableKind.PinGrenade:       return UseItemKind.StunGrenade;
                case ThrowableKind.ShortFuseGrenade: return UseItemKind.Flashbang;
            }
            return UseItemKind.Other;
        }

        // --- what state the item is in --------------------------------------------------------

        private static HoarderBugItemActions.State StateOf(HoarderBugAI bug, GrabbableObject item)
        {
            // InNest is true when the nest stores the item or the bug is hidden in the nest;
            // Usable passes a null bug, so there only the stored check counts.
            var state = new HoarderBugItemActions.State { InNest = (Nest.BugNest.Current?.IsStored(item) ?? false) || (bug != null && Nest.NestHiddenBug.IsHidden(bug)) };
            if (item is StunGrenadeItem grenade)
            { state.PinPulled = !grenade.dontRequirePullingPin && (grenade.pinPulled || grenade.inPullingPinAnimation); state.Exploded = grenade.hasExploded; }
            state.NeverUse = NeverUse(item);
            return state;
        }

        // The "Never use these items" list.
        internal static bool NeverUse(GrabbableObject item)
        {
            // The item's name is matched against the shared "Never use" list; an item without
            // properties passes a null name.
            return ItemNameList.Contains(Net.SharedSettings.Get<string>(HoarderBugConfig.NeverUseItems), item.itemProperties?.itemName);
        }

        // Settings: one snapshot of what the bug will use, read fresh and handed to the action code.
        private static HoarderBugItemActions.Settings ActionSettings() => new HoarderBugItemActions.Settings
        {
            StunGrenade = HoarderBugConfig.StunGrenadeUseSetting.Value,
            Flashbang   = HoarderBugConfig.FlashbangUseSetting.Value,
            EasterEgg   = HoarderBugConfig.EasterEggUseSetting.Value,
            ModdedItems = HoarderBugConfig.UseModdedItems.Value,
        };

        // --- the swing -----------------------------------------------------------------------

        private static (Vector3 eye, Vector3 forward) Facing(HoarderBugAI bug)
        {
            Vector3 f = bug.transform.forward; f.y = 0f;
            // A near-vertical facing falls back to world forward, so both results are unit vectors
            // with y = 0.
            f = f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
            return (bug.eye != null ? bug.eye.position : bug.transform.position + Vector3.up * 0.5f, f);
        }

        // A shovel reels up first and strikes a moment later; a knife strikes at once.
        private void Swing(HoarderBugAI bug, GrabbableObject weapon)
        {
            if (weapon is Shovel)
            {
                ItemUseMessage.Send(bug, weapon, MeleeAction, MeleeReel);
                // The strike comes 0.35 s after the reel-up sound; SwingHit checks again that the
                // bug is alive and still holds the shovel, since either can change in that gap.
                Runner.After(0.35f, () => Run(() => SwingHit(bug, weapon)));
                return;
            }
            SwingHit(bug, weapon);
        }

        private void SwingHit(HoarderBugAI bug, GrabbableObject weapon)
        {
            // A knife strikes at once, but the same check covers it.
            if (bug == null || bug.isEnemyDead || !HeldByBug(bug, weapon)) return;
            bool knife = weapon is KnifeItem;
            var (eye, forward) = Facing(bug);
            // Cross(up, forward) points to the bug's right, so a knife starts 0.1 right of the eye
            // and a shovel 0.35 left of it.
            Vector3 sideways = Vector3.Cross(Vector3.up, forward);
            Vector3 origin = knife ? eye + sideways * 0.1f : eye - sideways * 0.35f;
            // A knife sweeps a sphere of radius 0.3 for 0.75 ahead, a shovel one of radius 0.8 for
            // 1.5 ahead.
            float radius = knife ? 0.3f : 0.8f, reach = knife ? 0.75f : 1.5f;
            // The force comes from the weapon's own field; any other weapon uses 1.
            int force = weapon is Shovel shovel ? shovel.shovelHitForce : (weapon is KnifeItem blade ? blade.knifeHitForce : 1);
            int hitId = knife ? 5 : 1;

            // Weapons hurt players / enemies decide whether a swing can HURT; the noise and
            // the strike happen either way.
            ItemUse.WeaponDamage.Rules rules = WeaponRules();

            // struck means something solid or a creature was met, creature means a player or enemy
            // took damage, player that a player was met, and surface is the first solid hit's
            // index into footstepSurfaces, -1 for none.
            bool struck = false, creature = false, player = false;
            int surface = -1;
            var enemies = new List<EnemyAI>();
            ItemErrorGuard.Run(weapon, "swinging", () =>
            {
                RaycastHit[] hits = Physics.SphereCastAll(origin, radius, forward, reach, 1084754248, QueryTriggerInteraction.Collide);
                // Sorting by distance makes the first matching surface the nearest one and meets
                // creatures nearest first.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    // The bug's own colliders and any nest hitbox never count as hits.
                    if (hit.transform.IsChildOf(bug.transform)) continue;
                    if (hit.collider.GetComponentInParent<Nest.NestHitbox>() != null) continue;

                    int layer = hit.transform.gameObject.layer;
                    // Hits on layers 8 or 11 count as struck only when their collider is not a
                    // trigger, and they are never damaged.
                    if (layer == 8 || layer == 11)
                    {
                        // The surface index is set once, from the first solid hit whose tag
                        // matches a footstep surface's tag.
                        if (!hit.collider.isTrigger) { struck = true; for (int s = 0; surface < 0 && s < StartOfRound.Instance.footstepSurfaces.Length; s++)
                            if (StartOfRound.Instance.footstepSurfaces[s].surfaceTag == hit.collider.gameObject.tag) surface = s; }
                        continue;
                    }
                    if (!hit.transform.TryGetComponent<IHittable>(out IHittable body)) continue;
                    // A target with something between the eye and the hit point is skipped; a zero
                    // hit point, which a sphere cast reports for colliders already overlapping at
                    // its start, skips this line-of-sight test.
                    if (hit.point != Vector3.zero && Physics.Linecast(eye, hit.point, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;

                    if (hit.transform.GetComponent<PlayerControllerB>() is PlayerControllerB victim)
                    {
                        if (player) continue;            // at most one player per swing
                        player = true;                   // a player the rules forbid takes no hit, but still counts as struck
                        struck = true;
                        if (!rules.HurtPlayers) { Log.Debug("Weapon damage: swing at " + victim.playerUsername + " skipped (" + rules.Why + ")"); continue; }
                        // Damage steps by force: up to 2 gives 20, 3 or 4 gives 30, above 4 gives
                        // 100. Example: force 1 deals 20, force 3 deals 30.
                        int impact = force <= 2 ? 20 : force <= 4 ? 30 : 100;
                        victim.DamagePlayerFromOtherClientServerRpc(impact, forward, (int)victim.playerClientId);
                        creature = true;
                        continue;
                    }

                    // Enemies are reached through their collision detector's main script; the bug
                    // itself and enemies already hit this swing are skipped, so a creature with
                    // several colliders takes one hit.
                    if (hit.transform.GetComponent<EnemyAICollisionDetect>() is EnemyAICollisionDetect collision && collision.mainScript != null && collision.mainScript != bug && !enemies.Contains(collision.mainScript))
                    {
                        struck = true;
                        if (!rules.HurtEnemies) { Log.Debug("Weapon damage: swing at " + collision.mainScript.enemyType?.enemyName + " skipped (" + rules.Why + ")"); continue; }
                        // Only a Hit that returns true counts the enemy as damaged and adds it to
                        // the count.
                        if (body.Hit(force, forward, null, true, hitId))
                        { enemies.Add(collision.mainScript); creature = true; }
                    }
                }
            });

            // one value carries the whole swing to every machine: knife, struck, creature, and the surface + 1 from bit 3 up
            int swingBits = (knife ? 1 : 0) | (struck ? 2 : 0) | (creature ? 4 : 0) | ((surface + 1) << 3);
            // Example: a shovel that struck the surface at index 2 without hitting a creature
            // sends 2 | (3 << 3) = 26.
            ItemUseMessage.Send(bug, weapon, MeleeAction, swingBits);
            // The in-game noise, range 17 and loudness 0.8, is raised only for a swing that struck
            // something.
            if (struck) RoundManager.Instance.PlayAudibleNoise(weapon.transform.position, 17f, 0.8f);

            Log.Debug("Hoarding Bug item use: " + BugName(bug) + " swung \"" + weapon.itemProperties?.itemName + "\": "
                         + (creature ? "hit " + enemies.Count + " enem" + (enemies.Count == 1 ? "y" : "ies") + (player ? " and a player" : "") : struck ? "struck something" : "missed"));
        }

        private static void PlayMelee(EnemyAI enemy, GrabbableObject item, int value)
        {
            if (item is Shovel shovel)
            {
                // The reel-up value carries no swing bits, so nothing else plays for it.
                if (value == MeleeReel) { shovel.shovelAudio.PlayOneShot(shovel.reelUp); return; }
                shovel.shovelAudio.PlayOneShot(shovel.swing);
                // Bit 2 is struck: the hit sound plays for surfaces and creatures alike.
                if ((value & 2) != 0) RoundManager.PlayRandomClip(shovel.shovelAudio, shovel.hitSFX);
                Surface(shovel.shovelAudio, value);
                return;
            }
            if (item is KnifeItem knife)
            {
                RoundManager.PlayRandomClip(knife.knifeAudio, knife.swingSFX);
                if ((value & 2) != 0) RoundManager.PlayRandomClip(knife.knifeAudio, knife.hitSFX);
                // Bit 4 is creature: blood plays only when a player or enemy was damaged.
                if ((value & 4) != 0 && knife.bloodParticle != null) knife.bloodParticle.Play(true);
                Surface(knife.knifeAudio, value);
            }
        }

        // the struck surface's sound, unless a creature was hit
        private static void Surface(AudioSource audio, int value)
        {
            // Unpacks surface + 1 from bit 3 up: 26 >> 3 = 3, index 2. No surface sends 0 there,
            // giving -1, and nothing plays; neither does any creature hit.
            int index = (value >> 3) - 1;
            if ((value & 4) != 0 || index < 0 || index >= StartOfRound.Instance.footstepSurfaces.Length) return;
            AudioClip clip = StartOfRound.Instance.footstepSurfaces[index].hitSurfaceSFX;
            audio.PlayOneShot(clip);
            // The clip is also passed to WalkieTalkie.TransmitOneShotAudio at volume 1.
            WalkieTalkie.TransmitOneShotAudio(audio, clip, 1f);
        }

        // --- items used their own way --------------------------------------------------------

        private static int GenericValue(bool used, bool down) => (used ? GenericUsed : 0) | (down ? GenericDown : 0);

        private bool UseGeneric(HoarderBugAI bug, GrabbableObject item, string what)
        {
            Item props = item.itemProperties;
            // The item's own cooldown applies only when it has one; returning false keeps the item
            // for the next turn.
            if (item.useCooldown > 0f && item.currentUseCooldown > 0f)
            { Log.Debug($"Hoarding Bug item use: {what} - not used: its own use cooldown ({item.currentUseCooldown:0.0} s left), stays ready"); return false; }

            // NextUsed is asked for a press with the current isBeingUsed, giving the state the
            // item should have afterwards.
            bool used = GenericItemUse.NextUsed(props.itemIsTrigger, props.automaticallySetUsingPower, props.holdButtonUse, true, item.isBeingUsed);
            // When Send refuses, the use ends here but returns true, spending the bug's turn.
            if (!ItemUseMessage.Send(bug, item, GenericAction, GenericValue(used, true)))
            { Log.Debug("Hoarding Bug item use: " + what + " - its own use failed (auto-blocked), the bug carries on"); return true; }

            string where = props.syncUseFunction ? "on every machine" : "on its owner";
            // Hold-button items get a press now and a let-go 0.5 to 1.5 s later; the tracker's
            // stop action sends the let-go, and the timer stops the use only while StartedByUs
            // still reports it.
            if (props.holdButtonUse)
            {
                float hold = UnityEngine.Random.Range(0.5f, 1.5f);
                ActiveUseTracker.Started(item, bug, Name, "button held", () => LetGoGeneric(bug, item));
                Runner.After(hold, () => Run(() =>
                {
                    if (ActiveUseTracker.StartedByUs(item)) ActiveUseTracker.Stop(item, "button let go");
                }));
                Log.Debug($"Hoarding Bug item use: {what} - used: its own use, button held {hold:0.0} s ({where})");
                return true;
            }

            // An item that ends up used is tracked with a stop action that sends value 2, a press
            // with used false; otherwise it is removed from the tracker.
            if (used)
                ActiveUseTracker.Started(item, bug, Name, "turned on",
                    () => ItemUseMessage.Send(bug, item, GenericAction, GenericValue(false, true), true));
            else ActiveUseTracker.Forget(item);

            // On or off is logged only for items that set their own power and are not triggers.
            string state = props.automaticallySetUsingPower && !props.itemIsTrigger ? (used ? ", on" : ", off") : "";
            Log.Debug("Hoarding Bug item use: " + what + " - used: its own use" + state + " (" + where + ")");
            return true;
        }

        private static void LetGoGeneric(HoarderBugAI bug, GrabbableObject item)
        {
            Item props = item.itemProperties;
            // Same rule as the press in UseGeneric, now with the button up.
            bool used = GenericItemUse.NextUsed(props.itemIsTrigger, props.automaticallySetUsingPower, props.holdButtonUse, false, item.isBeingUsed);
            ItemUseMessage.Send(bug, item, GenericAction, GenericValue(used, false), true);
        }

        private static void RunGeneric(EnemyAI enemy, GrabbableObject item, int value)
        {
            Item props = item.itemProperties;
            if (props == null) return;
            bool used = (value & GenericUsed) != 0;
            bool down = (value & GenericDown) != 0;
            // The cooldown starts on a press before the RunsHere test, so each machine that gets
            // the message starts it.
            if (down && item.useCooldown > 0f) item.currentUseCooldown = item.useCooldown;
            // RunsHere decides from syncUseFunction and ownership whether this machine runs the
            // use.
            if (!GenericItemUse.RunsHere(props.syncUseFunction, item.IsOwner)) return;

            // Only the owner drains the battery, once per press of a trigger item; charge is
            // clamped to 0..1 and reaching 0 marks it empty. Example: charge 0.05 with usage 0.1
            // gives 0, empty.
            if (down && item.IsOwner && props.itemIsTrigger && item.insertedBattery != null)
            {
                item.insertedBattery.charge = Mathf.Clamp(item.insertedBattery.charge - props.batteryUsage, 0f, 1f);
                if (item.insertedBattery.charge <= 0f) item.insertedBattery.empty = true;
            }
            // UsableItem lets GenericItemUse read and set isBeingUsed and call ItemActivate on
            // this item.
            GenericItemUse.Activate(new UsableItem(item), used, down);
            Log.Debug("Hoarding Bug item use: " + BugName(enemy) + " " + (down ? "used" : "let go of") + " \"" + props.itemName + "\" (its own use" + (item.IsOwner ? ", its owner" : "") + ")");
        }

        // --- grenades ------------------------------------------------------------------------

        private void Throwable(HoarderBugAI bug, StunGrenadeItem grenade, UseAction action, string what)
        {
            if (action == UseAction.Throw)
            {
                // A plain throw sets explode-on-throw through the server RPC and marks the grenade
                // thrown before it is dropped ahead.
                grenade.SetExplodeOnThrowServerRpc();
                ItemUseMessage.Send(bug, grenade, ThrownAction);
                Throw(bug, grenade);
                Log.Debug("Hoarding Bug item use: " + what + " - used: thrown ahead (it may go off where it lands)");
                return;
            }

            // The pin is pulled on each machine that gets the message.
            ItemUseMessage.Send(bug, grenade, PinAction);
            if (action == UseAction.PullPinAndThrow)
            {
                // The throw comes 1.05 s later, just after PullPin's 1 s delay sets pinPulled.
                Runner.After(1.05f, () => Run(() => Throw(bug, grenade)));
                Log.Debug($"Hoarding Bug item use: {what} - used: pin pulled, thrown ahead ({grenade.TimeToExplode:0.##} s fuse)");
                return;
            }
            // PullPin alone leaves the grenade held, so it goes off where the bug holds it.
            Log.Debug($"Hoarding Bug item use: {what} - used: pin pulled, it goes off in its mouth ({grenade.TimeToExplode:0.##} s fuse)");
        }

        private static void Throw(HoarderBugAI bug, StunGrenadeItem grenade)
        {
            // Dead bugs, destroyed grenades and grenades no longer held are not thrown.
            if (bug == null || bug.isEnemyDead || grenade == null || !HeldByBug(bug, grenade)) return;
            var (eye, forward) = Facing(bug);
            // clear is the distance to the first hit within 5.5 ahead, or infinity when none;
            // ThrowDistance picks the distance with that limit.
            float clear = Physics.Raycast(eye, forward, out RaycastHit wall, 5.5f, 268437761, QueryTriggerInteraction.Ignore) ? wall.distance : float.PositiveInfinity;
            Vector3 target = eye + forward * HoarderBugItemActions.ThrowDistance(Rng, clear);
            // Lands on whatever the downward ray finds within 30 below the target, or at the bug's
            // own position when it finds nothing, then lifts by the item's verticalOffset (0.05
            // without properties).
            Vector3 floor = Physics.Raycast(target, Vector3.down, out RaycastHit ground, 30f, 268437761, QueryTriggerInteraction.Ignore) ? ground.point : bug.transform.position;
            floor += Vector3.up * (grenade.itemProperties != null ? grenade.itemProperties.verticalOffset : 0.05f);
            // The throw is a drop at the landing point through the bug's DropItemClientRpc.
            ItemErrorGuard.Run(grenade, "throwing", () => bug.DropItemClientRpc(grenade.NetworkObject, floor, false));
        }

        private static void PullPin(EnemyAI enemy, GrabbableObject item, int value)
        {
            // A grenade already pulled or mid-pull is left alone, so a repeated message does not
            // restart it.
            if (!(item is StunGrenadeItem grenade) || grenade.pinPulled || grenade.inPullingPinAnimation) return;
            // Recorded in armed on each machine running this handler, so the hooks there treat it
            // as this module's grenade.
            armed.Add(grenade);
            grenade.inPullingPinAnimation = true;
            if (grenade.itemAnimator != null) grenade.itemAnimator.SetTrigger("pullPin");
            if (grenade.itemAudio != null && grenade.pullPinSFX != null)
            {
                grenade.itemAudio.PlayOneShot(grenade.pullPinSFX);
                WalkieTalkie.TransmitOneShotAudio(grenade.itemAudio, grenade.pullPinSFX, 0.8f);
            }
            // After 1 s the pin counts as pulled and the item as used up; the null check covers a
            // grenade destroyed meanwhile.
            Runner.After(1f, () =>
            {
                if (grenade == null) return;
                grenade.inPullingPinAnimation = false;
                grenade.pinPulled = true;
                grenade.itemUsedUp = true;
            });
            Log.Debug("Hoarding Bug item use: " + BugName(enemy) + " pulled the pin of \"" + item.itemProperties?.itemName + "\"");
        }

        private static void MarkThrown(EnemyAI enemy, GrabbableObject item, int value)
        {
            if (item is StunGrenadeItem grenade) armed.Add(grenade);
        }

        private void StunGrenadeItem_OnHitGround(On.StunGrenadeItem.orig_OnHitGround orig, StunGrenadeItem self)
        {
            orig(self);
            Run(() =>
            {
                // Runs after the game's handling, and only for armed grenades set to explode on
                // collision with the pin pulled.
                if (armed.Contains(self) && self.explodeOnCollision && self.pinPulled) self.hasCollided = true;
            });
        }

        // A bug's grenade goes off under the weapon damage rules; where players may not be hurt,
        // the flash and the ringing ears are put back as they were.
        private void StunGrenadeItem_ExplodeStunGrenade(On.StunGrenadeItem.orig_ExplodeStunGrenade orig, StunGrenadeItem self, bool destroy)
        {
            // Rules are fetched only for armed grenades; a null result or rules that allow all
            // leave the explosion as the game does it.
            ItemUse.WeaponDamage.Rules? rules = Run<ItemUse.WeaponDamage.Rules?>(
                () => armed.Contains(self) ? WeaponRules() : (ItemUse.WeaponDamage.Rules?)null, null);
            if (!rules.HasValue || rules.Value.AllowsAll) { orig(self, destroy); return; }

            // The flash and ear-ringing values are saved before the explosion and written back
            // afterwards when players may not be hurt, undoing those local effects.
            float flash = HUDManager.Instance != null ? HUDManager.Instance.flashFilter : 0f;
            float ringing = SoundManager.Instance != null ? SoundManager.Instance.earsRingingTimer : 0f;
            ItemUse.WeaponDamage.WithRules(rules.Value, () => orig(self, destroy));
            if (!rules.Value.HurtPlayers)
            {
                if (HUDManager.Instance != null) HUDManager.Instance.flashFilter = flash;
                if (SoundManager.Instance != null) SoundManager.Instance.earsRingingTimer = ringing;
                Log.Debug("Weapon damage: \"" + self.itemProperties?.itemName + "\" went off without flashing or hurting players (" + rules.Value.Why + ")");
            }
        }

        private static bool HeldByBug(EnemyAI enemy, GrabbableObject item)
            => enemy is HoarderBugAI bug && bug.heldItem != null && bug.heldItem.itemGrabbableObject == item;

        // --- readiness, from the host to the other modded clients ------------------------------

        internal static void SendReady(HoarderBugAI bug, bool ready)
        {
            // Only the host sends readiness, and a null bug sends nothing.
            if (!NetChannel.IsHost || bug == null) return;
            ulong id = bug.NetworkObjectId;
            var targets = new List<ulong>();
            // The host itself is left out of the targets.
            foreach (ulong client in NetworkModule.ModdedClients)
                if (client != NetChannel.LocalClientId) targets.Add(client);
            NetChannel.SendTo(ReadyMessage, targets, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(ready);
            }, false);
        }

        private void OnReadyMessage(ulong sender, FastBufferReader reader)
        {
            // Ignored on the host and when the sender is not the host.
            if (NetChannel.IsHost || sender != NetChannel.HostClientId) return;
            Run(() =>
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out bool ready);
                Dictionary<ulong, NetworkObject> spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
                // An id not spawned on this machine, or an object without a HoarderItemUser, is
                // ignored.
                if (spawned == null || !spawned.TryGetValue(id, out NetworkObject obj) || obj == null) return;
                obj.GetComponent<HoarderItemUser>()?.ReceiveReady(ready);
            });
        }

        private static bool IsWeapon(ItemClass c)
            => c == ItemClass.WeaponShotgun || c == ItemClass.WeaponMelee || c == ItemClass.WeaponThrowable;

        internal static string BugName(EnemyAI bug)
            => bug != null ? $"Hoarding Bug #{bug.thisEnemyIndex}" : "a Hoarding Bug that's gone";

        internal static float RollCooldown()
        {
            var (min, max) = HoarderBugConfig.CooldownRange();
            // A fresh roll between the configured minimum and maximum on each call.
            return UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// One shared generator, passed to Decide and ThrowDistance for their random choices.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        // grenades this module armed or threw
        private static readonly HashSet<StunGrenadeItem> armed = new HashSet<StunGrenadeItem>();

        /// <summary>
        /// Adapter that exposes a GrabbableObject's used state and ItemActivate to GenericItemUse
        /// through IUsableItem.
        /// </summary>
        private sealed class UsableItem : IUsableItem
        {
            private readonly GrabbableObject item;

            internal UsableItem(GrabbableObject item)
            {
                this.item = item;
            }

            public bool IsBeingUsed
            {
                get => item.isBeingUsed;
                set => item.isBeingUsed = value;
            }

            public void Activate(bool used, bool buttonDown) => item.ItemActivate(used, buttonDown);
        }
    }
}
