// Stand-in of the engine's particle systems: module settings stored; a played one-shot system stops (and may destroy itself) when its time is up.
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
            public float duration = 5f, gravityModifier;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, startDelay = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
            public bool emissionEnabled = true, shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f, randomDirectionAmount;
            public Vector3 shapeRotation, shapePosition, shapeScale = Vector3.one;
            public bool colorEnabled, sizeEnabled, velocityEnabled;
            public MinMaxGradient color = Color.white;
            public MinMaxCurve size = 1f, vx = 0f, vy = 0f, vz = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f;
            public ParticleSystemSimulationSpace velocitySpace;
        }

        [SerializeField] Settings _s = new Settings();
        double _playedAt = -1;
        bool _emitting;

        public MainModule main => new MainModule(_s);
        public EmissionModule emission => new EmissionModule(_s);
        public ShapeModule shape => new ShapeModule(_s);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_s);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_s);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_s);

        public bool isPlaying => _playedAt >= 0;
        public bool isEmitting => _emitting;
        public bool isStopped => _playedAt < 0;
        public int particleCount => 0;
        public float time => isPlaying ? (float)(Time.timeAsDouble - _playedAt) : 0f;

        void Start() { if (_s.playOnAwake && !isPlaying) Play(); }

        void Update()
        {
            if (!isPlaying || _s.loop) return;
            double end = _playedAt + _s.startDelay.constantMax + _s.duration + _s.startLifetime.constantMax;
            if (Time.timeAsDouble >= end) Finish();
        }

        void Finish()
        {
            _playedAt = -1;
            _emitting = false;
            if (_s.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (_s.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            _playedAt = Time.timeAsDouble;
            _emitting = true;
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Play(false);
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            bool was = isPlaying;
            _emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear && was) Finish();
            else if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _playedAt = -1;
        }

        public void Clear(bool withChildren = true) { }
        public void Emit(int count) { }
        public void Pause(bool withChildren = true) { }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = multiplier; curveMultiplier = multiplier; this.curve = curve; }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public float Evaluate(float time) => curve != null ? curve.Evaluate(time) * curveMultiplier : constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = colorMin = colorMax = Color.white; this.gradient = gradient; }
            public MinMaxGradient(Color min, Color max) { color = colorMax = max; colorMin = min; gradient = null; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time, repeatInterval, probability;
            public int cycleCount;
            public MinMaxCurve count;
            public Burst(float time, short count) : this(time, count, 1, 0.01f) { }
            public Burst(float time, short count, int cycleCount, float repeatInterval)
            { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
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
            public MinMaxGradient startColor { get => _s.startColor; set => _s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.simulationSpace; set => _s.simulationSpace = value; }
            public int maxParticles { get => _s.maxParticles; set => _s.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => _s.stopAction; set => _s.stopAction = value; }
            public MinMaxCurve gravityModifier { get => _s.gravityModifier; set => _s.gravityModifier = value.constantMax; }
        }

        public struct EmissionModule
        {
            readonly Settings _s;
            internal EmissionModule(object s) { _s = (Settings)s; }
            public bool enabled { get => _s.emissionEnabled; set => _s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _s.rateOverTime; set => _s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _s.rateOverDistance; set => _s.rateOverDistance = value; }
            public int burstCount => _s.bursts.Length;
            public void SetBursts(Burst[] bursts) => _s.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly Settings _s;
            internal ShapeModule(object s) { _s = (Settings)s; }
            public bool enabled { get => _s.shapeEnabled; set => _s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _s.shapeType; set => _s.shapeType = value; }
            public float radius { get => _s.radius; set => _s.radius = value; }
            public float radiusThickness { get => _s.radiusThickness; set => _s.radiusThickness = value; }
            public float angle { get => _s.angle; set => _s.angle = value; }
            public float arc { get => _s.arc; set => _s.arc = value; }
            public float randomDirectionAmount { get => _s.randomDirectionAmount; set => _s.randomDirectionAmount = value; }
            public Vector3 rotation { get => _s.shapeRotation; set => _s.shapeRotation = value; }
            public Vector3 position { get => _s.shapePosition; set => _s.shapePosition = value; }
            public Vector3 scale { get => _s.shapeScale; set => _s.shapeScale = value; }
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
            public MinMaxCurve x { get => _s.vx; set => _s.vx = value; }
            public MinMaxCurve y { get => _s.vy; set => _s.vy = value; }
            public MinMaxCurve z { get => _s.vz; set => _s.vz = value; }
            public MinMaxCurve orbitalX { get => _s.orbitalX; set => _s.orbitalX = value; }
            public MinMaxCurve orbitalY { get => _s.orbitalY; set => _s.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => _s.orbitalZ; set => _s.orbitalZ = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
}
