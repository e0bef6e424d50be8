/*
 * Rules for weapon growth and mastery. Weapon exp fills to a per-tier cap. Evolving needs a full
 * bar plus enough mastery, and its chance rises with earlier failures. Mastery levels consume half
 * the character exp curve from LevelRules. AddMasteryExp changes the caller's mastery and exp
 * directly through ref parameters.
 */
namespace Valberex.Core
{
    /// <summary>Weapon evolution and Ustalık training rules.</summary>
    public static class WeaponTreeRules
    {
        public const int MaxTier = 5;
        public const int MasteryPerTier = 10;
        public const float DamagePerMastery = .01f;
        public const float ResourcePerLevel = .02f;

        /// <summary>
        /// Rows are the current tier and columns the number of earlier failures. The last column is
        /// reused for any higher failure count.
        /// </summary>
        static readonly float[][] Chances =
        {
            new[] { .50f, .60f, .70f, .80f, 1.00f },
            new[] { .35f, .41f, .47f, .54f, .60f },
            new[] { .25f, .30f, .35f, .40f, .45f },
            new[] { .18f, .22f, .26f, .30f, .34f },
            new[] { .12f, .15f, .18f, .21f, .24f }
        };

        public static int MasteryForTier(int tier) { return System.Math.Max(0, tier) * MasteryPerTier; }
        /// <summary>
        /// Mastery is clamped to the range 1 to LevelRules.MaxLevel.
        /// </summary>
        public static int MasteryCap(int characterLevel) { return System.Math.Max(1, System.Math.Min(LevelRules.MaxLevel, characterLevel)); }
        public static long MasteryExpToNext(int mastery)
        {
            // A return of 0 at the maximum level means no further levels; otherwise the value is
            // half the character requirement, but never below 1.
            return mastery >= LevelRules.MaxLevel ? 0 : System.Math.Max(1L, LevelRules.ExpToNext(System.Math.Max(1, mastery)) / 2);
        }
        public static int AddMasteryExp(ref int mastery, ref long exp, long gained, int characterLevel)
        {
            if (gained <= 0) return 0;
            int cap = MasteryCap(characterLevel), start = mastery;
            exp += gained;
            while (mastery < cap)
            {
                long need = MasteryExpToNext(mastery);
                if (need <= 0 || exp < need) break;
                exp -= need; mastery++;
            }
            // At the cap, leftover exp is limited to one level's requirement, which is 0 at the
            // maximum level. The method returns the number of levels gained.
            if (mastery >= cap) exp = System.Math.Min(exp, MasteryExpToNext(mastery));
            return mastery - start;
        }
        public static int WeaponExpToFull(int tier)
        {
            // Tier 4 and any higher tier share the 600000 requirement.
            return tier == 0 ? 2000 : tier == 1 ? 12000 : tier == 2 ? 50000 : tier == 3 ? 180000 : 600000;
        }
        public static int KillWeaponExp(int monsterLevel, int characterLevel)
        {
            int difference = characterLevel - monsterLevel;
            if (difference >= 10) return 0;
            // Example: a difference of 7 gives 1 - 0.36 = 0.64, so a level 10 monster yields
            // round(110 * 0.64) = 70. Characters below the monster's level get the full
            // multiplier.
            float multiplier = difference <= 5 ? 1f : 1f - .18f * (difference - 5);
            return System.Math.Max(1, (int)System.Math.Round((10 + monsterLevel * monsterLevel) * multiplier));
        }
        public static int AddWeaponExp(int current, int gained, int tier)
        {
            // Negative inputs count as 0, and the result stops at the tier's full value.
            return System.Math.Min(WeaponExpToFull(tier), System.Math.Max(0, current) + System.Math.Max(0, gained));
        }
        /// <summary>
        /// At MaxTier the weapon never counts as full, so it cannot evolve further.
        /// </summary>
        public static bool IsFull(int exp, int tier) { return tier < MaxTier && exp >= WeaponExpToFull(tier); }
        public static float EvolveChance(int tier, int failures)
        {
            if (tier < 0 || tier >= MaxTier) return 0;
            var row = Chances[tier];
            // Example: tier 0 with 7 failures clamps to index 4, giving 1.00.
            return row[System.Math.Min(System.Math.Max(0, failures), row.Length - 1)];
        }
        public static bool CanEvolve(int tier, int exp, int mastery)
        {
            // Example: moving from tier 1 to tier 2 needs mastery 20.
            return tier < MaxTier && IsFull(exp, tier) && mastery >= MasteryForTier(tier + 1);
        }
        /// <summary>
        /// Half of the count, rounded up; 3 materials lose 2.
        /// </summary>
        public static int MaterialLoss(int count) { return count <= 0 ? 0 : (count + 1) / 2; }
        /// <summary>
        /// Returns the smallest plus on the new base whose total stat strictly exceeds the old
        /// total, or MaxPlus if none does.
        /// </summary>
        public static int CarryPlus(int oldBase, int oldPlus, int newBase)
        {
            var oldStats = oldBase + UpgradeRules.StatBonus(oldBase, oldPlus);
            for (var value = 0; value < UpgradeRules.MaxPlus; value++)
                if (newBase + UpgradeRules.StatBonus(newBase, value) > oldStats) return value;
            return UpgradeRules.MaxPlus;
        }
        public static float MasteryDamage(int mastery) { return 1f + DamagePerMastery * System.Math.Max(0, mastery); }
        public static float LevelResource(int characterLevel)
        {
            // Example: level 11 gives 1 + 0.02 * 10 = 1.2.
            return 1f + ResourcePerLevel * (System.Math.Max(1, characterLevel) - 1);
        }
    }
}
