/*
 * Checks the Earth Leviathan's types outside a fight. A plan job worked a step at a time under a
 * frame budget shared by all worms must reach the same dive spot as a plan made in one call. A
 * plan rejoined onto its moved path keeps its spots, a profile measured from a tube mesh gives its
 * section, a quicksand piece gives its outline and stamp, and the clod meshes come in near and low
 * sets. The "World" collection makes xUnit run these one at a time with the other world tests.
 */
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Enemies.Leviathan;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests.Leviathan;

/// <summary>The rules the Earth Leviathan's planning, body and quicksand types carry.</summary>
[Collection("World")]
public class TypesTests
{
    [Fact]
    public void PlanJobRunsOverFramesWithinTheFramesBudget()
    {
        Moon.Land();
        var brain = Moon.Brain(Moon.Spawn(new Vector3(-300f, 0f, -300f)));
        var start = brain.At(brain.Head).Position;
        var target = new Vector3(start.x + 100f, 0f, start.z);
        // The reference is the whole plan made in one call. The job gets a Random with the same
        // seed, so both draw the same numbers and their dive distances can be compared.
        var whole = LeviathanAttack.Plan(AttackKind.Leap, start, target, brain, new System.Random(1), out _);
        var job = new PlanJob(AttackKind.Leap, start, target, brain, new System.Random(1), false, null);

        // a frame whose budget the other worms used up runs none of it
        LeviathanPlanBudget.Spend(LeviathanPlanBudget.FrameMs);
        // Frames stays 0, so a step that finds no budget left does no work and is not counted as a
        // frame.
        job.Step();
        Assert.Equal(0, job.Frames);
        // with a sliver of the budget left, it goes on a step or so a frame
        var frames = 0;
        while (!job.Done && frames < 1000)
        {
            StandIn.Step();
            // Each frame spends all but 1e-4 of FrameMs, so the job fits little more than one step
            // before the budget is gone.
            LeviathanPlanBudget.Spend(LeviathanPlanBudget.FrameMs - 1e-4);
            job.Step();
            frames++;
            // A step stops only when the job is done or the budget is spent.
            Assert.True(job.Done || !LeviathanPlanBudget.Left);
        }

        Assert.True(job.Done);
        Assert.Equal(frames, job.Frames);
        Assert.True(frames > 5);
        Assert.True(job.Rays > 0 && job.Ms > 0);
        Assert.Equal("", job.Why);
        Assert.Equal(whole.DiveAt, job.Result.DiveAt, 3);
    }

    [Fact]
    public void RejoinedPlanKeepsItsSpotsOnTheJoinedPath()
    {
        // There are 151 samples 2 m apart along z at depth 20, making a straight path 300 m long.
        // Each sample's second value is 0.
        var points = Enumerable.Range(0, 151).Select(i => new Vector3(0f, -20f, 2f * i)).ToList();
        var path = LeviathanPath.FromSamples(points, points.Select(_ => 0f).ToList(), 9f, 0f, 270f);
        var plan = new AttackPlan { Path = path, BreakOut = 150f, DiveAt = 250f };
        var breakOut = path.At(150f).Position;
        var dive = path.At(250f).Position;

        // joined from 15 m to the side, heading along it
        path.Join(new Vector3(15f, -20f, 0f), Vector3.forward, 40f, 40f, 20f);
        // BreakOut and DiveAt are distances along the path. Rejoined shifts them so they still
        // name the same points, within 1 m, on the joined path, even though the dive's distance
        // changes.
        plan.Rejoined();

        Assert.NotEqual(250f, plan.DiveAt);
        Assert.True(Vector3.Distance(path.At(plan.BreakOut).Position, breakOut) < 1f);
        Assert.True(Vector3.Distance(path.At(plan.DiveAt).Position, dive) < 1f);
    }

    [Fact]
    public void ProfileOfATaperedTubeGivesItsWidthAlongIt()
    {
        // a tube along z from 0 to 10, 1 m across at the back and 3 m at the front, its axis 1 m up
        var positions = new List<Vector3>();
        var triangles = new List<int>();
        // There are 11 rings at z 0 to 10, each with 16 sides 22.5° apart. The radius 0.5 + 0.1 ×
        // ring runs from 0.5 m at the back to 1.5 m at the front.
        for (var ring = 0; ring <= 10; ring++)
            for (var side = 0; side < 16; side++)
            {
                var a = side * Mathf.PI / 8f;
                var r = 0.5f + 0.1f * ring;
                positions.Add(new Vector3(Mathf.Cos(a) * r, 1f + Mathf.Sin(a) * r, ring));
                if (ring == 10) continue;
                int p = ring * 16 + side, q = ring * 16 + (side + 1) % 16;
                triangles.AddRange(new[] { p, p + 16, q, q, p + 16, q + 16 });
            }
        var rig = new LeviathanRig { Centre = new Vector3(0f, 1f, 0f) };

        var profile = LeviathanProfile.Measure(positions.ToArray(), triangles.ToArray(), rig, 0.5f);

        var (low, high) = profile.At(5.25f);
        // At z 5.25 the radius is 0.5 + 0.525 = 1.025, so the section is 2.05 m across both ways.
        // It is centred on the rig's Centre at y 1.
        Assert.Equal(2.05f, high.x - low.x, 2);
        Assert.Equal(2.05f, high.y - low.y, 2);
        Assert.Equal(0f, (low.y + high.y) / 2f, 3);
        // past the ends it keeps the end's section
        Assert.Equal(3f, profile.At(20f).High.x * 2f, 2);
        Assert.Null(LeviathanProfile.Measure(positions.ToArray(), new int[0], rig, 0.5f));
    }

    [Fact]
    public void QuicksandPieceOutlineAndWidth()
    {
        var strip = new QuicksandPiece
        {
            From = Vector3.zero, To = new Vector3(0f, 1f, 8f), FromSide = Vector3.right, ToSide = Vector3.right, FromWidth = 4f, ToWidth = 6f,
        };
        var outline = new List<Vector3>();
        strip.Outline(1f, outline);

        // Width is the wider end, 6. Length is the flat distance, 8, leaving out the 1 m rise.
        Assert.Equal((6f, 8f), (strip.Width, strip.Length));
        Assert.Equal(new Vector3(0f, 0.5f, 4f), strip.Middle);
        Assert.Equal(Vector3.forward, strip.Along);
        Assert.Contains(new Vector3(3f, 1f, 8f), outline);
        Assert.Contains(new Vector3(-2f, 0f, 0f), outline);
        // the ends rounded out by a fifth of their width, nothing wider than the ends
        Assert.Equal(9.2f, outline.Max(p => p.z), 3);
        Assert.InRange(outline.Min(p => p.z), -0.8001f, -0.75f);
        Assert.All(outline, p => Assert.True(Mathf.Abs(p.x) <= (p.z < 4f ? 2f : 3f) + 1e-4f));
        // The stamp is the width by 8 + 2 × 1.2 = 10.4, taking the larger rounding at both ends,
        // with each divided by 0.55.
        Assert.Equal(new Vector2(6f / 0.55f, 10.4f / 0.55f), LeviathanQuicksandLook.StampSize(in strip));

        var patch = new QuicksandPiece { From = new Vector3(5f, 0f, 5f), To = new Vector3(5f, 0f, 5f), FromWidth = 4f, ToWidth = 4f, Patch = true };
        // Getting 13 points after the strip's outline shows that Outline clears the list first. A
        // patch's outline is a circle of radius half its width.
        patch.Outline(1f, outline);
        Assert.Equal(13, outline.Count);
        Assert.All(outline, p => Assert.Equal(2f, Vector3.Distance(p, patch.From), 3));
    }

    [Fact]
    public void ClodsAreFlatLumpsWithUVsAndTheirLowOnesKeepTheShape()
    {
        var near = LeviathanClods.Build();
        var far = LeviathanClods.BuildLow();

        Assert.Equal(4, near.Length);
        Assert.Equal(4, far.Length);
        for (var k = 0; k < 4; k++)
        {
            var clod = near[k];
            // Each near clod has one submesh and 240 vertices, each with a UV; each low clod keeps
            // 60.
            Assert.Equal((1, 240, 240), (clod.subMeshCount, clod.vertexCount, clod.uv.Length));
            Assert.Equal(60, far[k].vertexCount);
            var size = clod.bounds.size;
            Assert.InRange(size.x, 0.8f, 1.5f);
            Assert.True(size.y < size.x && size.y < size.z);
            Assert.True((far[k].bounds.size - size).magnitude < 0.25f);
            // the faces look outwards
            var vertices = clod.vertices;
            var normals = clod.normals;
            // More than 90 % of the normals point away from the bounds' centre.
            Assert.True(Enumerable.Range(0, vertices.Length).Count(i => Vector3.Dot(normals[i], vertices[i] - clod.bounds.center) > 0f) > 0.9f * vertices.Length);
        }
        Assert.NotEqual(near[0].bounds.size, near[1].bounds.size);
    }
}
