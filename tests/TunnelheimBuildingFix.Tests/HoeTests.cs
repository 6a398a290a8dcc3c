/*
 * Checks hoe actions while tunneling is off, using the World helpers imported from
 * ExcavationTests. Add Earth must raise the heightmap by 0.5 m, and on voxel ground it must raise
 * the voxel top by the same amount. Wall tools, interior aims and clicks with no fresh aim are
 * refused before stamina or durability is spent. The last test serialises the raise terrain op
 * through ZPackage with and without an active HoeMode action. It shows that a marked request reads
 * back as a separate accepted copy, not as the piece's own settings.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static TunnelheimBuildingFix.Tests.ExcavationTests;

namespace TunnelheimBuildingFix.Tests;

public class HoeTests
{
    /// <summary>
    /// Looks up a build piece by name in the Hoe's piece list; List.Find gives null when none
    /// matches.
    /// </summary>
    static GameObject Piece(string name) => ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Find(p => p.name == name);

    [Fact]
    public void AddEarthOnVoxelGroundRaisesHeightmapAndVoxelTopTogether()
    {
        using var w = Dug("equip Hoe", "move 7 10");
        float before = Map(9, 9);
        // Outside the hole the heightmap and voxel top start equal, and the raise must keep them
        // equal.
        Assert.Equal(before, Top(9, 9), 3);
        var log = w.Run("place AddEarth 9 9");
        // The spent-cost text shows that the placement went through and was charged.
        Assert.Contains("status Valid, spent: stamina 5.0, durability 1.0", log);
        Assert.True(Records(log) > 0);
        Assert.Equal(before + .5f, Map(9, 9), 3);
        Assert.Equal(Map(9, 9), Top(9, 9), 3);
    }

    [Fact]
    public void AddEarthRefillsANativePitOnNaturalGround()
    {
        using var w = new World();
        // Tunneling is never enabled here, so the two swings leave a native pit on natural ground.
        w.Run("equip Pickaxe", "move 37 40", "swing 40 40", "swing 40 40", "equip Hoe");
        float pit = Map(40, 40);
        Assert.Contains("status Valid, spent: stamina 5.0", w.Run("place AddEarth 40 40"));
        Assert.Equal(pit + .5f, Map(40, 40), 3);
    }

    /// <summary>
    /// Each refusal must log its HUD message and the pre-debit rejection line. It must also leave
    /// stamina, tool durability, the heightmap and the voxel top at 9.5,9.5 as they were.
    /// </summary>
    [Theory]
    [InlineData("LevelWall", "This wall, ceiling or stair tool requires tunneling ON.")]
    [InlineData("Interior", "Interior hoe shaping requires tunneling ON.")]
    [InlineData("NoAim", "No current terrain aim; retry.")]
    public void RefusedBeforeAnyCost(string job, string message)
    {
        // Interior: two square holes; the aim at the far one strikes the near one's far wall 1.4 m below its rim.
        using var w = job == "Interior" ? new World() : Dug("equip Hoe", "move 7 10");
        // F7 switches the pickaxe to square digs, giving the holes the straight walls the interior
        // aim relies on.
        if (job == "Interior") w.Run("key F4", "key F7", "equip Pickaxe", "move 6 6", "swing 6 6", "swing 6 6", "move 9.5 9.5", "swing 9.5 9.5", "swing 9.5 9.5", "key F4", "equip Hoe", "move 4 4");
        float map = Map(9.5f, 9.5f), top = Top(9.5f, 9.5f), stamina = w.Player.m_stamina, durability = w.Player.GetRightItem().m_durability;
        string log;
        if (job == "NoAim")
        {
            // The ghost is not refreshed in the frame of the click: the status stands, this frame's aim is missing.
            w.Player.SetSelectedPiece("AddEarth");
            w.Host.Aim(new Vector3(9.5f, top, 9.5f));
            w.Run("frame");
            // The prefix returns false, so UpdatePlacementGhost is skipped on the click frame.
            // Unpatching in finally keeps the patch from reaching other tests.
            var h = new Harmony("tests.noaim");
            h.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"), new HarmonyMethod(typeof(HoeTests), nameof(Skip)));
            try { log = w.Run("lmb"); } finally { h.UnpatchAll("tests.noaim"); }
        }
        else log = w.Run((job == "Interior" ? "place AddEarth" : "place LevelWall") + " 9.5 9.5");
        Assert.Contains("HUD: " + message, log);
        Assert.Contains("OFF hoe rejected before placement/resource debit", log);
        Assert.Equal((stamina, durability), (w.Player.m_stamina, w.Player.GetRightItem().m_durability));
        Assert.Equal((map, top), (Map(9.5f, 9.5f), Top(9.5f, 9.5f)));
    }

    /// <summary>
    /// A Harmony prefix that returns false stops the original method from running.
    /// </summary>
    static bool Skip() => false;

    [Fact]
    public void MarkedRequestReadsBackAsTheAcceptedCopy()
    {
        using var w = new World();
        var earth = Piece("AddEarth");
        // The raise_v2 op's settings act as the reference native request.
        ObjectDB.instance.TryGetTerrainOp("raise_v2".GetStableHashCode(), out var raise);
        var pkg = new ZPackage();
        raise.m_settings.Serialize(pkg, earth);
        pkg.SetPos(0);
        var native = TerrainOp.Settings.Deserialize(pkg);
        // Unmarked round trip: deserialising returns the AddEarth piece's own settings object,
        // which IsAccepted rejects.
        Assert.Same(earth.GetComponent<TerrainOp>().m_settings, native);
        Assert.False(HoeMode.IsAccepted(native));
        var hoe = Traverse.Create(typeof(HoeMode));
        // Setting HoeMode's private active field to the AddEarth action marks the next Serialize;
        // the finally block clears it so later serialising is unmarked.
        hoe.Field("active").SetValue(((IDictionary)hoe.Field("actions").GetValue())["AddEarth"]);
        pkg = new ZPackage();
        try { raise.m_settings.Serialize(pkg, earth); } finally { hoe.Field("active").SetValue(null); }
        pkg.SetPos(0);
        var marked = TerrainOp.Settings.Deserialize(pkg);
        Assert.True(HoeMode.IsAccepted(marked));
        // The marked copy is a distinct object with the same raise delta, radius and power, and
        // reading it consumes exactly 4 bytes.
        Assert.NotSame(raise.m_settings, marked);
        Assert.Equal((raise.m_settings.m_raiseDelta, raise.m_settings.m_raiseRadius, raise.m_settings.m_raisePower), (marked.m_raiseDelta, marked.m_raiseRadius, marked.m_raisePower));
        Assert.Equal(4, pkg.GetPos());
    }
}
