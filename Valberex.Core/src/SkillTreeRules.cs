/*
 * Computes skill points and checks how they are spread over four per-tree counts: indexes 0 to 2
 * are the class trees and index 3 is the master tree. TotalPoints feeds Available, and CanAdd uses
 * Available before a single point is placed. IsValid checks a whole allocation at once. IsUnlocked
 * gates a skill by level, by tree access and by how much has been spent in its tree.
 */
using System.Collections.Generic;
using System;

namespace Valberex.Core
{
    /// <summary>
    /// Progression rules for the three class trees plus the unlockable Ustalık tree.
    /// </summary>
    public static class SkillTreeRules
    {
        public const int Basic = -1;
        public const int ClassTrees = 3;
        /// <summary>
        /// The master tree index equals ClassTrees, so it sits directly after the three class
        /// trees.
        /// </summary>
        public const int MasterTree = 3;
        public const int TreeCount = 4;
        public const int JobLevel = 10;
        public const int MasterLevel = 50;
        public const int PointsPerLevel = 2;
        public const int MasterCap = 15;

        public static int TotalPoints(int level, bool jobChanged)
        {
            // Example: at level 12 after a job change this gives 2 * (12 - 10 + 1) = 6 points.
            // Before a job change, or below level 10, it gives 0.
            return !jobChanged || level < JobLevel ? 0 : PointsPerLevel * (level - JobLevel + 1);
        }

        public static int Spent(IReadOnlyList<int> trees)
        {
            var total = 0;
            for (var i = 0; i < trees.Count; i++) total += trees[i];
            return total;
        }

        public static int Available(int level, bool jobChanged, IReadOnlyList<int> trees)
        {
            // Clamped so that an overspent list reports 0 rather than a negative number.
            return Math.Max(0, TotalPoints(level, jobChanged) - Spent(trees));
        }

        public static int Cap(int tree, int level)
        {
            // Class trees can hold up to the character level in points, while the master tree is
            // fixed at 15.
            return tree == MasterTree ? MasterCap : level;
        }

        public static bool CanAdd(int tree, int level, bool jobChanged, bool master, IReadOnlyList<int> trees)
        {
            // The list must have exactly four entries; any other length is rejected.
            if (tree < 0 || tree >= TreeCount || trees.Count != TreeCount) return false;
            if (tree == MasterTree && !master) return false;
            return Available(level, jobChanged, trees) > 0 && trees[tree] < Cap(tree, level);
        }

        public static bool IsUnlocked(int tree, int threshold, int requiredLevel, int level, bool jobChanged, bool master, IReadOnlyList<int> trees)
        {
            if (level < requiredLevel) return false;
            // Basic skills (tree -1) need only the level and skip the tree range check below.
            if (tree == Basic) return true;
            if (tree < 0 || tree >= trees.Count) return false;
            // The master tree needs the master flag, while the class trees need a job change.
            if (tree == MasterTree ? !master : !jobChanged) return false;
            return trees[tree] >= threshold;
        }

        public static bool IsValid(int level, bool jobChanged, bool master, IReadOnlyList<int> trees)
        {
            if (trees.Count != TreeCount) return false;
            for (var i = 0; i < TreeCount; i++) if (trees[i] < 0 || trees[i] > Cap(i, level)) return false;
            // Points in the master tree are allowed only when master is set, and the total spent
            // may not exceed the points earned.
            return (master || trees[MasterTree] <= 0) && Spent(trees) <= TotalPoints(level, jobChanged);
        }

        /// <summary>
        /// Example: level 20 costs 10000, and anything below level 20 is free. The long literal
        /// keeps the product from overflowing int.
        /// </summary>
        public static long ResetCost(int level) { return level >= 20 ? level * 500L : 0; }
    }
}
