using System;

namespace Valberex.Core
{
    /// <summary>
    /// Reward rates, and how much less a player earns for killing something far below their level.
    /// </summary>
    [Serializable]
    public sealed class RewardRates
    {
        public static readonly RewardRates Default = new RewardRates();

        public float Exp = 1f;
        public float Gold = 1f;
        public float Drop = 1f;

        public int GapFull = 5;          // full XP while the player is at most this far above the monster
        public float GapPerLevel = 0.15f;
        public int GapFloorFrom = 10;    // at this gap it has levelled down to the floor
        public float GapFloor = 0.1f;

        /// <summary>
        /// 100% up to GapFull levels of difference, then 15% less per level, held at 10% from
        /// +10 outward. Killing a monster above the player's level never pays more than full.
        /// </summary>
        public float ExpScale(int playerLevel, int monsterLevel)
        {
            // A negative gap means the monster outranks the player, and it still returns 1.
            int gap = playerLevel - monsterLevel;
            if (gap <= GapFull) return 1f;
            if (gap >= GapFloorFrom) return Clamp01(GapFloor);
            // Example: a gap of 7 gives 1 - 0.15 × 2 = 0.7. Before GapFloorFrom, the floor is
            // applied again.
            return Math.Max(Clamp01(GapFloor), 1f - GapPerLevel * (gap - GapFull));
        }

        public RewardRates Sanitized()
        {
            // Non-finite values fall back to the defaults. GapFloorFrom is kept at least one above
            // the clamped GapFull, so the linear zone exists. With GapFull 60 it can reach 61.
            var gapFull = Math.Max(0, Math.Min(60, GapFull));
            return new RewardRates {
                Exp = Range(Exp, 0f, 20f, 1f),
                Gold = Range(Gold, 0f, 20f, 1f),
                Drop = Range(Drop, 0f, 10f, 1f),
                GapFull = gapFull,
                GapPerLevel = Range(GapPerLevel, 0f, 1f, 0.15f),
                GapFloorFrom = Math.Max(gapFull + 1, Math.Min(60, GapFloorFrom)),
                GapFloor = Range(GapFloor, 0f, 1f, 0.1f)
            };
        }

        private static float Clamp01(float value) { return Math.Max(0f, Math.Min(1f, value)); }

        private static float Range(float value, float min, float max, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(min, Math.Min(max, value));
        }
    }
}
