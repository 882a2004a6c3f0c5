// Stand-in for the engine's ParticleSystem: its modules are views onto settings the system holds
// (as in the engine, changing a module copy changes the system); Play/Stop/Pause keep the state,
// Emit counts particles up to maxParticles. Nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemRingBufferMode { Disabled = 0, PauseUntilReplaced = 1, LoopUntilReplaced = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }

    public enum ParticleSystemShapeType
    {
        Sphere = 0, SphereShell = 1, Hemisphere = 2, HemisphereShell = 3, Cone = 4, Box = 5, Mesh = 6, ConeShell = 7,
        ConeVolume = 8, ConeVolumeShell = 9, Circle = 10, CircleEdge = 11, SingleSidedEdge = 12, MeshRenderer = 13,
        SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20,
    }

    [RequireComponent(typeof(Transform))]
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // ----- values ------------------------------------------------------------------------

        [Serializable]
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
            private AnimationCurve m_CurveMin, m_CurveMax;

            public MinMaxCurve(float constant) : this()
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMax = constant;
                m_CurveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
                m_CurveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                m_Mode = ParticleSystemCurveMode.TwoCurves;
                m_CurveMultiplier = multiplier;
                m_CurveMin = min;
                m_CurveMax = max;
            }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curveMax { get => m_CurveMax; set => m_CurveMax = value; }
            public AnimationCurve curveMin { get => m_CurveMin; set => m_CurveMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                ParticleSystemCurveMode.Constant => m_ConstantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier,
                _ => Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier,
            };

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_Mode;
            private Gradient m_GradientMin, m_GradientMax;
            private Color m_ColorMin, m_ColorMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                ParticleSystemGradientMode.Color => m_ColorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor),
                ParticleSystemGradientMode.TwoGradients => Color.Lerp(m_GradientMin?.Evaluate(time) ?? Color.white, m_GradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
                _ => m_GradientMax?.Evaluate(time) ?? Color.white,
            };

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float time, short count) : this(time, (MinMaxCurve)count, 1, 0.01f) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount), 1, 0.01f) { }
            public Burst(float time, MinMaxCurve count) : this(time, count, 1, 0.01f) { }

            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                this.time = time;
                this.count = count;
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
                probability = 1f;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public short minCount { get => (short)count.constantMin; set { var c = count; c.constantMin = value; count = c; } }
            public short maxCount { get => (short)count.constantMax; set { var c = count; c.constantMax = value; count = c; } }
        }

        public struct EmitParams
        {
            internal bool m_PositionSet, m_VelocitySet;
            private Vector3 m_Position, m_Velocity;

            public Vector3 position { get => m_Position; set { m_Position = value; m_PositionSet = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_VelocitySet = true; } }
            public bool applyShapeToPosition { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public int meshIndex { get; set; }
            public void ResetPosition() => m_PositionSet = false;
            public void ResetVelocity() => m_VelocitySet = false;
        }

        // ----- settings held by the system ---------------------------------------------------

        internal sealed class Settings
        {
            internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
            internal T Get<T>(string key, T fallback) => values.TryGetValue(key, out var v) && v is T t ? t : fallback;
            internal void Set<T>(string key, T value) => values[key] = value;

            internal Settings Copy()
            {
                var s = new Settings();
                foreach (var kv in values) s.values[kv.Key] = kv.Value is Burst[] b ? b.Clone() : kv.Value;
                return s;
            }
        }

        private Settings m_Settings = new Settings();
        private bool m_Playing = true, m_Emitting = true, m_Paused;
        private int m_Count;
        private float m_Time;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            m_Settings = m_Settings.Copy();
        }

        private T Get<T>(string key, T fallback) => m_Settings.Get(key, fallback);
        private void Set<T>(string key, T value) => m_Settings.Set(key, value);

        // ----- modules ------------------------------------------------------------------------

        public struct MainModule
        {
            internal ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }

            public float duration { get => s.Get("duration", 5f); set => s.Set("duration", value); }
            public bool loop { get => s.Get("loop", true); set => s.Set("loop", value); }
            public bool prewarm { get => s.Get("prewarm", false); set => s.Set("prewarm", value); }
            public MinMaxCurve startDelay { get => s.Get("startDelay", new MinMaxCurve(0f)); set => s.Set("startDelay", value); }
            public float startDelayMultiplier { get => s.Get("startDelayMultiplier", 1f); set => s.Set("startDelayMultiplier", value); }
            public MinMaxCurve startLifetime { get => s.Get("startLifetime", new MinMaxCurve(5f)); set => s.Set("startLifetime", value); }
            public float startLifetimeMultiplier { get => s.Get("startLifetimeMultiplier", 1f); set => s.Set("startLifetimeMultiplier", value); }
            public MinMaxCurve startSpeed { get => s.Get("startSpeed", new MinMaxCurve(5f)); set => s.Set("startSpeed", value); }
            public float startSpeedMultiplier { get => s.Get("startSpeedMultiplier", 1f); set => s.Set("startSpeedMultiplier", value); }
            public bool startSize3D { get => s.Get("startSize3D", false); set => s.Set("startSize3D", value); }
            public MinMaxCurve startSize { get => s.Get("startSize", new MinMaxCurve(1f)); set => s.Set("startSize", value); }
            public float startSizeMultiplier { get => s.Get("startSizeMultiplier", 1f); set => s.Set("startSizeMultiplier", value); }
            public MinMaxCurve startSizeX { get => startSize; set => startSize = value; }
            public MinMaxCurve startSizeY { get => s.Get("startSizeY", new MinMaxCurve(1f)); set => s.Set("startSizeY", value); }
            public MinMaxCurve startSizeZ { get => s.Get("startSizeZ", new MinMaxCurve(1f)); set => s.Set("startSizeZ", value); }
            public bool startRotation3D { get => s.Get("startRotation3D", false); set => s.Set("startRotation3D", value); }
            public MinMaxCurve startRotation { get => s.Get("startRotation", new MinMaxCurve(0f)); set => s.Set("startRotation", value); }
            public float startRotationMultiplier { get => s.Get("startRotationMultiplier", 1f); set => s.Set("startRotationMultiplier", value); }
            public float flipRotation { get => s.Get("flipRotation", 0f); set => s.Set("flipRotation", value); }
            public MinMaxGradient startColor { get => s.Get("startColor", new MinMaxGradient(Color.white)); set => s.Set("startColor", value); }
            public MinMaxCurve gravityModifier { get => s.Get("gravityModifier", new MinMaxCurve(0f)); set => s.Set("gravityModifier", value); }
            public float gravityModifierMultiplier { get => s.Get("gravityModifierMultiplier", 1f); set => s.Set("gravityModifierMultiplier", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get("simulationSpace", ParticleSystemSimulationSpace.Local); set => s.Set("simulationSpace", value); }
            public Transform customSimulationSpace { get => s.Get<Transform>("customSimulationSpace", null); set => s.Set("customSimulationSpace", value); }
            public float simulationSpeed { get => s.Get("simulationSpeed", 1f); set => s.Set("simulationSpeed", value); }
            public bool useUnscaledTime { get => s.Get("useUnscaledTime", false); set => s.Set("useUnscaledTime", value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get("scalingMode", ParticleSystemScalingMode.Local); set => s.Set("scalingMode", value); }
            public bool playOnAwake { get => s.Get("playOnAwake", true); set => s.Set("playOnAwake", value); }
            public int maxParticles { get => s.Get("maxParticles", 1000); set => s.Set("maxParticles", Math.Max(0, value)); }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => s.Get("emitterVelocityMode", ParticleSystemEmitterVelocityMode.Transform); set => s.Set("emitterVelocityMode", value); }
            public ParticleSystemStopAction stopAction { get => s.Get("stopAction", ParticleSystemStopAction.None); set => s.Set("stopAction", value); }
            public ParticleSystemCullingMode cullingMode { get => s.Get("cullingMode", ParticleSystemCullingMode.Automatic); set => s.Set("cullingMode", value); }
            public ParticleSystemRingBufferMode ringBufferMode { get => s.Get("ringBufferMode", ParticleSystemRingBufferMode.Disabled); set => s.Set("ringBufferMode", value); }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.Get("emission.enabled", true); set => s.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => s.Get("emission.rateOverTime", new MinMaxCurve(10f)); set => s.Set("emission.rateOverTime", value); }
            public float rateOverTimeMultiplier { get => s.Get("emission.rateOverTimeMultiplier", 1f); set => s.Set("emission.rateOverTimeMultiplier", value); }
            public MinMaxCurve rateOverDistance { get => s.Get("emission.rateOverDistance", new MinMaxCurve(0f)); set => s.Set("emission.rateOverDistance", value); }
            public float rateOverDistanceMultiplier { get => s.Get("emission.rateOverDistanceMultiplier", 1f); set => s.Set("emission.rateOverDistanceMultiplier", value); }
            public int burstCount { get => Bursts.Length; set => s.Set("emission.bursts", (Burst[])ResizeBursts(value)); }
            private Burst[] Bursts => s.Get("emission.bursts", Array.Empty<Burst>());

            private Burst[] ResizeBursts(int n)
            {
                var b = (Burst[])Bursts.Clone();
                Array.Resize(ref b, Math.Max(0, n));
                return b;
            }

            public void SetBursts(Burst[] bursts) => s.Set("emission.bursts", (Burst[])(bursts ?? Array.Empty<Burst>()).Clone());
            public void SetBursts(Burst[] bursts, int size) { var b = new Burst[size]; Array.Copy(bursts, b, Math.Min(size, bursts.Length)); s.Set("emission.bursts", b); }
            public int GetBursts(Burst[] bursts) { var b = Bursts; int n = Math.Min(b.Length, bursts.Length); Array.Copy(b, bursts, n); return n; }
            public void SetBurst(int index, Burst burst) { var b = (Burst[])Bursts.Clone(); b[index] = burst; s.Set("emission.bursts", b); }
            public Burst GetBurst(int index) => Bursts[index];
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.Get("shape.enabled", true); set => s.Set("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => s.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => s.Set("shape.shapeType", value); }
            public float radius { get => s.Get("shape.radius", 1f); set => s.Set("shape.radius", value); }
            public float radiusThickness { get => s.Get("shape.radiusThickness", 1f); set => s.Set("shape.radiusThickness", value); }
            public float angle { get => s.Get("shape.angle", 25f); set => s.Set("shape.angle", value); }
            public float length { get => s.Get("shape.length", 5f); set => s.Set("shape.length", value); }
            public float arc { get => s.Get("shape.arc", 360f); set => s.Set("shape.arc", value); }
            public Vector3 boxThickness { get => s.Get("shape.boxThickness", Vector3.zero); set => s.Set("shape.boxThickness", value); }
            public Vector3 position { get => s.Get("shape.position", Vector3.zero); set => s.Set("shape.position", value); }
            public Vector3 rotation { get => s.Get("shape.rotation", Vector3.zero); set => s.Set("shape.rotation", value); }
            public Vector3 scale { get => s.Get("shape.scale", Vector3.one); set => s.Set("shape.scale", value); }
            public Mesh mesh { get => s.Get<Mesh>("shape.mesh", null); set => s.Set("shape.mesh", value); }
            public MeshRenderer meshRenderer { get => s.Get<MeshRenderer>("shape.meshRenderer", null); set => s.Set("shape.meshRenderer", value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.Get<SkinnedMeshRenderer>("shape.skinnedMeshRenderer", null); set => s.Set("shape.skinnedMeshRenderer", value); }
            public float randomDirectionAmount { get => s.Get("shape.randomDirectionAmount", 0f); set => s.Set("shape.randomDirectionAmount", value); }
            public float sphericalDirectionAmount { get => s.Get("shape.sphericalDirectionAmount", 0f); set => s.Set("shape.sphericalDirectionAmount", value); }
            public bool alignToDirection { get => s.Get("shape.alignToDirection", false); set => s.Set("shape.alignToDirection", value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.Get("colorOverLifetime.enabled", false); set => s.Set("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => s.Get("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => s.Set("colorOverLifetime.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.Get("sizeOverLifetime.enabled", false); set => s.Set("sizeOverLifetime.enabled", value); }
            public MinMaxCurve size { get => s.Get("sizeOverLifetime.size", new MinMaxCurve(1f)); set => s.Set("sizeOverLifetime.size", value); }
            public float sizeMultiplier { get => s.Get("sizeOverLifetime.sizeMultiplier", 1f); set => s.Set("sizeOverLifetime.sizeMultiplier", value); }
            public bool separateAxes { get => s.Get("sizeOverLifetime.separateAxes", false); set => s.Set("sizeOverLifetime.separateAxes", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.Get("velocityOverLifetime.enabled", false); set => s.Set("velocityOverLifetime.enabled", value); }
            public MinMaxCurve x { get => s.Get("velocityOverLifetime.x", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.x", value); }
            public MinMaxCurve y { get => s.Get("velocityOverLifetime.y", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.y", value); }
            public MinMaxCurve z { get => s.Get("velocityOverLifetime.z", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.z", value); }
            public ParticleSystemSimulationSpace space { get => s.Get("velocityOverLifetime.space", ParticleSystemSimulationSpace.Local); set => s.Set("velocityOverLifetime.space", value); }
        }

        public struct NoiseModule
        {
            internal ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.Get("noise.enabled", false); set => s.Set("noise.enabled", value); }
            public MinMaxCurve strength { get => s.Get("noise.strength", new MinMaxCurve(1f)); set => s.Set("noise.strength", value); }
            public float strengthMultiplier { get => s.Get("noise.strengthMultiplier", 1f); set => s.Set("noise.strengthMultiplier", value); }
            public float frequency { get => s.Get("noise.frequency", 0.5f); set => s.Set("noise.frequency", value); }
            public MinMaxCurve scrollSpeed { get => s.Get("noise.scrollSpeed", new MinMaxCurve(0f)); set => s.Set("noise.scrollSpeed", value); }
            public bool damping { get => s.Get("noise.damping", true); set => s.Set("noise.damping", value); }
            public int octaveCount { get => s.Get("noise.octaveCount", 1); set => s.Set("noise.octaveCount", value); }
            public ParticleSystemNoiseQuality quality { get => s.Get("noise.quality", ParticleSystemNoiseQuality.High); set => s.Set("noise.quality", value); }
        }

        public struct TrailModule
        {
            internal ParticleSystem s;
            internal TrailModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.Get("trails.enabled", false); set => s.Set("trails.enabled", value); }
            public float ratio { get => s.Get("trails.ratio", 1f); set => s.Set("trails.ratio", value); }
            public MinMaxCurve lifetime { get => s.Get("trails.lifetime", new MinMaxCurve(1f)); set => s.Set("trails.lifetime", value); }
            public MinMaxGradient colorOverLifetime { get => s.Get("trails.colorOverLifetime", new MinMaxGradient(Color.white)); set => s.Set("trails.colorOverLifetime", value); }
            public MinMaxCurve widthOverTrail { get => s.Get("trails.widthOverTrail", new MinMaxCurve(1f)); set => s.Set("trails.widthOverTrail", value); }
        }

        public struct CollisionModule
        {
            internal ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.Get("collision.enabled", false); set => s.Set("collision.enabled", value); }
            public LayerMask collidesWith { get => s.Get("collision.collidesWith", (LayerMask)(-1)); set => s.Set("collision.collidesWith", value); }
            public MinMaxCurve bounce { get => s.Get("collision.bounce", new MinMaxCurve(1f)); set => s.Set("collision.bounce", value); }
            public MinMaxCurve dampen { get => s.Get("collision.dampen", new MinMaxCurve(0f)); set => s.Set("collision.dampen", value); }
            public bool sendCollisionMessages { get => s.Get("collision.sendCollisionMessages", false); set => s.Set("collision.sendCollisionMessages", value); }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);

        // ----- state --------------------------------------------------------------------------

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isEmitting => m_Playing && m_Emitting && !m_Paused;
        public bool isStopped => !m_Playing && m_Count == 0;
        public bool isPaused => m_Paused;
        public int particleCount => m_Count;
        public float time { get => m_Time; set => m_Time = Math.Max(0f, value); }
        public float totalTime => m_Time;
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public bool proceduralSimulationSupported => true;
        public bool has3DParticleRotations => main.startRotation3D;
        public bool hasNonUniformScale => main.startSize3D;

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (!ps.m_Playing) ps.m_Time = 0f;
                ps.m_Playing = true;
                ps.m_Emitting = true;
                ps.m_Paused = false;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>Stopping ends emission; no particle lives on without a simulation, so the count drops too.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.m_Playing = false;
                ps.m_Emitting = false;
                ps.m_Paused = false;
                ps.m_Count = 0;
                ps.m_Time = 0f;
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) if (ps.m_Playing) ps.m_Paused = true;
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.m_Count = 0;
        }

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) if (ps.m_Playing || ps.m_Count > 0) return true;
            return false;
        }

        public void Emit(int count) => Add(count);
        public void Emit(EmitParams emitParams, int count) => Add(count);

        private void Add(int count)
        {
            if (count <= 0) return;
            m_Count = Math.Min(main.maxParticles, m_Count + count);
        }

        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);

        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (restart) { ps.m_Time = 0f; ps.m_Count = 0; }
                ps.m_Time += t;
                ps.m_Paused = true;
                ps.m_Playing = true;
            }
        }

        public void TriggerSubEmitter(int subEmitterIndex) { }
    }

    [RequireComponent(typeof(Transform))]
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
        public int meshCount => mesh != null ? 1 : 0;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float shadowBias { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public bool allowRoll { get; set; } = true;
        public bool applyActiveColorSpace { get; set; } = true;

        internal override Bounds? LocalShape()
        {
            var ps = GetComponent<ParticleSystem>();
            if (ps == null || ps.particleCount == 0) return null;
            var shape = ps.shape;
            return new Bounds(shape.position, Vector3.one * (shape.radius * 2f));
        }
    }
}
