// Working replacement of the networking library: the networked identity of a GameObject.
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>Spawned through ServerManager.Spawn; its NetworkBehaviours are those on it and its children.</summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        // Spawn state is not copied when the object is cloned.
        [System.NonSerialized] private NetworkManager _manager;
        [System.NonSerialized] private NetworkConnection _owner;
        [System.NonSerialized] private int _objectId = -1;

        /// <summary>Unique per spawn (from 1); -1 while not spawned.</summary>
        public int ObjectId => _objectId;

        /// <summary>The owning connection, or an invalid placeholder (Owner.IsValid false).</summary>
        public NetworkConnection Owner => _owner ?? NetworkConnection.Empty;

        /// <summary>True when the owner is the current local connection (ClientManager.Connection).</summary>
        public bool IsOwner => Owner.IsValid && NetworkManager != null && NetworkManager.ClientManager.Connection == Owner;

        [field: System.NonSerialized] public bool IsSpawned { get; private set; }
        public bool IsServerInitialized => IsSpawned;
        [field: System.NonSerialized] public bool IsClientInitialized { get; internal set; }

        public NetworkManager NetworkManager => _manager != null ? _manager : InstanceFinder.NetworkManager;

        public void Despawn() => NetworkManager?.ServerManager.Despawn(this);

        internal NetworkBehaviour[] Behaviours() => GetComponentsInChildren<NetworkBehaviour>(true);

        internal void ServerSpawned(NetworkManager manager, int objectId, NetworkConnection owner)
        {
            _manager = manager;
            _objectId = objectId;
            _owner = owner;
            IsSpawned = true;
        }

        internal void ServerDespawned()
        {
            IsSpawned = false;
            IsClientInitialized = false;
            _owner = null;
            _objectId = -1;
        }
    }
}
