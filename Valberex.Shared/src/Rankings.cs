/*
 * Leaderboard payload with two character lists, one for level order and one for national points,
 * plus a clan list. Each list starts empty rather than null.
 */
using System.Collections.Generic;

namespace Valberex.Shared
{
    public sealed class RankedCharacterDto
    {
        public string Name { get; set; } = "";
        public CharacterClass Class { get; set; }
        /// <summary>
        /// Non-nullable here, unlike the Nation on AdminCharacterRow.
        /// </summary>
        public Nation Nation { get; set; }
        public int Level { get; set; }
        public string ClanName { get; set; } = "";
        /// <summary>
        /// An int, while clan Points below is a long.
        /// </summary>
        public int NationalPoints { get; set; }
    }

    public sealed class RankedClanDto
    {
        public string Name { get; set; } = "";
        public Nation Nation { get; set; }
        public long Points { get; set; }
        public int Members { get; set; }
    }

    public sealed class RankingsDto
    {
        public List<RankedCharacterDto> ByLevel { get; set; } = new List<RankedCharacterDto>();
        public List<RankedCharacterDto> ByNationalPoints { get; set; } = new List<RankedCharacterDto>();
        public List<RankedClanDto> Clans { get; set; } = new List<RankedClanDto>();
    }
}
