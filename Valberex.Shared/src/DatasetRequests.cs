/*
 * Message shapes for reporting server status and adding clan points. The report carries Online as
 * a count next to a list of character ids, and the type does not tie the two together.
 */
using System.Collections.Generic;

namespace Valberex.Shared
{
    public sealed class ServerStatusReport
    {
        public int Online { get; set; }
        public List<long> CharacterIds { get; set; } = new List<long>();
        public string Version { get; set; } = "";
    }

    public sealed class ServerStatusResponse
    {
        public int Online { get; set; }
        public bool GameServerUp { get; set; }
    }

    public sealed class AddClanPointsRequest
    {
        public long Amount { get; set; }
    }
}
