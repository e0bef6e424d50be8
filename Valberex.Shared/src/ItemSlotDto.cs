namespace Valberex.Shared
{
    /// <summary>
    /// One occupied inventory slot as stored by the account service; the slot numbers are the
    /// inventory's (bag from 0, equipment from 100, storage from 200).
    /// </summary>
    public sealed class ItemSlotDto
    {
        public int Slot { get; set; }
        public int ItemId { get; set; }
        public int Count { get; set; } = 1;
        public int Plus { get; set; }
    }
}
