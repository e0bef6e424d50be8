// Working replacement of the networking library: the one NetworkManager of the process (host mode).
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    /// <summary>
    /// Holds the server and client sides, which live in this one process. The newest awake
    /// NetworkManager is the one InstanceFinder returns.
    /// </summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Current;

        public NetworkManager()
        {
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
        }

        public ServerManager ServerManager { get; }
        public ClientManager ClientManager { get; }
        public TransportManager TransportManager { get; } = new TransportManager();
        public TimeManager TimeManager { get; } = new TimeManager();

        private void Awake() => Current = this;

        /// <summary>A quitting player ends its network: the server stops, so every spawned object gets OnStopServer.</summary>
        private void OnApplicationQuit() => ServerManager.StopConnection(true);

        /// <summary>The world goes with it: no state events are raised to objects being destroyed.</summary>
        private void OnDestroy()
        {
            if (ReferenceEquals(Current, this)) Current = null;
        }
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static FishNet.Managing.NetworkManager NetworkManager
            => FishNet.Managing.NetworkManager.Current != null ? FishNet.Managing.NetworkManager.Current : null;

        public static FishNet.Managing.Server.ServerManager ServerManager => NetworkManager?.ServerManager;
        public static FishNet.Managing.Client.ClientManager ClientManager => NetworkManager?.ClientManager;
        public static FishNet.Managing.Timing.TimeManager TimeManager => NetworkManager?.TimeManager;
    }
}
