/*
 * Handles a player's shop actions on the server. Every RPC first passes PlayerGuard. Every shop
 * action then needs a merchant or blacksmith NPC in reach before gold or inventory changes. Buying
 * finds the item in that NPC's shop list, checks gold and count through ShopRules, then checks bag
 * space before spending and adding. Single and batch selling both go through SellSlots, which
 * refuses during an active trade, removes each sellable bag stack and credits the summed price
 * once.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Network
{
    /// <summary>
    /// Buy/Sell yalnız NPC menzilindeyken ve sunucu doğrularsa.
    /// </summary>
    [RequireComponent(typeof(PlayerStats), typeof(PlayerInventory))]
    public sealed class PlayerShop : NetworkBehaviour
    {
        private PlayerStats _stats;
        private PlayerInventory _inventory;

        /// <summary>
        /// Caches the sibling components that RequireComponent puts on the object; the RPCs use
        /// these fields without null checks.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            _stats = GetComponent<PlayerStats>();
            _inventory = GetComponent<PlayerInventory>();
        }

        [ServerRpc]
        public void ServerBuy(int npcId, int itemId, int count)
        {
            if (!PlayerGuard.Allow(this)) return;

            Npc npc = Trader(npcId);
            if (npc == null)
            {
                _stats.ServerMessage("Tüccara yaklaşmalısın.");
                return;
            }
            // An item that is not in this NPC's shop list is ignored with no message to the
            // player.
            ShopEntry entry = npc.Definition.Shop.Find(e => e.Item != null && e.Item.Id == itemId);
            if (entry == null) return;
            switch (ShopRules.CheckBuy(_stats.Gold, entry.Price, count))
            {
                case ShopResult.NotEnoughGold:
                    _stats.ServerMessage("Yeterli altının yok.");
                    return;
                case ShopResult.InvalidCount:
                    return;
            }
            // Bag space is checked before any gold is spent, so a full bag leaves the player's
            // gold untouched.
            if (!_inventory.ServerCanAdd(itemId, count))
            {
                _stats.ServerMessage("Çanta dolu.");
                return;
            }
            // The price is widened to long before multiplying, so a price of 2,000,000,000 with
            // count 2 gives 4,000,000,000 instead of overflowing int.
            _stats.ServerTrySpendGold((long)entry.Price * count);
            _inventory.ServerTryAdd(itemId, count);
            _stats.ServerMessage(count > 1
                ? $"{entry.Item.DisplayName} x{count} satın aldın."
                : $"{entry.Item.DisplayName} satın aldın.");
        }

        [ServerRpc]
        public void ServerSell(int npcId, int slot)
        {
            if (!PlayerGuard.Allow(this)) return;
            SellSlots(npcId, new[] { slot });
        }

        [ServerRpc]
        public void ServerSellMany(int npcId, int[] slots)
        {
            if (!PlayerGuard.Allow(this)) return;
            SellSlots(npcId, slots);
        }

        /// <summary>
        /// Looks for a merchant with this id first and falls back to a blacksmith, so either role
        /// can trade.
        /// </summary>
        private Npc Trader(int npcId)
        {
            return Npc.InReach(npcId, transform.position, NpcRole.Merchant)
                ?? Npc.InReach(npcId, transform.position, NpcRole.Blacksmith);
        }

        private void SellSlots(int npcId, int[] slots)
        {
            if (TryGetComponent(out PlayerTrade trade) && trade.ServerIsTrading)
            {
                _stats.ServerMessage("Takas sırasında satış yapamazsın.");
                return;
            }

            if (slots == null || slots.Length == 0) return;
            if (Trader(npcId) == null)
            {
                _stats.ServerMessage("Tüccara yaklaşmalısın.");
                return;
            }
            // Her slot yalnız bir kez sayılır; boş olanlar yok sayılır.
            long total = 0;
            int sold = 0;
            string lastName = null;
            int lastCount = 0;
            foreach (var slot in new HashSet<int>(slots))
            {
                if (!Inventory.IsBagSlot(slot)) continue;
                ItemStack held = _inventory.ServerGet(slot);
                ItemDefinition def = held.IsEmpty ? null : ItemCatalog.Instance.Get(held.ItemId);
                // Items with no catalog entry, or with a SellValue of zero or less, are skipped
                // and stay in the bag.
                if (def == null || def.SellValue <= 0) continue;
                // The stack is removed only after the value check, and an empty result adds
                // nothing to the total.
                held = _inventory.ServerTakeBagStack(slot);
                if (held.IsEmpty) continue;
                total += ShopRules.SellPrice(def.SellValue, held.Count);
                sold++;
                lastName = def.DisplayName;
                lastCount = held.Count;
            }
            // Gold is credited once, after every stack has been removed. Several stacks give a
            // count-and-total message; a single stack gives its name, plus its count when above
            // one.
            if (sold == 0) return;
            _stats.ServerAddGold(total);
            _stats.ServerMessage(sold > 1
                ? $"{sold} eşya sattın: {total} altın."
                : lastCount > 1
                    ? $"{lastName} x{lastCount} sattın."
                    : $"{lastName} sattın.");
        }
    }
}
