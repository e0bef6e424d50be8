/*
 * Rolls one dungeon chest: a fixed item stack of 1 to 3, gold that grows with level, theme and
 * kind, and possibly one gear piece whose chance comes from DungeonRules and the pity count. Gear
 * is either a random Guardian set piece or a non-set piece drawn from the catalog for the hero's
 * class and level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valberex.Core;
using Valberex.Data;
using Valberex.Shared;

namespace Valberex.Server
{
    /// <summary>
    /// Chest contents, gold and gear chance; the gear chance comes from DungeonRules and grows with pity.
    /// </summary>
    public static class DungeonRewards
    {
        /// <summary>Gear may be this many levels below the hero - the old stuff still drops.</summary>
        private const int GearLevelBand = 8;

        public readonly struct Chest
        {
            public readonly List<ItemStack> Items;
            public readonly long Gold;
            public readonly bool GotGear;

            public Chest(List<ItemStack> items, long gold, bool gotGear)
            {
                Items = items;
                Gold = gold;
                GotGear = gotGear;
            }
        }

        public static int RandomSetPiece(System.Random rng)
        {
            return ItemIds.GuardianPieces[rng.Next(ItemIds.GuardianPieces.Length)];
        }

        public static Chest Roll(DungeonKind kind, DungeonTheme theme, int pity, CharacterClass characterClass, int level, System.Random rng)
        {
            // The upper bound of Next is exclusive, so the count is 1, 2 or 3.
            var items = new List<ItemStack> { new(130, rng.Next(1, 4)) };
            // Example: level 10, a theme multiplier of 1 and kind value 0 give (50 + 200) × 1 × 1
            // = 250 gold; kind value 1 doubles it to 500. The cast truncates any fraction.
            long gold = (long)((50 + level * 20) * DungeonRules.Reward(theme) * (1 + (int)kind));
            bool gear = rng.NextDouble() < DungeonRules.ChestGearChance(kind, theme, pity);
            if (gear)
            {
                // An id of 0 means no piece could be found, and the chest then reports no gear; a
                // found piece is placed first in the list.
                int id = rng.NextDouble() < DungeonRules.SetPieceChance(kind) ? RandomSetPiece(rng) : GearFor(characterClass, level, rng);
                if (id != 0)
                {
                    items.Insert(0, new ItemStack(id));
                }
                else
                {
                    gear = false;
                }
            }

            return new Chest(items, gold, gear);
        }

        private static int GearFor(CharacterClass characterClass, int level, System.Random rng)
        {
            // Equipment outside any set, above Normal rarity, usable by this class and level, and
            // required level within the band; at level 20 that is required level 12 or more. If
            // that pool is empty, the rarity and band filters are dropped.
            var pool = ItemCatalog.Instance.Items
                .Where(i => i != null && i.IsEquipment && i.SetId == 0 && i.Rarity != ItemRarity.Normal && i.CanEquip(characterClass, level) && i.RequiredLevel >= level - GearLevelBand)
                .ToList();
            if (pool.Count == 0)
            {
                pool = ItemCatalog.Instance.Items.Where(i => i != null && i.IsEquipment && i.SetId == 0 && i.CanEquip(characterClass, level)).ToList();
            }

            return pool.Count == 0 ? 0 : pool[rng.Next(pool.Count)].Id;
        }
    }
}
