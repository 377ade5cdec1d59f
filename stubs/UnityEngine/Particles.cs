// Stand-in of the Unity engine API: particle systems (modules hold what was set; particles are only counted), gradients.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationTimeMode { Lifetime, Speed, FPS }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float t)
        {
            Color c = Color.white;
            var ck = colorKeys;
            if (ck.Length > 0)
            {
                c = ck[0].color;
                for (int i = 1; i < ck.Length; i++)
                {
                    if (t <= ck[i - 1].time) break;
                    c = t >= ck[i].time ? ck[i].color : Color.Lerp(ck[i - 1].color, ck[i].color, (t - ck[i - 1].time) / (ck[i].time - ck[i - 1].time));
                }
            }
            float a = 1f;
            var ak = alphaKeys;
            if (ak.Length > 0)
            {
                a = ak[0].alpha;
                for (int i = 1; i < ak.Length; i++)
                {
                    if (t <= ak[i - 1].time) break;
                    a = t >= ak[i].time ? ak[i].alpha : Mathf.Lerp(ak[i - 1].alpha, ak[i].alpha, (t - ak[i - 1].time) / (ak[i].time - ak[i - 1].time));
                }
            }
            c.a = a;
            return c;
        }
    }

    public class ParticleSystem : Component
    {
        internal static readonly List<ParticleSystem> s_all = new List<ParticleSystem>();

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Mean => mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) * 0.5f : constantMax;
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; this.gradient = gradient; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public bool applyShapeToPosition { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startDelay { get; set; }
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
        }

        public class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
        }

        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public MinMaxCurve orbitalX { get; set; }
            public MinMaxCurve orbitalY { get; set; }
            public MinMaxCurve orbitalZ { get; set; }
            public MinMaxCurve radial { get; set; }
            public MinMaxCurve speedModifier { get; set; } = 1f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public class TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public ParticleSystemAnimationType animation { get; set; }
            public ParticleSystemAnimationTimeMode timeMode { get; set; }
            public MinMaxCurve startFrame { get; set; }
            public MinMaxCurve frameOverTime { get; set; }
            public int cycleCount { get; set; } = 1;
        }

        MainModule m_main = new MainModule();
        EmissionModule m_emission = new EmissionModule();
        ShapeModule m_shape = new ShapeModule();
        VelocityOverLifetimeModule m_velocity = new VelocityOverLifetimeModule();
        ColorOverLifetimeModule m_colorOverLifetime = new ColorOverLifetimeModule();
        SizeOverLifetimeModule m_sizeOverLifetime = new SizeOverLifetimeModule();
        TextureSheetAnimationModule m_sheet = new TextureSheetAnimationModule();
        List<float> m_particles = new List<float>();
        bool m_playing, m_paused, m_emitting;
        float m_time, m_accum;

        public MainModule main => m_main;
        public EmissionModule emission => m_emission;
        public ShapeModule shape => m_shape;
        public VelocityOverLifetimeModule velocityOverLifetime => m_velocity;
        public ColorOverLifetimeModule colorOverLifetime => m_colorOverLifetime;
        public SizeOverLifetimeModule sizeOverLifetime => m_sizeOverLifetime;
        public TextureSheetAnimationModule textureSheetAnimation => m_sheet;

        public bool isPlaying => m_playing && !m_paused;
        public bool isPaused => m_paused;
        public bool isStopped => !m_playing && m_particles.Count == 0;
        public bool isEmitting => m_playing && m_emitting;
        public int particleCount => m_particles.Count;
        public float time => m_time;

        internal override void OnAdded()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            s_all.Add(this);
            if (m_main.playOnAwake) Play(false);
        }
        internal override void OnCloned()
        {
            m_main = Copy(m_main); m_emission = Copy(m_emission); m_shape = Copy(m_shape); m_velocity = Copy(m_velocity);
            m_colorOverLifetime = Copy(m_colorOverLifetime); m_sizeOverLifetime = Copy(m_sizeOverLifetime); m_sheet = Copy(m_sheet);
            m_particles = new List<float>();
            s_all.Add(this);
            m_playing = m_main.playOnAwake;
            m_emitting = m_playing;
            m_time = m_accum = 0f;
        }
        static T Copy<T>(T module) => (T)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(module, null);

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (!ps.m_playing) ps.m_time = 0f;
                ps.m_playing = ps.m_emitting = true;
                ps.m_paused = false;
            }
        }
        public void Pause(bool withChildren = true) { foreach (ParticleSystem ps in Systems(withChildren)) ps.m_paused = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = ps.m_emitting = ps.m_paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_particles.Clear();
            }
        }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem ps in Systems(withChildren)) ps.m_particles.Clear(); }
        public void Emit(int count)
        {
            // Each particle is stored only as its remaining lifetime, set to the mean of the two
            // lifetime constants (or the single constant), whereas Unity picks a random lifetime
            // within that range for each particle; the particles here also have no position,
            // velocity, size or colour.
            for (int i = 0; i < count && m_particles.Count < m_main.maxParticles; i++) m_particles.Add(m_main.startLifetime.Mean);
        }
        public void Emit(EmitParams emitParams, int count)
        {
            // Only startLifetime of the emit parameters is read; position, velocity, size and
            // colour are ignored, unlike Unity, which applies them to the emitted particles.
            float life = emitParams.startLifetime > 0f ? emitParams.startLifetime : m_main.startLifetime.Mean;
            for (int i = 0; i < count && m_particles.Count < m_main.maxParticles; i++) m_particles.Add(life);
        }

        // Ages the particles of every live system and emits at the emission rate while playing.
        internal static void StepAll(float dt)
        {
            s_all.RemoveAll(p => p.m_destroyed);
            foreach (ParticleSystem ps in s_all.ToArray())
            {
                if (!ps.gameObject.activeInHierarchy || ps.m_paused) continue;
                float d = dt * ps.m_main.simulationSpeed;
                for (int i = ps.m_particles.Count - 1; i >= 0; i--)
                {
                    ps.m_particles[i] -= d;
                    if (ps.m_particles[i] <= 0f) ps.m_particles.RemoveAt(i);
                }
                if (!ps.m_playing) continue;
                ps.m_time += d;
                if (!ps.m_main.loop && ps.m_time >= ps.m_main.duration)
                {
                    ps.m_emitting = false;
                    if (ps.m_particles.Count == 0) ps.m_playing = false;
                }
                // Emission here follows rateOverTime alone: startDelay and rateOverDistance are
                // never read, so a playing system emits from its first step and movement adds no
                // particles, unlike Unity.
                if (!ps.m_emitting || !ps.m_emission.enabled) continue;
                ps.m_accum += ps.m_emission.rateOverTime.Mean * d;
                int n = (int)ps.m_accum;
                ps.m_accum -= n;
                ps.Emit(n);
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Material trailMaterial { get; set; }
    }
}
