using System;

namespace Valberex.Shared
{
    /// <summary>Stat points: 3 for every level above 1, spent one at a time on the five stats.</summary>
    public static class StatRules
    {
        public const int PointsPerLevel = 3;

        public static int Earned(int level) => PointsPerLevel * (Math.Max(1, level) - 1);

        public static int Available(int level, int str, int vit, int dex, int intl, int wis)
            => (int)Math.Max(0, Earned(level) - ((long)str + vit + dex + intl + wis));

        /// <summary>A stored spread is valid when no stat is negative and no more was spent than earned.</summary>
        public static bool IsValid(int level, int str, int vit, int dex, int intl, int wis)
            => str >= 0 && vit >= 0 && dex >= 0 && intl >= 0 && wis >= 0
               && (long)str + vit + dex + intl + wis <= Earned(level);
    }
}
