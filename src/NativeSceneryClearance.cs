/*
 * Finds networked scenery whose colliders touch a spherical cut, audits each object against many
 * refusal rules, then destroys one object per SubmitOne call and later confirms its network record
 * is gone through Verify. The context snapshot copied in the constructor is compared on every
 * call, so a change of session or guide blocks further work. SubmitOne and Verify share the
 * pending id, object and position and the waiting and uncertain flags. While an object awaits
 * confirmation, Check refuses new removals. Once uncertain is set, this instance refuses for good.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using UnityEngine;
namespace TunnelheimBuildingFix{internal sealed class NativeSceneryClearance{private static readonly HashSet<string>Scripts=new HashSet<string>{"ZNetView","Pickable","StaticPhysics","LodFadeInOut","Destructible","DropOnDestroyed","TreeBase","TreeLog","HoverText","GlobalWind","ZSyncTransform","ImpactEffect","Floating"};private static readonly HashSet<string>Engine=new HashSet<string>{"UnityEngine.Transform","UnityEngine.BoxCollider","UnityEngine.CapsuleCollider","UnityEngine.SphereCollider","UnityEngine.MeshCollider","UnityEngine.LODGroup","UnityEngine.MeshFilter","UnityEngine.MeshRenderer","UnityEngine.Rigidbody","UnityEngine.ParticleSystem","UnityEngine.ParticleSystemRenderer"};private readonly UltraLazyPlan plan;private readonly System.Func<UltraLazyContext>context;private readonly UltraLazyContext expected;private ZDOID pending;private GameObject pendingObject;private Vector3 pendingAt;private bool waiting,uncertain;internal NativeSceneryClearance(UltraLazyPlan p,System.Func<UltraLazyContext>current){plan=p;context=current;expected=current().Copy();}
/// <summary>
/// The sphere is shrunk by 0.05 to ignore grazing contact but kept at least 0.01, so radius 0.03
/// probes with 0.01. Triggers are ignored, so only solid colliders owned by this exact view count.
/// </summary>
private static bool SolidIntersection(ZNetView view,UltraLazyCut cut)
{return Physics.OverlapSphere(new Vector3((float)cut.Point.X,(float)cut.Y,(float)cut.Point.Z),Mathf.Max(.01f,(float)cut.Radius-.05f),~0,QueryTriggerInteraction.Ignore).Any(c=>c.GetComponentInParent<ZNetView>()==view);}
/// <summary>
/// Compares squared lengths, so no square root is needed; an anchor exactly on the sphere surface
/// counts as inside.
/// </summary>
static bool AnchorInside(ZNetView view,UltraLazyCut cut){return (view.transform.position-new Vector3((float)cut.Point.X,(float)cut.Y,(float)cut.Point.Z)).sqrMagnitude<=cut.Radius*cut.Radius;}
/// <summary>
/// Prefixes up to three ancestor names, giving a path like "a/b/c/col", so error messages can
/// locate the collider in the scene.
/// </summary>
static string Describe(Collider col){var b=col.bounds;var n=col.name;var p=col.transform.parent;for(int i=0;i<3&&p!=null;i++,p=p.parent)n=p.name+"/"+n;return "collider '"+n +"' at X "+b.center.x.ToString("F1")+", Y "+b.center.y.ToString("F1")+", Z "+ b.center.z.ToString("F1")+" (layer "+col.gameObject.layer+", trigger "+col.isTrigger+")";}
/// <summary>
/// Probes one unit beyond the cut and includes triggers, so nearby objects are also examined.
/// Terrain, water and the local player are skipped. Any other collider without a valid network view
/// aborts the whole cut instead of being ignored. Views are deduplicated and sorted by ordinal
/// record id, so repeated calls pick the same first object.
/// </summary>
List<ZNetView>Objects(UltraLazyCut cut){var point=new Vector3((float)cut.Point.X,(float)cut.Y,(float)cut.Point.Z);var found=new List<ZNetView>();var cols=Physics.OverlapSphere(point,(float)cut.Radius+1,~0,QueryTriggerInteraction.Collide);if(cols.Length>256)throw new System.Exception("Too many nearby colliders; no scenery removed.");foreach(var col in cols){if(!col||CanalMode.TerrainCollider(col)||col.GetComponentInParent<WaterVolume>()!=null||col.gameObject.layer==LayerMask.NameToLayer("Water"))continue;if(col.GetComponentInParent<Character>()==Player.m_localPlayer)continue;var view=col.GetComponentInParent<ZNetView>();if(view==null)throw new System.Exception("Unsupported non-networked "+Describe(col)+". No automatic removal; inspect this location.");if(!view.IsValid())throw new System.Exception("Scenery record unavailable for "+Describe(col)+"; wait for normal synchronization, then Retry. No removal.");var prefab=view.IsValid()?ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()):null;if(prefab!=null&&SceneryPolicy.OutsideActiveCut(prefab.name,AnchorInside(view,cut),SolidIntersection(view,cut)))continue;if(!found.Contains(view))found.Add(view);}if(found.Count>32)throw new System.Exception("Too many scenery objects in one cut; no removal.");return found.OrderBy(v=>v.IsValid()?v.GetZDO().m_uid.ToString():v.name,System.StringComparer.Ordinal).ToList();}
/// <summary>
/// Exceptions from Objects are not caught here; callers receive them directly.
/// </summary>
internal bool HasObjects(UltraLazyCut cut){return Objects(cut).Count>0;}
/// <summary>
/// Requires local ownership and a supported prefab. The subtree may hold at most 128 components and
/// exactly one network view, and it must have no networked ancestor. Each component type must match
/// the script list from the game assembly or the engine list from a UnityEngine assembly. A
/// destroyed or missing component aborts.
/// </summary>
ScenerySnapshot Inspect(ZNetView v,UltraLazyCut cut){if(v==null||!v.IsValid()||!v.IsOwner())throw new System.Exception("Scenery record unavailable or foreign-owned; no ownership claim.");var obj=v.gameObject;var z=v.GetZDO();var prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(prefab==null||!SceneryPolicy.IsSupportedPrefab(prefab.name))throw new System.Exception("Protected/unsupported object "+(prefab==null?obj.name:prefab.name)+" at X "+obj.transform.position.x.ToString("F1")+", Y "+obj.transform.position.y.ToString("F1")+", Z "+obj.transform.position.z.ToString("F1")+"; no automatic removal.");var parts=obj.GetComponentsInChildren<Component>(true);if(parts.Length>128||obj.GetComponentsInChildren<ZNetView>(true).Length!=1||(obj.transform.parent!=null&&obj.transform.parent.GetComponentInParent<ZNetView>()!=null))throw new System.Exception("Nested or oversized object graph is unsupported.");foreach(var c in parts){if(!c)throw new System.Exception("Missing scenery component; refusal.");var t=c.GetType();bool scripts=t.Assembly==typeof(TreeBase).Assembly&&Scripts.Contains(t.FullName);bool engine=t.Assembly.GetName().Name.StartsWith("UnityEngine",System.StringComparison.Ordinal)&&Engine.Contains(t.FullName);if(!scripts&&!engine)throw new System.Exception("Unverified scenery component "+t.FullName+" on "+prefab.name+"; no removal.");}bool any=false;Bounds b=new Bounds();
// Bounds are the union of enabled, active colliders and renderers. Having none, or exceeding 32 by
// 64 by 32, aborts. Any object carrying TreeBase or TreeLog is marked not natural. The policy then
// judges the snapshot against the plan surface and the session and guide expected at construction.
foreach(var col in obj.GetComponentsInChildren<Collider>(true)){if(!col.enabled||!col.gameObject.activeInHierarchy)continue;if(!any){b=col.bounds;any=true;}else b.Encapsulate(col.bounds);}foreach(var r in obj.GetComponentsInChildren<Renderer>(true)){if(!r.enabled||!r.gameObject.activeInHierarchy)continue;if(!any){b=r.bounds;any=true;}else b.Encapsulate(r.bounds);}if(!any||b.size.x>32||b.size.z>32||b.size.y>64)throw new System.Exception("Unavailable or oversized scenery bounds.");var p=obj.transform.position;var guide=context();var snapshot=new ScenerySnapshot{Id=z.m_uid.ToString(),Prefab=prefab.name,Guide=guide.GuideToken,Session=guide.Session,SolidCutIntersection=SolidIntersection(v,cut),ProvenNatural=obj.GetComponent<TreeBase>()==null&&obj.GetComponent<TreeLog>()==null,TreeOriginApproved=true,AuditedComponents=true,LocalOwner=true,Ready=ZNetScene.instance.IsAreaReady(p),X=p.x,Y=p.y,Z=p.z,MinX=b.min.x,MaxX=b.max.x,MinZ=b.min.z,MaxZ=b.max.z};var bad=SceneryPolicy.Reject(snapshot,plan.Surface,cut,expected.Session,expected.GuideToken);if(bad.Length>0)throw new System.Exception(prefab.name+": "+bad);
  // Uses the horizontal half-diagonal plus 0.1 as the footprint radius; extents of 3 and 4 give
  // 5.1.
  float radius=Mathf.Sqrt(b.extents.x*b.extents.x+b.extents.z*b.extents.z)+.1f;
  if(!PrivateArea.CheckAccess(b.center,radius,true,false))throw new System.Exception("Private area protects scenery footprint.");
  // Reads the private static location list by reflection; any no-build location containing the
  // footprint circle refuses.
  foreach(var location in (IEnumerable<Location>)AccessTools.Field(typeof(Location),"s_allLocations").GetValue(null))if(location!=null&&location.m_noBuild&&location.IsInside(b.center,radius,true))throw new System.Exception("Protected location overlaps scenery footprint.");
  // Each of the four footprint corners, taken at the object's height, must lie in a loaded area
  // and is also passed to CanalMode.Ready.
  foreach(float x in new[]{b.min.x,b.max.x})foreach(float z2 in new[]{b.min.z,b.max.z}){var q=new Vector3(x,p.y,z2);if(!ZNetScene.instance.IsAreaReady(q))throw new System.Exception("Scenery extends into unloaded area.");CanalMode.Ready(q);}
  // The box is padded by 0.1 and includes triggers. Unlike Objects, the local player is not
  // skipped here, so standing inside the footprint refuses removal.
  foreach(var col in Physics.OverlapBox(b.center,b.extents+Vector3.one*.1f,Quaternion.identity,~0,QueryTriggerInteraction.Collide))if(!col.transform.IsChildOf(obj.transform)&&!CanalMode.TerrainCollider(col)&&col.GetComponentInParent<WaterVolume>()==null&&col.gameObject.layer!=LayerMask.NameToLayer("Water")&&(col.GetComponentInParent<Character>()!=null||col.GetComponentInParent<Piece>()!=null||col.GetComponentInParent<Ship>()!=null||col.GetComponentInParent<PrivateArea>()!=null||col.GetComponentInParent<MineRock>()!=null||col.GetComponentInParent<MineRock5>()!=null))throw new System.Exception("Scenery overlaps a player, creature, structure, ship, ward or ore; removal refused.");
  return snapshot;}
/// <summary>
/// Returns an empty string when removal may proceed and a message otherwise. Every object in the
/// cut is inspected, so one refused object blocks the whole cut.
/// </summary>
internal string Check(UltraLazyCut cut){try{if(uncertain||waiting)throw new System.Exception("Scenery removal pending or uncertain.");var r=context().Rejection(expected);if(r.Length>0)return r;foreach(var v in Objects(cut))Inspect(v,cut);return "";}catch(System.Exception e){return e.GetBaseException().Message;}}
/// <summary>
/// Only the first object is inspected again and destroyed; callers repeat until None comes back.
/// Context and identity are checked again just before destruction. The pending state is recorded
/// before Destroy, so a failure after that point yields Uncertain rather than Rejected.
/// </summary>
internal UltraLazySceneryResult SubmitOne(UltraLazyCut cut,out string reason){reason=Check(cut);if(reason.Length>0)return UltraLazySceneryResult.Rejected;bool submitted=false;try{var list=Objects(cut);if(list.Count==0)return UltraLazySceneryResult.None;var view=list[0];var snapshot=Inspect(view,cut);var r=context().Rejection(expected);if(r.Length>0){reason=r;return UltraLazySceneryResult.Rejected;}if(!view.IsValid()||!view.IsOwner()||view.GetZDO().m_uid.ToString()!=snapshot.Id)throw new System.Exception("Scenery identity/ownership changed before removal.");pending=view.GetZDO().m_uid;pendingObject=view.gameObject;pendingAt=view.transform.position;waiting=true;submitted=true;ZNetScene.instance.Destroy(pendingObject);reason="Removed "+snapshot.Prefab+" without drops; waiting for local network-record removal.";return UltraLazySceneryResult.Submitted;}catch(System.Exception e){reason=e.GetBaseException().Message;if(submitted){uncertain=true;return UltraLazySceneryResult.Uncertain;}return UltraLazySceneryResult.Rejected;}}
/// <summary>
/// Reports Pending while the object or its record still exists. On a server it also requires the id
/// in the dead-record table, read by reflection. Clients skip that check. Saved clears waiting so
/// Check allows the next removal, and any exception marks the state uncertain.
/// </summary>
internal UltraLazyReceipt Verify(out string reason){reason="";try{if(!waiting||uncertain)return UltraLazyReceipt.Uncertain;var r=context().Rejection(expected);if(r.Length>0){reason=r;return UltraLazyReceipt.Uncertain;}if(!ZNetScene.instance.IsAreaReady(pendingAt)){reason="Area unloaded before removal receipt.";return UltraLazyReceipt.Uncertain;}if(pendingObject!=null||ZDOMan.instance.GetZDO(pending)!=null)return UltraLazyReceipt.Pending;if(ZNet.instance.IsServer()){var tomb=(System.Collections.IDictionary)AccessTools.Field(typeof(ZDOMan),"m_deadZDOs").GetValue(ZDOMan.instance);if(!tomb.Contains(pending)){reason="Server tombstone absent.";return UltraLazyReceipt.Uncertain;}}waiting=false;pendingObject=null;reason="Local object and persistent record removed; remote peers unverified.";return UltraLazyReceipt.Saved;}catch(System.Exception e){reason=e.GetBaseException().Message;uncertain=true;return UltraLazyReceipt.Uncertain;}}}}
