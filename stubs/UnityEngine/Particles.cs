// Stand-in for the Unity engine: ParticleSystem with the modules the game sets (values held; particles are counted, not drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) * .5f : constantMax;
            public float Evaluate(float time, float lerpFactor) => Mathf.Lerp(constantMin, constantMax, lerpFactor);
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Color color { get => colorMax; set { colorMax = value; colorMin = value; } }
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public Color Evaluate(float time) => colorMax;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time, repeatInterval, probability;
            public MinMaxCurve count;
            public int cycleCount;
            public short minCount { get => (short)count.constantMin; set => count.constantMin = value; }
            public short maxCount { get => (short)count.constantMax; set => count.constantMax = value; }
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = .01f; probability = 1f; }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) : this(time, count) { this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
        }

        // Modules are views onto the system, so `var main = ps.main; main.loop = true;` changes the system, as in the engine.
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.duration; set => s.duration = Mathf.Max(.05f, value); }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public bool useUnscaledTime { get => s.useUnscaledTime; set => s.useUnscaledTime = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
            public int burstCount { get => s.bursts.Length; set => Array.Resize(ref s.bursts, Math.Max(0, value)); }
            public void SetBursts(Burst[] bursts) => s.bursts = bursts == null ? Array.Empty<Burst>() : (Burst[])bursts.Clone();
            public void SetBursts(Burst[] bursts, int size) { s.bursts = new Burst[Math.Max(0, size)]; if (bursts != null) Array.Copy(bursts, s.bursts, Math.Min(size, bursts.Length)); }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts?.Length ?? 0, s.bursts.Length); if (n > 0) Array.Copy(s.bursts, bursts, n); return n; }
            public void SetBurst(int index, Burst burst) { var a = (Burst[])s.bursts.Clone(); a[index] = burst; s.bursts = a; }
            public Burst GetBurst(int index) => s.bursts[index];
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public float radiusThickness { get => s.shapeRadiusThickness; set => s.shapeRadiusThickness = value; }
            public float arc { get => s.shapeArc; set => s.shapeArc = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
        }

        // Settings (defaults as a new system has them).
        float duration = 5f, simulationSpeed = 1f;
        bool loop = true, prewarm, playOnAwake = true, useUnscaledTime, emissionEnabled = true, shapeEnabled = true;
        MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f, rateOverTime = 10f, rateOverDistance = 0f;
        MinMaxGradient startColor = Color.white;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace simulationSpace;
        ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        Burst[] bursts = Array.Empty<Burst>();
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        float shapeAngle = 25f, shapeRadius = 1f, shapeRadiusThickness = 1f, shapeArc = 360f;
        Vector3 shapeScale = Vector3.one, shapePosition, shapeRotation;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        // Playback: particles are lifetimes counting down.
        List<float> aliveList = new List<float>();
        ParticleSystem aliveOwner;
        // A copy made by Instantiate starts with no particles of its own.
        List<float> alive { get { if (!ReferenceEquals(aliveOwner, this)) { aliveList = new List<float>(); aliveOwner = this; } return aliveList; } }
        bool playing, paused, emitting, awakeChecked;
        float playTime, rateCarry;
        int burstsFired;

        public bool isPlaying => playing && !paused;
        public bool isPaused => paused;
        public bool isStopped => !playing && alive.Count == 0;
        public bool isEmitting => playing && emitting && !paused;
        public int particleCount => alive.Count;
        public float time { get => playTime; set => playTime = Mathf.Max(0f, value); }
        public float totalTime => playTime;
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) yield return p;
        }
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Family(withChildren)) p.Start(); }
        void Start()
        {
            awakeChecked = true;
            if (paused) { paused = false; return; }
            if (playing) return;
            playing = emitting = true; playTime = 0f; burstsFired = 0; rateCarry = 0f;
            FireBursts();
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren))
            {
                p.emitting = p.paused = p.playing = false; p.awakeChecked = true;
                // Particles already emitted live out their lifetime unless cleared.
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.alive.Clear();
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Family(withChildren)) if (p.playing) p.paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Family(withChildren)) p.alive.Clear(); }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var p in Family(withChildren)) if (p.playing || p.alive.Count > 0) return true; return false; }
        public void Emit(int count) { for (int i = 0; i < count && alive.Count < maxParticles; i++) alive.Add(startLifetime.constantMax); }
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var p in Family(withChildren)) { if (restart) { p.alive.Clear(); p.playing = false; p.Start(); } p.Advance(t); p.paused = true; }
        }

        void FireBursts()
        {
            for (int i = 0; i < bursts.Length; i++)
                if ((burstsFired & (1 << Math.Min(i, 30))) == 0 && playTime >= bursts[i].time)
                {
                    burstsFired |= 1 << Math.Min(i, 30);
                    if (emissionEnabled) Emit(Mathf.RoundToInt(bursts[i].count.constantMax) * Math.Max(1, bursts[i].cycleCount));
                }
        }
        void Advance(float dt)
        {
            for (int i = alive.Count - 1; i >= 0; i--) if ((alive[i] -= dt) <= 0f) alive.RemoveAt(i);
            if (!playing || paused) return;
            if (emitting)
            {
                playTime += dt;
                FireBursts();
                if (emissionEnabled)
                {
                    rateCarry += rateOverTime.constantMax * dt;
                    int n = (int)rateCarry; rateCarry -= n; Emit(n);
                }
                if (playTime >= duration)
                {
                    if (loop) { playTime %= duration; burstsFired = 0; FireBursts(); }
                    else emitting = false;
                }
            }
            if (!emitting && alive.Count == 0) playing = false;
        }

        internal override void EngineOnDisable() { playing = emitting = paused = false; alive.Clear(); awakeChecked = false; }
        internal override void EngineUpdate()
        {
            if (!awakeChecked) { awakeChecked = true; if (playOnAwake) Play(false); }
            Advance((useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * simulationSpeed);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = .5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}
