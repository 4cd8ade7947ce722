using System.Linq;
using BestiaryRedux.Enemies.HoarderBug;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests.Nest;

[Collection("World")]
public class NestRuleTests
{
    [Fact]
    public void SurroundingsGiveTheSignedDistanceToTheLevelInTheNestsFrame()
    {
        World.Reset();
        Nests.Solid("Floor", new Vector3(0, -0.5f, 0), new Vector3(20, 1, 20));
        // turned 90°: the crate at world x 1..2 lies at local z 1..2; the beam overhead runs along local z
        Nests.Solid("Crate", new Vector3(1.5f, 0.5f, 0), Vector3.one);
        Nests.Solid("Beam", new Vector3(0, 1.6f, -1.5f), new Vector3(6, 0.2f, 0.2f));
        var around = NestSurroundings.Gather(Vector3.zero, Quaternion.Euler(0, 90, 0), -1, c => true);
        around.Prepare();

        Assert.True(around.Any);
        Assert.InRange(around.Distance(new Vector3(0, 0.5f, 1.2f)), -0.23f, -0.17f);
        Assert.InRange(around.Distance(new Vector3(0, 0.5f, 0.7f)), 0.27f, 0.33f);
        Assert.InRange(around.Distance(new Vector3(0.2f, 1.2f, 1.5f)), 0.17f, 0.23f);
        Assert.True(around.Blocked(new Vector3(0.3f, 0.5f, 1.3f)));
        Assert.False(around.Blocked(new Vector3(0.3f, 0.5f, 0.9f)));
        // the floor it stands on is not in the way
        Assert.True(around.Distance(new Vector3(-1f, 0.05f, -0.5f)) > 0.4f);

        var (low, high, top) = around.FloorObjects(3f, 2.4f, 1.7f).Single();
        Assert.Equal((-0.5f, 1f, 0.5f, 2f, 1f), (Round(low.x), Round(low.z), Round(high.x), Round(high.z), Round(top)));

        Assert.True(around.Along(new Vector3(1.5f, 1.6f, 0.5f), out var center, out var outward, out var height));
        Assert.Equal((1.5f, 1.6f, 0.2f), (Round(center.x), Round(center.y), Round(height)));
        Assert.Equal(1f, Mathf.Abs(outward.z), 2);
        Assert.False(around.Along(new Vector3(0, 0.5f, 1.5f), out _, out _, out _));
    }

    static float Round(float v) => Mathf.Round(v * 10f) / 10f;
}
