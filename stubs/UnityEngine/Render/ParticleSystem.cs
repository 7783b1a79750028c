// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: not the real UnityEngine.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Local = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Circle = 10 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh = 4 }
    public enum ParticleSystemSortMode { Distance = 1 }
    public enum ParticleSystemCurveMode { Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Gradient = 1, TwoColors = 3 }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public ParticleSystemSortMode sortMode { get; set; }
        [field: SerializeField] public float maxParticleSize { get; set; } = 0.5f;
        [field: SerializeField] public float lengthScale { get; set; } = 2f;
        [field: SerializeField] public float velocityScale { get; set; }
        [field: SerializeField] public Mesh mesh { get; set; }
    }

    /// Settings and play state only: particles are never simulated (nothing renders). The module
    /// structs keep a reference to their system, so `var m = ps.main; m.loop = false;` writes through.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        [SerializeField] internal bool loop = true, playOnAwake = true, startSize3D, startRotation3D;
        [SerializeField] internal ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] internal ParticleSystemScalingMode scalingMode;
        [SerializeField] internal int maxParticles = 1000;
        [SerializeField] internal MinMaxCurve startSize = 1f, startSpeed = 5f, startLifetime = 5f, startRotation = 0f, gravityModifier = 0f;
        [SerializeField] internal MinMaxGradient startColor = Color.white;
        [SerializeField] internal bool emissionEnabled = true, shapeEnabled = true, noiseEnabled, sizeEnabled, colorEnabled, rotationEnabled, sheetEnabled;
        [SerializeField] internal MinMaxCurve rateOverTime = 10f;
        [SerializeField] internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] internal float angle = 25f, radius = 1f, radiusThickness = 1f;
        [SerializeField] internal MinMaxCurve noiseStrength = 1f, scrollSpeed = 0f;
        [SerializeField] internal float frequency = 0.5f, octaveMultiplier = 0.5f;
        [SerializeField] internal bool damping = true;
        [SerializeField] internal int octaveCount = 1;
        [SerializeField] internal MinMaxCurve size = 1f, rotationZ = Mathf.PI / 4f;
        [SerializeField] internal MinMaxGradient color = Color.white;
        [SerializeField] internal int numTilesX = 1, numTilesY = 1, cycleCount = 1;
        [SerializeField] internal MinMaxCurve startFrame = 0f, frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));

        /// <summary>
        /// These change only through Awake, Play and Stop. A non-looping Unity system stops playing
        /// by itself once its duration ends and its particles die; that never happens here.
        /// </summary>
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        /// A fresh or instantiated system plays from the start only if it plays on awake.
        private void Awake() => isPlaying = isEmitting = playOnAwake;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren)) system.isPlaying = system.isEmitting = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // stopBehavior is ignored, and isPlaying turns false at once. With StopEmitting, Unity
            // keeps isPlaying true until the existing particles have died, and only
            // StopEmittingAndClear ends playing immediately.
            foreach (ParticleSystem system in Systems(withChildren)) system.isPlaying = system.isEmitting = false;
        }

        /// Emitting needs no play state in Unity; the particles themselves are not kept here.
        public void Emit(int count) { }
        /// <summary>
        /// Both the parameters and the count are ignored. Unity emits count particles, with any
        /// start values set in emitParams overriding the module settings.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public partial struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public bool startRotation3D { get => s.startRotation3D; set => s.startRotation3D = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
        }

        public partial struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.frequency; set => s.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.scrollSpeed; set => s.scrollSpeed = value; }
            public bool damping { get => s.damping; set => s.damping = value; }
            public int octaveCount { get => s.octaveCount; set => s.octaveCount = value; }
            public float octaveMultiplier { get => s.octaveMultiplier; set => s.octaveMultiplier = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public partial struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.sheetEnabled; set => s.sheetEnabled = value; }
            public int numTilesX { get => s.numTilesX; set => s.numTilesX = value; }
            public int numTilesY { get => s.numTilesY; set => s.numTilesY = value; }
            public MinMaxCurve startFrame { get => s.startFrame; set => s.startFrame = value; }
            public int cycleCount { get => s.cycleCount; set => s.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; }
        }

        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            /// <summary>
            /// mode stays 0, which Unity's enum names Constant; the enum in this stub has no member
            /// for that value.
            /// </summary>
            public MinMaxCurve(float constant) : this() => constantMax = constant;
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;

            /// <summary>
            /// mode stays 0, which Unity's enum names Color; the enum in this stub has no member
            /// for that value.
            /// </summary>
            public MinMaxGradient(Color color) : this() => colorMax = color;
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
        }
    }
}
