/*
 * Moves a player on the server, either automatically when they stand inside a portal's trigger
 * radius or on request between two waystones. Update polls portals on a throttle, and
 * ServerUseWaystone checks distance, level and recent damage first. Both paths end in
 * ServerTeleport. ServerTeleport sets the shared _readyTime cooldown, resets the movement
 * validator, moves the server transform and then tells the owning client to warp its motor.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace Valberex.Network
{
    /// <summary>
    /// Server-authoritative travel: free portals (towers, the war gate) carry the player to their destination;
    /// waystones connect town to town. Both respect per-destination level requirements, and the
    /// teleport is reported so the movement validator does not snap the player back.
    /// </summary>
    [RequireComponent(typeof(PlayerMotor), typeof(PlayerIdentity))]
    public sealed class PlayerTravel : NetworkBehaviour
    {
        /// <summary>
        /// Seconds after a teleport, or after a refused portal, during which Update ignores
        /// portals. For example, a teleport at t=10 means no portal is taken again before t=13.
        /// </summary>
        private const float Cooldown = 3f;
        /// <summary>
        /// Portals are scanned at most every 0.2 s instead of every frame.
        /// </summary>
        private const float CheckInterval = 0.2f;
        /// <summary>
        /// A waystone request is refused if the player took damage within the last 6 seconds.
        /// </summary>
        private const float CombatLock = 6f;
        /// <summary>
        /// Horizontal distance allowed between the player and the departure stone.
        /// </summary>
        private const float WaystoneUseRange = 6f;

        private PlayerMotor _motor;
        private PlayerIdentity _identity;
        /// <summary>
        /// May be absent; ServerTeleport checks it for null before using it.
        /// </summary>
        private Valberex.Server.MovementValidator _validator;
        private Health _health;
        private float _readyTime;
        private float _nextCheck;

        public override void Awake()
        {
            base.Awake();
            _motor = GetComponent<PlayerMotor>();
            _identity = GetComponent<PlayerIdentity>();
            _validator = GetComponent<Valberex.Server.MovementValidator>();
            _health = GetComponent<Health>();
        }

        private void Update()
        {
            // Client instances, the cooldown, the scan throttle and dead players all stop here
            // before _nextCheck is advanced.
            if (!IsServerInitialized || Time.time < _readyTime || Time.time < _nextCheck || !_health.IsAlive)
            {
                return;
            }

            _nextCheck = Time.time + CheckInterval;

            // The first portal in range wins; both branches return, so at most one portal is
            // handled per scan.
            foreach (Portal portal in Portal.All)
            {
                if (Valberex.Core.Geometry.HorizontalDistance(portal.transform.position, transform.position) > Portal.TriggerRadius)
                {
                    continue;
                }

                PlayerStats stats = GetComponent<PlayerStats>();
                // Without PlayerStats no level is enforced. A refusal also starts the cooldown, so
                // the message repeats every 3 s, not every 0.2 s, while the player stands there.
                if (stats != null && stats.Level < portal.MinLevel)
                {
                    stats.ServerMessage($"{portal.Label}: seviye {portal.MinLevel} gerekli.");
                    _readyTime = Time.time + Cooldown;
                    return;
                }

                // The destination depends on the player's nation.
                ServerTeleport(portal.DestinationFor(_identity.Nation));
                return;
            }
        }

        [ServerRpc]
        public void ServerUseWaystone(int fromId, int toId)
        {
            if (!PlayerGuard.Allow(this) || !_health.IsAlive)
            {
                return;
            }

            Waystone from = Waystone.Find(fromId);
            Waystone to = Waystone.Find(toId);
            PlayerStats stats = GetComponent<PlayerStats>();

            // Unknown ids, the same stone twice, or missing stats are dropped without a message.
            if (from == null || to == null || from == to || stats == null)
            {
                return;
            }

            if (Valberex.Core.Geometry.HorizontalDistance(from.transform.position, transform.position) > WaystoneUseRange)
            {
                stats.ServerMessage("Işınlanmak için taşın yanında durmalısın.");
                return;
            }

            if (stats.Level < to.MinLevel)
            {
                stats.ServerMessage($"{to.Label}: seviye {to.MinLevel} gerekli.");
                return;
            }

            // For example, damage at t=20 and a request at t=24 gives 4 < 6, so it is refused; a
            // request at t=26.5 is allowed.
            if (Time.time - _health.LastDamagedTime < CombatLock)
            {
                stats.ServerMessage("Savaşırken ışınlanamazsın.");
                return;
            }

            ServerTeleport(to.Arrival);
            stats.ServerMessage($"{to.Label} noktasına ışınlandın.");
        }

        public void ServerTeleport(Vector3 destination)
        {
            // Arriving inside another portal's radius therefore does not chain into a second
            // teleport for 3 seconds.
            _readyTime = Time.time + Cooldown;

            if (_validator != null)
            {
                // The validator is told about the jump so it does not treat the move as illegal
                // and snap the player back.
                _validator.ServerResetTo(destination);
            }

            transform.position = destination;
            // Only the owner's client is told to warp its motor; the server already holds the new
            // position.
            TargetTeleport(Owner, destination);
        }

        [TargetRpc]
        private void TargetTeleport(NetworkConnection connection, Vector3 destination)
        {
            _motor.Warp(destination);
        }
    }
}
