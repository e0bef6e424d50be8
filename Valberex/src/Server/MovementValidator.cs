using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Network;

namespace Valberex.Server
{
    /// <summary>
    /// Server side trust boundary for movement. Clients own their motor and
    /// report positions; the server rejects moves it could not have made and
    /// pulls the character back to the last position it accepted.
    /// </summary>
    [RequireComponent(typeof(PlayerMotor))]
    public sealed class MovementValidator : NetworkBehaviour
    {
        [SerializeField] private float _maxSpeed = 5f;

        private const float CheckInterval = 0.25f;

        private PlayerMotor _motor;
        private Vector3 _lastValidPosition;
        private double _lastValidTime;
        private float _nextCheckTime;

        public override void Awake()
        {
            base.Awake();
            _motor = GetComponent<PlayerMotor>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            ServerResetTo(transform.position);
        }

        /// <summary>
        /// Teleports and respawns must reset the baseline, otherwise the first
        /// real move afterwards reads as an impossibly fast jump and corrects
        /// the client back to the old position.
        /// </summary>
        public void ServerResetTo(Vector3 position)
        {
            _lastValidPosition = position;
            _lastValidTime = Time.timeAsDouble;
        }

        private void Update()
        {
            // Only remote players are checked. A host's own character runs its motor locally and
            // is skipped.
            if (!IsServerInitialized || IsOwner) return;
            // Checks four times a second instead of every frame. Elapsed time is measured from the
            // last accepted position, not from the last check.
            if (Time.time < _nextCheckTime) return;
            _nextCheckTime = Time.time + CheckInterval;

            var now = Time.timeAsDouble;
            var current = transform.position;

            if (MovementRules.IsMoveAllowed(_lastValidPosition, current, _maxSpeed,
                now - _lastValidTime, MovementRules.DefaultTolerance))
            {
                _lastValidPosition = current;
                _lastValidTime = now;
                return;
            }

            // On rejection the clock restarts but the baseline position stays. The next check then
            // measures from the accepted spot with a fresh interval, not one that keeps growing.
            _lastValidTime = now;
            TargetCorrectPosition(Owner, _lastValidPosition);
        }

        [TargetRpc]
        private void TargetCorrectPosition(NetworkConnection connection, Vector3 position)
        {
            // Runs only on the owning client and moves its motor back to the server's position.
            _motor.Warp(position);
        }
    }
}
