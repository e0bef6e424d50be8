/*
 * Spawns one monster per point when the server starts, picking the prefab through Kind and passing
 * any per-point level to MonsterBrain.ServerPrepare before the network spawn. SpawnAll is reached
 * either from Start, if the server is already running, or from the Started connection event, and
 * the _spawned flag keeps it to one run until a Stopped event clears it. Points reports the same
 * prefab choice and levels without spawning anything.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using Valberex.Data;

namespace Valberex.Server
{
    /// <summary>
    /// Spawns monsters at fixed points. Server only.
    /// </summary>
    public sealed class MonsterSpawner : MonoBehaviour
    {
        [SerializeField] private NetworkObject[] _monsterPrefabs = new NetworkObject[0];
        [SerializeField] private Transform[] _points = new Transform[0];
        /// <summary>
        /// Entry i names the prefab index for point i; points past the end of this array fall back
        /// to round robin in Kind.
        /// </summary>
        [SerializeField] private int[] _prefabIndices = new int[0];
        [SerializeField] private int[] _levels = new int[0];

        private ServerManager _serverManager;
        private bool _spawned;

        private static readonly List<MonsterSpawner> _all = new();
        /// <summary>Every enabled spawner, in the order they were enabled.</summary>
        public static IReadOnlyList<MonsterSpawner> All => _all;

        private void OnEnable() => _all.Add(this);

        private void OnDisable() => _all.Remove(this);

        /// <summary>What each point spawns: the monster, its level and where it stands.</summary>
        public IEnumerable<(MonsterDefinition, int, Vector3)> Points()
        {
            for (var i = 0; i < _points.Length; i++)
            {
                var definition = _monsterPrefabs[Kind(i)].GetComponent<MonsterBrain>().Definition;
                // A listed level is raised to at least 1; a point with no entry in _levels reports
                // the definition's own level.
                yield return (definition, i < _levels.Length ? Mathf.Max(1, _levels[i]) : definition.Level, _points[i].position);
            }
        }

        /// <summary>
        /// With three prefabs and no index entries, point 4 gets prefab 4 % 3 = 1.
        /// </summary>
        private int Kind(int i) => i < _prefabIndices.Length ? _prefabIndices[i] : i % _monsterPrefabs.Length;

        private void Start()
        {
            _serverManager = InstanceFinder.ServerManager;
            if (_serverManager == null) return;

            _serverManager.OnServerConnectionState += OnServerConnectionState;
            // A server that started before Start raises no Started event here, so spawn now;
            // _spawned stops a later event from doubling the monsters.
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
                // Cleared so the next server start spawns the monsters again.
                _spawned = false;
            }
            else if (args.ConnectionState == LocalConnectionState.Started)
            {
                SpawnAll();
            }
        }

        private void SpawnAll()
        {
            if (_spawned) return;
            _spawned = true;

            for (var i = 0; i < _points.Length; i++)
            {
                var point = _points[i];
                var monster = Instantiate(_monsterPrefabs[Kind(i)], point.position, point.rotation);
                // Points past the end of _levels are spawned without a ServerPrepare call.
                if (i < _levels.Length)
                {
                    monster.GetComponent<MonsterBrain>().ServerPrepare(_levels[i]);
                }

                _serverManager.Spawn(monster);
            }
        }
    }
}
