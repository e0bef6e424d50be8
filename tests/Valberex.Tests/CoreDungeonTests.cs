/*
 * Pins the dungeon rules to fixed inputs and expected outputs: room counts, bosses, level bonus
 * and time limit per kind, weighted theme rolls, party level, scaling and chest chances. Layouts
 * from 30 seeds per kind are walked as grids to check connection, boss depth and determinism.
 * Queue tests build waiting entries and check which parties Match forms at a given time. Period
 * tests tie period keys and resets to 21:00 UTC, which is midnight at UTC+3, and check the
 * ledger's entry counts, its capped count of empty chests and its text round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valberex.Core;
using Xunit;

namespace Valberex.Tests;

public class CoreDungeonRuleTests
{
    [Theory]
    [InlineData(DungeonKind.Daily, 6, 6, 0, 0, 1200f)]
    [InlineData(DungeonKind.Weekly, 8, 9, 1, 2, 1800f)]
    [InlineData(DungeonKind.Monthly, 10, 12, 2, 4, 2400f)]
    public void KindSetsRoomsBossesBonusAndTime(DungeonKind kind, int min, int max, int minis, int bonus, float seconds)
    {
        Assert.Equal((min, max), DungeonRules.Rooms(kind));
        Assert.Equal(minis, DungeonRules.MiniBosses(kind));
        Assert.Equal(bonus, DungeonRules.LevelBonus(kind));
        Assert.Equal(seconds, DungeonRules.TimeLimit(kind));
    }

    [Theory]
    [InlineData(0, DungeonTheme.Mezar)]
    [InlineData(50, DungeonTheme.Kum)]
    [InlineData(70, DungeonTheme.Kok)]
    [InlineData(85, DungeonTheme.Buz)]
    [InlineData(99, DungeonTheme.Lav)]
    public void ThemeRollIsWeighted(int roll, DungeonTheme expected)
    {
        Assert.Equal(expected, DungeonRules.RollTheme(new FixedRandom(roll: roll)));
    }

    [Fact]
    public void LevelIsThePartyAveragePlusBonusClamped()
    {
        // The average of 30 and 31 is 30.5 and Daily adds no bonus, so the expected 31 means the
        // half is rounded up, not to even.
        Assert.Equal(31, DungeonRules.Level(new[] { 30, 31 }, DungeonKind.Daily));
        // 59.5 plus the Weekly bonus of 2 would pass 60, so 60 is expected as the cap.
        Assert.Equal(60, DungeonRules.Level(new[] { 59, 60 }, DungeonKind.Weekly));
        // An empty party still gets a level: 5 for the Monthly kind.
        Assert.Equal(5, DungeonRules.Level(new int[0], DungeonKind.Monthly));
    }

    [Fact]
    public void ScalesAndChestChances()
    {
        Assert.Equal(2.2f, DungeonRules.HealthScale(3, DungeonTheme.Mezar), 4);
        Assert.Equal(1f, DungeonRules.HealthScale(0, DungeonTheme.Mezar), 4);
        Assert.Equal(1.95f, DungeonRules.DamageScale(3, DungeonTheme.Lav), 4);
        Assert.Equal(0.6f, DungeonRules.ChestGearChance(DungeonKind.Daily, DungeonTheme.Mezar, 3), 4);
        // The third argument may be negative and the result is capped: Weekly Lav gives 0.85 at -2
        // but exactly 1 at 5, compared with no tolerance.
        Assert.Equal(0.85f, DungeonRules.ChestGearChance(DungeonKind.Weekly, DungeonTheme.Lav, -2), 4);
        Assert.Equal(1f, DungeonRules.ChestGearChance(DungeonKind.Weekly, DungeonTheme.Lav, 5));
        Assert.Equal(1f, DungeonRules.ChestGearChance(DungeonKind.Monthly, DungeonTheme.Mezar, 0));
        Assert.Equal(0.6f, DungeonRules.SetPieceChance(DungeonKind.Monthly));
    }

    [Theory]
    [InlineData(DungeonKind.Daily)]
    [InlineData(DungeonKind.Weekly)]
    [InlineData(DungeonKind.Monthly)]
    public void LayoutIsAConnectedGridWithTheBossFarthest(DungeonKind kind)
    {
        var range = DungeonRules.Rooms(kind);
        for (int seed = 0; seed < 30; seed++)
        {
            var layout = DungeonLayout.Generate(seed, kind);
            Assert.InRange(layout.Rooms.Count, range.Min, range.Max);
            Assert.Equal(layout.Rooms.Count, layout.Rooms.Distinct().Count());
            // Links are pairs of indexes into Rooms, and each must join grid neighbours one step
            // apart.
            foreach (var (a, b) in layout.Links)
                Assert.Equal(1, Math.Abs(layout.Rooms[a].X - layout.Rooms[b].X) + Math.Abs(layout.Rooms[a].Y - layout.Rooms[b].Y));

            // A breadth-first walk from the entrance, taking each link in both directions, gives
            // every reached room its step count; all rooms must be reached and the boss must be
            // among the deepest.
            var depth = new Dictionary<int, int> { [layout.Entrance] = 0 };
            var queue = new Queue<int>(new[] { layout.Entrance });
            while (queue.Count > 0)
            {
                int at = queue.Dequeue();
                foreach (var (a, b) in layout.Links)
                {
                    // next is -1 when the link does not touch the room being expanded.
                    int next = a == at ? b : b == at ? a : -1;
                    if (next >= 0 && !depth.ContainsKey(next)) { depth[next] = depth[at] + 1; queue.Enqueue(next); }
                }
            }
            Assert.Equal(layout.Rooms.Count, depth.Count);
            Assert.Equal(depth.Values.Max(), depth[layout.Boss]);
            Assert.Equal(DungeonRules.MiniBosses(kind), layout.MiniBossRooms.Count);
            Assert.DoesNotContain(layout.Entrance, layout.MiniBossRooms);
            Assert.DoesNotContain(layout.Boss, layout.MiniBossRooms);
            Assert.Equal(layout.MiniBossRooms.Count, layout.MiniBossRooms.Distinct().Count());
            // Generating again from the same seed and kind must give the same links.
            Assert.Equal(layout.Links, DungeonLayout.Generate(seed, kind).Links);
        }
    }
}

public class CoreDungeonQueueTests
{
    /// <summary>
    /// Member ids are the entry id times 10 plus their position, so entry 4 has members 40 and 41;
    /// since is the time the entry joined the queue.
    /// </summary>
    static QueueEntry Entry(long id, float since, params int[] levels) =>
        new QueueEntry(id, DungeonKind.Daily, levels.Select((l, i) => (id * 10 + i, l)).ToList(), since);

    [Fact]
    public void OldestEntryFillsThePartySkippingWhatDoesNotFit()
    {
        var waiting = new[] { Entry(1, 0, 20, 21), Entry(2, 1, 20, 20, 20), Entry(3, 2, 30), Entry(4, 3, 22, 25) };
        // With now at 10, the oldest entry, 1, starts the party; entries 2 and 3 are skipped,
        // entry 4 joins, and the leftovers form no party.
        var parties = DungeonQueueRules.Match(waiting, 10f);
        Assert.Single(parties);
        Assert.Equal(new long[] { 1, 4 }, parties[0].Select(e => e.Id));
    }

    [Fact]
    public void PartialPartiesSettleAfterTheWaitPerKind()
    {
        var weekly = new QueueEntry(5, DungeonKind.Weekly, new List<(long, int)> { (50, 20) }, 0f);
        var waiting = new[] { Entry(1, 0, 20), weekly, Entry(3, 30, 40) };
        // Now equals the wait, so the entries queued at 0 have waited it in full and settle alone,
        // Daily and Weekly in separate parties, while entry 3, queued at 30, has not.
        var parties = DungeonQueueRules.Match(waiting, DungeonRules.QueueWaitSeconds);
        Assert.Equal(new long[] { 1, 5 }, parties.Select(p => p.Single().Id).OrderBy(id => id));
    }
}

public class CoreDungeonPeriodTests
{
    static DateTime Utc(int y, int m, int d, int h, int min = 0, int s = 0) => new DateTime(y, m, d, h, min, s, DateTimeKind.Utc);

    [Fact]
    public void PeriodsRollAtTurkishMidnight()
    {
        // 21:00 UTC is midnight at UTC+3, so the daily key steps by one between 20:59 and 21:00.
        Assert.Equal(DungeonPeriod.Key(DungeonKind.Daily, Utc(2024, 3, 10, 20, 59)) + 1, DungeonPeriod.Key(DungeonKind.Daily, Utc(2024, 3, 10, 21)));
        // 1970-01-04 was a Sunday, so 21:00 UTC that day is Monday midnight at UTC+3 and starts
        // week 0; one second earlier falls in week -1.
        Assert.Equal(0, DungeonPeriod.Key(DungeonKind.Weekly, Utc(1970, 1, 4, 21)));
        Assert.Equal(-1, DungeonPeriod.Key(DungeonKind.Weekly, Utc(1970, 1, 4, 20, 59, 59)));
        // The monthly key counts months from year 0: 2024 * 12 + 2 for March gives 24290.
        Assert.Equal(24290, DungeonPeriod.Key(DungeonKind.Monthly, Utc(2024, 3, 10, 12)));
        // February 29 at 21:00 UTC is already March 1 at UTC+3, so it shares March's key.
        Assert.Equal(24290, DungeonPeriod.Key(DungeonKind.Monthly, Utc(2024, 2, 29, 21)));
    }

    [Theory]
    [InlineData(DungeonKind.Daily, 2024, 3, 10, 12, 2024, 3, 10)]
    [InlineData(DungeonKind.Weekly, 2024, 3, 11, 10, 2024, 3, 17)]  // Monday: a full week
    [InlineData(DungeonKind.Weekly, 2024, 3, 10, 12, 2024, 3, 10)]  // Sunday: the next day
    [InlineData(DungeonKind.Monthly, 2024, 12, 15, 0, 2024, 12, 31)]
    public void NextResetIsTurkishMidnightInUtc(DungeonKind kind, int y, int m, int d, int h, int ry, int rm, int rd)
    {
        // The Monthly case crosses the year: 2024-12-31 21:00 UTC is January 1 at UTC+3.
        var reset = DungeonPeriod.NextReset(kind, Utc(y, m, d, h));
        Assert.Equal(Utc(ry, rm, rd, 21), reset);
        Assert.Equal(DateTimeKind.Utc, reset.Kind);
    }

    static readonly DateTime Now = Utc(2024, 3, 10, 12);

    [Fact]
    public void ThreeEntriesPerPeriodThenANewPeriodFrees()
    {
        var ledger = new DungeonLedger();
        for (int i = 0; i < DungeonRules.EntriesPerPeriod; i++) Assert.True(ledger.TryUse(DungeonKind.Daily, Now));
        // The fourth use in one period fails; kinds keep separate counts, and a day later is a new
        // daily period with all three entries back.
        Assert.False(ledger.TryUse(DungeonKind.Daily, Now));
        Assert.Equal(0, ledger.EntriesLeft(DungeonKind.Daily, Now));
        Assert.Equal(3, ledger.EntriesLeft(DungeonKind.Weekly, Now));
        Assert.Equal(3, ledger.EntriesLeft(DungeonKind.Daily, Now.AddDays(1)));
        Assert.True(ledger.TryUse(DungeonKind.Daily, Now.AddDays(1)));
        Assert.Equal(2, ledger.EntriesLeft(DungeonKind.Daily, Now.AddDays(1)));
    }

    [Fact]
    public void PityCountsEmptyChestsUpToTen()
    {
        var ledger = new DungeonLedger();
        // Twelve empty chests stop counting at 10, and one chest with gear sets the count back to
        // 0.
        for (int i = 0; i < 12; i++) ledger.RecordChest(DungeonKind.Weekly, false);
        Assert.Equal(10, ledger.Pity(DungeonKind.Weekly));
        ledger.RecordChest(DungeonKind.Weekly, true);
        Assert.Equal(0, ledger.Pity(DungeonKind.Weekly));
    }

    [Fact]
    public void LedgerRoundTripsAndSkipsBadRows()
    {
        var ledger = new DungeonLedger();
        ledger.TryUse(DungeonKind.Monthly, Now);
        ledger.RecordChest(DungeonKind.Daily, false);
        var copy = DungeonLedger.Parse(ledger.Serialize());
        // The parsed copy must serialize the same text and keep the monthly use and the empty
        // daily chest.
        Assert.Equal(ledger.Serialize(), copy.Serialize());
        Assert.Equal(2, copy.EntriesLeft(DungeonKind.Monthly, Now));
        Assert.Equal(1, copy.Pity(DungeonKind.Daily));

        // Every row here is rejected, as with an unknown kind letter, a non-number or a missing
        // field, leaving one zeroed row per kind in d, w, m order; null parses the same way.
        var bad = DungeonLedger.Parse("d,1,9,0;x,1,1,1;w,abc,1,1;m,5,1,11;dd,1,1,1;w,7,2");
        Assert.Equal("d,0,0,0;w,0,0,0;m,0,0,0", bad.Serialize());
        Assert.Equal("d,0,0,0;w,0,0,0;m,0,0,0", DungeonLedger.Parse(null).Serialize());
    }
}
