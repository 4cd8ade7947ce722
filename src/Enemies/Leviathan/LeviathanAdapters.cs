/*
 * Adapts the game's sand worm, players, round state, HUD, input and the mod's bundle, log and
 * config to the interfaces the Leviathan behaviour uses. Nearly every property reads the game's
 * singletons or the wrapped object at the moment it is accessed, so values follow the live game
 * instead of being copied. ModPlayer keeps one wrapper per controller in a static cache, which
 * both LocalPlayer and Players draw from. ModInput keeps the held controller and its earlier input
 * flags between HoldPlayer and ReleasePlayer, so calls are meant to be paired. Log, World, Assets
 * and Input are single shared instances, while Settings() builds a fresh settings object on every
 * call.
 */
using GameNetcodeStuff;
using System;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>Wires the Leviathan behaviour to Bestiary Redux: the wrapped sand worm for the appearance, audio and animation, and the mod's config, logging and asset plumbing. The behaviour itself only ever sees the interfaces.</summary>
internal static class LeviathanAdapters
{
    /// <summary>Wraps a sand worm: the sounds, particles and animator the behaviour needs.</summary>
    internal sealed class ModWormParts(SandWormAI worm) : ILeviathanWormParts
    {
        /// <summary>
        /// Each property reads this worm when accessed; Exists uses Unity's null check, so it turns
        /// false once the worm object is destroyed.
        /// </summary>
        internal readonly SandWormAI Worm = worm;

        public bool Exists => Worm != null;
        public bool Variant => LeviathanVariants.IsVariant(Worm);
        public GameObject Root => Worm.gameObject;
        public AudioClip[] GroundRumble => Worm.groundRumbleSFX;
        public AudioClip[] AmbientRumble => Worm.ambientRumbleSFX;
        public AudioClip[] Roars => Worm.roarSFX;
        public AudioClip EmergeFromGround => Worm.emergeFromGroundSFX;
        public AudioClip HitGround => Worm.hitGroundSFX;
        public AudioSource CreatureSFX => Worm.creatureSFX;
        public AudioSource CreatureVoice => Worm.creatureVoice;
        /// <summary>
        /// Uses the first Animator found in children, including inactive ones, when
        /// creatureAnimator is unset; the search runs on every access and is not cached.
        /// </summary>
        public Animator Animator => Worm.creatureAnimator != null ? Worm.creatureAnimator : Worm.GetComponentInChildren<Animator>(true);
        public AudioSource GroundAudio => Worm.groundAudio;
        public ParticleSystem EmergeParticle1 => Worm.emergeFromGroundParticle1;
        public ParticleSystem EmergeParticle2 => Worm.emergeFromGroundParticle2;
        public ParticleSystem HitGroundParticle => Worm.hitGroundParticle;
    }

    /// <summary>Assets: the mod's bundle, plus the game's own sand worm found among the loaded objects or in the levels' enemy lists.</summary>
    private sealed class ModAssets : ILeviathanAssets
    {
        public GameObject BundlePrefab(string name) => Bundle.Prefab(name);
        public T BundleAsset<T>(string name) where T : UnityEngine.Object => Bundle.Asset<T>(name);

        public ILeviathanWormParts AnyWorm()
        {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets such as
            // prefabs, not only live scene instances.
            SandWormAI[] worms = Resources.FindObjectsOfTypeAll<SandWormAI>();
            // Prefers a worm for which OwnModel is false and falls back to any worm, so a result
            // is returned even when every loaded worm fails that test.
            SandWormAI worm = worms.FirstOrDefault(w => w != null && !LeviathanVariants.OwnModel(w))
                ?? worms.FirstOrDefault(w => w != null);
            // Null when no sand worm is loaded at all.
            return worm != null ? new ModWormParts(worm) : null;
        }

        public SkinnedMeshRenderer WormPrefabRenderer()
        {
            StartOfRound start = StartOfRound.Instance;
            // Before a round exists there are no levels to search, so the caller gets null.
            if (start?.levels == null)
            {
                return null;
            }
            foreach (SelectableLevel level in start.levels)
            {
                // For each level the three enemy lists are checked in this order, and the first
                // matching prefab found anywhere wins.
                foreach (System.Collections.Generic.List<SpawnableEnemyWithRarity> pool in
                    new[] { level?.OutsideEnemies, level?.Enemies, level?.DaytimeEnemies })
                {
                    if (pool == null)
                    {
                        continue;
                    }
                    foreach (SpawnableEnemyWithRarity entry in pool)
                    {
                        // Null-conditional access skips entries with no enemy type or prefab
                        // instead of throwing.
                        GameObject prefab = entry?.enemyType?.enemyPrefab;
                        if (prefab != null)
                        {
                            SandWormAI worm = prefab.GetComponent<SandWormAI>();
                            if (worm != null && !LeviathanVariants.OwnModel(worm))
                            {
                                // Inactive children count too; this can still be null if the
                                // matching prefab has no skinned mesh.
                                return prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
                            }
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>Wraps the game's <see cref="GameNetcodeStuff.PlayerControllerB"/>. One wrapper is kept per controller, so the same player always compares as equal.</summary>
    internal sealed class ModPlayer : ILeviathanPlayer
    {
        internal readonly PlayerControllerB Controller;

        private ModPlayer(PlayerControllerB controller) => Controller = controller;

        /// <summary>
        /// Keyed by controller, so the same PlayerControllerB yields the same wrapper and the
        /// behaviour can compare players by reference.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<PlayerControllerB, ModPlayer> made = new();

        /// <summary>
        /// Callers here pass only non-null controllers, since a null dictionary key would throw.
        /// </summary>
        internal static ModPlayer Of(PlayerControllerB controller)
        {
            if (!made.TryGetValue(controller, out ModPlayer wrapper))
            {
                // Entries whose controller Unity reports destroyed are pruned only when a new
                // wrapper is added; the keys are copied with ToList first because the dictionary
                // cannot be changed while it is being enumerated.
                foreach (PlayerControllerB dead in made.Keys.Where(k => k == null).ToList())
                {
                    made.Remove(dead);
                }
                wrapper = new ModPlayer(controller);
                made[controller] = wrapper;
            }
            return wrapper;
        }

        public Vector3 Position => Controller.transform.position;
        public Vector3 Forward => Controller.transform.forward;
        public string Name => Controller.playerUsername;
        /// <summary>
        /// Also false once the controller is destroyed, not only when the slot is not
        /// player-controlled.
        /// </summary>
        public bool Controlled => Controller != null && Controller.isPlayerControlled;
        public bool Dead => Controller.isPlayerDead;
        public bool InsideFactory => Controller.isInsideFactory;
        public bool InShipRoom => Controller.isInHangarShipRoom;
        public bool InElevator => Controller.isInElevator;
        public bool Grounded => Controller.thisController != null && Controller.thisController.isGrounded;
        public Camera Camera => Controller.gameplayCamera;
        public Transform Visor => Controller.localVisor;
        /// <summary>
        /// The network client id is narrowed to an int and used as the player's slot number.
        /// </summary>
        public int Slot => (int)Controller.playerClientId;
    }

    /// <summary>Players, the level and the round, read from the game.</summary>
    private sealed class ModWorld : ILeviathanWorld
    {
        public bool Ready => StartOfRound.Instance != null;
        /// <summary>
        /// Unlike the neighbouring properties this reads the instance without a null check, so it
        /// relies on Ready being true.
        /// </summary>
        public int GroundMask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        public string[] NaturalSurfaceTags => StartOfRound.Instance?.naturalSurfaceTags;
        /// <summary>
        /// Tags come out in the same order as the footstep surface list; the result is null when
        /// there is no round instance or no list.
        /// </summary>
        public string[] FootstepSurfaces => StartOfRound.Instance?.footstepSurfaces?.Select(f => f.surfaceTag).ToArray();

        public string TerrainSurface(Collider c, Vector3 point)
        {
            Terrain terrain = c.GetComponent<Terrain>();
            StartOfRound start = StartOfRound.Instance;
            // Indices 4 and 5 are read below, so anything shorter than six entries, or a collider
            // that is not terrain, returns null.
            if (terrain == null || start == null || start.footstepSurfaces == null || start.footstepSurfaces.Length <= 5)
            {
                return null;
            }
            TerrainData data = terrain.terrainData;
            int dominant = 0;
            if (data != null && data.alphamapLayers > 0)
            {
                // The hit point is made terrain-local and scaled to an alphamap texel; for example
                // 25 m into a 100 m terrain with a 512-wide alphamap gives floor(0.25 × 512) =
                // 128, and the clamp keeps edge points inside 0..width-1.
                Vector3 at = point - terrain.transform.position;
                int x = Mathf.Clamp(Mathf.FloorToInt(at.x / data.size.x * data.alphamapWidth), 0, data.alphamapWidth - 1);
                int z = Mathf.Clamp(Mathf.FloorToInt(at.z / data.size.z * data.alphamapHeight), 0, data.alphamapHeight - 1);
                // A 1×1 read returns the blend weight of every painted layer at that single texel.
                float[,,] maps = data.GetAlphamaps(x, z, 1, 1);
                float best = 0f;
                // Picks the layer with the highest weight; ties keep the earlier layer, and if
                // every weight is zero the result stays at layer 0.
                for (int i = 0; i < data.alphamapLayers; i++)
                {
                    if (maps[0, 0, i] > best)
                    {
                        best = maps[0, 0, i];
                        dominant = i;
                    }
                }
            }
            // The layer treated as dirt is index 2 on level id 2 and index 1 on every other level.
            int dirt = start.currentLevel != null && start.currentLevel.levelID == 2 ? 2 : 1;
            // A match with the dirt layer maps to surface 5 and everything else to surface 4, so
            // this only ever returns one of those two tags.
            return start.footstepSurfaces[dominant == dirt ? 5 : 4].surfaceTag;
        }
        public Collider ShipBounds => StartOfRound.Instance.shipInnerRoomBounds;
        public string PlanetName => StartOfRound.Instance.currentLevel.PlanetName;

        /// <summary>
        /// Joins level id, scene name and map seed with '|', so the key changes whenever the map
        /// seed does; a missing level here throws instead of yielding null.
        /// </summary>
        public string LevelKey => string.Format(
            "{0}|{1}|{2}",
            StartOfRound.Instance.currentLevel.levelID,
            StartOfRound.Instance.currentLevel.sceneName,
            StartOfRound.Instance.randomMapSeed);

        /// <summary>
        /// Null parts format as empty strings, so with no round instance the key is just ":".
        /// </summary>
        public string SurveyKey => string.Format(
            "{0}:{1}",
            StartOfRound.Instance?.currentLevel?.PlanetName,
            StartOfRound.Instance?.randomMapSeed);

        public bool CompanyMoon =>
            StartOfRound.Instance?.currentLevel != null
            && StartOfRound.Instance.currentLevel.sceneName == "CompanyBuilding";

        public bool Landed
        {
            get
            {
                StartOfRound start = StartOfRound.Instance;
                // Not landed during the ship phase, without a current level, or on the company
                // moon.
                if (start == null || start.inShipPhase || start.currentLevel == null || CompanyMoon)
                {
                    return false;
                }
                RoundManager round = RoundManager.Instance;
                // Also waits until the round manager has outside AI nodes, which the behaviour's
                // roaming positions come from.
                return round != null && round.outsideAINodes != null && round.outsideAINodes.Length > 0;
            }
        }

        /// <summary>Building entrances seen from outside, each flagged whether it is the main entrance (id 0).</summary>
        public System.Collections.Generic.List<(Vector3 position, bool main)> OutsideDoors()
        {
            var doors = new System.Collections.Generic.List<(Vector3, bool)>();
            foreach (EntranceTeleport entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (entrance != null && entrance.isEntranceToBuilding)
                {
                    // Only entrances leading into a building are kept, and id 0 is flagged as the
                    // main one.
                    doors.Add((entrance.transform.position, entrance.entranceId == 0));
                }
            }
            return doors;
        }

        public System.Collections.Generic.List<Vector3> OutsideNodes() =>
            RoundManager.Instance?.outsideAINodes?.Where(n => n != null).Select(n => n.transform.position).ToList();
        public Camera ActiveCamera => StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;

        public ILeviathanPlayer LocalPlayer
        {
            get
            {
                PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
                // Wrapped through the shared cache, so it is the same object that appears in
                // Players.
                return p != null ? ModPlayer.Of(p) : null;
            }
        }

        public System.Collections.Generic.IEnumerable<ILeviathanPlayer> Players =>
            StartOfRound.Instance.allPlayerScripts.Where(p => p != null).Select(p => ModPlayer.Of(p));
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Does nothing when no HUD exists.
        /// </summary>
        public void Tip(string header, string text) => HUDManager.Instance?.DisplayTip(header, text, false, false, "LC_Tip1");

        public void Shake(LeviathanShake kind)
        {
            if (HUDManager.Instance == null)
            {
                return;
            }
            // Big, VeryStrong and Long map to their matching shake types; any other value falls
            // through to a small shake.
            HUDManager.Instance.ShakeCamera(kind == LeviathanShake.Big
                ? ScreenShakeType.Big
                : kind == LeviathanShake.VeryStrong ? ScreenShakeType.VeryStrong
                : kind == LeviathanShake.Long ? ScreenShakeType.Long
                : ScreenShakeType.Small);
        }
    }

    /// <summary>Freezes the local player's input and frees the cursor while held; release restores the input and locks the cursor again unless another menu is open.</summary>
    private sealed class ModInput : ILeviathanInput
    {
        /// <summary>
        /// The controller whose input is currently frozen; the three flags below hold the values it
        /// had before being frozen.
        /// </summary>
        private PlayerControllerB held;
        private bool wasLook;
        private bool wasMove;
        private bool wasInteract;

        /// <summary>
        /// Safe to call every frame: earlier flags are saved only when the local player differs
        /// from the held one, so repeated calls never overwrite them with the frozen values. A
        /// changed local player first gets the previous one released.
        /// </summary>
        public void HoldPlayer()
        {
            PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
            if (me != held)
            {
                ReleasePlayer();
                if (me != null)
                {
                    held = me;
                    wasLook = me.disableLookInput;
                    wasMove = me.disableMoveInput;
                    wasInteract = me.disableInteract;
                }
            }
            if (held != null)
            {
                held.disableLookInput = true;
                held.disableMoveInput = true;
                held.disableInteract = true;
                // Release sets this back to false instead of restoring an earlier value.
                held.isTypingChat = true;
            }
            // The cursor is freed even when there is no local player to hold.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public void ReleasePlayer()
        {
            if (held != null)
            {
                held.disableLookInput = wasLook;
                held.disableMoveInput = wasMove;
                held.disableInteract = wasInteract;
                held.isTypingChat = false;
                // When the quick menu, terminal or a special menu is open, the cursor is left free
                // for that menu.
                bool otherMenu = held.quickMenuManager != null && held.quickMenuManager.isMenuOpen
                    || held.inTerminalMenu || held.inSpecialMenu;
                if (!otherMenu)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
            // Clearing held lets the next HoldPlayer save fresh flags and turns a second release
            // into a no-op.
            held = null;
        }
    }

    private sealed class ModLog : ILeviathanLog
    {
        /// <summary>
        /// Each level forwards unchanged to the mod's core log.
        /// </summary>
        public void Debug(string msg) => BestiaryRedux.Core.Log.Debug(msg);
        public void Info(string msg) => BestiaryRedux.Core.Log.Info(msg);
        public void Warning(string msg) => BestiaryRedux.Core.Log.Warning(msg);
        public void Error(string msg) => BestiaryRedux.Core.Log.Error(msg);
    }

    /// <summary>Settings, read through the shared values; GetConfig and SetConfig reach each number by its config key.</summary>
    private sealed class ModSettings : ILeviathanSettings
    {
        /// <summary>
        /// Builds one key-to-getter/setter table per instance: float settings pass straight
        /// through, int settings are rounded on set, and bool settings read as 1 or 0.
        /// </summary>
        public ModSettings()
        {
            var table = new System.Collections.Generic.Dictionary<string, (Func<float> get, Action<float> set)>();
            foreach (var s in new[]
            {
                LeviathanConfig.BodyLength, LeviathanConfig.TerritoryRadius, LeviathanConfig.TerritoryOpenPart,
                LeviathanConfig.RelocationMin, LeviathanConfig.RelocationMax, LeviathanConfig.RelocationDistanceMin,
                LeviathanConfig.RelocationDistanceMax, LeviathanConfig.RelocationBias,
                LeviathanConfig.AttackSpeed, LeviathanConfig.ChargeSpeed, LeviathanConfig.LeapWeight,
                LeviathanConfig.FromBelowWeight, LeviathanConfig.ChargeWeight, LeviathanConfig.RecoveryTime,
                LeviathanConfig.AttackCooldown, LeviathanConfig.AttackPrepMin, LeviathanConfig.AttackPrepMax,
                LeviathanConfig.LeapDistanceMin, LeviathanConfig.LeapDistanceMax, LeviathanConfig.FromBelowHeight,
                LeviathanConfig.FromBelowLengthMin, LeviathanConfig.FromBelowLengthMax, LeviathanConfig.ShipSafeRadius,
                LeviathanConfig.EntranceSafeRadius, LeviathanConfig.QuicksandLifeMin, LeviathanConfig.BodyPushStrength,
                LeviathanConfig.QuicksandLifeMax,
            })
            {
                // A foreach variable is fresh on each pass, so every closure binds its own
                // setting, not the last one in the list.
                table[s.Definition.Key] = (() => SharedSettings.Get(s), v => s.Set(v));
            }
            {
                BestiaryRedux.Core.ConfigLayout.Setting<int> chance = LeviathanConfig.RandomTargetChance;
                // Integers round on write, for example SetConfig(key, 2.6f) stores 3.
                table[chance.Definition.Key] = (() => SharedSettings.Get(chance), v => chance.Set(Mathf.RoundToInt(v)));
            }
            {
                BestiaryRedux.Core.ConfigLayout.Setting<int> damage = LeviathanConfig.BodyHitDamage;
                table[damage.Definition.Key] = (() => SharedSettings.Get(damage), v => damage.Set(Mathf.RoundToInt(v)));
            }
            {
                BestiaryRedux.Core.ConfigLayout.Setting<bool> quicksand = LeviathanConfig.QuicksandTrail;
                // Any value of 0.5 or more sets true, so 0.5 becomes true and 0.49 becomes false.
                table[quicksand.Definition.Key] = (() => SharedSettings.Get(quicksand) ? 1f : 0f, v => quicksand.Set(v >= 0.5f));
            }
            {
                BestiaryRedux.Core.ConfigLayout.Setting<bool> shake = LeviathanConfig.ScreenShake;
                // Unlike the other entries, this reads the setting's own Value rather than going
                // through SharedSettings.
                table[shake.Definition.Key] = (() => shake.Value ? 1f : 0f, v => shake.Set(v >= 0.5f));
            }
            numbers = table;
        }

        /// <summary>
        /// Only the keys registered in the constructor are present; Surface, Height, Pace and the
        /// surface lists cannot be reached through GetConfig or SetConfig.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, (Func<float> get, Action<float> set)> numbers;

        /// <summary>
        /// Each property rereads the shared value on access, so changes show up without rebuilding
        /// this object.
        /// </summary>
        public float BodyLength => SharedSettings.Get(LeviathanConfig.BodyLength);
        public SurfaceTime Surface => SharedSettings.Get(LeviathanConfig.Surface);
        public WaveHeight Height => SharedSettings.Get(LeviathanConfig.Height);
        public Speed Pace => SharedSettings.Get(LeviathanConfig.Pace);
        public float TerritoryRadius => SharedSettings.Get(LeviathanConfig.TerritoryRadius);
        public float TerritoryOpenPart => SharedSettings.Get(LeviathanConfig.TerritoryOpenPart);
        public float RelocationMin => SharedSettings.Get(LeviathanConfig.RelocationMin);
        public float RelocationMax => SharedSettings.Get(LeviathanConfig.RelocationMax);
        public float RelocationDistanceMin => SharedSettings.Get(LeviathanConfig.RelocationDistanceMin);
        public float RelocationDistanceMax => SharedSettings.Get(LeviathanConfig.RelocationDistanceMax);
        public float RelocationBias => SharedSettings.Get(LeviathanConfig.RelocationBias);
        public int RandomTargetChance => SharedSettings.Get(LeviathanConfig.RandomTargetChance);
        public float AttackSpeed => SharedSettings.Get(LeviathanConfig.AttackSpeed);
        public float ChargeSpeed => SharedSettings.Get(LeviathanConfig.ChargeSpeed);
        public float LeapWeight => SharedSettings.Get(LeviathanConfig.LeapWeight);
        public float FromBelowWeight => SharedSettings.Get(LeviathanConfig.FromBelowWeight);
        public float ChargeWeight => SharedSettings.Get(LeviathanConfig.ChargeWeight);
        public float RecoveryTime => SharedSettings.Get(LeviathanConfig.RecoveryTime);
        public float AttackCooldown => SharedSettings.Get(LeviathanConfig.AttackCooldown);
        public float AttackPrepMin => SharedSettings.Get(LeviathanConfig.AttackPrepMin);
        public float AttackPrepMax => SharedSettings.Get(LeviathanConfig.AttackPrepMax);
        public float LeapDistanceMin => SharedSettings.Get(LeviathanConfig.LeapDistanceMin);
        public float LeapDistanceMax => SharedSettings.Get(LeviathanConfig.LeapDistanceMax);
        public float FromBelowHeight => SharedSettings.Get(LeviathanConfig.FromBelowHeight);
        public float FromBelowLengthMin => SharedSettings.Get(LeviathanConfig.FromBelowLengthMin);
        public float FromBelowLengthMax => SharedSettings.Get(LeviathanConfig.FromBelowLengthMax);
        public float ShipSafeRadius => SharedSettings.Get(LeviathanConfig.ShipSafeRadius);
        public float EntranceSafeRadius => SharedSettings.Get(LeviathanConfig.EntranceSafeRadius);
        public string RoamSurfaces => SharedSettings.Get(LeviathanConfig.RoamSurfaces);
        public string AttackSurfaces => SharedSettings.Get(LeviathanConfig.AttackSurfaces);
        /// <summary>
        /// Comes from the mod-wide config rather than the shared Leviathan values.
        /// </summary>
        public bool DebugLogging => ModConfig.DebugLogging;

        /// <summary>
        /// Placed in BepInEx's config folder next to the other config files.
        /// </summary>
        public string TuningFilePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "BestiaryRedux.leviathan-tuning.txt");

        /// <summary>
        /// An unregistered key throws KeyNotFoundException from the dictionary lookup.
        /// </summary>
        public float GetConfig(string key) => numbers[key].get();
        public void SetConfig(string key, float value) => numbers[key].set(value);
        /// <summary>
        /// Does nothing but return true; values are written only through the setters that SetConfig
        /// calls.
        /// </summary>
        public bool SaveConfigValue(string key) => true;
    }

    /// <summary>
    /// Returns a new instance with a newly built table on each call.
    /// </summary>
    internal static ILeviathanSettings Settings() => new ModSettings();

    internal static readonly ILeviathanLog Log = new ModLog();

    internal static readonly ILeviathanWorld World = new ModWorld();

    internal static readonly ILeviathanAssets Assets = new ModAssets();

    /// <summary>
    /// Shared by all callers, so the held player and its saved flags are global to the mod.
    /// </summary>
    internal static readonly ILeviathanInput Input = new ModInput();
}
