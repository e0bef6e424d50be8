/*
 * Applies live balance rows on the server: only the rates and loot keys are parsed from JSON, into
 * the static Rates and Loot properties. Each row's UpdatedAt is recorded in Seen before parsing,
 * so later calls skip a row until its timestamp changes; rows with other keys are recorded but
 * ignored.
 */
using System;
using System.Collections.Generic;
using Valberex.Core;
using Valberex.Data;
using Valberex.Shared;
using Newtonsoft.Json;
using UnityEngine;

namespace Valberex.Server
{
    /// <summary>
    /// Balance that staff can change without a build: key/value rows applied on the server;
    /// rows whose timestamp has not changed are skipped.
    /// </summary>
    public static class LiveConfig
    {
        public const string RatesKey = "rates";
        public const string LootKey = "loot";

        public static RewardRates Rates { get; private set; } = RewardRates.Default;
        public static IReadOnlyDictionary<string, List<LiveLootLine>> Loot { get; private set; } = new Dictionary<string, List<LiveLootLine>>();

        private static readonly Dictionary<string, DateTimeOffset> Seen = new();

        public static void Apply(IEnumerable<GameConfigEntry> entries)
        {
            foreach (var entry in entries)
            {
                if (Seen.TryGetValue(entry.Key, out var seen) && seen == entry.UpdatedAt)
                {
                    continue;
                }

                Seen[entry.Key] = entry.UpdatedAt;
                try
                {
                    if (entry.Key == RatesKey)
                    {
                        // JSON that parses to null gives fresh RewardRates; either way the result
                        // goes through Sanitized.
                        Rates = (JsonConvert.DeserializeObject<RewardRates>(entry.Value) ?? new RewardRates()).Sanitized();
                    }
                    else if (entry.Key == LootKey)
                    {
                        // A null result becomes an empty table, so Loot is never null.
                        Loot = JsonConvert.DeserializeObject<Dictionary<string, List<LiveLootLine>>>(entry.Value)
                               ?? new Dictionary<string, List<LiveLootLine>>();
                    }
                    else
                    {
                        continue;
                    }
                }
                catch (JsonException ex)
                {
                    // The previous value stays in effect, and since Seen already holds this
                    // timestamp, the row is not retried until it changes.
                    Debug.LogWarning($"[Valberex] Live config '{entry.Key}' unreadable, kept the old one: {ex.Message}");
                    continue;
                }

                Debug.Log($"[Valberex] Live config '{entry.Key}' applied ({entry.UpdatedAt:u}).");
            }
        }
    }
}
