/*
 * Forms dungeon parties from waiting queue entries in a single matching pass. Entries are grouped
 * by kind and taken oldest first. The oldest remaining entry seeds a party, and later entries join
 * if they fit within MaxParty and every member is within LevelSpread of the seed's first member.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberex.Core
{
    public readonly struct QueueEntry
    {
        public readonly long Id;
        public readonly DungeonKind Kind;
        public readonly IReadOnlyList<(long Session, int Level)> Members;
        public readonly float Since;

        public QueueEntry(long id, DungeonKind kind, IReadOnlyList<(long, int)> members, float since)
        {
            Id = id;
            Kind = kind;
            Members = members;
            Since = since;
        }
    }

    /// <summary>Zindan sırası — saf çekirdekte.</summary>
    public static class DungeonQueueRules
    {
        /// <summary>Bir eşleşme turu: türe göre, en eski kayıttan başlayarak dolan ya da bekleme süresi dolan partiler.</summary>
        public static List<List<QueueEntry>> Match(IReadOnlyList<QueueEntry> waiting, float now)
        {
            var settled = new List<List<QueueEntry>>();
            foreach (var group in waiting.GroupBy(e => e.Kind))
            {
                var pool = group.OrderBy(e => e.Since).ToList();
                while (pool.Count > 0)
                {
                    var first = pool[0];
                    // seviye çapası en eski kaydın ilk üyesi
                    var anchor = first.Members[0].Level;
                    var settle = new List<QueueEntry> { first };
                    var size = first.Members.Count;
                    for (var i = 1; i < pool.Count && size < DungeonRules.MaxParty; i++)
                    {
                        var x = pool[i];
                        if (size + x.Members.Count > DungeonRules.MaxParty) continue;
                        // An entry is skipped whole if any member is out of range; for example,
                        // anchor 20 rejects any entry that contains a level 26.
                        if (x.Members.Any(m => Math.Abs(m.Level - anchor) > DungeonRules.LevelSpread)) continue;
                        settle.Add(x);
                        size += x.Members.Count;
                    }
                    // The tried entries leave the pool even when the party is not settled, so each
                    // entry is considered once per pass and the loop ends.
                    foreach (var x in settle) pool.Remove(x);
                    // A party is returned only when it is full or its oldest entry has waited 60
                    // seconds; otherwise its entries are simply left out of the result.
                    if (size >= DungeonRules.MaxParty || now - first.Since >= DungeonRules.QueueWaitSeconds) settled.Add(settle);
                }
            }
            return settled;
        }
    }
}
