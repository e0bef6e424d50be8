using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>
    /// Who a character is: stored id, name, nation, class and looks. Filled on the server from the
    /// stored character before spawn and synced, so every client can show and judge it.
    /// Bots carry negative character ids.
    /// </summary>
    public sealed class PlayerIdentity : NetworkBehaviour
    {
        private static readonly List<PlayerIdentity> _serverPlayers = new List<PlayerIdentity>();
        private static readonly List<PlayerIdentity> _clientPlayers = new List<PlayerIdentity>();

        /// <summary>Every spawned character on the server, bots and bodies whose connection dropped included.</summary>
        public static IEnumerable<PlayerIdentity> ServerPlayers => _serverPlayers;

        /// <summary>Every character this client sees.</summary>
        public static IReadOnlyList<PlayerIdentity> All => _clientPlayers;

        public static PlayerIdentity ServerFind(long characterId)
            => _serverPlayers.FirstOrDefault(p => p != null && p.CharacterId == characterId);

        public static bool IsOnline(long characterId) => ServerFind(characterId) != null;

        private readonly SyncVar<long> _characterId = new SyncVar<long>();
        private readonly SyncVar<string> _displayName = new SyncVar<string>("");
        private readonly SyncVar<byte> _nation = new SyncVar<byte>();
        private readonly SyncVar<byte> _class = new SyncVar<byte>();
        private readonly SyncVar<int> _appearance = new SyncVar<int>();
        private readonly SyncVar<bool> _isGm = new SyncVar<bool>();
        /// <summary>Server only: the stored character this body was loaded from, saved over when it leaves.</summary>
        private CharacterData _serverData;

        public long CharacterId => _characterId.Value;
        public string DisplayName => _displayName.Value;
        public Nation Nation => (Nation)_nation.Value;
        public CharacterClass Class => (CharacterClass)_class.Value;
        public int Appearance => _appearance.Value;
        public bool IsGm => _isGm.Value;
        public bool IsBot => _characterId.Value < 0;

        /// <summary>
        /// Server only, before spawn, so the first sync and every other component's start
        /// already see the character.
        /// </summary>
        public void ServerPrepare(CharacterData data)
        {
            _characterId.Value = data.Id;
            _displayName.Value = data.Name ?? "";
            _nation.Value = (byte)data.Nation;
            _class.Value = (byte)data.Class;
            _appearance.Value = data.Appearance;
            _isGm.Value = data.IsGm;
            _serverData = data;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _serverPlayers.Add(this);
        }

        public override void OnStopServer()
        {
            // Removed first, so the other components' stop handlers no longer count this one as online.
            _serverPlayers.Remove(this);
            // Stored before the other components' stop handlers take the body out of its dungeon copy.
            Valberex.Server.CharacterPersistence.Save(this, _serverData);
            base.OnStopServer();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            _clientPlayers.Add(this);
        }

        public override void OnStopClient()
        {
            _clientPlayers.Remove(this);
            base.OnStopClient();
        }

        /// <summary>Server only.</summary>
        public void ServerRename(string name) => _displayName.Value = name ?? "";

        /// <summary>Server only.</summary>
        public void ServerSetGm(bool isGm) => _isGm.Value = isGm;
    }
}
