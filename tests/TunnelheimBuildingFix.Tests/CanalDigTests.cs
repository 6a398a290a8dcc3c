using System;
using System.Linq;
using UnityEngine;
using ValheimTunneling;
using Xunit;

namespace TunnelheimBuildingFix.Tests;

public class CanalDigTests
{
    static readonly RouteSurface Guide = RouteCoreTests.Surface(new RouteSettings { BottomWidth = 4, Depth = 2, BankRun = 3, CornerRadius = 6 });

    [Fact]
    public void StrikeOnTheGuideCarvesThePlannedSphere()
    {
        using var w = new World();
        PlannerTests.PlanGuide(w);
        w.Run("equip Pickaxe", "wait 1");
        Assert.True(RoutePlanner.Guide.TryCut(0, 5, CanalMode.Surface(new Vector3(0, 0, 5)), CanalMode.CutSize, out double y, out double r));
        Assert.Contains("CENTERLINE CUT guide=", w.Run("swing 0 5"));
        var zdo = VoxelWorld.PrimarySync(VoxelWorld.ColumnOf(0, 5)).GetComponent<ZNetView>().GetZDO();
        Assert.Null(VoxelColumnSync.Parse(zdo.GetByteArray(VoxelColumnSync.RecordKey, null), out var ops, out _, out _));
        // One sphere, the planned one: upstream's own shape would sit half its size along the swing.
        var op = Assert.Single(ops);
        Assert.Equal(r, op.Radius, 4);
        Assert.Equal(y, op.Center.y, 2);
        Assert.Equal(5, op.Center.z, 2);
        Assert.False(VoxelWorld.DigStraight);
        Assert.Contains("top " + (y - r).ToString("F2", System.Globalization.CultureInfo.InvariantCulture), w.Run("height 0 5"));
        Assert.Contains("HUD: Bank target reached, or outside confirmed guide.", w.Run("swing 0 30"));
        // With the planner open the attack itself is refused.
        w.Run("key F7", "key F7", "key F7");
        float stamina = w.Player.m_stamina;
        Assert.False(w.Player.StartAttack(null, false));
        Assert.Equal(stamina, w.Player.m_stamina);
        w.Run("click Bulk 3.0", "click Close planner (keep draft)", "wait 1");
        Assert.Contains("radius=3 requestedSize=3", w.Run("swing -10 5"));
    }

    [Theory]
    [InlineData(6, 0, 34.3, .75, .75, 34.3)]   // starts at the exposed surface
    [InlineData(6, 0, 28.5, .75, .75, 28.78)]  // lifted to stop 3 cm above the bed
    [InlineData(6, 0, 34.3, 3, 2.5, 34.504)]   // 3 m would cut into the banks' slope
    [InlineData(6, 0, 28.1, .75, 0, 0)]        // bed reached
    [InlineData(6, 4.5, 34.3, .75, 0, 0)]      // bank edge: every radius overcuts its slope
    [InlineData(30, 0, 34.3, .75, 0, 0)]       // off the guide
    [InlineData(6, 0, double.NaN, .75, 0, 0)]
    public void TryCutPicksTheLargestFittingRadius(double x, double z, double exposed, double size, double radius, double center)
    {
        Assert.Equal(radius > 0, Guide.TryCut(x, z, exposed, size, out double y, out double r));
        Assert.Equal(radius, r, 6);
        Assert.Equal(center, y, 3);
    }

    [Fact]
    public void SlopeHeightAndCutSizeLimits()
    {
        Assert.Equal(0, Guide.SlopeBound(6, 0, .75));
        Assert.InRange(Guide.SlopeBound(6, 3, .75), 2.5, 3.5);
        Assert.Equal("Cut reaches guide edge.", Assert.Throws<ArgumentException>(() => Guide.SlopeBound(-6.5, 0, 1)).Message);
        Assert.Equal("Outside confirmed guide.", Assert.Throws<ArgumentException>(() => Guide.Height(-7.5, 0)).Message);
        // The far edge interpolates within the last cell; between nodes it is linear.
        Assert.Equal(Guide.Heights[Guide.NX - 1], Guide.Height(Guide.X0 + (Guide.NX - 1) * Guide.Step, Guide.Z0), 9);
        Assert.Equal((Guide.Height(6, 3) + Guide.Height(6.5, 3)) / 2, Guide.Height(6.25, 3), 9);
        Assert.Throws<ArgumentException>(() => Guide.TryCut(6, 0, 34.3, 3.01, out _, out _));
        Assert.Equal(new[] { 1.2, 1.0, .75, .5, .35, .25 }, CanalCutLimits.Radii(1.2));
    }

    [Theory]
    [InlineData(false, false, false, false, false, false, false, false, true)] // natural ground
    [InlineData(true, true, true, true, true, true, false, false, true)]       // settled voxel column
    [InlineData(true, true, false, true, true, true, false, false, false)]     // not loaded
    [InlineData(true, true, true, false, false, false, false, false, false)]   // registered, no sync
    [InlineData(false, false, true, true, false, true, false, false, false)]   // sync not valid
    [InlineData(true, true, true, true, true, false, false, false, false)]     // rebuild queued
    [InlineData(true, true, true, true, true, true, true, false, false)]       // pending
    [InlineData(true, true, true, true, true, true, false, true, false)]       // unreadable record
    public void ReadinessNeedsNaturalGroundOrASettledColumn(bool saved, bool registered, bool loaded, bool primary, bool valid, bool built, bool pending, bool unreadable, bool editable) =>
        Assert.Equal(editable, CanalReadiness.CanEdit(saved, registered, loaded, primary, valid, built, pending, unreadable));
}
