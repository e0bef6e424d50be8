using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Valberex.Services;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>Klan: oluşturma (gold), davet, onay, liderlik, ayrılma/atma.</summary>
    [RequireComponent(typeof(PlayerIdentity), typeof(PlayerStats))]
    public sealed class PlayerClan : NetworkBehaviour
    {
        public const float InviteSeconds = 20f;

        private static GameServerApi _api;
        private static GameServerApi Api
        {
            get
            {
                return _api ?? (_api = new GameServerApi(
                    ServerConfig.Instance.AccountServiceUrl,
                    ServerConfig.Instance.ServerKey));
            }
        }

        /// <summary>
        /// Rosters are shared by every player on this server and keyed by clan id. They are filled
        /// on spawn, join, refresh and removal, and read for leader checks and kicks.
        /// </summary>
        private static readonly Dictionary<long, ClanDto> _rosters = new Dictionary<long, ClanDto>();

        private PlayerIdentity _identity;
        private PlayerStats _stats;

        private long _pendingClanId;
        private string _pendingClanName = "";
        private PlayerClan _pendingInviter;
        private float _inviteExpires;
        private bool _busy;

        public long ServerClanId { get; private set; }

        public readonly SyncVar<string> _clanName = new SyncVar<string>("");
        public string ClanName => _clanName.Value;

        public ClanDto ClientRoster { get; private set; }
        public long ClientCharacterId { get; private set; }

        public event System.Action ClientChanged;
        public static event System.Action<string, string> ClientInvited;

        public override void Awake()
        {
            base.Awake();
            _identity = GetComponent<PlayerIdentity>();
            _stats = GetComponent<PlayerStats>();
        }

        /// <summary>Spawn'dan ÖNCE çağrılır: kayıtlı klan bilgisi.</summary>
        public void ServerPrepare(CharacterData data)
        {
            _pendingClanId = data.ClanId;
            _pendingClanName = data.ClanName ?? "";
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            ServerClanId = _pendingClanId;
            _clanName.Value = _pendingClanName;
            // A clan id of 0 means no clan throughout this class.
            if (ServerClanId != 0)
                RefreshClanAsync(ServerClanId);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // Klan üyelerine güncel listeyi gönder
            if (ServerClanId != 0 && _rosters.TryGetValue(ServerClanId, out var roster))
                foreach (var m in OnlineMembers(ServerClanId).Where(m => m != this))
                    m.SendRoster(roster);
        }

        /// <summary>
        /// Only players spawned on this server are found; members elsewhere or offline are not
        /// included.
        /// </summary>
        public static IEnumerable<PlayerClan> OnlineMembers(long clanId)
        {
            return PlayerIdentity.ServerPlayers
                .Select(p => p.GetComponent<PlayerClan>())
                .Where(c => c != null && c.ServerClanId == clanId);
        }

        // ----- Oluşturma -----

        [ServerRpc]
        public void ServerCreate(string name)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (_busy || ServerClanId != 0) return;
            if (_stats.Level < 5)
            {
                _stats.ServerMessage($"Klan kurmak için seviye {5} gerekli.");
                return;
            }
            if (_stats.Gold < 300)
            {
                _stats.ServerMessage($"Klan kurmak {300} altın gerektirir.");
                return;
            }
            if (!NameRules.IsValidClanName(name))
            {
                _stats.ServerMessage("Klan adı 3-16 harf/rakam olmalı ve harfle başlamalı.");
                return;
            }
            CreateAsync(name);
        }

        private async void CreateAsync(string name)
        {
            // Gold is taken before the request, so it cannot be spent elsewhere while the service
            // answers; a failed or rejected creation gives it back.
            if (!_stats.ServerTrySpendGold(300)) return;
            _busy = true;
            var res = await Api.CreateClanAsync(name, _identity.CharacterId);
            // The flag is cleared before the spawn check so that it always resets, whatever the
            // outcome of the request.
            _busy = false;
            // The player may have despawned while the request was pending; touching stats or sync
            // state after that is skipped.
            if (!IsSpawned) return;
            if (!res.Ok)
            {
                _stats.ServerAddGold(300);
                _stats.ServerMessage(res.ErrorCode == "name_taken" ? "Bu klan adı alınmış." : "Klan kurulamadı.");
                return;
            }
            Join(res.Value);
            _stats.ServerMessage($"{res.Value.Name} klanı kuruldu!");
        }

        // ----- Davet -----

        [ServerRpc]
        public void ServerInvite(NetworkObject targetObject)
        {
            if (!PlayerGuard.Allow(this)) return;
            var target = targetObject != null ? targetObject.GetComponent<PlayerClan>() : null;
            if (target == null || target == this || ServerClanId == 0) return;
            if (!IsLeader())
            {
                _stats.ServerMessage("Sadece klan lideri davet edebilir.");
                return;
            }
            if (target._identity.Nation != _identity.Nation)
            {
                _stats.ServerMessage("Sadece kendi alliance'ından oyuncuları davet edebilirsin.");
                return;
            }
            if (target.ServerClanId != 0)
            {
                _stats.ServerMessage($"{target._identity.DisplayName} zaten bir klanda.");
                return;
            }

            // A new invite overwrites any earlier pending one; each player holds at most one
            // invite at a time.
            target._pendingInviter = this;
            // The deadline uses server game time; it is checked only when the player replies, and
            // nothing clears it on expiry.
            target._inviteExpires = Time.time + InviteSeconds;
            target.TargetInvited(target.Owner, _identity.DisplayName, ClanName);
            _stats.ServerMessage($"{target._identity.DisplayName} klana davet edildi.");
        }

        [ServerRpc]
        public void ServerRespond(bool accept)
        {
            if (!PlayerGuard.Allow(this)) return;
            var inviter = _pendingInviter;
            // The invite is consumed on any reply, so a second reply to the same invite finds no
            // inviter and does nothing.
            _pendingInviter = null;
            // The invite is dropped if it has expired, the inviter has left, this player has
            // joined a clan meanwhile, or the inviter is no longer in one.
            if (inviter == null || !inviter.IsSpawned || Time.time > _inviteExpires
                || ServerClanId != 0 || inviter.ServerClanId == 0) return;
            if (!accept)
            {
                inviter._stats.ServerMessage($"{_identity.DisplayName} klan davetini reddetti.");
                return;
            }
            AcceptAsync(inviter.ServerClanId);
        }

        private async void AcceptAsync(long clanId)
        {
            var res = await Api.AddClanMemberAsync(clanId, _identity.CharacterId);
            if (!IsSpawned) return;
            if (!res.Ok)
            {
                _stats.ServerMessage(res.ErrorCode == "clan_full" ? "Klan dolu." : "Klana katılınamadı.");
                return;
            }
            Join(res.Value);
            foreach (var m in OnlineMembers(clanId))
                m._stats.ServerMessage($"{_identity.DisplayName} klana katıldı.");
        }

        // ----- Ayrılma / Atma -----

        [ServerRpc]
        public void ServerLeave()
        {
            if (!PlayerGuard.Allow(this)) return;
            if (ServerClanId == 0 || _busy) return;
            RemoveAsync(ServerClanId, _identity.CharacterId, $"{_identity.DisplayName} klandan ayrıldı.");
        }

        [ServerRpc]
        public void ServerKick(long characterId)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (ServerClanId == 0 || _busy || characterId == _identity.CharacterId) return;
            if (!IsLeader())
            {
                _stats.ServerMessage("Sadece klan lideri üye atabilir.");
                return;
            }
            // Kicks are limited to characters in the cached roster, and the name for the
            // announcement comes from that roster.
            if (!_rosters.TryGetValue(ServerClanId, out var roster)
                || roster.Members.All(m => m.CharacterId != characterId)) return;
            var name = roster.Members.First(m => m.CharacterId == characterId).Name;
            RemoveAsync(ServerClanId, characterId, $"{name} klandan atıldı.");
        }

        private async void RemoveAsync(long clanId, long characterId, string announcement)
        {
            _busy = true;
            var res = await Api.RemoveClanMemberAsync(clanId, characterId);
            _busy = false;
            if (!res.Ok)
            {
                if (IsSpawned) _stats.ServerMessage("İşlem başarısız.");
                return;
            }

            // Çevrimiçi ise klandan düş
            var target = OnlineMembers(clanId).FirstOrDefault(m => m._identity.CharacterId == characterId);
            if (target != null)
            {
                target.ServerClanId = 0;
                target._clanName.Value = "";
                target._stats.ServerMessage(target == this ? "Klandan ayrıldın." : "Klandan atıldın.");
                target.SendRoster(null);
            }

            // A null roster from the remove call means the clan no longer exists, so its cached
            // roster is dropped and no announcement is sent.
            if (res.Value == null) // klan dağıldı
            {
                _rosters.Remove(clanId);
                return;
            }
            _rosters[clanId] = res.Value;
            foreach (var m in OnlineMembers(clanId))
            {
                m._stats.ServerMessage(announcement);
                m.SendRoster(res.Value);
            }
        }

        // ----- Yardımcılar -----

        private bool IsLeader()
        {
            // Without a cached roster nobody counts as leader, so invites and kicks are refused
            // until a refresh has arrived.
            return _rosters.TryGetValue(ServerClanId, out var r)
                   && r.LeaderCharacterId == _identity.CharacterId;
        }

        private void Join(ClanDto clan)
        {
            ServerClanId = clan.Id;
            _clanName.Value = clan.Name;
            _rosters[clan.Id] = clan;
            // This includes the joining player, so their own client also gets the full roster.
            foreach (var m in OnlineMembers(clan.Id))
                m.SendRoster(clan);
        }

        private async void RefreshClanAsync(long clanId)
        {
            var res = await Api.GetClanAsync(clanId);
            if (!res.Ok || res.Value == null) return;
            _rosters[clanId] = res.Value;
            foreach (var m in OnlineMembers(clanId))
                m.SendRoster(res.Value);
        }

        private void SendRoster(ClanDto clan)
        {
            // Sending is skipped for a despawned object or a connection that is no longer valid.
            if (!IsSpawned || !Owner.IsValid) return;
            if (clan == null)
            {
                // Clan id 0 tells the client it has no clan; the empty arrays keep the RPC
                // signature unchanged.
                TargetRoster(Owner, _identity.CharacterId, 0, "", 0, System.Array.Empty<long>(),
                    System.Array.Empty<string>(), System.Array.Empty<int>(), System.Array.Empty<bool>());
                return;
            }
            TargetRoster(Owner, _identity.CharacterId, clan.Id, clan.Name, clan.LeaderCharacterId,
                clan.Members.Select(m => m.CharacterId).ToArray(),
                clan.Members.Select(m => m.Name).ToArray(),
                clan.Members.Select(m => m.Level).ToArray(),
                clan.Members.Select(m => PlayerIdentity.IsOnline(m.CharacterId)).ToArray());
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the owning client asks, so each player requests their own roster once when it
            // starts.
            if (IsOwner)
                ServerRequestRoster();
        }

        [ServerRpc]
        private void ServerRequestRoster()
        {
            if (!PlayerGuard.Allow(this)) return;
            if (ServerClanId == 0)
            {
                SendRoster(null);
                return;
            }
            if (_rosters.TryGetValue(ServerClanId, out var r))
                SendRoster(r);
            else
                RefreshClanAsync(ServerClanId);
        }

        public void RequestRoster() => ServerRequestRoster();

        public HashSet<long> ClientOnline { get; } = new HashSet<long>();

        [TargetRpc]
        private void TargetInvited(NetworkConnection connection, string inviter, string clanName)
        {
            ClientInvited?.Invoke(inviter, clanName);
        }

        [TargetRpc]
        private void TargetRoster(NetworkConnection connection, long self, long clanId, string name,
            long leader, long[] ids, string[] names, int[] levels, bool[] online)
        {
            ClientCharacterId = self;
            // Online flags are rebuilt from scratch on each roster, so stale entries never carry
            // over.
            ClientOnline.Clear();
            if (clanId == 0)
            {
                ClientRoster = null;
            }
            else
            {
                ClientRoster = new ClanDto
                {
                    Id = clanId,
                    Name = name,
                    LeaderCharacterId = leader,
                    Members = ids.Select((id, index) => new ClanMemberDto
                        { CharacterId = id, Name = names[index], Level = levels[index] }).ToList()
                };
                for (int i = 0; i < ids.Length; i++)
                    if (online[i]) ClientOnline.Add(ids[i]);
            }
            ClientChanged?.Invoke();
        }
    }
}
