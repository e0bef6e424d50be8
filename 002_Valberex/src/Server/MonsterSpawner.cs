using FishNet;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace Valberex.Server
{
    /// <summary>
    /// Spawns monsters at fixed points. Server only.
    /// </summary>
    public sealed class MonsterSpawner : MonoBehaviour
    {
        [SerializeField] private NetworkObject[] _monsterPrefabs = new NetworkObject[0];
        [SerializeField] private Transform[] _points = new Transform[0];
        [SerializeField] private int[] _prefabIndices = new int[0];
        [SerializeField] private int[] _levels = new int[0];

        private ServerManager _serverManager;
        private bool _spawned;

        private void Start()
        {
            _serverManager = InstanceFinder.ServerManager;
            if (_serverManager == null) return;

            _serverManager.OnServerConnectionState += OnServerConnectionState;
            if (_serverManager.Started) SpawnAll();
        }

        private void OnDestroy()
        {
            if (_serverManager != null)
                _serverManager.OnServerConnectionState -= OnServerConnectionState;
        }

        private void OnServerConnectionState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                _spawned = false;
            }
            else if (args.ConnectionState == LocalConnectionState.Started)
            {
                SpawnAll();
            }
        }

        /// <summary>
        /// Runs both from Start, when the server is already up, and from the Started event. The
        /// flag stops a second call from spawning every monster twice. Stopped clears it, so a
        /// restarted server spawns again.
        /// </summary>
        private void SpawnAll()
        {
            if (_spawned) return;
            _spawned = true;

            for (var i = 0; i < _points.Length; i++)
            {
                var point = _points[i];
                // A point uses its own prefab index when one is set, otherwise it cycles the
                // prefabs. With 3 prefabs, point 4 gets prefab 1.
                var kind = i < _prefabIndices.Length ? _prefabIndices[i] : i % _monsterPrefabs.Length;
                var monster = Instantiate(_monsterPrefabs[kind], point.position, point.rotation);
                // Points beyond the levels array keep the prefab's own level. The level is
                // prepared before Spawn so the first sync already carries it.
                if (i < _levels.Length)
                {
                    monster.GetComponent<MonsterBrain>().ServerPrepare(_levels[i]);
                }

                _serverManager.Spawn(monster);
            }
        }
    }
}
