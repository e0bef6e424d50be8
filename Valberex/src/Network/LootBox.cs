using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Network
{
    /// <summary>
    /// A small shared bag dropped in the world. The owner and their party may
    /// loot it for the first <see cref="OwnerOnlySeconds"/>; after that any
    /// player may, until the bag is empty or its lifetime ends.
    ///
    /// Server decides what is here and what a taker receives, so two players
    /// taking the last of a stack cannot both get it.
    /// </summary>
    public sealed class LootBox : NetworkBehaviour
    {
        public const float OwnerOnlySeconds = 30f;
        public const float LifetimeSeconds = 60f;

        /// <summary>
        /// Every bag that is currently enabled.
        /// </summary>
        public static IReadOnlyList<LootBox> All => _all;

        /// <summary>
        /// Filled on every instance that enables a box, client or server.
        /// </summary>
        private static readonly List<LootBox> _all = new List<LootBox>();

        /// <summary>Remaining stacks. A box is despawned once this is empty.</summary>
        public readonly SyncList<LootSlot> _items = new SyncList<LootSlot>();

        public readonly SyncVar<string> _ownerName = new SyncVar<string>();

        public IReadOnlyList<LootSlot> Items => _items;
        public string OwnerName => _ownerName.Value;

        private List<ItemStack> _pending;
        private long _ownerCharacterId;
        private string _pendingOwnerName = "";
        private float _spawnTime;

        /// <summary>Server only. Empty drops create no object at all.</summary>
        public static void ServerSpawn(Vector3 position, List<ItemStack> items, PlayerIdentity owner)
        {
            if (items == null || items.Count == 0) return;

            var box = Object.Instantiate(ItemCatalog.Instance.LootBoxPrefab,
                position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var lootBox = box.GetComponent<LootBox>();
            // Held until OnStartServer fills the network list: that callback
            // only runs once the box is actually spawned.
            lootBox._pending = items;
            // Without an owner the id is 0, and ServerCanLoot then lets anyone loot at once.
            lootBox._ownerCharacterId = owner != null ? owner.CharacterId : 0;
            lootBox._pendingOwnerName = owner != null ? owner.DisplayName : "";
            InstanceFinder.ServerManager.Spawn(box);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _spawnTime = Time.time;
            _ownerName.Value = _pendingOwnerName;
            if (_pending == null) return;

            foreach (var item in _pending)
                _items.Add(new LootSlot { ItemId = item.ItemId, Count = item.Count, Plus = item.Plus });
            _pending = null;
        }

        private void OnEnable() => _all.Add(this);
        private void OnDisable() => _all.Remove(this);

        private void Update()
        {
            if (!IsServerInitialized) return;
            // A box is removed once empty or after 60 s, whichever comes first. The 30 s owner
            // window is part of that lifetime.
            if (_items.Count == 0 || Time.time - _spawnTime > LifetimeSeconds)
                Despawn();
        }

        /// <summary>
        /// Server only. Owner and party only inside the grace period; after it,
        /// anyone. This is a rule, not a UI hint, so a modified client cannot
        /// loot another party's kill while the owner only is legal.
        /// </summary>
        public bool ServerCanLoot(PlayerIdentity who)
        {
            if (_ownerCharacterId == 0 || who.CharacterId == _ownerCharacterId) return true;
            if (Time.time - _spawnTime > OwnerOnlySeconds) return true;

            // Party members can loot only while the owner is online. If the owner has logged off,
            // only the owner may loot until the window ends.
            var owner = PlayerIdentity.ServerPlayers.FirstOrDefault(p => p.CharacterId == _ownerCharacterId);
            return owner != null && PlayerParty.ServerSameParty(
                owner.GetComponent<PlayerParty>(), who.GetComponent<PlayerParty>());
        }

        public ItemStack ServerGet(int index)
        {
            if (index < 0 || index >= _items.Count) return ItemStack.Empty;
            // Returns a new stack built from the slot; an out-of-range index gives Empty.
            return new ItemStack(_items[index].ItemId, _items[index].Count, _items[index].Plus);
        }

        /// <summary>Server only. Leaves whatever did not fit.</summary>
        public void ServerSetRemaining(int index, int remaining)
        {
            if (index < 0 || index >= _items.Count) return;

            if (remaining <= 0)
            {
                // Removing a slot shifts the later indices down by one.
                _items.RemoveAt(index);
                return;
            }

            // The whole slot is replaced so the SyncList records a change to send.
            _items[index] = new LootSlot
            {
                ItemId = _items[index].ItemId,
                Count = remaining,
                Plus = _items[index].Plus,
            };
        }
    }
}
