/*
 * Keeps a server-side friend list of up to 30 character names for one player and sends the owning
 * client a display copy marked with who is online. The server seeds the list with ServerPrepare
 * and reads it back with ServerSnapshot. Client requests to add, remove or refresh arrive as
 * server RPCs. Each change ends in SendList, which builds parallel arrays and pushes them to the
 * owner's TargetList. The client sorts them into ClientFriends and raises ClientChanged.
 */
using System.Linq; using FishNet.Connection; using FishNet.Object; using UnityEngine; using Valberex.Data; using Valberex.Services; using Valberex.Shared; namespace Valberex.Network { [RequireComponent(typeof(PlayerIdentity), typeof(PlayerStats))] public sealed class PlayerFriends : NetworkBehaviour {
        /// <summary>
        /// Built on first use and shared by every instance, so all players reuse one API client.
        /// </summary>
        private static GameServerApi _api; private static GameServerApi Api => _api ??= new GameServerApi(ServerConfig.Instance.AccountServiceUrl, ServerConfig.Instance.ServerKey);
        /// <summary>
        /// _busy is true only while an account lookup is pending, and ServerAdd ignores requests
        /// during that time.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _friends = new(); private PlayerIdentity _identity; private PlayerStats _stats; private bool _busy;
        public System.Collections.Generic.IReadOnlyList<(string Name, bool IsOnline, int Level, CharacterClass Class)> ClientFriends { get; private set; } = System.Array.Empty<(string, bool, int, CharacterClass)>();
        public event System.Action ClientChanged;
        public override void Awake() { _identity = GetComponent<PlayerIdentity>(); _stats = GetComponent<PlayerStats>(); }
        /// <summary>
        /// A null input counts as empty. Invalid names and case-insensitive duplicates are skipped,
        /// and the list stops at 30; for example, 32 distinct valid names keep the first 30.
        /// </summary>
        public void ServerPrepare(System.Collections.Generic.IEnumerable<string> names) { _friends.Clear(); foreach (string n in names ?? System.Linq.Enumerable.Empty<string>()) if (NameRules.IsValidCharacterName(n) && _friends.Count < 30 && !Has(n)) _friends.Add(n); }
        public System.Collections.Generic.List<string> ServerSnapshot() => new(_friends);
        private bool Has(string name) => _friends.Any(f => string.Equals(f, name, System.StringComparison.OrdinalIgnoreCase));
        [ServerRpc] public void ServerAdd(string name) {
            if (!PlayerGuard.Allow(this) || _busy) { return; }
            name = (name ?? "").Trim();
            if (!NameRules.IsValidCharacterName(name)) { _stats.ServerMessage("Geçersiz karakter adı."); return; }
            // Adding your own name is dropped without a message.
            if (string.Equals(name, _identity.DisplayName, System.StringComparison.OrdinalIgnoreCase)) { return; }
            if (Has(name)) { _stats.ServerMessage(Loc.Fmt("{0} zaten arkadaş listende.", name)); return; }
            if (_friends.Count >= 30) { _stats.ServerMessage(Loc.Fmt("En fazla {0} arkadaş ekleyebilirsin.", 30)); return; }
            // A name that matches an online player is added at once with that player's display
            // casing, so no account lookup is needed.
            PlayerIdentity online = PlayerIdentity.ServerPlayers
                .FirstOrDefault(p => string.Equals(p.DisplayName, name, System.StringComparison.OrdinalIgnoreCase));
            if (online != null) { Added(online.DisplayName); return; }
            AddCheckedAsync(name);
        }
        private async void AddCheckedAsync(string name) {
            // The object can despawn and the list can change while the await runs, so both are
            // checked again afterwards.
            _busy = true; var found = await Api.FindCharacterAsync(name); _busy = false;
            if (!IsSpawned) { return; }
            if (!found.Ok || found.Value == null) { _stats.ServerMessage(Loc.Fmt("{0} adında bir karakter yok.", name)); return; }
            // Stores the casing returned by the service rather than the casing the player typed.
            if (!Has(found.Value.Name)) { Added(found.Value.Name); }
        }
        private void Added(string name) { _friends.Add(name); _stats.ServerMessage(Loc.Fmt("{0} arkadaş listene eklendi.", name)); SendList(); }
        [ServerRpc] public void ServerRemove(string name) {
            if (!PlayerGuard.Allow(this)) { return; }
            // Matching ignores case. The list is sent even when nothing was removed, which keeps
            // the client in step.
            if (_friends.RemoveAll(f => string.Equals(f, name, System.StringComparison.OrdinalIgnoreCase)) > 0)
                _stats.ServerMessage(Loc.Fmt("{0} arkadaş listenden çıkarıldı.", name));
            SendList();
        }
        [ServerRpc] public void ServerRequestList() {
            if (!PlayerGuard.Allow(this)) { return; }
            SendList();
        }
        private void SendList() {
            if (!Owner.IsValid) { return; }
            var online = PlayerIdentity.ServerPlayers.Where(p => p != null)
                .GroupBy(p => p.DisplayName.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
            var names = _friends.ToArray(); var levels = new int[names.Length];
            var classes = new byte[names.Length]; var on = new bool[names.Length];
            // Offline friends keep the default values: false, level 0 and class byte 0.
            for (int i = 0; i < names.Length; i++)
                if (online.TryGetValue(names[i].ToLowerInvariant(), out var p)) {
                    on[i] = true; levels[i] = p.GetComponent<PlayerStats>().Level; classes[i] = (byte)p.Class;
                }
            if (Owner.IsValid) { TargetList(Owner, names, on, levels, classes); }
        }
        [TargetRpc] private void TargetList(NetworkConnection connection, string[] names, bool[] online, int[] levels, byte[] classes) {
            // The arrays are indexed in step. Online friends come first, then entries are ordered
            // by name with the default string comparer.
            ClientFriends = names
                .Select((n, i) => (Name: n, IsOnline: online[i], Level: levels[i], Class: (CharacterClass)classes[i]))
                .OrderByDescending(f => f.IsOnline).ThenBy(f => f.Name).ToList();
            ClientChanged?.Invoke();
        }
        /// <summary>
        /// Only the owning client asks for its list when it starts.
        /// </summary>
        public override void OnStartClient() { base.OnStartClient(); if (IsOwner) { ServerRequestList(); } }
    }
}
