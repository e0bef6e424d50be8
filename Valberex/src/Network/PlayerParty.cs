using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Server;

namespace Valberex.Network
{
    /// <summary>
    /// The online party. Party state is server-only and in-session — it resets on server restart.
    /// Only players of the same nation can be invited.
    /// </summary>
    [RequireComponent(typeof(PlayerIdentity), typeof(PlayerStats))]
    public sealed class PlayerParty : NetworkBehaviour
    {
        /// <summary>
        /// An invite is answerable for 20 seconds; ServerRespond compares against the stored expiry
        /// time.
        /// </summary>
        public const float InviteSeconds = 20f;
        /// How far a shared effect reaches party members.
        public const float ShareRange = 40f;

        /// Party membership is SERVER-only state (`_partyOf`). A CLIENT only learns its own
        /// party over the SERVER→owner `TargetRpc` snapshot, as FishNet object ids.
        readonly List<int> _clientMembers = new List<int>();

        /// The member objects' FishNet ids (empty when alone) — for the party panel.
        public IReadOnlyList<int> ClientMemberIds => _clientMembers;

        /// The client's leader object id (`-1` when alone).
        public int ClientLeaderId { get; private set; } = -1;

        public static event Action<string> ClientInvited; // "X wants you in their party"

        /// The client's own party snapshot changed — the party panel redraws on it.
        public event Action ClientChanged;

        // Server registry: one roster instance per party (a solo player is not in it).
        static readonly Dictionary<PlayerParty, PartyRoster<PlayerParty>> _partyOf
            = new Dictionary<PlayerParty, PartyRoster<PlayerParty>>();

        PlayerIdentity _identity;
        PlayerStats _stats;
        PlayerParty _pendingInviter;
        float _inviteExpires;

        public PlayerIdentity Identity => _identity;
        public PlayerStats Stats => _stats;

        public override void Awake()
        {
            base.Awake();
            _identity = GetComponent<PlayerIdentity>();
            _stats = GetComponent<PlayerStats>();
        }

        /// Server: the members of this character's party, or only itself when alone.
        public IReadOnlyList<PlayerParty> ServerMembers
            => _partyOf.TryGetValue(this, out PartyRoster<PlayerParty> roster) ? roster.Members : new[] { this };

        /// Server: whether both characters are the same one or in the same party.
        public static bool ServerSameParty(PlayerParty a, PlayerParty b)
            => a != null && b != null
                && (a == b || (_partyOf.TryGetValue(a, out PartyRoster<PlayerParty> roster) && roster.Contains(b)));

        /// Every living member within `ShareRange` (horizontal); the caller adds a nation test.
        public IEnumerable<PlayerParty> ServerMembersNear(Vector3 point)
            => ServerMembers.Where(m => m != null && m.GetComponent<Health>().IsAlive
                && Geometry.HorizontalDistance(m.transform.position, point) <= ShareRange);

        [ServerRpc]
        public void ServerInvite(NetworkObject targetObject)
        {
            // Every client-called RPC here is first filtered through PlayerGuard.
            if (!PlayerGuard.Allow(this)) return;
            PlayerParty target = targetObject != null ? targetObject.GetComponent<PlayerParty>() : null;
            if (target == null || target == this) return;
            if (target._identity.Nation != _identity.Nation)
            {
                _stats.ServerMessage("Sadece kendi alliance'ından oyuncuları davet edebilirsin.");
                return;
            }
            // A party member may invite only as leader of a non-full roster; a solo player may
            // always invite and becomes leader on acceptance.
            if (_partyOf.TryGetValue(this, out PartyRoster<PlayerParty> mine))
            {
                if (mine.Leader != this || mine.IsFull)
                { _stats.ServerMessage(mine.IsFull ? "Parti dolu." : "Sadece parti lideri davet edebilir."); return; }
            }
            if (_partyOf.ContainsKey(target))
            { _stats.ServerMessage(target._identity.DisplayName + " zaten bir partide."); return; }
            // Only one pending invite is kept per target; a newer invite replaces the older one.
            target._pendingInviter = this;
            target._inviteExpires = Time.time + InviteSeconds;
            target.TargetInvited(target.Owner, _identity.DisplayName);
            _stats.ServerMessage(target._identity.DisplayName + " partiye davet edildi.");
        }

        [ServerRpc]
        public void ServerRespond(bool accept)
        {
            if (!PlayerGuard.Allow(this)) return;
            // The pending invite is cleared before any check, so each invite can be answered at
            // most once, even when it is stale or refused.
            PlayerParty inviter = _pendingInviter;
            _pendingInviter = null;
            // The inviter must still be spawned, the invite unexpired and the responder still
            // solo.
            if (inviter == null || !inviter.IsSpawned || Time.time > _inviteExpires || _partyOf.ContainsKey(this)) return;
            if (!accept) { inviter._stats.ServerMessage(_identity.DisplayName + " davetini reddetti."); return; }
            // The roster is created lazily on first acceptance, with the inviter as leader, so a
            // solo player is never in the registry.
            if (!_partyOf.TryGetValue(inviter, out PartyRoster<PlayerParty> roster))
            { roster = new PartyRoster<PlayerParty>(inviter); _partyOf[inviter] = roster; }
            // The inviter may have joined another party or lost leadership since inviting, or the
            // roster may have filled.
            if (roster.Leader != inviter || !roster.TryAdd(this))
            { _stats.ServerMessage("Partiye katılınamadı."); return; }
            // Each member maps to the same shared roster instance, so membership checks need only
            // one lookup.
            _partyOf[this] = roster;
            foreach (PlayerParty member in roster.Members)
                member._stats.ServerMessage(_identity.DisplayName + " partiye katıldı.");
            Broadcast(roster);
        }

        [ServerRpc]
        public void ServerLeave()
        {
            if (!PlayerGuard.Allow(this)) return;
            ServerRemove(this, "partiden ayrıldı");
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // A disconnect or despawn leaves the party just like an explicit leave.
            ServerRemove(this, "oyundan çıktı");
        }

        /// Server: puts these characters into one new party without invites (the border war's
        /// team per nation), the first as leader; each leaves any party it was in first.
        public static void ServerFormTeam(List<PlayerParty> members)
        {
            members = members.Where(m => m != null && m.IsSpawned).Distinct().ToList();
            foreach (PlayerParty m in members) ServerRemove(m, "partiden ayrıldı");
            if (members.Count < 2) return;
            var roster = new PartyRoster<PlayerParty>(members[0]);
            foreach (PlayerParty m in members)
                if (m == roster.Leader || roster.TryAdd(m)) _partyOf[m] = roster;
            Broadcast(roster);
        }

        static void ServerRemove(PlayerParty member, string reason)
        {
            // Solo players have no entry, so removing them does nothing.
            if (!_partyOf.TryGetValue(member, out PartyRoster<PlayerParty> roster)) return;
            roster.Remove(member);
            _partyOf.Remove(member);
            // The leaver's client is cleared to the empty snapshot, leader -1.
            if (member.IsSpawned) member.SendSnapshot(null);
            // Members are checked for IsSpawned because some may be despawning during shutdown.
            foreach (PlayerParty m in roster.Members)
                if (m.IsSpawned) m._stats.ServerMessage(member._identity.DisplayName + " " + reason + ".");
            if (roster.IsDisbanded)
            {
                // The member list is copied because entries are removed from the registry while
                // looping; every remaining member is returned to solo.
                foreach (PlayerParty m in roster.Members.ToList())
                {
                    _partyOf.Remove(m);
                    if (m.IsSpawned) { m._stats.ServerMessage("Parti dağıldı."); m.SendSnapshot(null); }
                }
            }
            else Broadcast(roster);
        }

        static void Broadcast(PartyRoster<PlayerParty> roster)
        {
            foreach (PlayerParty m in roster.Members)
                if (m.IsSpawned) m.SendSnapshot(roster);
        }

        void SendSnapshot(PartyRoster<PlayerParty> roster)
        {
            // During disconnect the owner connection can already be invalid, and a TargetRpc to it
            // cannot be delivered.
            if (!Owner.IsValid) return; // the owner may already be gone
            int[] ids = roster == null ? Array.Empty<int>() : roster.Members.Select(m => m.ObjectId).ToArray();
            TargetSnapshot(Owner, ids, roster == null ? -1 : roster.Leader.ObjectId);
        }

        [TargetRpc]
        void TargetInvited(NetworkConnection connection, string inviterName)
        {
            ClientInvited?.Invoke(inviterName);
        }

        [TargetRpc]
        void TargetSnapshot(NetworkConnection connection, int[] memberIds, int leaderId)
        {
            _clientMembers.Clear();
            _clientMembers.AddRange(memberIds);
            ClientLeaderId = leaderId;
            ClientChanged?.Invoke();
        }

        /// Resolves a member object id (from the party snapshot) to a spawned client object, or null.
        public NetworkObject ClientResolve(int objectId)
            => ClientManager.Objects.Spawned.TryGetValue(objectId, out NetworkObject member) ? member : null;
    }
}
