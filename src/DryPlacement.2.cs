using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace TunnelheimBuildingFix;
internal static class DryPlacement {
 static Func<Vector3,bool>? dug;static FloodQuery? flood;static Func<Vector3,float>? density;static ConfigEntry<bool>? enabled;
 internal static bool Enabled{get=>enabled!=null&&enabled.Value;set{if(enabled!=null)enabled.Value=value;}}
 internal static void Install(BepInEx.BaseUnityPlugin plugin,Assembly upstream,Harmony harmony){
  var voxels=upstream.GetType("ValheimTunneling.VoxelWorld"); var isDug=CompatibilityGuard.Require(voxels,"IsDugSpace",typeof(bool),new[]{typeof(Vector3)});var flood=CompatibilityGuard.Require(voxels,"TryGetFloodLevel",typeof(bool),new[]{typeof(Vector3),typeof(float).MakeByRefType()});var sample=CompatibilityGuard.Require(voxels,"SampleDensity",typeof(float),new[]{typeof(Vector3)});
  density=(Func<Vector3,float>)Delegate.CreateDelegate(typeof(Func<Vector3,float>),sample);dug=(Func<Vector3,bool>)Delegate.CreateDelegate(typeof(Func<Vector3,bool>),isDug);DryPlacement.flood=(FloodQuery)Delegate.CreateDelegate(typeof(FloodQuery),flood);
  enabled=plugin.Config.Bind("Building","CorrectDryTunnelWaterRay",true,"Ignore stale water-plane hits only inside confirmed dry excavated space when aiming a piece forbidden in water. All native validation remains active.");
  var rayTest=AccessTools.Method(typeof(Player),"PieceRayTest",new[]{typeof(Vector3).MakeByRefType(),typeof(Vector3).MakeByRefType(),typeof(Piece).MakeByRefType(),typeof(Heightmap).MakeByRefType(),typeof(Collider).MakeByRefType(),typeof(bool)});
  if(rayTest==null||rayTest.ReturnType!=typeof(bool))throw new InvalidOperationException("Unsupported PieceRayTest contract");
  harmony.Patch(rayTest,null,null,new HarmonyMethod(typeof(DryPlacement),nameof(Transpile)));
 }
 static readonly MethodInfo Ray=AccessTools.Method(typeof(Physics),nameof(Physics.Raycast),new[]{typeof(Vector3),typeof(Vector3),typeof(RaycastHit).MakeByRefType(),typeof(float),typeof(int)})!;
 static readonly AccessTools.FieldRef<Player,GameObject?> Ghost=AccessTools.FieldRefAccess<Player,GameObject?>("m_placementGhost");
 delegate bool FloodQuery(Vector3 point,out float level);
 /// <summary>
 /// Throws unless exactly one Physics.Raycast call of this overload exists. Before that call it
 /// pushes the Player (ldarg.0) as a sixth argument and moves the labels and exception blocks onto
 /// that new first instruction, so jumps still reach the whole call sequence. The call is then sent
 /// to Cast.
 /// </summary>
 static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> input){var list=input.ToList();var sites=list.Count(i=>i.Calls(Ray));if(sites!=1)throw new InvalidOperationException("Expected one native placement ray");foreach(var i in list){
  if(i.Calls(Ray)){
   var origin=new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);origin.labels.AddRange(i.labels);i.labels.Clear();origin.blocks.AddRange(i.blocks);i.blocks.Clear();yield return origin;i.operand=AccessTools.Method(typeof(DryPlacement),nameof(Cast));
  }
  yield return i;}}
 /// <summary>
 /// A point counts as dry only if it is dug space, its density is below zero, and no flood level is
 /// reported there. If any delegate is missing, the point is never dry.
 /// </summary>
 static bool IsDry(Vector3 point)=>dug!=null&&flood!=null&&density!=null&&dug(point)&&density(point)<0f&&!flood(point,out _);
 static bool Cast(Vector3 origin,Vector3 direction,out RaycastHit hit,float distance,int mask,Player player){
  var result=Physics.Raycast(origin,direction,out hit,distance,mask);
  // The native hit is kept unless the option is on, something was hit, and the caller is the local
  // player.
  if(!Enabled||!result||player!=Player.m_localPlayer||hit.collider==null)return result;
  var water=LayerMask.NameToLayer("Water");
  var ghostObject=Ghost(player);var ghost=ghostObject!=null?ghostObject.GetComponent<Piece>():null;
  // The only case changed is a ghost piece that is forbidden in water, is not itself a water
  // piece, and hit the Water layer.
  if(ghost==null||!ghost.m_noInWater||ghost.m_waterPiece||hit.collider.gameObject.layer!=water)return result;
  try{
   if(!IsDry(hit.point))return result;
   // RaycastAll gives hits in no set order, so they are sorted nearest first. Any hit more than
   // 0.001 closer than the native hit is skipped.
   var candidates=Physics.RaycastAll(origin,direction,distance,mask);Array.Sort(candidates,(a,b)=>a.distance.CompareTo(b.distance));
   foreach(var candidate in candidates){
    if(candidate.distance<hit.distance-0.001f)continue;
    if(candidate.collider.gameObject.layer==water){
     if(IsDry(candidate.point))continue;
     return result;
    }
    // Tests a point 0.05 back along the ray from the solid hit. The surface point itself may have
    // density at or above zero, so it could fail the dry test.
    if(!IsDry(candidate.point-direction.normalized*0.05f))return result;
    hit=candidate;
    return true;
   }
  }catch(Exception){return result;}
  return result;
 }
}
