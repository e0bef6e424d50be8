namespace Valberex.Shared
{
    /// <summary>
    /// Byte-backed; the stored values must stay fixed if the enum is persisted or sent.
    /// </summary>
    public enum Language : byte
    {
        Turkish = 0,
        English = 1,
    }

    public enum WeaponType : byte
    {
        /// <summary>
        /// Zero means unarmed, which every class is allowed to use.
        /// </summary>
        None = 0,
        Sword = 1,
        Axe = 2,
        Dagger = 3,
        Staff = 4,
        Rod = 5,
        Shield = 6,
        Spellbook = 7,
        Bow = 8,
    }

    /// <summary>Zero is unset; the two alliances face each other in PvP and the border war.</summary>
    public enum Nation : byte
    {
        None = 0,
        AllianceA = 1,
        AllianceB = 2,
    }

    /// <summary>Zero is never a class; skill trees and class models index with value - 1.</summary>
    public enum CharacterClass : byte
    {
        Warrior = 1,
        Rogue = 2,
        Mage = 3,
        Priest = 4,
    }

    /// <summary>The five spendable stats in display order.</summary>
    public enum StatKind : byte
    {
        Strength = 0,
        Vitality = 1,
        Dexterity = 2,
        Intelligence = 3,
        Wisdom = 4,
    }
}
