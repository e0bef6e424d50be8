namespace Valberex.Network
{
    /// <summary>One stack in a loot bag, as synced to clients (the fields of ItemStack).</summary>
    public struct LootSlot
    {
        public int ItemId;
        public int Count;
        public int Plus;
    }
}
