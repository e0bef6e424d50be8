using System;

namespace Valberex.Core
{
    /// <summary>The damage of one blow, shared by players and monsters.</summary>
    public static class CombatMath
    {
        /// <summary>
        /// Rolls evenly from min to max (both included) and takes the defence off; a blow that
        /// lands always does at least 1.
        /// </summary>
        public static int RollDamage(int min, int max, int defense, Random rng)
        {
            min = Math.Max(0, min);
            max = Math.Max(min, max);
            return Math.Max(1, rng.Next(min, max + 1) - Math.Max(0, defense));
        }
    }
}
