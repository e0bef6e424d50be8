using System.Collections.Generic;

namespace Valberex.Shared
{
    /// <summary>
    /// A character as the account service stores it and hands it to the game server when a join
    /// ticket is redeemed. Bots are built in the game server with a negative Id and never stored.
    /// </summary>
    public sealed class CharacterData
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public CharacterClass Class { get; set; } = CharacterClass.Warrior;
        public Nation Nation { get; set; }
        /// <summary>
        /// Packed look, 0..Appearance.Count-1.
        /// </summary>
        public int Appearance { get; set; }
        public int Level { get; set; } = 1;
        public long Exp { get; set; }
        public long Gold { get; set; }
        public int NationalPoints { get; set; }
        public int DailyBossDay { get; set; }
        public int StatStrength { get; set; }
        public int StatVitality { get; set; }
        public int StatDexterity { get; set; }
        public int StatIntelligence { get; set; }
        public int StatWisdom { get; set; }
        public bool IsGm { get; set; }
        /// <summary>
        /// Zero means no clan.
        /// </summary>
        public long ClanId { get; set; }
        public string ClanName { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        /// <summary>
        /// Zero or less starts the character at full health.
        /// </summary>
        public int Health { get; set; }
        public List<ItemSlotDto> Items { get; set; } = new List<ItemSlotDto>();
        public List<QuestDto> Quests { get; set; } = new List<QuestDto>();
        public List<SkillRankDto> Skills { get; set; } = new List<SkillRankDto>();
        public List<string> Friends { get; set; } = new List<string>();
        /// <summary>
        /// DungeonLedger.Serialize text; empty for a fresh ledger.
        /// </summary>
        public string DungeonLedger { get; set; } = "";
        /// <summary>
        /// MasteryBook.Pack text, "branch:level:exp;...".
        /// </summary>
        public string Masteries { get; set; } = "";
    }

    /// <summary>
    /// State is the int value of Core's QuestState; Progress is QuestProgress's packed step and
    /// count.
    /// </summary>
    public sealed class QuestDto
    {
        public int QuestId { get; set; }
        public int State { get; set; }
        public int Progress { get; set; }
    }

    public sealed class SkillRankDto
    {
        public int SkillId { get; set; }
        public int Rank { get; set; } = 1;
    }

    /// <summary>
    /// What a search by name returns; Name carries the stored spelling.
    /// </summary>
    public sealed class CharacterSummaryDto
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public CharacterClass Class { get; set; }
        public Nation Nation { get; set; }
        public int Level { get; set; }
    }
}
