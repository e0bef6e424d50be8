// Stand-in of the engine's NavMeshAgent: walks its transform straight toward the destination at its speed, once per frame.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        Vector3 _destination;
        bool _hasPath;
        readonly NavMeshPath _path = new NavMeshPath();

        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }

        /// <summary>
        /// Always false; Unity's agent reports true while a requested path is still being computed.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => _hasPath;
        Vector3 FootPosition => transform.position - Vector3.up * baseOffset;

        public Vector3 destination
        {
            get => _hasPath ? _destination : FootPosition;
            set => SetDestination(value);
        }

        public float remainingDistance => _hasPath ? Vector3.Distance(FootPosition, _destination) : 0f;

        /// <summary>The straight path from the agent's feet to the destination.</summary>
        public NavMeshPath path
        {
            get
            {
                _path.Set(_hasPath ? new[] { FootPosition, _destination } : new Vector3[0]);
                return _path;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            _destination = target;
            _hasPath = true;
            return true;
        }

        public void ResetPath() => _hasPath = false;

        public bool Warp(Vector3 newPosition)
        {
            ResetPath();
            transform.position = newPosition;
            return true;
        }

        public void Move(Vector3 offset)
        {
            if (isActiveAndEnabled) transform.position += offset;
        }

        void OnDisable() => ResetPath();

        /// <summary>Steps toward the destination, stopping at the stopping distance, and faces the way it walks.</summary>
        void Update()
        {
            float dt = Time.deltaTime;
            if (!_hasPath || dt <= 0f) return;
            Vector3 from = FootPosition;
            float left = Vector3.Distance(from, _destination);
            if (left <= Mathf.Max(stoppingDistance, 1e-4f)) return;
            // Moves at full speed straight at the target and snaps rotation to the step; Unity's
            // agent follows path corners under acceleration and angular speed limits.
            Vector3 to = Vector3.MoveTowards(from, _destination, Mathf.Min(speed * dt, left - stoppingDistance));
            Vector3 step = to - from;
            transform.position = to + Vector3.up * baseOffset;
            var flat = new Vector3(step.x, 0f, step.z);
            if (flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}
