namespace Valberex.Services
{
    /// <summary>
    /// What the login hands to the world scene: where the game server is and the one-time ticket
    /// for it, and the last reason a session ended, for the login screen to show.
    /// </summary>
    public static class GameSession
    {
        public sealed class JoinInfo
        {
            public string Host { get; set; } = "";
            public int Port { get; set; }
            public string JoinTicket { get; set; } = "";
        }

        /// <summary>Null outside a joined session.</summary>
        public static JoinInfo Join { get; set; }

        public static string LastError { get; set; }
    }
}
