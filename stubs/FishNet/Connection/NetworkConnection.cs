// Working replacement of the networking library: one client connection, opened in this process.
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;

namespace FishNet.Connection
{
    /// <summary>
    /// A local client connection as the server sees it. Compared by reference; the invalid
    /// placeholder (ClientId -1) stands for "no connection", e.g. the Owner of an unowned object.
    /// </summary>
    public sealed class NetworkConnection
    {
        internal static readonly NetworkConnection Empty = new NetworkConnection(null, -1);

        private readonly NetworkManager _manager;
        private readonly List<NetworkObject> _objects = new List<NetworkObject>();

        internal NetworkConnection(NetworkManager manager, int clientId)
        {
            _manager = manager;
            ClientId = clientId;
        }

        public int ClientId { get; }

        public bool IsValid => ClientId >= 0;

        public bool IsActive { get; internal set; }

        public bool IsAuthenticated { get; internal set; }

        /// <summary>Free for the game, e.g. the character an authenticator handed over.</summary>
        public object CustomData { get; set; }

        /// <summary>The oldest spawned object this connection owns (its player), or null.</summary>
        public NetworkObject FirstObject => _objects.Count > 0 ? _objects[0] : null;

        internal List<NetworkObject> OwnedObjects => _objects;

        /// <summary>
        /// Closes the connection: the server raises OnRemoteConnectionState(Stopped) and despawns
        /// the objects it owns, the client side raises Stopping/Stopped. Messages are delivered at
        /// once here, so immediately changes nothing.
        /// </summary>
        public void Disconnect(bool immediately)
        {
            if (IsActive) _manager.ServerManager.Drop(this);
        }

        public override string ToString() => $"Connection {ClientId}";
    }
}
