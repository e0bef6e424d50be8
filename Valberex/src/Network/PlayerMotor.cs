using UnityEngine;
using UnityEngine.AI;
using FishNet.Component.Transforming;
using FishNet.Object;

namespace Valberex.Network
{
    /// <summary>
    /// NavMesh movement for the player — kept separate from input, animation and combat.
    /// NavMeshAgent does the steering; this component adds the turn-to-face smoothing on top.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public sealed class PlayerMotor : NetworkBehaviour
    {
        const float SampleRadius = 2f; // how far a point may be from the NavMesh to count as reachable
        const float TurnSharpness = 14f; // exponential turn rate; frame-rate independent

        [SerializeField] float _moveSpeed = 5f;

        NavMeshAgent _agent;
        NetworkTransform _networkTransform;

        /// The movement speed in units per second.
        public float MoveSpeed => _moveSpeed;

        public override void Awake()
        {
            base.Awake();
            _agent = GetComponent<NavMeshAgent>();
            _networkTransform = GetComponent<NetworkTransform>();
            _agent.speed = _moveSpeed;
            // Disabled on every instance so non-owners never steer a transform that
            // NetworkTransform drives.
            _agent.enabled = false; // only the owner enables it, in OnStartClient
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!IsOwner)
                return;
            _agent.enabled = true;
            // The agent is warped onto its current position so it starts on the NavMesh without
            // walking from a stale location.
            _agent.Warp(transform.position);
        }

        /// Owner: walk to a point (click-to-move). A move the player orders ends a guided walk;
        /// the guide itself passes false.
        public void MoveTo(Vector3 point, bool byPlayer = true)
        {
            if (!_agent.enabled || InStall)
                return;
            if (byPlayer)
                Valberex.Client.QuestNavigator.Cancel();
            // Clicks further than SampleRadius (2 units) from the NavMesh are ignored rather than
            // moving the agent to some far point.
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, SampleRadius, NavMesh.AllAreas))
                _agent.SetDestination(hit.position);
        }

        /// Owner: move along a world direction (keyboard), turning to face it.
        public void MoveDirection(Vector3 worldDirection)
        {
            if (!_agent.enabled || InStall)
                return;
            Valberex.Client.QuestNavigator.Cancel();
            _agent.ResetPath(); // otherwise the agent keeps following its old path
            // The step is speed times frame time; at 5 units per second and 0.02 s that is 0.1
            // units, with the agent keeping it on the mesh.
            _agent.Move(worldDirection * (_moveSpeed * Time.deltaTime));
            TurnTowards(worldDirection);
        }

        void TurnTowards(Vector3 direction)
        {
            // Height is dropped so the character only yaws and never tilts towards a slope.
            direction.y = 0f;
            // A near-zero direction would give LookRotation no usable forward, so the turn is
            // skipped.
            if (direction.sqrMagnitude <= 0.001f)
                return;

            Quaternion target = Quaternion.LookRotation(direction);
            // The blend factor 1 - e^(-14·dt) gives the same turn per second at any frame rate; at
            // dt 0.016 it is about 0.2.
            transform.rotation = Quaternion.Slerp(
                transform.rotation, target, 1f - Mathf.Exp(-TurnSharpness * Time.deltaTime));
        }

        /// An open stall keeps its owner in place.
        bool InStall => TryGetComponent(out PlayerStats stats) && stats.InStall;

        /// Owner: the corners of the current path, written into the buffer; returns how many.
        public int PathCorners(Vector3[] buffer)
            => _agent.enabled && _agent.hasPath ? _agent.path.GetCorners(buffer) : 0;

        /// Owner: halt pathing (used when an attack begins).
        public void Stop()
        {
            if (_agent.enabled)
                _agent.ResetPath();
        }

        /// Owner: snap to face a point on the horizontal plane (attack target).
        public void FaceTowards(Vector3 point)
        {
            FaceDirection(point - transform.position);
        }

        /// Owner: move to a spawn or respawn point without walking there.
        public void Warp(Vector3 position)
        {
            // A disabled agent (non-owner, or before start) cannot Warp, so the transform is set
            // directly.
            if (_agent.enabled)
                _agent.Warp(position);
            else
                transform.position = position;

            // Teleport keeps NetworkTransform from interpolating observers across the jump.
            if (_networkTransform != null)
                _networkTransform.Teleport();
        }

        void FaceDirection(Vector3 direction)
        {
            direction.y = 0f;
            // Same zero-length guard as TurnTowards, but the rotation snaps instead of easing.
            if (direction.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(direction);
        }
    }
}
