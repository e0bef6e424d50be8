// Working replacement of the networking library: server and clients share one process and one clock.
namespace FishNet.Managing.Timing
{
    public sealed class TimeManager
    {
        /// <summary>Milliseconds a message takes there and back; messages are delivered at once here.</summary>
        public long RoundTripTime => 0;
    }
}
