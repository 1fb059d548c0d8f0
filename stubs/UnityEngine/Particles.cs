// Stand-in for UnityEngine's ParticleSystem, its modules and its renderer (Unity engine).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    // Particles are counted, not simulated: each lives startLifetime seconds from its emission.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public float duration { get; set; } = 5f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();

        private readonly List<float> _born = new List<float>();
        /// <summary>
        /// Playback starts on whatever the value of playOnAwake, and nothing is emitted over time:
        /// only Emit adds particles. Unity emits at emission.rateOverTime while playing.
        /// </summary>
        private bool _playing = true;
        public bool isPlaying => _playing;
        public bool isStopped => !_playing && particleCount == 0;
        public bool isEmitting => _playing && emission.enabled;
        public int particleCount
        {
            get { float now = Time.time, life = main.startLifetime.constant; _born.RemoveAll(t => now - t >= life); return _born.Count; }
        }
        public void Play() => Play(true);
        /// <summary>
        /// withChildren is ignored in this stub. Unity also plays child particle systems when it is
        /// true.
        /// </summary>
        public void Play(bool withChildren) => _playing = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            _playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _born.Clear();
        }
        public void Clear() => _born.Clear();
        public void Clear(bool withChildren) => _born.Clear();
        public void Emit(int count)
        {
            int room = main.maxParticles - particleCount;
            for (int i = 0; i < count && i < room; i++) _born.Add(Time.time);
        }
    }
}
