/*
 * Turns a UTC time into period keys and reset times for daily, weekly and monthly dungeons,
 * counting on a clock shifted forward three hours. Key numbers the current period, so two times
 * share a key only when they fall in the same period. NextReset gives the moment that key next
 * changes, converted back to UTC.
 */
using System;

namespace Valberex.Core
{
    /// <summary>Zindan hak dönemleri Türkiye saatine (UTC+3) göre sayılır.</summary>
    public static class DungeonPeriod
    {
        static readonly TimeSpan TurkeyOffset = TimeSpan.FromHours(3);
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        static readonly DateTime FirstMonday = new DateTime(1970, 1, 5);

        /// <summary>Günlükte gün, haftalıkta pazartesiden başlayan hafta, aylıkta ay numarası.</summary>
        public static int Key(DungeonKind kind, DateTime utcNow)
        {
            var local = utcNow + TurkeyOffset;
            switch (kind)
            {
                case DungeonKind.Weekly:
                    // 1970-01-05 was a Monday, so weeks run Monday to Sunday. Floor puts earlier
                    // dates in week -1 rather than 0.
                    return (int)Math.Floor((local.Date - FirstMonday).TotalDays / 7d);
                case DungeonKind.Monthly:
                    return local.Year * 12 + local.Month - 1;
                default:
                    return (int)(local.Date - Epoch).TotalDays;
            }
        }

        /// <summary>Bir sonraki dönem başlangıcı, UTC.</summary>
        public static DateTime NextReset(DungeonKind kind, DateTime utcNow)
        {
            var today = (utcNow + TurkeyOffset).Date;
            DateTime reset;
            switch (kind)
            {
                case DungeonKind.Weekly:
                    // (DayOfWeek + 6) % 7 counts the days since Monday, so this lands on the next
                    // Monday: it adds 7 on a Monday and 1 on a Sunday.
                    reset = today.AddDays(7 - ((int)today.DayOfWeek + 6) % 7);
                    break;
                case DungeonKind.Monthly:
                    reset = new DateTime(today.Year, today.Month, 1).AddMonths(1);
                    break;
                default:
                    reset = today.AddDays(1);
                    break;
            }
            // Subtracting the offset turns local midnight back into UTC, which is 21:00 UTC on the
            // previous day.
            return DateTime.SpecifyKind(reset - TurkeyOffset, DateTimeKind.Utc);
        }
    }
}
