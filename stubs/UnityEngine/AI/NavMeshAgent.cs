// Stand-in of the engine's NavMeshAgent: walks its transform straight toward the destination at its speed, once per frame.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        Vector3 _destination;
        Vector3 _velocity;
        bool _hasPath;
        readonly NavMeshPath _path = new NavMeshPath();

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoBraking { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        public bool isOnNavMesh => isActiveAndEnabled;
        public bool pathPending => false;
        public bool hasPath => _hasPath;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 velocity { get => _velocity; set => _velocity = value; }
        public Vector3 desiredVelocity => _velocity;
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
        public Vector3 steeringTarget => _hasPath ? _destination : FootPosition;
        Vector3 FootPosition => transform.position - Vector3.up * baseOffset;

        public Vector3 destination
        {
            get => _hasPath ? _destination : FootPosition;
            set => SetDestination(value);
        }

        public float remainingDistance => _hasPath ? Vector3.Distance(FootPosition, _destination) : 0f;

        public NavMeshPath path
        {
            get
            {
                _path.Set(_hasPath ? new[] { FootPosition, _destination } : new Vector3[0]);
                return _path;
            }
            set => SetPath(value);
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

        public bool SetPath(NavMeshPath path)
        {
            var corners = path.corners;
            if (!isActiveAndEnabled || corners.Length == 0) return false;
            return SetDestination(corners[corners.Length - 1]);
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(FootPosition, targetPosition, areaMask, path);

        public void ResetPath()
        {
            _hasPath = false;
            _velocity = Vector3.zero;
        }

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

        void Update()
        {
            float dt = Time.deltaTime;
            if (!_hasPath || isStopped || dt <= 0f || !updatePosition) { _velocity = Vector3.zero; return; }
            Vector3 from = FootPosition;
            float left = Vector3.Distance(from, _destination);
            if (left <= Mathf.Max(stoppingDistance, 1e-4f)) { _velocity = Vector3.zero; return; }
            Vector3 to = Vector3.MoveTowards(from, _destination, Mathf.Min(speed * dt, left - stoppingDistance));
            Vector3 step = to - from;
            _velocity = step / dt;
            transform.position = to + Vector3.up * baseOffset;
            var flat = new Vector3(step.x, 0f, step.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
}
