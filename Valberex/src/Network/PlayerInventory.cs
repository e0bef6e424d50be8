/*
 * Keeps the player's authoritative item slots on the server and mirrors them to the owning client.
 * Every server change ends in Changed or SendSnapshot, which sends all non-empty slots in one
 * TargetSnapshot; that call rebuilds _client and raises ClientChanged. Changes that touch an equip
 * slot also recalculate stats and refresh six synced worn-item ids. The owner asks for its first
 * snapshot when the client starts. Every ServerRpc first passes PlayerGuard.Allow; the bag-editing
 * RPCs then pass Frozen, which rejects them during a trade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using Valberex.Core;
using Valberex.Data;
using Valberex.Shared;
using UnityEngine;

namespace Valberex.Network
{
    [RequireComponent(typeof(PlayerStats), typeof(PlayerIdentity), typeof(Health))]
    public sealed class PlayerInventory : NetworkBehaviour
    {
        /// <summary>
        /// Public loot reach; ValidBox accepts up to one unit beyond it, so 5.5 units, to tolerate
        /// position drift between client and server.
        /// </summary>
        public const float LootRange = 4.5f;
        /// <summary>
        /// Seconds between potion uses, measured against Time.time in ServerUse.
        /// </summary>
        private const float PotionCooldown = 1f;

        /// <summary>
        /// Backing field for ServerInventory; it stays null until the first server-side access.
        /// </summary>
        private Valberex.Core.Inventory _server;
        private PlayerStats _stats;
        private PlayerIdentity _identity;
        private Health _health;
        private float _nextPotionTime;
        /// <summary>
        /// Owner-side copy of the server slots, keyed by slot index; only TargetSnapshot fills it,
        /// and empty slots are absent.
        /// </summary>
        private readonly Dictionary<int, ItemStack> _client = new Dictionary<int, ItemStack>();
        /// <summary>
        /// Equipped item ids, so clients that never receive snapshots can still show worn gear;
        /// SyncWornItems is what writes them on the server.
        /// </summary>
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _weaponItemId = new FishNet.Object.Synchronizing.SyncVar<int>();
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _helmetItemId = new FishNet.Object.Synchronizing.SyncVar<int>();
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _armorItemId = new FishNet.Object.Synchronizing.SyncVar<int>();
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _glovesItemId = new FishNet.Object.Synchronizing.SyncVar<int>();
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _bootsItemId = new FishNet.Object.Synchronizing.SyncVar<int>();
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _offhandItemId = new FishNet.Object.Synchronizing.SyncVar<int>();
        public int WeaponItemId => _weaponItemId.Value;
        public int HelmetItemId => _helmetItemId.Value;
        public int ArmorItemId => _armorItemId.Value;
        public int GlovesItemId => _glovesItemId.Value;
        public int BootsItemId => _bootsItemId.Value;
        public int OffhandItemId => _offhandItemId.Value;

        public event Action ClientChanged;
        public IReadOnlyDictionary<int, ItemStack> ClientSlots => _client;

        /// <summary>
        /// Creates the inventory against the shared item catalog on first use, so callers need no
        /// separate init step.
        /// </summary>
        private Valberex.Core.Inventory ServerInventory => _server ?? (_server = new Valberex.Core.Inventory(ItemCatalog.Instance));

        public override void Awake()
        {
            base.Awake();
            _stats = GetComponent<PlayerStats>();
            _identity = GetComponent<PlayerIdentity>();
            _health = GetComponent<Health>();
        }

        /// <summary>
        /// Replaces the whole inventory from stored data. An entry is dropped if its slot is
        /// invalid, its item is unknown or its count is not positive, and Plus is clamped into
        /// 0..UpgradeRules.MaxPlus. For example, Plus 99 is stored as MaxPlus. No snapshot is sent
        /// here; OnStartServer publishes worn items afterwards.
        /// </summary>
        public void ServerPrepare(IEnumerable<ItemSlotDto> items)
        {
            ServerInventory.Clear();
            foreach (var item in items)
            {
                if (Valberex.Core.Inventory.IsValidSlot(item.Slot) && ItemCatalog.Instance.Exists(item.ItemId) && item.Count > 0)
                {
                    ServerInventory.Set(item.Slot, new ItemStack(item.ItemId, item.Count, Mathf.Clamp(item.Plus, 0, UpgradeRules.MaxPlus)));
                }
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Publishes the worn gear loaded by ServerPrepare once the object is live on the
            // server.
            SyncWornItems();
        }

        /// <summary>
        /// Yields one stack per equip slot in EquipSlots order, including empty stacks.
        /// </summary>
        public IEnumerable<ItemStack> ServerEquipment() => Valberex.Core.Inventory.EquipSlots.Select(s => ServerInventory.Get(s));

        /// <summary>
        /// Serialisable form of the non-empty slots, the same shape that ServerPrepare reads back.
        /// </summary>
        public List<ItemSlotDto> ServerSnapshot()
        {
            return ServerInventory.NonEmpty().Select(e => new ItemSlotDto { Slot = e.slot, ItemId = e.stack.ItemId, Count = e.stack.Count, Plus = e.stack.Plus }).ToList();
        }

        public bool ServerCanAdd(int itemId, int count) => ServerInventory.CanAdd(itemId, count);
        public ItemStack ServerGet(int slot) => ServerInventory.Get(slot);

        public int ServerFindInBag(int itemId) => ServerInventory.FindInBag(itemId);

        public int ServerFreeBagSlots() => ServerInventory.FreeBagSlots;

        /// <summary>
        /// Returns the count that did not fit. A snapshot goes out only if at least one item moved
        /// in: a 10-stack with 10 left over sends nothing.
        /// </summary>
        public int ServerTryAddStack(ItemStack stack)
        {
            var rest = ServerInventory.TryAdd(stack);
            if (rest != stack.Count) SendSnapshot();
            return rest;
        }

        /// <summary>
        /// Returns true, after telling the player and resending the unchanged slots, while a
        /// PlayerTrade component reports an open trade. The resend undoes any change the client
        /// predicted.
        /// </summary>
        private bool Frozen()
        {
            if (!TryGetComponent<PlayerTrade>(out var trade) || !trade.ServerIsTrading) return false;
            _stats.ServerMessage("Takas sırasında çantanı değiştiremezsin.");
            SendSnapshot();
            return true;
        }
        /// <summary>
        /// Writes a slot directly with no validation, then refreshes stats only when the slot is an
        /// equip slot.
        /// </summary>
        public void ServerSetSlot(int slot, ItemStack stack)
        {
            ServerInventory.Set(slot, stack);
            Changed(Valberex.Core.Inventory.IsEquipSlot(slot));
        }
        /// <summary>
        /// Sums counts across bag indices 0..BagSize-1 only, so equipped and storage copies are not
        /// counted.
        /// </summary>
        public int ServerCountInBag(int itemId)
        {
            var total = 0;
            for (var i = 0; i < Valberex.Core.Inventory.BagSize; i++)
            {
                var s = ServerInventory.Get(i);
                if (!s.IsEmpty && s.ItemId == itemId) total += s.Count;
            }
            return total;
        }
        public bool ServerConsume(int itemId, int count)
        {
            // Checks the full amount first so the removal loop never consumes only part of it.
            if (ServerCountInBag(itemId) < count) return false;
            for (var i = 0; i < Valberex.Core.Inventory.BagSize && count > 0; i++)
            {
                var s = ServerInventory.Get(i);
                if (s.IsEmpty || s.ItemId != itemId) continue;
                // Takes from bag slots in index order; RemoveAt's returned stack gives how many
                // actually left. For example, needing 5 with slots holding 3 then 4 removes 3,
                // then 2.
                count -= ServerInventory.RemoveAt(i, count).Count;
            }
            SendSnapshot();
            return true;
        }

        public void ServerPetLoot(LootBox box, Func<LootSlot, bool> wanted)
        {
            if (box == null || !box.IsSpawned || !box.ServerCanLoot(_identity)) return;
            // Walks indices from last to first so that any entry the box drops once it is emptied
            // does not shift the indices still to be visited. Only what the owner's filter wants is taken.
            for (var i = box.Items.Count - 1; i >= 0; i--) if (wanted(box.Items[i])) TakeFrom(box, i);
        }

        /// <summary>
        /// Empties a bag slot and returns what it held. Non-bag slots give Empty and leave the
        /// inventory untouched.
        /// </summary>
        public ItemStack ServerTakeBagStack(int slot)
        {
            if (!Valberex.Core.Inventory.IsBagSlot(slot)) return ItemStack.Empty;
            var stack = ServerInventory.Get(slot);
            if (stack.IsEmpty) return stack;
            ServerInventory.RemoveAt(slot, stack.Count);
            SendSnapshot();
            return stack;
        }

        public int ServerTryAdd(int itemId, int count)
        {
            var rest = ServerInventory.TryAdd(itemId, count);
            if (rest != count) SendSnapshot();
            return rest;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the owning client asks, because snapshots are targeted at the owner alone.
            if (IsOwner) ServerRequestSnapshot();
        }

        [ServerRpc]
        private void ServerRequestSnapshot()
        {
            if (!PlayerGuard.Allow(this)) return;
            SendSnapshot();
        }

        [ServerRpc]
        public void ServerMove(int from, int to)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (Frozen()) return;
            // Any move into or out of storage needs a warehouse NPC within 5.5 horizontal units. A
            // rejected move resends the slots so the client view snaps back.
            if (Valberex.Core.Inventory.IsStorageSlot(from) || Valberex.Core.Inventory.IsStorageSlot(to))
            {
                if (!NearWarehouse())
                {
                    _stats.ServerMessage("Depoya erişmek için Depocu'ya yaklaşmalısın.");
                    SendSnapshot();
                    return;
                }
            }
            // The equip-stat refresh runs if either end of the move is an equip slot.
            if (ServerInventory.Move(from, to)) Changed(Valberex.Core.Inventory.IsEquipSlot(from) || Valberex.Core.Inventory.IsEquipSlot(to));
            else SendSnapshot();
        }

        [ServerRpc]
        public void ServerUse(int slot)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (Frozen()) return;
            var stack = ServerInventory.Get(slot);
            var item = stack.IsEmpty ? null : ItemCatalog.Instance.Get(stack.ItemId);
            // Empty slots, unknown items and dead players stop here with no reply.
            if (item == null || !_health.IsAlive) return;
            if (Valberex.Core.Inventory.IsStorageSlot(slot))
            {
                // A storage slot is used by moving it to the first empty bag slot, and it still
                // requires the warehouse NPC nearby.
                var target = FirstFreeBagSlot();
                if (!NearWarehouse()) return;
                if (target < 0) { _stats.ServerMessage("Çanta dolu."); return; }
                ServerInventory.Move(slot, target);
                Changed(false);
                return;
            }
            if (item.Kind == ItemKind.Potion)
            {
                // A potion is refused during the cooldown or at full health, and the cooldown
                // starts only when one is actually drunk.
                if (Time.time < _nextPotionTime || _health.Current >= _health.Max) return;
                _nextPotionTime = Time.time + PotionCooldown;
                ServerInventory.RemoveAt(slot, 1);
                _health.ServerHeal(item.Heal);
                Changed(false);
                return;
            }
            // Pets are toggled by item id; the slot itself is left untouched.
            if (item.Kind == ItemKind.Pet)
            {
                if (TryGetComponent<PlayerPet>(out var pet)) pet.ServerToggle(item.Id);
                return;
            }
            if (!item.IsEquipment) return;
            // Using an equipped item unequips it into the first free bag slot. Using a bag item
            // asks the inventory to equip it, which fails when the displaced off-hand has no bag
            // room.
            if (Valberex.Core.Inventory.IsEquipSlot(slot))
            {
                var target = FirstFreeBagSlot();
                if (target < 0) { _stats.ServerMessage("Çanta dolu."); return; }
                ServerInventory.Move(slot, target);
            }
            else if (!ServerInventory.Equip(slot))
            {
                _stats.ServerMessage("Önce diğer elini boşalt: çantada yer yok.");
                SendSnapshot();
                return;
            }
            // Both successful branches changed equipment, so stats and worn ids are refreshed.
            Changed(true);
        }

        /// <summary>Evolves the held weapon along its tree (WeaponWindow).</summary>
        [ServerRpc]
        public void ServerEvolve(int targetItemId)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (Frozen()) return;
            // The weapon tree logic itself is in WeaponTreeServer; this method adds only the guard
            // and the trade freeze.
            Valberex.Server.WeaponTreeServer.Evolve(this, _stats, targetItemId);
        }

        [ServerRpc]
        public void ServerDrop(int slot)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (Frozen()) return;
            var stack = ServerInventory.Get(slot);
            // Storage items cannot be dropped; the whole stack, including an equipped one, leaves
            // as a single item.
            if (stack.IsEmpty || Valberex.Core.Inventory.IsStorageSlot(slot)) return;
            ServerInventory.RemoveAt(slot, stack.Count);
            // Spawns the loot box 1.2 units ahead of the player and one unit lower. A null third
            // argument is passed for the box's last parameter.
            var spot = transform.position + transform.forward * 1.2f + Vector3.down;
            LootBox.ServerSpawn(spot, new List<ItemStack> { stack }, null);
            Changed(Valberex.Core.Inventory.IsEquipSlot(slot));
        }

        [ServerRpc]
        public void ServerDestroy(int slot)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (Frozen()) return;
            var stack = ServerInventory.Get(slot);
            // Deleting from storage still requires the warehouse NPC in range; other slots can be
            // destroyed anywhere.
            if (stack.IsEmpty || (Valberex.Core.Inventory.IsStorageSlot(slot) && !NearWarehouse())) return;
            ServerInventory.RemoveAt(slot, stack.Count);
            Changed(Valberex.Core.Inventory.IsEquipSlot(slot));
        }

        [ServerRpc]
        public void ServerTakeLoot(NetworkObject boxObject, int index)
        {
            if (!PlayerGuard.Allow(this)) return;
            var box = ValidBox(boxObject);
            if (box == null) return;
            TakeFrom(box, index);
        }

        [ServerRpc]
        public void ServerTakeAllLoot(NetworkObject boxObject)
        {
            if (!PlayerGuard.Allow(this)) return;
            var box = ValidBox(boxObject);
            if (box == null) return;
            // Goes from the last index down so a box that removes emptied entries does not shift
            // indices still to be visited.
            for (var i = box.Items.Count - 1; i >= 0; i--) TakeFrom(box, i);
        }

        private LootBox ValidBox(NetworkObject boxObject)
        {
            // Refuses a box that is missing or despawned, a dead looter, a box out of range, or a
            // box reserved for another player; only the reserved case tells the player why.
            var box = boxObject != null ? boxObject.GetComponent<LootBox>() : null;
            if (box == null || !box.IsSpawned || !_health.IsAlive) return null;
            if (Vector3.Distance(box.transform.position, transform.position) > LootRange + 1f) return null;
            if (!box.ServerCanLoot(_identity))
            {
                _stats.ServerMessage("Bu ganimet " + box.OwnerName + " için ayrıldı.");
                return null;
            }
            return box;
        }

        /// <summary>
        /// Moves as much of one box entry as fits and writes the remainder back into the box. For
        /// example, 5 arrows with room for 3 leave 2 in the box, and the player is told x3.
        /// </summary>
        private void TakeFrom(LootBox box, int index)
        {
            var stack = box.ServerGet(index);
            if (stack.IsEmpty) return;
            var left = ServerInventory.TryAdd(stack);
            var taken = stack.Count - left;
            box.ServerSetRemaining(index, left);
            if (taken > 0)
            {
                var item = ItemCatalog.Instance.Get(stack.ItemId);
                // Upgraded items are named with their +level prefix in the pickup message.
                var name = stack.Plus > 0 ? $"+{stack.Plus} {item.DisplayName}" : item.DisplayName;
                _stats.ServerMessage(taken > 1 ? $"{name} x{taken} aldın." : $"{name} aldın.");
                SendSnapshot();
            }
            // Any remainder also triggers the full-bag message, even after a partial pickup.
            if (left > 0) _stats.ServerMessage("Çanta dolu.");
        }

        /// <summary>
        /// Checks every registered NPC for the warehouse role, using horizontal distance so height
        /// differences are ignored.
        /// </summary>
        private bool NearWarehouse()
        {
            foreach (var npc in Npc.All)
            {
                if (npc.Definition != null && npc.Definition.Role == NpcRole.Warehouse &&
                    Geometry.HorizontalDistance(npc.transform.position, transform.position) <= 5.5f) return true;
            }
            return false;
        }
        public int ServerFirstFreeStorageSlot() => ServerInventory.FirstFreeStorageSlot();

        /// <summary>
        /// Returns -1 when every bag index is occupied; callers treat a negative value as a full
        /// bag.
        /// </summary>
        private int FirstFreeBagSlot()
        {
            for (var i = 0; i < Valberex.Core.Inventory.BagSize; i++)
            {
                if (ServerInventory.Get(i).IsEmpty) return i;
            }
            return -1;
        }

        /// <summary>
        /// An empty slot contributes whatever ItemId its empty stack carries.
        /// </summary>
        private void SyncWornItems()
        {
            _weaponItemId.Value = ServerInventory.Get(Valberex.Core.Inventory.WeaponSlot).ItemId;
            _helmetItemId.Value = ServerInventory.Get(Valberex.Core.Inventory.HelmetSlot).ItemId;
            _armorItemId.Value = ServerInventory.Get(Valberex.Core.Inventory.ArmorSlot).ItemId;
            _glovesItemId.Value = ServerInventory.Get(Valberex.Core.Inventory.GlovesSlot).ItemId;
            _bootsItemId.Value = ServerInventory.Get(Valberex.Core.Inventory.BootsSlot).ItemId;
            _offhandItemId.Value = ServerInventory.Get(Valberex.Core.Inventory.OffhandSlot).ItemId;
        }
        /// <summary>
        /// Every server-side change funnels through here or SendSnapshot, so the owner's view stays
        /// in step with the server.
        /// </summary>
        private void Changed(bool equipment)
        {
            if (equipment)
            {
                _stats.ServerRecalculate();
                SyncWornItems();
            }
            SendSnapshot();
        }

        private void SendSnapshot()
        {
            // Skips the send when there is no valid owner connection, for example for an object
            // without an owner.
            if (!Owner.IsValid) return;
            var entries = ServerInventory.NonEmpty().ToList();
            // Sends four parallel arrays built from one list, so index i in each array describes
            // the same slot.
            TargetSnapshot(Owner, entries.Select(e => e.slot).ToArray(), entries.Select(e => e.stack.ItemId).ToArray(), entries.Select(e => e.stack.Count).ToArray(), entries.Select(e => e.stack.Plus).ToArray());
        }

        [TargetRpc]
        private void TargetSnapshot(NetworkConnection connection, int[] slots, int[] itemIds, int[] counts, int[] pluses)
        {
            // Clears before refilling because the snapshot is complete: a slot missing from the
            // arrays has become empty.
            _client.Clear();
            for (var i = 0; i < slots.Length; i++) _client[slots[i]] = new ItemStack(itemIds[i], counts[i], pluses[i]);
            ClientChanged?.Invoke();
        }
    }
}
