// Stand-in for Netcode for GameObjects' NetworkObject and NetworkBehaviour: spawning gives an id
// that the spawn manager keeps; the flags read the NetworkManager of this game.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        static ulong nextId;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            IsSpawned = true;
            NetworkObjectId = ++nextId;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Add(NetworkObjectId, this);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (IsSpawned) NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// Equals IsServer here, unlike Netcode, where IsHost is true only when the instance is
        /// both server and client.
        /// </summary>
        public bool IsHost => IsServer;
        /// <summary>
        /// Reads the manager's IsListening rather than an IsClient flag; in Netcode these differ on
        /// a dedicated server, where IsListening is true but IsClient is false.
        /// </summary>
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject obj) => NetworkObjectId = obj != null ? obj.NetworkObjectId : 0;

        public bool TryGet(out NetworkObject obj, NetworkManager manager = null)
        {
            obj = null;
            var m = manager ?? NetworkManager.Singleton;
            return m != null && m.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out obj);
        }

        public static implicit operator NetworkObjectReference(NetworkObject obj) => new(obj);
        public static implicit operator NetworkObject(NetworkObjectReference r) => r.TryGet(out var o) ? o : null;
        public static implicit operator NetworkObjectReference(GameObject go) => new(go.GetComponent<NetworkObject>());
    }

    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }
}
