// Working replacement of the networking library: connection states, channels and the transport's port.
namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable }

    public enum LocalConnectionState : byte { Stopped, Starting, Started, Stopping }

    public enum RemoteConnectionState : byte { Stopped, Started }

    public readonly struct ServerConnectionStateArgs
    {
        public readonly LocalConnectionState ConnectionState;
        public ServerConnectionStateArgs(LocalConnectionState connectionState) => ConnectionState = connectionState;
    }

    public readonly struct ClientConnectionStateArgs
    {
        public readonly LocalConnectionState ConnectionState;
        public ClientConnectionStateArgs(LocalConnectionState connectionState) => ConnectionState = connectionState;
    }

    public readonly struct RemoteConnectionStateArgs
    {
        public readonly RemoteConnectionState ConnectionState;
        public RemoteConnectionStateArgs(RemoteConnectionState connectionState) => ConnectionState = connectionState;
    }

    /// <summary>Everything runs in one process, so the transport only holds the port clients must name.</summary>
    public sealed class Transport
    {
        private ushort _port = 7770;
        public ushort GetPort() => _port;
        public void SetPort(ushort port) => _port = port;
    }
}

namespace FishNet.Managing.Transporting
{
    public sealed class TransportManager
    {
        public FishNet.Transporting.Transport Transport { get; } = new FishNet.Transporting.Transport();
    }
}

namespace FishNet.Broadcast
{
    /// <summary>Marks a message type that can be sent with RegisterBroadcast/Broadcast.</summary>
    public interface IBroadcast { }
}
