/*
 * Keeps a level and experience total per branch name and converts them to and from
 * "branch:level:exp" records joined by ';'. Add hands the current pair to
 * WeaponTreeRules.AddMasteryExp, which updates both by ref, then stores the result. Unknown
 * branches read as level 0 with 0 exp. Load replaces the whole book and sends each record through
 * Set, so loaded levels are clamped to 0..LevelRules.MaxLevel and negative exp becomes 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valberex.Core
{
    /// <summary>
    /// Mastery level and accumulated experience per branch.
    /// </summary>
    public sealed class MasteryBook
    {
        public IEnumerable<string> Branches { get { return _branches.Keys; } }

        public int Level(string branch)
        {
            (int Level, long Exp) state;
            return branch != null && _branches.TryGetValue(branch, out state) ? state.Level : 0;
        }

        public long Exp(string branch)
        {
            (int Level, long Exp) state;
            return branch != null && _branches.TryGetValue(branch, out state) ? state.Exp : 0;
        }

        public int Add(string branch, long exp, int characterLevel)
        {
            // A null or empty branch, or zero or negative exp, returns 0 without creating an
            // entry.
            if (string.IsNullOrEmpty(branch) || exp <= 0) return 0;
            int level = Level(branch);
            long stored = Exp(branch);
            int gained = WeaponTreeRules.AddMasteryExp(ref level, ref stored, exp, characterLevel);
            _branches[branch] = (level, stored);
            return gained;
        }

        public void Set(string branch, int level, long exp)
        {
            if (string.IsNullOrEmpty(branch)) return;
            _branches[branch] = (Math.Max(0, Math.Min(LevelRules.MaxLevel, level)),
                                 Math.Max(0, exp));
        }

        public void Clear() { _branches.Clear(); }

        /// <summary>
        /// "branch:level:exp;branch:level:exp".
        /// </summary>
        public string Pack()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, (int Level, long Exp)> entry in _branches)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(entry.Key).Append(':')
                  .Append(entry.Value.Level.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(entry.Value.Exp.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public void Load(string packed)
        {
            // The book is cleared first, so empty text leaves it empty; a repeated branch keeps
            // its last record.
            _branches.Clear();
            if (string.IsNullOrEmpty(packed)) return;
            foreach (string record in packed.Split(';'))
            {
                string[] parts = record.Split(':');
                int level;
                long exp;
                // Records without exactly three parts, with an empty name or with non-integer
                // numbers are skipped; "sword:3:120" loads level 3 with 120 exp.
                if (parts.Length != 3 || parts[0].Length == 0 ||
                    !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out level) ||
                    !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out exp))
                    continue;
                Set(parts[0], level, exp);
            }
        }

        private readonly Dictionary<string, (int Level, long Exp)> _branches = new Dictionary<string, (int, long)>();
    }
}
