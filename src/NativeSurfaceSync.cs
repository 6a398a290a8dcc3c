/*
 * Connects the game's own terrain edits with the upstream voxel tunnel system, so that pickaxe
 * lowering and accepted hoe edits on tunnel ground are mirrored into upstream column records.
 * Install resolves the upstream methods by reflection, checks their return types and static-ness,
 * and only then patches. The prefix on OnTerrainOp makes upstream decline these ops so the native
 * DoOperation runs. Capture, as a prefix, and Reconcile, as a postfix, wrap DoOperation and share
 * one CaptureState through Harmony's __state. Capture records each affected vertex's height, voxel
 * top and paint before the edit. Reconcile reads the new heights and turns the differences into
 * upstream TerrainSized ops, batched per 16 m column, then applies and sends them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TunnelheimBuildingFix;

internal static partial class NativeSurfaceSync
{
    /// <summary>
    /// These reflected handles are only set by Install, and every later member dereferences them,
    /// so Install must have finished before any patched method runs.
    /// </summary>
    private static Type? world,opType;
    private static MethodInfo? sample,top,isColumn,apply,make,sync,saved,primary,begin,end;
    private static FieldInfo? hmapField,initializedField;
    private static ObjectDB? cachedDb;
    /// <summary>
    /// Holds the settings of lowering-only pickaxe hit effects, rebuilt by IsStock whenever
    /// ObjectDB.instance refers to a different object.
    /// </summary>
    private static readonly HashSet<TerrainOp.Settings> stock=new();
    private static readonly ManualLogSource Log=BepInEx.Logging.Logger.CreateLogSource("Native surface reconciliation");
    /// <summary>
    /// Realtime at which the next centre-screen message may appear. Capture and MineSurface share
    /// it, so together they show at most one message per 2 seconds.
    /// </summary>
    private static float nextMessage;
    /// <summary>
    /// Set by Reconcile when a post-edit step throws and never cleared here. From then on, Capture
    /// refuses every qualifying edit.
    /// </summary>
    private static bool failed;
    /// <summary>
    /// Every lookup and contract check throws before the two Patch calls, so a mismatch leaves this
    /// method with nothing patched.
    /// </summary>
    internal static void Install(BepInEx.BaseUnityPlugin plugin,Assembly upstream,Harmony harmony)
    {
        world=upstream.GetType("ValheimTunneling.VoxelWorld",true)!;opType=upstream.GetType("ValheimTunneling.VoxelOp",true)!;
        sample=Need(world,"SeedHeight",typeof(Heightmap),typeof(float),typeof(float));top=Need(world,"TryTopSurface",typeof(Vector3),typeof(Vector3).MakeByRefType(),typeof(Vector3).MakeByRefType());
        isColumn=Need(world,"IsVoxelColumnAt",typeof(float),typeof(float));apply=Need(world,"ApplySaved",opType,typeof(Vector2Int));make=Need(opType,"MakeTerrainSized",typeof(int),typeof(Vector3),typeof(float),typeof(TerrainOp.Settings));
        sync=Need(world,"GetOrCreateSync",typeof(Vector2Int));saved=Need(world,"HasSavedTunnel",typeof(Vector3));primary=Need(world,"PrimarySync",typeof(Vector2Int));
        begin=Need(world,"BeginBatch");end=Need(world,"EndBatchQueued");hmapField=AccessTools.Field(typeof(TerrainComp),"m_hmap")??throw new Exception("TerrainComp heightmap field missing");
        initializedField=AccessTools.Field(typeof(TerrainComp),"m_initialized")??throw new Exception("TerrainComp initialization field missing");
        var onOp=Need(world,"OnTerrainOp",typeof(TerrainOp));var doOp=Need(typeof(TerrainComp),"DoOperation",typeof(Vector3),typeof(Vector3),typeof(TerrainOp.Settings));
        var regen=Need(typeof(Heightmap),"Regenerate");var sendType=upstream.GetType("ValheimTunneling.VoxelColumnSync",true)!;
        Contract(sample,typeof(float),true);Contract(top,typeof(bool),true);Contract(isColumn,typeof(bool),true);Contract(apply,typeof(void),true);Contract(make,opType,true);Contract(sync,sendType,true);Contract(primary,sendType,true);Contract(saved,typeof(bool),true);Contract(begin,typeof(void),true);Contract(end,typeof(void),true);Contract(onOp,typeof(bool),true);Contract(doOp,typeof(void),false);Contract(regen,typeof(void),false);Contract(Need(sendType,"SendOps",typeof(List<>).MakeGenericType(opType)),typeof(void),false);
        // Flag later reads these four properties by reflection on column records, so each must be
        // a bool with a getter, which may be non-public.
        foreach(string name in new[]{"IsValid","Unreadable","Built","IsPending"}){var p=AccessTools.Property(sendType,name);if(p==null||p.PropertyType!=typeof(bool)||p.GetGetMethod(true)==null)throw new Exception("Missing record property contract "+name);}
        if(hmapField.FieldType!=typeof(Heightmap)||initializedField.FieldType!=typeof(bool))throw new Exception("Native terrain field contract changed");
        // When the prefix returns false, upstream's own handling of the op is skipped.
        harmony.Patch(onOp,prefix:new(typeof(NativeSurfaceSync),nameof(UseAcceptedNativeResult)));
        // Harmony hands the CaptureState that Capture writes to its out __state over to
        // Reconcile's __state for the same call.
        harmony.Patch(doOp,new(typeof(NativeSurfaceSync),nameof(Capture)),new(typeof(NativeSurfaceSync),nameof(Reconcile)));
        Log.LogInfo("EXPERIMENT: native accepted lowering -> upstream TerrainSized records; no boundary exclusion zone.");
    }
    private static void Contract(MethodInfo method,Type result,bool isStatic){if(method.ReturnType!=result||method.IsStatic!=isStatic)throw new Exception("Changed method contract "+method.DeclaringType+"."+method.Name);}
    private static MethodInfo Need(Type? type,string name,params Type[] args){var m=AccessTools.Method(type!,name,args);return m??throw new Exception("Missing contract "+type+"."+name);}
    private static bool IsStock(TerrainOp.Settings settings)
    {
        if(ObjectDB.instance==null)return false;
        // An item counts as stock when it has pickaxe damage above 0 and a hit-terrain effect
        // whose name does not end in "_VVMC". Its child TerrainOp must also raise with a negative
        // delta and neither level nor smooth, which together means pure lowering.
        if(cachedDb!=ObjectDB.instance){cachedDb=ObjectDB.instance;stock.Clear();foreach(GameObject go in ObjectDB.instance.m_items){ItemDrop drop=go.GetComponent<ItemDrop>();if(drop==null||drop.m_itemData.m_shared.m_damages.m_pickaxe<=0f)continue;GameObject effect=drop.m_itemData.m_shared.m_spawnOnHitTerrain;if(effect==null||effect.name.EndsWith("_VVMC",StringComparison.Ordinal))continue;TerrainOp op=effect.GetComponentInChildren<TerrainOp>();if(op!=null&&op.m_settings.m_raise&&op.m_settings.m_raiseDelta<0f&&!op.m_settings.m_level&&!op.m_settings.m_smooth)stock.Add(op.m_settings);}}
        return stock.Contains(settings);
    }
    /// <summary>
    /// The check uses the registered prefab's settings, found through the stable hash of the prefab
    /// name, and not the settings on the spawned instance.
    /// </summary>
    private static bool IsStockOp(TerrainOp op)=>op!=null&&ObjectDB.instance!=null&&ObjectDB.instance.TryGetTerrainOp(Utils.GetPrefabName(op.gameObject.name).GetStableHashCode(),out TerrainOp prefab)&&IsStock(prefab.m_settings);
    /// <summary>
    /// For stock or accepted hoe ops, upstream OnTerrainOp is skipped and reports false. Every
    /// other op goes to upstream unchanged.
    /// </summary>
    private static bool UseAcceptedNativeResult(TerrainOp op,ref bool __result){if(!IsStockOp(op)&&!HoeMode.Matches(op))return true;__result=false;return false;}
    internal sealed class CaptureState{internal Heightmap Hmap=null!;internal bool Hoe;internal TerrainOp.Settings Modifier=null!;internal Vector3 Position;internal List<Cell> Cells=new();internal Dictionary<Vector2Int,object> Records=new();}
    /// <summary>
    /// X and Z are indices on a 0.5 m grid. Native is the heightmap height before the edit, Top is
    /// the voxel top surface height, and Paint is the paint mask before the edit.
    /// </summary>
    internal struct Cell{internal int X;internal int Z;internal float Native;internal float Top;internal Color Paint;}
    /// <summary>
    /// Returning false from this prefix skips DoOperation, so a capture failure means the terrain
    /// is never edited. __state then stays null, and the postfix returns without doing anything.
    /// </summary>
    private static bool Capture(TerrainComp __instance,Vector3 pos,TerrainOp.Settings modifier,out CaptureState? __state)
    {
        __state=null;if(!IsStock(modifier)&&!HoeMode.IsAccepted(modifier))return true;
        try{if(failed)throw new Exception("Previous reconciliation failed; stop this experimental test");__state=CaptureCore(__instance,pos,modifier);return true;}
        catch(Exception ex){Log.LogWarning("Native edit skipped before mutation; retry required: "+ex.Message);
            // The text depends on failed: a previous reconcile failure asks the player to stop,
            // while a column that is not yet ready asks for a retry.
            if(Player.m_localPlayer!=null&&Time.realtimeSinceStartup>=nextMessage){nextMessage=Time.realtimeSinceStartup+2f;Player.m_localPlayer.Message(MessageHud.MessageType.Center,failed?"Terrain synchronization failed; stop this test and check the log.":"Tunnel terrain is still synchronizing; retry when ready.");}return false;}
    }
    private static void Reconcile(TerrainComp __instance,CaptureState? __state)
    {
        // Regenerate runs first so that SeedHeight samples the surface after the edit. BeginBatch
        // is called before the try, and the finally always pairs it with EndBatchQueued.
        if(__state==null)return;Need(typeof(Heightmap),"Regenerate").Invoke(__state.Hmap,null);var batches=new Dictionary<Vector2Int,IList>();int ops=0;begin.Invoke(null,null);
        try{
            // Each step becomes a tiny raise op at the step's reference height with delta Target
            // minus Reference. For example, a step from 31.2 to 30.7 gives m_raiseDelta -0.5. The
            // column index is floor(x/16), so x=-0.5 falls in column -1. A cell with no steps is
            // still kept when a hoe edit that clears paint changed the mask.
            foreach(var cell in __state.Cells){float x=cell.X*.5f,z=cell.Z*.5f;float target=(float)sample.Invoke(null,[__state.Hmap,x,z]);if(float.IsNaN(target)||float.IsInfinity(target))throw new Exception("Non-finite accepted native height");var steps=AcceptedSurfacePlan.Create(cell.Native,target,cell.Top,__state.Hoe);bool paint=__state.Hoe&&__state.Modifier.m_paintCleared&&(__state.Hmap.GetPaintMask(new(x,target,z))!=cell.Paint||steps.Count>0);if(steps.Count==0&&!paint)continue;var col=new Vector2Int(Mathf.FloorToInt(x/16f),Mathf.FloorToInt(z/16f));if(!batches.TryGetValue(col,out IList? list)){list=(IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(opType!))!;batches.Add(col,list);}foreach(var step in steps){float from=step.Reference,to=step.Target;var s=new TerrainOp.Settings{m_level=false,m_raise=true,m_raiseRadius=.01f,m_raiseDelta=to-from,m_raisePower=0f,m_square=false,m_smooth=false,m_paintCleared=false};list.Add(make.Invoke(null,[StringExtensionMethods.GetStableHashCode("digg"),new Vector3(x,from,z),0f,s])!);ops++;}
            // The paint op sits at the new height when the cell also gets height steps, and
            // otherwise at the voxel top.
            if(paint){var s=new TerrainOp.Settings{m_level=false,m_raise=false,m_smooth=false,m_paintCleared=true,m_paintRadius=.01f,m_square=false,m_paintType=__state.Modifier.m_paintType};float py=steps.Count>0?target:cell.Top;list.Add(make.Invoke(null,[StringExtensionMethods.GetStableHashCode("digg"),new Vector3(x,py,z),0f,s])!);ops++;}
            }
            // Records[kv.Key] always exists, because CaptureCore added a record for the column of
            // every cell it kept. Ops are applied locally first, and then the column's whole list
            // is sent through that record.
            foreach(var kv in batches){foreach(var op in kv.Value)apply.Invoke(null,[op,kv.Key]);object record=__state.Records[kv.Key];Need(record.GetType(),"SendOps",typeof(List<>).MakeGenericType(opType!)).Invoke(record,[kv.Value]);}
        }catch(Exception ex){failed=true;Log.LogError("EXPERIMENT FAILED after native edit; preserve checkpoint and stop testing: "+ex);throw;}
        finally{end.Invoke(null,null);}Log.LogInfo("ACCEPTED native surface hmap="+__state.Hmap.transform.position+" records="+ops+" columns="+batches.Count+"; existing upstream replay/snapshot format");
    }
    /// <summary>
    /// Reads the state a native edit of this compiler's heightmap must reconcile: one cell per 0.5 m
    /// vertex of that heightmap within the op radius that lies in loaded voxel ground, and the
    /// column record of every 16 m column a cell lies in. A place whose record is not settled throws,
    /// so the native edit is skipped.
    /// </summary>
    private static CaptureState CaptureCore(TerrainComp compiler,Vector3 pos,TerrainOp.Settings settings)
    {
        var hmap=(Heightmap)hmapField!.GetValue(compiler)!;if(hmap==null)throw new Exception("Terrain compiler has no heightmap");
        var state=new CaptureState{Hmap=hmap,Hoe=HoeMode.IsAccepted(settings),Modifier=settings,Position=pos};float radius=settings.GetRadius();
        for(int X=Mathf.FloorToInt((pos.x-radius)*2f);X<=Mathf.CeilToInt((pos.x+radius)*2f);X++)for(int Z=Mathf.FloorToInt((pos.z-radius)*2f);Z<=Mathf.CeilToInt((pos.z+radius)*2f);Z++)
        {
            // A vertex that belongs to a neighbouring heightmap is skipped, because DoOperation
            // edits only this compiler's heightmap.
            float x=X*.5f,z=Z*.5f;if((x-pos.x)*(x-pos.x)+(z-pos.z)*(z-pos.z)>radius*radius||Heightmap.FindHeightmap(new Vector3(x,pos.y,z))!=hmap)continue;
            var at=new Vector3(x,pos.y,z);var col=new Vector2Int(Mathf.FloorToInt(x/16f),Mathf.FloorToInt(z/16f));bool loaded=(bool)isColumn!.Invoke(null,[x,z])!;object? record=primary!.Invoke(null,[col]);
            // Readiness is checked for every vertex inside the circle, including ones without
            // voxel columns. Any unready record throws, which aborts the whole capture.
            if(!SurfaceReadinessPolicy.CanReconcile((bool)saved!.Invoke(null,[at])!,loaded,record!=null&&Flag(record,"IsPending"),record!=null&&Flag(record,"IsValid"),record!=null&&Flag(record,"Unreadable"),record!=null&&Flag(record,"Built")))throw new Exception("Tunnel record at "+col+" is not ready");
            // Natural ground has no voxel surface to follow; the native edit stands alone there.
            if(!loaded)continue;
            object?[] args={at,Vector3.zero,Vector3.zero};if(!(bool)top!.Invoke(null,args)!)throw new Exception("Cannot identify voxel surface");
            float native=(float)sample!.Invoke(null,[hmap,x,z])!;state.Cells.Add(new Cell{X=X,Z=Z,Native=native,Top=((Vector3)args[1]!).y,Paint=hmap.GetPaintMask(new Vector3(x,native,z))});
            // A column's sync record is created or fetched only once, even when many cells share
            // that column.
            if(!state.Records.ContainsKey(col))state.Records.Add(col,sync!.Invoke(null,[col])!);
        }
        return state;
    }
    private static bool Flag(object record,string name)=>(bool)AccessTools.Property(record.GetType(),name).GetValue(record)!;
    /// <summary>
    /// A hit no more than 0.75 m below the voxel top surface at that point is exterior.
    /// </summary>
    internal static bool IsExterior(Vector3 point){object?[] args={point,Vector3.zero,Vector3.zero};return (bool)top!.Invoke(null,args)!&&AcceptedSurfacePlan.Exterior(point.y,((Vector3)args[1]!).y);}
    /// <summary>
    /// Runs CaptureCore for every heightmap within radius plus 2 m and discards the results, so a
    /// missing, initializing or unready area throws before a hoe edit is attempted.
    /// </summary>
    internal static void PreflightHoe(Vector3 point,TerrainOp.Settings settings)
    {
        var hs=new List<Heightmap>();Heightmap.FindHeightmap(point,settings.GetRadius()+2f,hs);if(hs.Count==0)throw new Exception("Terrain is not loaded; retry when ready.");
        foreach(var h in hs){var c=h.GetAndCreateTerrainCompiler();if(!(bool)initializedField!.GetValue(c))throw new Exception("Terrain is still initializing; retry when ready.");CaptureCore(c,point,settings);}
    }
    /// <summary>
    /// Only stock ops swung with a weapon act here. A hit more than 0.75 m below the voxel top
    /// shows a throttled message and leaves the terrain alone, and any other hit spawns the
    /// weapon's hit-terrain effect at the point.
    /// </summary>
    internal static void MineSurface(Character attacker,Vector3 point,TerrainOp op,ItemDrop.ItemData? weapon)
    {
        if(weapon==null||!IsStockOp(op))return;
        object?[] args={point,Vector3.zero,Vector3.zero};if(!(bool)top!.Invoke(null,args))throw new Exception("Cannot identify voxel surface");
        if(point.y<((Vector3)args[1]!).y-.75f){if(Time.realtimeSinceStartup>=nextMessage){nextMessage=Time.realtimeSinceStartup+2f;attacker.Message(MessageHud.MessageType.Center,"Interior rock requires tunneling ON; ore mining remains enabled.");}return;}
        Attack.SpawnOnHitTerrain(point,weapon.m_shared.m_spawnOnHitTerrain,attacker,0f,weapon,null,false);
    }
}
