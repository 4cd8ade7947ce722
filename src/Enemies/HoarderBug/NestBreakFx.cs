/*
 * Plays a one-shot burst of dust puffs and tumbling clods at a given pose, then destroys itself.
 * Play makes a GameObject with this component and feeds one seeded Random first to Dust and then
 * to Clods, so a seed always gives the same burst; each particle system comes from MakeSystem and
 * is kept in systems. Advance runs each frame in play mode, or on each Step call in edit mode: it
 * ages the burst, fades the copied dust material and, once Lifetime has passed, destroys that copy
 * and the object. Arc is a standalone helper for a parabolic path between two points.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug
{
    public sealed class NestBreakFx : MonoBehaviour
    {
        /// <summary>
        /// A null Dust skips the dust, and a null Clod skips all clods, dark ones included. A null
        /// DarkClod makes every clod plain.
        /// </summary>
        public sealed class Materials
        {
            public Material Dust;
            public Material Clod;
            public Material DarkClod;
        }

        /// <summary>
        /// DustSeconds is both the dust particle lifetime and the point where DustAlpha reaches
        /// zero. Clods live ClodsStay + ClodsFade = 5.5 s, inside Lifetime (6 s), after which the
        /// whole object is destroyed.
        /// </summary>
        public const float DustSeconds = 3.2f;
        public const float ClodsStay = 4f;
        public const float ClodsFade = 1.5f;
        public const float Lifetime = 6f;
        public const int DustPuffs = 46;
        public const int ClodsMin = 10;
        public const int ClodsMax = 20;

        /// <summary>
        /// Every system MakeSystem creates; Advance steps these by hand in edit mode.
        /// </summary>
        private readonly List<ParticleSystem> systems = new List<ParticleSystem>();

        /// <summary>
        /// A per-burst copy of the dust material, created in Dust and destroyed in Advance. It
        /// stays null when no dust was played.
        /// </summary>
        private Material dust;
        private Color dustColour;
        private float age;

        /// <summary>
        /// volume is in this object's local space, since every emit point goes through
        /// TransformPoint. collideWith is the layer mask used for clod collisions.
        /// </summary>
        public static NestBreakFx Play(Vector3 pivot, Quaternion turn, Bounds volume,
            Materials materials, int seed, int collideWith)
        {
            var fx = new GameObject("BestiaryRedux NestBreak");
            fx.transform.SetPositionAndRotation(pivot, turn);
            var component = fx.AddComponent<NestBreakFx>();
            // The dust draws come first, then the clod count, then the clods, all from this one
            // Random. Reordering these calls changes what a given seed produces.
            var rng = new System.Random(seed);

            if (materials.Dust != null)
            {
                component.Dust(materials.Dust, volume, rng);
            }

            if (materials.Clod != null)
            {
                // Next(11) gives 0 to 10, so count runs from 10 to 20 inclusive.
                var count = ClodsMin + rng.Next(ClodsMax - ClodsMin + 1);
                // Integer two fifths: a count of 17 gives 6 dark and 11 plain clods, and a count
                // of 10 gives 4 dark.
                var dark = materials.DarkClod != null ? count * 2 / 5 : 0;
                var meshes = new[] { ClodMesh(seed, 0), ClodMesh(seed, 1) };
                component.Clods(materials.Clod, meshes, volume, count - dark, rng, collideWith);
                if (dark > 0)
                {
                    component.Clods(materials.DarkClod, meshes, volume, dark, rng, collideWith);
                }
            }

            return component;
        }

        private void Dust(Material source, Bounds volume, System.Random rng)
        {
            // Copying the material lets the alpha fade touch only this burst and not the shared
            // source material.
            dust = new Material(source) { name = source.name + " (break)" };
            dustColour = NestLook.Dust;
            // Puffs start invisible; Advance raises the alpha from the first update on.
            SetDustAlpha(0f);

            var stream = MakeSystem("Dust", dust, ParticleSystemRenderMode.Billboard);
            var grow = stream.sizeOverLifetime;
            grow.enabled = true;
            // The curve times 3.9 starts at about 1 (0.25641024 × 3.9) and ends at 3.9, so a puff
            // of start size 0.8 grows to about 3.1.
            grow.size = new ParticleSystem.MinMaxCurve(3.9f,
                AnimationCurve.Linear(0f, 0.25641024f, 1f, 1f));

            var slow = stream.limitVelocityOverLifetime;
            slow.enabled = true;
            slow.drag = 0.9f;
            // Drag is not scaled by particle size, so puffs are not braked harder as they grow.
            slow.multiplyDragByParticleSize = false;

            // The emission module is disabled in MakeSystem, so only the Emit calls below create
            // particles.
            stream.Play(false);
            for (var i = 0; i < DustPuffs; i++)
            {
                var angle = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                var spread = (float)rng.NextDouble();
                // The radius fraction is uniform, so points cluster toward the centre of the
                // ellipse spanned by the volume's horizontal extents. Heights run from 0.2 above
                // the volume's floor to its top.
                var at = new Vector3(
                    volume.center.x + Mathf.Cos(angle) * spread * volume.extents.x,
                    Mathf.Lerp(volume.min.y + 0.2f, volume.max.y, (float)rng.NextDouble()),
                    volume.center.z + Mathf.Sin(angle) * spread * volume.extents.z);
                var speed = 0.6f + 1.2f * (float)rng.NextDouble();
                // Each puff moves outward along its own angle at 0.6 to 1.8 horizontally and 0.25
                // to 0.85 upward. The velocity is rotated into world space because the systems
                // simulate in world space.
                var emit = new ParticleSystem.EmitParams
                {
                    position = transform.TransformPoint(at),
                    velocity = transform.rotation * new Vector3(Mathf.Cos(angle) * speed,
                        0.25f + 0.6f * (float)rng.NextDouble(),
                        Mathf.Sin(angle) * speed),
                    startSize = 0.8f + 1.2f * (float)rng.NextDouble(),
                    startLifetime = DustSeconds,
                    rotation = (float)(rng.NextDouble() * 360.0)
                };
                stream.Emit(emit, 1);
            }
        }

        // Rises quickly, then thins to nothing by DustSeconds.
        internal static float DustAlpha(float t) =>
            Mathf.Clamp01(Mathf.Min(0.85f, t * 6f) * (1f - t / DustSeconds));

        /// <summary>
        /// This does nothing when there is no dust copy, so Advance can call it unconditionally.
        /// Only the alpha changes; the rgb stays that of dustColour.
        /// </summary>
        private void SetDustAlpha(float alpha)
        {
            if (dust == null)
            {
                return;
            }

            dust.SetColor("_BaseColor", new Color(dustColour.r, dustColour.g, dustColour.b, alpha));
        }

        private void Clods(Material material, Mesh[] meshes, Bounds volume, int count,
            System.Random rng, int collideWith)
        {
            // Clods render as meshes aligned in world space, so their per-axis rotation applies.
            // Shadows are turned back on here after MakeSystem switched them off.
            var stream = MakeSystem("Clods", material, ParticleSystemRenderMode.Mesh);
            var render = stream.GetComponent<ParticleSystemRenderer>();
            render.SetMeshes(meshes);
            render.alignment = ParticleSystemRenderSpace.World;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            var main = stream.main;
            main.gravityModifier = 1f;
            // Full gravity makes clods fall. startRotation3D lets EmitParams.rotation3D set a
            // separate angle on each axis.
            main.startRotation3D = true;

            var shrink = stream.sizeOverLifetime;
            shrink.enabled = true;
            const float lifetime = ClodsStay + ClodsFade;
            // Size holds at 1 for the first 4 / 5.5 ≈ 0.73 of a clod's life, then shrinks linearly
            // to nothing over the last 1.5 s.
            shrink.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(ClodsStay / lifetime, 1f),
                new Keyframe(1f, 0f)));

            var hit = stream.collision;
            hit.enabled = true;
            hit.type = ParticleSystemCollisionType.World;
            hit.mode = ParticleSystemCollisionMode.Collision3D;
            hit.collidesWith = collideWith;
            hit.bounce = 0.25f;
            hit.dampen = 0.5f;
            // lifetimeLoss 0 means bounces never shorten a clod's life, so it keeps the fixed
            // stay-then-shrink timing. radiusScale 0.6 lets clods sit closer to surfaces than
            // their size.
            hit.lifetimeLoss = 0f;
            hit.radiusScale = 0.6f;
            hit.quality = ParticleSystemCollisionQuality.High;

            stream.Play(false);
            for (var i = 0; i < count; i++)
            {
                var angle = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                // ClodsFade (1.5) doubles as the lowest outward speed, so the throw runs from 1.5
                // to 4.5. Changing the fade time also changes how far clods fly.
                var speed = ClodsFade + 3f * (float)rng.NextDouble();
                var size = 0.08f + 0.14f * (float)rng.NextDouble();
                // Clods start on a 0.4 circle around the volume's centre. Their height lies
                // between 0.5 above the floor and the larger of 0.6 above the floor or 0.8 ×
                // max.y; with min.y 0 and max.y 2 that is 0.5 to 1.6.
                var at = new Vector3(
                    volume.center.x + Mathf.Cos(angle) * 0.4f,
                    Mathf.Lerp(volume.min.y + 0.5f, Mathf.Max(volume.min.y + 0.6f, volume.max.y * 0.8f),
                        (float)rng.NextDouble()),
                    volume.center.z + Mathf.Sin(angle) * 0.4f);
                // Sizes run from 0.08 to 0.22 and are squashed to 0.8 in y. Random spin goes up to
                // 340 degrees per second on each axis.
                var emit = new ParticleSystem.EmitParams
                {
                    position = transform.TransformPoint(at),
                    velocity = transform.rotation * new Vector3(
                        Mathf.Cos(angle) * speed, 2.5f + 4f * (float)rng.NextDouble(), Mathf.Sin(angle) * speed),
                    startSize3D = new Vector3(size, size * 0.8f, size),
                    startLifetime = lifetime,
                    rotation3D = new Vector3((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f,
                        (float)rng.NextDouble() * 360f),
                    angularVelocity3D = new Vector3((float)rng.NextDouble() * 340f, (float)rng.NextDouble() * 340f,
                        (float)rng.NextDouble() * 340f)
                };
                stream.Emit(emit, 1);
            }
        }

        // An icosahedron with each corner pushed in or out at random, every face with its own
        // vertices so it shades flat.
        public static Mesh ClodMesh(int seed, int variant)
        {
            // Mixing in variant makes the two meshes of one burst differ, while the same seed and
            // variant always rebuild the same shape.
            var rng = new System.Random(seed * 31 + variant);
            var phi = (1f + Mathf.Sqrt(5f)) / 2f;
            var source = new[]
            {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0),
                new Vector3(1, -phi, 0), new Vector3(0, -1, phi), new Vector3(0, 1, phi),
                new Vector3(0, -1, -phi), new Vector3(0, 1, -phi), new Vector3(phi, 0, -1),
                new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1)
            };
            for (var i = 0; i < source.Length; i++)
            {
                // Each corner is set to a random radius between 0.75 and 1.15.
                source[i] = source[i].normalized * (0.75f + 0.4f * (float)rng.NextDouble());
            }

            // Twenty triangles, as three corner indices each.
            var faces = new[]
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1
            };
            // Sixty unshared vertices with triangles 0..59, so RecalculateNormals gives each face
            // its own flat normal.
            var vertices = new Vector3[faces.Length];
            var triangles = new int[faces.Length];
            for (var i = 0; i < faces.Length; i++)
            {
                vertices[i] = source[faces[i]];
                triangles[i] = i;
            }

            var mesh = new Mesh { name = string.Format("BestiaryRedux NestClod{0}", variant), vertices = vertices,
                triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private ParticleSystem MakeSystem(string name, Material material, ParticleSystemRenderMode mode)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            var stream = child.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first so its main settings such as duration are
            // changed while it is not playing.
            stream.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = stream.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = Lifetime;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // 100 covers the 46 dust puffs or the at most 20 clods a single system receives.
            main.maxParticles = 100;

            var emission = stream.emission;
            // Emission and shape are off, so particles appear only through Emit, at the exact
            // positions given.
            emission.enabled = false;

            var shape = stream.shape;
            shape.enabled = false;

            var render = child.GetComponent<ParticleSystemRenderer>();
            render.renderMode = mode;
            render.sharedMaterial = material;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = true;

            systems.Add(stream);
            return stream;
        }

        /// <summary>
        /// Runs only in play mode; in edit mode the burst advances only through Step.
        /// </summary>
        private void Update()
        {
            if (Application.isPlaying)
            {
                Advance(Time.deltaTime, false);
            }
        }

        // The same arithmetic a frame does, for the edit-mode preview, whose particle systems do
        // not move on their own.
        public void Step(float dt) => Advance(dt, true);

        /// <summary>
        /// simulate steps each system by dt without restarting, for when the player loop is not
        /// moving them. Either way, age drives the fade and the teardown.
        /// </summary>
        private void Advance(float dt, bool simulate)
        {
            age += dt;
            if (simulate)
            {
                foreach (var stream in systems)
                {
                    if (stream != null)
                    {
                        stream.Simulate(dt, true, false, false);
                    }
                }
            }

            // Example fade values: age 0.1 gives 0.6 × 0.969 ≈ 0.58, age 1 gives 0.85 × 0.6875 ≈
            // 0.58, and from 3.2 s on the alpha is 0.
            SetDustAlpha(DustAlpha(age));

            // Before Lifetime, only the fade happens; at or after it, the burst tears itself down.
            if (age < Lifetime)
            {
                return;
            }

            if (Application.isPlaying)
            {
                // The material copy is not owned by the GameObject, so it is destroyed explicitly.
                // Edit mode uses DestroyImmediate because Destroy is not allowed there.
                if (dust != null)
                {
                    Destroy(dust);
                }

                Destroy(gameObject);
            }
            else
            {
                if (dust != null)
                {
                    DestroyImmediate(dust);
                }

                DestroyImmediate(gameObject);
            }
        }

        // A point on an arc from one end to the other: u runs 0 (from) to 1 (to), and the top of
        // the arc sits apex above the higher end.
        public static Vector3 Arc(Vector3 from, Vector3 to, float apex, float u)
        {
            // Only y is replaced below; x and z move linearly with u.
            var line = Vector3.Lerp(from, to, u);
            // Apex is kept at least 0.01, so top is strictly above both ends and both square roots
            // are positive.
            var top = Mathf.Max(from.y, to.y) + Mathf.Max(0.01f, apex);

            var rise = Mathf.Sqrt(top - from.y);
            var fall = Mathf.Sqrt(top - to.y);
            // a is the u at which the peak sits. Sizing it by the square roots of the two drops
            // gives both halves the same curvature, (rise + fall)², so they join as one parabola.
            // Example: ends at y 0 and 3 with apex 1 give top 4, rise 2, fall 1 and a = 2/3, and u
            // = 0 and u = 1 land back on 0 and 3.
            var a = rise / (rise + fall);
            line.y = u <= a
                ? top - (top - from.y) * Sq((a - u) / a)
                : top - (top - to.y) * Sq((u - a) / (1f - a));
            return line;
        }

        private static float Sq(float x) => x * x;
    }
}
