// Working replacement of the networking library: the client side; every StartConnection opens one
// more local connection to the server in this process.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;

namespace FishNet.Managing.Client
{
    public sealed class ClientObjects
    {
        /// <summary>Objects the client side knows, by ObjectId (all spawned ones while a client runs).</summary>
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }

    /// <summary>
    /// All local connections share one client side (one set of objects, one OnStartClient each).
    /// Connection is "the current local connection": client calls (Broadcast, StopConnection) go
    /// out through it and IsOwner compares against it. It is the newest connection; set it to one
    /// of Connections to switch. While the server delivers to a connection (a broadcast, its state
    /// events, the authentication result, OnStartClient/OnStopClient of an object it owns) that connection is
    /// the current one, then the previous one comes back.
    /// </summary>
    public sealed class ClientManager
    {
        private readonly NetworkManager _manager;
        private readonly List<NetworkConnection> _connections = new List<NetworkConnection>();
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private NetworkConnection _current;

        internal ClientManager(NetworkManager manager) => _manager = manager;

        /// <summary>True while at least one local connection is open.</summary>
        public bool Started => _connections.Count > 0;

        public ClientObjects Objects { get; } = new ClientObjects();

        /// <summary>The current local connection (an invalid placeholder when none is open).</summary>
        public NetworkConnection Connection
        {
            get => _current ?? NetworkConnection.Empty;
            set => _current = _connections.Contains(value) ? value : null;
        }

        /// <summary>The open local connections, oldest first.</summary>
        public IReadOnlyList<NetworkConnection> Connections => _connections;

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        /// <summary>
        /// Opens one more local connection and makes it current. Fails (Starting, then Stopped) when
        /// the server is not started here or the port is not the transport's.
        /// </summary>
        public bool StartConnection(string address, ushort port)
        {
            ServerManager server = _manager.ServerManager;
            server.EnsureAuthenticator();
            NetworkConnection connection = server.NewConnection();
            NetworkConnection previous = _current;
            _current = connection;
            Raise(LocalConnectionState.Starting);
            if (!server.Started || port != _manager.TransportManager.Transport.GetPort())
            {
                Raise(LocalConnectionState.Stopped);
                _current = previous;
                return false;
            }

            server.Accept(connection);
            _connections.Add(connection);
            if (_connections.Count == 1)
                foreach (NetworkObject networkObject in new List<NetworkObject>(server.SpawnedObjects))
                    StartObject(networkObject);
            Raise(LocalConnectionState.Started);
            if (server.GetAuthenticator() == null) server.Authenticated(connection, true);
            return connection.IsActive;
        }

        /// <summary>Closes the current local connection.</summary>
        public bool StopConnection()
        {
            if (_current == null || !_current.IsActive) return false;
            _current.Disconnect(immediately: true);
            return true;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<Delegate>();
            list.Add(handler);
        }

        /// <summary>Sends the message from the current connection to the server, delivered at once.</summary>
        public void Broadcast<T>(T message) where T : IBroadcast
        {
            if (_current != null && _current.IsActive) _manager.ServerManager.Receive(_current, message, Channel.Reliable);
        }

        internal void Receive<T>(NetworkConnection connection, T message, Channel channel)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) return;
            As(connection, () =>
            {
                foreach (Delegate handler in list.ToArray()) ((Action<T, Channel>)handler)(message, channel);
            });
        }

        /// <summary>Runs the action with the connection as the current one (when it is local), then restores.</summary>
        internal void As(NetworkConnection connection, Action action)
        {
            NetworkConnection previous = _current;
            if (_connections.Contains(connection)) _current = connection;
            try
            {
                action();
            }
            finally
            {
                _current = previous != null && previous.IsActive ? previous : Newest();
            }
        }

        internal void StartObject(NetworkObject networkObject)
        {
            Objects.Spawned[networkObject.ObjectId] = networkObject;
            networkObject.IsClientInitialized = true;
            As(networkObject.Owner, () =>
            {
                foreach (NetworkBehaviour behaviour in networkObject.Behaviours()) behaviour.OnStartClient();
            });
        }

        internal void StopObject(NetworkObject networkObject)
        {
            if (!networkObject.IsClientInitialized) return;
            As(networkObject.Owner, () =>
            {
                foreach (NetworkBehaviour behaviour in networkObject.Behaviours()) behaviour.OnStopClient();
            });
            networkObject.IsClientInitialized = false;
            Objects.Spawned.Remove(networkObject.ObjectId);
        }

        /// <summary>The server closed a local connection: its client side stops; the last one stops all client objects.</summary>
        internal void Closed(NetworkConnection connection)
        {
            if (!_connections.Contains(connection)) return;
            As(connection, () =>
            {
                Raise(LocalConnectionState.Stopping);
                if (_connections.Count == 1)
                    foreach (NetworkObject networkObject in new List<NetworkObject>(Objects.Spawned.Values))
                        StopObject(networkObject);
                _connections.Remove(connection);
                Raise(LocalConnectionState.Stopped);
            });
        }

        private NetworkConnection Newest() => _connections.Count > 0 ? _connections[_connections.Count - 1] : null;

        private void Raise(LocalConnectionState state) => OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state));
    }
}
