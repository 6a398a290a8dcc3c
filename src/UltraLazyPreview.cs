/*
 * Drives one Ultra Lazy run from the UI. Begin builds a plan and records the guide, session,
 * revision and size it started with. Each Update receives the live values and stops the run if any
 * differ or control is not allowed. Otherwise it scans 16 guide samples per call, requests one
 * confirmation once the scan is complete, and afterwards ticks the job. StartConfirmed turns the
 * pending confirmation into a job through UltraLazyNative, and ContinueExplicitly resumes a halted
 * job only under the same change checks. A static config entry holds the maximum auto-cut radius.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace TunnelheimBuildingFix
{
    /// <summary>
    /// plan, source, session, revision and size are fixed by Begin, while the current fields are
    /// overwritten on every Update; the run stays valid only while the two sets agree.
    /// </summary>
    internal sealed class UltraLazyPreview
    {
        private UltraLazyPlan plan;
        private RouteSurface source;
        private RouteSurface currentGuide;
        private UltraLazyJob job;
        private int revision;
        private int currentRevision;
        private double size;
        private double currentSize;
        private bool allowed;
        private bool confirmationPrepared;
        private readonly UltraLazyConfirmation confirmation =
            new UltraLazyConfirmation();
        private string session = "";
        private string currentSession = "";

        private readonly ManualLogSource log =
            Logger.CreateLogSource("Ultra Lazy");

        /// <summary>
        /// Null until Install binds it; until then CutSize falls back to UltraLazyGeometry.Default.
        /// </summary>
        private static ConfigEntry<double> autoRadius;

        internal static double CutSize
        {
            get
            {
                return autoRadius == null
                    ? UltraLazyGeometry.Default
                    : autoRadius.Value;
            }
        }

        internal static void Install(BaseUnityPlugin plugin)
        {
            autoRadius = plugin.Config.Bind(
                "Ultra Lazy",
                "MaxAutoCutRadius",
                UltraLazyGeometry.Default,
                new ConfigDescription(
                    "Ultra Lazy only. Maximum radius in metres; exact target/envelope clips it. Manual Canal cut size is unchanged.",
                    new AcceptableValueRange<double>(UltraLazyGeometry.Minimum, UltraLazyGeometry.Maximum)));
        }

        internal static void DrawSettings()
        {
            UnityEngine.GUILayout.Label(
                "Ultra Lazy maximum auto-cut radius: " +
                CutSize.ToString("F2") +
                " m (manual cutter unchanged)");

            // The slider value is rounded to the nearest 0.25 m: 1.13 becomes Math.Round(4.52) / 4
            // = 1.25.
            autoRadius.Value = Math.Round(
                CanalUi.Slider(
                    (float)CutSize,
                    (float)UltraLazyGeometry.Minimum,
                    (float)UltraLazyGeometry.Maximum) * 4.0) / 4.0;
        }

        public string Status { get; private set; } = "";
        public bool Active { get { return plan != null; } }
        public bool Paused
        {
            get
            {
                return job != null &&
                    job.State == UltraLazyState.Paused;
            }
        }

        // Purely presentational marker. It never grants an action; authority,
        // terrain, duplicate/source revalidation and ownership stay in the job.
        public bool TryWorkMarker(out UnityEngine.Vector3 at)
        {
            // Returns false unless the job exists, reports a next work point, and is paused,
            // running or waiting for terrain or scenery. The marker sits 0.4 above the reported
            // work height.
            at = UnityEngine.Vector3.zero;

            if (job == null ||
                !job.NextWorkPoint.HasValue ||
                (job.State != UltraLazyState.Paused &&
                 job.State != UltraLazyState.Running &&
                 job.State != UltraLazyState.WaitingForTerrain &&
                 job.State != UltraLazyState.WaitingForScenery))
            {
                return false;
            }

            var p = job.NextWorkPoint.Value;

            at = new UnityEngine.Vector3(
                (float)p.X,
                (float)job.NextWorkHeight + 0.4f,
                (float)p.Z);

            return true;
        }

        /// <summary>
        /// Describes the marker relative to the horizontal facing of the main camera, or of the
        /// player when there is no main camera. Within 25 degrees it is ahead and beyond 155 it is
        /// behind; otherwise the sign of the angle about the up axis chooses right or left.
        /// </summary>
        private string WorkHint()
        {
            UnityEngine.Vector3 at;

            if (!TryWorkMarker(out at))
                return "";

            var local = Player.m_localPlayer;

            if (local == null)
                return "";

            UnityEngine.Vector3 to = at - local.transform.position;
            // Vertical offset is dropped, so the reported distance and angle are horizontal.
            to.y = 0;

            UnityEngine.Camera cam = UnityEngine.Camera.main;

            UnityEngine.Vector3 f =
                cam != null
                ? cam.transform.forward
                : local.transform.forward;

            f.y = 0;
            f.Normalize();

            float angle = UnityEngine.Vector3.SignedAngle(
                f,
                to,
                UnityEngine.Vector3.up);

            string side =
                UnityEngine.Mathf.Abs(angle) < 25
                ? "ahead"
                : UnityEngine.Mathf.Abs(angle) > 155
                ? "behind you"
                : angle > 0 ? "to your right" : "to your left";

            return "MAGENTA WORK MARKER: section " +
                job.CurrentSection + "/" + job.Sections + ", " +
                to.magnitude.ToString("F1") + " m " + side +
                " (X " + at.x.ToString("F1") +
                ", Z " + at.z.ToString("F1") +
                "). Marker is the cut location, NOT a safe standing spot.";
        }

        internal bool ContinueExplicitly()
        {
            // Explicit only; never timeout/focus/frame driven and never manual-mining.
            if (job == null)
                return false;

            // Same change test as Update, using the values Update last recorded; any mismatch
            // stops the job instead of continuing it.
            if (!allowed ||
                currentSession != session ||
                currentRevision != revision ||
                !ReferenceEquals(currentGuide, source) ||
                currentSize != size)
            {
                job.Stop("Guide, session or control changed; continuation cancelled.");
                Status = job.Reason;
                return false;
            }

            string detail;
            bool ok = job.Continue(out detail);
            // On success the status shows the job's reason, and on failure the detail that
            // Continue returned.
            Status = ok ? job.Reason : detail;

            log.LogInfo("Continue: " + Status);
            return ok;
        }

        public void Begin(
            RouteSurface guide,
            string identity,
            int draftRevision,
            double cutSize)
        {
            // Resetting first stops any earlier job and clears the confirmation. If the plan
            // constructor then throws on an invalid guide, plan stays null and the preview is
            // inactive.
            Reset();

            plan = new UltraLazyPlan(guide, cutSize);
            source = guide;
            session = identity;
            revision = draftRevision;
            size = cutSize;

            // Current values are seeded equal to the started ones, so the next Update sees no
            // spurious change.
            currentGuide = guide;
            currentSession = identity;
            currentRevision = draftRevision;
            currentSize = cutSize;

            Status =
                "Preparing a non-destructive queue preview. Confirm separately before excavation.";

            log.LogInfo(Status);
        }

        /// <summary>
        /// Builds a fresh snapshot from live game state. GuideToken joins the guide object's
        /// identity hash, the revision and the size (round-trip format, invariant culture), so a
        /// different guide instance, revision or size normally gives a different token. Ready only
        /// checks that ZNet and ZNetScene instances exist.
        /// </summary>
        private UltraLazyContext Context()
        {
            var p = Player.m_localPlayer;

            var z = p != null
                ? p.GetComponent<ZNetView>()
                : null;

            return new UltraLazyContext
            {
                Session = currentSession,

                GuideToken = currentGuide == null
                    ? ""
                    : RuntimeHelpers.GetHashCode(currentGuide) + ":" +
                      currentRevision + ":" +
                      currentSize.ToString(
                        "R",
                        CultureInfo.InvariantCulture),

                Alive = p != null &&
                    !p.IsDead() &&
                    !p.InIntro(),

                ExcavationOn = ExcavationMode.Enabled,

                CanalSelected = CanalMode.Selected,
                Focused = UnityEngine.Application.isFocused,

                StopControlAvailable = allowed && Active,

                Authority = z != null &&
                    z.IsValid() &&
                    z.IsOwner(),

                Ready = ZNet.instance != null &&
                    ZNetScene.instance != null
            };
        }

        /// <summary>
        /// With a job, stops it with the reason and reports submitted and verified counts; with
        /// only a plan, reports a cancelled preparation. The current fields and allowed are left
        /// for Update to refresh.
        /// </summary>
        public void Reset(
            string reason = "Ultra Lazy stopped; completed edits remain.")
        {
            if (job != null)
            {
                job.Stop(reason);

                Status = job.Reason +
                    " Submitted=" + job.AcceptedCuts +
                    ", save-verified=" + job.VerifiedCuts + ".";

                log.LogInfo(Status);
            }
            else if (plan != null)
            {
                Status =
                    "Ultra Lazy preparation cancelled; no terrain changed.";

                log.LogInfo(Status);
            }

            plan = null;
            source = null;
            job = null;
            session = "";
            confirmation.Cancel();
            confirmationPrepared = false;
        }
        /// <summary>
        /// Always cancels the confirmation. With no job the preview is fully reset using Reset's
        /// default text, not this reason. A stopped, faulted or completed job is left as it is, so
        /// its final reason stays visible.
        /// </summary>
        public void Stop(
            string reason = "Stopped by user; completed terrain edits remain.")
        {
            confirmation.Cancel();

            if (job == null)
            {
                Reset();
                return;
            }

            if (job.State == UltraLazyState.Stopped ||
                job.State == UltraLazyState.Faulted ||
                job.State == UltraLazyState.Completed)
            {
                return;
            }

            job.Stop(reason);
            Status = job.Reason;
            log.LogInfo("Stop: " + Status);
        }
        public void Update(
            RouteSurface guide,
            string identity,
            int draftRevision,
            double cutSize,
            bool controlAllowed)
        {
            // Recorded before the plan check, so ContinueExplicitly and Context see live values
            // even while idle.
            currentGuide = guide;
            currentSession = identity;
            currentRevision = draftRevision;
            currentSize = cutSize;
            allowed = controlAllowed;

            if (plan == null)
                return;

            if (!allowed ||
                identity != session ||
                draftRevision != revision ||
                !ReferenceEquals(guide, source) ||
                cutSize != size)
            {
                Stop(
                    "Control state, session, guide or cutter changed; start again explicitly.");
                return;
            }

            try
            {
                // Returns after each scan step, so the confirmation is requested on a later call
                // than the one that finishes the scan.
                if (!plan.Built)
                {
                    plan.BuildStep(16);
                    return;
                }

                // Requested once per plan. The snapshot taken here is what the context built in
                // StartConfirmed must match, and its 60-second window starts now.
                if (job == null && !confirmationPrepared)
                {
                    confirmation.Request(
                        plan,
                        Context(),
                        UnityEngine.Time.realtimeSinceStartup);

                    confirmationPrepared = true;
                }

                if (job != null)
                {
                    UltraLazyState oldState = job.State;

                    job.Tick();
                    Status = job.Reason;

                    // Logs only transitions into the stopped, paused, faulted or completed states,
                    // not every tick.
                    if (oldState != job.State)
                    {
                        if (job.State == UltraLazyState.Stopped ||
                            job.State == UltraLazyState.Paused ||
                            job.State == UltraLazyState.Faulted ||
                            job.State == UltraLazyState.Completed)
                        {
                            log.LogInfo(
                                job.State + ": " + Status +
                                " submitted=" + job.AcceptedCuts +
                                " verified=" + job.VerifiedCuts);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception from the scan, the request or the tick stops the run with the base
                // exception's message.
                string failure =
                    "Ultra Lazy failed: " +
                    exception.GetBaseException().Message;

                Stop(failure);

                // Without a job, Stop resets with its own text, so the cause is shown and logged
                // here.
                if (job == null)
                {
                    Status = failure;
                    log.LogWarning(failure);
                }
            }
        }

        public void DrawFixedStop()
        {
            if (plan == null)
                return;

            // Forces the GUI on so this Stop button works inside a disabled block; the previous
            // flag is restored at the end.
            bool enabled = UnityEngine.GUI.enabled;
            UnityEngine.GUI.enabled = true;

            if (job != null)
            {
                UnityEngine.GUILayout.Label(
                    "Ultra Lazy " + job.State +
                    ": section " + job.CurrentSection +
                    "/" + job.Sections +
                    ", " + job.VerifiedCuts +
                    " saved cuts; " + job.VerifiedScenery +
                    " scenery cleared");
            }
            else
            {
                UnityEngine.GUILayout.Label(
                    plan.Built
                    ? "Ultra Lazy: confirmation pending."
                    : "Ultra Lazy: preparing " +
                        plan.Scanned + "/" +
                        plan.TotalNodes + " guide samples");
            }

            if (CanalUi.Danger("Stop excavation"))
                Stop();

            UnityEngine.GUI.enabled = enabled;
        }

        // Intentionally has no accessible overload accepting UI strings.
        internal void StartConfirmed()
        {
            if (plan == null)
                throw new Exception("Plan unavailable.");

            // Context is passed as a method group, so the executor can build a new live snapshot
            // whenever it asks.
            var native = new UltraLazyNative(
                plan,
                Context);

            // Throws if the window lapsed, the budgets, policy or fresh context fail, or nothing
            // is pending; job is assigned only on success.
            job = confirmation.Confirm(
                native,
                UnityEngine.Time.realtimeSinceStartup);

            Status =
                "Ultra Lazy started: free, no drops; Stop leaves edits intact.";

            log.LogInfo(Status);
        }

        public void DrawReview()
        {
            if (plan == null)
                return;

            CanalUi.Section(job == null
                ? "REVIEW EXCAVATION"
                : "WORK STATUS");

            UnityEngine.GUILayout.Label(
                job == null && plan.Built
                    ? "Ready to excavate. Review the planned area and confirm below."
                    : Status);

            string nearby = WorkHint();

            if (nearby.Length > 0)
                UnityEngine.GUILayout.Label(nearby);

            if (job != null)
            {
                UnityEngine.GUILayout.Label(
                    "Guide sample scan: " +
                    (job.Progress * 100).ToString("F1") +
                    "%. This is not excavated-volume percentage.");

                UnityEngine.GUILayout.Label(
                    "Submitted cuts: " + job.AcceptedCuts +
                    "; locally save-verified: " + job.VerifiedCuts +
                    "; samples needing surface review: " +
                    job.ResidualNodes + ".");

                if (job.UnverifiedScenery)
                    UnityEngine.GUILayout.Label(
                        "Last scenery removal is unconfirmed; preserve evidence. No retry.");

                if (job.UnverifiedCut)
                    UnityEngine.GUILayout.Label(
                        "Last submitted cut is not save-verified. Preserve evidence; do not blindly retry.");

                // While the job is actively working, this branch returns before the
                // back-to-planner button is drawn; Stop stays available in DrawFixedStop.
                if (job.State == UltraLazyState.Running ||
                    job.State == UltraLazyState.WaitingForTerrain ||
                    job.State == UltraLazyState.WaitingForScenery)
                {
                    UnityEngine.GUILayout.Label(
                        "Free operation: no stamina, durability or material drops. Stop or Escape ends this run; completed edits remain.");
                    return;
                }
                else if (job.CanContinue)
                {
                    UnityEngine.GUILayout.Label(
                        "Move using the optional menu-interaction toggle below. Stay outside the marked cut, within 32 m. Retry rechecks terrain, protections and ownership; it never claims records or clears protected objects.");

                    if (CanalUi.Primary(
                        "Continue / Retry (recheck next work)"))
                        ContinueExplicitly();
                }

                // Reset stops the job and drops the plan, returning the user to planning.
                if (CanalUi.Button(
                    "Back to planner (ends this job)"))
                    Reset();

                return;
            }

            // Nothing more is drawn until every guide sample has been scanned.
            if (!plan.Built)
                return;

            CanalUi.Section("TERRAIN WILL CHANGE");

            UnityEngine.GUILayout.Label(
                "Auto-cut maximum radius: " +
                plan.Size.ToString("F2") +
                " m; banks may require smaller cuts.");

            UnityEngine.GUILayout.Label(
                "Route: " + plan.Length.ToString("F1") +
                " m long | " +
                plan.FootprintWidth.ToString("F1") +
                " m wide with banks | " +
                plan.SectionCount + " sections.");

            UnityEngine.GUILayout.Label(
                "Free terrain excavation: no stamina, durability or material drops. Manual mining stays unchanged.");

            UnityEngine.GUILayout.Label(
                "Stop keeps completed edits. No whole-route undo or automatic resume. Native Undo has limited per-cut history.");

            UnityEngine.GUILayout.Label(
                "Stops at protections, unloaded/foreign-owned terrain or obstacles. Stand within 32 m, outside the cut. Eligible whole trees (including planted), branches and ordinary rocks wholly inside the guide and intersecting the active cut, are removed without drops. Buildings, ships, wards, ore and unknown objects remain protected.");

            UnityEngine.GUILayout.Label(
                "Paced by save and mesh checks; at most one cut per 0.25 s. Multiplayer is unverified.");

            bool enabled = UnityEngine.GUI.enabled;
            // The confirm button is enabled only while a confirmation is pending.
            UnityEngine.GUI.enabled = enabled && confirmation.Pending;

            if (CanalUi.Danger(
                "Confirm Ultra Lazy excavation"))
            {
                try
                {
                    StartConfirmed();
                }
                catch (Exception exception)
                {
                    // Also clears the slot when the plan was missing. confirmationPrepared stays
                    // true, so Update will not request a new confirmation for this plan.
                    confirmation.Cancel();

                    Status =
                        "Not started: " +
                        exception.GetBaseException().Message +
                        ". Return to planner and request a fresh confirmation.";

                    log.LogWarning(Status);
                }
            }

            UnityEngine.GUI.enabled = enabled;

            if (CanalUi.Button(
                "Cancel Ultra Lazy (no excavation)"))
                Reset();
        }
    }
}
