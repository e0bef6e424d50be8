using System.Collections;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Valberex.Server;

namespace Valberex.Network
{
    /// Handles a human player's death and respawn.
    /// On death it waits, restores the authoritative `Health`, resets the movement validator, and teleports the
    /// character back — the `TargetRpc` warp keeps the owner from being fought against by prediction.
    [RequireComponent(typeof(Health), typeof(PlayerMotor))]
    public sealed class PlayerLife : NetworkBehaviour
    {
        /// <summary>
        /// Seconds between death and respawn.
        /// </summary>
        [SerializeField] float _respawnDelay = 5f;

        /// <summary>Server: a player died; the killer may be null.</summary>
        public static event System.Action<PlayerIdentity, NetworkObject> ServerPlayerDied;

        Health _health;
        PlayerMotor _motor;
        MovementValidator _validator;
        Vector3 _spawnPosition;   // where the player was when the server started it

        public override void Awake()
        {
            base.Awake();
            _health = GetComponent<Health>();
            _motor = GetComponent<PlayerMotor>();
            _validator = GetComponent<MovementValidator>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Recorded once per server start and used only when neither a zone nor a current spawn
            // point exists.
            _spawnPosition = transform.position;
            _health.ServerDied += OnServerDied;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            _health.ServerDied -= OnServerDied;
        }

        void OnServerDied(NetworkObject killer)
        {
            // credit the killing player, if any
            if (killer != null && killer != NetworkObject && killer.TryGetComponent(out PlayerStats stats))
                stats.ServerPlayerKill(GetComponent<PlayerIdentity>());
            ServerPlayerDied?.Invoke(GetComponent<PlayerIdentity>(), killer);

            StartCoroutine(RespawnAfterDelay());
        }

        IEnumerator RespawnAfterDelay()
        {
            yield return new WaitForSeconds(_respawnDelay);
            // The zone is looked up at the death position, since the character has not moved yet;
            // with no zone the scene's current spawn point is used, then the position recorded at
            // server start.
            Zone zone = Zone.At(transform.position);
            Vector3 spawn = zone != null ? zone.RespawnFor(GetComponent<PlayerIdentity>().Nation)
                : ZoneSpawnPoint.Current != null ? ZoneSpawnPoint.Current.transform.position : _spawnPosition;

            // The validator is reset before the transform moves, so the jump to the spawn point is
            // not judged as an illegal move.
            if (_validator != null) _validator.ServerResetTo(spawn);
            transform.position = spawn;

            // Health is restored only after the character stands at the spawn point.
            _health.ServerRestoreFull();
            // mana refills on respawn too, so nobody respawns dry.
            if (TryGetComponent(out PlayerStats stats)) stats.ServerRestoreMana();
            // The warp goes to the owner alone because the owner's transform is
            // client-authoritative; a server-side position change alone would be overwritten.
            TargetRespawn(Owner, spawn);
        }

        /// The owner repositions its own (client-authoritative) transform; other clients follow via NetworkTransform.
        [TargetRpc]
        void TargetRespawn(NetworkConnection connection, Vector3 position)
        {
            _motor.Warp(position);
        }
    }
}
