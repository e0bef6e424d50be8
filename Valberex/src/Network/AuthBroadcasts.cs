using FishNet.Broadcast;

namespace Valberex.Network
{
    /// <summary>Client to server: the one-time join ticket.</summary>
    public struct TicketBroadcast : IBroadcast
    {
        public string Ticket;
    }

    /// <summary>Server to client: whether the ticket passed, and why not.</summary>
    public struct AuthResultBroadcast : IBroadcast
    {
        public bool Passed;
        public string Reason;
    }
}
