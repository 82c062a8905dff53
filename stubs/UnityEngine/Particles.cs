// Stand-in for the Unity engine: ParticleSystem with the modules the game sets (values held; no particle is simulated or drawn).
using System;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemCurveMode { Constant = 0, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = new MinMaxCurve(count); }
        }

        // Modules are views onto the system, so `var main = ps.main; main.loop = true;` changes the system, as in the engine.
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.duration; set => s.duration = Mathf.Max(.05f, value); }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = bursts == null ? Array.Empty<Burst>() : (Burst[])bursts.Clone();
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        // Settings (defaults as a new system has them).
        float duration = 5f;
        bool loop = true, playOnAwake = true;
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, rateOverTime = 10f;
        MinMaxGradient startColor = Color.white;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace simulationSpace;
        Burst[] bursts = Array.Empty<Burst>();
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        float shapeAngle = 25f, shapeRadius = 1f;
        Vector3 shapeScale = Vector3.one;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        // Nothing is simulated: no reader of particles is left (the game only starts, stops and emits).
        public void Play() { }
        /// <summary>
        /// withChildren and stopBehavior are ignored along with everything else, so child particle
        /// systems are not played or stopped with this one, as Unity does when withChildren is
        /// true.
        /// </summary>
        public void Play(bool withChildren) { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Emit(int count) { }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
