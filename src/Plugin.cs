/*
 * Plugin entry point. Awake patches nothing unless the dependency plugin is loaded at exactly the
 * version it checks for. If any installer throws, it removes every patch under Id and destroys the
 * companion components on this object, leaving upstream running.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TunnelheimBuildingFix;

[BepInPlugin(Id,"Tunnelheim Companion Experimental","0.9.2")]
[BepInDependency("sam.valheim.tunneling","1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id="local.tunnelheim.buildingfix";
    private Harmony? harmony;
    private void Awake()
    {
        // Any other dependency version leaves harmony null, so OnDestroy has nothing to undo.
        if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("sam.valheim.tunneling",out var dependency)||dependency.Metadata.Version!=new Version(1,0,0)){Logger.LogWarning("Unverified Tunnelheim version; no patches applied.");return;}
        harmony=new(Id);
        try{
            DryPlacement.Install(this,dependency.Instance.GetType().Assembly,harmony);
            ExcavationMode.Install(this,dependency.Instance.GetType().Assembly,harmony);
            CanalMode.Install(this,dependency.Instance,harmony);
            Logger.LogInfo("Local excavation toggle and dry tunnel water-ray correction installed; native placement validation retained.");
        }
        catch(Exception ex){harmony.UnpatchAll(Id);foreach(ExcavationMode old in GetComponents<ExcavationMode>())Destroy(old);foreach(CanalMode old in GetComponents<CanalMode>())Destroy(old);foreach(RoutePlanner old in GetComponents<RoutePlanner>())Destroy(old);Logger.LogError("Companion disabled after incompatible hooks; upstream Tunnelheim remains active. F4/Canal controls disabled: "+ex);}
    }
    private void OnDestroy(){harmony?.UnpatchAll(Id);}
}
