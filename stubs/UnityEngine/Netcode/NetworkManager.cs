// Stand-in for Netcode for GameObjects' NetworkManager, NetworkObject, NetworkBehaviour and the
// named-message manager. There is no transport: a message to this game's own client id is handled
// here at once, one to another client goes into Outbox, and Receive hands in a message as if
// another client had sent it. That is how the host's part and the tests play the other players.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsClient => IsListening;
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> connected = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new();
        public NetworkTime ServerTime => new(Time.time);

        void Awake() => Singleton = this;
        void OnDestroy() { if (Singleton == this) Singleton = null; }

        /// <summary>Opens a lobby as its host (client id 0).</summary>
        public void StartHost()
        {
            IsListening = IsServer = true;
            LocalClientId = ServerClientId;
            connected.Clear();
            connected.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// <summary>Joins a lobby as a client with the given id.</summary>
        public void StartClient(ulong localClientId)
        {
            IsListening = true;
            IsServer = false;
            LocalClientId = localClientId;
            connected.Clear();
            connected.Add(ServerClientId);
            connected.Add(localClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            IsListening = IsServer = false;
            connected.Clear();
            CustomMessagingManager = null;
        }

        /// <summary>Another player's game connects (host's view).</summary>
        public void Connect(ulong clientId) { if (!connected.Contains(clientId)) connected.Add(clientId); }
        public void Disconnect(ulong clientId) => connected.Remove(clientId);
    }

    public readonly struct NetworkTime
    {
        public NetworkTime(double time) => Time = time;
        public double Time { get; }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        /// <summary>A message sent to another client: who to, its name and its bytes.</summary>
        public readonly struct Sent
        {
            public Sent(string name, ulong to, byte[] data, NetworkDelivery delivery) { Name = name; To = to; Data = data; Delivery = delivery; }
            public string Name { get; }
            public ulong To { get; }
            public byte[] Data { get; }
            public NetworkDelivery Delivery { get; }
        }

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        public readonly List<Sent> Outbox = new();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var data = messageStream.ToArray();
            if (clientId == manager.LocalClientId) Receive(name, clientId, data);
            else Outbox.Add(new Sent(name, clientId, data, networkDelivery));
        }

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds.ToList()) SendNamedMessage(name, id, messageStream, networkDelivery);
        }

        /// <summary>Hands in a message as coming from the given client; a name nobody registered is dropped.</summary>
        public void Receive(string name, ulong senderClientId, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(senderClientId, new FastBufferReader(data, Allocator.None));
        }

        /// <summary>Takes the messages sent to other clients so far.</summary>
        public List<Sent> TakeOutbox()
        {
            var sent = Outbox.ToList();
            Outbox.Clear();
            return sent;
        }
    }
}
