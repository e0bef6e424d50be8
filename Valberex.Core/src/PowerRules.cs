using System;

namespace Valberex.Core
{
    /// <summary>
    /// Recommended stats for a monster level and the penalty for falling short of them.
    /// Pure arithmetic; the caller applies the result.
    /// </summary>
    public static class PowerRules
    {
        private const float Margin = 0.9f;

        /// <summary>Attack a character should carry to stand comfortably against this level.</summary>
        public static int RecommendedAttack(int monsterLevel)
        {
            // Example: level 10 gives round(0.9 × 66) = 59 attack. Levels below 1 are treated as
            // 1.
            return (int)Math.Round(Margin * (5.6 * Math.Max(1, monsterLevel) + 10.0));
        }

        /// <summary>Defence a character should carry to stand comfortably against this level.</summary>
        public static int RecommendedDefense(int monsterLevel)
        {
            // Example: level 10 gives round(0.9 × 22) = 20 defence.
            return (int)Math.Round(Margin * (2.0 * Math.Max(1, monsterLevel) + 2.0));
        }

        /// <summary>
        /// Factor from the ratio of attack power to the recommended attack against a higher level
        /// monster: full at or above it, 0.4 at 90% of it, 0.1 at half of it and below.
        /// </summary>
        public static float AttackFactor(int attackPower, int monsterLevel, int playerLevel)
        {
            // Monsters at or below the player's level never reduce attack, whatever the gear.
            if (monsterLevel <= playerLevel) return 1f;
            float ratio = attackPower / (float)Math.Max(1, RecommendedAttack(monsterLevel));
            if (ratio >= 1f) return 1f;
            // The factor is continuous at 0.9 and 0.5. Example: a ratio of 0.7 gives 0.1 + 0.3 ×
            // 0.5 = 0.25.
            if (ratio >= 0.9f) return Lerp(0.4f, 1f, (ratio - 0.9f) / 0.1f);
            if (ratio >= 0.5f) return Lerp(0.1f, 0.4f, (ratio - 0.5f) / 0.4f);
            return 0.1f;
        }

        /// <summary>
        /// Factor from the ratio of defence to the recommended defence against a higher level
        /// monster: 1 at or above it, 1.6 at 90% of it, 2.5 at half of it and below.
        /// </summary>
        public static float DefenseFactor(int defense, int monsterLevel, int playerLevel)
        {
            if (monsterLevel <= playerLevel) return 1f;
            float ratio = defense / (float)Math.Max(1, RecommendedDefense(monsterLevel));
            if (ratio >= 1f) return 1f;
            // This is the same breakpoint shape as attack, but rising. A ratio of 0.7 gives 2.5 -
            // 0.9 × 0.5 = 2.05.
            if (ratio >= 0.9f) return Lerp(1.6f, 1f, (ratio - 0.9f) / 0.1f);
            if (ratio >= 0.5f) return Lerp(2.5f, 1.6f, (ratio - 0.5f) / 0.4f);
            return 2.5f;
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Math.Max(0f, Math.Min(1f, t));
        }
    }
}
