/*
 * Turns clan exp into points, points into a level from 1 to 5, and a level into a member cap, an
 * exp bonus and the next threshold.
 */
using System;

namespace Valberex.Shared
{
    public static class ClanRules
    {
        public const int MaxLevel = 5;

        // Benefit scales with clan level; for now it is bonus exp for members.
        public static float ExpBonus(int level) => 0.03f * (Math.Max(1, Math.Min(MaxLevel, level)) - 1);

        /// <summary>
        /// The level is clamped to 1 to 5, giving 10 members at level 1 up to 30 at level 5.
        /// </summary>
        public static int MaxMembers(int level)
            => 5 + 5 * Math.Max(1, Math.Min(MaxLevel, level));

        private static readonly long[] LevelPoints =
        {
            0,        // level 1
            5_000,    // level 2
            20_000,   // level 3
            60_000,   // level 4
            150_000,  // level 5
        };

        /// <summary>
        /// One point per 10 exp, but any positive exp earns at least one: 7 exp gives 1 and 25
        /// gives 2.
        /// </summary>
        public static long PointsForExp(long exp)
            => exp <= 0 ? 0 : Math.Max(1L, exp / 10);

        public static int Level(long points)
        {
            var level = 1;
            for (var i = 1; i < LevelPoints.Length; i++)
            {
                // There is no break. Thresholds rise, so the last one met wins: 30000 points give
                // level 3.
                if (points >= LevelPoints[i])
                    level = i + 1;
            }
            return level;
        }

        /// <summary>
        /// LevelPoints[level] is the threshold for level+1, so level 2 returns 20000. At level 5 or
        /// above the result is 0.
        /// </summary>
        public static long NextLevelPoints(int level)
            => level >= MaxLevel ? 0 : LevelPoints[level];
    }
}
