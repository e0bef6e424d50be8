// Stand-in of the engine's particle systems: module settings stored; a played one-shot system ends (and may destroy itself) when its time is up.
using System;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Behaviour
    {
        [Serializable]
        sealed class Settings
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, startDelay = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, randomDirectionAmount;
            public Vector3 shapeRotation;
            public bool colorEnabled, sizeEnabled, velocityEnabled;
            public MinMaxGradient color = Color.white;
            public MinMaxCurve size = 1f, velocityY = 0f, orbitalZ = 0f;
            public ParticleSystemSimulationSpace velocitySpace;
        }

        [SerializeField] Settings _s = new Settings();
        double _playedAt = -1;

        public MainModule main => new MainModule(_s);
        public EmissionModule emission => new EmissionModule(_s);
        public ShapeModule shape => new ShapeModule(_s);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_s);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_s);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_s);

        bool Playing => _playedAt >= 0;

        /// <summary>
        /// Play on awake is applied in Start here, not when the system wakes or is enabled as in
        /// Unity; a system already started by an earlier Play call is not restarted.
        /// </summary>
        void Start() { if (_s.playOnAwake && !Playing) Play(); }

        /// <summary>A one-shot system ends after delay + duration + the longest particle life.</summary>
        void Update()
        {
            if (!Playing || _s.loop) return;
            // Curves are not evaluated and no particles exist, so only the constantMax values
            // count: a system played at time 10 with delay 0.5, duration 1 and a lifetime between
            // 2 and 3 ends once time 14.5 is reached, while Unity waits for its actual last
            // particle.
            if (Time.Reached(_playedAt + _s.startDelay.constantMax + _s.duration + _s.startLifetime.constantMax)) End();
        }

        void End()
        {
            _playedAt = -1;
            if (_s.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (_s.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
        }

        /// <summary>
        /// Play only records the start time and emits nothing, unlike Unity; a second call moves
        /// that start to the current time.
        /// </summary>
        public void Play() => _playedAt = Time.timeAsDouble;

        /// <summary>
        /// withChildren is ignored, unlike Unity, which also stops child systems when it is true; a
        /// system that is not playing is left as it is.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear && Playing) End();
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { color = Color.white, gradient = gradient };
        }

        public struct Burst
        {
            public float time, repeatInterval;
            public short count;
            public int cycleCount;
            public Burst(float time, short count) : this(time, count, 1, 0.01f) { }
            public Burst(float time, short count, int cycleCount, float repeatInterval)
            { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
        }

        public struct MainModule
        {
            readonly Settings _s;
            internal MainModule(object s) { _s = (Settings)s; }
            public bool playOnAwake { get => _s.playOnAwake; set => _s.playOnAwake = value; }
            public bool loop { get => _s.loop; set => _s.loop = value; }
            public float duration { get => _s.duration; set => _s.duration = value; }
            public MinMaxCurve startLifetime { get => _s.startLifetime; set => _s.startLifetime = value; }
            public MinMaxCurve startSize { get => _s.startSize; set => _s.startSize = value; }
            public MinMaxCurve startSpeed { get => _s.startSpeed; set => _s.startSpeed = value; }
            public MinMaxCurve startDelay { get => _s.startDelay; set => _s.startDelay = value; }
            public MinMaxCurve gravityModifier { get => _s.gravityModifier; set => _s.gravityModifier = value; }
            public MinMaxGradient startColor { get => _s.startColor; set => _s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.simulationSpace; set => _s.simulationSpace = value; }
            public int maxParticles { get => _s.maxParticles; set => _s.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => _s.stopAction; set => _s.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly Settings _s;
            internal EmissionModule(object s) { _s = (Settings)s; }
            public MinMaxCurve rateOverTime { get => _s.rateOverTime; set => _s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _s.rateOverDistance; set => _s.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => _s.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly Settings _s;
            internal ShapeModule(object s) { _s = (Settings)s; }
            public ParticleSystemShapeType shapeType { get => _s.shapeType; set => _s.shapeType = value; }
            public float radius { get => _s.radius; set => _s.radius = value; }
            public float radiusThickness { get => _s.radiusThickness; set => _s.radiusThickness = value; }
            public float angle { get => _s.angle; set => _s.angle = value; }
            public float randomDirectionAmount { get => _s.randomDirectionAmount; set => _s.randomDirectionAmount = value; }
            public Vector3 rotation { get => _s.shapeRotation; set => _s.shapeRotation = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings _s;
            internal ColorOverLifetimeModule(object s) { _s = (Settings)s; }
            public bool enabled { get => _s.colorEnabled; set => _s.colorEnabled = value; }
            public MinMaxGradient color { get => _s.color; set => _s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings _s;
            internal SizeOverLifetimeModule(object s) { _s = (Settings)s; }
            public bool enabled { get => _s.sizeEnabled; set => _s.sizeEnabled = value; }
            public MinMaxCurve size { get => _s.size; set => _s.size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly Settings _s;
            internal VelocityOverLifetimeModule(object s) { _s = (Settings)s; }
            public bool enabled { get => _s.velocityEnabled; set => _s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _s.velocitySpace; set => _s.velocitySpace = value; }
            public MinMaxCurve y { get => _s.velocityY; set => _s.velocityY = value; }
            public MinMaxCurve orbitalZ { get => _s.orbitalZ; set => _s.orbitalZ = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopAction { None, Disable, Destroy }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Circle = 10 }
}
