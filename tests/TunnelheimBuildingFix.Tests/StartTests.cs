/*
 * Start-up tests load the plugin in the test host and read its log output. A normal start must
 * report the excavation toggle and water-ray correction as installed, with no companion-disabled
 * message, and must leave exactly one RoutePlanner. When OtherUpstream is loaded next to Plugin,
 * only the unverified-version message may appear, and no ExcavationMode may exist.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace TunnelheimBuildingFix.Tests;

[BepInPlugin("sam.valheim.tunneling", "Tunneling", "1.0.1")]
public sealed class OtherUpstream : BaseUnityPlugin { }

public class StartTests
{
    [Fact]
    public void PluginInstallsEveryHookInTheHost()
    {
        using var world = new World();
        Assert.Contains("Local excavation toggle and dry tunnel water-ray correction installed", world.Output);
        Assert.DoesNotContain("Companion disabled", world.Output);
        Assert.Single(UnityEngine.Resources.FindObjectsOfTypeAll<RoutePlanner>());
    }

    [Fact]
    public void AnotherUpstreamVersionGetsNoPatches()
    {
        using var world = new World();
        // The frame and Chainloader state left over from the World setup is cleared first, so this
        // load is judged on OtherUpstream and Plugin alone.
        UnityEngine.Frame.Reset(); Chainloader.Reset();
        GameWorld.Start();
        Chainloader.Load(typeof(OtherUpstream), typeof(Plugin));
        Assert.Contains("Unverified Tunnelheim version; no patches applied.", world.Output);
        Assert.Empty(UnityEngine.Resources.FindObjectsOfTypeAll<ExcavationMode>());
    }
}
