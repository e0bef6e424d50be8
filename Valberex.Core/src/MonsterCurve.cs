/*
 * Level formulas for monster stats, with any level below 1 treated as 1; the Scale methods return
 * the ratio of one level's value to another's.
 */
using System;

namespace Valberex.Core
{
    /// <summary>How a monster's health, damage and defence grow with its level.</summary>
    public static class MonsterCurve
    {
        public static float HitsToKill(int level)
        {
            return 6f + 0.3f * Math.Min(Math.Max(1, level), 20);
        }

        public static float PlayerHit(int level)
        {
            return 11f + 4f * Math.Max(1, level);
        }

        public static int Health(int level)
        {
            // Health is the hits needed times one player hit, plus 10%. Level 1 gives 6.3 × 15 ×
            // 1.1 ≈ 103.95, rounded to 104; hit count stops growing past level 20.
            return (int)Math.Round(HitsToKill(level) * PlayerHit(level) * 1.1f);
        }

        public static float Damage(int level)
        {
            return 4f + 3.2f * Math.Max(1, level);
        }

        public static int Defense(int level)
        {
            return (int)Math.Round(0.9f * Math.Max(1, level));
        }

        public static float HealthScale(int baseLevel, int level)
        {
            return (float)Health(level) / Health(baseLevel);
        }

        public static float DamageScale(int baseLevel, int level)
        {
            return Damage(level) / Damage(baseLevel);
        }
    }
}
