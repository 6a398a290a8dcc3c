/*
 * Drives a simulated World through scripted commands and calls pure policy helpers to pin down
 * excavation behaviour: the F4 toggle, mining and refusals while tunneling is off, the
 * column-record readiness check and the surface step plan. Map reads the native heightmap and Top
 * reads the voxel top surface at the same point, so most tests compare the two before and after a
 * command. Records takes the record count from the accepted-surface log line. Dug builds the
 * shared starting state: a pickaxe hole at 6,6 with tunneling switched back off.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimTunneling;
using Xunit;

namespace TunnelheimBuildingFix.Tests;

public class ExcavationTests
{
    internal static float Map(float x, float z) => Heightmap.FindHeightmap(new Vector3(x, 0, z)).GetHeight(x, z);
    /// <summary>
    /// The boolean result of TryTopSurface is not checked; only the returned point's y is used.
    /// </summary>
    internal static float Top(float x, float z) { VoxelWorld.TryTopSurface(new Vector3(x, 0, z), out var t, out _); return t.y; }
    /// <summary>
    /// Reads the number after records= in the first accepted-surface line. With no such line the
    /// group is empty and int.Parse throws, so any test that calls this also requires the native
    /// edit to have been accepted.
    /// </summary>
    internal static int Records(string log) => int.Parse(Regex.Match(log, @"ACCEPTED native surface .* records=(\d+)").Groups[1].Value);
    // Tunneling ON, a round hole dug at 6,6 (column 0,0 becomes voxel ground), then OFF.
    internal static World Dug(params string[] more)
    {
        var w = new World();
        // The commands in more run after the second F4, so they see tunneling off with the hole
        // already dug.
        w.Run(new[] { "key F4", "equip Pickaxe", "swing 6 6", "swing 6 6", "swing 6 6", "key F4" }.Concat(more).ToArray());
        return w;
    }

    /// <summary>
    /// Tunneling starts off in each world. After it is enabled, a change of world UID or player ID
    /// turns it off again, and the key press in the frame that detects the new session is dropped
    /// rather than toggling.
    /// </summary>
    [Fact]
    public void F4TogglesAndANewIdentityTurnsItOff()
    {
        using var w = new World();
        Assert.Contains("HUD: Tunneling OFF - press F4 to enable excavation", w.Output);
        Assert.False(ExcavationMode.Enabled);
        Assert.Contains("HUD: Tunneling ON", w.Run("key F4"));
        Assert.True(ExcavationMode.Enabled);
        Assert.Contains("HUD: Tunneling OFF - native mining and exterior hoe", w.Run("key F4"));
        Assert.False(ExcavationMode.Enabled);
        w.Run("key F4", "frame");
        // The frame before this ran with tunneling on, so the reset caused by the changed world
        // UID is visible.
        ZNet.instance.m_worldUID++;
        // The press on the frame the session changes is not read.
        var log = w.Run("key F4");
        Assert.Contains("New local player/world session: tunneling OFF", log);
        Assert.False(ExcavationMode.Enabled);
        w.Run("key F4");
        Assert.True(ExcavationMode.Enabled);
        // A changed player ID also counts as a new identity; one plain frame is enough for the
        // reset.
        w.Player.m_playerID++;
        w.Run("frame");
        Assert.False(ExcavationMode.Enabled);
    }

    [Fact]
    public void ToggleKeySavedInTheConfigFileHoldsAtStart()
    {
        // The config text sets ToggleKey to F9, so F4 no longer toggles and F9 does; the comment
        // line checks that a hand-edited file is still read.
        using var w = new World("[Excavation]\n# edited by the user\nToggleKey = F9\n");
        w.Run("key F4");
        Assert.False(ExcavationMode.Enabled);
        Assert.Contains("HUD: Tunneling ON", w.Run("key F9"));
        Assert.True(ExcavationMode.Enabled);
    }

    /// <summary>
    /// With tunneling on, digging lowers only the voxel top, and the heightmap keeps its seed
    /// height. With tunneling off, a swing on natural ground at 20,20 lowers the heightmap by 0.5
    /// and writes no records. A swing at 8,8 on voxel ground lowers both the heightmap and the top
    /// by 0.5 and writes records.
    /// </summary>
    [Fact]
    public void OffMiningFollowsTheNativeHeightOnVoxelGround()
    {
        using var w = new World();
        float seed = Top(6, 6);
        w.Run("key F4", "equip Pickaxe", "swing 6 6", "swing 6 6", "swing 6 6");
        Assert.True(Top(6, 6) < seed - 1f);
        Assert.Equal(seed, Map(6, 6), 3);
        w.Run("key F4");
        float natural = Map(20, 20), before = Map(8, 8);
        var log = w.Run("swing 20 20");
        Assert.Equal(0, Records(log));
        Assert.Equal(natural - .5f, Map(20, 20), 3);
        Assert.False(VoxelWorld.IsVoxelColumnAt(20, 20));
        log = w.Run("swing 8 8");
        Assert.True(Records(log) > 0);
        Assert.Equal(before - .5f, Map(8, 8), 3);
        Assert.Equal(Map(8, 8), Top(8, 8), 3);
        // Parse returning null is the success case here; the column's stored ops must include the
        // sized terrain edit just made.
        Assert.Null(VoxelColumnSync.Parse(VoxelWorld.PrimarySync(new Vector2Int(0, 0)).GetComponent<ZNetView>().GetZDO().GetByteArray(VoxelColumnSync.RecordKey, null), out var ops, out _, out _));
        Assert.Contains(ops, o => o.Kind == VoxelOpKind.TerrainSized);
    }

    [Fact]
    public void InteriorStrikeIsRefusedAndChangesNothing()
    {
        using var w = Dug("wait 2");
        float map = Map(6.5f, 6), top = Top(6.5f, 6);
        // The strike aims 1.5 m below the top at 6.5,6, inside the hole wall, so it counts as
        // interior. Invariant formatting keeps a dot as the decimal mark under any culture.
        Assert.Contains("HUD: Interior rock requires tunneling ON; ore mining remains enabled.", w.Run(FormattableString.Invariant($"swing 6.5 6 {top - 1.5f}")));
        Assert.Equal(map, Map(6.5f, 6));
        Assert.Equal(top, Top(6.5f, 6));
    }

    [Fact]
    public void CaptureIsRefusedWhileTheColumnRecordIsPending()
    {
        using var w = new World();
        w.Run("key F4", "equip Pickaxe", "swing 6 6");
        float map = Map(8, 8), top = Top(8, 8);
        // An open batch holds the next dig's record back from the rebuild queue.
        VoxelWorld.BeginBatch();
        // The finally block closes the batch even when an assertion fails, so the static
        // VoxelWorld is not left batching.
        try
        {
            // The second dig's record is held by the batch, so the swing at 8,8 on that column is
            // refused before any mutation.
            var log = w.Run("swing 6 6", "key F4", "swing 8 8");
            Assert.Contains("Native edit skipped before mutation; retry required: Tunnel record at (0, 0) is not ready", log);
            Assert.DoesNotContain("ACCEPTED native surface", log);
        }
        finally { VoxelWorld.EndBatchQueued(); }
        Assert.Equal(map, Map(8, 8));
        Assert.Equal(top, Top(8, 8));
    }

    /// <summary>
    /// Interception happens only with excavation disabled, a local actor and the same identity;
    /// each later row flips one input from the intercepted first row.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, true)]
    [InlineData(true, true, true, false)]
    [InlineData(false, false, true, false)]
    [InlineData(false, true, false, false)]
    public void OnlyTheLocalPlayerIsInterceptedWhileOff(bool enabled, bool local, bool same, bool off) =>
        Assert.Equal(off, ExcavationPolicy.IsLocalOff(enabled, local, same));

    /// <summary>
    /// Lowering steps from the top down to the accepted height at most 7.5 m at a time, so 10 to -6
    /// becomes 10&gt;2.5&gt;-5&gt;-6. A top already at or below the accepted height needs nothing.
    /// A rise gives a step only when raise is set and the top is below the target. Accepted equal
    /// to before needs nothing, even with the top at 20.
    /// </summary>
    [Theory]
    [InlineData(34, 33.5, 34, false, "34>33.5")]
    [InlineData(34, 33.5, 33, false, "")]
    [InlineData(30, -6, 10, false, "10>2.5 2.5>-5 -5>-6")]
    [InlineData(34, 34.5, 34, false, "")]
    [InlineData(34, 34.5, 34, true, "34>34.5")]
    [InlineData(34, 34.5, 35, true, "")]
    [InlineData(34, 34, 20, true, "")]
    public void SurfacePlanStepsFromTheTop(float before, float accepted, float top, bool raise, string expected) =>
        Assert.Equal(expected, string.Join(" ", AcceptedSurfacePlan.Create(before, accepted, top, raise).Select(s => s.Reference + ">" + s.Target)));

    /// <summary>
    /// A NaN height and a jump from 30 to 200 both throw instead of producing a plan.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 30, 30)]
    [InlineData(30, 200, 30)]
    public void SurfacePlanRefusesUnsupportedHeights(float before, float accepted, float top) =>
        Assert.Throws<System.ArgumentException>(() => AcceptedSurfacePlan.Create(before, accepted, top, true));

    /// <summary>
    /// A hit counts as exterior within 0.75 m below the top: 33.25 against 34 is exactly 0.75 and
    /// passes, 33.2 fails, and NaN is not exterior.
    /// </summary>
    [Theory]
    [InlineData(33.25f, 34f, true)]
    [InlineData(33.2f, 34f, false)]
    [InlineData(float.NaN, 34f, false)]
    public void ExteriorIsWithinThreeQuartersOfTheTop(float hit, float top, bool exterior) =>
        Assert.Equal(exterior, AcceptedSurfacePlan.Exterior(hit, top));

    /// <summary>
    /// Ground with no saved record can always be reconciled. A saved record must be loaded, not
    /// pending, valid, readable and built. From the third row on, each failing row turns off
    /// exactly one of those conditions.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, false, false, false, true)]
    [InlineData(true, false, false, true, false, true, false)]
    [InlineData(true, true, false, true, false, true, true)]
    [InlineData(true, true, true, true, false, true, false)]
    [InlineData(true, true, false, false, false, true, false)]
    [InlineData(true, true, false, true, true, true, false)]
    [InlineData(true, true, false, true, false, false, false)]
    public void ReconcileNeedsNaturalGroundOrASettledRecord(bool saved, bool loaded, bool pending, bool valid, bool unreadable, bool built, bool ok) =>
        Assert.Equal(ok, SurfaceReadinessPolicy.CanReconcile(saved, loaded, pending, valid, unreadable, built));
}
