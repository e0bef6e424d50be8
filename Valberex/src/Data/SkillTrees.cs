/*
 * Maps a class and a tree number to the tree's Turkish display name, with fixed names for the base
 * and master trees and "?" for anything out of range.
 */
using Valberex.Core;
using Valberex.Shared;

namespace Valberex.Data
{
    /// <summary>Display names of each class's skill trees.</summary>
    public static class SkillTrees
    {
        private static readonly string[][] Names =
        {
            new[] { "Saldırı", "Savunma", "Öfke" },
            new[] { "Okçuluk", "Suikast", "Keşif" },
            new[] { "Ateş", "Buz", "Yıldırım" },
            new[] { "Şifa", "Kutsama", "Lanet" },
        };

        /// <summary>-1 = base tree, 3 = master tree, 0..2 = the class's own trees.</summary>
        public static string Name(CharacterClass characterClass, int tree)
        {
            if (tree == SkillTreeRules.Basic) return "Temel";
            if (tree == SkillTreeRules.MasterTree) return "Master";
            // Class values start at 1 for row 0, so class value 3 with tree 1 reads Names[2][1]; a
            // class value of 0 gives index -1 and returns "?".
            var index = (int)characterClass - 1;
            if (index < 0 || index >= Names.Length || tree < 0 || tree >= SkillTreeRules.ClassTrees) return "?";
            return Names[index][tree];
        }
    }
}
