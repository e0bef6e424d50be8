namespace Valberex.Core
{
    /// <summary>
    /// One slot's content. The default value is empty, so fresh slot arrays need no filling;
    /// a count of zero or less is empty too. Exp and Fails belong to tree weapons (weapon
    /// experience and failed evolutions) and travel with the piece.
    /// </summary>
    public readonly struct ItemStack
    {
        public readonly int ItemId;
        public readonly int Count;
        public readonly int Plus;
        public readonly int Exp;
        public readonly int Fails;

        public ItemStack(int itemId, int count = 1, int plus = 0, int exp = 0, int fails = 0)
        {
            ItemId = itemId;
            Count = count;
            Plus = plus;
            Exp = exp;
            Fails = fails;
        }

        public static ItemStack Empty => default;

        public bool IsEmpty => ItemId <= 0 || Count <= 0;

        public ItemStack WithCount(int count) => new ItemStack(ItemId, count, Plus, Exp, Fails);
        public ItemStack WithPlus(int plus) => new ItemStack(ItemId, Count, plus, Exp, Fails);
        public ItemStack WithExp(int exp, int fails) => new ItemStack(ItemId, Count, Plus, exp, fails);
    }
}
