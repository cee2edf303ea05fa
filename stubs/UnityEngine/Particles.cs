// Stand-in for Unity's ParticleSystem: the module structs (main, emission, shape,
// colorOverLifetime, sizeOverLifetime, limitVelocityOverLifetime) write through to values stored
// on the owning system, as Unity's do; MinMaxCurve, MinMaxGradient, Burst and the enums. Playback
// is simulated as particle counts (emission rate, bursts, lifetimes, looping, duration,
// maxParticles) once per frame from the engine loop; nothing is drawn. Adding a ParticleSystem
// also adds its ParticleSystemRenderer (RequireComponent), and playOnAwake starts it when it
// first runs on an active object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeVolume = 8,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18,
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4,
    }

    [RequireComponent(typeof(Transform))]
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // ---- value types ----

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMin;
            [SerializeField] private AnimationCurve m_CurveMax;
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMax = constant;
                m_CurveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
                m_CurveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMax = curve;
            }

            /// <summary>The value at normalised time; lerpFactor picks between the min and max.</summary>
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return (m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f) * m_CurveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        float lo = m_CurveMin != null ? m_CurveMin.Evaluate(time) : 0f;
                        float hi = m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(lo, hi, lerpFactor) * m_CurveMultiplier;
                    default:
                        return m_ConstantMax;
                }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Gradient m_GradientMax;
            [SerializeField] private Color m_ColorMax;

            public MinMaxGradient(Color color)
            {
                this = default;
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMax = color;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMax = gradient;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] private float m_Time;
            [SerializeField] private MinMaxCurve m_Count;
            [SerializeField] private int m_RepeatCount;      // cycles; 0 = forever
            [SerializeField] private float m_RepeatInterval;
            [SerializeField] private float m_Probability;

            public Burst(float _time, short _count)
                : this(_time, new MinMaxCurve(_count), 1, 0.01f)
            {
            }

            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                m_Time = _time;
                m_Count = _count;
                m_RepeatCount = _cycleCount;
                m_RepeatInterval = _repeatInterval;
                m_Probability = 1f;
            }

            public float time { get { return m_Time; } set { m_Time = value; } }
            public MinMaxCurve count { get { return m_Count; } set { m_Count = value; } }
            public int cycleCount { get { return m_RepeatCount; } set { m_RepeatCount = value; } }
            public float repeatInterval { get { return m_RepeatInterval; } set { m_RepeatInterval = value; } }
            public float probability { get { return m_Probability; } set { m_Probability = value; } }
        }

        // ---- modules: views onto the system's stored values ----

        public struct MainModule
        {
            private readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public float duration
            {
                get { return m_System.m_Duration; }
                set
                {
                    if (m_System.isPlaying)
                    {
                        Debug.LogError("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop the system and clear all particles.");
                        return;
                    }
                    m_System.m_Duration = Mathf.Max(0.05f, value);
                }
            }

            public bool loop { get { return m_System.m_Looping; } set { m_System.m_Looping = value; } }
            public MinMaxCurve startLifetime { get { return m_System.m_StartLifetime; } set { m_System.m_StartLifetime = value; } }
            public MinMaxCurve startSpeed { get { return m_System.m_StartSpeed; } set { m_System.m_StartSpeed = value; } }
            public MinMaxCurve startSize { get { return m_System.m_StartSize; } set { m_System.m_StartSize = value; } }
            public MinMaxGradient startColor { get { return m_System.m_StartColor; } set { m_System.m_StartColor = value; } }
            public MinMaxCurve gravityModifier { get { return m_System.m_GravityModifier; } set { m_System.m_GravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return m_System.m_SimulationSpace; } set { m_System.m_SimulationSpace = value; } }
            public bool playOnAwake { get { return m_System.m_PlayOnAwake; } set { m_System.m_PlayOnAwake = value; } }
            public int maxParticles { get { return m_System.m_MaxParticles; } set { m_System.m_MaxParticles = Math.Max(0, value); } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.m_EmissionEnabled; } set { m_System.m_EmissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return m_System.m_RateOverTime; } set { m_System.m_RateOverTime = value; } }

            public void SetBursts(Burst[] bursts)
            {
                SetBursts(bursts, bursts != null ? bursts.Length : 0);
            }

            public void SetBursts(Burst[] bursts, int size)
            {
                var copy = new Burst[Math.Max(0, size)];
                if (bursts != null) Array.Copy(bursts, copy, Math.Min(size, bursts.Length));
                m_System.m_Bursts = copy;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }

            public ParticleSystemShapeType shapeType { get { return m_System.m_ShapeType; } set { m_System.m_ShapeType = value; } }
            public float radius { get { return m_System.m_ShapeRadius; } set { m_System.m_ShapeRadius = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.m_ColorEnabled; } set { m_System.m_ColorEnabled = value; } }
            public MinMaxGradient color { get { return m_System.m_ColorOverLifetime; } set { m_System.m_ColorOverLifetime = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal SizeOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.m_SizeEnabled; } set { m_System.m_SizeEnabled = value; } }
            public MinMaxCurve size { get { return m_System.m_SizeOverLifetime; } set { m_System.m_SizeOverLifetime = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.m_LimitEnabled; } set { m_System.m_LimitEnabled = value; } }
            public MinMaxCurve drag { get { return m_System.m_LimitDrag; } set { m_System.m_LimitDrag = value; } }
        }

        // ---- stored values (serialized so Instantiate copies them) ----

        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private bool m_Looping = true;
        [SerializeField] private MinMaxCurve m_StartDelay = 0f;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f;
        [SerializeField] private MinMaxCurve m_StartSpeed = 5f;
        [SerializeField] private MinMaxCurve m_StartSize = 1f;
        [SerializeField] private MinMaxGradient m_StartColor = Color.white;
        [SerializeField] private MinMaxCurve m_GravityModifier = 0f;
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] private float m_SimulationSpeed = 1f;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private int m_MaxParticles = 1000;

        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private MinMaxCurve m_RateOverTime = 10f;
        [SerializeField] private Burst[] m_Bursts = new Burst[0];

        [SerializeField] private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private float m_ShapeRadius = 1f;

        [SerializeField] private bool m_ColorEnabled;
        [SerializeField] private MinMaxGradient m_ColorOverLifetime = Color.white;
        [SerializeField] private bool m_SizeEnabled;
        [SerializeField] private MinMaxCurve m_SizeOverLifetime = 1f;
        [SerializeField] private bool m_LimitEnabled;
        [SerializeField] private MinMaxCurve m_LimitDrag = 0f;

        // ---- playback state (not copied) ----

        private enum State { Stopped, Playing, Paused }

        /// <summary>
        /// Only age and lifetime are simulated. Start speed, size, colour, gravity, simulation
        /// space, shape and the colour, size and velocity-limit modules are stored and read back
        /// but change nothing here, whereas Unity moves, sizes and tints each particle from them.
        /// </summary>
        private struct Particle
        {
            public float Age;
            public float Lifetime;
        }

        private State m_State = State.Stopped;
        private bool m_Emitting;
        private float m_Time;
        private float m_EmitAccumulator;
        private readonly List<Particle> m_Particles = new List<Particle>();
        private bool m_Awoken;
        private bool m_Touched;     // Play/Stop/... was called before the system first ran

        private static readonly List<ParticleSystem> s_All = new List<ParticleSystem>();
        private static bool s_Hooked;

        public ParticleSystem()
        {
            lock (s_All)
            {
                s_All.Add(this);
                if (!s_Hooked)
                {
                    s_Hooked = true;
                    // Here the tick runs before each frame's Update, but Unity advances particle
                    // systems after Update. So a script's Update here already sees the system
                    // stepped for the current frame.
                    EngineLoop.BeforeUpdate += TickAll;
                }
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public bool isPlaying => m_State == State.Playing;

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Targets(withChildren)) ps.PlaySelf();
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.m_Touched = true;
                ps.m_State = State.Stopped;
                ps.m_Emitting = false;
                ps.m_Time = 0f;
                ps.m_EmitAccumulator = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Particles.Clear();
            }
        }

        private List<ParticleSystem> Targets(bool withChildren)
        {
            var list = new List<ParticleSystem>();
            if (withChildren)
            {
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) list.Add(ps);
                if (!list.Contains(this)) list.Insert(0, this);
            }
            else
            {
                list.Add(this);
            }
            return list;
        }

        private void PlaySelf()
        {
            m_Touched = true;
            if (m_State == State.Paused)
            {
                m_State = State.Playing;
                return;
            }
            if (m_State == State.Playing) return;
            m_State = State.Playing;
            m_Emitting = true;
            m_Time = 0f;
            m_EmitAccumulator = 0f;
        }

        // Unity starts a playOnAwake system when it awakes; the loop tick does it on the first
        // frame the system is on an active object (and Awake does it at once when the core calls it).
        private void Awake()
        {
            Awaken();
        }

        private void Awaken()
        {
            if (m_Awoken) return;
            m_Awoken = true;
            if (m_PlayOnAwake && !m_Touched) PlaySelf();
        }

        private static void TickAll()
        {
            ParticleSystem[] systems;
            lock (s_All)
            {
                s_All.RemoveAll(ps => ps == null);
                systems = s_All.ToArray();
            }
            float dt = Time.deltaTime;
            foreach (ParticleSystem ps in systems)
            {
                if (ps == null || !ps.gameObject.activeInHierarchy) continue;
                ps.Awaken();
                // m_SimulationSpeed has no setter on MainModule here, so it stays 1 unless it is
                // serialized with another value; Unity exposes it as main.simulationSpeed.
                if (ps.m_State != State.Paused) ps.Step(dt * ps.m_SimulationSpeed);
            }
        }

        private void Step(float dt)
        {
            if (dt <= 0f) return;

            // Age what is alive.
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_Particles[i];
                p.Age += dt;
                if (p.Age >= p.Lifetime) m_Particles.RemoveAt(i);
                else m_Particles[i] = p;
            }

            if (m_State != State.Playing) return;

            // m_StartDelay has no setter on MainModule here. If it is serialized as two constants,
            // Evaluate(0, 0.5) gives their midpoint again on every step, while Unity draws one
            // random delay between them when playback starts.
            float delay = m_StartDelay.Evaluate(0f, 0.5f);
            float from = m_Time - delay, to = from + dt;
            m_Time += dt;
            if (m_Emitting && m_EmissionEnabled)
            {
                float duration = Mathf.Max(0.05f, m_Duration);
                // Split the step at the loop end so rates and bursts see each cycle.
                float a = Mathf.Max(0f, from), b = to;
                while (b > a)
                {
                    float cycleStart = Mathf.Floor(a / duration) * duration;
                    if (!m_Looping && cycleStart > 0f) break;
                    float end = Mathf.Min(b, cycleStart + duration);
                    EmitBetween(a - cycleStart, end - cycleStart, duration);
                    if (end <= a) break;
                    a = end;
                }
            }

            if (!m_Looping && m_Time - delay >= m_Duration)
            {
                m_Emitting = false;
                if (m_Particles.Count == 0)
                {
                    m_State = State.Stopped;
                    m_Time = 0f;
                }
            }
            else if (m_Looping && m_Time - delay >= m_Duration)
            {
                m_Time -= m_Duration;
            }
        }

        // Emits for the stretch [a, b) of one cycle (times within the cycle, in seconds).
        private void EmitBetween(float a, float b, float duration)
        {
            float rate = m_RateOverTime.Evaluate(a / duration, Random.value);
            m_EmitAccumulator += rate * (b - a);
            int n = Mathf.FloorToInt(m_EmitAccumulator);
            m_EmitAccumulator -= n;
            Spawn(n);

            foreach (Burst burst in m_Bursts)
            {
                int cycles = burst.cycleCount <= 0 ? int.MaxValue : burst.cycleCount;
                float interval = Mathf.Max(0.0001f, burst.repeatInterval);
                for (int k = 0; k < cycles; k++)
                {
                    float t = burst.time + k * interval;
                    if (t >= b || t >= duration) break;
                    if (t < a) continue;
                    if (Random.value > burst.probability) continue;
                    Spawn(Mathf.RoundToInt(burst.count.Evaluate(t / duration, Random.value)));
                }
            }
        }

        private void Spawn(int count)
        {
            float norm = m_Duration > 0f ? Mathf.Repeat(m_Time, m_Duration) / m_Duration : 0f;
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
            {
                float life = m_StartLifetime.Evaluate(norm, Random.value);
                if (life <= 0f) continue;
                m_Particles.Add(new Particle { Age = 0f, Lifetime = life });
            }
        }
    }
}
