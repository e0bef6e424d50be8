/*
 * Holds dungeon tuning numbers and pure formulas that scale rooms, time, difficulty and rewards by
 * dungeon kind, theme and party size. Several formulas use the kind's integer value directly as a
 * multiplier, so the value order of DungeonKind is part of the rules. The theme arrays are indexed
 * by DungeonTheme's value.
 */
using System;
using System.Collections.Generic;

namespace Valberex.Core
{
    /// <summary>
    /// Zindan sayıları.
    /// Çekirdekte bilerek Unity tipi yok — hepsi unit-test altında.
    /// </summary>
    public static class DungeonRules
    {
        public const int EntriesPerPeriod = 3;
        public const int MaxParty = 4;
        public const int LevelSpread = 5; // seviye farkı en fazla 5
        public const float PityStep = 0.1f;
        public const float QueueWaitSeconds = 60f;
        public const float EmptyCloseSeconds = 60f; // herkes çıkınca zindan bu kadar sonra kapanır
        public const float MonsterSetPieceChance = 0.005f; // %0,5

        static readonly int[] ThemeWeights = { 50, 20, 15, 10, 5 };
        static readonly float[] ThemeToughness = { 1f, 1.1f, 1.1f, 1.25f, 1.5f };
        static readonly float[] ThemeReward = { 1f, 1.1f, 1.1f, 1.35f, 1.7f };

        public static (int Min, int Max) Rooms(DungeonKind kind) => kind switch
        {
            DungeonKind.Weekly => (8, 9),
            DungeonKind.Monthly => (10, 12),
            _ => (6, 6), // günlük zindan hep 6 oda
        };

        /// <summary>
        /// The kind's integer value is the mini-boss count. LevelBonus and TimeLimit scale the same
        /// way, so a value of 2 gives 2 mini-bosses, +4 levels and 2400 seconds.
        /// </summary>
        public static int MiniBosses(DungeonKind kind) => (int)kind;

        public static int LevelBonus(DungeonKind kind) => 2 * (int)kind;

        public static float TimeLimit(DungeonKind kind) => 1200f + 600f * (int)kind;

        /// <summary>
        /// Ağırlıklı tema seçimi: 50/20/15/10/5.
        /// </summary>
        public static DungeonTheme RollTheme(Random rng)
        {
            // Walks a roll of 0–99 through cumulative weights: 0–49 gives the first theme, 50–69
            // the second, 70–84 the third, 85–94 the fourth and 95–99 the fifth. The weights sum
            // to 100, so the final return is not reached.
            var roll = rng.Next(100);
            for (var i = 0; i < ThemeWeights.Length; i++)
            {
                if (roll < ThemeWeights[i]) return (DungeonTheme)i;
                roll -= ThemeWeights[i];
            }
            return DungeonTheme.Mezar;
        }

        public static float ThemeChance(DungeonTheme theme) => ThemeWeights[(int)theme] / 100f;
        public static float Toughness(DungeonTheme theme) => ThemeToughness[(int)theme];
        public static float Reward(DungeonTheme theme) => ThemeReward[(int)theme];

        /// <summary>Zindan seviyesi: partinin ortalaması + tür bonusu, 1–60 ile kıskaçta.</summary>
        public static int Level(IReadOnlyList<int> memberLevels, DungeonKind kind)
        {
            var sum = 0.0;
            foreach (var level in memberLevels) sum += level;
            // Midpoints round away from zero, so levels 20 and 21 average to 21; an empty party
            // counts as level 1.
            var average = memberLevels.Count == 0 ? 1 : (int)Math.Round(sum / memberLevels.Count, MidpointRounding.AwayFromZero);
            return Math.Max(1, Math.Min(LevelRules.MaxLevel, average + LevelBonus(kind)));
        }

        /// <summary>Her ek üye canı %60 artırır; sonuç temanın sertliğiyle çarpılır.</summary>
        public static float HealthScale(int members, DungeonTheme theme) => (1f + 0.6f * (Math.Max(1, members) - 1)) * Toughness(theme);
        /// <summary>
        /// Each extra member adds 15% damage: 4 members with toughness 1.5 give 1.45 × 1.5 = 2.175.
        /// </summary>
        public static float DamageScale(int members, DungeonTheme theme) => (1f + 0.15f * (Math.Max(1, members) - 1)) * Toughness(theme);

        public static float ChestGearChance(DungeonKind kind, DungeonTheme theme, int pityStacks)
        {
            // Monthly chests always hold gear. Otherwise, a weekly chest with reward 1.35 and 3
            // pity stacks gives 0.675 + 0.3 = 0.975, capped at 1.
            if (kind == DungeonKind.Monthly) return 1f;
            var baseChance = kind == DungeonKind.Weekly ? 0.5f : 0.3f;
            return Math.Min(1f, baseChance * Reward(theme) + PityStep * Math.Max(0, pityStacks));
        }

        public static float SetPieceChance(DungeonKind kind) => kind switch
        {
            DungeonKind.Weekly => 0.35f,
            DungeonKind.Monthly => 0.6f,
            _ => 0.15f,
        };
    }
}
