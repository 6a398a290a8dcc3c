using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace TunnelheimBuildingFix
{
    internal static class HoeMode
    {
        private sealed class ActionInfo
        {
            internal string Name = "";
            internal int Alias;
            internal TerrainOp.Settings Native;
            internal TerrainOp.Settings Accepted;
        }

        private static readonly Dictionary<string, ActionInfo> actions = new Dictionary<string, ActionInfo>();
        private static readonly Dictionary<int, ActionInfo> aliases = new Dictionary<int, ActionInfo>();
        private static readonly HashSet<TerrainOp.Settings> accepted = new HashSet<TerrainOp.Settings>();
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Hoe mode");
        private static ObjectDB db;
        /// <summary>
        /// ThreadStatic keeps an armed action from leaking into serialization on another thread.
        /// </summary>
        [ThreadStatic] private static ActionInfo active;
        private static int aimFrame = -1;
        private static Vector3 lastAim;
        private static Player aimPlayer;
        private static MethodInfo updateGhost;
        private static FieldInfo ghost;
        internal static bool Active { get { return active != null; } }
        internal static bool Matches(TerrainOp op) { return active != null && Utils.GetPrefabName(op.gameObject.name) == active.Name; }
        internal static bool IsAccepted(TerrainOp.Settings s) { return accepted.Contains(s); }

        internal static void Install(Assembly upstream, Harmony harmony)
        {
            updateGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) }) ?? throw new Exception("Missing placement refresh");
            ghost = AccessTools.Field(typeof(Player), "m_placementGhost") ?? throw new Exception("Missing placement ghost");
            var serialize = AccessTools.Method(typeof(TerrainOp.Settings), "Serialize", new[] { typeof(ZPackage), typeof(GameObject) });
            var deserialize = AccessTools.Method(typeof(TerrainOp.Settings), "Deserialize", new[] { typeof(ZPackage) });
            if (serialize == null || deserialize == null || deserialize.ReturnType != typeof(TerrainOp.Settings) || !deserialize.IsStatic ||
                AccessTools.Method(typeof(ZPackage), "GetPos") == null || AccessTools.Method(typeof(ZPackage), "SetPos", new[] { typeof(int) }) == null)
                throw new Exception("Changed native terrain request contract");
            harmony.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) }),
                prefix: new HarmonyMethod(typeof(HoeMode), nameof(BeforePlace)) { priority = Priority.VeryHigh },
                finalizer: new HarmonyMethod(typeof(HoeMode), nameof(AfterPlace)));
            harmony.Patch(AccessTools.Method(typeof(Player), "PieceRayTest"), postfix: new HarmonyMethod(typeof(HoeMode), nameof(AimObserved)) { priority = Priority.Last });
            harmony.Patch(serialize, prefix: new HarmonyMethod(typeof(HoeMode), nameof(Serialize)));
            harmony.Patch(deserialize, prefix: new HarmonyMethod(typeof(HoeMode), nameof(Deserialize)));
            Log.LogInfo("0.5 candidate: OFF hoe uses marked native requests; ON retains upstream shaping.");
        }

        private static void Catalog()
        {
            if (ObjectDB.instance == null) throw new Exception("Hoe prefabs not ready");
            // The catalog is rebuilt only when the ObjectDB instance changes or it is still empty.
            if (db == ObjectDB.instance && actions.Count > 0) return;
            db = ObjectDB.instance; actions.Clear(); aliases.Clear(); accepted.Clear();
            var table = db.GetItemPrefab("Hoe")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null) throw new Exception("Native hoe table missing");
            foreach (var piece in table.m_pieces)
            {
                if (piece == null || piece.GetComponent<TerrainOp>() == null) continue;
                var name = Utils.GetPrefabName(piece.name);
                if (!AcceptedSurfacePlan.NativeOnlyAction(name)) continue;
                // These two hoe actions take their settings from a different terrain op; every
                // other action is looked up under its own name.
                string equivalent = name == "AddEarth" ? "raise_v2" : name == "SmoothSurface" ? "mud_road_v2" : name;
                if (!db.TryGetTerrainOp(equivalent.GetStableHashCode(), out var op)) throw new Exception("Unknown native hoe action " + equivalent);
                // Unique reversible 0.5 action identifier, independent of Tunnelheim prefix details.
                int a = ("local.tunnelheim.nativehoe.0.5/" + name).GetStableHashCode();
                // An alias must never resolve as a real terrain op or repeat another alias, or
                // Deserialize could not tell the two apart.
                if (db.TryGetTerrainOp(a, out _) || aliases.ContainsKey(a)) throw new Exception("Hoe request identifier collision");
                var accepted_copy = new TerrainOp.Settings();
                // Field-by-field copy gives a distinct Settings instance with the native values,
                // so the accepted set can recognise it by reference apart from the native prefab
                // settings.
                foreach (FieldInfo f in typeof(TerrainOp.Settings).GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(accepted_copy, f.GetValue(op.m_settings));
                var info = new ActionInfo { Name = name, Alias = a, Native = op.m_settings, Accepted = accepted_copy };
                actions.Add(name, info); aliases.Add(a, info); accepted.Add(accepted_copy);
            }
        }

        private static void AimObserved(Player __instance, bool __result, Vector3 point)
        {
            if (!__result) return;
            // Only successful ray hits are recorded, so lastAim is always a real hit point.
            aimPlayer = __instance; lastAim = point; aimFrame = Time.frameCount;
        }

        private static bool BeforePlace(Player __instance, Piece piece, ref bool __result, out ActionInfo __state)
        {
            // The previous active action is saved so that AfterPlace restores it even when
            // placement throws.
            __state = active;
            if (__instance != Player.m_localPlayer || ExcavationMode.Enabled || piece == null) return true;
            var tool = (ItemDrop.ItemData)AccessTools.Method(typeof(Humanoid), "GetRightItem").Invoke(__instance, null);
            if (tool == null || tool.m_dropPrefab == null || Utils.GetPrefabName(tool.m_dropPrefab.name) != "Hoe") return true;
            string name = Utils.GetPrefabName(piece.gameObject.name);
            if (piece.GetComponent<TerrainOp>() == null) return true;
            try
            {
                if (!AcceptedSurfacePlan.NativeOnlyAction(name)) throw new Exception("This wall, ceiling or stair tool requires tunneling ON.");
                Catalog();
                if (!actions.TryGetValue(name, out var info)) throw new Exception("Unsupported hoe action; use tunneling ON.");
                // Refresh the ghost now so the status check and preview position reflect this
                // frame, not a stale one.
                updateGhost.Invoke(__instance, new object[] { true });
                // An invalid placement is left to native handling, with no action armed.
                if (__instance.GetPlacementStatus() != Player.PlacementStatus.Valid) return true;
                // The aim must come from this player's ray test in this same frame; an older hit
                // could belong to a different spot.
                if (aimPlayer != __instance || aimFrame != Time.frameCount) throw new Exception("No current terrain aim; retry.");
                if (!NativeSurfaceSync.IsExterior(lastAim)) throw new Exception("Interior hoe shaping requires tunneling ON.");
                var previewObject = (GameObject)ghost.GetValue(__instance);
                // Reject an unsafe region before Valheim removes resources/equipment; reuse the final neighbourhood read without committing.
                if (previewObject == null) throw new Exception("No placement preview; retry.");
                NativeSurfaceSync.PreflightHoe(previewObject.transform.position, info.Accepted);
                active = info; return true;
            }
            catch (Exception e)
            {
                // Returning false with a false result cancels placement before native code can
                // spend resources or tool durability.
                __result = false;
                __instance.Message(MessageHud.MessageType.Center, e.GetBaseException().Message);
                Log.LogWarning("OFF hoe rejected before placement/resource debit: " + e.GetBaseException().Message);
                return false;
            }
        }

        private static Exception AfterPlace(Exception __exception, ActionInfo __state)
        {
            // Restore instead of clearing, so nested placements keep the outer action.
            active = __state; return __exception;
        }

        private static bool Serialize(ZPackage pkg, GameObject prefab)
        {
            // Only the action armed by BeforePlace is replaced by its alias; every other prefab
            // serializes natively.
            if (active == null || Utils.GetPrefabName(prefab.name) != active.Name) return true;
            pkg.Write(active.Alias); return false;
        }

        private static bool Deserialize(ZPackage pkg, ref TerrainOp.Settings __result)
        {
            // Peek the leading int and rewind, so a request without a known alias deserializes
            // natively from its original position.
            int p = pkg.GetPos(), value = pkg.ReadInt(); pkg.SetPos(p);
            try { Catalog(); } catch (Exception e) { Log.LogWarning("Hoe request catalog unavailable: " + e.Message); return true; }
            if (!aliases.TryGetValue(value, out var info)) return true;
            // Consume the alias and hand back the shared accepted copy, so later lookups by
            // reference recognise this request as a marked hoe edit.
            pkg.ReadInt(); __result = info.Accepted; return false;
        }
    }

    internal static partial class NativeSurfaceSync
    {
        internal sealed class CaptureState
        {
            internal Heightmap Hmap;
            internal bool Hoe;
            internal TerrainOp.Settings Modifier;
            internal Vector3 Position;
            internal List<Cell> Cells = new List<Cell>();
            internal Dictionary<Vector2Int, object> Records = new Dictionary<Vector2Int, object>();
        }
        // Monotonic grid indices, not floats or .5 voxel-center tests.
        internal struct Cell { internal int X, Z; internal float Native, Top; internal Color Paint; }
        private static readonly HashSet<TerrainOp.Settings> stock = new HashSet<TerrainOp.Settings>();
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Native surface reconciliation");
        private static ObjectDB cachedDb;
        private static float nextMessage;
        private static bool failed;
        private static Type world, opType;
        private static MethodInfo sample, top, isColumn, apply, make, sync, saved, primary, begin, end;
        private static FieldInfo hmapField, initializedField;

        internal static void Install(BepInEx.BaseUnityPlugin plugin, Assembly upstream, Harmony harmony)
        {
            world = upstream.GetType("ValheimTunneling.VoxelWorld", true); opType = upstream.GetType("ValheimTunneling.VoxelOp", true);
            sample = Need(world, "SeedHeight", typeof(Heightmap), typeof(float), typeof(float));
            top = Need(world, "TryTopSurface", typeof(Vector3), typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType());
            isColumn = Need(world, "IsVoxelColumnAt", typeof(float), typeof(float));
            apply = Need(world, "ApplySaved", opType, typeof(Vector2Int));
            make = Need(opType, "MakeTerrainSized", typeof(int), typeof(Vector3), typeof(float), typeof(TerrainOp.Settings));
            sync = Need(world, "GetOrCreateSync", typeof(Vector2Int));
            saved = Need(world, "HasSavedTunnel", typeof(Vector3)); primary = Need(world, "PrimarySync", typeof(Vector2Int));
            begin = Need(world, "BeginBatch"); end = Need(world, "EndBatchQueued");
            hmapField = AccessTools.Field(typeof(TerrainComp), "m_hmap") ?? throw new Exception("TerrainComp heightmap field missing");
            initializedField = AccessTools.Field(typeof(TerrainComp), "m_initialized") ?? throw new Exception("TerrainComp initialization field missing");
            var hook = Need(world, "OnTerrainOp", typeof(TerrainOp));
            var original = Need(typeof(TerrainComp), "DoOperation", typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings));
            var regenerate = Need(typeof(Heightmap), "Regenerate");
            var syncType = upstream.GetType("ValheimTunneling.VoxelColumnSync", true);
            Contract(sample, typeof(float), true); Contract(top, typeof(bool), true); Contract(isColumn, typeof(bool), true);
            Contract(apply, typeof(void), true); Contract(make, opType, true); Contract(sync, syncType, true);
            Contract(primary, syncType, true); Contract(saved, typeof(bool), true); Contract(begin, typeof(void), true); Contract(end, typeof(void), true);
            Contract(hook, typeof(bool), true); Contract(original, typeof(void), false); Contract(regenerate, typeof(void), false);
            Contract(Need(syncType, "SendOps", typeof(System.Collections.Generic.List<>).MakeGenericType(opType)), typeof(void), false);
            foreach (string property in new[] { "IsValid", "Unreadable", "Built", "IsPending" })
            {
                var p = AccessTools.Property(syncType, property);
                if (p == null || p.PropertyType != typeof(bool) || p.GetGetMethod(true) == null) throw new Exception("Missing record property contract " + property);
            }
            if (hmapField.FieldType != typeof(Heightmap) || initializedField.FieldType != typeof(bool)) throw new Exception("Native terrain field contract changed");
            harmony.Patch(hook, prefix: new HarmonyMethod(typeof(NativeSurfaceSync), nameof(UseAcceptedNativeResult)));
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(NativeSurfaceSync), nameof(Capture)), postfix: new HarmonyMethod(typeof(NativeSurfaceSync), nameof(Reconcile)));
            Log.LogInfo("EXPERIMENT: native accepted lowering -> upstream TerrainSized records; no boundary exclusion zone.");
        }

        private static void Contract(MethodInfo method, Type result, bool isStatic)
        {
            if (method.ReturnType != result || method.IsStatic != isStatic) throw new Exception("Changed method contract " + method.DeclaringType + "." + method.Name);
        }

        private static MethodInfo Need(Type type, string name, params Type[] args)
        {
            return AccessTools.Method(type, name, args) ?? throw new Exception("Missing contract " + type + "." + name);
        }

        private static bool IsStock(TerrainOp.Settings settings)
        {
            if (ObjectDB.instance == null) return false;
            // The stock set is rebuilt whenever ObjectDB is replaced, for example after a world
            // reload.
            if (cachedDb != ObjectDB.instance)
            {
                cachedDb = ObjectDB.instance; stock.Clear();
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    var tool = prefab.GetComponent<ItemDrop>();
                    if (tool == null || tool.m_itemData.m_shared.m_damages.m_pickaxe <= 0f) continue;
                    // Effects named with the _VVMC suffix are skipped, so only plain native
                    // pickaxe effects count as stock.
                    var effect = tool.m_itemData.m_shared.m_spawnOnHitTerrain; if (effect == null || effect.name.EndsWith("_VVMC", StringComparison.Ordinal)) continue;
                    var op = effect.GetComponentInChildren<TerrainOp>();
                    // Stock means pure lowering: raise with a negative delta and no levelling or
                    // smoothing.
                    if (op != null && op.m_settings.m_raise && op.m_settings.m_raiseDelta < 0f && !op.m_settings.m_level && !op.m_settings.m_smooth) stock.Add(op.m_settings);
                }
            }
            return stock.Contains(settings);
        }

        // Ore contains ordinary pickaxe-lowering settings but occupies only its prefab.
        // Only the stock rock response may reach the tunnel interior.
        private static bool IsStockOp(TerrainOp op)
        {
            return op != null && ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(Utils.GetPrefabName(op.gameObject.name).GetStableHashCode(), out var def) && IsStock(def.m_settings);
        }

        private static bool UseAcceptedNativeResult(TerrainOp op, ref bool __result)
        {
            // The maintained upstream VMC_* path intentionally stacks its own
            // legacy terrain response and visual effect. Dry tunnels omit those
            // hooks when spawning them, avoiding terrain mutation and duplicates.
            if (!IsStockOp(op) && !HoeMode.Matches(op)) return true;
            // Suppress the upstream terrain response for these ops; the native edit plus Reconcile
            // takes its place.
            __result = false;
            return false;
        }
        private static bool Capture(TerrainComp __instance, Vector3 pos, TerrainOp.Settings modifier, out CaptureState __state)
        {
            __state = null;
            bool accepted = IsStock(modifier) || HoeMode.IsAccepted(modifier);
            if (!accepted) return true;
            try
            {
                // After one failed reconciliation, every later accepted edit is refused before it
                // mutates terrain.
                if (failed) throw new Exception("Previous reconciliation failed; stop this experimental test");
                __state = CaptureCore(__instance, pos, modifier);
                return true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Native edit skipped before mutation; retry required: " + e.Message);
                // Throttled to one message every 2 seconds, so repeated hits do not flood the
                // screen.
                if (Player.m_localPlayer != null && Time.realtimeSinceStartup >= nextMessage)
                {
                    nextMessage = Time.realtimeSinceStartup + 2f;
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, failed ? "Terrain synchronization failed; stop this test and check the log." : "Tunnel terrain is still synchronizing; retry when ready.");
                }
                // Skipping DoOperation leaves the terrain untouched when the capture could not be
                // taken.
                return false;
            }
        }

        private static void Reconcile(TerrainComp __instance, CaptureState __state)
        {
            if (__state == null) return;
            // Regenerate first so the heights sampled afterwards include the native edit that just
            // ran.
            Need(typeof(Heightmap), "Regenerate").Invoke(__state.Hmap, null);
            var created = new Dictionary<Vector2Int, System.Collections.IList>(); int n = 0;
            begin.Invoke(null, null);
            try
            {
                foreach (var c in __state.Cells)
                {
                    // Cells hold half-unit grid indices; for example X = 7 gives x = 3.5.
                    float x = c.X * .5f, z = c.Z * .5f;
                    float h = (float)sample.Invoke(null, new object[] { __state.Hmap, x, z });
                    if (float.IsNaN(h) || float.IsInfinity(h)) throw new Exception("Non-finite accepted native height");
                    var plan = AcceptedSurfacePlan.Create(c.Native, h, c.Top, __state.Hoe);
                    bool paint = __state.Hoe && __state.Modifier.m_paintCleared && (__state.Hmap.GetPaintMask(new Vector3(x, h, z)) != c.Paint || plan.Count > 0);
                    if (plan.Count == 0 && !paint) continue;
                    // Sectors are 16 units wide; x = 3.5 lies in sector 0, x = -0.5 in sector -1.
                    Vector2Int sector = new Vector2Int(Mathf.FloorToInt(x / 16f), Mathf.FloorToInt(z / 16f));
                    System.Collections.IList list;
                    if (!created.TryGetValue(sector, out list)) { list = (System.Collections.IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(opType)); created.Add(sector, list); }
                    foreach (var step in plan)
                    {
                        float before = step.Reference, after = step.Target;
                        // A tiny raise radius confines each record to a single column; the delta
                        // is the target minus the reference, for example 2.0 to 1.25 gives -0.75.
                        var physical = new TerrainOp.Settings { m_level = false, m_raise = true, m_raiseRadius = .01f, m_raiseDelta = after - before, m_raisePower = 0f, m_square = false, m_smooth = false, m_paintCleared = false };
                        var record = make.Invoke(null, new object[] { "digg".GetStableHashCode(), new Vector3(x, before, z), 0f, physical });
                        list.Add(record); n++;
                    }
                    if (paint)
                    {
                        var visual = new TerrainOp.Settings { m_level = false, m_raise = false, m_smooth = false, m_paintCleared = true, m_paintRadius = .01f, m_square = false, m_paintType = __state.Modifier.m_paintType };
                        // Paint sits at the new height when the surface changed, otherwise at the
                        // old top.
                        float paintHeight = plan.Count > 0 ? h : c.Top;
                        list.Add(make.Invoke(null, new object[] { "digg".GetStableHashCode(), new Vector3(x, paintHeight, z), 0f, visual })); n++;
                    }
                }
                // Replay first, then transport exactly like native AddOp(all remote).
                foreach (var item in created)
                {
                    // Every record is applied locally before its column's batch is sent, matching
                    // how native edits replay and then broadcast.
                    foreach (var record in item.Value) apply.Invoke(null, new[] { record, item.Key });
                    // The sector key must already exist in Records from the capture, or this
                    // lookup throws and the test is marked failed.
                    object sync = __state.Records[item.Key]; Need(sync.GetType(), "SendOps", typeof(System.Collections.Generic.List<>).MakeGenericType(opType)).Invoke(sync, new object[] { item.Value });
                }
            }
            catch (Exception e)
            {
                // The native edit has already happened here, so the failure is recorded and
                // rethrown instead of being hidden.
                failed = true; Log.LogError("EXPERIMENT FAILED after native edit; preserve checkpoint and stop testing: " + e);
                throw;
            }
            finally { end.Invoke(null, null); }
            Log.LogInfo("ACCEPTED native surface hmap=" + __state.Hmap.transform.position + " records=" + n + " columns=" + created.Count + "; existing upstream replay/snapshot format");
        }

        // Hoe requests are marked only after native previews/upgrades. Preflight
        // intercepts unsafe interiors before Valheim can consume resources or tools.
        internal static void PreflightHoe(Vector3 point, TerrainOp.Settings settings)
        {
            var maps = new List<Heightmap>();
            // Search 2 units beyond the op radius, so neighbouring heightmaps touched at the edge
            // are checked too.
            Heightmap.FindHeightmap(point, settings.GetRadius() + 2f, maps);
            if (maps.Count == 0) throw new Exception("Terrain is not loaded; retry when ready.");
            foreach (var h in maps)
            {
                var compiler = h.GetAndCreateTerrainCompiler();
                if (!(bool)initializedField.GetValue(compiler)) throw new Exception("Terrain is still initializing; retry when ready.");
                // The capture runs only for its checks; an exception rejects the hoe before
                // anything is spent.
                CaptureCore(compiler, point, settings);
            }
        }

        // Mining effects are resolved against the predicted transform.  The hit
        // occurs on the previously drawn voxel, so its outer test must use
        // current authenticated terrain: damage is input, not boundary truth.
        internal static void MineSurface(Character attacker, Vector3 point, TerrainOp op, ItemDrop.ItemData weapon)
        {
            if (weapon == null || !IsStockOp(op)) return;
            object[] args = { point, Vector3.zero, Vector3.zero };
            if (!(bool)top.Invoke(null, args)) throw new Exception("Cannot identify voxel surface");
            var surface = (Vector3)args[1];
            // A hit more than 0.75 below the top surface counts as interior rock and is refused.
            if (point.y < surface.y - .75f)
            {
                if (Time.realtimeSinceStartup >= nextMessage) { nextMessage = Time.realtimeSinceStartup + 2f; attacker.Message(MessageHud.MessageType.Center, "Interior rock requires tunneling ON; ore mining remains enabled."); }
                return;
            }
            Attack.SpawnOnHitTerrain(point, weapon.m_shared.m_spawnOnHitTerrain, attacker, 0f, weapon, null, false);
        }
    }

    [BepInPlugin(Id, "Tunnelheim Companion Experimental", "0.8.3")]
    [BepInDependency("sam.valheim.tunneling", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "local.tunnelheim.buildingfix";
        private Harmony harmony;

        private void Awake()
        {
            // Patching is applied only against exactly version 1.0.0 of the dependency, because it
            // relies on that version's member names and signatures.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("sam.valheim.tunneling", out var dependency) || dependency.Metadata.Version != new Version(1, 0, 0))
            {
                Logger.LogWarning("Unverified Tunnelheim version; no patches applied."); return;
            }
            harmony = new Harmony(Id);
            try
            {
                DryPlacement.Install(this, dependency.Instance.GetType().Assembly, harmony);
                ExcavationMode.Install(this, dependency.Instance.GetType().Assembly, harmony);
                CanalMode.Install(this, dependency.Instance, harmony);
                Logger.LogInfo("Local excavation toggle and dry tunnel water-ray correction installed; native placement validation retained.");
            }
            catch (Exception e)
            {
                // Undo any partial patches and remove added components, so the upstream mod runs
                // unchanged.
                harmony.UnpatchSelf();
                foreach (var old in GetComponents<ExcavationMode>()) Destroy(old);
                foreach (var old in GetComponents<CanalMode>()) Destroy(old);
                foreach (var old in GetComponents<RoutePlanner>()) Destroy(old);
                Logger.LogError("Companion disabled after incompatible hooks; upstream Tunnelheim remains active. F4/Canal controls disabled: " + e);
            }
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
        }
    }
}
