// Stand-in for the scenes of the game's moons (made in the engine's editor, so not to be had here):
// one flat outdoor map with the pieces an outside creature needs. Natural ground tagged with
// footstep surfaces, a concrete pad where the ship lands with the ship's inner room, the facility's
// main entrance and a fire exit, outside AI nodes over the map, a props container and the level's
// quicksand prefab; and the Earth Leviathan in the level's outside enemies, its model a plain tube
// skinned to four bones (blank placeholder art) with named placeholder clips and particle systems.
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

public static class MoonScene
{
    /// <summary>Half the map's width: the ground runs from -Size to Size on both level axes.</summary>
    public const float Size = 1000f;
    /// <summary>Where the facility's main entrance and the fire exit stand.</summary>
    public static readonly Vector3 MainEntrance = new(300f, 0f, 0f), FireExit = new(-250f, 0f, 250f);
    const float NodeStep = 50f;
    /// <summary>The vanilla worm's model: its scale, and where its four bones sit along it.</summary>
    const float WormScale = 8.468f;
    static readonly float[] Bones = { -2.15f, 0.75f, 3.35f, 6.2f };
    const float TubeBack = -3.79f, TubeFront = 7.63f, TubeWidth = 1.15f, TubeHeight = 1.13f;

    static GameObject prefabs;

    /// <summary>A moon the ship can fly to, with the Earth Leviathan among its outside enemies.</summary>
    public static SelectableLevel Level(string planetName, string sceneName, int levelID)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = sceneName + "Level";
        level.PlanetName = planetName;
        level.sceneName = sceneName;
        level.levelID = levelID;
        level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = SandWorm(), rarity = 10 });
        return level;
    }

    /// <summary>The Earth Leviathan's enemy type, with its prefab kept out of play under an inactive holder.</summary>
    public static EnemyType SandWorm()
    {
        var existing = Prefabs().GetComponentsInChildren<SandWormAI>(true).FirstOrDefault();
        if (existing != null) return existing.enemyType;
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = "SandWorm";
        type.enemyName = "Earth Leviathan";
        type.enemyPrefab = WormPrefab(type);
        type.enemyPrefab.transform.SetParent(Prefabs().transform, false);
        return type;
    }

    /// <summary>The moon's scene around the ship, and the round's pieces that point into it.</summary>
    public static void Load(RoundManager round, SelectableLevel level, int seed)
    {
        var ship = StartOfRound.Instance;
        round.currentLevel = level;
        var root = new GameObject(level.sceneName);
        Box(root, "Ground", new Vector3(0f, -10f, 0f), new Vector3(2f * Size, 20f, 2f * Size), "Grass", "Default");
        Box(root, "ShipPad", new Vector3(0f, -0.45f, 0f), new Vector3(40f, 1f, 60f), "Concrete", "Room");
        Box(root, "MainEntranceFront", MainEntrance + new Vector3(8f, 7.5f, 0f), new Vector3(6f, 15f, 30f), "Concrete", "Room");
        Box(root, "FireExitFront", FireExit + new Vector3(-4f, 4f, 0f), new Vector3(4f, 8f, 8f), "Rock", "Room");
        Door(root, MainEntrance, 0);
        Door(root, FireExit, 1);

        var nodes = new List<GameObject>();
        for (var x = -Size + NodeStep; x < Size; x += NodeStep)
            for (var z = -Size + NodeStep; z < Size; z += NodeStep)
            {
                var node = new GameObject("OutsideAINode") { tag = "OutsideAINode" };
                node.transform.SetParent(root.transform, false);
                node.transform.position = new Vector3(x, 0f, z);
                nodes.Add(node);
            }
        round.outsideAINodes = nodes.ToArray();
        round.mapPropsContainer = new GameObject("MapPropsContainer");
        round.quicksandPrefab = QuicksandPrefab();

        if (ship != null)
        {
            ship.randomMapSeed = seed;
            ship.footstepSurfaces = new[] { "Concrete", "Grass", "Gravel", "Metal", "Rock", "Snow", "Puddle" }
                .Select(t => new FootstepSurface { surfaceTag = t }).ToArray();
            ship.naturalSurfaceTags = new[] { "Grass", "Gravel", "Rock", "Snow" };
            if (ship.shipInnerRoomBounds == null)
            {
                var room = new GameObject("ShipInnerRoomBounds") { layer = LayerMask.NameToLayer("Room") };
                var bounds = room.AddComponent<BoxCollider>();
                bounds.isTrigger = true;
                room.transform.position = new Vector3(0f, 2.5f, 0f);
                bounds.size = new Vector3(10f, 5f, 20f);
                ship.shipInnerRoomBounds = bounds;
            }
        }
        if (TimeOfDay.Instance == null) new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
    }

    static GameObject Box(GameObject root, string name, Vector3 centre, Vector3 size, string tag, string layer)
    {
        var go = new GameObject(name) { tag = tag, layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(root.transform, false);
        go.transform.position = centre;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    static void Door(GameObject root, Vector3 at, int id)
    {
        var go = new GameObject(id == 0 ? "EntranceTeleportA" : "EntranceTeleportB");
        go.transform.SetParent(root.transform, false);
        go.transform.position = at;
        var door = go.AddComponent<EntranceTeleport>();
        door.isEntranceToBuilding = true;
        door.entranceId = id;
    }

    // The vanilla quicksand: a decal with its material and a trigger that sinks, on a prefab kept out of play.
    static GameObject QuicksandPrefab()
    {
        var prefab = new GameObject("QuicksandPrefab");
        prefab.transform.SetParent(Prefabs().transform, false);
        var decal = new GameObject("Decal");
        decal.transform.SetParent(prefab.transform, false);
        var projector = decal.AddComponent<DecalProjector>();
        projector.material = new Material(Shader.Find("HDRP/Decal")) { name = "QuicksandDecal" };
        projector.size = new Vector3(8f, 8f, 4f);
        var trigger = new GameObject("Trigger");
        trigger.transform.SetParent(prefab.transform, false);
        var quick = trigger.AddComponent<QuicksandTrigger>();
        quick.isWater = false;
        quick.movementHinderance = 1.6f;
        quick.sinkingSpeedMultiplier = 0.21f;
        quick.audioClipIndex = 1;
        return prefab;
    }

    static GameObject Prefabs()
    {
        if (prefabs != null) return prefabs;
        prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        return prefabs;
    }

    // The worm: the AI with its network object and agent on the root, the skinned tube under it,
    // its voice on the third bone, its ground audio at its landing spot, its bursts and scan node.
    static GameObject WormPrefab(EnemyType type)
    {
        var root = new GameObject("SandWorm") { layer = LayerMask.NameToLayer("Enemies") };
        root.AddComponent<NetworkObject>();
        root.AddComponent<NavMeshAgent>();
        var hit = root.AddComponent<BoxCollider>();
        hit.isTrigger = true;
        hit.size = new Vector3(20f, 20f, 90f);
        var ai = root.AddComponent<SandWormAI>();
        ai.enemyType = type;
        ai.creatureSFX = root.AddComponent<AudioSource>();

        var model = new GameObject("SandWormModel") { layer = root.layer };
        model.transform.SetParent(root.transform, false);
        model.transform.localScale = Vector3.one * WormScale;
        ai.creatureAnimator = model.AddComponent<Animator>();
        var bones = new Transform[Bones.Length];
        var parent = model.transform;
        for (var i = 0; i < Bones.Length; i++)
        {
            bones[i] = new GameObject(i == 0 ? "Bone" : "Bone.00" + i).transform;
            bones[i].SetParent(parent, false);
            bones[i].localPosition = new Vector3(0f, 0f, Bones[i] - (i == 0 ? 0f : Bones[i - 1]));
            parent = bones[i];
        }
        var skin = model.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = Tube();
        skin.bones = bones;
        skin.rootBone = bones[1];
        skin.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = "SandWormSkin" } };

        var voice = new GameObject("VoiceAudio");
        voice.transform.SetParent(bones[2], false);
        ai.creatureVoice = voice.AddComponent<AudioSource>();
        var landing = new GameObject("LandingPosition");
        landing.transform.SetParent(root.transform, false);
        var ground = new GameObject("GroundAudio");
        ground.transform.SetParent(landing.transform, false);
        ai.groundAudio = ground.AddComponent<AudioSource>();
        ai.emergeFromGroundParticle1 = Particles(root, "EmergeFromGroundParticle");
        ai.emergeFromGroundParticle2 = Particles(root, "EmergeFromGroundParticle2");
        ai.hitGroundParticle = Particles(root, "HitGroundParticle");
        var scan = new GameObject("ScanNode") { layer = LayerMask.NameToLayer("ScanNode") };
        scan.transform.SetParent(bones[3], false);
        scan.AddComponent<ScanNodeProperties>().headerText = "Earth Leviathan";
        scan.AddComponent<BoxCollider>().isTrigger = true;

        ai.ambientRumbleSFX = Clips("BurrowingRumble1", "BurrowingRumble2", "BurrowingRumble3");
        ai.groundRumbleSFX = Clips("BurrowingRumbleLoud1", "BurrowingGrowl1", "BurrowingGrowl2");
        ai.roarSFX = Clips("SandWormRoar", "SandWormRoar2");
        ai.emergeFromGroundSFX = Clips("EmergeFromGround1")[0];
        ai.hitGroundSFX = Clips("TunnelIntoGround1")[0];
        return root;
    }

    static ParticleSystem Particles(GameObject root, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        return go.AddComponent<ParticleSystem>();
    }

    // Placeholder clips: two seconds of silence under each name.
    static AudioClip[] Clips(params string[] names) =>
        names.Select(n => AudioClip.Create(n, 2 * 22050, 1, 22050, false)).ToArray();

    // The tube along the model's z axis, elliptical across, each ring weighted to the two bones either side of it.
    static Mesh Tube()
    {
        const int rings = 24, sides = 12;
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        for (var r = 0; r < rings; r++)
        {
            var z = Mathf.Lerp(TubeBack, TubeFront, r / (rings - 1f));
            var k = 0;
            while (k < Bones.Length - 2 && z > Bones[k + 1]) k++;
            var t = Mathf.Clamp01(Mathf.InverseLerp(Bones[k], Bones[k + 1], z));
            for (var s = 0; s < sides; s++)
            {
                var a = 2f * Mathf.PI * s / sides;
                vertices.Add(new Vector3(Mathf.Cos(a) * TubeWidth, Mathf.Sin(a) * TubeHeight, z));
                weights.Add(new BoneWeight { boneIndex0 = k, weight0 = 1f - t, boneIndex1 = k + 1, weight1 = t });
            }
        }
        var triangles = new List<int>();
        for (var r = 0; r + 1 < rings; r++)
            for (var s = 0; s < sides; s++)
            {
                int a = r * sides + s, b = r * sides + (s + 1) % sides, c = a + sides, d = b + sides;
                triangles.AddRange(new[] { a, c, b, b, c, d });
            }
        var mesh = new Mesh { name = "SandWormMesh" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.boneWeights = weights.ToArray();
        mesh.bindposes = Bones.Select(z => Matrix4x4.Translate(new Vector3(0f, 0f, -z))).ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
