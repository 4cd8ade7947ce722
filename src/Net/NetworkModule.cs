using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Net
{
    /// <summary>
    /// The lobby handshake and the host's settings channel: players with the mod say hello, the host sends them its
    /// version and shared settings, and anyone without the mod or with another version is flagged.
    /// </summary>
    internal class NetworkModule : Module
    {
        /// <summary>Handshake from a player with the mod, carrying their version.</summary>
        const string HelloMessage = "Hello";
        /// <summary>The host's version and server settings, sent to every player with the mod.</summary>
        const string HostConfigMessage = "HostConfig";

        /// <summary>
        /// How long to wait for the other side's message before treating them as if they don't have the mod.
        /// </summary>
        const float ReplyWait = 15f;

        /// <summary>
        /// Must match the plugin version; any difference, even a newer one, counts as a mismatch on
        /// both sides.
        /// </summary>
        const string Version = "1.0.0";

        /// <summary>Counts the lobbies, so a wait started before a lobby change can tell the lobby changed.</summary>
        static int session;
        /// <summary>What pauses this round, set by the first flagged player; null while there are no problems.</summary>
        static string pausedReason;

        /// <summary>The last module this mod made, so a config change can run through it.</summary>
        static NetworkModule instance;

        /// <summary>Everyone with the mod (themselves and the host), with their version.</summary>
        static readonly Dictionary<ulong, string> modded = [];

        /// <summary>Players flagged in this lobby (without the mod or with another version), with the message that names them.</summary>
        static readonly Dictionary<ulong, string> problems = [];

        /// <summary>Every player with the mod, as client id.</summary>
        internal static IEnumerable<ulong> ModdedClients => modded.Keys;

        /// <summary>Counts the lobbies and the rounds started in them.</summary>
        internal static int Round { get; private set; }

        /// <summary>Why this round's changes can't happen on this game (someone got in without the mod or with another version); null if no problems.</summary>
        internal static string ClientPause => pausedReason;

        /// <summary>Sets up <see cref="NetworkModule"/>.</summary>
        internal NetworkModule() => instance = this;

        public override string Name => "Network";

        /// <summary>The settings channel only matters once joined; it must also work when the mod is on one game only.</summary>
        public override bool ShouldRun => true;

        /// <summary>
        /// Raised on the host after a player's handshake, once the settings have gone out to that
        /// player.
        /// </summary>
        internal static event Action<ulong> PlayerReady;

        protected override void RegisterHooks()
        {
            NetChannel.On(HelloMessage, OnHello);
            NetChannel.On(HostConfigMessage, OnHostConfig);
            Hook(() => On.StartOfRound.Start += StartOfRound_Start, () => On.StartOfRound.Start -= StartOfRound_Start);
            Hook(() => On.StartOfRound.StartGame += StartOfRound_StartGame, () => On.StartOfRound.StartGame -= StartOfRound_StartGame);
            Hook(() => On.StartOfRound.OnClientConnect += StartOfRound_OnClientConnect, () => On.StartOfRound.OnClientConnect -= StartOfRound_OnClientConnect);
            Hook(() => On.StartOfRound.OnClientDisconnect += StartOfRound_OnClientDisconnect, () => On.StartOfRound.OnClientDisconnect -= StartOfRound_OnClientDisconnect);
            Hook(() => On.StartOfRound.OnDestroy += StartOfRound_OnDestroy, () => On.StartOfRound.OnDestroy -= StartOfRound_OnDestroy);
        }

        /// <summary>Everything the old lobby knew about its players and settings, so nothing lasts into this new one.</summary>
        static void Reset()
        {
            // Bumping session makes any pending reply wait from the old lobby drop its result.
            session++;
            Round++;
            modded.Clear();
            problems.Clear();
            pausedReason = null;
            // Without this a new lobby would seem to have its host's answer already and skip the
            // no-reply warning.
            hostVersion = null;
            SharedSettings.Clear();
        }

        // A lobby is being set up, once connected.

        void StartOfRound_Start(On.StartOfRound.orig_Start orig, StartOfRound self)
        {
            // orig runs first so the game's lobby and network state exist before the channels are
            // registered.
            orig(self);
            Run(() =>
            {
                Reset();
                NetChannel.RegisterAll();

                if (NetChannel.IsHost)
                {
                    // The host counts itself as modded with its own version, so it is never
                    // flagged.
                    modded[NetChannel.LocalClientId] = Version;
                    Log.Debug($"Network: lobby started as host (v{Version})");
                    LogPlayers();
                    return;
                }

                Log.Debug($"Network: joined a lobby, sending handshake to the host (v{Version})");
                NetChannel.SendToHost(HelloMessage, (ref FastBufferWriter w) => w.WriteValueSafe(Version));

                var lobby = session;
                // The lobby number is captured so a reply wait outliving its lobby does nothing.
                Runner.After(ReplyWait, () => Run(() =>
                {
                    // no reply: the host doesn't have the mod, say so on screen
                    if (lobby != session || hostVersion != null || !NetChannel.InSession) return;
                    Log.Warning("Network: the host doesn't have BestiaryRedux (no reply). Its changes won't happen in this lobby.");
                    Tip("The host doesn't have BestiaryRedux", "Its changes won't happen in this lobby.");
                }));
            });
        }

        void StartOfRound_StartGame(On.StartOfRound.orig_StartGame orig, StartOfRound self)
        {
            orig(self);
            Run(() =>
            {
                if (!NetChannel.IsHost) return;
                // The round counter is raised again for each game start; the pause is worked out
                // again from players still connected.
                Round++;
                pausedReason = CurrentProblem();
                if (pausedReason != null) Log.Debug($"Network: new round; modules that need every player stay paused: {pausedReason}");
            });
        }

        // Someone connected: if they haven't said hello by the end of the wait, flag them.

        void StartOfRound_OnClientConnect(On.StartOfRound.orig_OnClientConnect orig, StartOfRound self, ulong clientId)
        {
            orig(self, clientId);
            Run(() =>
            {
                // The host's own connect event is skipped; it is added as modded in
                // StartOfRound_Start.
                if (!NetChannel.IsHost || clientId == NetChannel.LocalClientId) return;

                // someone with the mod says hello moments later; modded.ContainsKey by the time the wait ends saves anyone who did
                var lobby = session;
                Runner.After(ReplyWait, () => Run(() =>
                {
                    // A player who said hello in time, left, or belongs to an old lobby is not
                    // flagged.
                    if (lobby != session || modded.ContainsKey(clientId) || !NetChannel.IsHost
                        // not connected any more
                        || !Unity.Netcode.NetworkManager.Singleton.ConnectedClientsIds.Contains(clientId)) return;

                    Flag(clientId, "doesn't have BestiaryRedux");
                }));
            });
        }

        void StartOfRound_OnClientDisconnect(On.StartOfRound.orig_OnClientDisconnect orig, StartOfRound self, ulong clientId)
        {
            // The name is read before orig, because orig may remove the player and the name would
            // then be lost.
            var name = Run(() => PlayerName(clientId), $"client {clientId}");
            orig(self, clientId);
            Run(() =>
            {
                if (!NetChannel.IsHost) return;
                // The single | runs both removals; with || a modded player would keep any problem
                // entry.
                bool had = modded.Remove(clientId) | problems.Remove(clientId);
                // Only players this lobby knew of are logged as leaving.
                if (!had) return;
                Log.Debug($"Network: {name} left");
                LogPlayers();
            });
        }

        void StartOfRound_OnDestroy(On.StartOfRound.orig_OnDestroy orig, StartOfRound self)
        {
            // Reset runs before orig, while the old lobby can still be cleared before anything is
            // torn down.
            Run(() =>
            {
                Reset();
                // Deferred, so modules are refreshed after the lobby is fully gone rather than
                // during teardown.
                Runner.EndOfFrame("Module refresh", ModuleRegistry.Refresh);
            });
            orig(self);
        }

        /// <summary>The host's version, once its settings arrived; null until then (and on the host).</summary>
        static string hostVersion;

        /// <summary>A player with the mod introduced themselves: add them, give them the server settings, and flag them if their version differs.</summary>
        void OnHello(ulong sender, FastBufferReader reader)
        {
            if (!NetChannel.IsHost) return;
            Run(() =>
            {
                reader.ReadValueSafe(out string version);
                // A repeat handshake just overwrites the version.
                modded[sender] = version;
                Log.Debug($"Network: handshake from {PlayerName(sender)} (v{version})");
                // An earlier flag (for example a late hello) is cleared, but pausedReason keeps it
                // until the next round start.
                problems.Remove(sender);

                // Settings go out before the version check, so a player with another version still
                // gets the host's values.
                SendHostConfig(new[] { sender });
                PlayerReady?.Invoke(sender);

                if (version != Version) Flag(sender, $"has BestiaryRedux v{version} instead of v{Version}");

                LogPlayers();
            });
        }

        /// <summary>The host's version and server settings, as sent by <see cref="SendHostConfig"/>.</summary>
        void OnHostConfig(ulong sender, FastBufferReader reader)
        {
            // Only the host's message is accepted, so one guest cannot set the shared values on
            // another.
            if (NetChannel.IsHost || sender != NetChannel.HostClientId) return;   // only the host sets these
            Run(() =>
            {
                reader.ReadValueSafe(out string hostVersion);
                // The mismatch warning is shown only for the first message; later settings updates
                // stay quiet.
                var firstTime = NetworkModule.hostVersion == null;
                NetworkModule.hostVersion = hostVersion;
                // Reading from the same reader must follow the version string, in the order
                // SendHostConfig wrote them.
                var shown = SharedSettings.Read(reader);
                if (firstTime && hostVersion != Version)
                {
                    Log.Warning($"Network: the host has BestiaryRedux v{hostVersion}, you have v{Version}. Everyone needs the same version; some of its changes are paused.");
                    Tip("BestiaryRedux version mismatch", $"Host has v{hostVersion}, you have v{Version}. Use the same version.");
                }
                Log.Debug($"Network: settings received from the host (v{hostVersion}): {shown}");
                // the handler runs in the middle of the network message: the modules refresh a frame later
                Runner.EndOfFrame("Module refresh", ModuleRegistry.Refresh);
            });
        }

        /// <summary>Flags someone that doesn't run right (host only): paused this round, on screen to this game, in the chat for the others.</summary>
        static void Flag(ulong clientId, string problem)
        {
            // Both names are worked out before the problem is stored, so a missing player falls
            // back to "client N" or "A player".
            var name = PlayerName(clientId);
            var chat = ChatName(clientId);
            problems[clientId] = $"{name} {problem}";
            // Only the first problem becomes the round's pause reason; later ones stay in
            // problems.
            pausedReason ??= problems[clientId];

            Log.Warning($"Network: {name} {problem}. Every player needs BestiaryRedux v{Version}; changes that need every player are paused this round.");
            Tip($"{PlainName(clientId)} {problem}", $"Everyone needs v{Version}. Some changes are paused.");
            // the reason in the chat, for everyone (text sent so everyone can read it, like any chat message)
            Chat($"BestiaryRedux: {chat} {problem}. Everyone needs v{Version}.");
            LogPlayers();
        }

        /// <summary>The first problem of a player that is still connected, for this round.</summary>
        static string CurrentProblem()
        {
            // A set, so each problem looks up connection state in constant time.
            var connected = new HashSet<ulong>(Unity.Netcode.NetworkManager.Singleton.ConnectedClientsIds);
            return problems.Where(kv => connected.Contains(kv.Key)).Select(kv => kv.Value).FirstOrDefault();
        }

        /// <summary>Sends the host's version and server settings to these players.</summary>
        static void SendHostConfig(IReadOnlyList<ulong> clients)
        {
            // Version comes first, then the settings, the order OnHostConfig reads them in.
            NetChannel.SendTo(HostConfigMessage, clients, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(Version);
                SharedSettings.Write(ref w);
            }, false);
            Log.Debug($"Network: settings sent to {string.Join(", ", clients.Select(PlayerName))}: {SharedSettings.Snapshot()}");
        }

        /// <summary>
        /// The host's settings value changed: send the new settings to the others with the mod so their own run changes now too.
        /// </summary>
        internal static void OnConfigChanged()
        {
            // instance is null until the module is built, which a config change can come before.
            var module = instance;
            if (module == null) return;   // this module never set up this game: nothing to change
            module.Run(() =>
            {
                // TakeChange compares the shared settings with the last send, so a change to a
                // setting that isn't shared sends nothing.
                if (!NetChannel.IsHost || !SharedSettings.TakeChange()) return;

                // The host removes itself; the others get the same settings they had at their
                // hello.
                var others = modded.Keys.Where(id => id != NetChannel.LocalClientId).ToList();
                if (others.Count == 0) Log.Debug($"Network: host settings changed ({SharedSettings.Snapshot()}); no other players with the mod to send them to");
                else SendHostConfig(others);
            });
        }

        /// <summary>A warning in the corner of the HUD of this game (when in a game).</summary>
        static void Tip(string header, string body)
        {
            // The HUD exists only in a lobby; with no HUD, a tip is dropped.
            if (!HUDManager.Instance) return;
            HUDManager.Instance.DisplayTip(header, body, true, false, "LC_Tip1");
            Log.Debug($"Network: tip shown: {header} / {body}");
        }

        /// <summary>A line in the chat, sent to everyone.</summary>
        static void Chat(string text)
        {
            // The game's chat call may throw while the lobby changes; a lost line is logged only.
            try { HUDManager.Instance?.AddTextToChatOnServer(text, -1); }
            catch (Exception e) { Log.Warning($"Network: chat line not sent: {e.Message}"); }
        }

        /// <summary>A player on this lobby, if there is one by that id (they might not have spawned yet).</summary>
        static PlayerControllerB Player(ulong clientId)
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return null;
            // An unused slot holds a player script not controlled and not dead, so it doesn't
            // count as a player.
            return players.FirstOrDefault(x => x != null && x.actualClientId == clientId && (x.isPlayerControlled || x.isPlayerDead));
        }

        /// <summary>A readable name for this player, with the player's id in case the name is missing.</summary>
        static string PlayerName(ulong clientId)
            => Player(clientId) is PlayerControllerB p && p != null
                ? $"{p.playerUsername} (client {clientId})"
                : $"client {clientId}";

        /// <summary>The name the game uses for this player (for the HUD messages).</summary>
        static string PlainName(ulong clientId) => Player(clientId)?.playerUsername ?? "A player";

        /// <summary>The chat's placeholder for this player, which each game shows as the player's name.</summary>
        static string ChatName(ulong clientId)
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            // The index in allPlayerScripts is what the chat's placeholder refers to.
            int index = players == null ? -1 : Array.FindIndex(players,
                x => x != null && x.actualClientId == clientId && (x.isPlayerControlled || x.isPlayerDead));
            return index < 0 ? "A player" : $"[playerNum{index}]";
        }

        /// <summary>The players in the lobby, in the log (host only, with debug output on).</summary>
        static void LogPlayers()
        {
            // The player list is built only if it will be logged.
            if (!ModConfig.DebugLogging || !NetChannel.IsHost) return;
            var players = Unity.Netcode.NetworkManager.Singleton.ConnectedClientsIds
                .Select(id => PlayerName(id) + (id == NetChannel.LocalClientId ? ", host" : "")
                    + (modded.TryGetValue(id, out var v) ? $", v{v}" : ", no mod or no reply yet"));
            Log.Debug($"Network: players: {string.Join("; ", players)}{(pausedReason != null ? " (modules that need every player paused this round)" : "")}");
        }
    }
}
