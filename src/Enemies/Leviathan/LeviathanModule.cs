using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Net;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// The Earth Leviathan's redesign: registers the worm's hooks, its sync messages and the components that
    /// drive its vibration, sounds, roar, warnings and quicksand.
    /// </summary>
    internal class LeviathanModule : Module
    {
        private GameObject overlay;
        private GameObject vibration;

        public override string Name => "Earth Leviathan";
        public override bool ShouldRun => SharedSettings.Get(LeviathanConfig.Enabled);
        /// <summary>
        /// The redesign runs on every player's machine, so without BestiaryRedux on every player it stays
        /// paused for the round.
        /// </summary>
        public override bool NeedsClients => true;

        /// <summary>Why the redesign is paused this round, for the line the menus show; null while it runs.</summary>
        internal string Paused =>
            !ClientsReady() ? "paused this round: " + (NetworkModule.ClientPause ?? "a player without BestiaryRedux") :
            null;

        /// <summary>The host's state of the worms, sent to the other players.</summary>
        internal const string SyncMessage = "Leviathan.Sync";
        /// <summary>Another player's message to the host.</summary>
        internal const string AskMessage = "Leviathan.Ask";

        protected override void RegisterHooks()
        {
            // Net is set before the handlers and components that send through it are registered.
            LeviathanRuntime.Net = new ModNet(this);

            NetChannel.On(SyncMessage, (sender, reader) => Run(() =>
            {
                // Only a client acts on a sync, and only when it comes from the host's client id.
                // The host ignores its own broadcast, and a sync claimed by any other sender is
                // dropped.
                if (NetChannel.IsHost || sender != NetChannel.HostClientId) return;
                reader.ReadValueSafe(out byte[] message);
                LeviathanSync.FromHost(message);
            }));
            NetChannel.On(AskMessage, (sender, reader) => Run(() =>
            {
                // Asks are for the host alone. A client that receives one drops it without reading
                // the payload.
                if (!NetChannel.IsHost) return;
                reader.ReadValueSafe(out byte[] message);
                LeviathanSync.FromClient(sender, message);
            }));
            NetworkModule.PlayerReady += OnPlayerReady;

            Hook(() => On.SandWormAI.Start += SandWormAI_Start,
                () => On.SandWormAI.Start -= SandWormAI_Start);
            Hook(() => On.StartOfRound.StartGame += StartOfRound_StartGame,
                () => On.StartOfRound.StartGame -= StartOfRound_StartGame);
            LeviathanRuntime.Hooks = new LeviathanModHooks(this);

            /* The components that drive the redesign, kept across scenes. */
            vibration = new GameObject("BestiaryRedux LeviathanVibration");
            // The holder survives scene loads. HideAndDontSave keeps it out of the hierarchy and
            // out of saved scenes, so OnDisable has to destroy it.
            UnityEngine.Object.DontDestroyOnLoad(vibration);
            vibration.hideFlags = HideFlags.HideAndDontSave;
            vibration.AddComponent<LeviathanVibration>().Init(Report);
            vibration.AddComponent<LeviathanEarthSound>().Init(Report);
            vibration.AddComponent<LeviathanProximitySounds>().Init(Report);
            vibration.AddComponent<LeviathanRoar>().Init(Report);
            vibration.AddComponent<LeviathanWarnings>().Init(Report);
            LeviathanRuntime.Quicksand = new ModQuicksand();
            vibration.AddComponent<LeviathanQuicksand>().Init(Report);
            vibration.AddComponent<LeviathanEnemyPush>().Init(Report);
            vibration.AddComponent<LeviathanNetTick>().Init(Report);

            NetChannel.On(LeviathanModHooks.RoarMessage, (sender, reader) =>
                Run(() => LeviathanModHooks.OnRoarMessage(sender, reader)));
            NetChannel.On(LeviathanModHooks.WarningMessage, (sender, reader) =>
                Run(() => LeviathanModHooks.OnWarningMessage(sender, reader)));
        }

        protected override void OnDisable()
        {
            NetworkModule.PlayerReady -= OnPlayerReady;
            LeviathanSync.Clear();

            // Hand every redesigned worm back to vanilla when the module is switched off.
            foreach (LeviathanBrain brain in LeviathanBrain.All.ToList())
                brain.HandBack("the module was switched off");

            if (overlay != null) UnityEngine.Object.Destroy(overlay);
            overlay = null;
            if (vibration != null) UnityEngine.Object.Destroy(vibration);
            vibration = null;
        }

        /// <summary>Offers each worm to the take-over once its own Start has run.</summary>
        private void SandWormAI_Start(On.SandWormAI.orig_Start orig, SandWormAI self)
        {
            // The vanilla Start runs first so the worm is fully set up before the take-over looks
            // at it.
            orig(self);
            Run(() => LeviathanWorm.TryTakeOver(self, this));
        }

        private void StartOfRound_StartGame(On.StartOfRound.orig_StartGame orig, StartOfRound self)
        {
            // Landing is decided once, on the host, after the vanilla StartGame has finished.
            // Clients learn of it through the sync.
            orig(self);
            Run(() => { if (NetChannel.IsHost) LeviathanWorm.Landed(); });
        }

        /// <summary>Sends a player who just got ready the current state.</summary>
        private void OnPlayerReady(ulong clientId) => Run(() => LeviathanSync.Snapshot(clientId));

        /// <summary>Passes whatever the redesign threw to the module's error report.</summary>
        internal void Report(Exception e) => ReportError(e);

        /// <summary>The redesign's adapter over the module's players, sends and hooks.</summary>
        private sealed class ModNet : ILeviathanNet
        {
            private readonly LeviathanModule module;

            internal ModNet(LeviathanModule module) => this.module = module;

            /// <summary>
            /// On the host, true when any modded client other than the host itself is connected. On
            /// a client, the host always counts as another, so being in a session is enough.
            /// </summary>
            public bool Others => NetChannel.IsHost ? NetworkModule.ModdedClients.Any(c => c != NetChannel.LocalClientId)
                : NetChannel.InSession;

            /// <summary>The server time while the network is listening, else the local clock.</summary>
            public double Time =>
                NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening
                    ? NetworkManager.Singleton.ServerTime.Time
                    : UnityEngine.Time.time;

            public void Send(byte[] message, ulong? to)
            {
                // A null target means a broadcast to every modded client except this one. A given
                // id is sent to as is, even if it is the local one.
                List<ulong> targets = to.HasValue ? new List<ulong> { to.Value } :
                    NetworkModule.ModdedClients.Where(c => c != NetChannel.LocalClientId).ToList();
                NetChannel.SendTo(SyncMessage, targets, (ref FastBufferWriter writer) => writer.WriteValueSafe(message), true);
            }

            public void SendToHost(byte[] message) => NetChannel.SendToHost(AskMessage,
                (ref FastBufferWriter writer) => writer.WriteValueSafe(message));

            public IWormHost FollowerHost(ulong wormId) => LeviathanWorm.ForFollower(wormId, module);

            public string Paused => module.Paused;

            /// <summary>Whether the player slot belongs to the sender.</summary>
            public bool Owns(ulong sender, int slot)
            {
                PlayerControllerB[] all = StartOfRound.Instance?.allPlayerScripts;
                // True only when the slot is in range, filled, and controlled by that sender, so a
                // message can act only on the sender's own player.
                return all != null && slot >= 0 && slot < all.Length && all[slot] != null
                    && all[slot].actualClientId == sender;
            }
        }
    }

    /// <summary>Ticks the sync every frame, reporting what it throws.</summary>
    internal sealed class LeviathanNetTick : MonoBehaviour
    {
        internal void Init(Action<Exception> onError) => report = onError;
        /// <summary>
        /// The handler starts as a no-op, so an Update before Init has something to call.
        /// </summary>
        private Action<Exception> report = _ => { };

        private void Update()
        {
            // A throw is reported, and the tick still runs again next frame.
            try { LeviathanSync.Tick(); } catch (Exception e) { report(e); }
        }
    }

    /// <summary>The vanilla quicksand's material and trigger settings, read from the level's quicksand prefab.</summary>
    internal static class LeviathanQuicksandParts
    {
        /// <summary>How much each step slows someone going through one piece.</summary>
        internal static float Hinderance { get; private set; } = 1.6f;
        /// <summary>How fast someone in it sinks, as the vanilla trigger does it.</summary>
        internal static float SinkingSpeed { get; private set; } = 0.21f;
        /// <summary>Which of the stepping sounds the quicksand uses.</summary>
        internal static int AudioClipIndex { get; private set; }
        /// <summary>The decal the level's quicksand is made of, for the stamps to share.</summary>
        internal static Material Material { get; private set; }
        private static bool found;

        /// <summary>If there's any for this level, read from its prefab first time round, or why there is none - logged the one time, both ways.</summary>
        internal static bool Available(out string why)
        {
            string level = LeviathanRuntime.World.LevelKey;
            // The prefab is read, and the result logged, only when the level key differs from the
            // one last checked. Later calls for the same level reuse the cached result and reason.
            if (level != checkedFor)
            {
                checkedFor = level;
                found = Find(out string how);
                string weather =
                    TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather.ToString() : "?";
                if (found)
                    BestiaryRedux.Core.Log.Debug(
                        $"Leviathan quicksand: the vanilla quicksand is there on {LeviathanRuntime.World.PlanetName} ({weather}): {how}");
                else
                    BestiaryRedux.Core.Log.Warning(
                        $"Leviathan quicksand: no vanilla quicksand on {LeviathanRuntime.World.PlanetName} ({weather}): {how}; the body leaves no quicksand this round");
                // The reason is left empty when quicksand was found. Callers should test the
                // return value, not the reason.
                lastWhy = found ? "" : how;
            }
            why = lastWhy;
            return found;
        }

        private static string checkedFor = "";
        private static string lastWhy = "";

        private static bool Find(out string what)
        {
            // Material is cleared first, so a failed lookup leaves it null and TintedMaterial then
            // makes nothing. Hinderance, SinkingSpeed and AudioClipIndex keep their previous
            // values on failure.
            Material = null;
            GameObject prefab = RoundManager.Instance != null ? RoundManager.Instance.quicksandPrefab : null;
            if (prefab == null) { what = "RoundManager.quicksandPrefab isn't set"; return false; }

            UnityEngine.Rendering.HighDefinition.DecalProjector decal = prefab.GetComponentsInChildren<UnityEngine.Rendering.HighDefinition.DecalProjector>(true)
                .FirstOrDefault(d => d.material != null);
            QuicksandTrigger trigger = prefab.GetComponentsInChildren<QuicksandTrigger>(true)
                .FirstOrDefault(t => !t.isWater);
            if (decal == null || trigger == null)
            {
                // When both are missing, this reads: has no decal with a material and no quicksand
                // trigger.
                what = $"\"{prefab.name}\" has {(decal == null ? "no decal with a material" : "")}{(decal == null && trigger == null ? " and " : "")}{(trigger == null ? "no quicksand trigger" : "")}";
                return false;
            }

            Material = decal.material;
            Hinderance = trigger.movementHinderance;
            SinkingSpeed = trigger.sinkingSpeedMultiplier;
            AudioClipIndex = trigger.audioClipIndex;
            what = $"\"{prefab.name}\", its decal \"{Material.name}\" ({Material.shader.name}, {decal.size.x:0}×{decal.size.y:0} m), its trigger: slow-down {Hinderance:0.##}, sinking speed {SinkingSpeed:0.##}, sound {AudioClipIndex}";
            return true;
        }
    }

    /// <summary>The redesign's quicksand layer, made from the vanilla prefab's decal and trigger settings.</summary>
    internal sealed class ModQuicksand : ILeviathanQuicksand
    {
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseColorMap = Shader.PropertyToID("_BaseColorMap");
        private const float Below = 1f, Above = 2f, DecalAbove = 3f, DecalDepth = 6f;
        private const int MaxMaterials = 64;

        private static int? triggersLayer;
        /// <summary>The game's "Triggers" layer, looked up once.</summary>
        private static int TriggersLayer => triggersLayer ?? (triggersLayer = LayerMask.NameToLayer("Triggers")).Value;

        public bool Available(out string why) => LeviathanQuicksandParts.Available(out why);

        /// <summary>
        /// One trigger prism per piece with a vanilla quicksand trigger on it, set to the tuned slow-down and
        /// sinking speed, and a decal stamp above it.
        /// </summary>
        public object Make(in QuicksandPiece piece)
        {
            Material material = TintedMaterial(in piece);
            Transform container = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
                ? RoundManager.Instance.mapPropsContainer.transform : null;
            if (material == null || container == null) return null;

            Vector3 middle = piece.Middle;
            GameObject root = new GameObject($"BestiaryRedux Leviathan quicksand {piece.Id}");
            root.transform.SetParent(container, false);
            root.transform.position = middle;

            GameObject poured = new GameObject("Trigger") { layer = TriggersLayer >= 0 ? TriggersLayer : 13 };
            poured.transform.SetParent(root.transform, false);
            // A kinematic body without gravity lets the trigger report contacts while staying
            // where it is placed.
            Rigidbody body = poured.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            MeshCollider collider = poured.AddComponent<MeshCollider>();
            collider.sharedMesh = Prism(in piece, middle);
            // Unity only allows a mesh collider to be a trigger when it is convex. The collider
            // then uses the hull of the prism's points.
            collider.convex = true;
            collider.isTrigger = true;
            QuicksandTrigger quick = poured.AddComponent<QuicksandTrigger>();
            quick.isWater = false;
            quick.audioClipIndex = LeviathanQuicksandParts.AudioClipIndex;
            // Slow-down and sinking come from the live tuning, not from the prefab values read by
            // LeviathanQuicksandParts. Only the sound index is copied from the vanilla trigger.
            quick.movementHinderance = LeviathanTuning.QuicksandSlow.Current;
            quick.sinkingSpeedMultiplier = LeviathanTuning.QuicksandSink.Current;

            GameObject stamp = new GameObject("Decal");
            stamp.transform.SetParent(root.transform, false);
            stamp.transform.localPosition = Vector3.up * DecalAbove;
            // The projector faces straight down, with its up axis along the piece, so the stamp's
            // length follows the body.
            stamp.transform.rotation = Quaternion.LookRotation(Vector3.down, piece.Along);
            UnityEngine.Rendering.HighDefinition.DecalProjector decal = stamp.AddComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>();
            decal.material = material;
            Vector2 footprint = LeviathanQuicksandLook.StampSize(in piece);
            Vector3 full = new Vector3(footprint.x, footprint.y, DecalDepth);
            decal.size = full;
            // Moving the pivot forward by DecalAbove puts the projection box between the stamp and
            // 6 m below it. Relative to the piece's middle, that is from 3 m above to 3 m below.
            decal.pivot = new Vector3(0f, 0f, DecalAbove);
            decal.decalLayerMask = UnityEngine.Rendering.HighDefinition.DecalLayerEnum.DecalLayer7;
            int condition = LeviathanQuicksandLook.MarkGround(middle, piece.Along, footprint, DecalAbove, DecalDepth, LeviathanRuntime.World.GroundMask);
            // These diagnostics are written once per level, on the first piece made there.
            if (layerLogged != LeviathanRuntime.World.LevelKey)
            {
                layerLogged = LeviathanRuntime.World.LevelKey;
                bool supported = (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset)?
                    .currentPlatformRenderPipelineSettings.supportDecalLayers ?? false;
                LeviathanRuntime.Debug(
                    $"Leviathan quicksand: the stamps draw on decal layer {specificDecalLayer} only, which the ground's renderers under " +
                    $"each piece get ({condition} for the first); the worm, players, enemies and items never have it, and the rain's quicksand is unchanged" +
                    (supported ? "" : "; HDRP's decal layers are off in this pipeline asset, so the layer can't keep the stamp off them"));
                LeviathanRuntime.Debug($"Leviathan quicksand: decal layers here: {DecalLayers()}");
            }

            return new Piece { Root = root, Trigger = poured.transform, Quicksand = quick, Decal = decal, FullDecal = full };
        }

        /// <summary>Whether decal layers are on, in the pipeline asset and for the local player's camera, for the log.</summary>
        private static string DecalLayers()
        {
            bool supported = (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset)?
                .currentPlatformRenderPipelineSettings.supportDecalLayers ?? false;
            Camera camera = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null
                ? GameNetworkManager.Instance.localPlayerController.gameplayCamera : null;
            if (camera == null)
                return $"pipeline asset {(supported ? "supports them" : "doesn't support them")}; no local player camera";

            UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData data = camera.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            bool custom = data != null && data.customRenderingSettings;
            bool overrides = custom && data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)
                UnityEngine.Rendering.HighDefinition.FrameSettingsField.DecalLayers];
            bool onSettings = overrides && data.renderingPathCustomFrameSettings.IsEnabled(
                UnityEngine.Rendering.HighDefinition.FrameSettingsField.DecalLayers);
            bool onFrame = UnityEngine.Rendering.HighDefinition.HDCamera.GetOrCreate(camera).frameSettings.IsEnabled(
                UnityEngine.Rendering.HighDefinition.FrameSettingsField.DecalLayers);

            return $"pipeline asset {(supported ? "supports them" : "doesn't support them")}; the camera \"{camera.name}\" " +
                $"{(onFrame ? "renders with them on" : "renders with them OFF (the stamp's layer is ignored)")} this frame " +
                $"({(overrides ? $"its own frame settings turn them {(onSettings ? "on" : "off")}" : custom ? "its own frame settings leave them to the defaults" : "the default frame settings")})";
        }

        private static string layerLogged;
        /// <summary>The decal layer the stamps draw on.</summary>
        private const int specificDecalLayer = 7;

        /// <summary>The prism from the piece's outline, down through its corners and up through what's above them.</summary>
        private Mesh Prism(in QuicksandPiece piece, Vector3 middle)
        {
            piece.Outline(Below, outline);
            List<Vector3> vertices = new List<Vector3>();
            foreach (Vector3 corner in outline)
            {
                // Corners are flattened to offsets from the middle, because the root is placed at
                // the middle and the mesh is local to it.
                Vector3 local = new Vector3(corner.x - middle.x, 0f, corner.z - middle.z);
                // Each corner gives two points, Below under it and Above over it, so the trigger
                // spans from 1 m down to 2 m up.
                vertices.Add(local + Vector3.down * Below);
                vertices.Add(local + Vector3.up * Above);
            }
            Mesh mesh = new Mesh { name = $"BestiaryRedux Leviathan quicksand trigger {piece.Id}" };
            mesh.SetVertices(vertices);
            List<int> triangles = new List<int>();
            // A fan from the first point. The convex hull built from all the points, bottom and
            // top, is what gives the trigger its shape.
            for (int i = 2; i < vertices.Count; i++)
            {
                triangles.Add(0);
                triangles.Add(i - 1);
                triangles.Add(i);
            }
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }

        public void Look(object handle, float size, float fade)
        {
            Piece piece = (Piece)handle;
            // After the root is destroyed, for example with the map props, Unity's null check is
            // true and the handle is ignored.
            if (piece.Root == null) return;
            // Only the footprint scales with size; the depth stays at its full value.
            piece.Decal.size = new Vector3(piece.FullDecal.x * size, piece.FullDecal.y * size, piece.FullDecal.z);
            piece.Decal.fadeFactor = fade;
        }

        public void Shrink(object handle, float size)
        {
            Piece piece = (Piece)handle;
            // The scale is kept at 0.01 or more, so it never reaches zero even when size is 0.
            if (piece.Root != null) piece.Trigger.localScale = Vector3.one * Mathf.Max(0.01f, size);
        }

        public void Remove(object handle)
        {
            Piece piece = (Piece)handle;
            if (piece.Root == null) return;
            // A piece that dries up under the player stops their sinking first, or it would carry on once
            // the trigger that pulls them in is gone.
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (piece.Quicksand != null && piece.Quicksand.sinkingLocalPlayer && player != null)
            {
                piece.Quicksand.StopSinkingLocalPlayer(player);
                LeviathanRuntime.Debug("Leviathan quicksand: a piece dried up under the local player; their sinking stopped");
            }
            UnityEngine.Object.Destroy(piece.Root);
        }

        /// <summary>
        /// The quicksand decal's material tinted toward the ground under the piece. One material per tint,
        /// kind of stamp and variant, kept and shared.
        /// </summary>
        private Material TintedMaterial(in QuicksandPiece piece)
        {
            Material plain = LeviathanQuicksandParts.Material;
            if (plain == null) return null;

            // A material without a base colour counts as white.
            Color baseColor = plain.HasProperty(BaseColor) ? plain.GetColor(BaseColor) : Color.white;
            /* The decal's own colour leans toward the ground under the piece, darkened a little. */
            Color tint = piece.Ground.HasValue
                ? Color.Lerp(baseColor, (Color)piece.Ground.Value * 0.55f, 0.6f)
                : baseColor;
            tint.a = baseColor.a;
            /* Each channel in sixteen steps, four bits apiece, so grounds of a similar colour share one material. */
            int band = piece.Ground.HasValue
                ? Mathf.RoundToInt(tint.r * 15f) |
                  Mathf.RoundToInt(tint.g * 15f) << 4 |
                  Mathf.RoundToInt(tint.b * 15f) << 8
                : -1;
            // For non-negative variants this keeps at most four stamp shapes per kind of stamp.
            int variant = piece.Variant % 4;
            if (tinted.TryGetValue((band, piece.Patch, variant), out Material shared) && shared != null) return shared;
            // Once 64 materials exist, no new tinted ones are created.
            if (tinted.Count >= MaxMaterials)
            {
                // Past the cap the stamps share the neutral material instead of adding new ones.
                band = -1;
                tint = baseColor;
            }
            // The neutral material for this kind and variant is looked up again after the
            // fallback. It is only created if it is still missing.
            if (tinted.TryGetValue((band, piece.Patch, variant), out shared) && shared != null) return shared;

            Texture stampTexture = plain.HasProperty(BaseColorMap) ? plain.GetTexture(BaseColorMap) : null;
            // A copy of the vanilla material, so the tint and stamp texture never change the
            // level's own quicksand.
            shared = new Material(plain) { name = $"BestiaryRedux Leviathan quicksand ({(piece.Patch ? "patch" : "strip")} {variant}, {tint.r:0.00}, {tint.g:0.00}, {tint.b:0.00})" };
            shared.SetTexture(BaseColorMap, LeviathanQuicksandLook.Stamp(piece.Patch, variant, stampTexture, baseColor));
            shared.SetColor(BaseColor, tint);
            // Cached under the band, the kind of stamp and the variant. A later miss on a
            // destroyed material replaces the entry.
            tinted[(band, piece.Patch, variant)] = shared;
            return shared;
        }

        private readonly Dictionary<(int, bool, int), Material> tinted = new Dictionary<(int, bool, int), Material>();
        private readonly List<Vector3> outline = new List<Vector3>();

        private sealed class Piece
        {
            public GameObject Root;
            public Transform Trigger;
            public QuicksandTrigger Quicksand;
            public UnityEngine.Rendering.HighDefinition.DecalProjector Decal;
            public Vector3 FullDecal;
        }
    }

    /// <summary>
    /// Other mods' Earth Leviathan variants: a worm whose AI subclasses the vanilla one, or whose model isn't the
    /// vanilla one. Each kind is noted in the log once.
    /// </summary>
    internal static class LeviathanVariants
    {
        private static readonly Dictionary<string, string> Known = new Dictionary<string, string>
        {
            ["IceLeviathan"] = "Example_Author's Enemy Variants",
        };

        /// <summary>What the take-over needs of the worm's AI.</summary>
        private static readonly CreatureBrains.Needs[] Features =
        {
            new CreatureBrains.Needs("the take-over", new[] { "Start", "DoAIInterval", "Update" }),
        };

        /// <summary>Why the take-over skips this worm's AI, or null.</summary>
        internal static string Conflict(SandWormAI worm)
        {
            Note(worm);
            List<(string feature, string why)> left = CreatureBrains.Skipped(worm.GetType(), typeof(SandWormAI), Features);
            // Only the first reason is reported, even when several features are skipped.
            return left.Count > 0 ? "its AI " + worm.GetType().Name + " is a variant's: " + left[0].why : null;
        }

        /// <summary>Whether the worm carries a model other than the vanilla one.</summary>
        internal static bool OwnModel(SandWormAI worm) =>
            worm != null && !LeviathanRig.IsVanillaModel(worm.GetComponentInChildren<SkinnedMeshRenderer>(true));

        /// <summary>Another mod's leviathan: its AI subclasses the vanilla one, or its model isn't vanilla.</summary>
        internal static bool IsVariant(SandWormAI worm) =>
            worm != null && (CreatureBrains.IsSubclass(worm.GetType(), typeof(SandWormAI)) || OwnModel(worm));

        /// <summary>The variant's display name, noted in the log once; null for a worm with the vanilla model.</summary>
        internal static string Name(SandWormAI worm)
        {
            if (!OwnModel(worm)) return null;
            Note(worm);
            return DisplayName(worm);
        }

        private static string DisplayName(SandWormAI worm) =>
            worm.enemyType != null && !string.IsNullOrEmpty(worm.enemyType.enemyName) ? worm.enemyType.enemyName
                : worm.enemyType != null ? worm.enemyType.name : worm.name;

        private static readonly HashSet<object> logged = new HashSet<object>();

        private static void Note(SandWormAI worm)
        {
            // Variants are logged once per enemy type, or once per AI type when the worm has no
            // enemy type.
            object seen = worm.enemyType != null ? (object)worm.enemyType : worm.GetType();
            // Vanilla worms, and kinds already logged, produce no log entry.
            if (!IsVariant(worm) || !logged.Add(seen)) return;
            string type = worm.enemyType != null ? worm.enemyType.name : "none";
            string host = worm.enemyType != null && Known.TryGetValue(worm.enemyType.name, out string name) ? name : "another mod";
            List<string> ways = new List<string>();
            if (OwnModel(worm)) ways.Add("its own model");
            if (CreatureBrains.IsSubclass(worm.GetType(), typeof(SandWormAI))) ways.Add("its AI is " + worm.GetType().FullName);
            List<(string feature, string why)> left = CreatureBrains.Skipped(worm.GetType(), typeof(SandWormAI), Features);
            BestiaryRedux.Core.Log.Debug(
                $"Leviathan: {DisplayName(worm)} (EnemyType {type}, from {host}) is an Earth Leviathan variant ({string.Join(", ", ways)}): " +
                (left.Count > 0 ? "it stays vanilla (" + left[0].why + ")"
                    : OwnModel(worm) ? "it gets the long body made of its own model, with its own sounds" : "it gets the long body, with its own sounds"));
        }
    }
}
