/*
 * Five biome values with explicit integer codes from 0 to 4.
 */
namespace Valberex.Core
{
    public enum Biome
    {
        Meadow = 0,
        Forest = 1,
        Desert = 2,
        Snow = 3,
        Volcano = 4,
    }
}
