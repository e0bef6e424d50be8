using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Server
{
    /// <summary>
    /// Puts a body in the world for every connection that passed the ticket check: the redeemed
    /// <see cref="CharacterData"/> rides on the connection's CustomData. Also hands the player
    /// prefab to the <see cref="BotManager"/>, which builds its bots the same way.
    /// </summary>
    public sealed class CharacterSpawner : MonoBehaviour
    {
        [SerializeField] private NetworkObject _playerPrefab;

        public NetworkObject PlayerPrefab => _playerPrefab;

        private NetworkManager _networkManager;

        private void Start()
        {
            _networkManager = InstanceFinder.NetworkManager;
            if (_networkManager == null) return;

            _networkManager.ServerManager.OnAuthenticationResult += OnAuthenticationResult;
            var bots = FindAnyObjectByType<BotManager>();
            if (bots != null) bots.Init(this);
        }

        private void OnDestroy()
        {
            if (_networkManager != null)
                _networkManager.ServerManager.OnAuthenticationResult -= OnAuthenticationResult;
        }

        private void OnAuthenticationResult(NetworkConnection connection, bool passed)
        {
            if (!passed || !connection.IsActive || connection.CustomData is not CharacterData data) return;

            NetworkObject body = Instantiate(_playerPrefab);
            Prepare(body, data);
            _networkManager.ServerManager.Spawn(body, connection);
        }

        /// <summary>
        /// Loads a character into a body that is not spawned yet: every component takes its part
        /// before ServerManager.Spawn, so the first sync already carries it. The body stands at the
        /// stored place, or at the hub's spawn point when none was stored.
        /// </summary>
        public static void Prepare(NetworkObject body, CharacterData data)
        {
            body.GetComponent<PlayerIdentity>().ServerPrepare(data);
            // Equipment first: the stats count its bonuses when they size health.
            body.GetComponent<PlayerInventory>().ServerPrepare(data.Items);
            var stats = body.GetComponent<PlayerStats>();
            stats.ServerPrepare(data);
            stats.ServerMasteries.Load(data.Masteries);
            body.GetComponent<PlayerClan>().ServerPrepare(data);
            body.GetComponent<PlayerSkills>().ServerPrepare(data.Skills);
            body.GetComponent<PlayerQuests>().ServerPrepare(data.Quests);
            body.GetComponent<PlayerDungeon>().ServerPrepare(data.DungeonLedger);
            body.GetComponent<PlayerFriends>().ServerPrepare(data.Friends);
            body.GetComponent<Health>().SetInitialCurrent(data.Health);

            body.transform.position = data.X != 0f || data.Y != 0f || data.Z != 0f
                ? new Vector3(data.X, data.Y, data.Z)
                : SpawnPoint(data.Nation);
        }

        /// <summary>Where a character with no stored place arrives.</summary>
        private static Vector3 SpawnPoint(Nation nation)
        {
            if (ZoneSpawnPoint.Current != null) return ZoneSpawnPoint.Current.transform.position;
            Zone home = Zone.Find(Zone.TownId);
            return home != null ? home.RespawnFor(nation) : Vector3.zero;
        }
    }
}
