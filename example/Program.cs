// The host's part: does what the loader and the game do, and no more. It sets the loader's
// folders, loads the plug-ins present the way the loader does (so Plugin.Awake runs), then plays
// one short session of the game stand-in: a lobby hosted, a second player with the mod joining, a
// landing on an outdoor moon with a Hoarding Bug holding an item and a sand worm. The log is printed
// as it goes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

var configDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "bestiaryredux-example-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(configDir);
Paths.ConfigPath = configDir;
var configFile = Path.Combine(configDir, "com.github.dordavex.bestiaryredux.cfg");
// A player who turned the debug lines on, so the log tells what the modules do.
if (!File.Exists(configFile)) File.WriteAllText(configFile, "[1. General]\nDebug Logs = true\n");
BepInEx.Logging.Logger.MessageLogged += (_, e) => Console.WriteLine($"{Time.time,6:0.00}s {e}");
Console.WriteLine("Config folder: " + configDir);

// The loader: every plug-in class in the assemblies beside this program.
var types = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
    .SelectMany(path =>
    {
        try { return Assembly.LoadFrom(path).GetTypes(); }
        catch (Exception) { return Type.EmptyTypes; }
    })
    .Where(t => t.GetCustomAttribute<BepInPlugin>() != null);
Chainloader.Load(types);
StandIn.Step();

Console.WriteLine("--- a lobby hosted, four player slots");
var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
net.StartHost();
new GameObject("HUDManager").AddComponent<HUDManager>();
new GameObject("RoundManager").AddComponent<RoundManager>();
new GameObject("SoundManager").AddComponent<SoundManager>();
var ship = new GameObject("StartOfRound").AddComponent<StartOfRound>();
ship.allPlayerScripts = Enumerable.Range(0, 4).Select(i =>
{
    var p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
    p.playerUsername = i == 0 ? "Host" : "Guest";
    return p;
}).ToArray();
var host = ship.allPlayerScripts[0];
host.isPlayerControlled = true;
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = host;
StandIn.Step();

Console.WriteLine("--- a second player with the mod joins and says hello");
net.Connect(1);
ship.OnClientConnect(1);
var hello = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, 1024);
hello.WriteValueSafe("1.0.0");
net.CustomMessagingManager.Receive("BestiaryRedux.Hello", 1, hello.ToArray());
foreach (var sent in net.CustomMessagingManager.TakeOutbox())
    Console.WriteLine($"sent to client {sent.To}: {sent.Name} ({sent.Data.Length} bytes)");

Console.WriteLine("--- the ship lands on an outdoor moon");
ship.levels = new[] { MoonScene.Level("41 Experimentation", "Level1Experimentation", 0) };
ship.ChangeLevel(0);
RoundManager.Instance.LoadNewLevel(1234, ship.currentLevel);
ship.StartGame();
host.transform.position = new Vector3(0f, 0f, 40f);
StandIn.Step();

Console.WriteLine("--- a Hoarding Bug holding an airhorn, and a sand worm");
var bugObject = new GameObject("HoarderBug");
bugObject.transform.position = new Vector3(60f, 0f, 60f);
bugObject.AddComponent<NetworkObject>().Spawn();
var bug = bugObject.AddComponent<HoarderBugAI>();
bug.enemyType = ScriptableObject.CreateInstance<EnemyType>();
bug.enemyType.enemyName = "Hoarding bug";
bug.grabTarget = bug.eye = new GameObject("Mouth").transform;
bug.grabTarget.SetParent(bugObject.transform, false);
bug.grabTarget.localPosition = new Vector3(0f, 1f, 0.3f);
var hornObject = new GameObject("Airhorn");
hornObject.AddComponent<NetworkObject>().Spawn();
var horn = hornObject.AddComponent<NoisemakerProp>();
horn.itemProperties = ScriptableObject.CreateInstance<Item>();
horn.itemProperties.itemName = "Airhorn";
StandIn.Step();
bug.GrabItem(horn.NetworkObject);
var worm = ((NetworkObject)RoundManager.Instance.SpawnEnemyGameObject(new Vector3(-150f, 0f, 150f), 0f, 0, MoonScene.SandWorm())).GetComponent<SandWormAI>();

for (int second = 1; second <= 80; second++)
{
    StandIn.Run(1f);
    if (second % 10 == 0)
        Console.WriteLine($"--- {second} s after landing: the worm at {worm.transform.position}, noises the enemies heard: {RoundManager.Instance.audibleNoises.Count}");
}

Console.WriteLine("--- the settings file " + configFile);
Console.WriteLine(File.ReadAllText(configFile));
