/*
 * Holds one character's items in three fixed arrays (bag, equipment, storage) addressed through a
 * single slot-number space: 0–27 bag, 100–111 equipment, 200–239 storage. Get and Set translate a
 * slot number to an array index, and every other operation reads and writes through them or
 * directly on the arrays. Adding items fills the bag only. Move, Equip and their private helpers
 * validate item kinds against the catalog and keep a two-handed weapon and an offhand item from
 * being equipped together.
 */
using System;
using System.Collections.Generic;

namespace Valberex.Core
{
    /// <summary>
    /// Inventar: Bag, Ausrüstung und Lager.
    /// </summary>
    public sealed class Inventory
    {
        public const int BagSize = 28;

        /// <summary>
        /// Equipment slot numbers must stay consecutive, because the equipment array index is
        /// computed as slot minus WeaponSlot (100→0 … 111→11).
        /// </summary>
        public const int WeaponSlot = 100;
        public const int HelmetSlot = 101;
        public const int ArmorSlot = 102;
        public const int GlovesSlot = 103;
        public const int BootsSlot = 104;
        public const int OffhandSlot = 105;
        public const int NecklaceSlot = 106;
        public const int EarringLeftSlot = 107;
        public const int EarringRightSlot = 108;
        public const int RingLeftSlot = 109;
        public const int RingRightSlot = 110;
        public const int BeltSlot = 111;
        public static readonly int[] EquipSlots = {
            WeaponSlot, HelmetSlot, ArmorSlot, GlovesSlot, BootsSlot, OffhandSlot,
            NecklaceSlot, EarringLeftSlot, EarringRightSlot, RingLeftSlot, RingRightSlot, BeltSlot,
        };

        /// <summary>
        /// Storage slots are 200 to 239, mapped to storage index slot minus 200.
        /// </summary>
        public const int StorageStart = 200;
        public const int StorageSize = 40;

        private readonly IItemCatalog _catalog;
        private readonly ItemStack[] _bag = new ItemStack[BagSize];
        private readonly ItemStack[] _equipment = new ItemStack[EquipSlots.Length];
        private readonly ItemStack[] _storage = new ItemStack[StorageSize];

        public Inventory(IItemCatalog catalog)
        {
            _catalog = catalog;
        }

        /// <summary>
        /// These range checks define the slot numbering; any number outside all three ranges is
        /// invalid, for example 28, 99, 112 or 240.
        /// </summary>
        public static bool IsBagSlot(int slot) => slot >= 0 && slot < BagSize;
        public static bool IsEquipSlot(int slot) => slot >= WeaponSlot && slot <= BeltSlot;
        public static bool IsStorageSlot(int slot) => slot >= StorageStart && slot < StorageStart + StorageSize;
        public static bool IsValidSlot(int slot) => IsBagSlot(slot) || IsEquipSlot(slot) || IsStorageSlot(slot);

        /// <summary>
        /// Welche Item-Klasse ein Ausrüstungsplatz annimmt.
        /// </summary>
        public static ItemKind EquipKindFor(int slot) => slot switch
        {
            WeaponSlot => ItemKind.Weapon,
            HelmetSlot => ItemKind.Helmet,
            ArmorSlot => ItemKind.Armor,
            GlovesSlot => ItemKind.Gloves,
            BootsSlot => ItemKind.Boots,
            OffhandSlot => ItemKind.Shield, // wird in Fits() um Schlagwaffen erweitert
            NecklaceSlot => ItemKind.Necklace,
            EarringLeftSlot or EarringRightSlot => ItemKind.Earring,
            RingLeftSlot or RingRightSlot => ItemKind.Ring,
            BeltSlot => ItemKind.Belt,
            _ => ItemKind.Material,
        };

        /// <summary>
        /// Counts bag slots only; equipment and storage are not included.
        /// </summary>
        public int FreeBagSlots
        {
            get
            {
                int free = 0;
                foreach (var stack in _bag) if (stack.IsEmpty) free++;
                return free;
            }
        }

        /// <summary>
        /// An invalid slot returns ItemStack.Empty instead of throwing.
        /// </summary>
        public ItemStack Get(int slot)
        {
            if (IsBagSlot(slot)) return _bag[slot];
            if (IsEquipSlot(slot)) return _equipment[slot - WeaponSlot];
            return IsStorageSlot(slot) ? _storage[slot - StorageStart] : ItemStack.Empty;
        }

        /// <summary>
        /// Any stack that reports IsEmpty is stored as the canonical ItemStack.Empty. A slot
        /// outside the three ranges is ignored without error.
        /// </summary>
        public void Set(int slot, ItemStack stack)
        {
            stack = stack.IsEmpty ? ItemStack.Empty : stack;
            if (IsBagSlot(slot)) _bag[slot] = stack;
            else if (IsEquipSlot(slot)) _equipment[slot - WeaponSlot] = stack;
            else if (IsStorageSlot(slot)) _storage[slot - StorageStart] = stack;
        }

        public void Clear()
        {
            for (int i = 0; i < _bag.Length; i++) _bag[i] = ItemStack.Empty;
            for (int i = 0; i < _equipment.Length; i++) _equipment[i] = ItemStack.Empty;
            for (int i = 0; i < _storage.Length; i++) _storage[i] = ItemStack.Empty;
        }

        /// <summary>
        /// Alle belegten Slots – fürs Serialisieren.
        /// </summary>
        public IEnumerable<(int slot, ItemStack stack)> NonEmpty()
        {
            // Yields global slot numbers, not array indices, so each pair can be fed straight back
            // into Set.
            for (int i = 0; i < _bag.Length; i++) if (!_bag[i].IsEmpty) yield return (i, _bag[i]);
            for (int i = 0; i < _equipment.Length; i++) if (!_equipment[i].IsEmpty) yield return (WeaponSlot + i, _equipment[i]);
            for (int i = 0; i < _storage.Length; i++) if (!_storage[i].IsEmpty) yield return (StorageStart + i, _storage[i]);
        }

        /// <summary>
        /// Sums the room left in the bag for this item. An empty slot counts as a full stack; a
        /// matching stack counts as max minus its count. Example: max 20, one stack of 15 and two
        /// empty slots gives 5 + 20 + 20 = 45.
        /// </summary>
        public bool CanAdd(int itemId, int count)
        {
            if (!_catalog.Exists(itemId) || count <= 0) return false;
            int max = _catalog.MaxStack(itemId);
            int space = 0;
            foreach (var stack in _bag)
                space += stack.IsEmpty ? max : (stack.ItemId == itemId ? max - stack.Count : 0);
            return space >= count;
        }

        /// <summary>
        /// Einen ganzen Stapel sammeln: aufstapelbare Ware geht in gleiche Stapel im Bag,
        /// alles andere je Stück in einen freien Slot. Liefert den nicht untergebrachten Rest.
        /// </summary>
        public int TryAdd(ItemStack stack)
        {
            // Stacks without a positive Plus go through the count-based overload. Stacks with Plus
            // are placed one piece per empty slot.
            if (stack.Plus <= 0) return TryAdd(stack.ItemId, stack.Count);
            if (!_catalog.Exists(stack.ItemId) || stack.Count <= 0) return stack.Count;
            for (int n = 0; n < BagSize; n++)
            {
                if (!_bag[n].IsEmpty) continue;
                _bag[n] = stack.WithCount(1);
                return stack.Count - 1 <= 0 ? 0 : TryAdd(stack.WithCount(stack.Count - 1));
            }
            return stack.Count;
        }

        /// <summary>
        /// Liefert den nicht untergebrachten Rest (0 = alles im Bag).
        /// </summary>
        public int TryAdd(int itemId, int count)
        {
            // An unknown item or a non-positive count is returned unchanged as the remainder.
            if (!_catalog.Exists(itemId) || count <= 0) return count;
            int max = _catalog.MaxStack(itemId);

            // The first pass tops up existing plain stacks of the same item (Plus 0, below max).
            // The second pass opens new stacks in empty slots. Example: max 20, count 30 and one
            // stack of 12: the first pass adds 8, leaving 22; the second pass fills one slot with
            // 20 and another with 2; the result is 0.
            for (int i = 0; i < BagSize && count > 0; i++)
            {
                if (_bag[i].IsEmpty || _bag[i].ItemId != itemId || _bag[i].Plus != 0 || _bag[i].Count >= max) continue;
                int add = Math.Min(count, max - _bag[i].Count);
                _bag[i] = new ItemStack(itemId, _bag[i].Count + add);
                count -= add;
            }
            for (int i = 0; i < BagSize && count > 0; i++)
            {
                if (!_bag[i].IsEmpty) continue;
                int add = Math.Min(count, max);
                _bag[i] = new ItemStack(itemId, add);
                count -= add;
            }
            return count;
        }
        /// <summary>
        /// Verschiebt oder legt Stapel um. Legt auf gleichen Stapel ohne Überlauf (Teilbetrag möglich).
        /// </summary>
        public bool Move(int from, int to)
        {
            // Moving a slot onto itself, or from or to an invalid slot, is rejected.
            if (!IsValidSlot(from) || !IsValidSlot(to) || from == to) return false;
            var a = Get(from);
            var b = Get(to);
            if (a.IsEmpty) return false;
            // Both directions are checked because the occupant of to may be swapped back into
            // from, which could be an equipment slot.
            if (!Fits(a, to)) return false;
            if (!b.IsEmpty && !Fits(b, from)) return false;
            // Zweihänder + Schild: nach dem Tausch darf nichts daneben stecken bleiben
            if (!HandsAllowAfterSwap(from, to, a, b)) return false;

            // Items merge only when ItemId and Plus match and the item can stack. Otherwise the
            // two slots are swapped.
            int max = _catalog.MaxStack(a.ItemId);
            if (!b.IsEmpty && b.ItemId == a.ItemId && b.Plus == a.Plus && max > 1)
            {
                int move = Math.Min(a.Count, max - b.Count);
                // The target stack is already at max, so nothing moves and the call fails instead
                // of falling through to a swap.
                if (move <= 0) return false;
                Set(to, b.WithCount(b.Count + move));
                Set(from, a.WithCount(a.Count - move));
                return true;
            }
            // A plain swap; when to was empty, from becomes empty.
            Set(to, a);
            Set(from, b);
            return true;
        }

        /// <summary>
        /// Entfernt bis zu count, liefert den entnommenen Stapel.
        /// </summary>
        public ItemStack RemoveAt(int slot, int count)
        {
            // Returns the taken portion, which is smaller than count when the slot holds fewer
            // items. The slot keeps the rest.
            var stack = Get(slot);
            if (stack.IsEmpty || count <= 0) return ItemStack.Empty;
            int take = Math.Min(count, stack.Count);
            Set(slot, stack.WithCount(stack.Count - take));
            return stack.WithCount(take);
        }

        public int FirstFreeStorageSlot()
        {
            // Returns a global slot number (200 or more), or -1 when storage is full.
            for (int i = 0; i < StorageSize; i++) if (_storage[i].IsEmpty) return StorageStart + i;
            return -1;
        }

        public int FindInBag(int itemId)
        {
            // Returns the first bag index holding the item, whatever its Plus or count.
            for (int i = 0; i < BagSize; i++)
                if (!_bag[i].IsEmpty && _bag[i].ItemId == itemId) return i;
            return -1;
        }

        /// <summary>
        /// Bag-Ausrüstung anlegen – ein Zweihänder schiebt den Schild, ein Schild den Zweihänder
        /// zurück in den Bag. true bei Erfolg.
        /// </summary>
        public bool Equip(int bagSlot)
        {
            // The stack is read before the slot is checked; Get returns Empty for invalid slots,
            // so the order is harmless.
            var stack = Get(bagSlot);
            if (!IsBagSlot(bagSlot) || stack.IsEmpty || !_catalog.Exists(stack.ItemId)) return false;
            int target = EquipTargetFor(stack.ItemId);
            if (target < 0) return false;

            // Zweihänder und Schild schließen sich aus: das andere Teil zurück in den Bag
            int conflict = target == WeaponSlot && _catalog.IsTwoHanded(stack.ItemId) ? OffhandSlot
                : target == OffhandSlot && IsTwoHandedAt(WeaponSlot) ? WeaponSlot : -1;
            // The conflicting item is moved into another free bag slot before the equip. Without a
            // free slot the whole equip fails.
            if (conflict >= 0 && !Get(conflict).IsEmpty)
            {
                int free = FreeBagSlotExcept(bagSlot);
                if (free < 0) return false;
                Set(free, Get(conflict));
                Set(conflict, ItemStack.Empty);
            }
            // Move performs the final kind checks and the two-handed check. A ring or earring
            // equipped while both slots are full swaps with the left one.
            return Move(bagSlot, target);
        }

        /// <summary>
        /// Platz für eine Ausrüstungsklasse – bei Ringen und Ohrringen bevorzugt den freien, sonst den ersten.
        /// </summary>
        private int EquipTargetFor(int itemId)
        {
            switch (_catalog.KindOf(itemId))
            {
                case ItemKind.Weapon: return WeaponSlot;
                case ItemKind.Helmet: return HelmetSlot;
                case ItemKind.Armor: return ArmorSlot;
                case ItemKind.Gloves: return GlovesSlot;
                case ItemKind.Boots: return BootsSlot;
                case ItemKind.Shield: return OffhandSlot;
                case ItemKind.Necklace: return NecklaceSlot;
                case ItemKind.Belt: return BeltSlot;
                // Uses the left slot if it is empty, otherwise the right if it is empty, otherwise
                // the left again.
                case ItemKind.Earring: return Get(EarringLeftSlot).IsEmpty ? EarringLeftSlot : Get(EarringRightSlot).IsEmpty ? EarringRightSlot : EarringLeftSlot;
                case ItemKind.Ring: return Get(RingLeftSlot).IsEmpty ? RingLeftSlot : Get(RingRightSlot).IsEmpty ? RingRightSlot : RingLeftSlot;
                default: return -1; // nicht anlegbar
            }
        }

        /// <summary>
        /// Skips the slot of the item being equipped.
        /// </summary>
        private int FreeBagSlotExcept(int except)
        {
            for (int i = 0; i < BagSize; i++) if (i != except && _bag[i].IsEmpty) return i;
            return -1;
        }

        /// <summary>
        /// An empty slot or an item unknown to the catalog counts as not two-handed.
        /// </summary>
        private bool IsTwoHandedAt(int slot)
        {
            var stack = Get(slot);
            return !stack.IsEmpty && _catalog.Exists(stack.ItemId) && _catalog.IsTwoHanded(stack.ItemId);
        }

        /// <summary>
        /// Zweihänder + Schild sind nie zugleich angelegt – prüft den Tausch von (hypothetisch) Stapel a nach to und b nach from.
        /// </summary>
        private bool HandsAllowAfterSwap(int from, int to, ItemStack source, ItemStack target)
        {
            // Simulates the post-move layout: to holds source, from holds target, and every other
            // slot keeps its current content.
            ItemStack After(int slot) => slot == to ? source : slot == from ? target : Get(slot);
            var weapon = After(WeaponSlot);
            // Only a two-handed weapon in the weapon slot after the move imposes a limit; the
            // offhand must then be empty.
            if (weapon.IsEmpty || !_catalog.Exists(weapon.ItemId) || !_catalog.IsTwoHanded(weapon.ItemId)) return true;
            return After(OffhandSlot).IsEmpty;
        }

        private bool Fits(in ItemStack stack, int slot)
        {
            // Bag and storage slots accept any item; only equipment slots are restricted by kind.
            if (!IsEquipSlot(slot)) return true;
            if (!_catalog.Exists(stack.ItemId)) return false;
            var kind = _catalog.KindOf(stack.ItemId);
            // The offhand slot accepts shields through EquipKindFor. It also accepts weapons the
            // catalog marks as offhand-capable, as long as they are not two-handed.
            if (slot == OffhandSlot && kind == ItemKind.Weapon) return _catalog.CanOffhand(stack.ItemId) && !_catalog.IsTwoHanded(stack.ItemId); // Schlagwaffen, keine Zweihänder
            return kind == EquipKindFor(slot);
        }
    }
}
