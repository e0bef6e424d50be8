using System.Collections.Generic;

namespace Valberex.Shared
{
    /// <summary>
    /// A clan and its roster; a clan belongs to one nation and has exactly one leader among its
    /// members.
    /// </summary>
    public sealed class ClanDto
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public Nation Nation { get; set; }
        public long LeaderCharacterId { get; set; }
        public List<ClanMemberDto> Members { get; set; } = new List<ClanMemberDto>();
    }

    public sealed class ClanMemberDto
    {
        public long CharacterId { get; set; }
        public string Name { get; set; } = "";
        public int Level { get; set; }
    }
}
