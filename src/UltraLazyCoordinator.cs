/*
 * Decides whether one spherical terrain cut on a confirmed route may run, and performs it through
 * a tunneling plugin reached by reflection. Scenery objects pass a pure rejection policy and are
 * then cleared one at a time by a polled step machine. A cut radius is chosen by shrinking
 * candidates until the sphere fits the route footprint and stays above the grid bed. The native
 * executor rechecks the operator, terrain, protection and record ownership, submits the cut, then
 * polls saved records. While a submission lacks a verified receipt, CheckCut rejects every new
 * cut, so VerifySaved must reach Saved first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration; using BepInEx.Logging;
using UnityEngine; using UnityEngine.SceneManagement;

namespace TunnelheimBuildingFix {
  public sealed class ScenerySnapshot {
    public string Id="", Prefab="", Guide="", Session=""; public bool SolidCutIntersection, TreeOriginApproved, ProvenNatural, AuditedComponents, LocalOwner, Ready, Protected, PlayerAsset, Ore, Creature, Structure, Ship, Dungeon, Unknown;
    public double X,Z,Y,MinX,MaxX,MinZ,MaxZ;
  }
  public static class SceneryPolicy {
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "beech_log" and "Birch_log" only match exactly as
    /// written.
    /// </summary>
    static readonly HashSet<string> Supported=new HashSet<string>(new[]{"Pickable_Branch","Pickable_Stone","Rock_3","Rock_4","Beech1","Beech_small1","Beech_small2","Birch1","Birch2","Oak1","PineTree","FirTree","Beech_Stub","Birch_log","FirTree_log","PineTree_log","Bush01","Bush02_en","RaspberryBush","BlueberryBush","CloudberryBush","beech_log","beech_log_half","Birch_log_half","FirTree_log_half","PineTree_log_half"},StringComparer.Ordinal);
    public static bool IsSupportedPrefab(string name){ return name!=null && Supported.Contains(name); }
    /// <summary>
    /// True only for a whitelisted prefab whose anchor is outside the cut and that has no solid
    /// intersection with it.
    /// </summary>
    public static bool OutsideActiveCut(string name,bool anchorInside,bool solidIntersection){ return IsSupportedPrefab(name) && !anchorInside && !solidIntersection; }
    /// <summary>
    /// Returns an empty string to accept, otherwise the first failing reason. Checks run from
    /// session staleness, through object flags, to geometry.
    /// </summary>
    public static string Reject(ScenerySnapshot o,RouteSurface s,UltraLazyCut cut,string session,string guide){
      if(string.IsNullOrEmpty(session)||string.IsNullOrEmpty(guide)||o==null||string.IsNullOrEmpty(o.Id)||o.Session!=session||o.Guide!=guide) return "Stale object/session/guide.";
      if(s==null||s.Path==null||s.Path.Length<2||s.Settings==null) return "Confirmed guide unavailable.";
      foreach(double x in new[]{cut.Point.X,cut.Point.Z,cut.Before,cut.Y,cut.Radius}) if(!RouteMath.Finite(x)) return "Invalid active cut.";
      // The section must index an existing slice of the path. For example, if total length divided
      // by SectionLength is 2.5, the ceiling is 3 and sections 0 to 2 pass.
      if(cut.Radius<.25||cut.Radius>6||cut.Section<0||cut.Section>=Math.Ceiling(TotalLength(s.Path)/UltraLazyPlan.SectionLength)||cut.Node<0) return "Invalid active cut.";
      if(!o.Ready||!o.LocalOwner) return "Object not loaded or locally owned; no ownership claim.";
      if(o.Protected||o.PlayerAsset||o.Ore||o.Creature||o.Structure||o.Ship||o.Dungeon||o.Unknown) return "Protected or unsupported object.";
      if(!o.AuditedComponents||(!o.ProvenNatural&&!o.TreeOriginApproved)) return "Natural origin/component safety unproven; planted trees and stored logs cannot be inferred from prefab names.";
      if(!IsSupportedPrefab(o.Prefab)) return "Prefab not explicitly audited/whitelisted.";
      foreach(double v in new[]{o.X,o.Z,o.Y,o.MinX,o.MaxX,o.MinZ,o.MaxZ,cut.Y,cut.Radius}) if(!RouteMath.Finite(v)) return "Invalid bounds.";
      if(o.MinX>o.MaxX||o.MinZ>o.MaxZ||o.X<o.MinX||o.X>o.MaxX||o.Z<o.MinZ||o.Z>o.MaxZ) return "Incomplete object bounds.";
      // The centre comes from the bounds, and half is half the box diagonal: the radius of a
      // circle enclosing the box. A 4 by 3 box gives a diagonal of 5 and a half of 2.5.
      double cx=(o.MinX+o.MaxX)*.5,cz=(o.MinZ+o.MaxZ)*.5,half=Math.Sqrt(Math.Pow(o.MaxX-o.MinX,2)+Math.Pow(o.MaxZ-o.MinZ,2))*.5;
      // The enclosing circle must fit inside the footprint half-width less 0.1. With BottomWidth 4
      // and BankRun 2 the limit is 3.9, so a centre 1.2 from the path with half 2.5 (3.7) passes.
      if(RouteMath.Distance(new RoutePoint(cx,cz),s.Path)+half>s.Settings.BottomWidth*.5+s.Settings.BankRun-.1) return "Whole object reaches outside confirmed footprint.";
      double d=RoutePoint.Distance(new RoutePoint(o.X,o.Z),cut.Point);
      // Without a flagged solid intersection, the anchor must lie inside the cut sphere, comparing
      // squared 3D distance with the squared radius.
      if(!o.SolidCutIntersection&&d*d+(o.Y-cut.Y)*(o.Y-cut.Y)>cut.Radius*cut.Radius) return "No solid intersection or anchor inside actual excavation volume.";
      double retained=s.Height(o.X,o.Z);
      // The anchor must sit more than 0.08 above the surface height kept at its position. A
      // non-finite height also rejects.
      if(!RouteMath.Finite(retained)||o.Y<=retained+.08) return "Object anchor is below retained or unavailable bed/bank.";
      return "";
    }
    /// <summary>
    /// Sums the polyline segment lengths. Reject has already required at least two points.
    /// </summary>
    static double TotalLength(RoutePoint[] p){double t=0;for(int i=1;i<p.Length;i++)t+=RoutePoint.Distance(p[i-1],p[i]);return t;}
  }
  public enum SceneryClearState { Preparing, Waiting, Completed, Stopped, Faulted }
  public enum SceneryReceipt { Pending, Persisted, Uncertain }
  public interface ISceneryClearance {
    ScenerySnapshot Read(string id); string Revalidate(ScenerySnapshot snapshot); void SubmitNoDrops(ScenerySnapshot snapshot); SceneryReceipt VerifyPersistentRemoval(string id);
  }
  /// <summary>
  /// Moves from Preparing to Waiting to Completed, or ends in Stopped or Faulted, which are
  /// terminal. Tick is called once per poll.
  /// </summary>
  public sealed class SceneryClearanceStep {
    /// <summary>
    /// Counts Tick calls made while Waiting, to cap receipt polling.
    /// </summary>
    readonly ISceneryClearance adapter; readonly string id; int receiptPolls;
    public SceneryClearState State { get; private set; } public bool SubmissionEntered { get; private set; } public string Reason { get; private set; } = "";
    public SceneryClearanceStep(ISceneryClearance a,string objectId){adapter=a;id=objectId;}
    /// <summary>
    /// Stop may be reached during an adapter call. The State rechecks in Tick then keep the stop
    /// from being overwritten.
    /// </summary>
    public void Stop() { State=SceneryClearState.Stopped; Reason="Stopped; any completed scenery removal remains. No automatic resume."; }
    public void Tick() {
      if(State==SceneryClearState.Preparing) {
        try {
          var snap=adapter.Read(id);
          // If an adapter call moved State away from Preparing, nothing else is written.
          if(State!=SceneryClearState.Preparing) return;
          Reason=adapter.Revalidate(snap);
          if(State!=SceneryClearState.Preparing) return;
          // A non-empty revalidation reason stops the step before any submission.
          if(Reason.Length>0){State=SceneryClearState.Stopped;return;}
          // SubmissionEntered and Waiting are set before SubmitNoDrops. If submission throws, the
          // fault still shows that removal may have begun.
          SubmissionEntered=true;State=SceneryClearState.Waiting;adapter.SubmitNoDrops(snap);
        }catch(Exception e){Reason=e.Message;State=SceneryClearState.Faulted;}
      }else if(State==SceneryClearState.Waiting){
        try{
          // The 121st Waiting tick faults without polling, so VerifyPersistentRemoval runs at most
          // 120 times.
          if(++receiptPolls>120){State=SceneryClearState.Faulted;Reason="Receipt budget exhausted; no retry.";return;}
          var receipt=adapter.VerifyPersistentRemoval(id);
          if(State!=SceneryClearState.Waiting) return;
          // Pending leaves State at Waiting for the next tick. Uncertain faults with no retry.
          if(receipt==SceneryReceipt.Persisted)State=SceneryClearState.Completed;
          else if(receipt!=SceneryReceipt.Pending){State=SceneryClearState.Faulted;Reason="Uncertain removal; no retry.";}
        }catch(Exception e){State=SceneryClearState.Faulted;Reason=e.Message;}
      }
    }
  }
  internal static class SurfaceReadinessPolicy {
    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, this is true for a column with no saved and no
    /// loaded record, or for a loaded record that is settled, valid, readable and replayed. Saved
    /// but not loaded gives false.
    /// </summary>
    internal static bool CanReconcile(bool saved,bool loaded,bool pending,bool recordValid,bool unreadable,bool replayed) {
      return !saved && !loaded || (loaded && !pending && recordValid && !unreadable && replayed);
    }
  }
  public static class UltraLazyGeometry {
    public const double Minimum = .75, Maximum = 6, Default = 6;
    public static void Validate(double size){ if(!RouteMath.Finite(size)||size<Minimum||size>Maximum) throw new ArgumentException("Auto cut radius must be 0.75 to 6 m."); }
    /// <summary>
    /// Yields the requested size, then each ladder entry strictly smaller than it. A size of 4
    /// yields 4, 3, 2.5 and so on down to 0.25, which is below Minimum.
    /// </summary>
    static IEnumerable<double> Radii(double size){ yield return size; foreach(double target in new[]{6,5,4,3,2.5,2,1.5,1,.75,.5,.35,.25}) if(target<size-1e-8) yield return target; }
    /// <summary>
    /// Finds the largest candidate sphere whose centre height clears the bed under its whole circle
    /// while still reaching more than 0.08 below the exposed surface. The out values stay 0 on
    /// failure.
    /// </summary>
    public static bool TryCut(RouteSurface s,double x,double z,double exposed,double size,out double y,out double radius)
    {
      Validate(size);y=radius=0;if(!RouteMath.Finite(exposed))return false;
      double limit=s.Settings.BottomWidth*.5+s.Settings.BankRun;
      foreach(double candidate in Radii(size)){
        // The whole circle must stay within the footprint half-width, measured from the path
        // centreline.
        if(RouteMath.Distance(new RoutePoint(x,z),s.Path)+candidate>limit)continue;
        // These are the grid cells covering the circle's bounding square. Cells count from X0 and
        // Z0 in Step units.
        int minX=(int)Math.Floor((x-candidate-s.X0)/s.Step),maxX=(int)Math.Floor((x+candidate-s.X0)/s.Step);
        int minZ=(int)Math.Floor((z-candidate-s.Z0)/s.Step),maxZ=(int)Math.Floor((z+candidate-s.Z0)/s.Step);
        // Cell xx reads corners xx and xx+1, so any circle reaching the last row or column is
        // skipped.
        if(minX<0||minZ<0||maxX>=s.NX-1||maxZ>=s.NZ-1)continue;
        double required=exposed,r2=candidate*candidate;
        for(int zz=minZ;zz<=maxZ;zz++)for(int xx=minX;xx<=maxX;xx++)
        {
          double cellX=s.X0+xx*s.Step,cellZ=s.Z0+zz*s.Step;
          // Gap from the point to the cell's nearest x edge, 0 when the point lies within the
          // cell's x span.
          double dx=Math.Max(cellX-x,Math.Max(0,x-(cellX+s.Step)));
          double dz=Math.Max(cellZ-z,Math.Max(0,z-(cellZ+s.Step)));
          double d2=dx*dx+dz*dz;if(d2>r2)continue;
          // Heights are row-major: index+1 is the next x corner and index+NX is the next z row.
          int index=zz*s.NX+xx;
          // The same physical bed is shared by adjacent quads. Its peak is
          // required at every cell the circle reaches, so the sphere cannot sink beneath the bed.
          double cellRequired=Math.Max(Math.Max(s.Heights[index],s.Heights[index+1]),Math.Max(s.Heights[index+s.NX],s.Heights[index+s.NX+1]))+Math.Sqrt(Math.Max(0,r2-d2))+.03;required=Math.Max(required,cellRequired);
        }
        double localSlope=s.SlopeBound(x,z,candidate);
        // Required height is capped by a slope bound: surface height plus radius times
        // sqrt(1+slope²) plus 0.03, but never below exposed. Height 10, candidate 2 and slope 0.75
        // give 10+2.5+0.03=12.53.
        required=Math.Min(required,Math.Max(exposed,s.Height(x,z)+candidate*Math.Sqrt(1+localSlope*localSlope)+.03));
        // The sphere bottom must be at least 0.08 below exposed, or the cut is too shallow and a
        // smaller radius is tried. With required 12.53 and candidate 2 the bottom is 10.53;
        // exposed 10.8 accepts.
        if(required-candidate>=exposed-.08)continue;
        y=required;radius=candidate;return true;
      }
      return false;
    }
  }
  internal sealed class UltraLazyNative:IUltraLazyExecutor,IUltraLazySceneryExecutor {
    readonly UltraLazyPlan plan;readonly Func<UltraLazyContext> context;readonly Type world,operation,sync;
    readonly MethodInfo carve,make,primary,create,save,parse,same,undo,seed;readonly PropertyInfo queued;
    /// <summary>
    /// submitted holds the operation awaiting its receipt. uncertain latches after a failure once
    /// native mutation began; while it is set, CheckCut rejects and VerifySaved returns Uncertain.
    /// </summary>
    readonly FieldInfo author;object submitted;bool uncertain;readonly NativeSceneryClearance scenery;
    public bool FreeNoDropsPolicy{get{return true;}} public double Seconds{get{return Time.realtimeSinceStartup;}} public UltraLazyContext Context(){return context();}
    /// <summary>
    /// Maps each changed column to the record object seen at submission. VerifySaved requires the
    /// same instance to still be primary.
    /// </summary>
    readonly Dictionary<Vector2Int,object>receipts=new Dictionary<Vector2Int,object>();
    internal UltraLazyNative(UltraLazyPlan p,Func<UltraLazyContext> current){plan=p;context=current;scenery=new NativeSceneryClearance(p,current);
      // Construction throws unless the plugin is present at exactly version 1.0.0. Each reflected
      // member below must match its signature or construction throws.
      PluginInfo info;if(!Chainloader.PluginInfos.TryGetValue("sam.valheim.tunneling",out info)||info.Metadata.Version!=new Version(1,0,0))
        throw new Exception("Ultra Lazy requires verified Tunnelheim 1.0.0.");
      var asm=info.Instance.GetType().Assembly;world=asm.GetType("ValheimTunneling.VoxelWorld",true);operation=asm.GetType("ValheimTunneling.VoxelOp",true);sync=asm.GetType("ValheimTunneling.VoxelColumnSync",true);
      make=CompatibilityGuard.Require(operation,"MakeCarve",operation,new[]{typeof(Vector3),typeof(float)},null);
      carve=CompatibilityGuard.Require(world,"Carve",typeof(bool),new[]{operation,typeof(HashSet<Vector2Int>),typeof(Vector2Int?)},null);
      primary=CompatibilityGuard.Require(world,"PrimarySync",sync,new[]{typeof(Vector2Int)},null);create=CompatibilityGuard.Require(world,"GetOrCreateSync",sync,new[]{typeof(Vector2Int)},null);
      save=CompatibilityGuard.Require(world,"SaveOpIn",typeof(void),new[]{typeof(Vector2Int),operation},null);seed=CompatibilityGuard.Require(world,"SeedHeight",typeof(float),new[]{typeof(float),typeof(float)},null);
      var listType=typeof(List<>).MakeGenericType(operation);
      parse=CompatibilityGuard.Require(sync,"Parse",typeof(string),new[]{typeof(byte[]),listType.MakeByRefType(),typeof(float[]).MakeByRefType(),typeof(int).MakeByRefType()},null);
      undo=CompatibilityGuard.Require(world,"RecordUndoMany",typeof(void),new[]{typeof(Player),listType,typeof(IEnumerable<Vector2Int>),typeof(string)},null);
      same=AccessTools.Method(operation,"SameAs",new[]{operation})??throw new Exception("Missing native operation comparison.");author=AccessTools.Field(operation,"Author")??throw new Exception("Missing operation author.");
      queued=AccessTools.Property(world,"QueuedRebuilds")??throw new Exception("Missing rebuild queue.");
      // Verify the author, equality and rebuild-queue contract relied on for save attribution and receipts.
      if(same.ReturnType!=typeof(bool)||same.IsStatic||author.FieldType!=typeof(long)||queued.PropertyType!=typeof(int)) throw new Exception("Changed native receipt contract.");}
    /// <summary>
    /// Reads a static property, hence the null target.
    /// </summary>
    bool RebuildsIdle{get{return (int)queued.GetValue(null,null)==0;}}
    bool Bool(object o,string name){return(bool)(AccessTools.Property(sync,name)??throw new Exception("Missing "+name)).GetValue(o,null);}
    ZNetView View(object record){return((Component)record).GetComponent<ZNetView>();}
    /// <summary>
    /// A record passes only when it is valid, locally owned, readable, not pending and built.
    /// </summary>
    void CheckRecord(object record){var view=View(record);
      if(!Bool(record,"IsValid")||view==null||!view.IsValid()||!view.IsOwner())throw new Exception("Ultra Lazy requires local ownership of every affected tunnel record; no ownership is claimed.");
      if(Bool(record,"Unreadable")||Bool(record,"IsPending")||!Bool(record,"Built"))throw new Exception("Tunnel record is loading, pending or unreadable.");}
    /// <summary>
    /// Columns are 16 m squares, and reach adds 1 m to the radius. At x=30 with radius 6, reach 7
    /// spans floor(23/16)=1 to floor(37/16)=2.
    /// </summary>
    List<Vector2Int> Columns(UltraLazyCut cut){float reach=(float)cut.Radius+1;int minX=Mathf.FloorToInt(((float)cut.Point.X-reach)/16),maxX=Mathf.FloorToInt(((float)cut.Point.X+reach)/16);
      int minZ=Mathf.FloorToInt(((float)cut.Point.Z-reach)/16),maxZ=Mathf.FloorToInt(((float)cut.Point.Z+reach)/16);var result=new List<Vector2Int>();for(int z=minZ;z<=maxZ;z++)for(int x=minX;x<=maxX;x++)result.Add(new Vector2Int(x,z));
      if(result.Count>4)throw new Exception("Cut footprint exceeds the four-column queue bound.");return result;}
    /// <summary>
    /// Any read failure becomes UltraLazyTerrainUnavailableException; nothing is loaded here.
    /// </summary>
    public double ReadSurface(RoutePoint p){var w=new Vector3((float)p.X,0,(float)p.Z);try{CanalMode.Ready(w);return CanalMode.Surface(w);}catch(Exception e){throw new UltraLazyTerrainUnavailableException("Next work terrain is unavailable: "+e.GetBaseException().Message+" Approach the work marker, wait for normal loading/synchronization, then Retry; no terrain is forced to load.");}}
    /// <summary>
    /// Every check throws, and the catch turns the message into the result. An empty result means
    /// the cut may proceed.
    /// </summary>
    public string CheckCut(UltraLazyCut cut){try{if(uncertain||submitted!=null)throw new Exception("Previous submitted operation has no verified receipt.");var player=Player.m_localPlayer;if(player==null||player.IsDead())throw new Exception("Local player unavailable.");if(!RebuildsIdle)throw new Exception("Terrain rebuild queue is busy; wait for it to settle, then Retry.");
      var proposed=new Vector3((float)cut.Point.X,(float)cut.Y,(float)cut.Point.Z);float radius=(float)cut.Radius,reach=radius+1;var p=player.transform.position;float separation=Vector2.Distance(new Vector2(p.x,p.z),new Vector2(proposed.x,proposed.z));
      if(separation>32f)throw new Exception("Next work point is beyond 32 m. Approach the magenta work marker to within 32 m, staying outside the cut footprint, then Continue / Retry.");
      // The operator must stand between reach+1 and 32 m away horizontally. Radius 6 gives reach
      // 7, so at least 8 m.
      if(separation<reach+1f)throw new Exception("Too close to the next cut. Move away from the magenta work marker beyond "+(reach+1f).ToString("F1")+" m, but stay within 32 m. Ultra Lazy will not undermine its operator.");
      // The live surface must be within 0.02 of the planned Before. Replanning must also give the
      // same height and radius within 0.001.
      double now=ReadSurface(cut.Point);if(Math.Abs(now-cut.Before)>.02||!plan.TryCut(cut.Point.X,cut.Point.Z,now,out double y,out double r)||Math.Abs(y-cut.Y)>.001||Math.Abs(r-cut.Radius)>.001)throw new Exception("Terrain or proposed cut changed; replan from its current surface.");
      var locations=(IEnumerable<Location>)(AccessTools.Field(typeof(Location),"s_allLocations")??throw new Exception("Location registry unavailable.")).GetValue(null);
      foreach(var l in locations)if(l!=null&&l.m_noBuild&&l.IsInside(proposed,reach,true))throw new Exception("Protected location overlaps the queued cut.");
      if(!PrivateArea.CheckAccess(proposed,reach,true,false))throw new Exception("Private area denies this cut.");
      foreach(var c in Columns(cut)){var existing=primary.Invoke(null,new object[]{c});if(existing!=null)CheckRecord(existing);}
      // Samples a 0.5 m grid over the reach square. Each point must be ready and outside no-build
      // areas, and its seeded height must be at most 63 above the sphere bottom.
      for(float x=proposed.x-reach;x<=proposed.x+reach+.01f;x+=.5f)for(float z=proposed.z-reach;z<=proposed.z+reach+.01f;z+=.5f){Vector3 w=new Vector3(x,proposed.y,z);CanalMode.Ready(w);if(Location.IsInsideNoBuildLocation(w)||(float)seed.Invoke(null,new object[]{x,z})-(proposed.y-radius)>63f)throw new Exception("Protected or native-depth-limited terrain.");}
      // Scenery is checked last, after all terrain and protection checks passed.
      var clearance=scenery.Check(cut);if(clearance.Length>0)throw new Exception(clearance);
      return "";}catch(Exception e){return e.GetBaseException().Message;}}
    public UltraLazySceneryResult PrepareScenery(UltraLazyCut cut,out string reason){
      reason=CheckCut(cut);if(reason.Length>0)return UltraLazySceneryResult.Rejected;return scenery.SubmitOne(cut,out reason);
    }
    public UltraLazyReceipt VerifyScenery(out string reason){return scenery.Verify(out reason);}
    public UltraLazyApplyResult ApplyFreeCut(UltraLazyCut cut,out string reason){
      reason=CheckCut(cut);if(reason.Length>0)return UltraLazyApplyResult.RejectedBeforeMutation;
      // Terrain waits until every overlapping scenery removal is confirmed.
      if(scenery.HasObjects(cut)){reason="Scenery still overlaps; removal must be confirmed before terrain.";return UltraLazyApplyResult.RejectedBeforeMutation;}
      bool native=false;
      try{
        var player=Player.m_localPlayer;
        var currentContext=Context();
        if(!currentContext.Alive||!currentContext.Authority||!currentContext.ExcavationOn||!currentContext.CanalSelected||!currentContext.Focused||!currentContext.StopControlAvailable||!currentContext.Ready)
          throw new Exception("Control context no longer permits execution.");
        var op=make.Invoke(null,new object[]{new Vector3((float)cut.Point.X,(float)cut.Y,(float)cut.Point.Z),(float)cut.Radius});author.SetValue(op,player.GetPlayerID());
        // From here native is true, so any exception returns Uncertain and latches uncertain.
        var changed=new HashSet<Vector2Int>();native=true;
        // A false carve result counts as no change, not as uncertainty.
        if(!(bool)carve.Invoke(null,new object[]{op,changed,null})){reason="Native carve reported no density change.";return UltraLazyApplyResult.NoDensityChange;}
        if(changed.Count==0||changed.Count>4)throw new Exception("Unexpected native changed-column set.");receipts.Clear();var preflight=new HashSet<Vector2Int>(Columns(cut));
        // A changed column without a primary record gets one created, which must then be the
        // primary. Every record must pass CheckRecord before anything is saved.
        foreach(var c in changed){if(!preflight.Contains(c))throw new Exception("Native changed column escaped preflight footprint.");var record=primary.Invoke(null,new object[]{c});if(record==null){var created=create.Invoke(null,new object[]{c});record=primary.Invoke(null,new object[]{c});if(!ReferenceEquals(created,record))throw new Exception("New record did not become the expected primary record.");}CheckRecord(record);receipts.Add(c,record);}
        // submitted is set before saving, so a failure part way still blocks new cuts.
        submitted=op;foreach(var c in changed)save.Invoke(null,new object[]{c,op});
        var submittedChanges=(System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(operation));submittedChanges.Add(op);
        // The undo entry covers only this operation and its changed columns.
        undo.Invoke(null,new object[]{player,submittedChanges,changed,"one Ultra Lazy cut (not the whole route)"});
        reason="Free native cut submitted; awaiting local saved-record and mesh verification.";return UltraLazyApplyResult.Accepted;
      }catch(Exception e){reason=e.GetBaseException().Message;if(native){uncertain=true;return UltraLazyApplyResult.Uncertain;}return UltraLazyApplyResult.RejectedBeforeMutation;}
    }
    /// <summary>
    /// Saved requires each receipt column to keep the same owned, readable primary record, whose
    /// saved bytes parse and contain the operation, and which is built and not pending, with
    /// rebuilds idle. Missing data gives Pending, and mismatches give Uncertain.
    /// </summary>
    public UltraLazyReceipt VerifySaved(UltraLazyCut cut){if(uncertain||submitted==null||receipts.Count==0)return UltraLazyReceipt.Uncertain;
      try{foreach(var pair in receipts){var record=primary.Invoke(null,new object[]{pair.Key});if(!ReferenceEquals(record,pair.Value))return UltraLazyReceipt.Uncertain;
          var view=View(record);if(view==null||!view.IsValid()||!view.IsOwner()||Bool(record,"Unreadable"))return UltraLazyReceipt.Uncertain;byte[] saved=view.GetZDO().GetByteArray(StringExtensionMethods.GetStableHashCode("Tunneling_Digs"),null);if(saved==null)return UltraLazyReceipt.Pending;if(saved.Length>1048576)return UltraLazyReceipt.Uncertain;
          // A null string from Parse means success, and the parsed operations arrive through
          // args[1].
          var args=new object[]{saved,null,null,0};if((string)parse.Invoke(null,args)!=null||!(args[1]is IList list))return UltraLazyReceipt.Uncertain;
          bool found=false;foreach(var item in list)if((bool)same.Invoke(submitted,new[]{item})){found=true;break;}if(!found)return UltraLazyReceipt.Pending;
          if(Bool(record,"IsPending")||!Bool(record,"Built"))return UltraLazyReceipt.Pending;
        }
        if(!RebuildsIdle)return UltraLazyReceipt.Pending;
        // Clearing submitted and receipts lets the next CheckCut pass its receipt check.
        submitted=null;receipts.Clear();return UltraLazyReceipt.Saved;
      }catch{return UltraLazyReceipt.Uncertain;}
    }
  }
}
