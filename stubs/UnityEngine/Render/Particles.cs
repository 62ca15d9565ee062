// Stand-in for Unity's engine (UnityEngine): ParticleSystem with its modules, curves and renderer as data holders.
// Nothing is simulated or drawn. The modules write through to their system's settings, as Unity's do; Emit keeps the
// emitted particles (up to maxParticles, where they stay until a clearing Stop), so particleCount and
// GetParticles see them. Adding a ParticleSystem adds its ParticleSystemRenderer, as in Unity.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Circle = 10,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5,
    }

    public enum ParticleSystemCollisionType
    {
        Planes = 0,
        World = 1,
    }

    public enum ParticleSystemCollisionMode
    {
        Collision3D = 0,
        Collision2D = 1,
    }

    public enum ParticleSystemCollisionQuality
    {
        High = 0,
        Medium = 1,
        Low = 2,
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curve { get; set; }
            public float curveMultiplier { get; set; }

            public float constant
            {
                get => constantMax;
                set => constantMax = value;
            }

            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
                curve = null;
                curveMultiplier = 0f;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curve = null;
                curveMultiplier = 0f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = 0f;
                this.curve = curve;
                curveMultiplier = multiplier;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = default;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
        }

        public partial struct EmitParams
        {
            internal bool positionSet;
            private Vector3 _position;

            public Vector3 position
            {
                get => _position;
                set { _position = value; positionSet = true; }
            }

            public Vector3 velocity { get; set; }
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) => _s = s;

            public bool playOnAwake { get => _s._playOnAwake; set => _s._playOnAwake = value; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public float duration { get => _s._duration; set => _s._duration = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._simulationSpace; set => _s._simulationSpace = value; }
            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value; }
            public MinMaxCurve startSize { get => _s._startSize; set => _s._startSize = value; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            public MinMaxCurve gravityModifier { get => _s._gravityModifier; set => _s._gravityModifier = value; }
            public int maxParticles { get => _s._maxParticles; set => _s._maxParticles = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) => _s = s;

            public bool enabled { get => _s._emissionEnabled; set => _s._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _s._rateOverTime; set => _s._rateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) => _s = s;

            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public float radius { get => _s._radius; set => _s._radius = value; }
            public float radiusThickness { get => _s._radiusThickness; set => _s._radiusThickness = value; }
            public Vector3 scale { get => _s._shapeScale; set => _s._shapeScale = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem s) => _s = s;

            public bool enabled { get => _s._velocityEnabled; set => _s._velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _s._velocitySpace; set => _s._velocitySpace = value; }
            public MinMaxCurve x { get => _s._velocityX; set => _s._velocityX = value; }
            public MinMaxCurve y { get => _s._velocityY; set => _s._velocityY = value; }
            public MinMaxCurve z { get => _s._velocityZ; set => _s._velocityZ = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) => _s = s;

            public bool enabled { get => _s._colorEnabled; set => _s._colorEnabled = value; }
            public MinMaxGradient color { get => _s._colorOverLifetime; set => _s._colorOverLifetime = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) => _s = s;

            public bool enabled { get => _s._sizeEnabled; set => _s._sizeEnabled = value; }
            public MinMaxCurve size { get => _s._sizeOverLifetime; set => _s._sizeOverLifetime = value; }
        }

        public partial struct CollisionModule
        {
            private readonly ParticleSystem _s;
            internal CollisionModule(ParticleSystem s) => _s = s;

            public bool enabled { get => _s._collisionEnabled; set => _s._collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => _s._collisionType; set => _s._collisionType = value; }
            public ParticleSystemCollisionMode mode { get => _s._collisionMode; set => _s._collisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => _s._collisionQuality; set => _s._collisionQuality = value; }
            public MinMaxCurve lifetimeLoss { get => _s._lifetimeLoss; set => _s._lifetimeLoss = value; }
            public MinMaxCurve bounce { get => _s._bounce; set => _s._bounce = value; }
            public LayerMask collidesWith { get => _s._collidesWith; set => _s._collidesWith = value; }
            public bool enableDynamicColliders { get => _s._dynamicColliders; set => _s._dynamicColliders = value; }
        }

        private bool _playOnAwake = true, _loop = true, _emissionEnabled = true, _velocityEnabled, _colorEnabled, _sizeEnabled;
        private bool _collisionEnabled, _dynamicColliders = true;
        private float _duration = 5f, _radius = 1f, _radiusThickness = 1f;
        private int _maxParticles = 1000;
        private ParticleSystemSimulationSpace _simulationSpace, _velocitySpace;
        private MinMaxCurve _startLifetime = 5f, _startSize = 1f, _startSpeed = 5f, _gravityModifier = 0f, _rateOverTime = 10f;
        private MinMaxCurve _velocityX, _velocityY, _velocityZ, _sizeOverLifetime = 1f, _lifetimeLoss = 0f, _bounce = 1f;
        private MinMaxGradient _startColor = Color.white, _colorOverLifetime = Color.white;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private Vector3 _shapeScale = Vector3.one;
        private ParticleSystemCollisionType _collisionType;
        private ParticleSystemCollisionMode _collisionMode;
        private ParticleSystemCollisionQuality _collisionQuality;
        private LayerMask _collidesWith = Physics.AllLayers;

        private sealed class Live
        {
            public readonly List<Particle> Particles = new List<Particle>();
        }

        // Runtime state is per instance: a copied system starts with no particles, as in Unity.
        private static readonly ConditionalWeakTable<ParticleSystem, Live> Lives = new ConditionalWeakTable<ParticleSystem, Live>();
        private Live L => Lives.GetValue(this, s => new Live());

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public int particleCount => L.Particles.Count;

        /// <summary>
        /// Does nothing in this stub, while Unity's Play starts the system emitting and simulating;
        /// here particles exist only through Emit.
        /// </summary>
        public void Play(bool withChildren = true) { }

        /// <summary>
        /// Both arguments only decide whether the kept particles are cleared, and withChildren is
        /// ignored. With StopEmitting the particles stay in particleCount and GetParticles for
        /// good, while in Unity they live out their remaining lifetime and then die.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) L.Particles.Clear();
        }

        /// <summary>
        /// Only restart acts: it clears the particles, but no time passes, so with restart false
        /// this call changes nothing. Unity instead advances the system by t seconds. withChildren
        /// and fixedTimeStep are ignored.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            if (restart) L.Particles.Clear();
        }

        public void Emit(EmitParams emitParams, int count)
        {
            var particles = L.Particles;
            Vector3 at = emitParams.positionSet ? emitParams.position : transform.position;
            // Each particle gets the start lifetime's constant (its maximum) and never ages, while
            // Unity picks a value from the curve or range and counts it down. A velocity left
            // unset stays zero here, where Unity would use the start speed and shape.
            for (int i = 0; i < count && particles.Count < _maxParticles; i++)
                particles.Add(new Particle { position = at, velocity = emitParams.velocity, remainingLifetime = _startLifetime.constant });
        }

        public int GetParticles(Particle[] particles)
        {
            var live = L.Particles;
            int n = System.Math.Min(particles.Length, live.Count);
            for (int i = 0; i < n; i++) particles[i] = live[i];
            return n;
        }
    }
}
