/*
 * Tests the route core without a game world: validation and corner rounding in RouteMath.Compile,
 * the RouteCodec binary format, RouteGuideStore files with their recovery copies, and RouteDraft
 * continuations. Surface builds a validated surface for these tests. It prepares the points and
 * sets every height to 34 plus 0.05 times the node's X, so heights rise along a route on the X
 * axis.
 */
using System;
using System.IO;
using Xunit;

namespace TunnelheimBuildingFix.Tests;

public class RouteCoreTests
{
    static RoutePoint P(double x, double z) => new(x, z);

    /// <summary>
    /// With no points given, the route is 0,0 to 12,0; a node at X = 12 gets 34 + 0.05 × 12 = 34.6.
    /// </summary>
    internal static RouteSurface Surface(RouteSettings settings, int revision = 1, params RoutePoint[] points)
    {
        if (points.Length == 0) points = new[] { P(0, 0), P(12, 0) };
        var s = RouteSurface.Prepare(points, settings, 30, revision);
        for (int i = 0; i < s.Heights.Length; i++) { var n = s.Node(i); s.Set(i, 34 + 0.05 * n.X); }
        s.Validate();
        return s;
    }

    [Theory]
    [InlineData("Place 2–16 route points.", 1)]
    [InlineData("Keep adjacent points at least 2 m apart.", 2)]
    [InlineData("This first planner supports routes up to 96 m. Plan a separate continuation.", 3)]
    [InlineData("Route crosses or doubles back onto itself.", 4)]
    [InlineData("This turn is too sharp; spread the points around the bend.", 5)]
    [InlineData("Corner radius must be 0-24 m.", 6)]
    public void CompileRefusesBadRoutes(string message, int route)
    {
        // Each route breaks one rule: a single point, a 1.5 m leg, a 100 m total length, a last
        // leg that crosses the first, and a hairpin back to 0,1. Route 6 is valid and fails only
        // on the 25 m radius.
        RoutePoint[] points = route switch
        {
            1 => new[] { P(0, 0) },
            2 => new[] { P(0, 0), P(1.5, 0) },
            3 => new[] { P(0, 0), P(50, 0), P(50, 50) },
            4 => new[] { P(0, 0), P(10, 0), P(10, 10), P(5, -5) },
            5 => new[] { P(0, 0), P(10, 0), P(0, 1) },
            _ => new[] { P(0, 0), P(10, 0) },
        };
        var error = Assert.Throws<ArgumentException>(() => RouteMath.Compile(points, route == 6 ? 25 : 6));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void CornerRadiusIsCappedByTheShorterLeg()
    {
        var corner = P(10, 0);
        var path = RouteMath.Compile(new[] { P(0, 0), corner, P(10, 10) }, 6);
        // r = 6 on 10 m legs caps the tangent at 4.5 m, so the arc radius is 4.5 and the arc passes
        // 4.5 * (sqrt 2 - 1) from the corner.
        Assert.InRange(RouteMath.Distance(corner, path), 4.5 * (Math.Sqrt(2) - 1), 1.87);
        // Rounding changes only the corner; the first and last points stay exact.
        Assert.Equal(P(0, 0), path[0]);
        Assert.Equal(P(10, 10), path[^1]);
        // Radius 0 keeps the sharp corner.
        Assert.Equal(0, RouteMath.Distance(corner, RouteMath.Compile(new[] { P(0, 0), corner, P(10, 10) }, 0)), 6);
    }

    /// <summary>
    /// A radius of -1 is stored as format 1 and 6 as format 2. The format is the Int32 at byte
    /// offset 4, and decoding restores heights, path, radius and revision 7 in both cases.
    /// </summary>
    [Theory]
    [InlineData(-1, 1)]
    [InlineData(6, 2)]
    public void CodecRoundTripsBothFormats(double radius, int format)
    {
        var s = Surface(new RouteSettings { BottomWidth = 4, Depth = 2, BankRun = 3, CornerRadius = radius }, 7);
        var bytes = RouteCodec.Encode(s, "1-2");
        Assert.Equal(format, BitConverter.ToInt32(bytes, 4));
        var back = RouteCodec.Decode(bytes, "1-2");
        Assert.Equal(s.Heights, back.Heights);
        Assert.Equal(s.Path, back.Path);
        Assert.Equal(radius, back.Settings.CornerRadius);
        Assert.Equal(7, back.Revision);
    }

    [Fact]
    public void CodecRefusesAChangedFileOrAnotherIdentity()
    {
        var bytes = RouteCodec.Encode(Surface(new RouteSettings { BottomWidth = 4, BankRun = 3, CornerRadius = 6 }), "1-2");
        // A different identity string is refused even though the bytes are intact.
        Assert.Equal("Wrong guide version/world/character.", Assert.Throws<ArgumentException>(() => RouteCodec.Decode(bytes, "1-3")).Message);
        // The last stored height no longer matches its original.
        var changed = (byte[])bytes.Clone();
        Buffer.BlockCopy(BitConverter.GetBytes(1.0), 0, changed, changed.Length - 8, 8);
        Assert.Equal("Invalid guide surface.", Assert.Throws<ArgumentException>(() => RouteCodec.Decode(changed, "1-2")).Message);
        // Dropping the last 8 bytes triggers the length error instead.
        Assert.Equal("Truncated or extra guide data.", Assert.Throws<ArgumentException>(() => RouteCodec.Decode(bytes[..^8], "1-2")).Message);
    }

    [Fact]
    public void GuideStoreSavesReplacesLoadsAndDeletesWithRecoveryCopies()
    {
        // A unique temp folder keeps this test's files apart, and finally removes it.
        string root = Path.Combine(Path.GetTempPath(), "thc-store-" + Guid.NewGuid().ToString("N"));
        try
        {
            // legacy leaves CornerRadius at its default and rounded sets 6. Saving rounded over
            // legacy therefore keeps both a .previous copy and a .v1-before-rounded copy.
            var legacy = Surface(new RouteSettings { BottomWidth = 4, BankRun = 3 });
            var rounded = Surface(new RouteSettings { BottomWidth = 4, BankRun = 3, CornerRadius = 6 }, 2);
            string active = RouteGuideStore.ActivePath(root, "1-2");
            RouteGuideStore.Save(root, "1-2", legacy);
            RouteGuideStore.Save(root, "1-2", rounded);
            Assert.True(File.Exists(active + ".previous"));
            Assert.True(File.Exists(active + ".v1-before-rounded"));
            Assert.Equal(2, RouteGuideStore.Load(root, "1-2").Revision);
            // ActivePath rejects an identity containing ../.
            Assert.Throws<ArgumentException>(() => RouteGuideStore.ActivePath(root, "../x"));

            var draft = new RouteDraft(); draft.Load(rounded);
            // Delete clears the draft's confirmed guide and moves the file, with its .previous
            // copy, under Deleted/1-2. An empty warning goes with full success, and a later Load
            // throws IOException.
            var result = RouteGuideStore.Delete(root, "1-2", draft);
            Assert.Null(draft.Confirmed);
            Assert.False(File.Exists(active));
            Assert.StartsWith(Path.Combine(root, "Deleted", "1-2"), result.RecoveryPath);
            Assert.True(File.Exists(result.RecoveryPath));
            Assert.True(File.Exists(Path.ChangeExtension(result.RecoveryPath, null) + ".previous"));
            Assert.Equal("", result.Warning);
            Assert.Throws<IOException>(() => RouteGuideStore.Load(root, "1-2"));
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    /// <summary>
    /// BeginContinuation needs a loaded guide. It seeds the draft with the guide's end at 12,0 and
    /// a point 2.5 m further on at 14.5,0, then locks both. Edits to them, Prepare and a second
    /// BeginContinuation all throw until a new point is added; after that the three controls
    /// prepare.
    /// </summary>
    [Fact]
    public void ContinuationLocksTheJoinPoints()
    {
        var draft = new RouteDraft();
        Assert.Throws<InvalidOperationException>(() => draft.BeginContinuation());
        draft.Load(Surface(new RouteSettings { BottomWidth = 4, BankRun = 3, CornerRadius = 6 }));
        draft.BeginContinuation();
        Assert.Equal(new[] { P(12, 0), P(14.5, 0) }, draft.Points);
        Assert.Equal(2, draft.LockedStartCount);
        Assert.Throws<InvalidOperationException>(() => draft.Move(1, P(15, 1)));
        Assert.Throws<InvalidOperationException>(() => draft.Remove(0));
        Assert.Throws<InvalidOperationException>(() => draft.Add(P(13, 3), 0));
        Assert.Throws<InvalidOperationException>(() => draft.Prepare(30));
        Assert.Throws<InvalidOperationException>(() => draft.BeginContinuation());
        draft.Add(P(20, 2));
        Assert.Equal(3, draft.Prepare(30).Controls.Length);
    }
}
