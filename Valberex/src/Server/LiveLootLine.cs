/*
 * One live loot entry: item id, drop chance and a quantity range defaulting to 1.
 */
using System;

namespace Valberex.Server
{
    [Serializable]
    public sealed class LiveLootLine
    {
        public int Item;
        public float Chance;
        public int Min = 1;
        public int Max = 1;
    }
}
