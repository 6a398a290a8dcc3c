/*
 * Runs an automated canal excavation through another loaded BepInEx plugin's voxel API, which it
 * reaches only by reflection, and gates each cut behind a confirmation and per-cut checks.
 * UltraLazyPreview holds the plan and two sets of values: those captured when Begin starts a run,
 * and the latest guide, session, revision, size and control flag passed into Update. If the two
 * sets differ, the run stops. Update builds the plan a step at a time and requests a confirmation;
 * once confirmed, it creates an UltraLazyNative executor and ticks the job. The executor checks
 * each cut, submits it through the native carve, save and undo calls, then polls the saved records
 * until the submitted operation appears. UltraLazyContext is a snapshot of control state that
 * Rejection compares against an expected snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PluginInfo = BepInEx.PluginInfo;

namespace TunnelheimBuildingFix
{
    internal static class SurfaceReadinessPolicy
    {
        /// <summary>
        /// Returns true when the surface is neither saved nor loaded, because nothing needs
        /// reconciling. Otherwise every condition must hold: loaded, not pending, record valid, not
        /// unreadable, and replayed. For example, saved=true with loaded=false yields false,
        /// whatever the other flags are.
        /// </summary>
        internal static bool CanReconcile(bool saved, bool loaded,
            bool pending, bool recordValid, bool unreadable, bool replayed)
        {
            if (!saved && !loaded)
            {
                return true;
            }

            return loaded && !pending && recordValid && !unreadable && replayed;
        }
    }
    /// <summary>
    /// Executor bound to the plugin's voxel types at construction. The submitted and receipts
    /// fields link ApplyFreeCut to VerifySaved. Until VerifySaved reports Saved, CheckCut refuses
    /// every new cut, so only one cut is ever in flight.
    /// </summary>
    internal sealed class UltraLazyNative : IUltraLazyExecutor
    {
        private readonly UltraLazyPlan plan;
        private readonly Func<UltraLazyContext> context;
        /// <summary>
        /// Maps each column changed by the last cut to the primary record captured at apply time.
        /// VerifySaved requires that the same object reference is still primary for each column.
        /// </summary>
        private readonly Dictionary<Vector2Int, object> receipts =
            new Dictionary<Vector2Int, object>();
        private readonly Type world;
        private readonly Type operation;
        private readonly Type sync;
        private readonly MethodInfo carve;
        private readonly MethodInfo make;
        private readonly MethodInfo primary;
        private readonly MethodInfo create;
        private readonly MethodInfo save;
        private readonly MethodInfo parse;
        private readonly MethodInfo same;
        private readonly MethodInfo undo;
        private readonly MethodInfo seed;
        private readonly PropertyInfo queued;
        private readonly FieldInfo author;
        /// <summary>
        /// Native operation of the last accepted cut. While this is non-null, CheckCut refuses;
        /// only a Saved result from VerifySaved clears it.
        /// </summary>
        private object submitted;
        /// <summary>
        /// Latched when a failure occurs after mutation may have started. Nothing in this class
        /// resets it, so afterwards every CheckCut refuses and every VerifySaved returns Uncertain.
        /// </summary>
        private bool uncertain;

        public bool FreeNoDropsPolicy { get { return true; } }
        public double Seconds { get { return Time.realtimeSinceStartup; } }
        public UltraLazyContext Context() { return context.Invoke(); }

        internal UltraLazyNative(UltraLazyPlan p, Func<UltraLazyContext> current)
        {
            plan = p;
            context = current;
            PluginInfo info;
            // Requires a plugin registered under this exact ID at exactly version 1.0.0. Any other
            // version throws before any reflection binding is attempted.
            if (!Chainloader.PluginInfos.TryGetValue("velnenex.tunneling", out info) ||
                info.Metadata.Version != new Version(1, 0, 0))
            {
                throw new Exception("Ultra Lazy requires verified Tunnelheim 1.0.0.");
            }
            Assembly asm = info.Instance.GetType().Assembly;
            // Passing true makes GetType throw when a type is absent, instead of returning null
            // and failing later.
            world = asm.GetType("ValheimTunneling.VoxelWorld", true);
            operation = asm.GetType("ValheimTunneling.VoxelOp", true);
            sync = asm.GetType("ValheimTunneling.VoxelColumnSync", true);
            // Each binding names a method together with its expected return type and parameter
            // types. These signatures must match the native declarations exactly, or construction
            // fails.
            make = CompatibilityGuard.Require(operation, "MakeCarve", operation,
                new[] { typeof(Vector3), typeof(float) });
            carve = CompatibilityGuard.Require(world, "Carve", typeof(bool),
                new[] { operation, typeof(HashSet<Vector2Int>), typeof(Vector2Int?) });
            primary = CompatibilityGuard.Require(world, "PrimarySync", sync,
                new[] { typeof(Vector2Int) });
            create = CompatibilityGuard.Require(world, "GetOrCreateSync", sync,
                new[] { typeof(Vector2Int) });
            save = CompatibilityGuard.Require(world, "SaveOpIn", typeof(void),
                new[] { typeof(Vector2Int), operation });
            seed = CompatibilityGuard.Require(world, "SeedHeight", typeof(float),
                new[] { typeof(float), typeof(float) });
            // The list type is built at runtime because the operation type is known only through
            // reflection. Parse takes its list, float array and int as by-ref arguments, hence
            // MakeByRefType.
            Type list = typeof(List<>).MakeGenericType(operation);
            parse = CompatibilityGuard.Require(sync, "Parse", typeof(string),
                new[] { typeof(byte[]), list.MakeByRefType(),
                    typeof(float[]).MakeByRefType(), typeof(int).MakeByRefType() });
            undo = CompatibilityGuard.Require(world, "RecordUndoMany", typeof(void),
                new[] { typeof(Player), list, typeof(IEnumerable<Vector2Int>), typeof(string) });
            // Three members are not bound through Require; each is fetched with AccessTools and
            // throws when missing. Their shapes are then verified separately below.
            same = AccessTools.Method(operation, "SameAs", new[] { operation }) ??
                throw new Exception("Missing native operation comparison.");
            author = AccessTools.Field(operation, "Author") ??
                throw new Exception("Missing operation author.");
            queued = AccessTools.Property(world, "QueuedRebuilds") ??
                throw new Exception("Missing rebuild queue.");
            // VerifySaved invokes SameAs on an instance and casts its result to bool. The code
            // writes a long player ID into Author and casts QueuedRebuilds to int, so each of
            // these shapes must match exactly.
            if (same.ReturnType != typeof(bool) || same.IsStatic ||
                author.FieldType != typeof(long) || queued.PropertyType != typeof(int))
            {
                throw new Exception("Changed native receipt contract.");
            }
        }

        /// <summary>
        /// Reads QueuedRebuilds with a null target, so the property must be static. A count of zero
        /// means no terrain rebuilds are queued.
        /// </summary>
        private bool RebuildsIdle
        {
            get { return (int)queued.GetValue(null, null) == 0; }
        }
        /// <summary>
        /// Looks up the named property on the sync type on each call and throws when it is absent.
        /// The value must be a bool, or the cast throws; callers catch either failure.
        /// </summary>
        private bool Bool(object o, string name)
        {
            return (bool)(AccessTools.Property(sync, name) ??
                throw new Exception("Missing " + name)).GetValue(o, null);
        }
        /// <summary>
        /// Casts the record to Component, so a record of any other type throws here. That exception
        /// becomes a refusal or an Uncertain result in the callers.
        /// </summary>
        private ZNetView View(object record)
        {
            return ((Component)record).GetComponent<ZNetView>();
        }

        /// <summary>
        /// Validates in two stages. Validity and local ownership come first, then the loading
        /// state. Either failure throws, and CheckCut turns the message into its refusal; no
        /// ownership is ever requested.
        /// </summary>
        private void CheckRecord(object record)
        {
            ZNetView view = View(record);
            if (!Bool(record, "IsValid") || !view || !view.IsValid() || !view.IsOwner())
            {
                throw new Exception("Ultra Lazy requires local ownership of every affected " +
                    "tunnel record; no ownership is claimed.");
            }
            if (Bool(record, "Unreadable") || Bool(record, "IsPending") || !Bool(record, "Built"))
            {
                throw new Exception("Tunnel record is loading, pending or unreadable.");
            }
        }

        /// <summary>
        /// Lists every column key touched by the cut, widened by 1 m, using floor((coordinate ±
        /// outer) / 16) on each axis. Example: X=30, Z=8, radius 3 gives outer=4; x spans
        /// floor(26/16)=1 to floor(34/16)=2, and z spans floor(4/16)=0 to floor(12/16)=0. The
        /// result is two columns, (1,0) and (2,0).
        /// </summary>
        private List<Vector2Int> Columns(UltraLazyCut cut)
        {
            float outer = (float)cut.Radius + 1f;
            int x1 = Mathf.FloorToInt(((float)cut.Point.X - outer) / 16f);
            int x2 = Mathf.FloorToInt(((float)cut.Point.X + outer) / 16f);
            int z1 = Mathf.FloorToInt(((float)cut.Point.Z - outer) / 16f);
            int z2 = Mathf.FloorToInt(((float)cut.Point.Z + outer) / 16f);
            List<Vector2Int> result = new List<Vector2Int>();
            for (int cz = z1; cz <= z2; cz++)
            {
                for (int cx = x1; cx <= x2; cx++)
                {
                    result.Add(new Vector2Int(cx, cz));
                }
            }
            // More than four columns throws, which caps the number of records one cut can touch.
            // ApplyFreeCut relies on the same bound.
            if (result.Count > 4)
            {
                throw new Exception("Cut footprint exceeds the four-column queue bound.");
            }
            return result;
        }

        /// <summary>
        /// Sampled at y=0, since only X and Z matter for the surface lookup. Any failure, including
        /// CanalMode.Ready refusing unloaded terrain, is rethrown as
        /// UltraLazyTerrainUnavailableException so callers can tell unavailable terrain apart from
        /// other refusals.
        /// </summary>
        public double ReadSurface(RoutePoint p)
        {
            Vector3 world = new Vector3((float)p.X, 0f, (float)p.Z);
            try
            {
                CanalMode.Ready(world);
                return CanalMode.Surface(world);
            }
            catch (Exception exception)
            {
                throw new UltraLazyTerrainUnavailableException(
                    "Next work terrain is unavailable: " +
                    exception.GetBaseException().Message +
                    " Approach the work marker, wait for normal loading/synchronization, then Retry; no terrain is forced to load.");
            }
        }

        /// <summary>
        /// Returns "" when the cut may proceed; otherwise it returns the first refusal message.
        /// Each check throws, and the single catch converts the exception to text. Checks run in
        /// this order: pending receipt, player, rebuild queue, distance, surface drift, protected
        /// locations, private areas, records, a terrain sample grid, and physics overlaps. Cheaper
        /// checks therefore reject before the grid and physics scans run.
        /// </summary>
        public string CheckCut(UltraLazyCut cut)
        {
            try
            {
                if (uncertain || submitted != null)
                {
                    throw new Exception("Previous submitted operation has no verified receipt.");
                }
                Player local = Player.m_localPlayer;
                if (!local || local.IsDead())
                {
                    throw new Exception("Local player unavailable.");
                }
                if (!RebuildsIdle)
                {
                    throw new Exception("Terrain rebuild queue is busy; wait for it to settle, then Retry.");
                }
                Vector3 c = new Vector3((float)cut.Point.X, (float)cut.Y, (float)cut.Point.Z);
                float r = (float)cut.Radius;
                // Protections, records and obstacles are all checked against the radius plus 1 m,
                // not the bare cut radius.
                float effective = r + 1f;
                Vector3 lp = local.transform.position;
                float playerDistance = Vector2.Distance(
                    new Vector2(lp.x, lp.z), new Vector2(c.x, c.z));
                // Distance is measured horizontally only. Example: radius 2 gives effective 3, so
                // the player must stand between 4 m and 32 m from the cut centre.
                if (playerDistance > 32f)
                {
                    throw new Exception("Next work point is beyond 32 m. Approach the magenta " +
                        "work marker to within 32 m, staying outside the cut footprint, then " +
                        "Continue / Retry.");
                }
                if (playerDistance < effective + 1f)
                {
                    throw new Exception("Too close to the next cut. Move away from the magenta " +
                        "work marker beyond " + (effective + 1f).ToString("F1") + " m, but stay " +
                        "within 32 m. Ultra Lazy will not undermine its operator.");
                }
                // The current surface must be within 0.02 of the planned Before value. Re-deriving
                // the cut from that surface must also reproduce the planned Y and radius within
                // 0.001, or the plan is treated as stale.
                double fresh = ReadSurface(cut.Point), e, surfaceRadius;
                if (Math.Abs(fresh - cut.Before) > 0.02 ||
                    !plan.Surface.TryCut(cut.Point.X, cut.Point.Z, fresh, plan.Size,
                        out e, out surfaceRadius) ||
                    Math.Abs(e - cut.Y) > 0.001 || Math.Abs(surfaceRadius - cut.Radius) > 0.001)
                {
                    throw new Exception("Terrain or proposed cut changed; replan from its current surface.");
                }
                // Reads the game's private static list of locations by reflection; the value must
                // be enumerable as Location or the cast throws. Only no-build locations
                // overlapping the widened radius reject the cut.
                object registry = (AccessTools.Field(typeof(Location), "s_allLocations")
                    ?? throw new Exception("Location registry unavailable.")).GetValue(null);
                foreach (Location location in (IEnumerable<Location>)registry)
                {
                    if (location != null && location.m_noBuild && location.IsInside(c, effective, true))
                    {
                        throw new Exception("Protected location overlaps the queued cut.");
                    }
                }
                if (!PrivateArea.CheckAccess(c, effective, true, false))
                {
                    throw new Exception("Private area denies this cut.");
                }
                // A column without a primary record is skipped here. ApplyFreeCut creates a record
                // for it after the carve.
                foreach (Vector2Int key in Columns(cut))
                {
                    object record = primary.Invoke(null, new object[] { key });
                    if (record != null)
                    {
                        CheckRecord(record);
                    }
                }
                // Samples a square grid at 0.5 m spacing covering the widened radius. The +0.01
                // keeps the far edge despite float accumulation; effective 3 gives 13×13 = 169
                // points. Ready throws on unloaded ground. A point rejects when it lies in a
                // no-build location, or when its seed height exceeds the cut bottom (c.y − r) by
                // more than 63.
                const float s = 0.5f;
                for (float x = c.x - effective; x <= c.x + effective + 0.01f; x += s)
                {
                    for (float z = c.z - effective; z <= c.z + effective + 0.01f; z += s)
                    {
                        Vector3 p = new Vector3(x, c.y, z);
                        CanalMode.Ready(p);
                        if (Location.IsInsideNoBuildLocation(p) ||
                            (float)seed.Invoke(null, new object[] { x, z }) - (c.y - r) > 63f)
                        {
                            throw new Exception("Protected or native-depth-limited terrain.");
                        }
                    }
                }
                // Queries all layers and ignores triggers. Terrain, water and the local player's
                // own colliders are skipped; any other collider aborts the check, reporting its
                // root and its name.
                var hits = Physics.OverlapSphere(c, effective, ~0,
                    QueryTriggerInteraction.Ignore);
                foreach (Collider hit in hits)
                {
                    if (CanalMode.TerrainCollider(hit) ||
                        hit.GetComponentInParent<WaterVolume>() ||
                        hit.gameObject.layer == LayerMask.NameToLayer("Water") ||
                        hit.GetComponentInParent<Character>() == local)
                    {
                        continue;
                    }
                    throw new Exception("A non-terrain object (" +
                        hit.transform.root.name + "/" + hit.name +
                        ") overlaps the next cut; clear it manually before retrying.");
                }
                return "";
            }
            catch (Exception exception)
            {
                // Reflection wraps native exceptions in TargetInvocationException, so
                // GetBaseException surfaces the underlying message.
                return exception.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Applies one cut in order: recheck, context, create the native operation, stamp the
        /// author, carve, validate the changed columns, capture their records, save the operation
        /// into each column, then record undo. Accepted means submitted but not yet verified; the
        /// caller is expected to poll VerifySaved afterwards.
        /// </summary>
        public UltraLazyApplyResult ApplyFreeCut(UltraLazyCut cut, out string reason)
        {
            reason = CheckCut(cut);
            if (reason.Length > 0)
            {
                return UltraLazyApplyResult.RejectedBeforeMutation;
            }

            // Set just before the carve call. Failures before it return RejectedBeforeMutation;
            // any failure after it returns Uncertain and latches the uncertain flag.
            bool mutationMayHaveStarted = false;
            try
            {
                Player local = Player.m_localPlayer;
                UltraLazyContext now = Context();
                // The context is reread at apply time, so losing focus, authority or the Stop
                // control between checking and applying still blocks the cut.
                if (!now.Alive || !now.Authority || !now.ExcavationOn || !now.CanalSelected ||
                    !now.Focused || !now.StopControlAvailable || !now.Ready)
                {
                    throw new Exception("Control context no longer permits execution.");
                }
                object native = make.Invoke(null, new object[] {
                    new Vector3((float)cut.Point.X, (float)cut.Y, (float)cut.Point.Z), (float)cut.Radius });
                // The operation's author is set to the local player's ID before carving, so the
                // saved copy carries it when SameAs compares later.
                author.SetValue(native, local.GetPlayerID());
                HashSet<Vector2Int> changed = new HashSet<Vector2Int>();
                mutationMayHaveStarted = true;
                // The null third argument fills the nullable Vector2Int parameter. The native call
                // reports the columns it changed by adding them to the changed set.
                if (!(bool)carve.Invoke(null, new object[] { native, changed, null }))
                {
                    reason = "Native carve reported no density change.";
                    // Returns without latching uncertain or setting submitted, so the next
                    // CheckCut is not blocked.
                    return UltraLazyApplyResult.NoDensityChange;
                }
                // An empty set, or more than four columns, contradicts the preflight footprint
                // computed by Columns.
                if (changed.Count == 0 || changed.Count > 4)
                {
                    throw new Exception("Unexpected native changed-column set.");
                }
                // Receipts are cleared only after a successful carve. Every changed column must
                // lie inside the footprint checked in CheckCut.
                receipts.Clear();
                HashSet<Vector2Int> expected = new HashSet<Vector2Int>(Columns(cut));
                foreach (Vector2Int column in changed)
                {
                    if (!expected.Contains(column))
                    {
                        throw new Exception("Native changed column escaped preflight footprint.");
                    }
                    object record = primary.Invoke(null, new object[] { column });
                    if (record == null)
                    {
                        // After creating a record, the code confirms it became the primary one.
                        // Otherwise the receipt would point at an object that VerifySaved could
                        // never match.
                        object created = create.Invoke(null, new object[] { column });
                        record = primary.Invoke(null, new object[] { column });
                        if (!ReferenceEquals(created, record))
                        {
                            throw new Exception("New record did not become the expected primary record.");
                        }
                    }
                    CheckRecord(record);
                    receipts.Add(column, record);
                }

                // Set before saving, so a save or undo failure leaves the cut outstanding and
                // latched as uncertain.
                submitted = native;
                foreach (Vector2Int column in changed)
                {
                    save.Invoke(null, new object[] { column, native });
                }
                // Activator builds the list because its element type exists only at runtime. The
                // undo entry covers this single cut and its changed columns.
                IList operations = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(operation));
                operations.Add(native);
                undo.Invoke(null, new object[] { local, operations, changed,
                    "one Ultra Lazy cut (not the whole route)" });
                reason = "Free native cut submitted; awaiting local saved-record and mesh verification.";
                return UltraLazyApplyResult.Accepted;
            }
            catch (Exception exception)
            {
                reason = exception.GetBaseException().Message;
                if (mutationMayHaveStarted)
                {
                    uncertain = true;
                    return UltraLazyApplyResult.Uncertain;
                }
                return UltraLazyApplyResult.RejectedBeforeMutation;
            }
        }

        /// <summary>
        /// Polls whether the submitted cut has been saved. Uncertain covers changed record
        /// identity, lost ownership, unreadable or oversized data, and parse errors. Pending means
        /// the data is not yet saved, the operation is not yet found, the record is pending or
        /// unbuilt, or rebuilds are queued. Saved clears submitted and receipts, which lets
        /// CheckCut accept the next cut.
        /// </summary>
        public UltraLazyReceipt VerifySaved(UltraLazyCut cut)
        {
            if (uncertain || submitted == null || receipts.Count == 0)
            {
                return UltraLazyReceipt.Uncertain;
            }
            try
            {
                foreach (KeyValuePair<Vector2Int, object> pair in receipts)
                {
                    object captured = pair.Value;
                    object record = primary.Invoke(null, new object[] { pair.Key });
                    if (!ReferenceEquals(record, captured))
                    {
                        return UltraLazyReceipt.Uncertain;
                    }
                    ZNetView view = View(captured);
                    if (view == null || !view.IsValid() || !view.IsOwner() ||
                        Bool(captured, "Unreadable"))
                    {
                        return UltraLazyReceipt.Uncertain;
                    }
                    // Reads the record's saved operation bytes from its ZDO under the stable hash
                    // of this key. A null result means nothing has been written yet.
                    byte[] all = view.GetZDO().GetByteArray(
                        StringExtensionMethods.GetStableHashCode("Tunneling_Digs"), null);
                    if (all == null)
                    {
                        return UltraLazyReceipt.Pending;
                    }
                    // Data larger than 1048576 bytes (1 MiB) is treated as Uncertain rather than
                    // parsed.
                    if (all.Length > 1048576)
                    {
                        return UltraLazyReceipt.Uncertain;
                    }
                    // Reflection copies by-ref results back into this array: index 1 receives the
                    // operation list, index 2 the floats, and index 3 the int. A non-null string
                    // return is a parse error.
                    object[] parsed = new object[] { all, null, null, 0 };
                    if (((string)parse.Invoke(null, parsed)) != null)
                    {
                        return UltraLazyReceipt.Uncertain;
                    }
                    IList saved = parsed[1] as IList; if (saved == null) { return UltraLazyReceipt.Uncertain; }
                    bool found = false;
                    foreach (object candidate in saved)
                    {
                        // SameAs is called on the submitted operation against each saved
                        // candidate. One match is enough for this column.
                        if (((bool)same.Invoke(submitted, new object[] { candidate })))
                        {
                            found = true; break;
                        }
                    }
                    if (!found)
                    {
                        return UltraLazyReceipt.Pending;
                    }
                    if (Bool(captured, "IsPending") || !Bool(captured, "Built"))
                    {
                        return UltraLazyReceipt.Pending;
                    }
                }
                // Checked once, after every column has passed, so the mesh rebuild finishes before
                // Saved is reported.
                if (!RebuildsIdle)
                {
                    return UltraLazyReceipt.Pending;
                }

                submitted = null;
                receipts.Clear();
                return UltraLazyReceipt.Saved;
            }
            catch
            {
                return UltraLazyReceipt.Uncertain;
            }
        }
    }
    /// <summary>
    /// Holds the values captured at Begin (source, session, revision, size) next to the latest
    /// values from Update (current fields). Any difference stops or refuses continuation.
    /// </summary>
    internal sealed class UltraLazyPreview
    {
        /// <summary>
        /// Request is called once when the plan finishes building; Confirm then turns the pending
        /// confirmation into the job.
        /// </summary>
        private readonly UltraLazyConfirmation confirmation = new UltraLazyConfirmation();
        private UltraLazyPlan plan;
        private RouteSurface source;
        private UltraLazyJob job;
        private string session = "";
        private int revision;
        private double size;
        private string currentSession = "";
        private RouteSurface currentGuide;
        private int currentRevision;
        private double currentSize;
        private bool allowed;
        /// <summary>
        /// Ensures Request runs only once per Begin. Only Reset clears it, so a failed confirmation
        /// needs a fresh Begin.
        /// </summary>
        private bool confirmationPrepared;
        private readonly ManualLogSource log =
            BepInEx.Logging.Logger.CreateLogSource("Ultra Lazy");
        public string Status { get; private set; }
        public UltraLazyPreview()
        {
            Status = "";
        }

        public bool Active { get { return plan != null; } }
        public bool Paused { get { return job != null && job.State == UltraLazyState.Paused; } }

        /// <summary>
        /// Yields a marker only while the job is Paused, Running or WaitingForTerrain and has a
        /// next point. The marker sits 0.4 m above the next work height.
        /// </summary>
        public bool TryWorkMarker(out Vector3 at)
        {
            at = Vector3.zero;
            if (job == null || !job.NextWorkPoint.HasValue || (job.State != UltraLazyState.Paused &&
                job.State != UltraLazyState.Running && job.State != UltraLazyState.WaitingForTerrain))
            {
                return false;
            }
            RoutePoint p = job.NextWorkPoint.Value;
            at = new Vector3((float)p.X, (float)job.NextWorkHeight + 0.4f, (float)p.Z);
            return true;
        }

        /// <summary>
        /// Compares the flattened direction to the marker with the flattened camera forward,
        /// falling back to the player's forward without a camera. Below 25° reads "ahead", above
        /// 155° "behind you"; otherwise a positive angle reads right. Example: a signed angle of 90
        /// gives "to your right".
        /// </summary>
        private string WorkHint()
        {
            Vector3 at; if (!TryWorkMarker(out at)) return "";
            Player local = Player.m_localPlayer; if (!local) return "";
            Vector3 d = at - local.transform.position; d.y = 0f;
            Camera cam = Camera.main;
            Vector3 f = cam ? cam.transform.forward : local.transform.forward; f.y = 0f; f.Normalize();
            float signed = Vector3.SignedAngle(f, d, Vector3.up);
            string side = Mathf.Abs(signed) < 25f ? "ahead" :
                Mathf.Abs(signed) > 155f ? "behind you" : signed > 0f ? "to your right" : "to your left";
            return "MAGENTA WORK MARKER: section " + job.CurrentSection +
                "/" + job.Sections + ", " + d.magnitude.ToString("F1") + " m " + side + " (X " +
                at.x.ToString("F1") + ", Z " + at.z.ToString("F1") + "). Marker is the cut location, NOT a safe standing spot.";
        }

        /// <summary>
        /// Applies the same checks as Update, but here a mismatch stops the job instead of
        /// continuing it. Continue's refusal text becomes the status when it declines.
        /// </summary>
        internal bool ContinueExplicitly()
        {
            if (job == null) return false;
            if (!allowed || currentSession != session || currentRevision != revision ||
                !ReferenceEquals(currentGuide, source) || currentSize != size)
            {
                job.Stop("Guide, session or control changed; continuation cancelled.");
                Status = job.Reason;
                return false;
            }
            string refusal; bool resumed = job.Continue(out refusal);
            Status = resumed ? job.Reason : refusal;
            log.LogInfo("Continue: " + Status);
            return resumed;
        }

        /// <summary>
        /// Reset runs first, stopping any existing job. Both value sets start equal, so only a
        /// later change through Update triggers a stop.
        /// </summary>
        public void Begin(RouteSurface guide, string identity, int draftRevision, double cutSize)
        {
            Reset();
            plan = new UltraLazyPlan(guide, cutSize);
            source = guide; session = identity; revision = draftRevision; size = cutSize;
            currentGuide = guide; currentSession = identity; currentRevision = draftRevision; currentSize = cutSize;
            Status = "Preparing a non-destructive queue preview. Confirm separately before excavation.";
            log.LogInfo(Status);
        }

        /// <summary>
        /// The guide token joins the guide's identity hash, the revision and the size, the size
        /// formatted round-trip and culture-invariant. A different guide instance, revision or size
        /// therefore yields a different token, for example "12345:7:2.5".
        /// </summary>
        private UltraLazyContext Context()
        {
            Player local = Player.m_localPlayer;
            ZNetView view = local ? local.GetComponent<ZNetView>() : null;
            string guidetoken = currentGuide == null ? ""
                : RuntimeHelpers.GetHashCode(currentGuide).ToString() + ":" +
                  currentRevision.ToString() + ":" + currentSize.ToString("R",
                      System.Globalization.CultureInfo.InvariantCulture);
            return new UltraLazyContext
            {
                Session = currentSession,
                GuideToken = guidetoken,
                Alive = local && !local.IsDead() && !local.InIntro(),
                ExcavationOn = ExcavationMode.Enabled,
                CanalSelected = CanalMode.Selected,
                Focused = Application.isFocused,
                StopControlAvailable = allowed && Active,
                Authority = view != null && view.IsValid() && view.IsOwner(),
                Ready = ZNet.instance != null && ZNetScene.instance != null
            };
        }

        /// <summary>
        /// Stops the job, if any, and reports its submitted and verified counts, then clears the
        /// plan, job and snapshot. The current fields are kept so that later comparisons still use
        /// the newest Update values.
        /// </summary>
        public void Reset(string reason = "Ultra Lazy stopped; completed edits remain.")
        {
            if (job != null)
            {
                job.Stop(reason);
                Status = job.Reason + " Submitted=" + job.AcceptedCuts +
                    ", save-verified=" + job.VerifiedCuts + ".";
                log.LogInfo(Status);
            }
            else if (plan != null)
            {
                Status = "Ultra Lazy preparation cancelled; no terrain changed.";
                log.LogInfo(Status);
            }
            plan = null; source = null; job = null; session = "";
            confirmation.Cancel(); confirmationPrepared = false;
        }

        /// <summary>
        /// Without a job, this resets the whole preview. With a terminal job it returns, so the
        /// existing reason is not overwritten. Otherwise the job is stopped but kept, so its state
        /// still displays.
        /// </summary>
        public void Stop(string reason = "Stopped by user; completed terrain edits remain.")
        {
            confirmation.Cancel();
            if (job == null)
            {
                Reset();
                return;
            }
            if (job.State == UltraLazyState.Stopped || job.State == UltraLazyState.Faulted ||
                job.State == UltraLazyState.Completed) return;
            job.Stop(reason);
            Status = job.Reason;
            log.LogInfo("Stop: " + Status);
        }

        /// <summary>
        /// The current values are recorded even when no plan exists, so that Begin and
        /// ContinueExplicitly compare against fresh values.
        /// </summary>
        public void Update(RouteSurface guide, string identity,
            int draftRevision, double cutSize, bool controlAllowed)
        {
            currentGuide = guide; currentSession = identity;
            currentRevision = draftRevision; currentSize = cutSize;
            allowed = controlAllowed;
            if (plan == null) return;
            if (!allowed || identity != session || draftRevision != revision ||
                !ReferenceEquals(guide, source) || cutSize != size)
            { Stop("Control state, session, guide or cutter changed; start again explicitly."); return; }
            try
            {
                // Builds at most 16 units of plan work per call and returns. Confirmation is
                // requested on a later call, only after the build completes.
                if (!plan.Built) { plan.BuildStep(16); return; }
                if (job == null && !confirmationPrepared)
                {
                    confirmation.Request(plan, Context(), Time.realtimeSinceStartup);
                    confirmationPrepared = true;
                }
                if (job != null)
                {
                    UltraLazyState previous = job.State;
                    job.Tick(); Status = job.Reason;
                    // Logs only on a transition into Stopped, Paused, Faulted or Completed, not on
                    // every tick.
                    if (previous != job.State &&
                        (job.State == UltraLazyState.Stopped || job.State == UltraLazyState.Paused ||
                         job.State == UltraLazyState.Faulted || job.State == UltraLazyState.Completed))
                    {
                        log.LogInfo(job.State + ": " + Status + " submitted=" + job.AcceptedCuts +
                            " verified=" + job.VerifiedCuts);
                    }
                }
            }
            catch (Exception exception)
            {
                string failure = "Ultra Lazy failed: " + exception.GetBaseException().Message;
                Stop(failure);
                // Without a job, Stop resets with its own text, so the cause is shown and logged here.
                if (job == null) { Status = failure; log.LogWarning(failure); }
            }
        }

        /// <summary>
        /// Forces GUI.enabled on, so the Stop button stays clickable even inside disabled
        /// surrounding UI; the prior value is restored afterwards.
        /// </summary>
        public void DrawFixedStop()
        {
            if (plan == null)
            {
                return;
            }

            bool prior = GUI.enabled;
            GUI.enabled = true;
            if (job != null)
            {
                GUILayout.Label("Ultra Lazy " + job.State + ": section " +
                    job.CurrentSection + "/" + job.Sections + ", " +
                    job.VerifiedCuts + " saved cuts");
            }
            else
            {
                GUILayout.Label(plan.Built
                    ? "Ultra Lazy: confirmation pending."
                    : "Ultra Lazy: preparing " + plan.Scanned + "/" +
                      plan.TotalNodes + " guide samples");
            }
            if (CanalUi.Danger("Stop excavation"))
            {
                Stop("Stopped by user; completed terrain edits remain.");
            }
            GUI.enabled = prior;
        }
        /// <summary>
        /// The executor constructor throws when the plugin binding fails, before any job exists.
        /// Context is passed as a delegate, so each execution step reads a fresh snapshot.
        /// </summary>
        internal void StartConfirmed()
        {
            if (plan == null) throw new Exception("Plan unavailable.");
            UltraLazyNative executor = new UltraLazyNative(plan, Context);
            job = confirmation.Confirm(executor, Time.realtimeSinceStartup, 20000, 256);
            Status = "Ultra Lazy started: free, no drops; Stop leaves edits intact.";
            log.LogInfo(Status);
        }

        /// <summary>
        /// Shows the job status and a Continue button while a job exists, or the pre-start warnings
        /// and the Confirm button once the plan is built.
        /// </summary>
        public void DrawReview()
        {
            if (plan == null)
            {
                return;
            }

            CanalUi.Section(job == null ? "REVIEW EXCAVATION" : "WORK STATUS");
            GUILayout.Label(job == null && plan.Built ? "Ready to excavate. Review the planned area and confirm below." : Status);
            string hint = WorkHint(); if (hint.Length > 0) GUILayout.Label(hint);
            if (job != null)
            {
                GUILayout.Label("Guide sample scan: " + (job.Progress * 100d).ToString("F1") +
                    "%. This is not excavated-volume percentage.");
                GUILayout.Label("Submitted cuts: " + job.AcceptedCuts +
                    "; locally save-verified: " + job.VerifiedCuts +
                    "; samples needing surface review: " + job.ResidualNodes + ".");
                if (job.UnverifiedCut)
                {
                    GUILayout.Label("Last submitted cut is not save-verified. " +
                        "Preserve evidence; do not blindly retry.");
                }
                // While the job runs, the review skips the Back button; stopping then goes through
                // the fixed Stop control.
                if (job.State == UltraLazyState.Running || job.State == UltraLazyState.WaitingForTerrain)
                {
                    GUILayout.Label("Free operation: no stamina, durability or material drops. Stop or Escape ends this run; completed edits remain.");
                    return;
                }
                else if (job.CanContinue)
                {
                    GUILayout.Label("Move using hold-to-interact mode below. Stay outside the marked cut, within 32 m. Retry rechecks terrain, protections and ownership; it never clears objects or claims records.");
                    if (CanalUi.Primary("Continue / Retry (recheck next work)"))
                    {
                        ContinueExplicitly();
                    }
                }
                if (GUILayout.Button("Back to planner (ends this job)"))
                {
                    Reset("Ultra Lazy stopped; completed edits remain.");
                }
                return;
            }
            if (!plan.Built)
            {
                return;
            }

            CanalUi.Section("TERRAIN WILL CHANGE");
            GUILayout.Label("Route: " + plan.Length.ToString("F1") + " m long | " + plan.FootprintWidth.ToString("F1") + " m wide with banks | " + plan.SectionCount + " sections.");
            GUILayout.Label("Free terrain excavation: no stamina, durability or material drops. Manual mining stays unchanged.");
            GUILayout.Label("Stop keeps completed edits. No whole-route undo or automatic resume. Native Undo has limited per-cut history.");
            GUILayout.Label("Stops at protections, unloaded/foreign-owned terrain or obstacles. Stand within 32 m, outside the cut. Objects and ore are not cleared.");
            GUILayout.Label("Paced by save and mesh checks; at most one cut per 0.25 s. Multiplayer is unverified.");
            bool priorEnabled = GUI.enabled;
            // The Confirm button is enabled only while a confirmation is pending. A failed start
            // cancels it, and Update will not request another until Reset and Begin.
            GUI.enabled = priorEnabled && confirmation.Pending;
            if (CanalUi.Danger("Confirm Ultra Lazy excavation"))
            {
                try { StartConfirmed(); }
                catch (Exception exception)
                {
                    confirmation.Cancel();
                    Status = "Not started: " + exception.GetBaseException().Message +
                        ". Return to planner and request a fresh confirmation.";
                    log.LogWarning(Status);
                }
            }
            GUI.enabled = priorEnabled;
            if (GUILayout.Button("Cancel Ultra Lazy (no excavation)"))
            {
                Reset("Ultra Lazy stopped; completed edits remain.");
            }
        }
    }
    public sealed class UltraLazyTerrainUnavailableException : Exception
    {
        public UltraLazyTerrainUnavailableException(string message) : base(message) { }
    }
    /// <summary>
    /// Plain snapshot of control state. Copy is a shallow clone, which is complete here because
    /// every field is a string or a bool.
    /// </summary>
    public sealed class UltraLazyContext
    {
        public string Session = "";
        public string GuideToken = "";
        public bool Alive;
        public bool ExcavationOn;
        public bool CanalSelected;
        public bool Focused;
        public bool StopControlAvailable;
        public bool Authority;
        public bool Ready;

        public UltraLazyContext Copy()
        {
            return (UltraLazyContext)MemberwiseClone();
        }
        /// <summary>
        /// Returns the first failing check in a fixed order, or "" when all pass. An empty session
        /// or guide token always rejects, even when the expected snapshot is also empty.
        /// </summary>
        public string Rejection(UltraLazyContext expected)
        {
            if (Session.Length == 0 || Session != expected.Session)
                return "Player/world session changed.";
            if (GuideToken.Length == 0 || GuideToken != expected.GuideToken)
                return "Guide changed, edited or deleted.";
            if (!Alive) return "Player is dead or unavailable.";
            if (!ExcavationOn || !CanalSelected)
                return "Canal excavation is no longer enabled.";
            if (!Focused || !StopControlAvailable)
                return "Focus or the Stop control is unavailable.";
            if (!Authority) return "Terrain authority is not verified.";
            if (!Ready) return "Terrain is loading or synchronizing; explicit retry required.";
            return "";
        }
    }
}
