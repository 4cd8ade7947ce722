using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using Unity.Collections;
using Unity.Netcode;

namespace BestiaryRedux.Net
{
    /// <summary>Send and receive mod messages (calls to the other games). Everything they touch is in one place.</summary>
    internal static class NetChannel
    {
        /// <summary>
        /// Every message name gets this prefix, so the mod's names never collide with another mod's
        /// named messages.
        /// </summary>
        const string Prefix = "BestiaryRedux.";

        /// <summary>Receives one of the mod's own messages, from whoever sent it.</summary>
        internal delegate void Handler(ulong sender, FastBufferReader reader);

        /// <summary>Fills in one of the mod's own messages.</summary>
        internal delegate void Writer(ref FastBufferWriter writer);

        /// <summary>The channels set up so far. They are set up again each round's lobby, once connected.</summary>
        static readonly Dictionary<string, Handler> handlers = [];

        /// <summary>
        /// Null when there is no NetworkManager yet, as in the main menu.
        /// </summary>
        static CustomMessagingManager Messaging => NetworkManager.Singleton?.CustomMessagingManager;

        /// <summary>A lobby is open and connected (the messaging is ready).</summary>
        internal static bool InSession
            => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && Messaging != null;

        /// <summary>The host of this lobby (the only one with the server settings). Only valid while joined.</summary>
        internal static bool IsHost => InSession && NetworkManager.Singleton.IsServer;

        /// <summary>This game's id in the lobby (the host is 0).</summary>
        internal static ulong LocalClientId => NetworkManager.Singleton?.LocalClientId ?? 0;

        /// <summary>The host's id in the lobby.</summary>
        internal static ulong HostClientId => NetworkManager.ServerClientId;

        /// <summary>Sets up a channel.</summary>
        internal static void On(string name, Handler handler)
        {
            // The handler is always kept, so RegisterAll can set it up again in a later lobby; in
            // a lobby it goes live at once.
            handlers[Prefix + name] = handler;
            if (InSession) Register(Prefix + name, handler);
        }

        /// <summary>Sets up the channels in the lobby that just started (only once connected).</summary>
        internal static void RegisterAll()
        {
            // Outside a lobby the messaging manager is null; the stored handlers wait for the next
            // lobby.
            if (!InSession) return;
            // dictionary iteration is fine, the ORDER is irrelevant here because handlers are distinguished by message name
            foreach (var handler in handlers) Register(handler.Key, handler.Value);
        }

        static void Register(string fullName, Handler handler)
        {
            // Registering a name twice replaces the old handler, so RegisterAll may run in every
            // lobby.
            Messaging.RegisterNamedMessageHandler(fullName, (sender, reader) =>
            {
                // A throwing handler is logged and kept inside, so one bad message from a player
                // cannot break the network loop.
                try { handler(sender, reader); }
                catch (Exception e) { Log.Error($"Network: message {fullName} from client {sender} failed: {e}"); }
            });
        }

        // Every send sits in a protected region: a mismatched or oversized message must never disturb the game.

        /// <summary>Sends to the host (anyone but the host).</summary>
        internal static void SendToHost(string name, Writer write)
        {
            // The host never sends to itself; a guest outside a lobby has nowhere to send.
            if (!InSession || IsHost) return;
            Send(name, write, (m, full, w) => m.SendNamedMessage(full, HostClientId, w, NetworkDelivery.ReliableSequenced));
        }

        /// <summary>Sends to the other players (the host only). A large message is sent fragmented.</summary>
        internal static void SendTo(string name, IReadOnlyList<ulong> clientIds, Writer write, bool large = false)
        {
            // An empty list would send to no one, so nothing is written.
            if (!IsHost || clientIds.Count == 0) return;
            Send(name, write, (m, full, w) => m.SendNamedMessage(full, clientIds, w,
                large ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.ReliableSequenced));
        }

        /// <summary>The shared part of the two senders above: write, report a bad message, always free the buffer.</summary>
        static void Send(string name, Writer write, Action<CustomMessagingManager, string, FastBufferWriter> send)
        {
            var full = Prefix + name;
            // 256 here is only the start size; the buffer grows itself up to 64 kB
            var writer = new FastBufferWriter(256, Allocator.Temp, 65536);
            try
            {
                // An exception here, such as a message over 64 kB, ends in the log and nothing is
                // sent.
                write(ref writer);
                send(Messaging, full, writer);
            }
            catch (Exception e) { Log.Error($"Network: could not send {full}: {e}"); }
            finally { writer.Dispose(); }
        }
    }
}
