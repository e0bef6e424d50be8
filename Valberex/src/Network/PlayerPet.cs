/*
 * While summoned, the server checks once per CollectInterval for the closest loot box within
 * CollectRange that this player may loot and that holds a wanted item with bag room, loots it into
 * the inventory through ServerPetLoot using Wanted as the filter, and then tells observing clients
 * the box position. ServerToggle flips the synced summoned flag and records the item id. Update
 * dismisses the pet when that item is no longer in the bag. The loot filter lives in the static
 * ClientFilter on the owner's client and reaches the server packed into a byte.
 */
using System;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Network
{
    /// <summary>
    /// Eşyaya bağlı peri. Çağrılınca sunucuda saniyede bir menzildeki en yakın,
    /// yağmalanabilir ganimeti çantana doldurur. Eşya çantadan çıkınca gider.
    /// </summary>
    [RequireComponent(typeof(PlayerInventory), typeof(PlayerIdentity), typeof(PlayerStats))]
    public sealed class PlayerPet : NetworkBehaviour
    {
        public const float CollectRange = 15f;
        private const float CollectInterval = 1f;

        /// <summary>
        /// Raised on every observing client after a pet loot, with the position the box had when it
        /// was picked.
        /// </summary>
        public static event Action<PlayerPet, Vector3> ClientFetched;

        private PlayerInventory _inventory;
        private PlayerIdentity _identity;
        private PlayerStats _stats;
        private Health _health;

        private readonly SyncVar<bool> _summoned = new SyncVar<bool>(false);
        private int _itemId;
        private float _nextCollect;

        public bool Summoned => _summoned.Value;

        /// <summary>
        /// Static, so the chosen filter survives respawns of the local player's pet.
        /// </summary>
        private static LootFilter _clientFilter = LootFilter.All;
        /// <summary>
        /// Set only on the owning client's instance; remains null until that instance starts.
        /// </summary>
        private static PlayerPet _local;
        /// <summary>Server: what this pet picks up, as its owner last set it.</summary>
        private LootFilter _filter = LootFilter.All;

        /// <summary>What the local player's pet picks up; setting it tells the server.</summary>
        public static LootFilter ClientFilter
        {
            get => _clientFilter;
            set
            {
                _clientFilter = value;
                // Sent only once the owned pet is spawned; a value set earlier is delivered later
                // by OnStartClient.
                if (_local != null && _local.IsSpawned) _local.ServerSetFilter(value.Pack());
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!IsOwner) return;
            _local = this;
            // Pushes the filter the client already holds, so the server copy matches from spawn
            // on.
            ServerSetFilter(_clientFilter.Pack());
        }

        [ServerRpc]
        private void ServerSetFilter(byte packed)
        {
            if (!PlayerGuard.Allow(this)) return;
            _filter = LootFilter.Unpack(packed);
        }

        /// <summary>
        /// Items the catalog does not know are never wanted, whatever the filter is.
        /// </summary>
        private bool Wanted(LootSlot slot)
        {
            var item = ItemCatalog.Instance.Get(slot.ItemId);
            return item != null && _filter.Allows(item.Kind, (int)item.Rarity);
        }

        public override void Awake()
        {
            base.Awake();
            _inventory = GetComponent<PlayerInventory>();
            _identity = GetComponent<PlayerIdentity>();
            _stats = GetComponent<PlayerStats>();
            _health = GetComponent<Health>();
        }

        /// <summary>Sunucuda çağrılır.</summary>
        public void ServerToggle(int itemId)
        {
            // The id passed in replaces the stored one even when this call dismisses the pet.
            _itemId = itemId;
            _summoned.Value = !_summoned.Value;
            _stats.ServerMessage(_summoned.Value
                ? "Peri çağrıldı: yakındaki ganimetleri toplayacak."
                : "Peri gönderildi.");
        }

        private void Update()
        {
            if (!IsServerInitialized || !_summoned.Value) return;
            // This throttles the work. At Time.time 10.2 the next pass is at 11.2, no matter how
            // many frames run in between.
            if (Time.time < _nextCollect) return;
            _nextCollect = Time.time + CollectInterval;

            // The bag check comes before the alive check, so the pet is dismissed even while its
            // owner is dead.
            if (_inventory.ServerFindInBag(_itemId) < 0)
            {
                // Eşya artık çantada değilse peri gider.
                _summoned.Value = false;
                _stats.ServerMessage("Peri gitti.");
                return;
            }
            // A dead owner keeps the pet summoned, but it collects nothing.
            if (!_health.IsAlive) return;

            var box = NearestBox();
            if (box == null) return;

            // The position is read before looting, and that value is what observers receive.
            var at = box.transform.position;
            _inventory.ServerPetLoot(box, Wanted);
            ObserversFetched(at);
        }

        private LootBox NearestBox()
        {
            LootBox best = null;
            // Starting at CollectRange drops boxes farther than 15. Because equal distances pass
            // the check, a later box at the same distance replaces an earlier one. With boxes at
            // 12 and 8, the one at 8 is kept.
            float bestDistance = CollectRange;
            foreach (var b in LootBox.All)
            {
                if (b == null || !b.IsSpawned || b.Items.Count == 0) continue;
                if (!b.ServerCanLoot(_identity)) continue;
                float d = Vector3.Distance(b.transform.position,
                    transform.position);
                // HasRoomFor is checked after distance, so only boxes that could win are scanned
                // for bag room.
                if (d > bestDistance || !HasRoomFor(b)) continue;
                best = b;
                bestDistance = d;
            }
            return best;
        }

        private bool HasRoomFor(LootBox box)
        {
            // Space for one unit of any wanted item in the box is enough to target it.
            foreach (var slot in box.Items)
                if (Wanted(slot) && _inventory.ServerCanAdd(slot.ItemId, 1)) return true;
            return false;
        }

        [ObserversRpc]
        private void ObserversFetched(Vector3 at) => ClientFetched?.Invoke(this, at);
    }
}
