/*
 * Holds the fixed numbers of the Border War event and the pure functions that schedule and score
 * it. NextStart or ParseOneOff gives a start time in UTC. PhaseAt compares the current time with
 * that start to report idle, registration or running. Winner, NationalPoints, Gold and Team then
 * settle the result from the scores and the registration order. Nothing here keeps state, so every
 * call takes the current UTC time as an argument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Valberex.Core
{
    /// <summary>Sınır Savaşı — iki ulusun dört kişilik takımları yarışır.</summary>
    public static class BorderWarRules
    {
        public const int TeamSize = 4;
        public const int MinLevel = 30;
        /// <summary>Gerçek zaman 05:30 UTC = Türkiye 08:30.</summary>
        public const int StartHourUtc = 5;
        public const int StartMinuteUtc = 30;
        public const int RegisterMinutes = 10;
        public const int DurationMinutes = 20;
        public const float ResultSeconds = 10f;
        // puanlar
        public const int KillPoints = 1;
        public const int MonumentPoints = 10;
        public const float MonumentRespawnSeconds = 30f;
        const string OneOffFormat = "yyyy-MM-dd HH:mm";

        /// <summary>Sıradaki günlük başlangıç: 05:30 UTC; koşu bittiyse yarın.</summary>
        public static DateTime NextStart(DateTime utcNow)
        {
            // Builds today's start at 05:30 with Kind Utc from the date parts of utcNow.
            var start = new DateTime(
                utcNow.Year,
                utcNow.Month,
                utcNow.Day,
                StartHourUtc,
                StartMinuteUtc,
                0,
                DateTimeKind.Utc);
            // The start moves to tomorrow only once today's run has fully ended. At 05:40 UTC this
            // still returns today's 05:30, because Running lasts until 05:50; at 05:50 it returns
            // tomorrow's.
            if (utcNow >= start.AddMinutes(DurationMinutes))
                start = start.AddDays(1);
            return start;
        }

        /// <summary>Tek seferlik yarışma zamanı; okunamazsa ya da geçmişteyse null.</summary>
        public static DateTime? ParseOneOff(string text, DateTime utcNow)
        {
            // AssumeUniversal reads the text as UTC and AdjustToUniversal keeps the result in Utc.
            // Null text becomes empty, fails the parse and returns null.
            if (!DateTime.TryParseExact(
                    (text ?? "").Trim(),
                    OneOffFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var start))
                return null;
            // A start equal to now already counts as past.
            return utcNow >= start ? null : start;
        }

        public static BorderWarPhase PhaseAt(DateTime utcNow, DateTime start)
        {
            // For a 05:30 start, Registration covers 05:20 up to 05:30 and Running covers 05:30 up
            // to 05:50; any time before or after is Idle.
            if (utcNow < start.AddMinutes(-RegisterMinutes)) return BorderWarPhase.Idle;
            if (utcNow < start) return BorderWarPhase.Registration;
            if (utcNow < start.AddMinutes(DurationMinutes)) return BorderWarPhase.Running;
            return BorderWarPhase.Idle;
        }

        /// <summary>0 berabere, 1 A üstün, 2 B üstün.</summary>
        public static int Winner(int scoreA, int scoreB) => scoreA > scoreB ? 1 : scoreB > scoreA ? 2 : 0;

        /// <summary>
        /// Gives 5 points for a win, 3 for a draw and 2 otherwise; won wins if both flags are true.
        /// </summary>
        public static int NationalPoints(bool won, bool draw) => won ? 5 : draw ? 3 : 2;

        /// <summary>
        /// Level 30 earns 6000 gold for a win and 3000 otherwise; the long literal makes the
        /// product a long.
        /// </summary>
        public static long Gold(int level, bool won) => level * (won ? 200L : 100L);

        /// <summary>Kayıt sırasıyla ilk dört.</summary>
        public static List<T> Team<T>(IEnumerable<T> registeredInOrder) => registeredInOrder.Take(TeamSize).ToList();
    }
}
