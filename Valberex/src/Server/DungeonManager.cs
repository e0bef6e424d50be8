/*
 * Runs the server's dungeon queue and its open copies. OnEnable points the static request hooks of
 * PlayerDungeon at this manager. Update, at most once a second after the server has started, ticks
 * every open copy, drops the closed ones and then matches waiting entries. Queue stores one entry
 * per party under an increasing id, paired with the live PlayerDungeon components, while
 * DungeonQueueRules.Match sees only the plain QueueEntry records. Each matched group leaves the
 * queue and opens a DungeonInstance on the lowest-indexed free slot; when no slot is free, the
 * remaining groups wait for a later tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Timing;
using FishNet.Managing.Server;
using UnityEngine;

namespace Valberex.Server
{
    /// <summary>
    /// Dungeon queue and copies, server only: queued parties are matched once a second and each
    /// matched group opens a copy in a free slot.
    /// </summary>
    public sealed class DungeonManager : MonoBehaviour
    {
        /// <summary>
        /// Keyed by entry id. The player list sits beside the entry so matched entries can be
        /// turned back into components and a leaving player can be found.
        /// </summary>
        private readonly Dictionary<long, (QueueEntry entry, List<PlayerDungeon> players)> _queue = new();
        private readonly List<DungeonInstance> _open = new();
        private readonly System.Random _rng = new();
        /// <summary>
        /// Pre-incremented in Queue, so the first id is 1 and key 0 is never used; RemoveFromQueue
        /// relies on 0 meaning not found.
        /// </summary>
        private long _nextEntry;
        private float _nextTick;
        private const float TickInterval = 1f;
        /// <summary>
        /// Set when matching stops for lack of a slot and cleared once a group gets a slot, so the
        /// warning is logged once per stretch of full ticks rather than every second.
        /// </summary>
        private bool _warnedFull;

        public IReadOnlyList<DungeonInstance> Open => _open;

        private void OnEnable()
        {
            PlayerDungeon.ServerQueueRequested = Queue;
            PlayerDungeon.ServerCancelRequested = Cancel;
            PlayerDungeon.ServerLeaveRequested = Leave;
            PlayerDungeon.ServerGone = Gone;
        }

        private void OnDisable()
        {
            // The hooks are cleared before the copies are closed, so no request is routed to this
            // manager while it shuts its copies down.
            PlayerDungeon.ServerQueueRequested = null;
            PlayerDungeon.ServerCancelRequested = null;
            PlayerDungeon.ServerLeaveRequested = null;
            PlayerDungeon.ServerGone = null;
            foreach (var copy in _open)
            {
                copy.Close();
            }

            _open.Clear();
        }

        private void Update()
        {
            if (InstanceFinder.ServerManager == null || !InstanceFinder.ServerManager.Started || Time.time < _nextTick)
            {
                return;
            }

            // The next tick is scheduled from now, not from the previous deadline, so a slow frame
            // delays later ticks instead of causing catch-up ticks.
            _nextTick = Time.time + TickInterval;
            foreach (var copy in _open)
            {
                copy.Tick();
            }

            // Closed copies are removed after ticking, so their slots are already free for the
            // Match call in the same tick.
            _open.RemoveAll(c => c.Closed);
            Match();
        }

        /// <summary>Leader's button only: own lockout check, whole party is queued, refused names listed.</summary>
        public void Queue(PlayerDungeon who, DungeonKind kind)
        {
            var stats = who.GetComponent<PlayerStats>();
            if (who.ServerCopy != null)
            {
                stats.ServerMessage(Loc.Fmt("Zaten bir zindandasın."));
                return;
            }

            var members = who.GetComponent<PlayerParty>().ServerMembers;
            // With more than one member, only the first entry of the member list may queue the
            // party; a solo player always queues themselves.
            if (members.Count > 1 && members[0] != who.GetComponent<PlayerParty>())
            {
                stats.ServerMessage(Loc.Fmt("Partiyi sadece lider sıraya sokabilir."));
                return;
            }

            // Members already inside a copy are quietly left out rather than blocking the party;
            // null members and those without PlayerDungeon are skipped.
            var all = members.Where(p => p != null).Select(p => p.GetComponent<PlayerDungeon>()).Where(p => p != null && p.ServerCopy == null).ToList();
            // Any remaining member with no entries left for this kind at the current UTC time
            // blocks the whole party.
            var refused = all.Where(p => p.ServerLedger.EntriesLeft(kind, DateTime.UtcNow) <= 0).Select(p => p.GetComponent<PlayerIdentity>().DisplayName).ToList();
            if (refused.Count > 0)
            {
                // A lone player gets the personal message; otherwise the refused display names are
                // joined with commas.
                stats.ServerMessage(refused.Count == 1 && all.Count == 1
                    ? Loc.Fmt("Bu dönem için giriş hakkın kalmadı.")
                    : Loc.Fmt("Giriş hakkı kalmayan: {0}", string.Join(", ", refused)));
                return;
            }

            foreach (var member in all)
            {
                // Any older entry a member belonged to is dropped first, which also clears the
                // queued state for everyone in that old entry, so a player is never in two
                // entries.
                RemoveFromQueue(member);
            }

            // The match rules receive only character id and level pairs plus the queue time, not
            // the components.
            var entryMembers = all.Select(p => (p.GetComponent<PlayerIdentity>().CharacterId, p.GetComponent<PlayerStats>().Level)).ToList();
            long entryId = ++_nextEntry;
            _queue[entryId] = (new QueueEntry(entryId, kind, entryMembers, Time.time), all);
            foreach (var member in all)
            {
                member.ServerSetQueued(kind);
                member.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("{0} için sıraya girdin.", DungeonInstance.KindName(kind)));
            }
        }

        public void Cancel(PlayerDungeon who)
        {
            if (RemoveFromQueue(who))
            {
                who.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("Zindan sırasından çıktın."));
            }
        }

        private void Leave(PlayerDungeon who)
        {
            if (who.ServerCopy is DungeonInstance copy)
            {
                // Leaving by request sends the player to town; Gone below removes them from both
                // queue and copy without that move.
                copy.Remove(who, toTown: true);
            }
        }

        private void Gone(PlayerDungeon who)
        {
            RemoveFromQueue(who);
            if (who.ServerCopy is DungeonInstance copy)
            {
                copy.Remove(who, toTown: false);
            }
        }

        private bool RemoveFromQueue(PlayerDungeon who)
        {
            // With no match, FirstOrDefault yields a default pair whose key is 0, which no entry
            // uses.
            long key = _queue.FirstOrDefault(e => e.Value.players.Contains(who)).Key;
            if (key == 0)
            {
                return false;
            }

            foreach (var member in _queue[key].players)
            {
                // Destroyed or despawned members are skipped, so ServerSetQueued is only called on
                // spawned players.
                if (member != null && member.IsSpawned)
                {
                    member.ServerSetQueued(null);
                }
            }

            _queue.Remove(key);
            return true;
        }

        /// <summary>Drops entries with departed players, matches the rest, then one copy per free slot.</summary>
        private void Match()
        {
            // An entry with any destroyed or despawned player is dropped entirely, without sending
            // queued-state changes to its remaining members.
            var dead = _queue.Where(e => e.Value.players.Any(p => p == null || !p.IsSpawned)).ToList();
            foreach (var (key, _) in dead)
            {
                _queue.Remove(key);
            }

            if (_queue.Count == 0)
            {
                return;
            }

            // Matching works on a copied list of entries. Each returned party is a list of entries
            // whose players are merged into one copy, using the kind of the first entry.
            foreach (var party in DungeonQueueRules.Match(_queue.Values.Select(e => e.entry).ToList(), Time.time))
            {
                var slot = FreeSlot();
                if (slot == null)
                {
                    if (!_warnedFull)
                    {
                        Debug.LogWarning("[Valberex] Every dungeon slot is busy; groups wait.");
                    }

                    _warnedFull = true;
                    break;
                }

                _warnedFull = false;
                var players = party.SelectMany(e => _queue[e.Id].players).ToList();
                foreach (var e in party)
                {
                    _queue.Remove(e.Id);
                }

                // Each copy gets its own seed drawn from the shared generator.
                _open.Add(new DungeonInstance(slot, party[0].Kind, players, _rng.Next()));
            }
        }

        private DungeonSlot FreeSlot()
        {
            // Slots held by an open copy are excluded and the lowest Index wins; the result is
            // null when every slot is busy.
            return DungeonSlot.All.Where(s => s != null && _open.All(c => c.Slot != s)).OrderBy(s => s.Index).FirstOrDefault();
        }
    }
}
