/*
 * Byte-coded outcomes of a shop operation, with Ok as zero.
 */
namespace Valberex.Core
{
    public enum ShopResult : byte
    {
        Ok = 0,
        NotEnoughGold = 1,
        InvalidCount = 2,
        NoSpace = 3,
        NotForSale = 4,
        TooFar = 5,
    }
}
