/*
 * Runs one live dungeon on the server from creation to teardown. The constructor derives the
 * theme, level, layout and navmesh-only geometry from the seed and the party. It then spawns
 * monsters in every room except the entrance and admits each member. Monster deaths come back
 * through OnMonsterDied, which keeps per-room alive counts, broadcasts the rooms-cleared count and
 * opens the chests when the boss room empties. The owner must call Tick regularly. Tick despawns
 * corpses and closes the dungeon on timeout, one minute after completion, or after it has stood
 * empty too long. Close sends members to town, despawns monsters, destroys the geometry and runs
 * only once.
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

namespace Valberex.Server
{
    /// <summary>
    /// Bir zindanın çalışan örneği: building + canavarlar + odalar + sandıklar + süre.
    /// </summary>
    public sealed class DungeonInstance
    {
        public DungeonSlot Slot { get; }
        public DungeonKind Kind { get; }
        public DungeonTheme Theme { get; }
        public int Level { get; }
        public bool Closed { get; private set; }
        /// <summary>
        /// Recomputed on each read from the entrance room's center in this slot.
        /// </summary>
        public Vector3 Entrance => DungeonGeometry.RoomCenter(Slot, _layout.Rooms[_layout.Entrance]);
        public IReadOnlyList<PlayerDungeon> Members => _members;

        private readonly List<PlayerDungeon> _members = new();
        /// <summary>
        /// Members whose ledger entry was consumed on admission; only they get a boss chest.
        /// </summary>
        private readonly HashSet<PlayerDungeon> _withChest = new();
        private readonly DungeonLayout _layout;
        private readonly DungeonKit _kit;
        private readonly DungeonGeometry.Built _built;
        /// <summary>
        /// A room counts as cleared at 0, so the entrance and any room that never got monsters
        /// count as cleared from the start.
        /// </summary>
        private readonly int[] _aliveInRoom;                           // Oda başına canlı canavar
        private readonly Dictionary<MonsterBrain, int> _roomOf = new();
        /// <summary>
        /// Each entry pairs the object with the time at which it gets despawned.
        /// </summary>
        private readonly List<(NetworkObject, float)> _corpses = new();  // Ölü canavarlar (temizlik)
        private readonly System.Random _rng;
        private readonly int _seed;
        private readonly float _endsAt;
        /// <summary>
        /// Both fields use -1 as "not set". _doneAt is set when the chests open.
        /// </summary>
        private float _emptySince = -1f;
        private float _doneAt = -1f;

        private const float DoneCloseSeconds = 60f;
        private const float CorpseSeconds = 5f;

        public DungeonInstance(DungeonSlot slot, DungeonKind kind,
                               IReadOnlyList<PlayerDungeon> members, int seed)
        {
            Slot = slot;
            Kind = kind;
            _seed = seed;
            // One seeded Random drives the theme roll, monster picks and placement, entry jitter
            // and chest rolls, so the order of these calls decides each outcome.
            _rng = new System.Random(seed);
            Theme = DungeonRules.RollTheme(_rng);
            // The level comes from the party's levels before anyone is admitted.
            Level = DungeonRules.Level(members.Select(m => m.GetComponent<PlayerStats>().Level).ToList(), kind);
            _layout = DungeonLayout.Generate(seed, kind);
            _kit = DungeonKit.Load(Theme);
            // Built with a navmesh but no visuals; SpawnMonsters relies on that navmesh when it
            // samples positions.
            _built = DungeonGeometry.Build(slot, _layout, _kit, seed, visuals: false, navMesh: true);
            _aliveInRoom = new int[_layout.Rooms.Count];
            _endsAt = Time.time + DungeonRules.TimeLimit(kind);

            // Monsters are scaled by the party size at creation, and they spawn before any member
            // is admitted.
            SpawnMonsters(members.Count);
            foreach (PlayerDungeon member in members) Admit(member);
        }

        private void Admit(PlayerDungeon member)
        {
            _members.Add(member);
            // Links the member back to this instance; Remove clears both links.
            member.ServerCopy = this;
            member.ServerEntrance = Entrance;
            member.ServerSetQueued(null);

            PlayerStats stats = member.GetComponent<PlayerStats>();

            // A failed TryUse still admits the player, only without chest rights.
            if (member.ServerLedger.TryUse(Kind, System.DateTime.UtcNow))
                _withChest.Add(member);
            else
                stats.ServerMessage(Loc.Fmt("Bu dönem için giriş hakkın kalmadı: girebilirsin ama boss sandığı açılmaz."));
            member.ServerPublishLedger();

            member.ServerSetRoomsCleared(RoomsCleared());

            // Sent only while the owner connection is valid; it carries the seed and the seconds
            // remaining.
            if (member.Owner.IsValid) member.TargetEnter(member.Owner, _seed, (int)Kind, (int)Theme,
                                                         Slot.Index, Level, _endsAt - Time.time,
                                                         _layout.Rooms.Count);

            // Lands within ±1 unit of the entrance center on x and z.
            member.GetComponent<PlayerTravel>().ServerTeleport(Entrance + new Vector3(
                (float)_rng.NextDouble() * 2f - 1f, 0f, (float)_rng.NextDouble() * 2f - 1f));

            stats.ServerMessage(Loc.Fmt("{0} · {1} · Lv {2}", KindName(Kind),
                _kit != null ? _kit.DisplayName : Theme.ToString(), Level));
        }

        /// <summary>Tür adı — yerelleştirilmiş.</summary>
        public static string KindName(DungeonKind kind)
            => kind == DungeonKind.Weekly ? Loc.Fmt("Haftalık zindan")
             : kind == DungeonKind.Monthly ? Loc.Fmt("Aylık zindan")
             : Loc.Fmt("Günlük zindan");

        private void SpawnMonsters(int partySize)
        {
            // Without a kit or monsters, every room reads as cleared and no death ever opens the
            // chests. The dungeon then ends only by time or emptiness.
            if (_kit == null || _kit.Monsters.Length == 0) return;
            float hpScale = DungeonRules.HealthScale(partySize, Theme);
            float atkScale = DungeonRules.DamageScale(partySize, Theme);

            for (int r = 0; r < _layout.Rooms.Count; r++)
            {
                if (r == _layout.Entrance) continue;

                Vector3 center = DungeonGeometry.RoomCenter(Slot, _layout.Rooms[r]);
                // When the kit has a boss, the boss room holds only the boss at Level+2. Otherwise
                // the room is filled like any other.
                if (r == _layout.Boss && _kit.Boss != null)
                {
                    Spawn(_kit.Boss, center, r, Level + 2, hpScale, atkScale);
                    continue;
                }
                // A mini-boss room gets one mini boss at Level+1 with 3× health and 1.3× damage,
                // plus 2 regular monsters. Other rooms get 4 to 6, since the upper bound of Next
                // is exclusive.
                bool isMini = _layout.MiniBossRooms.Contains(r) && _kit.MiniBosses.Length > 0;
                if (isMini)
                    Spawn(_kit.MiniBosses[_rng.Next(_kit.MiniBosses.Length)],
                          center, r, Level + 1, hpScale * 3f, atkScale * 1.3f);
                int count = isMini ? 2 : _rng.Next(4, 7);
                for (int i = 0; i < count; i++)
                {
                    float ang = (float)(_rng.NextDouble() * Math.PI * 2d);
                    // Placed on a ring 2 to 4.5 units from the room center.
                    Vector3 at = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) *
                                 (2f + (float)_rng.NextDouble() * 2.5f);
                    Spawn(_kit.Monsters[_rng.Next(_kit.Monsters.Length)],
                          at, r, Level, hpScale, atkScale);
                }
            }
        }

        private void Spawn(NetworkObject prefab, Vector3 at, int room, int level,
                           float healthScale, float damageScale)
        {
            // NavMesh üstünde güvenli bir noktaya oturt.
            if (NavMesh.SamplePosition(at, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                at = hit.position;

            // Random yaw in whole degrees from 0 to 359.
            NetworkObject obj = UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.Euler(0f, _rng.Next(360), 0f));
            var monster = obj.GetComponent<MonsterBrain>();
            // Prepared with its level, its scales and the death callback before the network spawn.
            monster.ServerPrepare(level, healthScale, damageScale, OnMonsterDied);
            InstanceFinder.ServerManager.Spawn(obj);
            _roomOf[monster] = room;
            _aliveInRoom[room]++;
        }

        private int RoomsCleared() => _aliveInRoom.Count(n => n == 0);

        private void OnMonsterDied(MonsterBrain monster)
        {
            // The corpse is queued even for a monster this instance did not register.
            _corpses.Add((monster.NetworkObject, Time.time + CorpseSeconds));
            if (!_roomOf.TryGetValue(monster, out int room)) return;
            _aliveInRoom[room]--;

            int rooms = RoomsCleared();
            foreach (var member in _members) member.ServerSetRoomsCleared(rooms);

            // The boss room holds only the boss when the kit has one, so its death opens the
            // chests; without one, the last of the room's pack opens them.
            if (room == _layout.Boss && _aliveInRoom[room] == 0) OpenChests(monster.transform.position);
        }

        /// <summary>Boss öldü: sandık hakkı olan her üye kendi ödülünü alır.</summary>
        private void OpenChests(Vector3 at)
        {
            // Each entitled member gets a roll using their pity count for this kind. The chest is
            // recorded with whether it gave gear, and the gold is added. A loot box tied to the
            // member spawns within ±1.5 units of where the last monster died.
            foreach (PlayerDungeon member in _members.ToList())
            {
                PlayerStats stats = member.GetComponent<PlayerStats>();
                if (!_withChest.Contains(member))
                {
                    stats.ServerMessage(Loc.Fmt("Zindan tamamlandı! (Giriş hakkın olmadığı için sandık yok.)"));
                    continue;
                }
                PlayerIdentity id = member.GetComponent<PlayerIdentity>();
                var result = DungeonRewards.Roll(Kind, Theme, member.ServerLedger.Pity(Kind),
                    id.Class, stats.Level, _rng);
                member.ServerLedger.RecordChest(Kind, result.GotGear);
                member.ServerPublishLedger();
                stats.ServerAddGold(result.Gold);
                LootBox.ServerSpawn(at + new Vector3((float)_rng.NextDouble() * 3f - 1.5f, 0f,
                                                     (float)_rng.NextDouble() * 3f - 1.5f),
                                    result.Items, id);
                stats.ServerMessage(Loc.Fmt("Zindan tamamlandı! Boss sandığın açıldı (+{0} altın). 1 dakika sonra kasabaya döneceksin.", result.Gold));
            }
            // 1 dakika daha kalıp toplayabilirsin — sonra otomatik kapanır.
            _doneAt = Time.time;
        }

        /// <summary>
        /// Does nothing for non-members. Otherwise it always clears the links and the rooms count.
        /// Only with toTown does it notify the client, revive a dead player to full and teleport
        /// them to their nation's town spawn, or the origin.
        /// </summary>
        public void Remove(PlayerDungeon member, bool toTown)
        {
            if (!_members.Remove(member)) return;
            member.ServerCopy = null;
            member.ServerEntrance = null;
            member.ServerSetRoomsCleared(0);

            if (!toTown || member == null || !member.IsSpawned) return;
            if (member.Owner.IsValid) member.TargetLeft(member.Owner);

            Zone home = Zone.Find(Zone.TownId);
            Vector3 spawn = home != null ? home.RespawnFor(member.GetComponent<PlayerIdentity>().Nation)
                                         : Vector3.zero;
            if (!member.GetComponent<Health>().IsAlive)
                member.GetComponent<Health>().ServerRestoreFull();
            member.GetComponent<PlayerTravel>().ServerTeleport(spawn);
        }

        public void Tick()
        {
            if (Closed) return;

            // Walks backwards so RemoveAt does not skip entries.
            for (int i = _corpses.Count - 1; i >= 0; i--)
            {
                if (Time.time < _corpses[i].Item2) continue;
                if (_corpses[i].Item1 != null && _corpses[i].Item1.IsSpawned)
                    InstanceFinder.ServerManager.Despawn(_corpses[i].Item1);
                _corpses.RemoveAt(i);
            }

            // Destroyed members are dropped here without going through Remove.
            _members.RemoveAll(m => m == null);

            if (_members.Count > 0) _emptySince = -1f;
            else if (_emptySince < 0f) _emptySince = Time.time;

            // Checks run in order: timeout first, with a message to each member, then one minute
            // after completion, then the empty timeout.
            if (Time.time >= _endsAt)
            {
                foreach (PlayerDungeon m in _members)
                    m.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("Zindanın süresi doldu."));
                Close();
            }
            else if (_doneAt > 0f && Time.time - _doneAt >= DoneCloseSeconds)
            {
                Close();
            }
            else if (_emptySince > 0f && Time.time - _emptySince >= DungeonRules.EmptyCloseSeconds)
            {
                Close();
            }
        }

        /// <summary>
        /// Monsters stay in _roomOf after death, so this loop also despawns any corpses still
        /// spawned.
        /// </summary>
        public void Close()
        {
            if (Closed) return;
            Closed = true;
            foreach (PlayerDungeon m in _members.ToList()) Remove(m, toTown: true);

            foreach (MonsterBrain monster in _roomOf.Keys)
                if (monster != null && monster.IsSpawned)
                    InstanceFinder.ServerManager.Despawn(monster.NetworkObject);
            _roomOf.Clear();

            // Geometry is destroyed last, after players and monsters are gone.
            _built.Destroy();
        }
    }
}
