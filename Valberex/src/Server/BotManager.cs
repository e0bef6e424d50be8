/*
 * Keeps server bots in step with the human players on a timed poll. Update does nothing until Init
 * has supplied a spawner and the server has started. After that it waits StartDelay, then calls
 * Balance every CheckInterval. Balance prunes bots, adds two escorts per human outside zone 7, and
 * adds war bots while humans are in the war zone, all under one cap. Every bot goes through Spawn,
 * which builds randomized CharacterData, spawns the player prefab over the network and registers a
 * BotBrain in _bots. Arena bots are created only on request and are ignored by the cap and by the
 * war cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Object;
using UnityEngine;
using UnityEngine.AI;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Services;
using Valberex.Shared;

namespace Valberex.Server
{
    /// <summary>
    /// Sunucu tarafındaki bot idaresi. Her aktif oyuncunun yanında iki korumacı,
    /// Savaş'ta oyuncu varken de savaş botları üretir.
    /// </summary>
    public sealed class BotManager : MonoBehaviour
    {
        /// <summary>
        /// StartDelay counts from the first frame the server is ready, and CheckInterval is the gap
        /// between Balance passes.
        /// </summary>
        private const float StartDelay = 8f, CheckInterval = 3f;

        // Savaş'ta oyuncu kalmayınca savaş botları 60 sn sonra dağılır.
        private const float WarLinger = 60f;

        private CharacterSpawner _spawner;
        private readonly List<BotBrain> _bots = new();
        private readonly System.Random _rng = new();
        private int _nextId;
        /// <summary>
        /// -1 means not yet scheduled. For example, if the server becomes ready at t=2, the first
        /// Balance runs at t=10 and then every 3 s.
        /// </summary>
        private float _nextCheck = -1f;
        /// <summary>
        /// Stays -1 while any human is in war.
        /// </summary>
        private float _warEmptySince = -1f;   // Savaş boş kaldığı an (linger sayacı)

        public void Init(CharacterSpawner spawner) => _spawner = spawner;

        private void Update()
        {
            if (_spawner == null || InstanceFinder.ServerManager == null ||
                !InstanceFinder.ServerManager.Started)
                return;

            if (_nextCheck < 0) _nextCheck = Time.time + StartDelay;
            if (Time.time < _nextCheck) return;

            _nextCheck = Time.time + CheckInterval;
            Balance();
        }

        /// <summary>Korunan oyuncu sayısına göre botları eşle; artık gerek kalmayanları kaldır.</summary>
        private void Balance()
        {
            // Drops bots whose objects Unity has destroyed, so later counts and Anchor checks see
            // only live bots.
            _bots.RemoveAll(b => b == null);
            // A cap of 0 turns bots off: it dismisses every escort below and every non-arena war
            // bot right away, with no linger.
            int cap = Mathf.Clamp(ServerConfig.Instance.BotCount, 0, BotRules.MaxCount);

            List<PlayerIdentity> humans = PlayerIdentity.ServerPlayers
                .Where(p => p != null && !p.IsBot).ToList();

            // Koruduğu oyuncu gitmiş korumacılar (ya da botlar kapalıysa hepsi) dağılır.
            foreach (BotBrain b in _bots.Where(b => !b.WarBot && (b.Anchor == null || cap == 0)).ToList())
                Remove(b);

            // Linger example: the last human leaves war at t=100, and the next pass records about
            // t=100. The war bots are removed on the first pass at or after t=160.
            int inWar = humans.Count(InWar);
            if (inWar > 0) _warEmptySince = -1f;
            else if (_warEmptySince < 0f) _warEmptySince = Time.time;

            if (cap <= 0 || (inWar <= 0 && Time.time - _warEmptySince >= WarLinger))
            {
                foreach (BotBrain b in _bots.Where(b => b.WarBot && !b.ArenaBot).ToList())
                    Remove(b);
            }

            // Bölge 7 dışındaki her oyuncuya iki korumacı eklenir.
            foreach (PlayerIdentity human in humans.Where(h => Zone.At(h.transform.position)?.Id != 7))
            {
                // Escorts are matched to their human by Anchor reference.
                int have = _bots.Count(b => b.Anchor == human);
                // Escorts and war bots share one cap, and escorts are filled first in human order.
                // With a cap of 5 and three humans outside zone 7, the first two humans get 2
                // escorts each, the third gets 1, and no war bots are added.
                while (have < BotRules.EscortsPerPlayer && _bots.Count(b => !b.ArenaBot) < cap)
                {
                    // Passing the running count as the index lets EscortLevel treat the first and
                    // second escort differently.
                    SpawnEscort(human, have);
                    have++;
                }
            }

            // Savaş'taki oyuncular varken en fazla 6 savaş botu.
            if (inWar > 0)
            {
                var fighters = humans.Where(InWar).ToList();
                int warBots = _bots.Count(b => b.WarBot && !b.ArenaBot);
                // Each war bot takes its level from a randomly chosen fighter. Because warBots
                // counts existing bots, the nation alternation continues from where it left off.
                while (warBots < BotRules.WarBots && _bots.Count(b => !b.ArenaBot) < cap)
                {
                    SpawnWarBot(
                        fighters[_rng.Next(fighters.Count)],
                        warBots);
                    warBots++;
                }
            }
        }

        private static bool InWar(PlayerIdentity player)
        {
            Zone zone = Zone.At(player.transform.position);
            return zone != null && zone.Id == Zone.WarId;
        }

        /// <summary>Korunan oyuncunun yanına, 40-120 birim uzağa rastgele bir yerde doğuyor.</summary>
        private void SpawnEscort(PlayerIdentity human, int index)
        {
            // Normalizing the random point keeps only its direction, so the distance comes from
            // Range alone.
            Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized *
                          UnityEngine.Random.Range(BotRules.EscortAreaMin, BotRules.EscortAreaMax);
            Vector3 target = human.transform.position + new Vector3(offset.x, 0f, offset.y);
            // Snaps to the NavMesh within 30 units and falls back to the human's own spot. For a
            // human in war, the result is then replaced by the zone spawn point, or the origin if
            // none exists.
            target = NavMesh.SamplePosition(target, out NavMeshHit hit, 30f, NavMesh.AllAreas)
                ? hit.position
                : human.transform.position;

            // Savaş'taki oyuncunun korumacısı bölgenin doğma noktasında doğar.
            if (InWar(human))
                target = ZoneSpawnPoint.Current != null ? ZoneSpawnPoint.Current.transform.position : Vector3.zero;

            int playerLevel = human.GetComponent<PlayerStats>().Level;
            int botLevel = BotRules.EscortLevel(playerLevel, index);
            Spawn(human.Nation, botLevel, target, anchor: human, war: false);
        }

        /// <summary>
        /// Savaş'taki bir oyuncunun seviyesine göre savaş botu; ulusunun Savaş doğma noktasında doğar.
        /// </summary>
        private void SpawnWarBot(PlayerIdentity fighter, int index)
        {
            // If there is no war zone, nothing spawns, but the caller still counts the attempt, so
            // its loop ends.
            Zone war = Zone.Find(Zone.WarId);
            if (war == null) return;

            // Savaş botları iki ulus arasında sırayla dağıtılır.
            Nation nation = index % 2 == 0 ? Nation.AllianceA : Nation.AllianceB;
            // Even indices go to AllianceA and odd ones to AllianceB. The random 0 or 1 mimics an
            // escort index.
            int level = BotRules.EscortLevel(
                fighter.GetComponent<PlayerStats>().Level, _rng.Next(2));
            Spawn(nation, level, war.RespawnFor(nation), anchor: null, war: true);
        }

        /// <summary>PvP Arena'da test botu: verilen seviye ve konumda doğar.</summary>
        public BotBrain SpawnArenaBot(Nation nation, int level, Vector3 at)
            => Spawn(nation, level, at, anchor: null, war: true, arena: true);

        public void RemoveBot(BotBrain bot) => Remove(bot);

        private BotBrain Spawn(Nation nation, int level, Vector3 at,
                               PlayerIdentity anchor, bool war, bool arena = false)
        {
            // Draws 1 to 4 and casts it to a class value.
            var characterClass = (CharacterClass)(_rng.Next(4) + 1);

            // Ids count down from -1, one per bot ever spawned. PickName receives the display
            // names of the bots currently tracked.
            CharacterData data = new()
            {
                Id = -(++_nextId),
                Name = BotRules.PickName(
                    _bots.Select(b => b.GetComponent<PlayerIdentity>().DisplayName).ToHashSet(),
                    _rng),
                Class = characterClass,
                Nation = nation,
                Appearance = _rng.Next(Appearance.Count),
                Level = level,
                X = at.x, Y = at.y, Z = at.z,
                Items = Gear(characterClass, level, _rng),
            };

            // The object is prepared with its character data before the network spawn, and its
            // BotBrain is added after it.
            NetworkObject npc = Instantiate(_spawner.PlayerPrefab, at, Quaternion.identity);
            CharacterSpawner.Prepare(npc, data);
            InstanceFinder.ServerManager.Spawn(npc);

            var brain = npc.gameObject.AddComponent<BotBrain>();
            brain.Anchor = anchor;
            brain.WarBot = war;
            brain.ArenaBot = arena;
            _bots.Add(brain);
            return brain;
        }

        /// <summary>
        /// Also accepts a destroyed or already-despawned bot: it only drops the list entry.
        /// </summary>
        private void Remove(BotBrain bot)
        {
            _bots.Remove(bot);
            if (bot != null && bot.TryGetComponent(out NetworkObject obj) && obj.IsSpawned)
                InstanceFinder.ServerManager.Despawn(obj);
        }

        /// <summary>Kuşanılabilir eşyalardan rastgele, sınıf uyumlu ve seviyeye uygun parçalar.</summary>
        private static List<ItemSlotDto> Gear(CharacterClass characterClass, int level, System.Random rng)
        {
            // For each equip slot, picks at random among up to three items of that slot's kind
            // that the class can equip at this level, preferring the highest required level. Slots
            // with no option stay empty.
            var slots = new List<ItemSlotDto>();
            bool shield = false;
            foreach (int slot in Inventory.EquipSlots)
            {
                ItemKind kind = Inventory.EquipKindFor(slot);
                if (kind == ItemKind.Shield && shield) continue;
                var options = ItemCatalog.Instance.Items
                    .Where(i => i != null && i.Kind == kind && i.CanEquip(characterClass, level))
                    .OrderByDescending(i => i.RequiredLevel).Take(3).ToList();
                if (options.Count == 0) continue;
                var pick = options[rng.Next(options.Count)];
                // The last weapon picked decides whether later shield slots are skipped. This only
                // affects shield slots visited after that weapon slot.
                if (kind == ItemKind.Weapon) shield = pick.TwoHanded;
                slots.Add(new ItemSlotDto { Slot = slot, ItemId = pick.Id, Count = 1 });
            }
            return slots;
        }
    }
}
