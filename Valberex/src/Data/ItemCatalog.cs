/*
 * Holds the game's item definitions and the loot box prefab, loaded once from Resources, and
 * answers lookups by id through a dictionary built on first use. The per-item queries (kind, stack
 * size, hand rules) and EquipmentBonus all go through Get. EquipmentBonus sums the stats of the
 * worn stacks, counting each stack's upgrade level. ItemIds picks the item ids that belong to one
 * set from the same catalog.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Data
{
    [CreateAssetMenu(menuName = "Valberex/Item Catalog")]
    public sealed class ItemCatalog : ScriptableObject, IItemCatalog
    {
        public const string ResourcePath = "ItemCatalog";

        [SerializeField] private List<ItemDefinition> _items = new List<ItemDefinition>();

        [SerializeField] private NetworkObject _lootBoxPrefab;

        private Dictionary<int, ItemDefinition> _byId;

        private static ItemCatalog _instance;
        /// <summary>
        /// The asset is loaded from Resources under ResourcePath on first access and kept; while
        /// nothing is cached, each access tries the load again.
        /// </summary>
        public static ItemCatalog Instance => _instance != null ? _instance : _instance = Resources.Load<ItemCatalog>(ResourcePath);

        public NetworkObject LootBoxPrefab => _lootBoxPrefab;

        public IReadOnlyList<ItemDefinition> Items => _items;

        public ItemDefinition Get(int id)
        {
            // The lookup is built lazily on the first Get and kept until OnValidate clears it.
            // Null entries are skipped, and when two items share an id the later one in the list
            // wins.
            if (_byId == null)
            {
                _byId = new Dictionary<int, ItemDefinition>();
                foreach (ItemDefinition item in _items)
                    if (item != null)
                        _byId[item.Id] = item;
            }

            // An id not in the catalog gives null.
            return _byId.TryGetValue(id, out ItemDefinition found) ? found : null;
        }

        public bool Exists(int itemId) => Get(itemId) != null;

        public ItemKind KindOf(int itemId) => Get(itemId).Kind;

        /// <summary>
        /// An item whose MaxStack is 0 or negative still stacks as 1.
        /// </summary>
        public int MaxStack(int itemId) => Mathf.Max(1, Get(itemId).MaxStack);

        /// <summary>
        /// Unknown ids count as neither two-handed nor able to go in the off hand.
        /// </summary>
        public bool IsTwoHanded(int itemId) => Get(itemId)?.TwoHanded ?? false;

        public bool CanOffhand(int itemId) => Get(itemId)?.CanOffhand ?? false;

        public (int Damage, int Defense, int Health) EquipmentBonus(IEnumerable<ItemStack> equipped)
        {
            int damage = 0;
            int defense = 0;
            int health = 0;
            foreach (ItemStack stack in equipped)
            {
                // Empty stacks and ids the catalog doesn't know add nothing.
                ItemDefinition item = stack.IsEmpty ? null : Get(stack.ItemId);
                if (item == null)
                    continue;

                // Each stat adds the item's base value plus UpgradeRules.StatBonus of that base at
                // the stack's Plus level.
                damage += item.Damage + UpgradeRules.StatBonus(item.Damage, stack.Plus);
                defense += item.Defense + UpgradeRules.StatBonus(item.Defense, stack.Plus);
                health += item.Health + UpgradeRules.StatBonus(item.Health, stack.Plus);
            }

            return (damage, defense, health);
        }

        // Keeps the dictionary honest in the editor if ids are changed.
        private void OnValidate() => _byId = null;
    }

    /// <summary>Item ids the code asks for by role, read from the catalog.</summary>
    public static class ItemIds
    {
        /// <summary>
        /// Built on first read and then kept, so later changes to the catalog don't show up here.
        /// </summary>
        private static int[] _guardianPieces;

        /// <summary>The pieces of SetRules.GuardianSet in catalog order, gathered on first use.</summary>
        public static int[] GuardianPieces => _guardianPieces ??= ItemCatalog.Instance.Items
            .Where(i => i != null && i.SetId == SetRules.GuardianSet).Select(i => i.Id).ToArray();
    }
}
