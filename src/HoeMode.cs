/*
 * Lets the hoe place a small set of native terrain actions by sending a marked request that the
 * receiving side resolves to a stored copy of the native settings. Install checks the game members
 * it depends on and hooks placement, aiming and request serialization. During a placement,
 * BeforePlace runs checks and sets the per-thread active action; the original placement then runs,
 * its Serialize call writes only the action's alias, and AfterPlace puts the previous value back.
 * Deserialize reads the alias in place of full settings and returns the stored copy. Catalog
 * builds the lookup tables lazily from the current ObjectDB and rebuilds them when that instance
 * changes.
 */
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
        /// <summary>
        /// One cataloged hoe action: its prefab name, the integer written on the wire in place of
        /// settings, the registered op's own settings object, and a field-by-field copy that is
        /// handed out on receipt.
        /// </summary>
        private sealed class ActionInfo
        {
            internal string Name = "";
            internal int Alias;
            internal TerrainOp.Settings Native;
            internal TerrainOp.Settings Accepted;
        }

        /// <summary>
        /// Keyed by hoe prefab name; read by BeforePlace to find the action the player chose.
        /// </summary>
        private static readonly Dictionary<string, ActionInfo> actions = new Dictionary<string, ActionInfo>();
        /// <summary>
        /// Keyed by alias; read by Deserialize to recognise a marked request.
        /// </summary>
        private static readonly Dictionary<int, ActionInfo> aliases = new Dictionary<int, ActionInfo>();
        /// <summary>
        /// Holds the Accepted copies, so IsAccepted answers for a settings object that came out of
        /// Deserialize.
        /// </summary>
        private static readonly HashSet<TerrainOp.Settings> accepted = new HashSet<TerrainOp.Settings>();
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Hoe mode");
        private static ObjectDB db;
        /// <summary>
        /// Per thread, and set only between BeforePlace and AfterPlace, so Serialize marks only
        /// requests made inside that placement on the same thread.
        /// </summary>
        [ThreadStatic] private static ActionInfo active;
        /// <summary>
        /// Starts at -1, so no aim counts as current until AimObserved records a successful ray
        /// test.
        /// </summary>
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
            // These members are resolved once here and then used on every placement, so a missing
            // member stops installation rather than failing later in the middle of a placement.
            updateGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) }) ?? throw new Exception("Missing placement refresh");
            ghost = AccessTools.Field(typeof(Player), "m_placementGhost") ?? throw new Exception("Missing placement ghost");
            var serialize = AccessTools.Method(typeof(TerrainOp.Settings), "Serialize", new[] { typeof(ZPackage), typeof(GameObject) });
            var deserialize = AccessTools.Method(typeof(TerrainOp.Settings), "Deserialize", new[] { typeof(ZPackage) });
            // Serialize and Deserialize are replaced outright by the prefixes below, so the exact
            // signatures and the package's position calls must exist before anything is patched.
            if (serialize == null || deserialize == null || deserialize.ReturnType != typeof(TerrainOp.Settings) || !deserialize.IsStatic ||
                AccessTools.Method(typeof(ZPackage), "GetPos") == null || AccessTools.Method(typeof(ZPackage), "SetPos", new[] { typeof(int) }) == null)
                throw new Exception("Changed native terrain request contract");
            // The very high priority runs this prefix ahead of other prefixes, and the finalizer
            // runs even if placement throws, so the active action is always restored.
            harmony.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) }),
                prefix: new HarmonyMethod(typeof(HoeMode), nameof(BeforePlace)) { priority = Priority.VeryHigh },
                finalizer: new HarmonyMethod(typeof(HoeMode), nameof(AfterPlace)));
            // Last priority lets this postfix see the ray test result after every other postfix
            // has changed it.
            harmony.Patch(AccessTools.Method(typeof(Player), "PieceRayTest"), postfix: new HarmonyMethod(typeof(HoeMode), nameof(AimObserved)) { priority = Priority.Last });
            harmony.Patch(serialize, prefix: new HarmonyMethod(typeof(HoeMode), nameof(Serialize)));
            harmony.Patch(deserialize, prefix: new HarmonyMethod(typeof(HoeMode), nameof(Deserialize)));
            Log.LogInfo("0.5 candidate: OFF hoe uses marked native requests; ON retains upstream shaping.");
        }

        private static void Catalog()
        {
            if (ObjectDB.instance == null) throw new Exception("Hoe prefabs not ready");
            // Cached until ObjectDB.instance is replaced; a new instance clears all three tables
            // and rebuilds them.
            if (db == ObjectDB.instance && actions.Count > 0) return;
            db = ObjectDB.instance; actions.Clear(); aliases.Clear(); accepted.Clear();
            var table = db.GetItemPrefab("Hoe")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null) throw new Exception("Native hoe table missing");
            foreach (var piece in table.m_pieces)
            {
                // Entries with no TerrainOp and actions outside the native-only plan are skipped
                // without error.
                if (piece == null || piece.GetComponent<TerrainOp>() == null) continue;
                var name = Utils.GetPrefabName(piece.name);
                if (!AcceptedSurfacePlan.NativeOnlyAction(name)) continue;
                // Two hoe pieces borrow the settings of another registered op: AddEarth looks up
                // raise_v2, SmoothSurface looks up mud_road_v2, and any other name, such as
                // PavedRoad, looks up its own name.
                string equivalent = name == "AddEarth" ? "raise_v2" : name == "SmoothSurface" ? "mud_road_v2" : name;
                if (!db.TryGetTerrainOp(equivalent.GetStableHashCode(), out var op)) throw new Exception("Unknown native hoe action " + equivalent);
                // Unique reversible action identifier, independent of Tunnelheim prefix details.
                int alias = ("local.tunnelheim.nativehoe.0.5/" + name).GetStableHashCode();
                // An alias must not match a registered op or another action, or Deserialize could
                // not tell the two apart.
                if (db.TryGetTerrainOp(alias, out _) || aliases.ContainsKey(alias)) throw new Exception("Hoe request identifier collision");
                var acceptedCopy = new TerrainOp.Settings();
                // Copies only public instance fields, so later changes to the registered op do not
                // reach the accepted copy.
                foreach (FieldInfo f in typeof(TerrainOp.Settings).GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(acceptedCopy, f.GetValue(op.m_settings));
                var info = new ActionInfo { Name = name, Alias = alias, Native = op.m_settings, Accepted = acceptedCopy };
                actions.Add(name, info); aliases.Add(alias, info); accepted.Add(acceptedCopy);
            }
        }

        private static void AimObserved(Player __instance, bool __result, Vector3 point)
        {
            // Failed ray tests leave the previous aim in place, and BeforePlace then rejects it
            // through the frame check.
            if (!__result) return;
            aimPlayer = __instance; lastAim = point; aimFrame = Time.frameCount;
        }

        private static bool BeforePlace(Player __instance, Piece piece, ref bool __result, out ActionInfo __state)
        {
            // Stores the outer value so AfterPlace can restore it, including when placements are
            // nested.
            __state = active;
            // Each of these early exits hands the call to normal game placement without setting an
            // action.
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
                // Refreshes the ghost first, so the status and aim checked below belong to this
                // frame.
                updateGhost.Invoke(__instance, new object[] { true });
                // An invalid placement goes to the game's own handling without an action set, so
                // nothing is marked.
                if (__instance.GetPlacementStatus() != Player.PlacementStatus.Valid) return true;
                // Requires an aim recorded by this player in this frame; an older aim could point
                // somewhere other than the ghost.
                if (aimPlayer != __instance || aimFrame != Time.frameCount) throw new Exception("No current terrain aim; retry.");
                if (!NativeSurfaceSync.IsExterior(lastAim)) throw new Exception("Interior hoe shaping requires tunneling ON.");
                var previewObject = (GameObject)ghost.GetValue(__instance);
                // Reject an unsafe region before Valheim removes resources/equipment; reuse the final neighbourhood read without committing.
                if (previewObject == null) throw new Exception("No placement preview; retry.");
                // Checks the area at the ghost position with the settings the receiver will apply,
                // before the original method runs.
                NativeSurfaceSync.PreflightHoe(previewObject.transform.position, info.Accepted);
                // Setting the action last means every rejection above leaves it unset.
                active = info; return true;
            }
            catch (Exception e)
            {
                // Returning false with a false result skips the original placement entirely, so it
                // never starts.
                __result = false;
                __instance.Message(MessageHud.MessageType.Center, e.GetBaseException().Message);
                Log.LogWarning("OFF hoe rejected before placement/resource debit: " + e.GetBaseException().Message);
                return false;
            }
        }

        private static Exception AfterPlace(Exception __exception, ActionInfo __state)
        {
            // Returns the exception unchanged, so any error from placement still reaches the
            // caller.
            active = __state; return __exception;
        }

        private static bool Serialize(ZPackage pkg, GameObject prefab)
        {
            // Any other prefab, or any call made outside a marked placement, gets the game's
            // normal serialization.
            if (active == null || Utils.GetPrefabName(prefab.name) != active.Name) return true;
            // Writes only the alias integer, and the original method is skipped so no settings
            // fields follow it.
            pkg.Write(active.Alias); return false;
        }

        private static bool Deserialize(ZPackage pkg, ref TerrainOp.Settings __result)
        {
            // Peeks one integer and rewinds, so the original method can still read from the start
            // when this is not a marked request.
            int p = pkg.GetPos(), value = pkg.ReadInt(); pkg.SetPos(p);
            // If the catalog cannot be built, the request is decoded natively and nothing is
            // consumed from the package.
            try { Catalog(); } catch (Exception e) { Log.LogWarning("Hoe request catalog unavailable: " + e.Message); return true; }
            if (!aliases.TryGetValue(value, out var info)) return true;
            // Consumes the alias and returns the shared Accepted instance, which makes IsAccepted
            // true for it.
            pkg.ReadInt(); __result = info.Accepted; return false;
        }
    }
}
