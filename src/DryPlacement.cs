using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TunnelheimBuildingFix;

/// <summary>Prevents stale water hits from blocking pieces forbidden in water inside dry tunnels.</summary>
internal static class DryPlacement
{
    /// <summary>
    /// Bound once in Install. While any of them is null, IsDry returns false and Cast keeps the
    /// native hit.
    /// </summary>
    private static System.Func<Vector3,bool> dug;
    private delegate bool FloodQuery(Vector3 point,out float level);
    private static FloodQuery flood;
    private static System.Func<Vector3,float> density;

    /// <summary>
    /// The Raycast overload that PieceRayTest calls, matched by its exact parameter list.
    /// </summary>
    private static readonly MethodInfo Ray=AccessTools.Method(typeof(Physics),nameof(Physics.Raycast),
        new[]{typeof(Vector3),typeof(Vector3),typeof(RaycastHit).MakeByRefType(),typeof(float),typeof(int)});
    private static readonly AccessTools.FieldRef<Player,GameObject> Ghost=
        AccessTools.FieldRefAccess<Player,GameObject>("m_placementGhost");

    private static ConfigEntry<bool> enabled;
    internal static bool Enabled{get=>enabled!=null&&enabled.Value;set{if(enabled!=null)enabled.Value=value;}}

    /// <summary>
    /// Resolves all upstream queries and the patch target before patching. Any mismatch throws and
    /// leaves PieceRayTest unpatched.
    /// </summary>
    internal static void Install(BaseUnityPlugin plugin,Assembly upstream,Harmony harmony)
    {
        var type=upstream.GetType("ValheimTunneling.VoxelWorld");
        var dug=CompatibilityGuard.Require(type,"IsDugSpace",typeof(bool),new[]{typeof(Vector3)});
        var flood=CompatibilityGuard.Require(type,"TryGetFloodLevel",typeof(bool),new[]{typeof(Vector3),typeof(float).MakeByRefType()});
        var density=CompatibilityGuard.Require(type,"SampleDensity",typeof(float),new[]{typeof(Vector3)});
        DryPlacement.density=(System.Func<Vector3,float>)System.Delegate.CreateDelegate(typeof(System.Func<Vector3,float>),density);
        DryPlacement.dug=(System.Func<Vector3,bool>)System.Delegate.CreateDelegate(typeof(System.Func<Vector3,bool>),dug);
        DryPlacement.flood=(FloodQuery)System.Delegate.CreateDelegate(typeof(FloodQuery),flood);
        enabled=plugin.Config.Bind("Building","CorrectDryTunnelWaterRay",true,
            "Ignore stale water-plane hits only inside confirmed dry excavated space when aiming a piece forbidden in water. All native validation remains active.");
        // Five by-ref outputs and a bool; the return type is checked below as well.
        var placement=AccessTools.Method(typeof(Player),"PieceRayTest",new[]
        {
            typeof(Vector3).MakeByRefType(),typeof(Vector3).MakeByRefType(),
            typeof(Piece).MakeByRefType(),typeof(Heightmap).MakeByRefType(),
            typeof(Collider).MakeByRefType(),typeof(bool)});
        if(placement==null||placement.ReturnType!=typeof(bool))
            throw new InvalidOperationException("Unsupported PieceRayTest contract");
        harmony.Patch(placement,transpiler:new(typeof(DryPlacement),nameof(Transpile)));
    }

    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> input)
    {
        // Redirect the single native Raycast call to Cast, which takes the
        // same arguments followed by the Player that is casting the ray.
        var code=input.ToList();
        // Zero or several matches throw, so an unexpected method body is never rewritten.
        if(code.Count(i=>i.Calls(Ray))!=1)throw new InvalidOperationException("Expected one native placement ray");
        foreach(var i in code)
        {
            if(i.Calls(Ray))
            {
                // Push the player as the extra trailing argument and move the
                // call's labels and blocks onto the inserted instruction.
                var pushPlayer=new CodeInstruction(OpCodes.Ldarg_0);
                pushPlayer.labels.AddRange(i.labels);i.labels.Clear();
                pushPlayer.blocks.AddRange(i.blocks);i.blocks.Clear();
                yield return pushPlayer;
                i.operand=AccessTools.Method(typeof(DryPlacement),nameof(Cast));
            }
            yield return i;
        }
    }

    /// <summary>
    /// Dry means dug, negative density and no flood level reported at the point.
    /// </summary>
    private static bool IsDry(Vector3 point)
        => dug!=null&&flood!=null&&density!=null&&
        dug(point)&&density(point)<0f&&!flood(point,out _);

    // Only the local player aiming a piece forbidden in water at a water hit
    // inside dry dug space is re-evaluated; native build validation still
    // runs on whichever hit is returned.
    private static bool Cast(Vector3 origin,Vector3 direction,out RaycastHit hit,float distance,
        int mask,Player player)
    {
        var found=Physics.Raycast(origin,direction,out hit,distance,mask);
        // When the option is off, the ray missed, the player is not local or the hit has no
        // collider, the native result is kept.
        if(!Enabled||!found||player!=Player.m_localPlayer||hit.collider==null)return found;
        var water=LayerMask.NameToLayer("Water");
        var ghost=Ghost(player);var piece=ghost!=null?ghost.GetComponent<Piece>():null;
        // Only pieces barred from water that are not water pieces themselves, and only hits on the
        // Water layer, go further.
        if(piece==null||!piece.m_noInWater||piece.m_waterPiece||hit.collider.gameObject.layer!=water)
            return found;
        try
        {
            // A water hit outside dry space stands as the native result.
            if(!IsDry(hit.point))return found;
            // RaycastAll returns hits in no fixed order, so they are sorted nearest first.
            var hits=Physics.RaycastAll(origin,direction,distance,mask);Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
            foreach(var candidate in hits)
            {
                // Hits nearer than the original are ignored; the 1 mm tolerance keeps the original
                // water hit itself in the scan.
                if(candidate.distance>=hit.distance-.001f)
                {
                    if(candidate.collider.gameObject.layer==water)
                    {
                        // Water hits in dry space are skipped; any other
                        // water hit stands.
                        if(IsDry(candidate.point))continue;
                        return found;
                    }
                    // Accept the first non-water hit only when the point just
                    // before it is dry; native build checks still decide.
                    if(!IsDry(candidate.point-direction.normalized*.05f))return found;
                    hit=candidate;return true;
                }
            }
        }
        catch(Exception){}
        return found;
    }
}
