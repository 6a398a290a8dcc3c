/*
 * Adds a third pickaxe mode, Canal, that swaps the upstream tunneling mod's shaped dig for one
 * sphere carve planned from a confirmed route guide. Install resolves upstream types, fields and
 * methods by reflection and throws if any differ. It then patches upstream Update so the
 * square-dig key cycles Round, Square and Canal, and it patches VoxelWorld.Dig. For a local Canal
 * strike, BeforeDig checks the guide, terrain readiness, protected areas and depth, stores the
 * carve in plannedOp and turns off straight digging. The transpiled ShapedDig call returns that
 * carve through Shape, and AfterDig restores the straight flag and clears plannedOp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TunnelheimBuildingFix
{
    // Local excavation mode layered over upstream ShapedDig.
    internal sealed class CanalMode : MonoBehaviour
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Centerline Canal");
        private static BaseUnityPlugin owner, upstream;
        private static Type world, opType, chunk;
        private static MethodInfo shaped, makeCarve, seed, known, column, primary, typing, modifier;
        private static FieldInfo registry, square, straight, squareKey, undoKey, straightKey;
        private static ConfigEntry<bool> featureEnabled;
        private static ConfigEntry<float> cutSize;
        private static bool selected;
        /// <summary>
        /// Carve built by BeforeDig and consumed by Shape within the same Dig call. BeforeDig,
        /// AfterDig and Choose clear it, so it does not outlive that call.
        /// </summary>
        [ThreadStatic] private static object plannedOp;
        /// <summary>
        /// Frame of the last Canal strike that was handled; further strikes in the same frame are
        /// refused.
        /// </summary>
        private static int lastFrame = -1;
        /// <summary>
        /// Real time before which Warn stays silent.
        /// </summary>
        private static float nextMessage;
        private static FieldInfo locations;

        /// <summary>
        /// Holds the straight-dig flag saved by BeforeDig so that AfterDig can restore it. A null
        /// state means there is nothing to restore.
        /// </summary>
        internal sealed class DigState
        { internal bool Value; }

        internal static float CutSize
        {
            get
            {
                // A NaN or infinite config value falls back to the default, and other values are
                // clamped, so 5 becomes 3.
                float v = cutSize.Value;
                if (float.IsNaN(v) || float.IsInfinity(v)) return (float)CanalCutLimits.Default;
                return Mathf.Clamp(v, (float)CanalCutLimits.Minimum, (float)CanalCutLimits.Maximum);
            }
            set
            {
                // The setter throws instead of clamping, so an out-of-range value is never written
                // to the config.
                CanalCutLimits.Validate(value);
                cutSize.Value = value;
            }
        }

        internal static bool Selected { get { return selected; } }
        internal static bool Available { get { return featureEnabled != null && featureEnabled.Value; } }

        internal static void Install(BaseUnityPlugin plugin, BaseUnityPlugin tunnel, Harmony h)
        {
            owner = plugin; upstream = tunnel;
            Assembly a = tunnel.GetType().Assembly;
            world = a.GetType("ValheimTunneling.VoxelWorld", true);
            opType = a.GetType("ValheimTunneling.VoxelOp", true);
            chunk = a.GetType("ValheimTunneling.VoxelChunk", true);
            featureEnabled = plugin.Config.Bind("Canal", "Enabled", true,
                "Experimental local centerline planner. Confirm a guide, then excavate with ordinary pickaxe strikes.");
            cutSize = plugin.Config.Bind("Canal", "CutSize", (float)CanalCutLimits.Default,
                new ConfigDescription("Canal-only maximum sphere radius and depth per accepted dig, 0.25-3 m. " +
                    "Larger cuts retain normal per-swing costs and per-dig stone drops. Smaller cutters are used near banks/bed.",
                    new AcceptableValueRange<float>((float)CanalCutLimits.Minimum, (float)CanalCutLimits.Maximum)));
            // Each lookup throws on a missing or changed member. Every member except the two patch
            // targets is resolved before anything is patched.
            locations = AccessTools.Field(typeof(Location), "s_allLocations") ?? throw new Exception("Missing protected location registry");
            if (!typeof(IEnumerable<Location>).IsAssignableFrom(locations.FieldType)) throw new Exception("Changed protected location registry");
            registry = AccessTools.Field(world, "s_syncs") ?? throw new Exception("Missing Canal sync registry");
            if (!typeof(IDictionary).IsAssignableFrom(registry.FieldType)) throw new Exception("Changed Canal sync registry contract");
            square = NeedField(world, "SquareDig", typeof(bool));
            straight = NeedField(world, "DigStraight", typeof(bool));
            Type upType = tunnel.GetType();
            squareKey = NeedField(upType, "_squareDigKey", typeof(ConfigEntry<KeyCode>));
            undoKey = NeedField(upType, "_undoKey", typeof(ConfigEntry<KeyCode>));
            straightKey = NeedField(upType, "_digStraightKey", typeof(ConfigEntry<KeyCode>));
            typing = Need(upType, "IsTyping", Type.EmptyTypes);
            modifier = Need(upType, "ModifierHeld", Type.EmptyTypes);
            shaped = Need(world, "ShapedDig", new[] { typeof(Character), typeof(Vector3), typeof(Vector3), typeof(float) });
            makeCarve = Need(opType, "MakeCarve", new[] { typeof(Vector3), typeof(float) });
            seed = Need(world, "SeedHeight", new[] { typeof(float), typeof(float) });
            known = Need(world, "HasSavedTunnel", new[] { typeof(Vector3) });
            column = Need(world, "IsVoxelColumnAt", new[] { typeof(float), typeof(float) });
            primary = Need(world, "PrimarySync", new[] { typeof(Vector2Int) });
            // Both operation factories must return VoxelOp, because the bridge in ReplaceShape
            // unboxes to that type.
            if (shaped.ReturnType != opType || makeCarve.ReturnType != opType) throw new Exception("Changed Canal operation contract");
            // ShapeBefore reads the key state before upstream Update runs, and ShapeAfter applies
            // the new mode after it.
            h.Patch(Need(upType, "Update", Type.EmptyTypes), new HarmonyMethod(typeof(CanalMode), "ShapeBefore"),
                new HarmonyMethod(typeof(CanalMode), "ShapeAfter"));
            // The prefix runs after other prefixes. The finalizer runs even when Dig throws, so
            // the straight flag is still restored.
            h.Patch(Need(world, "Dig", new[] { typeof(Character), typeof(Vector3), typeof(Vector3), typeof(TerrainOp), typeof(ItemDrop.ItemData) }),
                prefix: new HarmonyMethod(typeof(CanalMode), "BeforeDig") { priority = Priority.Last },
                transpiler: new HarmonyMethod(typeof(CanalMode), "ReplaceShape"),
                finalizer: new HarmonyMethod(typeof(CanalMode), "AfterDig"));
            RoutePlanner.Install(plugin, h);
            plugin.gameObject.AddComponent<CanalMode>();
            selected = false;
            Log.LogInfo("Centerline Canal: native sphere save/undo/network format retained; local guides are not shared plans.");
        }

        private static MethodInfo Need(Type t, string n, Type[] a)
        { return AccessTools.Method(t, n, a) ?? throw new Exception("Missing Canal contract " + n); }

        private static FieldInfo NeedField(Type t, string n, Type value)
        {
            FieldInfo f = AccessTools.Field(t, n);
            if (f == null || f.FieldType != value) throw new Exception("Changed Canal field " + n);
            return f;
        }

        private static KeyCode Key(FieldInfo f)
        {
            return ((ConfigEntry<KeyCode>)f.GetValue(upstream)).Value;
        }

        /// <summary>
        /// __state stays -1 unless the square key was freshly pressed without the undo or straight
        /// keys, no typing or modifier is active, and the key does not clash with the excavation
        /// toggle. Otherwise it records the current mode: 2 Canal, 1 Square, 0 Round.
        /// </summary>
        private static void ShapeBefore(out int __state)
        {
            __state = -1;
            if (!featureEnabled.Value || Player.m_localPlayer == null || (bool)typing.Invoke(null, null) || (bool)modifier.Invoke(null, null)) return;
            if (Key(squareKey) == KeyCode.None || !ZInput.GetKeyDown(Key(squareKey), false) || ZInput.GetKeyDown(Key(undoKey), false) ||
                ZInput.GetKeyDown(Key(straightKey), false)) return;
            // One Mode key cycles Round -> Square -> Canal.
            if (owner.Config.Bind("Excavation", "ToggleKey", new KeyboardShortcut(KeyCode.F4), null).Value.MainKey == Key(squareKey))
            { selected = false; RoutePlanner.Close(); Warn("Canal shape key conflicts with excavation toggle."); return; }
            __state = selected ? 2 : ((bool)square.GetValue(null) ? 1 : 0);
        }
        private static void ShapeAfter(int __state)
        {
            // Advances to the next mode: Square (1) becomes Canal (2), and Canal (2) wraps to
            // Round (0).
            if (__state >= 0) Choose((__state + 1) % 3);
        }

        internal static void Choose(int mode)
        {
            // Canal mode forces the square flag off. Clearing plannedOp on every switch keeps a
            // carve planned under one mode from carrying into another.
            selected = mode == 2; square.SetValue(null, mode == 1);
            plannedOp = null;
            if (selected) RoutePlanner.Open(); else RoutePlanner.Close();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, selected ? "Canal: plot and confirm a centerline."
                : (mode == 1 ? "Pickaxe: square digs" : "Pickaxe: round digs"));
        }

        private static bool LocalCanal(Character a)
        {
            // Canal applies only to the local player's own strikes while the feature, Canal mode
            // and excavation are all on. Any other attacker gets the upstream shape.
            return featureEnabled.Value && selected && ExcavationMode.Enabled && Player.m_localPlayer != null && a == Player.m_localPlayer;
        }

        internal static bool TerrainCollider(Collider c)
        {
            return c.GetComponent<Heightmap>() != null || c.GetComponentInParent(chunk) != null;
        }
        /// <summary>
        /// Casts down from height 200 over 400 units and keeps the highest hit on terrain, so a
        /// voxel chunk above the heightmap wins. No terrain hit means the area is not loaded, so it
        /// throws.
        /// </summary>
        internal static float Surface(Vector3 at)
        {
            float high = float.NegativeInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(new Vector3(at.x, 200f, at.z), Vector3.down, 400f,
                LayerMask.GetMask("terrain", "static_solid"), QueryTriggerInteraction.Ignore))
                if (TerrainCollider(h.collider)) high = Mathf.Max(high, h.point.y);
            if (float.IsNegativeInfinity(high)) throw new Exception("Terrain not loaded; move closer or shorten route.");
            return high;
        }
        /// <summary>
        /// Gathers upstream load, save and sync state for the 16-unit chunk containing the point,
        /// and throws unless CanalReadiness allows editing. Flooring maps x of -1 to chunk -1.
        /// </summary>
        internal static void Ready(Vector3 at)
        {
            bool loaded = (bool)column.Invoke(null, new object[] { at.x, at.z });
            bool saved = (bool)known.Invoke(null, new object[] { at });
            var c = new Vector2Int(Mathf.FloorToInt(at.x / 16f), Mathf.FloorToInt(at.z / 16f));
            bool registered = ((IDictionary)registry.GetValue(null)).Contains(c);
            object s = primary.Invoke(null, new object[] { c });
            bool valid = false, built = false, pending = false, unreadable = false;
            if (s != null)
            {
                valid = (bool)AccessTools.Property(s.GetType(), "IsValid").GetValue(s, null);
                built = (bool)AccessTools.Property(s.GetType(), "Built").GetValue(s, null);
                pending = (bool)AccessTools.Property(s.GetType(), "IsPending").GetValue(s, null);
                unreadable = (bool)AccessTools.Property(s.GetType(), "Unreadable").GetValue(s, null);
            }
            if (!CanalReadiness.CanEdit(saved, registered, loaded, s != null, valid, built, pending, unreadable))
                throw new Exception("Terrain is still loading or synchronizing.");
        }

        /// <summary>
        /// Returning false skips upstream Dig. Any failure inside the try becomes a throttled
        /// warning and a skipped strike, and plannedOp and the straight flag are set only after
        /// every check has passed.
        /// </summary>
        private static bool BeforeDig(Character attacker, Vector3 point, TerrainOp op, ItemDrop.ItemData weapon, out DigState __state)
        {
            __state = null; plannedOp = null;
            if (!LocalCanal(attacker)) return true;
            // Only the first Canal strike in a frame proceeds.
            if (lastFrame == Time.frameCount) return false; lastFrame = Time.frameCount;
            try
            {
                if (RoutePlanner.AttackBlocking) throw new Exception("Confirm guide and close planner before excavating.");
                RouteSurface route = RoutePlanner.Guide ?? throw new Exception("No confirmed guide. Cycle back to Canal to plot or load one.");
                if (weapon == null || op == null || weapon.m_shared.m_damages.m_pickaxe <= 0f) throw new Exception("Canal requires a pickaxe terrain strike.");
                Ready(point);
                float exposed = Surface(point);
                // The strike must land within 1.1 of the highest terrain surface, so Canal cuts
                // cannot start underground.
                if (Mathf.Abs(exposed - point.y) > 1.1f) throw new Exception("Canal cuts start at the upper surface; use Round or Square underground.");
                double centerY, radius;
                // The guide supplies the carve's center height and radius for this column from the
                // exposed surface and CutSize. A false result ends the strike.
                if (!route.TryCut(point.x, point.z, exposed, CutSize, out centerY, out radius)) throw new Exception("Bank target reached, or outside confirmed guide.");
                var center = new Vector3(point.x, (float)centerY, point.z);
                // extent pads the radius by 1 for the protection and depth checks.
                float r = (float)radius, extent = r + 1f;
                foreach (Location loc in (System.Collections.Generic.IEnumerable<Location>)locations.GetValue(null))
                    if (loc != null && loc.m_noBuild && loc.IsInside(center, extent, true)) throw new Exception("Canal cut overlaps a protected location.");
                // Samples a grid at 0.5 spacing over the padded square. Every sample must be ready
                // and outside no-build locations, and the cut bottom must lie at most 63 below the
                // seeded height there; a seed of 40 with center.y 35 and r 2 gives 40 - 33 = 7.
                for (float x = center.x - extent; x <= center.x + extent + 0.01f; x += 0.5f)
                    for (float z = center.z - extent; z <= center.z + extent + 0.01f; z += 0.5f)
                    {
                        var cell = new Vector3(x, center.y, z); Ready(cell);
                        if (Location.IsInsideNoBuildLocation(cell)) throw new Exception("Protected location.");
                        if ((float)seed.Invoke(null, new object[] { x, z }) - (center.y - r) > 63f) throw new Exception("Tunnelheim depth limit.");
                    }
                // Ward access is checked over the same padded extent.
                if (!PrivateArea.CheckAccess(center, extent, true, false)) throw new Exception("Protected Canal cut.");
                plannedOp = makeCarve.Invoke(null, new object[] { center, r });
                // Straight digging is saved and switched off for this Dig call, and AfterDig
                // restores it.
                __state = new DigState { Value = (bool)straight.GetValue(null) };
                straight.SetValue(null, false);
                Log.LogInfo("CENTERLINE CUT guide=" + route.Revision + " center=" + center + " radius=" + r +
                    " requestedSize=" + CutSize + " one native sphere/cost/drop/save/undo");
                return true;
            }
            catch (Exception e) { Warn(e.GetBaseException().Message); return false; }
        }

        /// <summary>
        /// Returning __exception unchanged passes any Dig failure on after cleanup.
        /// </summary>
        private static Exception AfterDig(Exception __exception, DigState __state)
        {
            if (__state != null)
            {
                straight.SetValue(null, __state.Value);
            }
            plannedOp = null;
            return __exception;
        }

        /// <summary>
        /// Takes the place of the ShapedDig call inside Dig. Canal strikes get the carve planned by
        /// BeforeDig, and every other call goes to upstream ShapedDig with the same arguments.
        /// </summary>
        public static object Shape(Character a, Vector3 p, Vector3 d, float size)
        {
            if (LocalCanal(a))
            {
                if (plannedOp == null) throw new Exception("Missing Canal operation");
                return plannedOp;
            }
            return shaped.Invoke(null, new object[] { a, p, d, size });
        }
        /// <summary>
        /// Requires exactly one ShapedDig call in Dig and redirects it to a dynamic bridge with the
        /// same signature. The bridge forwards its four arguments to Shape and unboxes the result
        /// to VoxelOp, and the rest of Dig's IL is left unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceShape(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            CodeInstruction[] hits = code.Where(x => x.Calls(shaped)).ToArray();
            if (hits.Length != 1) throw new Exception("Expected one ShapedDig call");
            var bridge = new DynamicMethod("CompanionCanalShape", opType, new[] { typeof(Character), typeof(Vector3), typeof(Vector3), typeof(float) },
                typeof(CanalMode), true);
            ILGenerator g = bridge.GetILGenerator();
            for (int i = 0; i < 4; i++) g.Emit(OpCodes.Ldarg, (short)i);
            g.Emit(OpCodes.Call, AccessTools.Method(typeof(CanalMode), "Shape"));
            g.Emit(OpCodes.Unbox_Any, opType);
            g.Emit(OpCodes.Ret);
            hits[0].operand = bridge;
            return code;
        }
        private static void Warn(string message)
        {
            // Allows at most one message per real-time second; extra messages are dropped, not
            // queued.
            if (Time.realtimeSinceStartup < nextMessage) return;
            nextMessage = Time.realtimeSinceStartup + 1f;
            Log.LogWarning(message); Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
        }
    }
}
