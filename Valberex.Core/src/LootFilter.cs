/*
 * Holds the auto-pickup choices and answers, per item, whether to take it. Pack fits the choices
 * into one byte: bit 0 is potions, bit 1 is materials and bits 2–3 hold the gear setting.
 */
namespace Valberex.Core
{
    /// <summary>What the player asked to be picked up automatically.</summary>
    public readonly struct LootFilter
    {
        public readonly bool Potions;
        public readonly bool Materials;
        public readonly LootGear Gear;

        public LootFilter(bool potions, bool materials, LootGear gear)
        {
            Potions = potions;
            Materials = materials;
            Gear = gear;
        }

        /// <summary>Everything.</summary>
        public static LootFilter All
        {
            get { return new LootFilter(true, true, LootGear.Normal); }
        }

        /// <summary>
        /// Pets follow the materials setting; everything else is gear, filtered by rarity.
        /// </summary>
        public bool Allows(ItemKind kind, int rarity)
        {
            if (kind == ItemKind.Potion) return Potions;
            // Gear passes when rarity + 1 reaches the numeric gear setting, so a setting of 2
            // takes rarity 1 and up; LootGear.None rejects all gear.
            if (kind != ItemKind.Material && kind != ItemKind.Pet) return Gear != LootGear.None && rarity + 1 >= (int)Gear;
            return Materials;
        }

        public byte Pack()
        {
            return (byte)((Potions ? 1 : 0) | (Materials ? 2 : 0) | ((int)Gear << 2));
        }

        public static LootFilter Unpack(byte value)
        {
            // Only two gear bits are read back, so gear values above 3 don't survive Pack followed
            // by Unpack.
            return new LootFilter((value & 1) != 0, (value & 2) != 0, (LootGear)((value >> 2) & 3));
        }
    }
}
