/*
 * Binds the Hoarding Bug item-use settings and the nest settings through ConfigLayout, and sets up
 * a module that can delay a bug's drop at its nest. Older stored keys are migrated before the Bind
 * calls that read them: renames, one dropped key, a reset of an old default, and a move of every
 * NestKeys entry into the nest section. Load must run before anything reads the static Setting
 * fields, because they stay null until then. Eight of the settings are registered with
 * SharedSettings. HoarderBugHoldAtNest reads ItemUse and HoldItemAtNest back through
 * SharedSettings.Get, and keeps its hold state on each bug's HoarderItemUser component.
 */
using BepInEx.Configuration;
using BestiaryRedux.Compat;
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using System;
using System.Linq;
using static BestiaryRedux.Core.ConfigLayout;

namespace BestiaryRedux.Enemies.HoarderBug
{
    // [3. Hoarding Bug]
    //
    // Settings for the bugs' item use, and for their nests in their own section.
  internal static class HoarderBugConfig
  {
    const string Section = "3. Hoarding Bug";
    /// <summary>
    /// Target of the Move loop in Load, which takes each NestKeys entry out of Section. Changing
    /// either string changes which stored keys are found and moved.
    /// </summary>
    const string NestSection = "4. Hoarding Bug Nest";

    /// <summary>
    /// When this is true, HoarderBugHoldAtNest.ShouldRun is false whatever the two item settings
    /// say.
    /// </summary>
    internal static bool PausedBySymbiosis => Symbiosis.Loaded;

    // Keys moved from the Hoarding Bug section to the nest section
    static readonly string[] NestKeys = new[] { "Nest", "Nest growth speed", "Nest health", "Nest shotgun damage", "Nest shape variation",
      "Bugs inside per stage", "Bug leave chance", "Pre-formed nest chance", "Pre-formed nest min stage", "Pre-formed nest max stage",
      "Bugs carry bodies", "Nest sounds", "Nest sounds volume", "Nest inside sound distance", "Nest chunk minimum stage" }
      .Concat(Enumerable.Range(1, 5).SelectMany(s => new[] { $"Nest chunk value stage {s} min", $"Nest chunk value stage {s} max" })).ToArray();

    /// <summary>
    /// Every Setting field below is null until Load assigns it, so reading .Value earlier,
    /// including through CooldownRange, throws a NullReferenceException.
    /// </summary>
    internal static Setting<bool> ItemUse = null;
    internal static Setting<UseFrequency> Frequency = null;
    internal static Setting<float> CustomMinCooldown = null;
    internal static Setting<float> CustomMaxCooldown = null;
    internal static Setting<int> WeaponChance = null;
    internal static Setting<StunGrenadeUse> StunGrenadeUseSetting = null;
    internal static Setting<FlashbangUse> FlashbangUseSetting = null;
    internal static Setting<EasterEggUse> EasterEggUseSetting = null;
    internal static Setting<bool> UseModdedItems = null;
    internal static Setting<string> NeverUseItems = null;
    internal static Setting<bool> WeaponsHurtPlayers = null;
    internal static Setting<bool> WeaponsHurtEnemies = null;
    internal static Setting<bool> ShotgunRespectsSafety = null;
    internal static Setting<bool> EmptyShotgunClick = null;
    internal static Setting<bool> HoldItemAtNest = null;

    internal static Setting<bool> Nest = null;
    internal static Setting<int> NestGrowthSpeed = null;
    internal static Setting<int> NestHealth = null;
    internal static Setting<int> NestShotgunDamage = null;
    internal static Setting<int> NestShapeVariation = null;
    internal static Setting<int> NestChunkMinStage = null;
    internal static Setting<int> BugsInsidePerStage = null;
    internal static Setting<int> NestStorePerStage = null;
    internal static Setting<int> BugLeaveChance = null;
    internal static Setting<int> PreformedChance = null;
    internal static Setting<int> PreformedMinStage = null;
    internal static Setting<int> PreformedMaxStage = null;
    internal static Setting<bool> NestSounds = null;
    internal static Setting<bool> BugsCarryBodies = null;
    internal static Setting<int> NestSoundsVolume = null;
    internal static Setting<float> NestInsideSoundDistance = null;
    /// <summary>
    /// One slot per nest stage, with index 0 for stage 1 through index 4 for stage 5. Load fills
    /// all ten slots; Min[i] and Max[i] belong to the same stage.
    /// </summary>
    internal static readonly Setting<int>[] NestChunkValueMin = new Setting<int>[5];
    internal static readonly Setting<int>[] NestChunkValueMax = new Setting<int>[5];

    /// <summary>
    /// Assigned only at the end of Load, after every key in both sections is bound.
    /// </summary>
    internal static Group ItemsGroup = null;

    internal static void Load()
    {
      ItemUse = ConfigLayout.Bind(Section, "Item use", true,
          "Hoarding Bugs sometimes use the item they're carrying.");
      // The condition lambda reads ItemUse.Value, which is why ItemUse is bound on the line
      // before. Later Bind calls pass this group as parent to place their keys under it.
      var item = ConfigLayout.AddGroup("3. Hoarding Bug > Item use settings", Section, () => ItemUse.Value, "Item use off", null, false);
      Frequency = ConfigLayout.Bind(Section, "Use frequency", UseFrequency.Occasional,
          "How often each bug uses an item: Rare 90-180 s, Occasional 30-90 s, Frequent 10-30 s, Chaos 3-10 s, or Custom.",
          parent: item);
      // Nested under the item-use group, so the custom cooldown keys sit one level deeper. The
      // lambda reads Frequency, which must already be bound by the time the group evaluates it.
      var custom = ConfigLayout.AddGroup("3. Hoarding Bug > Custom cooldown", Section,
          () => Frequency.Value == UseFrequency.Custom, "Use frequency is not Custom", item, false);
      CustomMinCooldown = ConfigLayout.Bind(Section, "Custom min cooldown", 30f,
          "Custom only: the shortest wait between two uses by the same bug, in seconds.",
          new AcceptableValueRange<float>(1f, 600f), custom);
      CustomMaxCooldown = ConfigLayout.Bind(Section, "Custom max cooldown", 90f,
          "Custom only: the longest wait between two uses by the same bug, in seconds.",
          new AcceptableValueRange<float>(1f, 600f), custom);
      HoldItemAtNest = ConfigLayout.Bind(Section, "Hold item at nest", true,
          "A bug that brings a usable item home holds it 2-5 s before dropping it, so it gets a chance to use it.", parent: item);
      // Each Rename names the old key first and the bound key second, and sits ahead of that key's
      // Bind. Keep any new rename ahead of its Bind in the same way.
      ConfigLayout.Rename(Section, "Shotgun chance", "Weapon chance");
      ConfigLayout.Rename(Section, "Shotgun hurts players", "Weapons hurt players");
      ConfigLayout.Rename(Section, "Shotgun hurts enemies", "Weapons hurt enemies");
      WeaponChance = ConfigLayout.Bind(Section, "Weapon chance", 25,
          "Chance (%) that a bug actually attacks when it uses a weapon (shotgun, shovel, knife...).",
          new AcceptableValueRange<int>(0, 100), item);
      WeaponsHurtPlayers = ConfigLayout.Bind(Section, "Weapons hurt players", true,
          "A bug's weapon attacks can hurt players.", parent: item);
      WeaponsHurtEnemies = ConfigLayout.Bind(Section, "Weapons hurt enemies", true,
          "A bug's weapon attacks can hurt other enemies.", parent: item);
      ShotgunRespectsSafety = ConfigLayout.Bind(Section, "Shotgun respects safety", false,
          "A shotgun with its safety on doesn't shoot, only clicks when a bug interacts with it.", parent: item);
      EmptyShotgunClick = ConfigLayout.Bind(Section, "Empty shotgun click", true,
          "An empty shotgun plays its empty click when a bug tries to fire it.", parent: item);
      StunGrenadeUseSetting = ConfigLayout.Bind(Section, "Stun grenade use", StunGrenadeUse.Random,
          "What a bug does with a stun grenade: Off, Pull pin (it goes off in its mouth), Pull pin and throw (2-5 m ahead), or Random (one of the two each time).",
          parent: item);
      FlashbangUseSetting = ConfigLayout.Bind(Section, "Homemade flashbang use", FlashbangUse.Use,
          "What a bug does with a homemade flashbang: Off, or Use (it opens it and it goes off after its fuse, in its mouth).",
          parent: item);
      EasterEggUseSetting = ConfigLayout.Bind(Section, "Easter egg use", EasterEggUse.Throw,
          "What a bug does with an Easter egg: Off, or Throw (2-5 m ahead; it may go off when it lands, as when a player throws it).",
          parent: item);
      UseModdedItems = ConfigLayout.Bind(Section, "Use modded items", true,
          "Bugs can use modded items (Only basic click interaction)", parent: item);
      ConfigLayout.Rename(Section, "Never use items", "Use Item Blacklist");
      // The default is an empty string. The description asks for a comma-separated list of scan
      // names.
      NeverUseItems = ConfigLayout.Bind(Section, "Use Item Blacklist", "",
          "Items bugs will never use, by the name shown when you scan or hold them, comma-separated.", parent: item);

      // Drop and the Move loop both run before the first Bind on NestSection. NestKeys holds
      // fifteen fixed keys plus ten chunk value keys, a min and a max for each of stages 1 to 5.
      ConfigLayout.Drop(Section, "When Symbiosis is installed");
      foreach (var k in NestKeys) ConfigLayout.Move(Section, NestSection, k);

      Nest = ConfigLayout.Bind(NestSection, "Nest", true, "Hoarding Bugs build a nest that grows, swallows the items they bring home and can be broken.");
      // Unlike the custom group, this group has a null parent, so it stands at the top of the nest
      // section. Its lambda reads Nest, which is bound on the line above.
      var nest = ConfigLayout.AddGroup("4. Hoarding Bug Nest > Nest settings", NestSection, () => Nest.Value, "Nest off", null, false);
      NestGrowthSpeed = ConfigLayout.Bind(NestSection, "Nest growth speed", 100,
          "How fast the nest grows, in % of the normal speed.", new AcceptableValueRange<int>(10, 1000), nest);
      // Runs before the Nest health Bind. It is given a tag, the key and 6, the older value of a
      // setting whose default is now 4.
      ConfigLayout.ResetOldDefault("nest-health-4", NestSection, "Nest health", 6f);
      NestHealth = ConfigLayout.Bind(NestSection, "Nest health", 4,
          "Melee hits a stage 1 nest takes before it breaks; each stage after adds one (4: stage 5 takes 8). A player's shotgun does 3 close up, 1 farther.",
          new AcceptableValueRange<int>(1, 100), nest);
      NestShotgunDamage = ConfigLayout.Bind(NestSection, "Nest shotgun damage", 3,
          "Damage a player's shotgun shot does to a nest within 15 m (1 beyond).", new AcceptableValueRange<int>(0, 50), nest);
      NestShapeVariation = ConfigLayout.Bind(NestSection, "Nest shape variation", 60,
          "How different each nest's shape is, in percent: 0 is always the same shape, 100 the most varied.",
          new AcceptableValueRange<int>(0, 100), nest);
      BugsInsidePerStage = ConfigLayout.Bind(NestSection, "Bugs inside per stage", 1,
          "How many of its Hoarding Bugs can rest inside the nest per stage (stage 3 with 1: three). One always stays outside on guard.",
          new AcceptableValueRange<int>(0, 5), nest);
      // "Nest storage per stage" is not in NestKeys, so it is bound straight into NestSection and
      // never moved from Section.
      NestStorePerStage = ConfigLayout.Bind(NestSection, "Nest storage per stage", 3,
          "How many items (a dead player's body is one) the nest holds per stage (3: stage 1 holds 3, stage 4 12); the last stage holds any amount. Items past that stay in the pile at its foot.",
          new AcceptableValueRange<int>(1, 50), nest);
      BugLeaveChance = ConfigLayout.Bind(NestSection, "Bug leave chance", 50,
          "Every 30-90 s, the chance (%) that a bug in or at the nest goes out to search for scrap (never its guard).",
          new AcceptableValueRange<int>(0, 100), nest);
      PreformedChance = ConfigLayout.Bind(NestSection, "Pre-formed nest chance", 15,
          "Chance (%) that a nest is already there when you land, with its bugs and some scrap inside (only on moons with spawnable Hoarding Bugs)",
          new AcceptableValueRange<int>(0, 100), nest);
      PreformedMinStage = ConfigLayout.Bind(NestSection, "Pre-formed nest min stage", 2,
          "The smallest stage a nest already there at landing can be.", new AcceptableValueRange<int>(1, 5), nest);
      // Min and max stage are bound separately, each with its own range of 1 to 5, so nothing here
      // stops max from being set below min.
      PreformedMaxStage = ConfigLayout.Bind(NestSection, "Pre-formed nest max stage", 4,
          "The biggest stage a nest already there at landing can be (if it's below the min stage, the min stage is used).",
          new AcceptableValueRange<int>(1, 5), nest);
      BugsCarryBodies = ConfigLayout.Bind(NestSection, "Bugs carry bodies", true,
          "Hoarding Bugs carry dead players' bodies home like scrap; with a nest the body goes inside and comes out when it breaks.", parent: nest);
      NestSounds = ConfigLayout.Bind(NestSection, "Nest sounds", true,
          "Hear the bugs inside the nest, muffled, when you're right next to it, and their screech when it's hit. Your own setting.", parent: nest);
      NestSoundsVolume = ConfigLayout.Bind(NestSection, "Nest sounds volume", 100,
          "How loud the bugs inside the nest are, in percent. Your own setting.", new AcceptableValueRange<int>(0, 200), nest);
      NestInsideSoundDistance = ConfigLayout.Bind(NestSection, "Nest inside sound distance", 5f,
          "How far (m) you hear the bugs inside the nest: full within 2 m, fading to silent at this. Your own setting.",
          new AcceptableValueRange<float>(2.5f, 15f), nest);
      NestChunkMinStage = ConfigLayout.Bind(NestSection, "Nest chunk minimum stage", 3,
          "A nest broken at this stage or higher leaves one \"Nest chunk\": a piece of it to carry home and sell.",
          new AcceptableValueRange<int>(1, 5), nest);
      // Array slot is stage minus one. For example, the stage 3 pair goes to NestChunkValueMin[2]
      // (70) and NestChunkValueMax[2] (110). Both bounds allow 0 to 1000, so a min above its max
      // is not rejected here.
      NestChunkValueMin[0] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 1 min", 30,
          "The least a nest chunk from a stage 1 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMax[0] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 1 max", 50,
          "The most a nest chunk from a stage 1 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMin[1] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 2 min", 50,
          "The least a nest chunk from a stage 2 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMax[1] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 2 max", 80,
          "The most a nest chunk from a stage 2 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMin[2] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 3 min", 70,
          "The least a nest chunk from a stage 3 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMax[2] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 3 max", 110,
          "The most a nest chunk from a stage 3 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMin[3] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 4 min", 110,
          "The least a nest chunk from a stage 4 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMax[3] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 4 max", 160,
          "The most a nest chunk from a stage 4 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMin[4] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 5 min", 150,
          "The least a nest chunk from a stage 5 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);
      NestChunkValueMax[4] = ConfigLayout.Bind(NestSection, "Nest chunk value stage 5 max", 200,
          "The most a nest chunk from a stage 5 nest is worth.", new AcceptableValueRange<int>(0, 1000), nest);

      // Only these eight settings are added. HoarderBugHoldAtNest reads ItemUse and HoldItemAtNest
      // through SharedSettings.Get rather than through .Value.
      SharedSettings.Add(NestChunkMinStage);
      SharedSettings.Add(BugsCarryBodies);
      SharedSettings.Add(Nest);
      SharedSettings.Add(ItemUse);
      SharedSettings.Add(HoldItemAtNest);
      SharedSettings.Add(WeaponsHurtPlayers);
      SharedSettings.Add(WeaponsHurtEnemies);
      SharedSettings.Add(NeverUseItems);
      // Its group name and section name are the same new "3.1" section, and its last argument is
      // true, where the other three groups pass false. It follows ItemUse like the item-use group.
      ItemsGroup = ConfigLayout.AddGroup("3.1 Hoarding Bug Items", "3.1 Hoarding Bug Items", () => ItemUse.Value, "Item use off", null, true);
    }

    /// <summary>
    /// Passes the custom min and max whatever the chosen frequency is, and leaves it to
    /// HoarderBugTiming to decide which range applies.
    /// </summary>
    internal static (float, float) CooldownRange() =>
        HoarderBugTiming.CooldownRange(Frequency.Value, CustomMinCooldown.Value, CustomMaxCooldown.Value);
  }

  // A Hoarding Bug that brings a usable item home holds it for a few seconds before dropping it in its nest,
  // so it gets a chance to use it.
  class HoarderBugHoldAtNest : Module
  {
    public override string Name => "Hoarding Bug hold at nest";
    /// <summary>
    /// All three must hold: ItemUse on, Symbiosis not loaded, and HoldItemAtNest on.
    /// </summary>
    public override bool ShouldRun => SharedSettings.Get(HoarderBugConfig.ItemUse) && !HoarderBugConfig.PausedBySymbiosis
        && SharedSettings.Get(HoarderBugConfig.HoldItemAtNest);

    /// <summary>
    /// The first lambda subscribes the HookGen detour on DropItemAndCallDropRPC, and the second
    /// removes that same handler.
    /// </summary>
    protected override void RegisterHooks() => Hook(
        () => On.HoarderBugAI.DropItemAndCallDropRPC += HoarderBugAI_DropItemAndCallDropRPC,
        () => On.HoarderBugAI.DropItemAndCallDropRPC -= HoarderBugAI_DropItemAndCallDropRPC);

    /// <summary>
    /// Bounds of the random hold length. UnityEngine.Random.Range with floats can return any value
    /// from 2 to 5 s, both ends included.
    /// </summary>
    const float MinHold = 2f, MaxHold = 5f;

    void HoarderBugAI_DropItemAndCallDropRPC(On.HoarderBugAI.orig_DropItemAndCallDropRPC orig, HoarderBugAI self,
        Unity.Netcode.NetworkObject dropItemNetworkObject, bool droppedInNest)
    {
      // Only drops into the nest are intercepted. When Run returns true, orig is skipped and the
      // bug keeps the item; otherwise, and on every drop outside the nest, the drop goes ahead.
      if (droppedInNest && Run(() => Hold(self), false)) return;
      orig(self, dropItemNetworkObject, droppedInNest);
    }

    // Keeps the carried item on the bug until the usable item's hold is up, then lets it go; true while holding it back
    bool Hold(HoarderBugAI bug)
    {
      // The hold state lives on the bug's HoarderItemUser component. HoldItem is the item being
      // kept, and HoldUntil is the game time the hold ends, with -1 meaning no hold is running.
      var user = bug.GetComponent<HoarderItemUser>();
      var item = bug.heldItem?.itemGrabbableObject;
      // A bug without the component or without a held item is never held back.
      if (user == null || item == null) return false;
      // A new hold starts when the bug now carries a different item from the one stored, or when
      // no hold is running. A different item replaces any hold that is still running.
      if (user.HoldItem != item || user.HoldUntil < 0f)
      {
        // Any failed check returns false before any state is set, so the item drops at once.
        if (!user.Ready || NetworkModule.ClientPause != null || !HoarderBugItemUse.Usable(item, out _)) return false;
        // Worked example: at Time.time 100 with 3.2 drawn, HoldUntil becomes 103.2.
        var seconds = UnityEngine.Random.Range(MinHold, MaxHold);
        user.HoldItem = item;
        user.HoldUntil = UnityEngine.Time.time + seconds;
        Log.Debug($"Hoarding Bug item use: {HoarderBugItemUse.BugName(bug)} keeps \"{item.itemProperties?.itemName}\" at its nest for {seconds:0.0} s");
        return true;
      }
      // Continuing the example, a drop attempt at 101 is still held back. One at 103.5 falls
      // through to the next lines.
      if (UnityEngine.Time.time < user.HoldUntil) return true;
      Log.Debug($"Hoarding Bug item use: {HoarderBugItemUse.BugName(bug)} drops \"{item.itemProperties?.itemName}\" at its nest after holding it");
      // Resetting to null and -1 ends the hold. Returning false then lets orig drop the item into
      // the nest.
      user.HoldItem = null;
      user.HoldUntil = -1f;
      return false;
    }
  }
}
