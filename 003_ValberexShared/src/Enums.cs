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
}
