/*
 * Item kinds as byte codes, plus an interface that answers lookups by item id: whether the item
 * exists, its kind, its stack limit and its hand rules.
 */
namespace Valberex.Core
{
    public enum ItemKind : byte
    {
        Material = 0,
        Potion = 1,
        Weapon = 2,
        Helmet = 3,
        Armor = 4,
        Gloves = 5,
        Boots = 6,
        Shield = 7,
        Necklace = 8,
        Earring = 9,
        Ring = 10,
        Belt = 11,
        Pet = 12,
        Ticket = 13,
    }

    public interface IItemCatalog
    {
        bool Exists(int itemId);
        ItemKind KindOf(int itemId);
        int MaxStack(int itemId);
        bool IsTwoHanded(int itemId);
        bool CanOffhand(int itemId);
    }
}
