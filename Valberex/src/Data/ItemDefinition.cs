using UnityEngine;
using Valberex.Core;
using Valberex.Shared;

namespace Valberex.Data
{
    /// <summary>
    /// Rarity tiers in order; (int)Rarity is the loot tier 0..2 that LootRules and LootFilter read.
    /// </summary>
    public enum ItemRarity : byte
    {
        Normal = 0,
        Magic = 1,
        Rare = 2,
    }

    [CreateAssetMenu(menuName = "Valberex/Item")]
    public sealed class ItemDefinition : ScriptableObject
    {
        /// <summary>
        /// Lookup key in ItemCatalog; keep it unique, since a later duplicate hides the earlier
        /// item.
        /// </summary>
        public int Id;
        public string DisplayName = "Item";
        public ItemKind Kind;
        public ItemRarity Rarity;
        [TextArea] public string Description = "";
        /// <summary>
        /// Values of 0 or less are read as 1 by ItemCatalog.MaxStack.
        /// </summary>
        public int MaxStack = 1;
        public int Damage;
        public int Defense;
        public int Health;
        public int Heal;
        public int SellValue;
        public Texture2D Icon;

        /// <summary>Equipment: the character level needed to wear it.</summary>
        public int RequiredLevel = 1;

        /// <summary>Equipment: the set it belongs to (SetRules); 0 = not part of a set.</summary>
        public int SetId;

        /// <summary>Weapons and off-hand pieces: decides which classes may hold it (ClassRules.CanUse).</summary>
        public WeaponType WeaponType;

        /// <summary>Weapons: needs both hands (nothing in the left hand).</summary>
        [Tooltip("Weapons: needs both hands (nothing in the left hand).")]
        public bool TwoHanded;

        /// <summary>One-handed weapons that can also be held in the left hand (dual wield).</summary>
        [Tooltip("One-handed weapons that can also be held in the left hand (dual wield).")]
        public bool CanOffhand;

        /// <summary>Weapons: model on the right hand slot. Shields / spellbooks: model on the left hand slot.</summary>
        [Tooltip("Weapons: model on the right hand slot. Shields / spellbooks: model on the left hand slot.")]
        public GameObject HandModel;

        /// <summary>Off-hand capable weapons only — this weapon's model, built on the left hand
        /// slot while it is in the left hand.</summary>
        [Tooltip("Off-hand capable weapons: the model used in the left hand.")]
        public GameObject OffhandModel;

        /// <summary>Helmets only — this helmet's own model, built on the character's head.</summary>
        [Tooltip("Helmets: model attached to the character's head bone (replaces the class headgear).")]
        public GameObject HeadModel;

        /// <summary>Armor / gloves / boots only — tints the wearer's body / arms / legs.</summary>
        [Tooltip("Armor / gloves / boots: color multiplied onto the body / arms / legs of the wearer.")]
        public Color WornTint = Color.white;

        /// <summary>
        /// Relies on enum order: every kind declared at or after Weapon counts as equipment except
        /// Ticket, so a new kind added after Weapon becomes equipment unless it is excluded here.
        /// </summary>
        public bool IsEquipment => Kind >= ItemKind.Weapon && Kind != ItemKind.Ticket;

        /// <summary>
        /// Level reached and a weapon type the class may use; pieces with no weapon type fit everyone.
        /// </summary>
        public bool CanEquip(CharacterClass characterClass, int level) =>
            level >= RequiredLevel && ClassRules.CanUse(characterClass, WeaponType);
    }
}
