/*
 * End-to-end and unit tests for Ultra Lazy excavation. The World tests replay a scripted session:
 * they confirm a guide, run the job, and then inspect the log, the rendered screen, the voxel
 * columns' saved records and the removed tree. The unit tests cover each rule on its own.
 * SceneryPolicy.Reject is tested one broken field at a time, and UltraLazyContext.Rejection is
 * tested with the earliest-check-wins order. The confirmation window, the plan's queue order by
 * section and ring, and UltraLazyGeometry.TryCut's footprint and bed limits are also checked. The
 * RouteCoreTests surface shared by the unit tests has a straight 12 m path starting at x 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimTunneling;
using Xunit;

namespace TunnelheimBuildingFix.Tests;

public class UltraLazyTests
{
    // A confirmed 6 m guide at z 15 (bed 2 m wide at 29.5, 2 m banks), then the planner reopened.
    static readonly string[] Guide =
    {
        "key F4", "key F7", "frame", "key F7", "frame",
        "slider 2 4", "slider 3 0.5", "slider 4 2", "slider 5 0",
        "click Add", "aim -3 15", "lmb", "aim 3 15", "lmb", "rmb",
        "click Preview surface", "frame 30", "click Confirm guide", "frame 5",
        "key F7", "frame", "key F7", "frame", "key F7", "frame",
    };

    /// <summary>
    /// The rendered GUI lines are joined with newlines, so a Contains check can search the whole
    /// screen at once.
    /// </summary>
    static string Screen => string.Join("\n", GUI.Screen);

    [Fact]
    public void ConfirmedGuideIsExcavatedWithTheTreeClearedAndEveryCutSaved()
    {
        using var world = new World();
        world.Run(Guide);
        // The tree is spawned on the guide's centreline after the guide is confirmed. Its ZDO id
        // is kept so that the record's removal can be checked after the run.
        var tree = ZNetScene.instance.SpawnPrefab("Beech1", HostSession.Ground(0, 15));
        var id = tree.GetComponent<ZNetView>().GetZDO().m_uid;
        world.Run("click Ultra Lazy", "frame 100");
        Assert.Contains("Ready to excavate.", Screen);
        world.Run("click Confirm Ultra Lazy excavation", "frame 300");

        // Beyond 32 m of the next work the job pauses with the marker hint, and resumes only on request.
        string paused = world.Run("move 0 -30", "frame 60");
        Assert.Contains("Paused: Next work point is beyond 32 m.", paused);
        Assert.Contains("MAGENTA WORK MARKER: section 1/2", Screen);
        // Walking back into range does not resume the job. It stays paused until Continue is
        // clicked.
        world.Run("move 0 0", "frame 30");
        Assert.Contains("Ultra Lazy Paused", Screen);
        Assert.Contains("Continue: Continue requested explicitly", world.Run("click Continue / Retry (recheck next work)"));

        string done = world.Run("wait 200");
        // The backreference requires the verified count to equal the submitted count, so every
        // submitted cut was confirmed as saved.
        var verified = System.Text.RegularExpressions.Regex.Match(done, @"Completed: Scanned all queued guide nodes; 0 samples need manual surface review\..* submitted=(\d+) verified=\1");
        Assert.True(verified.Success, done);
        int cuts = int.Parse(verified.Groups[1].Value);
        Assert.Contains("Ultra Lazy Completed: section 2/2, " + cuts + " saved cuts; 1 scenery cleared", Screen);

        // The tree went without drops, its record removed and tombstoned.
        Assert.True(tree == null);
        Assert.Null(ZDOMan.instance.GetZDO(id));
        Assert.True(ZDOMan.instance.m_deadZDOs.ContainsKey(id));
        // The centreline reaches the bed: above it by the 3 cm margin, plus under 8 cm that no cut removes.
        for (float x = -3; x <= 3; x += .5f)
        {
            Assert.True(VoxelWorld.TryTopSurface(new Vector3(x, 0, 15), out var top, out _));
            // The upper bound is the bed plus both allowances: 29.5 + 0.03 + 0.08 = 29.61.
            Assert.InRange(top.y, 29.5f, 29.61f);
        }
        // Every cut is in its columns' saved records, authored by the player, built and idle.
        var saved = new HashSet<(Vector3, float)>();
        foreach (var sync in VoxelWorld.s_syncs.Values)
        {
            var bytes = sync.GetComponent<ZNetView>().GetZDO().GetByteArray(VoxelColumnSync.RecordKey, null);
            // The test treats a null return from Parse as a successful read. The parsed ops are
            // the column's saved cut operations.
            Assert.Null(VoxelColumnSync.Parse(bytes, out var ops, out _, out _));
            Assert.All(ops, op => Assert.Equal(world.Player.GetPlayerID(), op.Author));
            Assert.True(sync.Built);
            foreach (var op in ops) saved.Add((op.Center, op.Radius));
        }
        // The set holds one entry per distinct centre and radius, so its size matching the logged
        // count shows that each saved cut was found in some column.
        Assert.Equal(cuts, saved.Count);
        // With no rebuilds queued, every column has finished applying its saved cuts.
        Assert.Equal(0, VoxelWorld.QueuedRebuilds);
        // One undo entry per cut.
        Assert.Contains("Undid one Ultra Lazy cut (not the whole route)", world.Run("key F6"));
    }

    [Fact]
    public void StopKeepsCompletedEditsAndTunnelingOffRefusesToStart()
    {
        using var world = new World();
        world.Run(Guide);
        world.Run("click Ultra Lazy", "frame 100", "click Confirm Ultra Lazy excavation", "frame 200");
        // Stopping reports that completed edits remain, and the screen and terrain checks below
        // confirm that at least one saved cut stayed.
        Assert.Contains("Stop: Stopped by user; completed terrain edits remain.", world.Run("click Stop excavation"));
        world.Run("frame 30");
        Assert.Matches(@"Ultra Lazy Stopped: section 1/2, [1-9]\d* saved cuts", Screen);
        Assert.True(VoxelWorld.TryTopSurface(new Vector3(-3, 0, 15), out var top, out _) && top.y < 33f);

        world.Run("click Back to planner (ends this job)", "key F4", "chat /thcompanion");
        Assert.DoesNotContain("Preparing a non-destructive queue preview", world.Run("click Ultra Lazy", "frame"));
        // With excavation switched off, Ultra Lazy is refused before any queue preview starts, and
        // the label tells the player which key enables it.
        Assert.Contains("label: Press F4 to enable excavation before starting Ultra Lazy.", Screen);
    }

    /// <summary>
    /// This snapshot passes every check against the cut at (6, 0). Its bounds, x 5 to 7 and z −0.5
    /// to 1.5, enclose the anchor at (6, 0.5). Each test case breaks one field.
    /// </summary>
    internal static ScenerySnapshot Tree() => new()
    {
        Id = "1:5", Prefab = "Beech1", Guide = "g", Session = "s", TreeOriginApproved = true, AuditedComponents = true,
        LocalOwner = true, Ready = true, X = 6, Z = .5, Y = 34.3, MinX = 5, MaxX = 7, MinZ = -.5, MaxZ = 1.5,
    };

    [Theory]
    [InlineData(0, "")]
    [InlineData(1, "Stale object/session/guide.")]
    [InlineData(3, "Invalid active cut.")]
    [InlineData(5, "Object not loaded or locally owned; no ownership claim.")]
    [InlineData(6, "Protected or unsupported object.")]
    [InlineData(7, "Natural origin/component safety unproven; planted trees and stored logs cannot be inferred from prefab names.")]
    [InlineData(8, "Prefab not explicitly audited/whitelisted.")]
    [InlineData(9, "Incomplete object bounds.")]
    [InlineData(10, "Whole object reaches outside confirmed footprint.")]
    [InlineData(11, "No solid intersection or anchor inside actual excavation volume.")]
    [InlineData(12, "")]
    [InlineData(13, "Object anchor is below retained or unavailable bed/bank.")]
    public void SceneryPolicyClearsOnlyWholeNaturalObjectsInsideTheCut(int change, string expected)
    {
        var s = RouteCoreTests.Surface(new RouteSettings { BottomWidth = 4, Depth = 2, BankRun = 3, CornerRadius = 6 });
        var o = Tree();
        var cut = new UltraLazyCut(new RoutePoint(6, 0), 34.3, 34, 3, 1, 0);
        string guide = "g";
        // Case 0 keeps the passing baseline. Case 12 shows that an object lifted to 37.5 is
        // accepted again once it has a solid intersection with the cut.
        switch (change)
        {
            case 1: o.Session = "t"; break;
            // 12 m of path hold sections 0 to 2.
            case 3: cut = new UltraLazyCut(cut.Point, 34.3, 34, 3, 3, 0); break;
            case 5: o.LocalOwner = false; break;
            case 6: o.PlayerAsset = true; break;
            case 7: o.TreeOriginApproved = false; break;
            case 8: o.Prefab = "Pickable_Flint"; break;
            // Moving the anchor to x 7.5 puts it past MaxX 7, so the bounds no longer enclose it.
            case 9: o.X = 7.5; break;
            // Its covering circle reaches 5.7 m from the path, past the 4.9 m the footprint allows.
            case 10: o.MinX = 2; o.MaxX = 10; o.MinZ = -4; o.MaxZ = 4; break;
            // Lifted to 37.5 with no solid intersection flagged, the object has nothing inside the
            // excavation volume.
            case 11: o.Y = 37.5; break;
            case 12: o.Y = 37.5; o.SolidCutIntersection = true; break;
            // The bed stays at 28 within 2 m of the path.
            case 13: o.Y = 28.05; o.SolidCutIntersection = true; break;
        }
        Assert.Equal(expected, SceneryPolicy.Reject(o, s, cut, "s", guide));
    }

    /// <summary>
    /// Every field here is valid, and a fresh copy is built for each call, so tests can change one
    /// copy without affecting the reference.
    /// </summary>
    static UltraLazyContext Live() => new() { Session = "s", GuideToken = "g", Alive = true, ExcavationOn = true, CanalSelected = true, Focused = true, StopControlAvailable = true, Authority = true, Ready = true };

    /// <summary>
    /// These are the context's fields in the order Rejection checks them. Changing a suffix of this
    /// list shows that the earliest changed check decides the message.
    /// </summary>
    static readonly string[] Order = { "Session", "GuideToken", "Alive", "ExcavationOn", "CanalSelected", "Focused", "StopControlAvailable", "Authority", "Ready" };

    [Theory]
    [InlineData(9, "")]
    [InlineData(0, "Player/world session changed.")]
    [InlineData(1, "Guide changed, edited or deleted.")]
    [InlineData(2, "Player is dead or unavailable.")]
    [InlineData(4, "Canal excavation is no longer enabled.")]
    [InlineData(5, "Focus or the Stop control is unavailable.")]
    [InlineData(7, "Terrain authority is not verified.")]
    [InlineData(8, "Terrain is loading or synchronizing; explicit retry required.")]
    public void ContextRejectsTheFirstChange(int first, string expected)
    {
        // The field at `first` and every later one differ; the earliest check wins.
        var c = Live();
        // With first set to 9 nothing is skipped into change, so the context matches and the
        // rejection is empty.
        foreach (var name in Order.Skip(first))
        {
            var f = typeof(UltraLazyContext).GetField(name);
            // Boolean fields are set to false and string fields to "other", which breaks every
            // check from the chosen field onward.
            f.SetValue(c, f.FieldType == typeof(bool) ? false : "other");
        }
        Assert.Equal(expected, c.Rejection(Live()));
        // An empty session is refused even when it was empty from the start.
        if (first == 0) { var empty = Live(); empty.Session = ""; Assert.Equal(expected, empty.Rejection(empty.Copy())); }
    }

    /// <summary>
    /// The plan is built in steps of 64 nodes until Built, which both confirmation and the queue
    /// queries require.
    /// </summary>
    static UltraLazyPlan Plan(RouteSurface s, double size = 6)
    {
        var plan = new UltraLazyPlan(s, size);
        while (!plan.Built) plan.BuildStep(64);
        return plan;
    }

    [Theory]
    [InlineData(160, 20000, 256, true, null)]
    [InlineData(99, 20000, 256, true, typeof(InvalidOperationException))]
    [InlineData(100, 20000, 257, true, typeof(ArgumentOutOfRangeException))]
    [InlineData(100, 20000, 256, false, typeof(InvalidOperationException))]
    public void ConfirmationHoldsForSixtySecondsFromItsRequest(double now, int cuts, int nodeCuts, bool free, Type error)
    {
        var confirmation = new UltraLazyConfirmation();
        confirmation.Request(Plan(RouteCoreTests.Surface(new RouteSettings { BottomWidth = 4, BankRun = 3, CornerRadius = 6 })), Live(), 100);
        var e = new UltraLazyJobTests.Executor { Free = free };
        if (error == null) Assert.Equal(UltraLazyState.Running, confirmation.Confirm(e, now, cuts, nodeCuts).State);
        else Assert.Throws(error, () => confirmation.Confirm(e, now, cuts, nodeCuts));
        // The request is consumed in every case, whether the confirmation succeeds or throws.
        Assert.False(confirmation.Pending);
    }

    [Fact]
    public void PlanQueuesSamplesBySectionInnerRingFirst()
    {
        var s = RouteCoreTests.Surface(new RouteSettings { BottomWidth = 4, Depth = 2, BankRun = 3, CornerRadius = 6 });
        var plan = Plan(s);
        // The 12 m path is divided into 4 m sections, which gives three.
        Assert.Equal(3, plan.SectionCount);
        // Samples within 4.75 m of the path (0.25 m inside the 5 m half footprint) are queued once each.
        int inside = Enumerable.Range(0, s.Heights.Length).Count(i => RouteMath.Distance(s.Node(i), s.Path) + .25 <= 5);
        Assert.Equal(inside, plan.CandidateNodes);
        var seen = new HashSet<int>();
        for (int k = 0; k < plan.SectionCount; k++)
        {
            int ring = 0;
            for (int o = 0; o < plan.Count(k); o++)
            {
                int node = plan.Node(k, o);
                Assert.True(seen.Add(node));
                var p = s.Node(node);
                // Along a straight path from x 0 the progress is x, clamped to the path; the end goes to the last section.
                Assert.Equal(Math.Min(2, (int)(Math.Clamp(p.X, 0, 12) / 4)), k);
                // Rings are quarters of the 5 m half footprint, capped at 3. For example, a sample
                // 2.6 m out gives 2.6 / 5 × 4 = 2.08, which is ring 2. Within a section the rings
                // must never decrease.
                int r = Math.Min(3, (int)(RouteMath.Distance(p, s.Path) / 5 * 4));
                Assert.True(r >= ring, "rings out of order");
                ring = r;
            }
        }
        Assert.Equal(inside, seen.Count);
        // Asking for an index one past a section's count throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => plan.Node(0, plan.Count(0)));

        var bad = RouteCoreTests.Surface(new RouteSettings { BottomWidth = 4, Depth = 2, BankRun = 3, CornerRadius = 6 });
        // Raising the middle sample by 1 breaks its agreement with the guide, so the build throws.
        bad.Heights[bad.NX * (bad.NZ / 2) + bad.NX / 2] += 1;
        Assert.Equal("Invalid guide sample.", Assert.Throws<ArgumentException>(() => Plan(bad)).Message);
        // A path ending at (12, 1) no longer matches the surface, and the constructor rejects it
        // before any build step.
        bad.Path = new[] { new RoutePoint(0, 0), new RoutePoint(12, 1) };
        Assert.Equal("Guide path mismatch.", Assert.Throws<ArgumentException>(() => new UltraLazyPlan(bad, 6)).Message);
    }

    [Theory]
    // On the centreline the whole 6 m ball does not fit the 5 m half footprint; 5 m does.
    [InlineData(6, 0, 34.3, true, 5)]
    // 3.9 m out, 1.1 m is left to the footprint edge.
    [InlineData(6, 3.9, 34.3, true, 1)]
    // The bed (28) plus the 3 cm margin leaves less than 8 cm to remove.
    [InlineData(6, 0, 28.1, false, 0)]
    [InlineData(6, 0, double.NaN, false, 0)]
    // 4.9 m out no radius fits.
    [InlineData(6, 4.9, 34.3, false, 0)]
    public void GeometryCutsOnlyInsideTheFootprintAndAboveTheBed(double x, double z, double exposed, bool cuts, double radius)
    {
        var s = RouteCoreTests.Surface(new RouteSettings { BottomWidth = 4, Depth = 2, BankRun = 3, CornerRadius = 6 });
        // The last argument, 6, is the plan's cut size. TryCut returns the centre height y and a
        // radius r that fits within it.
        Assert.Equal(cuts, UltraLazyGeometry.TryCut(s, x, z, exposed, 6, out double y, out double r));
        Assert.Equal(radius, r);
        if (!cuts) return;
        // The ball's bottom, y − r, must lie at least 8 cm below the exposed surface.
        Assert.True(y - r <= exposed - .08);
        // Nowhere under the ball is the bed undercut.
        for (int i = 0; i < s.Heights.Length; i++)
        {
            var n = s.Node(i); double d = RoutePoint.Distance(n, new RoutePoint(x, z));
            // At horizontal distance d the ball reaches down to y − √(r² − d²). That depth must
            // stay at or above the bed sample, within a 1e-9 tolerance.
            if (d < r) Assert.True(y - Math.Sqrt(r * r - d * d) >= s.Heights[i] - 1e-9, "undercut at " + n.X + "," + n.Z);
        }
        // A size of 0.5 is refused outright with an ArgumentException, whatever the point.
        Assert.Throws<ArgumentException>(() => UltraLazyGeometry.TryCut(s, x, z, exposed, .5, out _, out _));
    }
}
