/*
 * A data asset with a weapon's name, its damage range from MinDamage to MaxDamage, its attack
 * interval and its reach.
 */
using UnityEngine;

namespace Valberex.Data
{
    [CreateAssetMenu(menuName = "Valberex/Weapon Definition")]
    public sealed class WeaponDefinition : ScriptableObject
    {
        public string DisplayName = "Sword";
        public int MinDamage = 8;
        public int MaxDamage = 14;
        public float AttackInterval = 1.2f;
        public float AttackRange = 2.2f;
    }
}
