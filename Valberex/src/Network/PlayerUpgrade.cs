/*
 * Runs a blacksmith upgrade on the server. It checks NPC reach, the bag slot and the item, then
 * the scroll, an optional crystal and gold. Everything is charged before UpgradeRules rolls the
 * outcome, so a failed attempt still costs its materials and gold. The result is written back to
 * the slot as a higher plus, an emptied slot or no change. Only the owner is then told through
 * TargetResult, which raises the static ClientResult event for the client UI.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>
    /// Server-authoritative smith upgrades. Costs are checked and consumed in one place, the die roll
    /// stays in the testable <see cref="UpgradeRules"/>, and the client only displays the outcome.
    /// </summary>
    [RequireComponent(typeof(PlayerInventory), typeof(PlayerStats), typeof(PlayerIdentity))]
    public sealed class PlayerUpgrade : NetworkBehaviour
    {
        /// <summary>Successes at or above this level are announced to the whole server.</summary>
        public const int AnnounceFrom = 7;

        /// <summary>
        /// Item ids looked up with ServerCountInBag and ServerConsume.
        /// </summary>
        private const int UpgradeScrollId = 130;
        private const int SoulCrystalId = 3;
        /// <summary>
        /// Used only in the message; whether another upgrade is allowed is decided by
        /// UpgradeRules.CanUpgrade.
        /// </summary>
        private const int MaxPlus = 10;

        /// <summary>
        /// Raised on the owning client only. The plus is 0 when the item burned and unchanged when
        /// it was kept.
        /// </summary>
        public static event System.Action<bool, bool, int> ClientResult;   // success, burned, plus

        /// <summary>
        /// Passed to UpgradeRules.Roll, so every roll for this player comes from one generator.
        /// </summary>
        private readonly System.Random _rng = new System.Random();
        private PlayerInventory _inventory;
        private PlayerStats _stats;
        private PlayerIdentity _identity;

        public override void Awake()
        {
            base.Awake();
            _inventory = GetComponent<PlayerInventory>();
            _stats = GetComponent<PlayerStats>();
            _identity = GetComponent<PlayerIdentity>();
        }

        [ServerRpc]
        public void ServerUpgrade(int npcId, int slot)
        {
            if (!PlayerGuard.Allow(this))
            {
                return;
            }

            Npc npc = Npc.InReach(npcId, transform.position, NpcRole.Blacksmith);
            if (npc == null)
            {
                _stats.ServerMessage("Demirciye yaklaşmalısın.");
                return;
            }

            // Slots rejected by Inventory.IsBagSlot are dropped without a message.
            if (!Inventory.IsBagSlot(slot))
            {
                return;
            }

            ItemStack stack = _inventory.ServerGet(slot);
            // An empty slot yields a null item, so it gets the same message as non-equipment.
            ItemDefinition item = stack.IsEmpty ? null : ItemCatalog.Instance.Get(stack.ItemId);

            if (item == null || !item.IsEquipment)
            {
                _stats.ServerMessage("Sadece ekipman yükseltilebilir.");
                return;
            }

            if (!UpgradeRules.CanUpgrade(stack.Plus))
            {
                _stats.ServerMessage($"{item.DisplayName} zaten +{MaxPlus}.");
                return;
            }

            // Both values come from the current plus, before anything changes.
            bool needsCrystal = UpgradeRules.NeedsCrystal(stack.Plus);
            long cost = UpgradeRules.GoldCost(stack.Plus, item.SellValue);

            // Materials are only counted here. Gold comes last because ServerTrySpendGold both
            // checks and deducts, and nothing must be taken for a request a later check would
            // refuse.
            if (_inventory.ServerCountInBag(UpgradeScrollId) < 1)
            {
                _stats.ServerMessage("Yükseltme Parşömeni gerekli.");
                return;
            }

            if (needsCrystal && _inventory.ServerCountInBag(SoulCrystalId) < 1)
            {
                _stats.ServerMessage($"+{stack.Plus + 1} için Ruh Kristali gerekli.");
                return;
            }

            if (!_stats.ServerTrySpendGold(cost))
            {
                _stats.ServerMessage($"{cost} altın gerekli.");
                return;
            }

            // Scroll and crystal are removed only after the gold has been taken.
            _inventory.ServerConsume(UpgradeScrollId, 1);

            if (needsCrystal)
            {
                _inventory.ServerConsume(SoulCrystalId, 1);
            }

            // The roll uses the pre-upgrade plus, the same level the costs were based on.
            bool success = UpgradeRules.Roll(stack.Plus, _rng);

            if (success)
            {
                // For example, a success on +6 gives +7, which reaches AnnounceFrom and is
                // announced to everyone.
                int plus = stack.Plus + 1;
                _inventory.ServerSetSlot(slot, stack.WithPlus(plus));
                _stats.ServerMessage($"Başarılı! {item.DisplayName} artık +{plus}.");

                if (plus >= AnnounceFrom)
                {
                    PlayerStats.ServerAnnounceAll($"{_identity.DisplayName}, {item.DisplayName} eşyasını +{plus} yaptı!");
                }

                TargetResult(Owner, true, false, plus);
            }
            else if (UpgradeRules.BurnsOnFailure(stack.Plus))
            {
                // A burn clears the slot, and the client is sent plus 0.
                _inventory.ServerSetSlot(slot, ItemStack.Empty);
                _stats.ServerMessage($"Yükseltme başarısız: +{stack.Plus} {item.DisplayName} yandı!");
                TargetResult(Owner, false, true, 0);
            }
            else
            {
                // The item keeps its old plus, which is what the client receives.
                _stats.ServerMessage("Yükseltme başarısız, eşya korundu.");
                TargetResult(Owner, false, false, stack.Plus);
            }
        }

        [TargetRpc]
        private void TargetResult(NetworkConnection connection, bool success, bool burned, int plus)
        {
            // Does nothing if no client code has subscribed.
            ClientResult?.Invoke(success, burned, plus);
        }
    }
}
