using System.Linq;
using UnityEngine;
using ValheimTunneling;
using Xunit;

namespace TunnelheimBuildingFix.Tests;

public class DryPlacementTests
{
    // Tunneling ON, a dry hole dug from the ground (~35 m) at 30,30 down to ~25.6 m, away from the lake;
    // then the player stands at its rim with the Hammer, where the camera sees the floor.
    static World DryHole()
    {
        var world = new World();
        world.Run(new[] { "key F4", "equip Pickaxe", "move 33 30" }.Concat(Enumerable.Repeat(new[] { "swing 31 30", "swing 30 30" }, 6).SelectMany(s => s))
            .Concat(new[] { "equip Hammer", "move 32.8 30" }).ToArray());
        Assert.True(VoxelWorld.TryTopSurface(new Vector3(30, 0, 30), out var floor, out _) && floor.y < 29f);
        return world;
    }

    [Fact]
    public void PieceGoesOnTheDryHoleFloorBelowSeaLevelAndIsRefusedWithTheOptionOff()
    {
        using var world = DryHole();
        Assert.Contains("Place wood_floor: ghost at (30.00, 25.61, 30.00), status Valid, spent: stamina 5.0, durability 1.0", world.Run("place wood_floor 30 30"));
        Assert.True(Physics.Raycast(new Vector3(30, 40, 30), Vector3.down, out var piece, 20, LayerMask.GetMask("piece")) && piece.point.y < 26f);
        Assert.Contains("Config Building/CorrectDryTunnelWaterRay = False", world.Run("config Building CorrectDryTunnelWaterRay false"));
        var off = world.Run("place wood_floor 30 30");
        Assert.Contains("HUD: Invalid placement", off);
        Assert.Contains(", 30.00, 30.00), status NotInWater, spent: nothing", off);
    }

    [Fact]
    public void WaterHitsInAFloodedHoleOrOutsideDugSpaceStand()
    {
        using var world = new World();
        // Tunneling ON: a hole at the lake shore (the ground falls below sea level past x = 80.5), open to the lake.
        world.Run(new[] { "key F4", "equip Pickaxe", "move 77 30" }.Concat(Enumerable.Repeat(new[] { "swing 79 30", "swing 80 30" }, 4).SelectMany(s => s)).Append("equip Hammer").ToArray());
        foreach (var (stand, aim, dug) in new[] { ("77.6 30", "79.5 30", true), ("77.6 30", "90 30", false) })
        {
            var text = world.Run("move " + stand, "place wood_floor " + aim);
            Assert.Contains("status NotInWater, spent: nothing", text);
            var hit = world.Player.m_placementGhost.transform.position;
            Assert.Equal(30f, hit.y, 2);
            Assert.Equal(dug, VoxelWorld.IsDugSpace(hit));
            // Ground below the water hit that a correction could have taken.
            Assert.True(Physics.Raycast(hit + Vector3.down * .2f, Vector3.down, out _, 10f, LayerMask.GetMask("terrain")));
            if (dug) Assert.True(VoxelWorld.TryGetFloodLevel(hit + Vector3.down * .1f, out _));
        }
    }

    [Fact]
    public void ANonLocalPlayerKeepsTheWaterHit()
    {
        using var world = DryHole();
        world.Run("aim 30 30");
        var player = world.Player;
        Player.m_localPlayer = new GameObject("Other").AddComponent<Player>();
        player.UpdatePlacementGhost(false);
        Assert.Equal(Player.PlacementStatus.NotInWater, player.GetPlacementStatus());
        Assert.Equal(30f, player.m_placementGhost.transform.position.y, 2);
        Player.m_localPlayer = player;
        player.UpdatePlacementGhost(false);
        Assert.Equal(Player.PlacementStatus.Valid, player.GetPlacementStatus());
        Assert.True(player.m_placementGhost.transform.position.y < 26f);
    }
}
