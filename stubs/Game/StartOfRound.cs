// Stand-in for the game's StartOfRound (the lobby and the ship): plain bodies doing the obvious
// state change, reached through the On.StartOfRound hooks.
using GameNetcodeStuff;
using Unity.Netcode;

public partial class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase = true;
    public bool shipHasLanded;

    void Awake() => Instance = this;

    public void Start() => On.StartOfRound.Start_(this, self => { });

    /// <summary>
    /// The ship counts as landed at once here, whereas in the game StartGame only begins the
    /// landing and shipHasLanded turns true later, once the landing is done.
    /// </summary>
    public void StartGame() => On.StartOfRound.StartGame_(this, self => { self.inShipPhase = false; self.shipHasLanded = true; });

    public void ShipHasLeft() => On.StartOfRound.ShipHasLeft_(this, self => { self.inShipPhase = true; self.shipHasLanded = false; });

    /// <summary>A player's game connected: the first free slot becomes theirs.</summary>
    public void OnClientConnect(ulong clientId) => On.StartOfRound.OnClientConnect_(this, clientId, (self, id) =>
    {
        foreach (var p in self.allPlayerScripts)
            if (p != null && !p.isPlayerControlled && !p.isPlayerDead)
            {
                // Both ids take the connection's id here, whereas in the game playerClientId is
                // the slot's index in allPlayerScripts and only actualClientId is the network
                // client id.
                p.actualClientId = p.playerClientId = id;
                p.isPlayerControlled = true;
                return;
            }
    });

    public void OnClientDisconnect(ulong clientId) => On.StartOfRound.OnClientDisconnect_(this, clientId, (self, id) =>
    {
        foreach (var p in self.allPlayerScripts)
            if (p != null && p.actualClientId == id) { p.isPlayerControlled = false; p.isPlayerDead = false; }
    });

    public void OnDestroy() => On.StartOfRound.OnDestroy_(this, self => { if (Instance == self) Instance = null; });
}

namespace On
{
    public static class StartOfRound
    {
        public delegate void orig_Start(global::StartOfRound self);
        public delegate void hook_Start(orig_Start orig, global::StartOfRound self);
        public static event hook_Start Start;
        internal static void Start_(global::StartOfRound self, orig_Start body) =>
            HookChain.Build(Start, body, (h, next) => s => ((hook_Start)h)(next, s))(self);

        public delegate void orig_StartGame(global::StartOfRound self);
        public delegate void hook_StartGame(orig_StartGame orig, global::StartOfRound self);
        public static event hook_StartGame StartGame;
        internal static void StartGame_(global::StartOfRound self, orig_StartGame body) =>
            HookChain.Build(StartGame, body, (h, next) => s => ((hook_StartGame)h)(next, s))(self);

        public delegate void orig_ShipHasLeft(global::StartOfRound self);
        public delegate void hook_ShipHasLeft(orig_ShipHasLeft orig, global::StartOfRound self);
        public static event hook_ShipHasLeft ShipHasLeft;
        internal static void ShipHasLeft_(global::StartOfRound self, orig_ShipHasLeft body) =>
            HookChain.Build(ShipHasLeft, body, (h, next) => s => ((hook_ShipHasLeft)h)(next, s))(self);

        public delegate void orig_OnClientConnect(global::StartOfRound self, ulong clientId);
        public delegate void hook_OnClientConnect(orig_OnClientConnect orig, global::StartOfRound self, ulong clientId);
        public static event hook_OnClientConnect OnClientConnect;
        internal static void OnClientConnect_(global::StartOfRound self, ulong clientId, orig_OnClientConnect body) =>
            HookChain.Build(OnClientConnect, body, (h, next) => (s, id) => ((hook_OnClientConnect)h)(next, s, id))(self, clientId);

        public delegate void orig_OnClientDisconnect(global::StartOfRound self, ulong clientId);
        public delegate void hook_OnClientDisconnect(orig_OnClientDisconnect orig, global::StartOfRound self, ulong clientId);
        public static event hook_OnClientDisconnect OnClientDisconnect;
        internal static void OnClientDisconnect_(global::StartOfRound self, ulong clientId, orig_OnClientDisconnect body) =>
            HookChain.Build(OnClientDisconnect, body, (h, next) => (s, id) => ((hook_OnClientDisconnect)h)(next, s, id))(self, clientId);

        public delegate void orig_OnDestroy(global::StartOfRound self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, global::StartOfRound self);
        public static event hook_OnDestroy OnDestroy;
        internal static void OnDestroy_(global::StartOfRound self, orig_OnDestroy body) =>
            HookChain.Build(OnDestroy, body, (h, next) => s => ((hook_OnDestroy)h)(next, s))(self);
    }
}
