/*
 * Tracks, per dungeon kind, the entries used in the current period and a pity counter of chests
 * opened without gear, and writes these to and reads them from text. Each of the three arrays is
 * indexed by the kind's integer value. The stored period key is compared with DungeonPeriod.Key,
 * so usage resets lazily when a new day, week or month begins. Serialize and Parse share the row
 * format tag,period,used,pity, with rows joined by semicolons.
 */
using System;
using System.Globalization;

namespace Valberex.Core
{
    /// <summary>Zindan hakkı ve sandık sayacı — karakterin parçası.</summary>
    public sealed class DungeonLedger
    {
        const int Kinds = 3;
        const int MaxPity = 10;

        readonly int[] _period = new int[Kinds];
        readonly int[] _used = new int[Kinds];
        readonly int[] _pity = new int[Kinds];

        public int EntriesLeft(DungeonKind kind, DateTime utcNow)
        {
            var i = (int)kind;
            // A stale period means no entries have been counted yet, so the full allowance is
            // reported without touching the stored state.
            if (_period[i] != DungeonPeriod.Key(kind, utcNow)) return DungeonRules.EntriesPerPeriod;
            return Math.Max(0, DungeonRules.EntriesPerPeriod - _used[i]);
        }

        public bool TryUse(DungeonKind kind, DateTime utcNow)
        {
            var i = (int)kind;
            var period = DungeonPeriod.Key(kind, utcNow);
            // The stored period is reset here, on the first use in a new period.
            if (_period[i] != period)
            {
                _period[i] = period;
                _used[i] = 0;
            }
            // Once 3 entries are used, further entries are refused until the period key changes.
            if (_used[i] >= DungeonRules.EntriesPerPeriod) return false;
            _used[i]++;
            return true;
        }

        public int Pity(DungeonKind kind) => _pity[(int)kind];

        public void RecordChest(DungeonKind kind, bool gotGear)
        {
            var i = (int)kind;
            // Getting gear resets the counter; each chest without gear adds one, capped at 10.
            _pity[i] = gotGear ? 0 : Math.Min(MaxPity, _pity[i] + 1);
        }

        /// <summary>
        /// Row tags in kind order: 'd' for index 0, 'w' for 1 and 'm' for 2.
        /// </summary>
        static readonly char[] Letters = { 'd', 'w', 'm' };

        public string Serialize()
        {
            var rows = new string[Kinds];
            for (var i = 0; i < Kinds; i++)
                rows[i] = string.Join(",",
                    Letters[i].ToString(),
                    _period[i].ToString(CultureInfo.InvariantCulture),
                    _used[i].ToString(CultureInfo.InvariantCulture),
                    _pity[i].ToString(CultureInfo.InvariantCulture));
            return string.Join(";", rows);
        }

        public static DungeonLedger Parse(string text)
        {
            var ledger = new DungeonLedger();
            if (string.IsNullOrEmpty(text)) return ledger;
            foreach (var row in text.Split(';'))
            {
                var cells = row.Split(',');
                // A row with the wrong shape, an unknown tag or an out-of-range value is skipped
                // on its own. That kind keeps what an earlier row set, or zero, and a later valid
                // row with the same tag overwrites an earlier one.
                if (cells.Length != 4 || cells[0].Length != 1) continue;
                var i = Array.IndexOf(Letters, cells[0][0]);
                if (i < 0) continue;
                if (!int.TryParse(cells[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var period)) continue;
                if (!int.TryParse(cells[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var used)) continue;
                if (used < 0 || used > DungeonRules.EntriesPerPeriod) continue;
                if (!int.TryParse(cells[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pity)) continue;
                if (pity < 0 || pity > MaxPity) continue;
                ledger._period[i] = period;
                ledger._used[i] = used;
                ledger._pity[i] = pity;
            }
            return ledger;
        }
    }
}
