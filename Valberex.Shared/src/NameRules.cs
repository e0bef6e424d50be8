namespace Valberex.Shared
{
    /// <summary>What a stored or typed name, quest entry or skill rank may look like.</summary>
    public static class NameRules
    {
        public const int MinNameLength = 3;
        public const int MaxNameLength = 16;
        /// <summary>Top skill rank (SkillRankRules.MaxRank).</summary>
        public const int MaxSkillRank = 5;
        /// <summary>Highest stored quest state (QuestState.TurnedIn).</summary>
        public const int MaxQuestState = 3;

        /// <summary>3-16 letters or digits, starting with a letter.</summary>
        public static bool IsValidClanName(string name) => IsPlainName(name);

        /// <summary>Character names follow the same form as clan names.</summary>
        public static bool IsValidCharacterName(string name) => IsPlainName(name);

        public static bool IsValidQuest(int questId, int state, int progress)
            => questId > 0 && state >= 0 && state <= MaxQuestState && progress >= 0;

        public static bool IsValidSkillRank(int skillId, int rank)
            => skillId > 0 && rank >= 1 && rank <= MaxSkillRank;

        private static bool IsPlainName(string name)
        {
            if (name == null || name.Length < MinNameLength || name.Length > MaxNameLength || !char.IsLetter(name[0]))
                return false;
            foreach (var c in name)
                if (!char.IsLetterOrDigit(c)) return false;
            return true;
        }
    }
}
