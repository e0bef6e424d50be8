/*
 * Upgrade rules keyed by the current plus level: success chance, risk from level 3, gold cost and
 * stat bonus.
 */
using System;

namespace Valberex.Core
{
    public static class UpgradeRules
    {
        public const int MaxPlus = 10;
        public const int RiskFrom = 3;
        /// <summary>
        /// Indexed by the current plus, from 0 to 9; CanUpgrade keeps lookups inside the array.
        /// </summary>
        private static readonly float[] Chances = { 1.0f, 0.90f, 0.80f, 0.60f, 0.45f, 0.30f, 0.20f, 0.12f, 0.08f, 0.05f };

        public static bool CanUpgrade(int plus) => plus >= 0 && plus < MaxPlus;
        public static float SuccessChance(int plus) => CanUpgrade(plus) ? Chances[plus] : 0f;
        public static bool BurnsOnFailure(int plus) => plus >= RiskFrom;
        public static bool NeedsCrystal(int plus) => plus >= RiskFrom;

        public static long GoldCost(int plus, int sellValue)
            => (long)(Math.Max(1, sellValue) * 2 + 50) * (plus + 1);

        public static int StatBonus(int baseValue, int plus)
        {
            if (baseValue <= 0 || plus <= 0) return 0;
            // The bonus is at least plus. Example: base 5 at plus 2 gives round(1.0) = 1, which
            // the floor raises to 2.
            return Math.Max(plus, (int)Math.Round(baseValue * 0.10 * plus, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Out-of-range levels have a chance of 0, so they always fail.
        /// </summary>
        public static bool Roll(int plus, Random rng) => rng.NextDouble() < SuccessChance(plus);
    }
}
