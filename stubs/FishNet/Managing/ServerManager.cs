// Working replacement of the networking library: the server side, in the same process as the clients.
using System;
using System.Collections.Generic;
using FishNet.Authenticating;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;

namespace FishNet.Managing.Server
{
    public sealed class ServerManager
    {
        private readonly NetworkManager _manager;
        private readonly Dictionary<int, NetworkConnection> _clients = new Dictionary<int, NetworkConnection>();
        private readonly Dictionary<int, NetworkObject> _spawned = new Dictionary<int, NetworkObject>();
        private readonly Dictionary<Type, List<(Delegate Handler, bool RequireAuthentication)>> _handlers =
            new Dictionary<Type, List<(Delegate, bool)>>();
        private Authenticator _authenticator;
        private int _nextClientId;
        private int _nextObjectId;

        internal ServerManager(NetworkManager manager) => _manager = manager;

        public bool Started { get; private set; }

        /// <summary>Connections open to this server, by ClientId.</summary>
        public IReadOnlyDictionary<int, NetworkConnection> Clients => _clients;

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;
        /// <summary>
        /// Raised after the authenticator decided on a connection (true: it is now authenticated;
        /// false: it is disconnected right after). Handlers run with that connection as
        /// ClientManager.Connection.
        /// </summary>
        public event Action<NetworkConnection, bool> OnAuthenticationResult;

        /// <summary>False when there is no ServerManager, so `!InstanceFinder.ServerManager` reads as in the engine.</summary>
        public static implicit operator bool(ServerManager serverManager) => serverManager is not null;

        internal Authenticator GetAuthenticator() => _authenticator;

        public bool StartConnection()
        {
            if (Started) return true;
            EnsureAuthenticator();
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Starting));
            Started = true;
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Started));
            return true;
        }

        /// <summary>Disconnects every client, despawns every object, then reports Stopped.</summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started) return false;
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Stopping));
            foreach (NetworkConnection connection in new List<NetworkConnection>(_clients.Values))
                Drop(connection);
            foreach (NetworkObject networkObject in new List<NetworkObject>(_spawned.Values))
                Despawn(networkObject);
            Started = false;
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Stopped));
            return true;
        }

        /// <summary>
        /// Gives the object an id and owner, runs OnStartServer on its NetworkBehaviours and, while
        /// a local client runs, OnStartClient (with the owner as ClientManager.Connection).
        /// </summary>
        public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection = null)
        {
            if (!Started || networkObject == null || networkObject.IsSpawned) return;
            NetworkConnection owner = ownerConnection != null && ownerConnection.IsActive ? ownerConnection : NetworkConnection.Empty;
            networkObject.ServerSpawned(_manager, ++_nextObjectId, owner);
            _spawned[networkObject.ObjectId] = networkObject;
            if (owner.IsValid) owner.OwnedObjects.Add(networkObject);
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours()) behaviour.OnStartServer();
            if (_manager.ClientManager.Started) _manager.ClientManager.StartObject(networkObject);
        }

        /// <summary>Runs OnStopClient then OnStopServer, then destroys the object's GameObject.</summary>
        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned) return;
            _manager.ClientManager.StopObject(networkObject);
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours()) behaviour.OnStopServer();
            _spawned.Remove(networkObject.ObjectId);
            networkObject.Owner.OwnedObjects.Remove(networkObject);
            networkObject.ServerDespawned();
            UnityEngine.Object.Destroy(networkObject.gameObject);
        }

        internal IEnumerable<NetworkObject> SpawnedObjects => _spawned.Values;

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true)
            where T : IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<(Delegate, bool)>();
            list.Add((handler, requireAuthentication));
        }

        /// <summary>Delivers the message at once to the client side, with the connection as ClientManager.Connection.</summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthentication = true, Channel channel = Channel.Reliable)
            where T : IBroadcast
        {
            if (!Started || connection == null || !connection.IsActive) return;
            if (requireAuthentication && !connection.IsAuthenticated) return;
            _manager.ClientManager.Receive(connection, message, channel);
        }

        /// <summary>A message from a local client; handlers that require authentication skip unauthenticated senders.</summary>
        internal void Receive<T>(NetworkConnection connection, T message, Channel channel)
        {
            if (!Started || !_handlers.TryGetValue(typeof(T), out var list)) return;
            foreach ((Delegate handler, bool requireAuthentication) in list.ToArray())
            {
                if (!connection.IsActive) return;
                if (requireAuthentication && !connection.IsAuthenticated) continue;
                ((Action<NetworkConnection, T, Channel>)handler)(connection, message, channel);
            }
        }

        /// <summary>Finds the authenticator on the NetworkManager's GameObject and initializes it, once.</summary>
        internal void EnsureAuthenticator()
        {
            if (_authenticator != null) return;
            _authenticator = _manager.GetComponent<Authenticator>();
            if (_authenticator == null) return;
            _authenticator.OnAuthenticationResult += Authenticated;
            _authenticator.InitializeOnce(_manager);
        }

        internal NetworkConnection NewConnection() => new NetworkConnection(_manager, _nextClientId++);

        /// <summary>A local client opened the connection: the server sees it start.</summary>
        internal void Accept(NetworkConnection connection)
        {
            connection.IsActive = true;
            _clients[connection.ClientId] = connection;
            OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(RemoteConnectionState.Started));
        }

        /// <summary>Closes a connection on both sides and despawns what it owns.</summary>
        internal void Drop(NetworkConnection connection)
        {
            if (!connection.IsActive) return;
            connection.IsActive = false;
            connection.IsAuthenticated = false;
            _clients.Remove(connection.ClientId);
            OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped));
            foreach (NetworkObject networkObject in connection.OwnedObjects.ToArray())
                Despawn(networkObject);
            _manager.ClientManager.Closed(connection);
        }

        /// <summary>The authenticator's verdict (or a pass when there is none).</summary>
        internal void Authenticated(NetworkConnection connection, bool passed)
        {
            if (connection == null || !connection.IsActive) return;
            connection.IsAuthenticated = passed;
            _manager.ClientManager.As(connection, () => OnAuthenticationResult?.Invoke(connection, passed));
            if (!passed) connection.Disconnect(immediately: true);
        }
    }
}
