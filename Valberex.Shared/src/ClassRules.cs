/*
 * Holds the class and weapon tables: which weapon types each class may use, the basic attack that
 * a class and weapon give, each class's primary stat and its starter weapon id. BasicAttack is an
 * immutable bundle of damage bounds, interval, range and a ranged flag, returned by Attack. Each
 * switch on the class ends in a default branch, so a value outside the four classes still gets a
 * result. It gets the Priest entry in UsableTypes and Attack, Strength in PrimaryStat, and the
 * Warrior entry in StarterWeaponId.
 */
using System;

namespace Valberex.Shared
{
    public readonly struct BasicAttack
    {
        public readonly int MinDamage, MaxDamage;
        public readonly float Interval;
        public readonly float Range;
        public readonly bool Ranged;

        public BasicAttack(int minDamage, int maxDamage, float interval, float range, bool ranged)
        {
            MinDamage = minDamage;
            MaxDamage = maxDamage;
            Interval = interval;
            Range = range;
            Ranged = ranged;
        }
    }

    public static class ClassRules
    {
        public const int AttackPerPrimaryPoint = 1;

        /// <summary>
        /// WeaponType.None passes for every class, and any type not listed in the switch returns
        /// false.
        /// </summary>
        public static bool CanUse(CharacterClass characterClass, WeaponType type)
        {
            switch (type)
            {
                case WeaponType.None:
                    return true;
                case WeaponType.Sword:
                case WeaponType.Axe:
                    return characterClass == CharacterClass.Warrior;
                // Shield is the only type shared by two classes.
                case WeaponType.Shield:
                    return characterClass == CharacterClass.Warrior || characterClass == CharacterClass.Priest;
                case WeaponType.Dagger:
                case WeaponType.Bow:
                    return characterClass == CharacterClass.Rogue;
                case WeaponType.Staff:
                    return characterClass == CharacterClass.Mage;
                case WeaponType.Rod:
                case WeaponType.Spellbook:
                    return characterClass == CharacterClass.Priest;
            }
            return false;
        }

        /// <summary>
        /// Each array holds exactly the types other than None that CanUse allows for that class, so
        /// the two must change together. A new array is built on every call, so callers may change
        /// it.
        /// </summary>
        public static WeaponType[] UsableTypes(CharacterClass characterClass)
        {
            switch (characterClass)
            {
                case CharacterClass.Warrior:
                    return new[] { WeaponType.Sword, WeaponType.Axe, WeaponType.Shield };
                case CharacterClass.Rogue:
                    return new[] { WeaponType.Dagger, WeaponType.Bow };
                case CharacterClass.Mage:
                    return new[] { WeaponType.Staff };
                default:
                    return new[] { WeaponType.Rod, WeaponType.Shield, WeaponType.Spellbook };
            }
        }

        public static BasicAttack Attack(CharacterClass characterClass, WeaponType weapon)
        {
            // Only a Rogue with a Bow gets a weapon-specific attack: ranged, range 13, damage 9 to
            // 14. Every other pair, including a Rogue with a Dagger, falls back to the class
            // default.
            if (characterClass == CharacterClass.Rogue && weapon == WeaponType.Bow)
                return new BasicAttack(9, 14, 1.1f, 13f, true);
            return Attack(characterClass);
        }

        /// <summary>
        /// Ignores the weapon. Warrior and Rogue are melee at ranges 2.4 and 2.3; Mage and the
        /// default branch are ranged at 14 and 11.
        /// </summary>
        public static BasicAttack Attack(CharacterClass characterClass)
        {
            switch (characterClass)
            {
                case CharacterClass.Warrior:
                    return new BasicAttack(8, 14, 1.2f, 2.4f, false);
                case CharacterClass.Rogue:
                    return new BasicAttack(6, 10, 0.9f, 2.3f, false);
                case CharacterClass.Mage:
                    return new BasicAttack(9, 15, 1.6f, 14f, true);
                default:
                    return new BasicAttack(7, 12, 1.4f, 11f, true);
            }
        }

        /// <summary>
        /// Warrior and Priest both fall to the default and use Strength.
        /// </summary>
        public static StatKind PrimaryStat(CharacterClass characterClass)
        {
            switch (characterClass)
            {
                case CharacterClass.Rogue:
                    return StatKind.Dexterity;
                case CharacterClass.Mage:
                    return StatKind.Intelligence;
                default:
                    return StatKind.Strength;
            }
        }

        /// <summary>
        /// Returns a bare item id; Warrior and any unlisted class get 20.
        /// </summary>
        public static int StarterWeaponId(CharacterClass characterClass)
        {
            switch (characterClass)
            {
                case CharacterClass.Rogue:
                    return 33;
                case CharacterClass.Mage:
                    return 34;
                case CharacterClass.Priest:
                    return 26;
                default:
                    return 20;
            }
        }
    }
}
