/*
 * Builds nest meshes procedurally from a NestSettings preset. Each stage becomes a signed distance
 * field made of leaning fluted columns, low foot mounds, noise lumps, carved tunnels with lips and
 * level-fitting extras, which SurfaceNets samples on a grid to make triangles. Generate is the
 * entry point: Use stores the settings, the rebuilt stages and a cleared column layout in
 * thread-static fields that every helper reads, then builds a Shape for the chosen stage and
 * meshes it repeatedly while the grid step is tuned to the stage's triangle budget. Rims and
 * decals are recorded before the surface is split into render groups, because Shape.Group reads
 * which entrances and patches received them. A coarser level of detail, collision hulls,
 * thin-shell points, level contacts and, for a broken stage, a separately meshed loose chunk all
 * go into one Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug;

public static class NestGenerator
{
    // Everything below comes from NestSettings. Generate(settings, ...) makes them current;
    // each thread keeps its own current settings, stages and layout.
    [ThreadStatic]
    static NestSettings current;

    /// <summary>
    /// The order here is the order in which AddParts appends parts to a Result. The names are also
    /// the only keys that Split fills and Shape.Group returns.
    /// </summary>
    public static readonly string[] Groups = { "Shell", "Accent", "Tunnel", "Inside" };
    /// <summary>
    /// Used only by StageName. Index StageCount - 1 and above map to the broken stage, which
    /// matches MakeStages when the settings hold StageCount - 1 stages.
    /// </summary>
    public const int StageCount = 6;
    /// <summary>
    /// Thread-static fields start out null on every thread, so the Stages and Settings accessors
    /// rebuild them lazily there.
    /// </summary>
    [ThreadStatic]
    static Stage[] stages;
    [ThreadStatic]
    static List<Slot> layout;

    /// <summary>
    /// Rim and blotch sizes feed the ring cost in Generate. A full-detail rim has RimRows bands of
    /// RimSegments quads, so 14 * 2 * 2 = 56 triangles per entrance.
    /// </summary>
    const int RimSegments = 14;
    const int RimRows = 2;
    /// <summary>
    /// The level of detail gets a single band of 8 quads per entrance, which is 16 triangles.
    /// </summary>
    const int LodRimSegments = 8;
    const int LodRimRows = 1;
    /// <summary>
    /// Each patch decal has 3 triangles per segment, one fan triangle and two band triangles, so 24
    /// triangles per patch.
    /// </summary>
    const int BlotchSegments = 8;
    /// <summary>
    /// Triangle cap for the loose chunk mesh. MeshChunk coarsens its grid until the count is at or
    /// below this.
    /// </summary>
    public const int ChunkBudget = 700;
    /// <summary>
    /// Also used as a small length throughout: the starting chunk grid step, several blend radii,
    /// and the lowest lodShare clamp.
    /// </summary>
    public const float ChunkStep = 0.05f;
    /// <summary>
    /// Pieces no taller than this qualify as the loose chunk. Adapt also uses it as the upper probe
    /// height when looking for a wall.
    /// </summary>
    public const float ChunkLength = 1.1f;

    static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    /// <summary>
    /// If Generate has not run on this thread, the helpers fall back to a default NestSettings with
    /// its own default seed.
    /// </summary>
    static NestSettings Settings => current ??= new();
    static Stage[] Stages => stages ??= MakeStages(Settings);
    static int Seed => Settings.seed;
    static float SkirtDepth => Settings.skirtDepth;

    /// <summary>
    /// Adds one extra stage after the configured ones: a broken copy of the last configured stage.
    /// The settings need at least one stage, because the last entry is indexed. A stage with no
    /// triangleBudget entry gets Budget 0, which turns off budget fitting, the flat base, the
    /// skirt, rims and decals.
    /// </summary>
    static Stage[] MakeStages(NestSettings settings)
    {
        var built = new Stage[settings.stages.Length + 1];
        for (var i = 0; i < settings.stages.Length; i++)
        {
            var s = settings.stages[i];
            built[i] = new Stage
            {
                Name = $"Nest_Stage{i + 1}",
                Height = s.height,
                Width = s.width,
                Columns = s.columns,
                Holes = s.holes,
                MainRadius = s.mainRadius,
                StepScale = s.stepScale,
                Budget = settings.triangleBudget != null && i < settings.triangleBudget.Length ? settings.triangleBudget[i] : 0,
                Number = i + 1,
            };
        }
        built[settings.stages.Length] = BrokenOf(built[settings.stages.Length - 1]);
        return built;
    }

    /// <summary>
    /// Stage is a struct, so the assignment copies it and the edits leave the source untouched.
    /// From keeps the source's 1-based Number, which StageIndex later turns back into an array
    /// index.
    /// </summary>
    static Stage BrokenOf(Stage from)
    {
        var broken = from;
        broken.Name = "Nest_Broken";
        broken.Broken = true;
        broken.From = from.Number;
        return broken;
    }

    /// <summary>
    /// Must run before any Shape is built. Clearing layout forces Layout to rebuild with the new
    /// seed instead of reusing columns placed for the previous settings on this thread.
    /// </summary>
    static void Use(NestSettings settings)
    {
        current = settings;
        stages = MakeStages(settings);
        layout = null;
    }

    /// <summary>
    /// For example, index 2 gives "Nest_Stage3", and index 5 or any higher index gives
    /// "Nest_Broken".
    /// </summary>
    public static string StageName(int index) => "Nest_" + (index >= StageCount - 1 ? "Broken" : $"Stage{index + 1}");

    // A copy of the preset with its shaping numbers nudged by up to `amount`, driven by the seed.
    // Amount 0 returns the preset unchanged.
    public static NestSettings Vary(NestSettings preset, float amount, int seed)
    {
        // With amount at or below zero the copy is returned before the seed is assigned, so it
        // keeps the preset's own seed.
        var s = preset.Copy();
        if (amount <= 0f)
            return s;

        // A seeded generator makes the same preset, amount and seed always give the same variant.
        // Every J call draws the next number, so reordering the calls below changes every jittered
        // value.
        var rng = new System.Random(seed * 31 + 17);
        // Returns a factor in 1 ± amount * spread. For example, amount 0.5 with spread 0.2 gives a
        // factor between 0.9 and 1.1.
        float J(float spread) => 1f + amount * spread * (float)(rng.NextDouble() * 2 - 1);

        s.seed = seed;
        // Index 0 is skipped because Layout always gives the first column height and radius shares
        // of 1.
        for (var i = 1; i < s.heightShares.Length; i++)
            s.heightShares[i] = Mathf.Clamp(s.heightShares[i] * J(0.2f), 0.35f, 1f);
        for (var i = 1; i < s.radiusShares.Length; i++)
            s.radiusShares[i] = Mathf.Clamp(s.radiusShares[i] * J(0.12f), 0.5f, 1.05f);
        s.sideLeanMax *= J(0.8f);
        s.mainLeanMax *= J(0.8f);
        // Keeps the outer spacing range at least one ChunkStep wide. For example, with a minimum
        // of 1.0 and a maximum jittered down to 1.02, the maximum becomes 1.05.
        s.outerSpacingMax = Mathf.Max(s.outerSpacingMin + ChunkStep, s.outerSpacingMax * J(0.1f));
        s.bulgeWave1 *= J(0.3f);
        s.lumps *= J(0.3f);
        // One factor is drawn and applied to every stage, so stage heights keep their ratios to
        // each other.
        var heightFactor = J(0.08f);
        foreach (var stage in s.stages)
            stage.height *= heightFactor;
        return s;
    }

    /// <summary>
    /// index is clamped into the stage array. brokenFrom is a 1-based stage number and only matters
    /// for the last (broken) index. chunk only matters for a broken stage.
    /// </summary>
    public static Result Generate(NestSettings settings, int index,
        NestSurroundings around = null, int brokenFrom = 0, bool chunk = false)
    {
        // Prepare runs before the Shape constructor queries the surroundings in Adapt, Free and
        // Walled.
        around?.Prepare();
        Use(settings);
        index = Mathf.Clamp(index, 0, Stages.Length - 1);
        // With five configured stages the array holds six. Index 5 with brokenFrom 3 breaks
        // Stage3. With brokenFrom 0 or 6 it uses the precomputed broken copy of Stage5.
        var stage = index == Stages.Length - 1 && brokenFrom >= 1 && brokenFrom < Stages.Length
            ? BrokenOf(Stages[brokenFrom - 1])
            : Stages[index];
        // A broken stage seeds its generator with its source stage's index, so its noise, feet,
        // entrances and patches match the intact stage it came from. Column shapes come from
        // Layout slot seeds, not from this generator.
        var shape = new Shape(stage, new System.Random(Seed + (stage.Broken ? stage.From - 1 : index) * 7919), around);
        if (stage.Broken && chunk)
            shape.TakeChunk();

        var step = Step(stage);
        // Rims and patches come off the budget first.
        var ringCost = stage.Budget > 0 ? shape.Holes.Count * RimSegments * RimRows * 2 + shape.BlotchCount * BlotchSegments * 3 : 0;
        // The surface is always allowed at least 100 triangles. With no budget, remaining is 0 and
        // none of the refining below runs.
        var remaining = stage.Budget > 0 ? Mathf.Max(100, stage.Budget - ringCost) : 0;
        // Meshing starts at double the base step, so the first attempt is coarse and cheap, and
        // later passes refine it.
        if (remaining > 0) step *= 2f;

        var surface = Mesh(shape, step);
        // Refine the grid step until the surface fits what is left of the budget.
        if (remaining > 0)
        {
            // Surface triangle count grows roughly with 1/step². For example, with 2000 triangles
            // against 4000 remaining, the step is scaled by 0.707/1.02 ≈ 0.693, giving about
            // 2000/0.48 ≈ 4160 triangles, slightly over; the loop below then trims that back.
            if (surface.Triangles < remaining * 0.8f)
            {
                step *= Mathf.Sqrt((float)surface.Triangles / remaining) / 1.02f;
                surface = Mesh(shape, step);
            }
            // Each pass coarsens by the square root of the overshoot plus 2%, for at most 12
            // passes. For example, 4160 triangles against 4000 scales the step by about 1.04,
            // which gives roughly 3845 triangles.
            for (var tries = 0; remaining > 0 && surface.Triangles > remaining && tries < 12; tries++)
            {
                step *= Mathf.Sqrt((float)surface.Triangles / remaining) * 1.02f;
                surface = Mesh(shape, step);
            }
        }

        // Lips follow the chosen step.
        shape.LipStep = step;
        // Rims and Blotches run with record set before the surface is split. This fills Rimmed and
        // Blotched, which Group reads to decide which mouths and patches fall back to Accent
        // triangles. For broken or unbudgeted stages the sets stay empty.
        var ringData = stage.Budget > 0 && !stage.Broken ? Join(shape.Rims(RimSegments, RimRows, true), shape.Blotches(BlotchSegments, true)) : null;
        var result = new Result
        {
            Name = stage.Name,
            Columns = stage.Columns,
            Entrances = shape.Holes.Count,
            Step = step,
            Budget = stage.Budget,
            OpenEdges = surface.OpenEdges(),
        };
        // Open edges are only logged. The result is still returned and carries the count.
        if (result.OpenEdges > 0) Debug.LogWarning($"[BestiaryRedux] {stage.Name}: {result.OpenEdges} open edges");
        // The triangle total includes the merged rim and decal triangles.
        result.Triangles = AddParts(result.Parts, surface.Split(shape), ringData);
        // high is the index of the first hull reaching above 1.8 m, or the solid count if none
        // does.
        var solids = shape.Solids(out var high);
        result.HighSolidsFrom = high;
        foreach (var solid in solids)
        {
            result.Solids.Add(solid.ToData());
            result.CollisionTriangles += solid.Triangles;
        }
        // Inward was counted by Orient while the surface was meshed.
        result.Above = surface.Above();
        result.Inward = surface.Inward;
        (result.OnWall, result.OnPipe, result.UnderCeiling, result.OnCrate, result.Buried) = shape.Adapted;
        result.Rims = shape.Rimmed.Count;
        result.Blotches = shape.Blotched.Count;
        result.Contacts.AddRange(shape.Contacts);
        // ThinPoints returns how many thin spots it found, which can exceed the six positions it
        // stores in ThinAt.
        if (!stage.Broken) result.Thin = shape.ThinPoints(surface, result.ThinAt);
        // Runs only when TakeChunk, called before meshing on a chunked broken stage, picked a
        // piece or clod.
        if (shape.HasChunk) MeshChunk(shape, result);
        // Hole.Dir points into the tunnel, so the negated direction faces out of the mouth.
        foreach (var hole in shape.Holes) result.Mouths.Add((hole.Mouth, -hole.Dir));

        // The level of detail is another mesh at a coarser step, aimed at a share of the triangles.
        var target = Mathf.Max(1, Mathf.RoundToInt(surface.Triangles * Settings.lodShare));
        // For example, share 0.25 doubles the step. The ChunkStep floor caps the first guess at
        // step / √0.05 ≈ 4.47 steps.
        var lodStep = step / Mathf.Sqrt(Mathf.Clamp(Settings.lodShare, ChunkStep, 1f));
        var lod = Mesh(shape, lodStep);
        // The count falls as the grid coarsens, but not smoothly, so the step is bisected to a band.
        var a = step; var b = step * 6f;
        for (var tries = 0; tries < 8 && (lod.Triangles > target * 1.05f || lod.Triangles < target * 0.85f); tries++)
        {
            // Too many triangles means the grid is too fine, so the lower end of the bracket moves
            // up.
            if (lod.Triangles > target * 1.05f) a = lodStep; else b = lodStep;
            lodStep = Mathf.Sqrt(a * b);
            lod = Mesh(shape, lodStep);
        }
        // Still too many: fall back to the coarse end, then refine until the sheet is closed.
        if (lod.Triangles > target * 1.05f)
        {
            lodStep = b;
            lod = Mesh(shape, lodStep);
        }
        // Each pass shrinks the step by 5%, for at most 12 passes, until no edge is used an odd
        // number of times. This can push the count back above the target.
        for (var tries = 0; lod.OpenEdges() > 0 && tries < 12; tries++)
        {
            lodStep *= 0.95f;
            lod = Mesh(shape, lodStep);
        }
        // With record off, only entrances that got a rim at full detail are drawn, so the LOD
        // split groups mouths the same way the full mesh does.
        var lodRimData = stage.Budget > 0 && !stage.Broken ? shape.Rims(LodRimSegments, LodRimRows, false) : null;
        result.LodTriangles = AddParts(result.Lod, lod.Split(shape), lodRimData);
        result.LodOpenEdges = lod.OpenEdges();
        if (result.LodOpenEdges > 0) Debug.LogWarning($"[BestiaryRedux] {stage.Name} LOD1: {result.LodOpenEdges} open edges");
        result.LodStep = lodStep;
        // Mesh leaves GridStep at the last LOD step, so the full-detail step is restored here.
        shape.GridStep = step;
        // A fingerprint of the rendered geometry, so two runs can be compared.
        result.Hash = HashOf(result);
        return result;
    }

    // Decals join the Accent part.
    static PartData Join(PartData a, PartData b)
    {
        if (a == null) return b;
        if (b == null) return a;
        return PartData.Merge(a, b);
    }

    /// <summary>
    /// Writes the decals into the Accent entry of parts, creating it if needed, so the caller's
    /// dictionary changes. Parts are appended in Groups order and the sum of their triangles is
    /// returned.
    /// </summary>
    static int AddParts(List<(string group, PartData data)> into, Dictionary<string, PartData> parts, PartData decals)
    {
        if (decals != null)
            parts["Accent"] = parts.TryGetValue("Accent", out var a) ? PartData.Merge(a, decals) : decals;
        var triangles = 0;
        foreach (var name in Groups)
            if (parts.TryGetValue(name, out var part))
            {
                into.Add((name, part));
                triangles += part.TriangleCount;
            }
        return triangles;
    }

    // The loose piece or clod meshed on its own within its budget, moved so its origin sits at the
    // middle of its base.
    static void MeshChunk(Shape shape, Result result)
    {
        // While OnlyChunk is set, Field returns only the chosen piece or clod. The finally block
        // clears it on every exit, including the early returns.
        shape.OnlyChunk = true;
        try
        {
            var step = ChunkStep;
            var surface = ChunkSurface(shape, step);
            // The step only ever grows here, by √(count/budget) plus 3% a pass. For example, 1400
            // triangles scales the step by about 1.457.
            for (var tries = 0; tries < 8 && surface.Triangles > ChunkBudget; tries++)
            {
                step *= Mathf.Sqrt(surface.Triangles / (float)ChunkBudget) * 1.03f;
                surface = ChunkSurface(shape, step);
            }
            // With no triangles, result.Chunk stays null.
            if (surface.Triangles == 0) return;
            PartData data = null;
            // Every render group of the chunk is merged into one part.
            foreach (var part in surface.Split(shape).Values)
                data = data == null ? part : PartData.Merge(data, part);
            if (data == null) return;

            var (min, max) = (data.Vertices[0], data.Vertices[0]);
            foreach (var v in data.Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            // The origin is the middle of the bounding box in x and z, at its lowest y. Vertices
            // are shifted so the mesh sits on its own origin, and ChunkAt records where that
            // origin was in the nest.
            var origin = new Vector3((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f);
            for (var i = 0; i < data.Vertices.Length; i++) data.Vertices[i] -= origin;
            result.Chunk = data;
            result.ChunkAt = origin;
            result.ChunkSize = max - min;
        }
        finally
        {
            shape.OnlyChunk = false;
        }
    }

    static Surface ChunkSurface(Shape shape, float step)
    {
        shape.GridStep = step;
        var (min, max) = shape.ChunkBounds();
        // The bounds are widened by one step so the grid border, which SurfaceNets treats as
        // outside, does not clip the piece. Chunks get no flat base, no skirt and no KeepClear.
        var surface = SurfaceNets.Build(shape.Field, min - Vector3.one * step, max + Vector3.one * step, step);
        surface.Orient(shape.Field);
        return surface;
    }

    // The surface at the given grid step; budgeted stages get a flat base and a skirt.
    static Surface Mesh(Shape shape, float step)
    {
        shape.GridStep = step;
        // Only budgeted stages get an extra step of padding. Shape.Min and Max already include a
        // 0.2 margin.
        var pad = shape.Budgeted ? Vector3.one * step : Vector3.zero;
        var min = shape.Min - pad;
        // Budgeted stages keep coincident sheets, which are then emitted two-sided.
        var surface = SurfaceNets.Build(shape.Field, min, shape.Max + pad, step, shape.Budgeted);
        // Flattening uses the padded minimum, so its grid rows line up with the sampled rows.
        if (shape.Budgeted) surface.FlattenBase(min.y, step, SkirtDepth);
        // Clearance runs after flattening and before Orient, so vertex normals come from the final
        // positions.
        shape.KeepClear(surface.Vertices);
        surface.Orient(shape.Field);
        return surface;
    }

    static int HashOf(Result r)
    {
        // A 32-bit FNV-1a hash over the raw float bits and the indices of every full and LOD part,
        // in list order.
        uint h = 2166136261;
        void Add(int v) { h = (h ^ (uint)v) * 16777619; }
        foreach (var (_, p) in r.Parts.Concat(r.Lod))
        {
            foreach (var v in p.Vertices) { Add(BitConverter.SingleToInt32Bits(v.x)); Add(BitConverter.SingleToInt32Bits(v.y)); Add(BitConverter.SingleToInt32Bits(v.z)); }
            foreach (var i in p.Triangles) Add(i);
        }
        return (int)h;
    }

    /// <summary>
    /// For example, height 3 with gridDivisor 40 gives 0.075. That is clamped to the settings' grid
    /// range, then scaled per stage.
    /// </summary>
    static float Step(Stage s) => Mathf.Clamp(s.Height / Settings.gridDivisor, Settings.gridMin, Settings.gridMax) * s.StepScale;

    /// <summary>
    /// Uniform in [min, max). Every call consumes one draw from rng.
    /// </summary>
    static float R(System.Random rng, float min, float max) => min + (float)rng.NextDouble() * (max - min);

    static Vector3 RandomFlat(System.Random rng)
    {
        var a = R(rng, 0f, Mathf.PI * 2);
        return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
    }

    // Smooth min/max on the distance fields: fillets where shapes meet, not a hard union.
    static float SMin(float a, float b, float k)
    {
        // A polynomial smooth minimum. When a and b differ by at least k it returns the plain
        // minimum. For example, a = b = 0 with k = 0.2 gives h = 0.5 and a result of -0.05, so
        // material is added where shapes meet.
        var h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
        return Mathf.Lerp(b, a, h) - k * h * (1 - h);
    }

    /// <summary>
    /// Negating the inputs and the result turns the smooth union into a smooth intersection. With a
    /// negated field it becomes a smooth subtraction.
    /// </summary>
    static float SMax(float a, float b, float k) => -SMin(-a, -b, k);

    static float[] HeightShares => Settings.heightShares;
    static float[] RadiusShares => Settings.radiusShares;

    /// <summary>
    /// A broken stage maps to its source stage's index. Other stages are found by name.
    /// </summary>
    static int StageIndex(Stage s) => s.Broken ? s.From - 1 : Array.FindIndex(Stages, x => x.Name == s.Name);

    // The columns, one by one: each stage's are the ones the previous stage ended with plus more.
    static List<Slot> Layout()
    {
        // Columns are placed once for all non-broken stages, so each stage's columns are a prefix
        // of the next stage's and a stage only adds columns on top of earlier ones.
        if (layout != null) return layout;
        // Seeded from the settings alone, so the layout does not depend on which stage is being
        // generated.
        var rng = new System.Random(Seed + 4242);
        var list = new List<Slot>();
        // Columns 1 and 2 must lie towards this direction from the main column. Later columns are
        // kept away from it.
        var center = RandomFlat(rng);
        for (var stage = 0; stage < Stages.Length - 1; stage++)
        {
            var target = Stages[stage];
            var main = target.MainRadius;
            // Starts after the columns earlier stages already placed. A stage with no more columns
            // than the list holds adds nothing.
            for (var i = list.Count; i < target.Columns; i++)
            {
                var heightShare = i == 0 ? 1 : HeightShares[i] * R(rng, Settings.heightJitterMin, Settings.heightJitterMax);
                var radiusShare = i == 0 ? 1 : RadiusShares[i] * R(rng, Settings.radiusJitterMin, Settings.radiusJitterMax);
                var reach = main * radiusShare;
                var baseAt = Vector3.zero;
                // The first column skips the search and stays at the origin until the final
                // centering. If 1000 tries find no good spot, the last candidate is kept anyway.
                for (var tries = 0; i > 0 && tries < 1000; tries++)
                {
                    // Column 1 grows off column 0, column 2 off column 0 or 1, and later columns
                    // off any placed column.
                    var other = list[rng.Next(i <= 2 ? Math.Min(i, 2) : list.Count)];
                    // The gap between bases is the two columns' radii added together, scaled by a
                    // random spacing factor.
                    baseAt = other.Base + RandomFlat(rng) * (reach + main * other.RadiusShare)
                        * (i <= 2 ? R(rng, Settings.peakSpacingMin, Settings.peakSpacingMax) : R(rng, Settings.outerSpacingMin, Settings.outerSpacingMax));
                    var away = baseAt - list[0].Base;
                    var facing = away.magnitude > 0.01f ? Vector3.Dot(away.normalized, center) : 0;
                    // After 500 tries the facing rule is dropped for outer columns. Columns 1 and
                    // 2 never relax it.
                    var good = i <= 2 ? facing > 0.3f : facing < 0.4f || tries > 500;
                    foreach (var other2 in list)
                        if (Vector3.Distance(baseAt, other2.Base) < (reach + main * other2.RadiusShare) * 0.5f) good = false;
                    // The footprint's longer side must stay within the stage's width.
                    var lo_x = Mathf.Min(baseAt.x - reach * Settings.footprintFactor, list.Min(o => o.Base.x - main * o.RadiusShare * Settings.footprintFactor));
                    var hi_x = Mathf.Max(baseAt.x + reach * Settings.footprintFactor, list.Max(o => o.Base.x + main * o.RadiusShare * Settings.footprintFactor));
                    var lo_z = Mathf.Min(baseAt.z - reach * Settings.footprintFactor, list.Min(o => o.Base.z - main * o.RadiusShare * Settings.footprintFactor));
                    var hi_z = Mathf.Max(baseAt.z + reach * Settings.footprintFactor, list.Max(o => o.Base.z + main * o.RadiusShare * Settings.footprintFactor));
                    if (Mathf.Max(hi_x - lo_x, hi_z - lo_z) > target.Width) good = false;
                    if (good) break;
                }
                Vector3 aim;
                if (i == 0)
                {
                    // The main column leans a random horizontal amount in a random direction.
                    aim = RandomFlat(rng) * R(rng, 0f, Settings.mainLeanMax);
                }
                else
                {
                    var away = baseAt - list[0].Base;
                    // Side columns lean away from the main column, plus a small random wobble.
                    aim = away.normalized * R(rng, Settings.sideLeanMin, Settings.sideLeanMax)
                        + RandomFlat(rng) * Settings.leanWobble;
                }
                // Each slot draws its own seed, so a column keeps the same shape in every stage
                // that uses it.
                list.Add(new Slot { Base = baseAt, Lean = aim, HeightShare = heightShare, RadiusShare = radiusShare, Seed = rng.Next() });
            }
        }
        // The finished layout is centred on its footprint.
        var half = Stages[Stages.Length - 2].MainRadius * Settings.footprintFactor;
        var c = new Vector3(
            (list.Min(o => o.Base.x - half * o.RadiusShare) + list.Max(o => o.Base.x + half * o.RadiusShare)) / 2,
            0,
            (list.Min(o => o.Base.z - half * o.RadiusShare) + list.Max(o => o.Base.z + half * o.RadiusShare)) / 2);
        // Slot is a struct, so each element is copied out, shifted and written back.
        for (var i = 0; i < list.Count; i++)
        {
            var o = list[i];
            o.Base -= c;
            list[i] = o;
        }
        layout = list;
        return list;
    }

    // Something added to the body where it meets the level: a cap under a ceiling, a sleeve
    // around a pipe, a mound around a crate.
    struct Extra
    {
        /// <summary>
        /// 0 is a cap, 1 is a sleeve, 2 is a mound. Any other value falls through to a plain
        /// capsule in Distance and Hull.
        /// </summary>
        public int Kind;
        public Vector3 A;   // cap centre, sleeve start or mound centre
        public Vector3 B;   // sleeve end
        public Vector3 Half; // mound: half extents
        public float Radius;
        public float Thick;
        public float Blend;

        public static Extra Cap(Vector3 centre, float radius, float thick) =>
            new() { Kind = 0, A = centre, Radius = radius, Thick = thick, Blend = 0.3f };
        public static Extra Sleeve(Vector3 a, Vector3 b, float radius, float thick) =>
            new() { Kind = 1, A = a, B = b, Radius = radius, Thick = thick, Blend = 0.25f };
        public static Extra Mound(Vector3 centre, Vector3 half) =>
            new() { Kind = 2, A = centre, Half = half, Blend = 0.3f };

        public float Distance(Vector3 p)
        {
            var d = p - A;
            switch (Kind)
            {
                // An ellipsoid, scaled to the shorter semi-axis, so the value is approximate but
                // negative exactly inside.
                case 0:
                    var e = new Vector3(d.x / Radius, d.y / Thick, d.z / Radius);
                    return (e.magnitude - 1f) * Mathf.Min(Radius, Thick);
                // A capsule whose radius is Radius in the middle and Thick at both ends. For
                // example, at t = 0.25 the edge weight is 0.5^1.5 ≈ 0.354.
                case 1:
                    var ab = B - A;
                    var t = Mathf.Clamp01(Vector3.Dot(d, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
                    var edge = Mathf.Pow(Mathf.Abs(2 * t - 1), 1.5f);
                    return Vector3.Distance(p, A + ab * t) - Mathf.Lerp(Radius, Thick, edge);
                case 2:
                    var q = new Vector3(d.x / Half.x, d.y / Half.y, d.z / Half.z);
                    return (q.magnitude - 1f) * Mathf.Min(Half.x, Mathf.Min(Half.y, Half.z));
            }
            var seg = B - A;
            var u = Mathf.Clamp01(Vector3.Dot(d, seg) / Mathf.Max(seg.sqrMagnitude, 1e-6f));
            return Vector3.Distance(p, A + seg * u) - Radius;
        }

        /// <summary>
        /// Horizontal reach from the nest centre, used by the Shape constructor to widen its
        /// meshing bounds.
        /// </summary>
        public float Reach => Kind switch
        {
            0 => Flat(A).magnitude + Radius,
            2 => Flat(A).magnitude + Flat(Half).magnitude,
            _ => Mathf.Max(Flat(A).magnitude, Flat(B).magnitude) + Radius,
        };

        /// <summary>
        /// The highest point of the extra. Solids orders hulls by it, and the constructor raises
        /// the bounds to it.
        /// </summary>
        public float Top => Kind switch
        {
            0 => A.y + Thick,
            2 => A.y + Half.y,
            _ => Mathf.Max(A.y, B.y) + Radius,
        };

        // A box around the extra, twelve triangles for collision.
        public SimpleMesh Hull()
        {
            // c is the box centre and x, y, z are its half-axis vectors.
            Vector3 c; Vector3 x; Vector3 y;
            Vector3 z;
            if (Kind == 1)
            {
                var dir = (B - A);
                // When the sleeve is nearly vertical, the cross product with up would vanish, so
                // world right is used as the side axis.
                var side = Mathf.Abs(Vector3.Dot(dir.normalized, Vector3.up)) > 0.9f
                    ? Vector3.right : Vector3.Cross(Vector3.up, dir).normalized;
                var third = Vector3.Cross(dir, side).normalized;
                c = (A + B) * 0.5f;
                // The box runs past both sleeve ends by 0.6 of the radius.
                x = dir * 0.5f + dir.normalized * Radius * 0.6f;
                y = third * Radius * 0.8f;
                z = side * Radius * 0.8f;
            }
            else
            {
                c = A;
                x = Vector3.right * (Kind == 0 ? Radius * 0.8f : Half.x * 0.85f);
                y = Vector3.up * (Kind == 0 ? Thick * 0.8f : Half.y);
                z = Vector3.forward * (Kind == 0 ? Radius * 0.8f : Half.z * 0.85f);
                // The mound's box is raised by half its height and halved, so it spans from A.y up
                // to A.y + Half.y.
                if (Kind == 2) { c += Vector3.up * Half.y * 0.5f; y *= 0.5f; }
            }
            Vector3 P(int i, int j, int k) => c + x * i + y * j + z * k;
            var hull = new SimpleMesh();
            // Six quads make the twelve triangles that Solids counts per extra.
            hull.Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1));
            hull.Quad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1));
            hull.Quad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1));
            hull.Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1));
            hull.Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1));
            hull.Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1));
            return hull;
        }
    }

    // Something in the level the nest touches (a wall, a pipe, a ceiling, a crate) and where.
    public readonly struct Contact
    {
        public readonly string Kind;
        public readonly Vector3 At;
        public Contact(string kind, Vector3 at) { Kind = kind; At = at; }
    }

    // One stage: a handful of columns, blended where they meet, raised into a shared mound,
    // then lumped and eaten into.
    internal class Shape
    {
        readonly Stage stage;
        readonly Noise noise;
        readonly List<Column> columns;
        /// <summary>
        /// The cut height of each column on a broken stage. It stays zero, and is unused, on intact
        /// stages.
        /// </summary>
        readonly float[] cut;
        /// <summary>
        /// For example, a stage 2.2 high gives a scale of 0.667. The scale is clamped to 0.45–1.2
        /// and scales lumps, lips, noise frequency and break noise.
        /// </summary>
        readonly float scale;
        readonly float blend;
        readonly float lumps;
        /// <summary>
        /// Set only for the broken stage. It turns on cuts, hollows, fallen pieces and rubble in
        /// Body.
        /// </summary>
        readonly bool snapped;
        readonly NestSurroundings around;
        // What fitting the nest to the level changed, for the log.
        int onWall, onPipe, underCeiling, onCrate, buried;
        /// <summary>
        /// Carve removes any body within this distance of the level. Adapt and Free use it as
        /// clearance too.
        /// </summary>
        const float Margin = 0.18f;
        internal const float MinRadius = 0.13f;
        /// <summary>
        /// The distance KeepClear pushes vertices out to. It is also the step used to slide fallen
        /// pieces outward.
        /// </summary>
        const float Clear = 0.1f;
        const float RimInner = 1.15f;
        /// <summary>
        /// Both the height rims and decals are lifted off the surface and the step length of the
        /// surface marches.
        /// </summary>
        const float RimLift = 0.02f;
        const int Sides = 5;
        public Vector3 Min;
        public Vector3 Max;
        public float GridStep;
        public bool OnlyChunk;
        public bool Budgeted => stage.Budget > 0;
        readonly List<Extra> extras = new();
        // What is touching the nest, so props can be dressed against it; also for the log.
        public readonly List<Contact> Contacts = new();
        readonly List<Foot> feet = new();
        public readonly List<Hole> Holes = new();
        readonly List<Patch> patches = new();
        readonly List<Piece> pieces = new();
        readonly List<Chunk> chunks = new();
        /// <summary>
        /// While false, Field skips lips and tunnels, so entrances are not yet cut into the body.
        /// </summary>
        bool carving = true;
        public (int wall, int pipe, int ceiling, int crate, int buried) Adapted => (onWall, onPipe, underCeiling, onCrate, buried);
        /// <summary>
        /// True within 0.26 of the level. Group uses it to keep tunnel-facing triangles that touch
        /// the level out of the tunnel groups.
        /// </summary>
        bool AgainstLevel(Vector3 p) => around != null && around.Distance(p) < 0.26f;
        // Kept clear of the level: the body cannot grow into walls, pipes or the ground.
        float Carve(float f, Vector3 p) => around != null ? SMax(f, Margin - around.Distance(p), ChunkStep) : f;

        // Vertices closer to the level than the clearance are pushed out along its gradient.
        public void KeepClear(List<Vector3> vertices)
        {
            if (around == null) return;
            for (var i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                // At most four pushes per vertex. Each moves along the level's central-difference
                // gradient by the shortfall plus 0.01. For example, a vertex at 0.04 moves about
                // 0.07, to roughly 0.11.
                for (var n = 0; n < 4; n++)
                {
                    var d = around.Distance(v);
                    if (d >= Clear) break;
                    var g = new Vector3(
                        around.Distance(v + Vector3.right * 0.03f) - around.Distance(v - Vector3.right * 0.03f),
                        around.Distance(v + Vector3.up * 0.03f) - around.Distance(v - Vector3.up * 0.03f),
                        around.Distance(v + Vector3.forward * 0.03f) - around.Distance(v - Vector3.forward * 0.03f));
                    // A flat gradient gives no direction to push, so the vertex stays where it is.
                    if (g.sqrMagnitude < 1e-10f) break;
                    v += g.normalized * (Clear - d + 0.01f);
                }
                vertices[i] = v;
            }
        }

        // Points of the surface where the shell is thin: going inwards the body is left again
        // within a short reach, away from entrances, tunnels and crates. Up to six are kept.
        public int ThinPoints(Surface s, List<Vector3> at)
        {
            var found = 0;
            // Only every fourth vertex is sampled.
            for (var i = 0; i < s.Vertices.Count; i += 4)
            {
                var p = s.Vertices[i];
                // Skips points near the ground, near an entrance mouth or tunnel, or below a crate
                // contact within 1.2 m horizontally.
                if (p.y < ChunkStep
                    || Holes.Any(h => (p - h.Mouth).magnitude < h.Radius * 2.5f || Tunnel(p, h) < 0.15f)
                    || Contacts.Any(c => c.Kind == "crate" && p.y < c.At.y && Flat(p - c.At).magnitude < 1.2f)) continue;
                var g = Gradient(p);
                var hit = false;
                // Steps inward from 0.03 to 0.22. Reaching outside again after being inside means
                // the wall is that thin. An exit into a tunnel, or into the level past 0.12, is
                // not counted.
                for (var t = 0.03f; t <= 0.22f; t += RimLift)
                {
                    if (Field(p - g * t) < 0f) { hit = true; continue; }
                    if (!hit) continue;
                    var far = p - g * t;
                    var level = around != null && around.Distance(far) < 0.23f;
                    if (Holes.Any(h => Tunnel(far, h) < 0.03f) || (level && t >= 0.12f)) break;
                    found++;
                    // Once six positions are stored, further finds are still counted but not kept.
                    if (at.Count >= 6) break;
                    at.Add(p);
                    break;
                }
            }
            return found;
        }

        // How far the fullest layout reaches from the centre.
        static float FullReach()
        {
            var main = Stages[Stages.Length - 2].MainRadius;
            return Layout().Max(o => Flat(o.Base).magnitude + main * o.RadiusShare * Settings.footprintFactor);
        }

        // Fits the columns to the level: onto a crate under them, leaning against a near wall,
        // stopped under a pipe or ceiling, and with mounds heaped around objects at their feet.
        void Adapt(NestSurroundings around)
        {
            var number = stage.Number;
            // The widest reach of any stage plus 0.4. Sleeve ends are pulled within this.
            var reachOut = FullReach() + 0.4f;
            foreach (var c in columns)
            {
                var radius = c.Radius;
                var natural = c.Base;
                // Something right above the base (a crate under the column): the column sits on top.
                if (around.Blocked(natural + Vector3.up * 0.2f))
                {
                    var rise = 0.2f;
                    while (rise < 1.8f && around.Blocked(new Vector3(natural.x, rise, natural.z))) rise += 0.075f;
                    if (rise < 1.7f)
                    {
                        c.Base = new Vector3(natural.x, rise + 0.02f, natural.z);
                        c.Height *= 0.75f;
                        c.Radius = Mathf.Max(c.Radius, 0.2f);
                        // Closed makes Column.Distance stop at the base plane, so the column does
                        // not extend down into the crate.
                        c.Closed = true;
                        onCrate++;
                    }
                }
                else
                {
                    // Nearest wall: the column leans against it.
                    var nearest = float.MaxValue;
                    var wall = Vector3.zero;
                    // Sixteen directions are scanned outward from 0.4 radius to the radius plus
                    // 0.35. A hit needs the level blocked at both 0.5 and ChunkLength high, so
                    // only something tall counts. Each later direction only searches up to the
                    // nearest hit so far.
                    for (var n = 0; n < 16; n++)
                    {
                        var angle = n * Mathf.PI * 2f / 16f;
                        var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                        for (var t = radius * 0.4f; t <= radius + 0.35f && t < nearest; t += 0.075f)
                        {
                            if (around.Blocked(natural + dir * t + Vector3.up * 0.5f)
                                && around.Blocked(natural + dir * t + Vector3.up * ChunkLength))
                            { nearest = t; wall = dir; break; }
                        }
                    }
                    if (wall != Vector3.zero)
                    {
                        // The top of the axis moves ease towards the wall, because Axis offsets by
                        // Lean * Height at the top. For example, a wall at 0.3 with radius 0.4
                        // gives a 0.1 lean.
                        var ease = Mathf.Clamp(nearest - radius * 0.5f, 0f, 0.45f);
                        c.Height *= 1.15f;
                        c.Lean = wall * (ease / Mathf.Max(c.Height, 0.5f));
                        onWall++;
                        Contacts.Add(new Contact("wall", c.Axis(c.Height * 0.85f) + wall * radius * 0.5f));
                    }
                }
                var footY = c.Base.y;
                var top = footY + c.Height * Settings.topHeight;
                // Rising up the column until something is in its way.
                for (var y = footY + 0.3f; y < top + Margin; y += 0.075f)
                {
                    var point = c.Axis(y - footY);
                    var side = point;
                    var handSpan = c.Radius * c.Profile(Mathf.Clamp01((y - footY) / c.Height)) * 0.6f;
                    var inTheWay = around.Blocked(point);
                    foreach (var dir in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
                    {
                        if (inTheWay) break;
                        var probe = point + dir * handSpan;
                        // A side probe counts only when it is blocked there but open 0.3 below,
                        // meaning something overhead rather than a wall reaching down.
                        if (around.Blocked(probe) && !around.Blocked(probe - Vector3.up * 0.3f))
                        { inTheWay = true; side = probe; }
                    }
                    if (!inTheWay) continue;
                    // Open space above it: a pipe, which gets a sleeve along it.
                    var span = c.Radius * c.Profile(0.85f);
                    var beside = false;
                    // Open space within 0.2 to 0.9 above the obstruction marks it as a thin
                    // overhead object, which is treated as a pipe when Along accepts it.
                    for (var dy = y + 0.2f; dy <= y + 0.9f && !beside; dy += 0.075f)
                        beside = !around.Blocked(new Vector3(side.x, dy, side.z));
                    if (beside && around.Along(side, out var center, out var outward, out var height))
                    {
                        // Height is set so the column's top, Height * topHeight, reaches the
                        // pipe's centre.
                        c.Height = Mathf.Max(0.3f, (center.y - footY) / Settings.topHeight);
                        // The sleeve's ends are pulled back in until they lie within the nest's reach.
                        var before = Mathf.Max(span * 1.3f, 0.25f + 0.06f * number);
                        var from = center - outward * before;
                        // Each pass pulls the end 30% towards the centre, for at most 8 passes,
                        // until it lies inside reachOut horizontally.
                        for (var tries = 0; tries < 8; tries++)
                        {
                            if (Flat(from).magnitude <= reachOut) break;
                            from = Vector3.Lerp(from, center, 0.3f);
                        }
                        var to = center + outward * before;
                        for (var tries = 0; tries < 8; tries++)
                        {
                            if (Flat(to).magnitude <= reachOut) break;
                            to = Vector3.Lerp(to, center, 0.3f);
                        }
                        var thick = Mathf.Max(height, 0.15f) + Margin;
                        // The sleeve's middle radius is the pipe thickness plus part of the
                        // column's width. Its ends are the pipe thickness plus 0.26.
                        extras.Add(Extra.Sleeve(from, to, thick + Mathf.Max(span * 0.8f, 0.3f), thick + 0.26f));
                        Contacts.Add(new Contact("pipe", center));
                        onPipe++;
                        break;
                    }
                    // Otherwise a ceiling: the column stops under it with a cap.
                    c.Height = Mathf.Max(0.3f, (y + ChunkStep - footY) / Settings.topHeight);
                    var depth = Mathf.Max(span * 1.3f, 0.195f);
                    extras.Add(Extra.Cap(new Vector3(point.x, y - Margin - ChunkStep, point.z), depth, Mathf.Max(depth * 0.55f, 0.2f)));
                    Contacts.Add(new Contact("ceiling", new Vector3(point.x, y, point.z)));
                    underCeiling++;
                    break;
                }
            }
            // Objects standing on the floor next to a column get a mound heaped against them.
            foreach (var (low, high, topY) in around.FloorObjects(reachOut, 2.4f, 1.7f))
            {
                // At most three mounds per stage.
                if (buried >= 3) break;
                Column body = null;
                var nearest = float.MaxValue;
                foreach (var c in columns)
                {
                    // Horizontal distance from the column base to the object's footprint
                    // rectangle, less 1.6 column radii. Only objects within 0.15 of the closest
                    // column get a mound.
                    var dx = Mathf.Max(new[] { low.x - c.Base.x, 0f, c.Base.x - high.x });
                    var dz = Mathf.Max(new[] { low.z - c.Base.z, 0f, c.Base.z - high.z });
                    var distance = Mathf.Sqrt(dx * dx + dz * dz) - c.Radius * 1.6f;
                    if (distance < nearest) { nearest = distance; body = c; }
                }
                if (body == null || nearest > 0.15f) continue;
                var middle = new Vector3((low.x + high.x) * 0.5f, 0f, (low.z + high.z) * 0.5f);
                var push = Flat(body.Base - middle);
                push = push.sqrMagnitude > 0.0001f ? push.normalized : Vector3.forward;
                var half = Mathf.Max(high.x - low.x, high.z - low.z) * 0.5f;
                // The mound is centred 60% of the object's half-size from its middle, towards the
                // column.
                var at = middle + push * half * 0.6f;
                var depth = half + 0.45f;
                extras.Add(Extra.Mound(at, new Vector3(depth, topY * 0.55f + Margin, depth)));
                Contacts.Add(new Contact("crate", middle + Vector3.up * topY * 0.5f));
                buried++;
            }
        }

        public Shape(Stage stage, System.Random rng, NestSurroundings around)
        {
            this.stage = stage;
            // Surroundings with nothing in them are dropped, so every level check below
            // short-circuits.
            this.around = around != null && around.Any ? around : null;
            GridStep = Step(stage);
            noise = new Noise(rng);
            scale = Mathf.Clamp(stage.Height / 3.3f, 0.45f, 1.2f);
            blend = stage.Columns == 1 ? Settings.blendSingle : Settings.blendBase + Settings.blendPerScale * scale;
            lumps = Settings.lumps * Mathf.Max(scale, Settings.lumpsMinScale);

            // Each stage's columns are the first ones of the shared layout.
            columns = Cluster(stage);
            // Adapt runs before the feet are made, so the feet follow any raised base or changed
            // height.
            if (this.around != null) Adapt(this.around);
            var reach = columns.Max(c => new Vector2(c.Base.x, c.Base.z).magnitude + c.Radius * 2.2f
                + new Vector2(c.Lean.x, c.Lean.z).magnitude * c.Height);

            foreach (var c in columns)
            {
                // A low wide mound around each column's foot.
                var rise = stage.Columns == 1 ? c.Height * Settings.singleMoundRise : Mathf.Min(c.Height * Settings.moundRise, c.Radius * Settings.moundRiseCap);
                var width = stage.Columns == 1
                    ? R(rng, Settings.singleMoundWideMin, Settings.singleMoundWideMax)
                    : R(rng, Settings.moundWideMin, Settings.moundWideMax);
                // The foot is sunk by 0.7 of the rise and is 1.7 rises tall, so its top sits one
                // rise above the column base.
                feet.Add(new Foot
                {
                    Centre = c.Base + Vector3.down * rise * 0.7f,
                    Radius = c.Radius * width,
                    Height = rise * 1.7f,
                    Seed = R(rng, 0f, 50f),
                });
            }
            cut = new float[columns.Count];

            // Holes are placed before patches because both draw from rng in turn. At this point
            // snapped is still false, so entrances are placed against the intact body.
            PlaceHoles(rng);
            PlacePatches(rng);

            // Starts from the tallest column plus 0.2, then grows for extras.
            var height = columns.Max(c => c.Base.y + c.Height) + 0.2f;
            foreach (var extra in extras)
            {
                reach = Mathf.Max(reach, extra.Reach + 0.2f);
                height = Mathf.Max(height, extra.Top + 0.2f);
            }
            // The broken stage: every column cut off, with pieces and rubble strewn around.
            if (stage.Broken)
            {
                snapped = true;
                // A separate generator keyed to the source stage, so the cuts and pieces leave the
                // main generator's draws alone.
                var rng2 = new System.Random(Seed * 31 + stage.From * 977 + 5);
                for (var i = 0; i < columns.Count; i++)
                    cut[i] = Mathf.Min(columns[i].Height * R(rng2, Settings.cutMin, Settings.cutMax), R(rng2, Settings.cutCapMin, Settings.cutCapMax));
                BrokenPieces(rng2, reach);
                reach = Mathf.Max(reach, chunks.Count > 0 ? chunks.Max(c => new Vector2(c.Centre.x, c.Centre.z).magnitude + c.Radius) + 0.2f : 0f);
                foreach (var piece in pieces)
                {
                    var p = piece;
                    reach = Mathf.Max(reach, new Vector2(p.Origin.x, p.Origin.z).magnitude + p.Body.Height + 0.3f);
                }
                // The bounds are lowered to the highest cut plus the break noise and 0.5, since
                // nothing is meshed above that.
                height = Mathf.Min(height, cut.Max() + Settings.breakNoise * scale + 0.5f);
            }
            // The floor goes below the ground by the skirt depth.
            Min = new Vector3(-reach - 0.2f, -SkirtDepth - 0.15f, -reach - 0.2f);
            Max = new Vector3(reach + 0.2f, height, reach + 0.2f);
        }

        static List<Column> Cluster(Stage stage)
        {
            // A broken stage uses its source stage's column count, height and radius.
            var number = StageIndex(stage);
            var count = Stages[number].Columns;
            var overall = Stages[number].Height * Settings.heightOver;
            // Each column is built from its own slot seed, so it keeps its flutes and taper across
            // stages.
            return Layout().Take(count).Select(s => new Column(
                new System.Random(s.Seed), s.Base, Stages[number].MainRadius * s.RadiusShare, overall * s.HeightShare, s.Lean)
                { Bulge = count == 1 ? Settings.singleColumnBulge : 1f }).ToList();
        }

        // The body without entrances: columns, feet, lumps, the broken parts and the extras.
        float Body(Vector3 p)
        {
            // Below ground the field is sampled at y = 0, so every part continues straight down
            // under the ground.
            var q = p.y < 0f ? new Vector3(p.x, 0f, p.z) : p;
            var d = 1000f;
            for (var i = 0; i < columns.Count; i++)
            {
                var c = columns[i].Distance(q);
                // On a broken stage each column is intersected with its own noisy cut plane.
                if (snapped) c = SMax(c, q.y - Cut(q, i), 0.06f);
                d = SMin(d, c, blend);
            }
            foreach (var f in feet)
            {
                var rel = q - f.Centre;
                var angle = Mathf.Atan2(rel.z, rel.x);
                // The foot's radius wobbles with angle through noise, then the foot is an
                // ellipsoid of that radius and its height.
                var radius = f.Radius * (1f + Settings.moundWobble * noise.Value(new Vector3(Mathf.Cos(angle) * 1.3f + f.Seed, Mathf.Sin(angle) * 1.3f, f.Seed)));
                var e = new Vector3(rel.x / radius, rel.y / f.Height, rel.z / radius);
                d = SMin(d, (e.magnitude - 1f) * Mathf.Min(radius, f.Height), blend * Settings.footBlend);
            }
            // Two noise layers are added to the distance: a coarse two-octave lump and a finer
            // share. Both scale in frequency with 1/scale.
            d += lumps * noise.Fbm(q * (Settings.lumpFreq / scale), 2)
                + lumps * Settings.fineLumpShare * noise.Value(q * (Settings.fineLumpFreq / scale) + new Vector3(3.3f, 7.7f, 1.1f));
            if (snapped)
            {
                for (var i = 0; i < columns.Count; i++)
                    d = SMax(d, -Hollow(q, i), ChunkStep);
                for (var i = 0; i < pieces.Count; i++)
                {
                    // The chosen chunk piece is left out here because MeshChunk meshes it
                    // separately.
                    if (i == chunkPiece) continue;
                    var piece = pieces[i];
                    var local = Quaternion.Inverse(piece.Rotation) * (p - piece.Origin);
                    // Pieces are evaluated in their own frame, closed at their base, with lumps
                    // noise added.
                    d = SMin(d, piece.Body.Distance(local, true) + lumps * noise.Fbm(p * 3f, 2), ChunkStep);
                }
                for (var i = 0; i < chunks.Count; i++)
                {
                    if (i == chunkClod) continue;
                    d = SMin(d, Clod(p, chunks[i]), 0.03f);
                }
            }
            foreach (var extra in extras)
            {
                var e = extra.Distance(q) + lumps * 1.5f * noise.Fbm(q * (Settings.lumpFreq * 1.3f / scale) + new Vector3(31f, 7f, 13f), 2);
                // Extras on a broken stage are cut at the highest cut height.
                if (snapped) e = SMax(e, q.y - CutAll(q), 0.06f);
                d = SMin(d, e, extra.Blend);
            }
            return Carve(d, p);
        }

        public float Field(Vector3 p)
        {
            // OnlyChunk bypasses the whole body.
            if (OnlyChunk) return ChunkField(p);
            var d = Body(p);
            if (carving)
            {
                // Lips are added before tunnels are subtracted, so the tunnel cuts through its own
                // lip and the mouth stays open. Carving again afterwards keeps the lips out of the
                // level.
                foreach (var h in Holes) d = SMin(d, Lip(p, h), Settings.lipBlend);
                foreach (var h in Holes) d = SMax(d, -Tunnel(p, h), Settings.tunnelBlend);
                d = Carve(d, p);
            }
            // Everything below -SkirtDepth is outside, so the body has a floor there.
            return Mathf.Max(d, -SkirtDepth - p.y);
        }

        Vector3 TunnelAxis(Vector3 p, Hole h)
        {
            // The axis starts 0.4 in front of the mouth and runs Depth + 0.4 along Dir. Points are
            // clamped onto that segment.
            var from = h.Mouth - h.Dir * 0.4f;
            var axis = h.Dir * (h.Depth + 0.4f);
            return from + axis * Mathf.Clamp01(Vector3.Dot(p - from, axis) / axis.sqrMagnitude);
        }

        float Tunnel(Vector3 p, Hole h)
        {
            var from = h.Mouth - h.Dir * 0.4f;
            var to = h.Mouth + h.Dir * h.Depth;
            var axis = to - from;
            var t = Mathf.Clamp01(Vector3.Dot(p - from, axis) / axis.sqrMagnitude);
            var off = Vector3.Distance(p, from + axis * t);
            // The tunnel is a capsule around the same segment, with a noisy radius.
            return off - h.Radius * (1f + Settings.holeRadiusNoise * noise.Value(p * 3f + new Vector3(11f, 0f, 3f)));
        }

        // A torus around the mouth, no thinner than the grid can resolve.
        float Lip(Vector3 p, Hole h)
        {
            // The torus ring lies at lipRadius hole radii from the tunnel axis. Its centre sits
            // 0.3 thicknesses in front of the mouth.
            var rel = p - h.Mouth;
            var along = Vector3.Dot(rel, h.Dir);
            var off = (rel - h.Dir * along).magnitude;
            // For example, scale 1 with LipStep 0.06 gives max(0.06, 0.084) = 0.084.
            var thick = Mathf.Max(0.04f + 0.02f * scale, (LipStep > 0f ? LipStep : GridStep) * 1.4f);
            return new Vector2(off - h.Radius * Settings.lipRadius, along + thick * 0.3f).magnitude - thick;
        }

        float Clod(Vector3 p, Chunk c)
        {
            var rel = p - c.Centre;
            // Vertical distances are stretched by 1/0.7, so the clod is squashed to 70% of its
            // height. Its radius wobbles by up to about ±22% through noise.
            var squashed = new Vector3(rel.x, rel.y / 0.7f, rel.z);
            var wobble = 1f + 0.25f * noise.Fbm(rel * (2f / c.Radius) + c.Centre * 7f, 2);
            return (squashed.magnitude - c.Radius * wobble) * 0.7f;
        }

        /// <summary>
        /// One noisy plane at the highest cut, used for the extras.
        /// </summary>
        float CutAll(Vector3 p) =>
            cut.Max() + Settings.breakNoise * scale * noise.Fbm(new Vector3(p.x, 0f, p.z) * 3f + Vector3.one * 7.7f, 2);

        /// <summary>
        /// Each column's noise is offset by its index, so the breaks differ per column.
        /// </summary>
        float Cut(Vector3 p, int k) =>
            cut[k] + Settings.breakNoise * scale * noise.Fbm(new Vector3(p.x, 0f, p.z) * 3f + Vector3.one * k * 3.1f, 2);

        // The hollow inside a cut-off column.
        float Hollow(Vector3 p, int k)
        {
            var column = columns[k];
            var axis = column.Axis(p.y - column.Base.y);
            var off = new Vector2(p.x - axis.x, p.z - axis.z).magnitude;
            // Negative inside a cylinder of half the column's radius above cut − 0.3. Body
            // subtracts it.
            return Mathf.Max(off - column.Radius * 0.5f, cut[k] - 0.3f - p.y);
        }

        // Walks in from outside towards the column's axis at the given angle and height, to where
        // the body begins.
        bool SurfacePoint(Column c, float angle, float y, out Vector3 point, out Vector3 inward)
        {
            // Walks inward along the horizontal line from 3 radii + 0.4 out, in 0.01 steps, using
            // Body, so existing tunnels are ignored. A start already inside, or a hit within a
            // quarter radius of the axis, counts as failure.
            var axis = c.Axis(y);
            var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            inward = -dir;
            var start = axis + dir * (c.Radius * 3f + 0.4f);
            point = start;
            if (Body(start) < 0f) return false;
            var length = (start - axis).magnitude;
            for (var t = 0f; t < length; t += 0.01f)
            {
                point = start + inward * t;
                if (Body(point) < 0f) return (point - axis).magnitude > c.Radius * 0.25f;
            }
            return false;
        }

        void PlaceHoles(System.Random rng)
        {
            carving = false;
            // Columns are sorted widest first, keeping the widest and any others at least 0.2
            // wide.
            var candidates = columns.OrderByDescending(c => c.Radius).Where((c, i) => i == 0 || c.Radius >= 0.2f).ToList();
            for (var n = 0; n < stage.Holes; n++)
            {
                for (var tries = 0; tries < 900; tries++)
                {
                    // Every 60 tries move on to the next candidate, starting from a different
                    // column for each hole. 900 tries give 15 switches.
                    var column = candidates[(n + tries / 60) % candidates.Count];
                    var radius = Mathf.Clamp(column.Radius * Settings.holeRadiusShare, Settings.holeRadiusMin, Settings.holeRadiusMax);
                    // Faces the mouth away from the nest centre, unless the column stands near it,
                    // in which case a random angle is used.
                    var facing = column.Base.magnitude > column.Radius * 0.4f ? Mathf.Atan2(column.Base.z, column.Base.x) : R(rng, 0f, 6.3f);
                    var angle = facing + R(rng, -1f, 1f);
                    var y = R(rng, Mathf.Min(column.Height * 0.3f, column.Radius * 1.4f) * 0.7f + radius + ChunkStep, column.Height * 0.45f);
                    // The hole must stay below 60% of the column's height and keep a distance from
                    // existing mouths that scales with both radii.
                    if (y + radius > column.Height * 0.6f
                        || !SurfacePoint(column, angle, y, out var mouth, out var inward)
                        || Holes.Any(o => Vector3.Distance(o.Mouth, mouth) < 0.35f * scale + radius + o.Radius)) continue;
                    // The tunnel tilts slightly downward on its way in.
                    var dir = (inward + Vector3.down * 0.15f).normalized;
                    var depth = (mouth - column.Axis(y)).magnitude * 1.1f;
                    while (depth > radius * 1.5f && !Walled(mouth, dir, depth, radius)) depth *= 0.85f;
                    if (depth <= radius * 1.5f) continue;
                    Holes.Add(new Hole { Mouth = mouth, Dir = dir, Depth = depth, Radius = radius });
                    break;
                }
            }
            carving = true;
        }

        // Whether a tunnel of this depth stays inside the body all around its walls.
        bool Walled(Vector3 mouth, Vector3 dir, float depth, float radius)
        {
            // Probes form a ring around the tunnel axis, from 35% of the depth to just past the
            // tip. With a level present there are eight probes, a wider reach and a finer step.
            var side = Vector3.Cross(dir, Vector3.up).normalized;
            var up = Vector3.Cross(side, dir).normalized;
            var level = around != null;
            var reach = radius * 1.18f + (level ? Clear : 0.03f);
            var probes = level
                ? new[] { side, -side, up, -up, (side + up).normalized, (side - up).normalized, (-side + up).normalized, (-side - up).normalized }
                : new[] { side, -side, up, -up };
            for (var t = depth * 0.35f; t <= depth + radius * 0.5f; t += radius * (level ? 0.35f : 0.5f))
            {
                var p = mouth + dir * t;
                if (Body(p) > 0f) return false;
                foreach (var probe in probes)
                    if (Body(p + probe * reach) > 0f) return false;
            }
            return true;
        }

        void PlacePatches(System.Random rng)
        {
            foreach (var column in columns)
            {
                // Columns narrower than 0.22 get no patches. Others get 0 or 1, plus one more when
                // wider than 0.35. A patch is kept only where SurfacePoint finds the body.
                if (column.Radius < 0.22f) continue;
                var count = rng.Next(2) + (column.Radius > 0.35f ? 1 : 0);
                for (var i = 0; i < count; i++)
                {
                    var y = column.Height * R(rng, 0.2f, 0.75f);
                    if (SurfacePoint(column, R(rng, 0f, 6.3f), y, out var at, out _))
                        patches.Add(new Patch { Centre = at, Radius = R(rng, 0.12f, 0.22f) * Mathf.Max(0.7f, scale) });
                }
            }
        }

        // The two tallest columns leave a fallen piece each beside the mound, and rubble lies
        // around it; whatever cannot be placed clear of the level is dropped.
        void BrokenPieces(System.Random rng, float extent)
        {
            foreach (var column in columns.OrderByDescending(c => c.Height).Take(2))
            {
                // Each of the two tallest columns falls outward within ±40°. A column at the
                // centre falls in a random direction.
                var outward = Quaternion.Euler(0f, R(rng, -40f, 40f), 0f) * (column.Base.magnitude > ChunkStep ? column.Base.normalized : RandomFlat(rng));
                var body = new Column(rng, Vector3.zero, column.Radius * 0.75f, column.Height * 0.35f, Vector3.zero);
                var thick = body.Radius * body.Profile(0.05f);
                // The piece tips down by its base thickness over its length, so it lies almost
                // flat.
                var dir = (outward - Vector3.up * (thick * 0.7f / body.Height)).normalized;
                var origin = column.Base + outward * (column.Radius * 1.6f + Clear);
                origin.y = thick * 0.75f;
                // The piece slides outward in Clear steps, at most 40, until its start, middle and
                // end clear every foot mound.
                for (var n = 0; n < 40 && !OffTheMound(origin, dir, body.Height, thick); n++)
                    origin += outward * Clear;
                pieces.Add(new Piece { Body = body, Origin = origin, Rotation = Quaternion.FromToRotation(Vector3.up, dir) });
            }
            // At least six clods, with more for later source stages.
            var count = Mathf.Max(6, Mathf.RoundToInt(Settings.rubble * stage.From / 5f));
            for (var i = 0; i < count; i++)
            {
                var angle = R(rng, 0f, Mathf.PI * 2f);
                var distance = extent * R(rng, 0.75f, 1.25f);
                // The first 6 clods are large, the next 10 medium, and the rest small.
                var radius = i < 6 ? R(rng, 0.22f, 0.32f) : i < 16 ? R(rng, 0.17f, 0.22f) : R(rng, 0.14f, 0.17f);
                if (Settle(new Vector3(Mathf.Cos(angle) * distance, radius * 0.45f, Mathf.Sin(angle) * distance), radius, out var at))
                    chunks.Add(new Chunk { Centre = at, Radius = radius });
            }
            // Walks backwards so RemoveAt does not skip pieces. Each piece is turned about the
            // world's vertical axis through the given angles, and the first turn that leaves its
            // base, middle and top free is kept.
            for (var i = pieces.Count - 1; i >= 0; i--)
            {
                var piece = pieces[i];
                var placed = false;
                foreach (var turn in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 135f, -135f, 180f })
                {
                    var spin = Quaternion.Euler(0f, turn, 0f);
                    var from = spin * piece.Origin;
                    var to = from + spin * piece.Rotation * Vector3.up * piece.Body.Height;
                    var thick = piece.Body.Radius;
                    if (Free(from, thick) && Free((from + to) * 0.5f, thick) && Free(to, thick * 0.6f))
                    {
                        pieces[i] = new Piece { Body = piece.Body, Origin = from, Rotation = spin * piece.Rotation };
                        placed = true;
                        break;
                    }
                }
                if (!placed) pieces.RemoveAt(i);
            }
        }

        /// <summary>
        /// Negative until Generate sets it. Until then Lip uses GridStep.
        /// </summary>
        public float LipStep = -1f;
        /// <summary>
        /// Indices into pieces and chunks of the part meshed separately, or -1 for none.
        /// </summary>
        int chunkPiece = -1;
        int chunkClod = -1;

        public readonly HashSet<int> Blotched = new();

        public int BlotchCount => patches.Count;

        // Decals over the patches: two rings projected onto the surface, lifted slightly off it.
        // With record set, the patches that fit are remembered; otherwise only those are drawn.
        public PartData Blotches(int segments, bool record)
        {
            if (record) Blotched.Clear();
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (var p = 0; p < patches.Count; p++)
            {
                if (!record && !Blotched.Contains(p)) continue;
                var patch = patches[p];
                // The field grows outward, so its gradient is the outward normal. u and v span the
                // tangent plane, with a fallback when the normal is vertical.
                var normal = Gradient(patch.Centre);
                var u = Vector3.Cross(normal, Vector3.up);
                u = u.sqrMagnitude > 0.0001f ? u.normalized : Vector3.Cross(normal, Vector3.right).normalized;
                var v = Vector3.Cross(u, normal).normalized;

                // The inner ring at a little over half the radius, the outer at the full radius.
                var probes = new Vector3[1 + segments * 2];
                // Every probe marches from 0.3 above the surface down the normal for up to 0.8.
                // One miss drops the whole patch.
                var onSurface = March(patch.Centre + normal * 0.3f, -normal, 0.8f, out probes[0]);
                for (var ring = 0; ring < 2 && onSurface; ring++)
                {
                    var radius = patch.Radius * (ring == 0 ? 0.55f : 1f);
                    for (var s = 0; s < segments && onSurface; s++)
                    {
                        var angle = s * Mathf.PI * 2f / segments;
                        var from = patch.Centre + (u * Mathf.Cos(angle) + v * Mathf.Sin(angle)) * radius + normal * 0.3f;
                        onSurface = March(from, -normal, 0.8f, out probes[1 + ring * segments + s]);
                    }
                }
                if (!onSurface) continue;
                if (record) Blotched.Add(p);

                var baseI = vertices.Count;
                for (var i = 0; i < probes.Length; i++)
                {
                    var n = Gradient(probes[i]);
                    // Vertices are lifted 0.015 off the surface.
                    vertices.Add(probes[i] + n * 0.015f);
                    normals.Add(n);
                    var rel = probes[i] - patch.Centre;
                    uvs.Add(new Vector2(Vector3.Dot(rel, u), Vector3.Dot(rel, v)));
                }
                // Winding is flipped when the first fan triangle faces against the centre's
                // normal.
                var faceFlip = Vector3.Dot(Vector3.Cross(probes[1] - probes[0], probes[2] - probes[0]), normals[baseI]) < 0;
                void Tri(int a, int b, int c)
                {
                    if (faceFlip) triangles.AddRange(new[] { baseI + a, baseI + c, baseI + b });
                    else triangles.AddRange(new[] { baseI + a, baseI + b, baseI + c });
                }
                // Per segment: one fan triangle from the centre and two triangles bridging the
                // rings, so 3 triangles per segment.
                for (var s = 0; s < segments; s++)
                {
                    var next = (s + 1) % segments;
                    Tri(0, 1 + s, 1 + next);
                    var a0 = 1 + s; var a1 = 1 + next;
                    var b0 = 1 + segments + s; var b1 = 1 + segments + next;
                    Tri(a0, b0, b1);
                    Tri(a0, b1, a1);
                }
            }
            return triangles.Count > 0 ? new PartData { Vertices = vertices.ToArray(), Normals = normals.ToArray(), Uvs = uvs.ToArray(), Triangles = triangles.ToArray() } : null;
        }

        // Steps along the ray until the field turns negative, then bisects to the surface.
        bool March(Vector3 from, Vector3 dir, float max, out Vector3 hit)
        {
            hit = from;
            // A start already inside gives no crossing.
            if (Field(from) < 0f) return false;
            var prev = 0f;
            for (var t = RimLift; t <= max; t += RimLift)
            {
                if (Field(from + dir * t) >= 0f) { prev = t; continue; }
                var lo = prev; var hi = t;
                // Eight halvings narrow the 0.02 step to about 0.00008. hit is taken on the inside
                // end.
                for (var i = 0; i < 8; i++)
                {
                    var mid = (lo + hi) * 0.5f;
                    if (Field(from + dir * mid) >= 0f) lo = mid; else hi = mid;
                }
                hit = from + dir * hi;
                return true;
            }
            return false;
        }

        // A fallen piece of a broken stage.
        struct Piece
        {
            public Column Body;
            public Vector3 Origin;
            public Quaternion Rotation;
        }

        public bool HasChunk => chunkPiece >= 0 || chunkClod >= 0;

        // Picks the short piece (or failing that the best-placed clod) that is meshed on its own,
        // then clears the rubble within its bounds and the pieces crossing it.
        public void TakeChunk()
        {
            // The first piece short enough qualifies. Otherwise a clod is ranked: first those
            // clear of every mound and not touching a piece, then the largest.
            chunkPiece = pieces.FindIndex(p => p.Body.Height <= ChunkLength);
            if (chunkPiece < 0 && chunks.Count > 0)
                chunkClod = chunks.Select((c, i) => (c, i))
                    .OrderByDescending(x => OffTheMound(x.c.Centre, Vector3.zero, 0f, x.c.Radius) && !pieces.Any(p => Touches(p, x.c.Centre, x.c.Radius)) ? 1 : 0)
                    .ThenByDescending(x => x.c.Radius).First().i;
            if (!HasChunk) return;
            var (min, max) = ChunkBounds();
            Chunk? own = chunkClod >= 0 ? chunks[chunkClod] : null;
            // Other clods overlapping the chunk's bounds (widened by their own radius) are
            // removed. The chosen clod is matched by its centre and then found again, since
            // removal shifts indices.
            chunks.RemoveAll(c => (own == null || c.Centre != own.Value.Centre)
                && c.Centre.x > min.x - c.Radius && c.Centre.x < max.x + c.Radius
                && c.Centre.z > min.z - c.Radius && c.Centre.z < max.z + c.Radius);
            if (own != null)
                chunkClod = chunks.FindIndex(c => c.Centre == own.Value.Centre);
            if (chunkPiece >= 0)
            {
                var mine = pieces[chunkPiece];
                // Walks backwards through the pieces, removing those that cross the chunk piece
                // and shifting chunkPiece down when an earlier one goes.
                for (var i = pieces.Count - 1; i >= 0; i--)
                {
                    if (i == chunkPiece) continue;
                    if (Crosses(mine, pieces[i]))
                    {
                        pieces.RemoveAt(i);
                        if (i < chunkPiece) chunkPiece--;
                    }
                }
            }
        }

        // Samples along both pieces' axes to see whether they come close enough to touch.
        static bool Crosses(Piece a, Piece b)
        {
            // Seven samples along each axis, all pairs compared. They touch when closer than both
            // radii plus ChunkStep.
            for (var i = 0; i <= 6; i++)
            {
                var pa = a.Origin + a.Rotation * Vector3.up * (a.Body.Height * i / 6f);
                for (var j = 0; j <= 6; j++)
                {
                    var pb = b.Origin + b.Rotation * Vector3.up * (b.Body.Height * j / 6f);
                    if ((pa - pb).magnitude < a.Body.Radius + b.Body.Radius + ChunkStep) return true;
                }
            }
            return false;
        }

        static bool Touches(Piece a, Vector3 centre, float radius)
        {
            for (var i = 0; i <= 6; i++)
                if ((a.Origin + a.Rotation * Vector3.up * (a.Body.Height * i / 6f) - centre).magnitude < a.Body.Radius + radius + ChunkStep) return true;
            return false;
        }

        // The chosen piece or clod alone.
        float ChunkField(Vector3 p)
        {
            if (chunkPiece >= 0)
            {
                var piece = pieces[chunkPiece];
                var local = Quaternion.Inverse(piece.Rotation) * (p - piece.Origin);
                // Matches the piece term in Body without the blending, so the chunk looks the same
                // as it would in place.
                return piece.Body.Distance(local, true) + lumps * noise.Fbm(p * 3f, 2);
            }
            return Clod(p, chunks[chunkClod]);
        }

        public (Vector3 min, Vector3 max) ChunkBounds()
        {
            if (chunkPiece >= 0)
            {
                var piece = pieces[chunkPiece];
                var (neck, crown) = (piece.Origin, piece.Origin + piece.Rotation * Vector3.up * piece.Body.Height);
                // Padding of 1.6 radii + 0.15 around a piece, and 1.4 radii + 0.1 around a clod.
                var pad = Vector3.one * (piece.Body.Radius * 1.6f + 0.15f);
                return (Vector3.Min(neck, crown) - pad, Vector3.Max(neck, crown) + pad);
            }
            var clod = chunks[chunkClod];
            var c = Vector3.one * (clod.Radius * 1.4f + 0.1f);
            return (clod.Centre - c, clod.Centre + c);
        }

        // Whether the start, middle and end of a body lie clear of every foot mound.
        bool OffTheMound(Vector3 origin, Vector3 dir, float length, float thick)
        {
            // Only horizontal distance counts. With a zero direction and length, all three points
            // are the same origin.
            foreach (var p in new[] { origin, origin + dir * length * 0.5f, origin + dir * length })
                foreach (var f in feet)
                    if (Flat(p - f.Centre).magnitude < f.Radius * 0.85f + thick) return false;
            return true;
        }

        // A free spot near the wanted one: pulled inwards and turned a little until it is clear.
        // False when none is, with the wanted spot given back.
        bool Settle(Vector3 want, float radius, out Vector3 at)
        {
            // Tries 21 spots in order, 3 distance scales times 7 turns, keeping the wanted height.
            // The first free spot wins.
            foreach (var scale in new[] { 1f, 0.85f, 0.7f })
                foreach (var turn in new[] { 0f, 25f, -25f, 50f, -50f, 75f, -75f })
                {
                    at = Quaternion.Euler(0f, turn, 0f) * new Vector3(want.x * scale, 0f, want.z * scale)
                        + Vector3.up * want.y;
                    if (Free(at, radius)) return true;
                }
            at = want;
            return false;
        }

        // Clear of the level and of the spots it wants kept clear; with no level everything is free.
        bool Free(Vector3 p, float radius)
        {
            if (around == null) return true;
            // The level is sampled no lower than radius + 0.1, and must be at least radius +
            // Margin away. Any KeepClear point within 1 + radius horizontally also fails.
            if (around.Distance(new Vector3(p.x, Mathf.Max(p.y, radius + 0.1f), p.z)) < radius + Margin) return false;
            foreach (var c in around.KeepClear)
                if (new Vector2(p.x - c.x, p.z - c.z).magnitude < 1f + radius) return false;
            return true;
        }

        // Which column a surface point belongs to, or -1 where it belongs to none (on a fallen
        // piece, on rubble, or too far from every column).
        public int NearestColumn(Vector3 p)
        {
            // On a broken stage, points on fallen pieces or within 1.5 radii of a clod belong to
            // no column.
            if (snapped)
            {
                foreach (var piece in pieces)
                    if (piece.Body.Distance(Quaternion.Inverse(piece.Rotation) * (p - piece.Origin), true) < Clear) return -1;
                if (chunks.Any(c => Vector3.Distance(p, c.Centre) < c.Radius * 1.5f)) return -1;
            }
            var best = -1;
            var bestDist = float.MaxValue;
            for (var i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                var along = Mathf.Clamp(p.y - column.Base.y, 0f, column.Height);
                var axis = column.Axis(along);
                var off = new Vector2(p.x - axis.x, p.z - axis.z).magnitude;
                // Signed distance to the column's smooth profile, ignoring flutes. The point goes
                // to the nearest column if it lies within 1.5 radii + 0.3 of it.
                var d = off - column.Radius * column.Profile(along / column.Height);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best >= 0 && bestDist < columns[best].Radius * 1.5f + 0.3f ? best : -1;
        }

        // U runs around the column from its seam, in metres; V runs up, deeper points higher.
        public float Period(int k) => 2 * Mathf.PI * columns[k].Radius;

        public Vector2 ColumnUv(int k, Vector3 p)
        {
            var column = columns[k];
            var axis = column.Axis(Mathf.Clamp(p.y - column.Base.y, 0f, column.Height));
            var dx = p.x - axis.x;
            var dz = p.z - axis.z;
            var around = Mathf.Repeat(Mathf.Atan2(dz, dx) - Seam(k), 2 * Mathf.PI);
            // U is arc length from the seam. V is the height plus how far the point lies inside
            // the column's radius. For example, radius 0.4 at height 1 and 0.35 from the axis
            // gives V = 1.05.
            return new Vector2(around * column.Radius, p.y + column.Radius - Mathf.Sqrt(dx * dx + dz * dz));
        }

        // The seam faces the middle of the columns; a column standing in the middle uses its
        // nearest neighbour, the first entrance or the back instead.
        float Seam(int k)
        {
            var middle = Vector3.zero;
            foreach (var c in columns) middle += c.Base;
            // A lone column always stands on the centroid, so it takes the fallback direction.
            middle /= columns.Count;
            var towards = middle - columns[k].Base;
            if (towards.magnitude < 0.05f)
            {
                var other = columns.Where((_, i) => i != k).OrderBy(c => Vector3.Distance(c.Base, columns[k].Base)).FirstOrDefault();
                towards = other != null ? other.Base - columns[k].Base : Holes.Count > 0 ? Holes[0].Dir : Vector3.back;
            }
            return Mathf.Atan2(towards.z, towards.x);
        }

        // A raised rim around each entrance, rows of points placed on the surface and lifted off it.
        // Points that cannot be placed are filled from their neighbours; a rim with too many
        // missing is left out. With record set, the rims that fit are remembered.
        public readonly HashSet<int> Rimmed = new();

        public PartData Rims(int segments, int rows, bool record)
        {
            if (record) Rimmed.Clear();
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (var h = 0; h < Holes.Count; h++)
            {
                if (!record && !Rimmed.Contains(h)) continue;
                var hole = Holes[h];
                var u = Vector3.Cross(hole.Dir, Vector3.up);
                u = u.sqrMagnitude > 0.0001f ? u.normalized : Vector3.Cross(hole.Dir, Vector3.right).normalized;
                var v = Vector3.Cross(u, hole.Dir).normalized;
                // Rows + 1 rings of points. With 2 rows and 14 segments that is 42 points and 56
                // triangles.
                var ring = new Vector3[(rows + 1) * segments];
                var ringNormals = new Vector3[ring.Length];
                var ringOn = new bool[ring.Length];
                var missing = 0;
                for (var row = 0; row <= rows; row++)
                {
                    // Rows run from RimInner to accentRadius hole radii out from the mouth.
                    var offset = hole.Radius * Mathf.Lerp(RimInner, Settings.accentRadius, row / (float)rows);
                    for (var s = 0; s < segments; s++)
                    {
                        var angle = s * Mathf.PI * 2 / segments;
                        var dir = u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
                        // Marched in from in front of the mouth, else projected onto the surface.
                        if (!OnSurface(hole.Mouth + dir * offset - hole.Dir * 0.5f, hole, out var p)
                            && !Project(hole.Mouth + dir * offset, hole, out p))
                        { missing++; continue; }
                        var g = Gradient(p);
                        ring[row * segments + s] = p + g * RimLift;
                        ringNormals[row * segments + s] = g;
                        ringOn[row * segments + s] = true;
                    }
                }
                // More than a quarter missing drops the rim. With 42 points, 10 missing is kept
                // and 11 is not.
                if (missing * 4 > ring.Length) continue;
                // Each gap copies the first placed neighbour: next or previous segment, then the
                // row below or above. Passes repeat so fills spread into runs of gaps. A rim with
                // gaps left at the end is dropped.
                for (var pass = 0; pass < ring.Length && missing > 0; pass++)
                    for (var i = 0; i < ring.Length; i++)
                    {
                        if (ringOn[i]) continue;
                        var row = i / segments;
                        var segment = i % segments;
                        var candidates = new[] { row * segments + (segment + 1) % segments, row * segments + (segment + segments - 1) % segments,
                            row > 0 ? i - segments : -1, row < rows ? i + segments : -1 };
                        foreach (var c in candidates)
                            if (c >= 0 && ringOn[c]) { ring[i] = ring[c]; ringNormals[i] = ringNormals[c]; ringOn[i] = true; missing--; break; }
                    }
                if (missing > 0) continue;
                if (record) Rimmed.Add(h);
                var baseIndex = vertices.Count;
                for (var i = 0; i < ring.Length; i++)
                {
                    vertices.Add(ring[i]);
                    normals.Add(ringNormals[i]);
                    var rel = ring[i] - hole.Mouth;
                    uvs.Add(new Vector2(Vector3.Dot(rel, u), Vector3.Dot(rel, v)));
                }
                // Winding is flipped when the first quad faces against the first point's normal.
                var flip = Vector3.Dot(Vector3.Cross(ring[1] - ring[0], ring[segments] - ring[0]), ringNormals[0]) < 0;
                for (var r = 0; r < rows; r++)
                    for (var s = 0; s < segments; s++)
                    {
                        var a = baseIndex + r * segments + s;
                        var b = baseIndex + r * segments + (s + 1) % segments;
                        var c = a + segments;
                        var d = b + segments;
                        // Two triangles per quad bridge each row to the next.
                        if (!flip) triangles.AddRange(new[] { a, b, d, a, d, c });
                        else triangles.AddRange(new[] { a, d, b, a, c, d });
                    }
            }
            return triangles.Count > 0 ? new PartData { Vertices = vertices.ToArray(), Normals = normals.ToArray(), Uvs = uvs.ToArray(), Triangles = triangles.ToArray() } : null;
        }

        // Marching along the hole's direction from a point in front of the mouth until the body
        // begins; only hits close to the mouth count.
        bool OnSurface(Vector3 from, Hole h, out Vector3 hit)
        {
            hit = from;
            if (Field(from) < 0f) return false;
            var prev = 0f;
            for (var t = RimLift; t <= 1f; t += RimLift)
            {
                if (Field(from + h.Dir * t) >= 0f) { prev = t; continue; }
                var lo = prev; var hi = t;
                for (var i = 0; i < 8; i++)
                {
                    var mid = (lo + hi) * 0.5f;
                    if (Field(from + h.Dir * mid) >= 0f) lo = mid; else hi = mid;
                }
                hit = from + h.Dir * hi;
                // Hits more than 0.12 past the mouth along Dir are rejected, so rim points do not
                // fall into the tunnel.
                return Vector3.Dot(hit - h.Mouth, h.Dir) < 0.12f;
            }
            return false;
        }

        bool Project(Vector3 p, Hole h, out Vector3 hit)
        {
            hit = p;
            // Newton-style steps along the gradient by the field value, at most eight, stopping
            // within 0.004. Acceptance needs a final value under 0.01, a move under 0.3 and a
            // point not deeper than 0.12 into the tunnel.
            for (var i = 0; i < 8; i++)
            {
                var f = Field(hit);
                if (Mathf.Abs(f) < 0.004f) break;
                hit -= Gradient(hit) * f;
            }
            return Mathf.Abs(Field(hit)) < 0.01f && (hit - p).magnitude < 0.3f
                && Vector3.Dot(hit - h.Mouth, h.Dir) < 0.12f;
        }

        Vector3 Gradient(Vector3 p)
        {
            var n = new Vector3(
                Field(p + Vector3.right * 0.01f) - Field(p - Vector3.right * 0.01f),
                Field(p + Vector3.up * 0.01f) - Field(p - Vector3.up * 0.01f),
                Field(p + Vector3.forward * 0.01f) - Field(p - Vector3.forward * 0.01f));
            // A zero gradient falls back to up.
            return n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        }

        // The render part a triangle belongs to:
        //  Tunnel and Inside, the walls of an entrance (Inside past a third of its depth) or of
        //          a cut-off column's hollow;
        //  Accent, around entrances without a rim and on patches without a decal;
        //  Shell   everything else.
        public string Group(Vector3 c, Vector3 normal)
        {
            foreach (var h in Holes)
            {
                var along = Vector3.Dot(c - h.Mouth, h.Dir);
                // A triangle is a tunnel wall when it lies past the mouth, on the tunnel's
                // surface, faces the tunnel axis and is not against the level.
                if (along > 0.07f && Tunnel(c, h) < ChunkStep && Vector3.Dot(normal, TunnelAxis(c, h) - c) > 0f && !AgainstLevel(c))
                    return along > h.Depth * 0.35f ? "Inside" : "Tunnel";
            }
            for (var i = 0; i < Holes.Count; i++)
            {
                var hole = Holes[i];
                if (!Rimmed.Contains(i) && Vector3.Distance(c, hole.Mouth) < hole.Radius * (Settings.accentRadius + Settings.accentWobble * noise.Fbm(c * 2.5f + Vector3.one * 5f, 2)))
                    return "Accent";
            }
            for (var i = 0; i < patches.Count; i++)
            {
                var patch = patches[i];
                if (!Blotched.Contains(i) && Vector3.Distance(c, patch.Centre) < patch.Radius * (1f + 0.8f * noise.Fbm(c * 5f + Vector3.one * 9f, 2)))
                    return "Accent";
            }
            if (snapped)
            {
                // Hollow walls above cut − 0.15 become Tunnel, deeper ones Inside.
                for (var i = 0; i < columns.Count; i++)
                    if (Hollow(c, i) < 0.03f)
                        return c.y > cut[i] - 0.15f ? "Tunnel" : "Inside";
            }
            return "Shell";
        }

        // Collision: a pentagonal prism per column, one mound over the feet, and the extras' boxes
        // (lowest first) while the total stays within 300 triangles. `high` is the index of the first
        // extra reaching above 1.8 m.
        public int HighSolidsFrom;

        public List<SimpleMesh> Solids(out int high)
        {
            var meshes = new List<SimpleMesh>();
            // Widened so the pentagon's sides lie outside the column's circle.
            var prism = 0.82f / Mathf.Cos(Mathf.PI / Sides);
            for (var i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                // On a broken stage the hull stops below the lowest dip the break noise can make,
                // but no lower than 0.15.
                var height = snapped ? Mathf.Min(c.Height, Mathf.Max(0.15f, cut[i] - Settings.breakNoise * scale)) : c.Height;
                var bands = new List<Vector3[]>();
                // Three bands at 0, 45% and 80% of the height, then a five-triangle cap. That is
                // 25 triangles per column.
                foreach (var t in new[] { 0f, 0.45f, 0.8f })
                    bands.Add(Ring(c.Axis(height * t), c.Radius * c.Profile(height * t / c.Height) * prism, Sides));
                var m = new SimpleMesh();
                Bands(m, bands);
                // A pointed top over the last band.
                var centre = c.Axis(snapped ? height : c.Height * 0.93f);
                var last = bands[bands.Count - 1];
                for (var s = 0; s < Sides; s++)
                    m.Tri(last[s], last[(s + 1) % Sides], centre);
                meshes.Add(m);
            }
            meshes.Add(Mound());
            var total = meshes.Sum(x => x.Triangles);
            high = -1;
            // Extras are taken lowest first. Each hull is 12 triangles, and adding stops when the
            // next would pass 300. For example, three columns (75) and an eight-sided mound (28)
            // leave room for 16 hulls.
            foreach (var ex in extras.OrderBy(x => x.Top))
            {
                if (total + 12 > 300) break;
                // On a broken stage, nothing standing above the cut.
                if (snapped && ex.Top > cut.Max() + 0.3f) continue;
                if (ex.Top > 1.8f && high < 0) high = meshes.Count;
                meshes.Add(ex.Hull());
                total += 12;
            }
            // With no high extra, high points one past the last solid.
            if (high < 0) high = meshes.Count;
            return meshes;
        }

        // A frustum over the convex hull of the feet, reduced to at most eight corners.
        SimpleMesh Mound()
        {
            var polygon = new List<Vector2>();
            var height = 0f;
            foreach (var foot in feet)
            {
                // Each foot adds 0.6 of its rise, since its height is 1.7 rises. The total is
                // averaged below. Eight points per foot at 0.8 of its radius feed the hull.
                height += foot.Height / 1.7f * 0.6f;
                for (var c = 0; c < 8; c++)
                {
                    var a = c * Mathf.PI * 2f / 8f;
                    polygon.Add(new Vector2(foot.Centre.x + Mathf.Cos(a) * foot.Radius * 0.8f,
                        foot.Centre.z + Mathf.Sin(a) * foot.Radius * 0.8f));
                }
            }
            height /= Mathf.Max(1, feet.Count);
            var hull = Hull(polygon);
            // Vertices are dropped one at a time by the smallest triangle with their neighbours
            // until eight remain.
            while (hull.Count > 8)
            {
                // drop the vertex that turns the least
                var best = 0;
                var bestTurn = float.MaxValue;
                for (var i = 0; i < hull.Count; i++)
                {
                    var a = hull[(i + hull.Count - 1) % hull.Count];
                    var b = hull[i];
                    var c = hull[(i + 1) % hull.Count];
                    var twice = Mathf.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y));
                    if (twice < bestTurn) { bestTurn = twice; best = i; }
                }
                hull.RemoveAt(best);
            }
            var centre = Vector2.zero;
            foreach (var p in hull) centre += p;
            centre /= hull.Count;
            var n = hull.Count;
            var bottom = new Vector3[n];
            var top = new Vector3[n];
            for (var i = 0; i < n; i++)
            {
                bottom[i] = new Vector3(hull[i].x, 0, hull[i].y);
                // The top face is the bottom shrunk 60% towards the hull's average point.
                var p = centre + (hull[i] - centre) * 0.6f;
                top[i] = new Vector3(p.x, height, p.y);
            }
            var m = new SimpleMesh();
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                // Side quads plus top and bottom fans with opposite winding give 4n − 4 triangles,
                // which is 28 for eight corners.
                m.Quad(bottom[i], bottom[j], top[j], top[i]);
            }
            for (var i = 1; i + 1 < n; i++)
            {
                m.Tri(top[0], top[i], top[i + 1]);
                m.Tri(bottom[0], bottom[i + 1], bottom[i]);
            }
            return m;
        }

        // Andrew's monotone chain.
        static List<Vector2> Hull(List<Vector2> points)
        {
            var sorted = points.OrderBy(v => v.x).ThenBy(v => v.y).ToList();
            if (sorted.Count < 3) return sorted;
            float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
            var hull = new List<Vector2>();
            foreach (var p in sorted)
            {
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            var lower = hull.Count + 1;
            for (var i = sorted.Count - 2; i >= 0; i--)
            {
                while (hull.Count >= lower && Cross(hull[hull.Count - 2], hull[hull.Count - 1], sorted[i]) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(sorted[i]);
            }
            // The last point repeats the first and is removed.
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        static void Bands(SimpleMesh m, List<Vector3[]> rings)
        {
            for (var r = 0; r + 1 < rings.Count; r++)
            {
                var sides = rings[r].Length;
                for (var s = 0; s < sides; s++)
                {
                    var next = (s + 1) % sides;
                    // Quads join matching corners of consecutive rings, which must have the same
                    // number of sides.
                    m.Quad(rings[r][s], rings[r][next], rings[r + 1][next], rings[r + 1][s]);
                }
            }
        }

        static Vector3[] Ring(Vector3 centre, float radius, int sides)
        {
            var ring = new Vector3[sides];
            for (var s = 0; s < sides; s++)
            {
                var a = s * Mathf.PI * 2 / sides;
                ring[s] = centre + new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius);
            }
            return ring;
        }
    }

    // One fluted, leaning, tapering column with a domed top.
    class Column
    {
        public Vector3 Base;
        public Vector3 Lean;
        public float Radius;
        public float Height;
        public bool Closed;
        /// <summary>
        /// Flute count grows with the radius within the settings' range.
        /// </summary>
        readonly int lobes;
        readonly float twist;
        readonly float groove;
        readonly float ph0;
        readonly float ph1;
        readonly float ph2;
        readonly float topShare;
        public float Bulge = 1f;

        public Column(System.Random rng, Vector3 at, float radius, float height, Vector3 lean)
        {
            Base = at;
            Radius = radius;
            Height = height;
            Lean = lean;
            lobes = Mathf.Clamp(Mathf.RoundToInt(radius * Settings.groovesPerMetre), Settings.groovesMin, Settings.groovesMax);
            twist = R(rng, -Settings.twistMax, Settings.twistMax);
            groove = R(rng, Settings.grooveMin, Settings.grooveMax);
            ph0 = R(rng, 0f, 6.3f);
            ph1 = R(rng, 0f, 6.3f);
            ph2 = R(rng, 0f, 6.3f);
            topShare = R(rng, Settings.taperMin, Settings.taperMax);
        }

        // The radius share at height share t: taper, bulges, a wider foot and a domed top.
        public float Profile(float t)
        {
            // Tapers linearly to topShare and multiplies in two sine bulges scaled by Bulge.
            var r = Mathf.Lerp(1f, topShare, t) * (1f + Bulge * (Settings.bulgeWave1 * Mathf.Sin(t * Settings.bulgeFreq1 + ph0) + Settings.bulgeWave2 * Mathf.Sin(t * Settings.bulgeFreq2 + ph1)));
            // The foot widens quadratically towards the base. At t = 0 it is 1 + footWiden, and at
            // half of footShare it is 1 + footWiden/4.
            var foot = 1f + Settings.footWiden * Mathf.Pow(1f - Mathf.Clamp01(t / Settings.footShare), 2f);
            if (t > Settings.domeStart)
            {
                var d = (t - Settings.domeStart) / Settings.domeLength;
                // Above domeStart the radius rounds off along a quarter ellipse, reaching zero at
                // domeStart + domeLength.
                r *= Mathf.Sqrt(Mathf.Max(0f, 1f - d * d));
            }
            return r * foot;
        }

        public Vector3 Axis(float y)
        {
            var t = Mathf.Clamp01(y / Height);
            // The axis bends quadratically: straight at the base, offset by Lean * Height at the
            // top, and a quarter of that halfway up.
            return Base + Lean * (Height * t * t) + Vector3.up * y;
        }

        public float Distance(Vector3 p, bool closed = false)
        {
            var up = p.y - Base.y;
            // t is clamped, so below the base the column continues as a straight vertical shaft.
            // Only closed or Closed stops it at the base plane.
            var t = Mathf.Clamp01(up / Height);
            var axis = Base + Lean * (Height * t * t);
            var dx = p.x - axis.x;
            var dz = p.z - axis.z;
            var off = Mathf.Sqrt(dx * dx + dz * dz);
            var angle = Mathf.Atan2(dz, dx);
            // Squaring the cosine wave sharpens the flutes, which twist with height and fade out
            // between the two fade settings.
            var wave = 0.5f + 0.5f * Mathf.Cos(lobes * (angle + twist * t) + ph2);
            var fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Settings.grooveFadeStart, Settings.grooveFadeEnd, t));
            var radius = Radius * Profile(t) * (1f - groove * wave * wave * fade);
            if (t < Settings.domeStart) radius = Mathf.Max(radius, Shape.MinRadius);
            // The top height wobbles once around the column. SMax rounds the rim of the top by
            // topRound radii.
            var top = Height * (Settings.topHeight + Settings.topWave * Mathf.Sin(angle + ph0));
            var d = SMax(off - radius, up - top, Radius * Settings.topRound);
            return closed || Closed ? Mathf.Max(d, -up) : d;
        }
    }

    // A meshed surface: shared vertices and triangle indices.
    internal class Surface
    {
        public readonly List<Vector3> Vertices = new();
        public readonly List<int> Indices = new();
        /// <summary>
        /// Filled by Orient. Split reads it, so Orient must run before Split.
        /// </summary>
        Vector3[] normals = Array.Empty<Vector3>();

        public int Triangles => Indices.Count / 3;

        // Triangles facing against the field's gradient.
        public int Inward { get; private set; }

        /// <summary>
        /// Triangles are not reordered. Inward counts triangles whose face normal points against
        /// the field's gradient. Vertex normals are summed from the unnormalised face normals,
        /// which weights them by area.
        /// </summary>
        public void Orient(Func<Vector3, float> field)
        {
            Vector3 Grad(Vector3 p) => new(
                field(p + Vector3.right * 0.01f) - field(p - Vector3.right * 0.01f),
                field(p + Vector3.up * 0.01f) - field(p - Vector3.up * 0.01f),
                field(p + Vector3.forward * 0.01f) - field(p - Vector3.forward * 0.01f));
            normals = new Vector3[Vertices.Count];
            for (var i = 0; i < Indices.Count; i += 3)
            {
                var a = Vertices[Indices[i]];
                var b = Vertices[Indices[i + 1]];
                var c = Vertices[Indices[i + 2]];
                var n = Vector3.Cross(b - a, c - a);
                if (Vector3.Dot(n, Grad((a + b + c) / 3f)) < 0f) Inward++;
                normals[Indices[i]] += n;
                normals[Indices[i + 1]] += n;
                normals[Indices[i + 2]] += n;
            }
            for (var i = 0; i < normals.Length; i++)
                normals[i] = normals[i].sqrMagnitude > 1e-12f ? normals[i].normalized : Vector3.up;
        }

        // Vertices in the lowest grid row drop to the skirt, those in the row above to the ground.
        public void FlattenBase(float minY, float step, float skirt)
        {
            // The highest grid row at or below zero. For example, minY −0.35 with step 0.1 gives
            // −0.05. Vertices below that drop to −skirt, and those from −0.05 up to 0.05 drop to
            // 0.
            var floor = minY + Mathf.Floor(-minY / step) * step;
            for (var i = 0; i < Vertices.Count; i++)
            {
                var v = Vertices[i];
                if (v.y < floor) v.y = -skirt;
                else if (v.y < floor + step) v.y = 0f;
                Vertices[i] = v;
            }
        }

        // Edges used an odd number of times.
        public int OpenEdges()
        {
            var edges = new Dictionary<long, int>();
            void Edge(int a, int b)
            {
                // The smaller index goes in the high 32 bits, so both directions of an edge share
                // one key.
                var key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
                edges[key] = edges.TryGetValue(key, out var n) ? n + 1 : 1;
            }
            for (var i = 0; i < Indices.Count; i += 3)
            {
                Edge(Indices[i], Indices[i + 1]);
                Edge(Indices[i + 1], Indices[i + 2]);
                Edge(Indices[i + 2], Indices[i]);
            }
            // Closed surfaces use each edge twice, and two-sided sheets four times, so only gaps
            // count.
            return edges.Values.Count(c => c % 2 == 1);
        }

        // The bounds of everything at or above the ground.
        public Bounds Above()
        {
            // Needs at least one vertex at or above ground; First throws otherwise. Starting from
            // a real vertex keeps the origin out of the bounds.
            var bounds = new Bounds(Vertices.First(v => v.y >= 0f), Vector3.zero);
            foreach (var v in Vertices)
                if (v.y >= 0f) bounds.Encapsulate(v);
            return bounds;
        }

        // Splits the surface into its render parts. Triangles on a column get its cylindrical UVs,
        // with vertices duplicated where a triangle wraps over the seam; the rest are projected
        // along their dominant axis.
        public Dictionary<string, PartData> Split(Shape shape)
        {
            // Per group, each (source vertex, UV kind) pair maps to its own local index. A vertex
            // shared across groups or kinds is duplicated.
            var groups = new Dictionary<string, (Dictionary<(int vertex, int kind), int> map, List<int> triangles)>();
            foreach (var name in Groups) groups[name] = (new Dictionary<(int, int), int>(), new List<int>());
            var kinds = new int[3];
            for (var t = 0; t < Indices.Count; t += 3)
            {
                var a = Vertices[Indices[t]];
                var b = Vertices[Indices[t + 1]];
                var c = Vertices[Indices[t + 2]];
                var centre = (a + b + c) / 3f;
                // Kinds 0–2 are planar projections. Kind 3 + 2c is column c, and the next odd kind
                // is column c shifted by one period.
                var column = shape.NearestColumn(centre);
                if (column >= 0)
                {
                    var period = shape.Period(column);
                    var ua = shape.ColumnUv(column, a).x;
                    var ub = shape.ColumnUv(column, b).x;
                    var uc = shape.ColumnUv(column, c).x;
                    // A triangle spanning more than half the period wraps the seam. Its vertices
                    // in the lower half get the shifted kind. For example, with a period of 2.0, U
                    // values 1.9, 0.1 and 1.95 move the 0.1 vertex to 2.1.
                    var wraps = Mathf.Max(ua, ub, uc) - Mathf.Min(ua, ub, uc) > period / 2f;
                    kinds[0] = 3 + 2 * column + (wraps && ua < period / 2f ? 1 : 0);
                    kinds[1] = 3 + 2 * column + (wraps && ub < period / 2f ? 1 : 0);
                    kinds[2] = 3 + 2 * column + (wraps && uc < period / 2f ? 1 : 0);
                }
                else
                {
                    var n = Vector3.Cross(b - a, c - a);
                    float x = Mathf.Abs(n.x), y = Mathf.Abs(n.y), z = Mathf.Abs(n.z);
                    // The dominant axis of the face normal picks the projection.
                    kinds[0] = kinds[1] = kinds[2] = x >= y && x >= z ? 0 : y >= z ? 1 : 2;
                }
                var (map, triangles) = groups[shape.Group(centre, Vector3.Cross(b - a, c - a))];
                for (var k = 0; k < 3; k++)
                {
                    var key = (Indices[t + k], kinds[k]);
                    if (!map.TryGetValue(key, out var index))
                    {
                        index = map.Count;
                        map[key] = index;
                    }
                    triangles.Add(index);
                }
            }
            var parts = new Dictionary<string, PartData>();
            foreach (var name in Groups)
            {
                var (map, triangles) = groups[name];
                if (triangles.Count == 0) continue;
                var vertices = new Vector3[map.Count];
                var partNormals = new Vector3[map.Count];
                var uvs = new Vector2[map.Count];
                foreach (var pair in map)
                {
                    var v = Vertices[pair.Key.vertex];
                    vertices[pair.Value] = v;
                    partNormals[pair.Value] = normals[pair.Key.vertex];
                    var kind = pair.Key.kind;
                    if (kind >= 3)
                    {
                        var column = (kind - 3) / 2;
                        var uv = shape.ColumnUv(column, v);
                        if ((kind - 3) % 2 == 1) uv.x += shape.Period(column);
                        uvs[pair.Value] = uv;
                    }
                    else
                        uvs[pair.Value] = kind == 1 ? new Vector2(v.x, v.z) : kind == 0 ? new Vector2(v.z, v.y) : new Vector2(v.x, v.y);
                }
                parts[name] = new PartData { Vertices = vertices, Normals = partNormals, Uvs = uvs, Triangles = triangles.ToArray() };
            }
            return parts;
        }
    }

    // Surface nets over a sampled distance field. The grid's border counts as outside. Quads met
    // an even number of times cancel out unless sheets are kept, which are then made two-sided.
    internal static class SurfaceNets
    {
        public static Surface Build(Func<Vector3, float> field, Vector3 min, Vector3 max, float step, bool keepSheets = false)
        {
            // Sample counts per axis. For example, a 2.0 span at step 0.1 gives 21 samples.
            var nx = Mathf.CeilToInt((max.x - min.x) / step) + 1;
            var ny = Mathf.CeilToInt((max.y - min.y) / step) + 1;
            var nz = Mathf.CeilToInt((max.z - min.z) / step) + 1;
            int Id(int x, int y, int z) => x + nx * (y + ny * z);
            var values = new float[nx * ny * nz];
            for (var z = 0; z < nz; z++)
                for (var y = 0; y < ny; y++)
                    for (var x = 0; x < nx; x++)
                    {
                        var border = x == 0 || y == 0 || z == 0 || x == nx - 1 || y == ny - 1 || z == nz - 1;
                        // Border samples are forced outside, so the surface closes inside the box.
                        values[Id(x, y, z)] = border ? 1f : field(min + new Vector3(x, y, z) * step);
                    }

            var surface = new Surface();
            var cx = nx - 1;
            var cy = ny - 1;
            int Cell(int x, int y, int z) => x + cx * (y + cy * z);
            var vertexOf = new Dictionary<int, int>();
            var corners = new float[8];
            for (var z = 0; z < nz - 1; z++)
                for (var y = 0; y < ny - 1; y++)
                    for (var x = 0; x < nx - 1; x++)
                    {
                        var inside = 0;
                        for (var q = 0; q < 8; q++)
                        {
                            // Corner bit 0 is x, bit 1 is y, bit 2 is z.
                            corners[q] = values[Id(x + (q & 1), y + (q >> 1 & 1), z + (q >> 2 & 1))];
                            if (corners[q] < 0f) inside++;
                        }
                        // Cells entirely inside or outside get no vertex.
                        if (inside == 0 || inside == 8) continue;
                        // The vertex sits at the mean of the edge crossings.
                        var sum = Vector3.zero;
                        var count = 0;
                        // Pairs each corner with the corner one bit higher on each axis, covering
                        // the cube's 12 edges.
                        for (var r = 0; r < 8; r++)
                            for (var s = 1; s <= 4; s <<= 1)
                            {
                                if ((r & s) != 0) continue;
                                var o = r | s;
                                if (corners[r] < 0f == corners[o] < 0f) continue;
                                var t = corners[r] / (corners[r] - corners[o]);
                                var from = new Vector3(r & 1, r >> 1 & 1, r >> 2 & 1);
                                var to = new Vector3(o & 1, o >> 1 & 1, o >> 2 & 1);
                                sum += Vector3.Lerp(from, to, t);
                                count++;
                            }
                        vertexOf[Cell(x, y, z)] = surface.Vertices.Count;
                        // Cell-local offsets are averaged, then scaled and placed in the world.
                        surface.Vertices.Add(min + (new Vector3(x, y, z) + sum / count) * step);
                    }

            // Keyed by sorted vertex indices, so the same four cells from another edge are counted
            // together. The first winding seen is kept.
            var quads = new Dictionary<(int, int, int, int), (int a, int b, int c, int d, int count)>();
            void Quad(int a, int b, int c, int d, bool asListed)
            {
                var sorted = new[] { a, b, c, d };
                Array.Sort(sorted);
                var key = (sorted[0], sorted[1], sorted[2], sorted[3]);
                // Swapping b and d reverses the winding, so the front face points from inside to
                // outside.
                if (!asListed) (b, d) = (d, b);
                quads[key] = quads.TryGetValue(key, out var seen) ? (seen.a, seen.b, seen.c, seen.d, seen.count + 1) : (a, b, c, d, 1);
            }
            for (var z = 1; z < nz - 1; z++)
                for (var y = 1; y < ny - 1; y++)
                    for (var x = 1; x < nx - 1; x++)
                    {
                        var inside = values[Id(x, y, z)] < 0f;
                        // Each sign change between neighbouring samples along an axis gives one
                        // quad from the four cells around that edge.
                        if (inside != values[Id(x + 1, y, z)] < 0f)
                            Quad(vertexOf[Cell(x, y - 1, z - 1)], vertexOf[Cell(x, y, z - 1)], vertexOf[Cell(x, y, z)], vertexOf[Cell(x, y - 1, z)], inside);
                        if (inside != values[Id(x, y + 1, z)] < 0f)
                            Quad(vertexOf[Cell(x - 1, y, z - 1)], vertexOf[Cell(x, y, z - 1)], vertexOf[Cell(x, y, z)], vertexOf[Cell(x - 1, y, z)], !inside);
                        if (inside != values[Id(x, y, z + 1)] < 0f)
                            Quad(vertexOf[Cell(x - 1, y - 1, z)], vertexOf[Cell(x, y - 1, z)], vertexOf[Cell(x, y, z)], vertexOf[Cell(x - 1, y, z)], inside);
                    }

            foreach (var (a, b, c, d, count) in quads.Values)
            {
                // Quads met an even number of times are dropped unless sheets are kept.
                if (count % 2 == 0 && !keepSheets) continue;
                var pa = surface.Vertices[a];
                var pb = surface.Vertices[b];
                var pc = surface.Vertices[c];
                var pd = surface.Vertices[d];
                // Split along the shorter diagonal.
                var shortA = (pa - pc).sqrMagnitude <= (pb - pd).sqrMagnitude;
                surface.Indices.AddRange(shortA ? new[] { a, b, c, a, c, d } : new[] { a, b, d, b, c, d });
                if (count % 2 == 0)
                    surface.Indices.AddRange(shortA ? new[] { a, c, b, a, d, c } : new[] { a, d, b, b, d, c });
            }
            return surface;
        }
    }

    struct Foot
    {
        public Vector3 Centre;
        public float Radius;
        public float Height;
        public float Seed;
    }

    public struct Hole
    {
        public Vector3 Mouth;
        /// <summary>
        /// Points into the tunnel, away from the mouth.
        /// </summary>
        public Vector3 Dir;
        public float Depth;
        public float Radius;
    }

    struct Chunk
    {
        public Vector3 Centre;
        public float Radius;
    }

    struct Patch
    {
        public Vector3 Centre;
        public float Radius;
    }

    struct Slot
    {
        public Vector3 Base;
        public Vector3 Lean;
        public float HeightShare;
        public float RadiusShare;
        /// <summary>
        /// Seed for the column's own generator, drawn in layout order.
        /// </summary>
        public int Seed;
    }

    // A stage's numbers, copied from its settings; a broken stage records the stage it broke from.
    internal struct Stage
    {
        public string Name;
        public float Height;
        public float Width;
        public int Columns;
        public int Holes;
        public bool Broken;
        public float MainRadius;
        public float StepScale;
        public int Budget;
        public int Number;
        public int From;
    }

    internal class Noise
    {
        /// <summary>
        /// 256 shuffled values stored twice.
        /// </summary>
        readonly int[] perm = new int[512];

        // Shuffled with the given seeded generator, so the same seed gives the same noise.
        public Noise(System.Random rng)
        {
            var source = Enumerable.Range(0, 256).ToArray();
            // A Fisher–Yates shuffle driven by rng.
            for (var i = source.Length - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (source[i], source[j]) = (source[j], source[i]);
            }
            for (var i = 0; i < 512; i++) perm[i] = source[i & 255];
        }

        /// <summary>
        /// Maps a lattice point to a value in [−1, 1].
        /// </summary>
        float Hash(int x, int y, int z) => perm[(perm[(perm[x & 255] + y) & 255] + z) & 255] / 127.5f - 1f;

        public float Value(Vector3 p)
        {
            int xi = Mathf.FloorToInt(p.x), yi = Mathf.FloorToInt(p.y), zi = Mathf.FloorToInt(p.z);
            float fx = p.x - xi, fy = p.y - yi, fz = p.z - zi;
            // Smoothstep fade, 3f² − 2f³, so the noise has no creases at cell boundaries.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            fz = fz * fz * (3 - 2 * fz);
            float c00 = Mathf.Lerp(Hash(xi, yi, zi), Hash(xi + 1, yi, zi), fx);
            float c10 = Mathf.Lerp(Hash(xi, yi + 1, zi), Hash(xi + 1, yi + 1, zi), fx);
            float c01 = Mathf.Lerp(Hash(xi, yi, zi + 1), Hash(xi + 1, yi, zi + 1), fx);
            float c11 = Mathf.Lerp(Hash(xi, yi + 1, zi + 1), Hash(xi + 1, yi + 1, zi + 1), fx);
            // Trilinear blend of the eight lattice values, so the result stays within [−1, 1].
            return Mathf.Lerp(Mathf.Lerp(c00, c10, fy), Mathf.Lerp(c01, c11, fy), fz);
        }

        public float Fbm(Vector3 p, int octaves)
        {
            float sum = 0;
            float amp = 0.6f;
            for (var i = 0; i < octaves; i++)
            {
                sum += amp * Value(p);
                // Each octave doubles the frequency (by 2.03, with an offset) and halves the
                // amplitude. With 2 octaves the result stays within ±0.9.
                p = p * 2.03f + new Vector3(17.3f, 5.1f, 9.7f);
                amp *= 0.5f;
            }
            return sum;
        }
    }

    public sealed class PartData
    {
        public Vector3[] Vertices = Array.Empty<Vector3>();
        public Vector3[] Normals = Array.Empty<Vector3>();
        public Vector2[] Uvs = Array.Empty<Vector2>();
        public int[] Triangles = Array.Empty<int>();

        public int TriangleCount => Triangles.Length / 3;

        public static PartData Merge(PartData a, PartData b)
        {
            var merged = new PartData
            {
                Vertices = a.Vertices.Concat(b.Vertices).ToArray(),
                Normals = a.Normals.Concat(b.Normals).ToArray(),
                Uvs = a.Uvs.Concat(b.Uvs).ToArray(),
                Triangles = new int[a.Triangles.Length + b.Triangles.Length],
            };
            Array.Copy(a.Triangles, merged.Triangles, a.Triangles.Length);
            // b's indices shift by a's vertex count. For example, with 10 vertices in a, b's index
            // 0 becomes 10.
            for (var i = 0; i < b.Triangles.Length; i++)
                merged.Triangles[a.Triangles.Length + i] = b.Triangles[i] + a.Vertices.Length;
            return merged;
        }
    }

    public sealed class Result
    {
        public string Name = "";
        public Bounds Above;
        public int Triangles;
        public int Inward;
        public int Columns;
        public int Entrances;
        public int OpenEdges;
        public int LodTriangles;
        public int CollisionTriangles;
        public int Budget;
        public float Step;
        public float LodStep;
        public int OnWall;
        public int OnPipe;
        public int UnderCeiling;
        public int OnCrate;
        public int Buried;
        public int Rims;
        public int Blotches;
        public int LodOpenEdges;
        public int Thin;
        public int Hash;
        public readonly List<(string group, PartData data)> Parts = new();
        public readonly List<(string group, PartData data)> Lod = new();
        public readonly List<PartData> Solids = new();
        // Index of the first solid that reaches above 1.8 m.
        public int HighSolidsFrom = int.MaxValue;
        public readonly List<Contact> Contacts = new();
        public readonly List<Vector3> ThinAt = new();
        public readonly List<(Vector3 mouth, Vector3 outward)> Mouths = new();

        // The loose piece of a broken stage, meshed on its own with its origin at the middle of
        // its base.
        public PartData Chunk;
        public Vector3 ChunkAt;
        public Vector3 ChunkSize;
    }

    internal class SimpleMesh
    {
        /// <summary>
        /// Unindexed triangles: each triangle owns three vertices in order.
        /// </summary>
        readonly List<Vector3> verts = new();
        public void Tri(Vector3 a, Vector3 b, Vector3 c) { verts.Add(a); verts.Add(b); verts.Add(c); }
        /// <summary>
        /// Split along the a–c diagonal, keeping the quad's winding.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Tri(a, b, c); Tri(a, c, d); }
        public int Triangles => verts.Count / 3;
        public PartData ToData()
        {
            var idx = new int[verts.Count];
            for (var i = 0; i < idx.Length; i++) idx[i] = i;
            // Indices are the identity, and normals and UVs are left empty.
            return new PartData { Vertices = verts.ToArray(), Triangles = idx };
        }
    }
}
