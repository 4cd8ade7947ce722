// Stand-in for the Unity engine's ParticleSystem and ParticleSystemRenderer: the modules keep their settings,
// and the system really simulates its particles by the game clock (emission over time and bursts from its
// shape, Emit, gravity, forces, drag, velocity over lifetime, lifetimes running out). It catches up whenever
// it is touched; particles don't collide with the world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }

    public partial class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = curve = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The value at a moment (0..1 of the lifetime or duration), between the two bounds at lerpFactor.</summary>
            public float Evaluate(float time, float lerpFactor = 0.5f) => mode switch
            {
                ParticleSystemCurveMode.Constant => constant,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curve?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
            };
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasSize3D, hasLifetime, hasRotation, hasRotation3D, hasAngular3D;
            Vector3 p, v, s3, r3, a3;
            float s, life, r;
            public Vector3 position { get => p; set { p = value; hasPosition = true; } }
            public Vector3 velocity { get => v; set { v = value; hasVelocity = true; } }
            public float startSize { get => s; set { s = value; hasSize = true; } }
            public Vector3 startSize3D { get => s3; set { s3 = value; hasSize3D = true; } }
            public float startLifetime { get => life; set { life = value; hasLifetime = true; } }
            public float rotation { get => r; set { r = value; hasRotation = true; } }
            public Vector3 rotation3D { get => r3; set { r3 = value; hasRotation3D = true; } }
            public Vector3 angularVelocity3D { get => a3; set { a3 = value; hasAngular3D = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Particle
        {
            public Vector3 position, velocity, startSize3D, rotation3D, angularVelocity3D;
            public float startLifetime, remainingLifetime, startSize;
            internal float seed;
        }

        /// <summary>A module's settings; copying a system copies them.</summary>
        public class Module
        {
            public bool enabled;
            internal Module Copy() => (Module)MemberwiseClone();
        }

        public class MainModule : Module
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public bool startRotation3D, startSize3D;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public float simulationSpeed = 1f;
        }

        public class EmissionModule : Module
        {
            internal Burst[] bursts = new Burst[0];
            public MinMaxCurve rateOverTime = 10f;
            public int burstCount { get => bursts.Length; set => Array.Resize(ref bursts, value); }
            public Burst GetBurst(int index) => bursts[index];
            public void SetBurst(int index, Burst burst) => bursts[index] = burst;
            public void SetBursts(Burst[] list) => bursts = (Burst[])list.Clone();
            public EmissionModule() => enabled = true;
        }

        public class ShapeModule : Module
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f;
            public Vector3 position, rotation, scale = Vector3.one;
            public ShapeModule() => enabled = true;
        }

        public class ForceOverLifetimeModule : Module
        {
            public MinMaxCurve x, y, z;
            public ParticleSystemSimulationSpace space;
        }

        public class VelocityOverLifetimeModule : Module
        {
            public MinMaxCurve x, y, z, radial;
            public ParticleSystemSimulationSpace space;
        }

        public class RotationOverLifetimeModule : Module
        {
            public MinMaxCurve x, y, z = new MinMaxCurve(Mathf.PI / 4f);
            public bool separateAxes;
        }

        public class SizeOverLifetimeModule : Module
        {
            public MinMaxCurve size = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        }

        public class LimitVelocityOverLifetimeModule : Module
        {
            public MinMaxCurve limit = 1f, drag = 0f;
            public float dampen;
            public bool multiplyDragByParticleSize = true, multiplyDragByParticleVelocity;
        }

        public class CollisionModule : Module
        {
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public LayerMask collidesWith = -1;
            public MinMaxCurve bounce = 1f, dampen = 0f, lifetimeLoss = 0f;
            public float radiusScale = 1f;
        }

        /// <summary>
        /// Keeps only the enabled flag and draws no trails; Unity's trail module also holds
        /// lifetime, width and other settings.
        /// </summary>
        public class TrailModule : Module { }

        MainModule mainModule = new();
        EmissionModule emissionModule = new();
        ShapeModule shapeModule = new();
        ForceOverLifetimeModule forceModule = new();
        VelocityOverLifetimeModule velocityModule = new();
        RotationOverLifetimeModule rotationModule = new();
        SizeOverLifetimeModule sizeModule = new();
        LimitVelocityOverLifetimeModule limitModule = new();
        CollisionModule collisionModule = new();
        TrailModule trailModule = new();

        List<Particle> particles = new();
        bool playing = true, emitting = true, paused, started;
        float systemTime, clock = float.NaN, toEmit;

        T Touch<T>(T module) { Catch(); return module; }
        public MainModule main => Touch(mainModule);
        public EmissionModule emission => Touch(emissionModule);
        public ShapeModule shape => Touch(shapeModule);
        public ForceOverLifetimeModule forceOverLifetime => Touch(forceModule);
        public VelocityOverLifetimeModule velocityOverLifetime => Touch(velocityModule);
        public RotationOverLifetimeModule rotationOverLifetime => Touch(rotationModule);
        public SizeOverLifetimeModule sizeOverLifetime => Touch(sizeModule);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => Touch(limitModule);
        public CollisionModule collision => Touch(collisionModule);
        public TrailModule trails => Touch(trailModule);

        internal override Component CloneComponent()
        {
            var copy = (ParticleSystem)base.CloneComponent();
            copy.mainModule = (MainModule)mainModule.Copy();
            copy.emissionModule = (EmissionModule)emissionModule.Copy();
            copy.emissionModule.bursts = (Burst[])emissionModule.bursts.Clone();
            copy.shapeModule = (ShapeModule)shapeModule.Copy();
            copy.forceModule = (ForceOverLifetimeModule)forceModule.Copy();
            copy.velocityModule = (VelocityOverLifetimeModule)velocityModule.Copy();
            copy.rotationModule = (RotationOverLifetimeModule)rotationModule.Copy();
            copy.sizeModule = (SizeOverLifetimeModule)sizeModule.Copy();
            copy.limitModule = (LimitVelocityOverLifetimeModule)limitModule.Copy();
            copy.collisionModule = (CollisionModule)collisionModule.Copy();
            copy.trailModule = (TrailModule)trailModule.Copy();
            copy.particles = new List<Particle>();
            copy.started = false;
            copy.clock = float.NaN;
            return copy;
        }

        public int particleCount { get { Catch(); return particles.Count; } }
        public bool isPlaying { get { Catch(); return playing && !paused; } }
        public bool isEmitting { get { Catch(); return playing && emitting && !paused; } }
        public bool isStopped { get { Catch(); return !playing; } }
        public bool isPaused { get { Catch(); return paused; } }
        public float time { get { Catch(); return systemTime; } set { Catch(); systemTime = value; } }

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Catch();
                if (!ps.playing || !ps.emitting) ps.systemTime = 0f;
                ps.playing = ps.emitting = true;
                ps.paused = false;
                ps.toEmit = 0f;
            }
        }

        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Catch();
                ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear || ps.particles.Count == 0) { ps.playing = false; ps.particles.Clear(); ps.systemTime = 0f; }
            }
        }

        public void Pause(bool withChildren = true) { foreach (var ps in Family(withChildren)) { ps.Catch(); ps.paused = true; } }
        public void Clear(bool withChildren = true) { foreach (var ps in Family(withChildren)) { ps.Catch(); ps.particles.Clear(); } }

        /// <summary>Fast-forwards by t seconds and leaves the system paused, as the engine does.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Catch();
                if (restart) { ps.particles.Clear(); ps.systemTime = 0f; ps.playing = ps.emitting = true; }
                ps.paused = false;
                // Steps are at most 0.05 s whatever fixedTimeStep says; Unity, when it is true,
                // steps by the fixed time step from the project settings.
                ps.Advance(t);
                ps.paused = true;
            }
        }

        public void Emit(int count) { Catch(); for (int i = 0; i < count; i++) Spawn(null); }
        public void Emit(EmitParams emitParams, int count) { Catch(); for (int i = 0; i < count; i++) Spawn(emitParams); }

        public int GetParticles(Particle[] into) { Catch(); int n = Math.Min(into.Length, particles.Count); particles.CopyTo(0, into, 0, n); return n; }

        /// <summary>Plays the frames the game clock has moved on since the system was last touched.</summary>
        void Catch()
        {
            // The renderer is added at the first touch here; in Unity it comes with the particle
            // system as soon as that is added.
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            // Play on awake and the clock both start at the first touch, so no time before it is
            // simulated; Unity starts playing when the object wakes.
            if (!started) { started = true; playing = emitting = mainModule.playOnAwake; }
            if (float.IsNaN(clock)) clock = Time.time;
            float dt = Time.time - clock;
            clock = Time.time;
            if (dt > 0f && !paused && gameObject.activeInHierarchy && !gameObject.asset) Advance(dt * mainModule.simulationSpeed);
        }

        void Advance(float dt)
        {
            for (float left = dt; left > 1e-6f; left -= 0.05f) Step(Mathf.Min(left, 0.05f));
        }

        void Step(float dt)
        {
            if (playing && emitting)
            {
                float before = systemTime, duration = Mathf.Max(0.0001f, mainModule.duration);
                systemTime += dt;
                if (emissionModule.enabled)
                {
                    toEmit += emissionModule.rateOverTime.Evaluate(Mathf.Clamp01(before / duration), Random.value) * dt;
                    for (; toEmit >= 1f; toEmit -= 1f) Spawn(null);
                    // A cycle count of 0 gives one cycle here; in Unity it repeats the burst
                    // without end.
                    foreach (var b in emissionModule.bursts)
                        for (int cycle = 0; cycle < Math.Max(1, b.cycleCount); cycle++)
                        {
                            float at = b.time + cycle * b.repeatInterval;
                            if (at >= before && at < systemTime && Random.value <= b.probability)
                                for (int n = Mathf.RoundToInt(b.count.Evaluate(0f, Random.value)); n > 0; n--) Spawn(null);
                        }
                }
                if (systemTime >= duration)
                {
                    if (mainModule.loop) systemTime -= duration;
                    else emitting = false;
                }
            }
            // Gravity is fixed here; Unity scales Physics.gravity, which a game can change.
            var gravity = new Vector3(0f, -9.81f, 0f);
            // Custom space counts as local here; Unity simulates a custom system in the space of
            // its chosen transform.
            bool world = mainModule.simulationSpace == ParticleSystemSimulationSpace.World;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { particles.RemoveAt(i); continue; }
                float age = 1f - p.remainingLifetime / Mathf.Max(0.0001f, p.startLifetime);
                p.velocity += gravity * mainModule.gravityModifier.Evaluate(age, p.seed) * dt;
                if (forceModule.enabled)
                {
                    var f = new Vector3(forceModule.x.Evaluate(age, p.seed), forceModule.y.Evaluate(age, p.seed), forceModule.z.Evaluate(age, p.seed));
                    p.velocity += Direction(f, forceModule.space, world) * dt;
                }
                // Only the drag is applied; the speed limit, dampen and
                // multiplyDragByParticleVelocity are ignored, whereas Unity clamps each particle's
                // speed to the limit.
                if (limitModule.enabled)
                {
                    float drag = limitModule.drag.Evaluate(age, p.seed) * (limitModule.multiplyDragByParticleSize ? p.startSize : 1f);
                    p.velocity *= Mathf.Max(0f, 1f - drag * dt);
                }
                var extra = Vector3.zero;
                if (velocityModule.enabled)
                {
                    extra = Direction(new Vector3(velocityModule.x.Evaluate(age, p.seed), velocityModule.y.Evaluate(age, p.seed), velocityModule.z.Evaluate(age, p.seed)), velocityModule.space, world);
                    var centre = world ? transform.position : Vector3.zero;
                    extra += (p.position - centre).normalized * velocityModule.radial.Evaluate(age, p.seed);
                }
                p.position += (p.velocity + extra) * dt;
                // Rotation over lifetime and size over lifetime are not applied here, and
                // startRotation3D is ignored, unlike Unity, where enabled modules act on every
                // particle.
                p.rotation3D += p.angularVelocity3D * dt;
                particles[i] = p;
            }
            // done once it has stopped emitting and its last particle is gone
            if (playing && !emitting && particles.Count == 0) playing = false;
        }

        /// <summary>A vector given in one space, in the space the particles live in.</summary>
        Vector3 Direction(Vector3 v, ParticleSystemSimulationSpace space, bool world) =>
            space == ParticleSystemSimulationSpace.World == world ? v : world ? transform.rotation * v : Quaternion.Inverse(transform.rotation) * v;

        void Spawn(EmitParams? given)
        {
            if (particles.Count >= mainModule.maxParticles) return;
            var e = given ?? default;
            float seed = Random.value;
            var (at, dir) = given.HasValue && !e.applyShapeToPosition ? (Vector3.zero, Vector3.forward) : FromShape();
            bool world = mainModule.simulationSpace == ParticleSystemSimulationSpace.World;
            var p = new Particle { seed = seed };
            p.position = e.hasPosition ? e.position + (world ? transform.rotation * at : at) : world ? transform.TransformPoint(at) : at;
            p.velocity = e.hasVelocity ? e.velocity : (world ? transform.rotation * dir : dir) * mainModule.startSpeed.Evaluate(0f, Random.value);
            p.startLifetime = p.remainingLifetime = e.hasLifetime ? e.startLifetime : mainModule.startLifetime.Evaluate(0f, Random.value);
            p.startSize = e.hasSize ? e.startSize : mainModule.startSize.Evaluate(0f, Random.value);
            p.startSize3D = e.hasSize3D ? e.startSize3D : Vector3.one * p.startSize;
            p.rotation3D = e.hasRotation3D ? e.rotation3D : new Vector3(0f, 0f, e.hasRotation ? e.rotation : mainModule.startRotation.Evaluate(0f, Random.value) * Mathf.Rad2Deg);
            p.angularVelocity3D = e.hasAngular3D ? e.angularVelocity3D : Vector3.zero;
            if (p.remainingLifetime > 0f) particles.Add(p);
        }

        /// <summary>A start point and direction in the system's own space, from its shape.</summary>
        (Vector3 at, Vector3 dir) FromShape()
        {
            var s = shapeModule;
            if (!s.enabled) return (Vector3.zero, Vector3.forward);
            Vector3 at, dir;
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)).normalized;
                    if (dir == Vector3.zero) dir = Vector3.up;
                    if (s.shapeType == ParticleSystemShapeType.Hemisphere) dir.z = Mathf.Abs(dir.z);
                    at = dir * s.radius * Mathf.Pow(Random.value, 1f / 3f);
                    break;
                case ParticleSystemShapeType.Box:
                    at = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f));
                    dir = Vector3.forward;
                    break;
                case ParticleSystemShapeType.Circle:
                    var c = Random.insideUnitCircle;
                    at = new Vector3(c.x, c.y, 0f) * s.radius;
                    dir = at.sqrMagnitude > 0f ? at.normalized : Vector3.right;
                    break;
                case ParticleSystemShapeType.Cone:
                case ParticleSystemShapeType.ConeVolume:
                    var d = Random.insideUnitCircle;
                    at = new Vector3(d.x, d.y, 0f) * s.radius;
                    dir = (Vector3.forward * Mathf.Cos(s.angle * Mathf.Deg2Rad) + new Vector3(d.x, d.y, 0f) * Mathf.Sin(s.angle * Mathf.Deg2Rad)).normalized;
                    break;
                // Mesh, donut, edge, rectangle and box shell or edge shapes all emit from the
                // shape's origin along its forward axis here, unlike Unity.
                default:
                    at = Vector3.zero; dir = Vector3.forward;
                    break;
            }
            var turn = Quaternion.Euler(s.rotation);
            return (turn * Vector3.Scale(at, s.scale) + s.position, turn * dir);
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        Mesh[] meshList = new Mesh[0];

        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public Material trailMaterial;
        public float maxParticleSize = 0.5f, minParticleSize;
        public float normalDirection = 1f;
        public bool enableGPUInstancing = true;

        public Mesh mesh { get => meshList.Length > 0 ? meshList[0] : null; set => meshList = value != null ? new[] { value } : new Mesh[0]; }
        public int meshCount => meshList.Length;
        public int GetMeshes(Mesh[] meshes) { int n = Math.Min(meshes.Length, meshList.Length); Array.Copy(meshList, meshes, n); return n; }
        public void SetMeshes(Mesh[] meshes) => SetMeshes(meshes, meshes.Length);
        public void SetMeshes(Mesh[] meshes, int size) => meshList = meshes.Take(size).ToArray();

        /// <summary>Whether mesh particles can be drawn instanced: in mesh mode with a material whose shader the renderer supports.</summary>
        internal bool supportsMeshInstancing => renderMode == ParticleSystemRenderMode.Mesh && sharedMaterial != null && sharedMaterial.shader != null && sharedMaterial.shader.isSupported;
    }
}
