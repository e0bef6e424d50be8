// Working replacement of the networking library: the base of the game's networked scripts.
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>
    /// Reads its network state from the NetworkObject on it or a parent. OnStartServer and
    /// OnStartClient run on ServerManager.Spawn, OnStopClient and OnStopServer on Despawn.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject != null ? _networkObject : _networkObject = GetComponentInParent<NetworkObject>();

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;

        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Empty;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        /// <summary>True while this process runs the server.</summary>
        public bool IsServerStarted => ServerManager?.Started == true;
        /// <summary>The current local connection (see ClientManager.Connection).</summary>
        public NetworkConnection LocalConnection => ClientManager?.Connection ?? NetworkConnection.Empty;

        public virtual void Awake() => _networkObject = GetComponentInParent<NetworkObject>();

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        public void Despawn()
        {
            if (NetworkObject != null) NetworkObject.Despawn();
        }
    }
}
