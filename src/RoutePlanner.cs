/*
 * Runs an in-game canal route planner as a single MonoBehaviour. Harmony patches read static flags
 * to suppress the local player's input, camera and attacks while the panel holds the cursor.
 * Update drives per-frame state: the capture latch, continuous point placement, the session
 * identity check, Ultra Lazy progress and throttled redraws. OnGUI draws the IMGUI panel, whose
 * edits change a RouteDraft. A Survey coroutine samples terrain into a RouteSurface preview, and
 * Confirm accepts it only when its revision matches the draft, then saves it through
 * RouteGuideStore. Install must run first because it binds the key config that Update reads and
 * creates the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TunnelheimBuildingFix;

internal sealed class RoutePlanner : MonoBehaviour
{
    /// <summary>
    /// Set by Install and cleared in OnDestroy only when it is this component; static members check
    /// it for null before use.
    /// </summary>
    private static RoutePlanner instance;
    /// <summary>
    /// Panel open flag: OpenInternal sets it, Close clears it, and it gates Visible, Blocking and
    /// the Escape handling in Update.
    /// </summary>
    private static bool open;
    /// <summary>
    /// True only when opened through the chat command (OpenInternal(true)); it lets the panel stay
    /// visible and drawn while excavation is off, which Update otherwise treats as a reason to
    /// close.
    /// </summary>
    private static bool commandPlanning;
    /// <summary>
    /// Generation counter for chat-opened requests: RequestFromChat stamps each request with a new
    /// value and Close increments it, so a pending OpenAfterChat holding an older value gives up.
    /// </summary>
    private static int commandRequest;
    /// <summary>
    /// Last frame number for which Blocking stays true regardless of other state; set to frameCount
    /// + 2 after closing, mode switches and placement changes so the click or key that caused them
    /// is not passed to the player. -1 means no grace period.
    /// </summary>
    private static int blockUntil = -1;
    private static readonly PlannerCaptureState capture = new();
    private static ConfigEntry<KeyCode> interactKey;
    /// <summary>
    /// Copy of the configured key from the previous Update, used to detect a live config change and
    /// reset capture.
    /// </summary>
    private static KeyCode lastInteractKey;
    private readonly GuideContinuationConfirmation continuationConfirmation = new();
    private readonly GuideDeleteConfirmation deleteConfirmation = new();
    private readonly PlannerPlacementState placement = new();
    /// <summary>
    /// Text shown in the placement banner: either the next point number or the reason the current
    /// aim is rejected.
    /// </summary>
    private string placementHint = "";
    private bool placementTargetValid;
    private Vector3 placementTarget;
    private readonly UltraLazyPreview ultra = new();
    private RouteDraft draft = new();
    /// <summary>
    /// Surveyed surface for the current draft, or null when the draft has changed since the last
    /// survey; Confirm is enabled only when its Revision equals the draft's.
    /// </summary>
    private RouteSurface preview;
    /// <summary>
    /// True while Survey runs; most buttons and terrain clicks are disabled until it clears.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Pending edit mode for the next terrain click: 0 adds, 1 moves the selected point, 2 inserts
    /// after it. The click handler resets it to 0.
    /// </summary>
    private int action;
    /// <summary>
    /// Index into draft.Points, or -1 for no selection.
    /// </summary>
    private int selectedPoint = -1;
    private string status = "Place a centerline; dimensions are not a tested Drakkar minimum.";
    private float progress;
    private Vector2 scroll;
    private Vector2 panelScroll;
    /// <summary>
    /// "worldUID-playerID" string of the session the draft belongs to; a change discards the draft
    /// (see EnsureIdentity).
    /// </summary>
    private string identity = "";
    private Rect panel = new(20, 70, 460, 650);
    /// <summary>
    /// IMGUI hot control id taken by the panel while it captured the cursor, remembered so it can
    /// be released if capture ends mid-drag.
    /// </summary>
    private int ownedHotControl;
    private Material material;
    private readonly List<LineRenderer> lines = new();
    /// <summary>
    /// realtimeSinceStartup value before which DrawPreview is skipped; setting it to 0 forces a
    /// redraw on the next Update.
    /// </summary>
    private float nextDraw;
    private static bool Placing => instance != null && instance.placement.Active;
    internal static RouteSurface Guide => instance?.draft.Confirmed;
    /// <summary>
    /// True when any other game UI has input, including a focused chat.
    /// </summary>
    private static bool OtherUi => Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus());
    /// <summary>
    /// Main input block read by the TakeInput and SetControls patches: true while capture blocks or
    /// wants the cursor, in modal mode whenever the open panel is usable and not placing, and
    /// through the blockUntil grace frames.
    /// </summary>
    internal static bool Blocking => capture.Blocking || WantsCapture
        || (!Placing && Modal && open && CanalMode.Selected && ExcavationMode.Enabled && Player.m_localPlayer != null)
        || Time.frameCount <= blockUntil;
    /// <summary>
    /// Wider than Blocking: whenever the panel is open for canal planning, attacks are stopped even
    /// when walking is allowed, so walk/look mode and point placement never swing a tool.
    /// </summary>
    internal static bool AttackBlocking => Blocking || (open && CanalMode.Selected && (ExcavationMode.Enabled || commandPlanning) && Player.m_localPlayer != null);
    /// <summary>
    /// The panel wants the cursor when visible and focused outside placement, and either the mode
    /// is modal, capture is already on, or the interaction key went down this frame.
    /// </summary>
    private static bool WantsCapture => !Placing && Visible && Application.isFocused && (Modal || capture.Capturing || Input.GetKeyDown(interactKey.Value));
    /// <summary>
    /// Modal unless the key is one of RightControl, LeftAlt or RightAlt; for example the default
    /// KeyCode.None gives modal editing, while RightAlt gives the walk/menu toggle.
    /// </summary>
    private static bool Modal => interactKey == null || (interactKey.Value != KeyCode.RightControl && interactKey.Value != KeyCode.LeftAlt && interactKey.Value != KeyCode.RightAlt);
    /// <summary>
    /// Visible means open, canal shape selected, excavation or chat planning active, a living local
    /// player past the intro, and no other UI showing.
    /// </summary>
    private static bool Visible => open && CanalMode.Selected && (ExcavationMode.Enabled || commandPlanning) && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.InIntro() && !OtherUi;

    /// <summary>
    /// Binds the interaction-key config, patches the camera and player methods, then attaches the
    /// planner to the plugin's GameObject; the config must be bound before the component exists
    /// because Update dereferences it.
    /// </summary>
    internal static void Install(BaseUnityPlugin plugin, Harmony h)
    {
        UltraLazyPreview.Install(plugin);
        interactKey = plugin.Config.Bind("Canal", "MenuInteractKey", KeyCode.None, new ConfigDescription("None keeps modal editing. Optional RightAlt/RightControl/LeftAlt enables walking with panel visible; press once for menu interaction, press again for walking. The interaction latch resets on close, focus loss, other UI and session changes; excavation is separate. Check your own bindings/keyboard layout. RightAlt may act as AltGr."));
        lastInteractKey = interactKey.Value;
        // Postfix after the game's own mouse-capture logic, so the planner's unlocked, visible
        // cursor wins each frame. The two camera lookups throw with a message if the method is not
        // found.
        h.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture") ?? throw new Exception("Missing mouse capture contract"), postfix: new HarmonyMethod(typeof(RoutePlanner), nameof(CursorAfter)));
        // Prefix returning false skips the game's camera update, so mouse movement does not turn
        // the view while the cursor edits the panel.
        h.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera") ?? throw new Exception("Missing camera contract"), prefix: new HarmonyMethod(typeof(RoutePlanner), nameof(CameraBefore)));
        h.Patch(AccessTools.Method(typeof(Player), "TakeInput"), postfix: new HarmonyMethod(typeof(RoutePlanner), nameof(InputAfter)));
        h.Patch(AccessTools.Method(typeof(Player), "SetControls"), prefix: new HarmonyMethod(typeof(RoutePlanner), nameof(ControlsBefore)));
        h.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack)), prefix: new HarmonyMethod(typeof(RoutePlanner), nameof(AttackBefore)));
        // Reset after creating the instance so the panel always starts closed.
        instance = plugin.gameObject.AddComponent<RoutePlanner>();
        open = false;
        PlannerChatCommand.Install(plugin, h);
    }
    internal static void Open() { OpenInternal(false); }
    /// <summary>
    /// allowOff records whether the panel may stay open with excavation off. Identity is checked
    /// first, so a session change discards the old draft before opening; capture is then suspended
    /// and ticked once with visible true so the capture state is correct on this frame.
    /// </summary>
    private static void OpenInternal(bool allowOff)
    {
        if (instance == null) return;
        commandPlanning = allowOff; instance.EnsureIdentity(); instance.placement.End(); capture.Suspend();
        open = true; capture.Tick(true, Application.isFocused, OtherUi, Modal, !Modal && Input.GetKey(interactKey.Value), Input.GetMouseButton(0) || Input.GetMouseButton(1));
        instance.status = "Add starts repeated point placement; right-click/Escape returns here. Use Move/Insert to edit. Planning never digs.";
    }
    /// <summary>
    /// Incrementing commandRequest cancels pending chat opens. Ultra Lazy, placement and both
    /// confirmations are stopped, and the two-frame input block is applied only when the panel was
    /// actually open.
    /// </summary>
    internal static void Close()
    {
        commandRequest++; commandPlanning = false;
        instance?.ultra.Reset("Ultra Lazy stopped; completed edits remain.");
        instance?.placement.End(); capture.Suspend(); instance?.deleteConfirmation.Cancel(); instance?.continuationConfirmation.Cancel(); if (open) blockUntil = Time.frameCount + 2; open = false;
    }
    /// <summary>
    /// Runs after the game locks the cursor; while the panel captures, it unlocks and shows it
    /// again.
    /// </summary>
    private static void CursorAfter()
    {
        if (!Visible || !capture.Capturing || !Application.isFocused) return;
        ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
    }
    /// <summary>
    /// Returning false from a Harmony prefix skips UpdateCamera, both while capturing and on the
    /// frame capture is about to begin.
    /// </summary>
    private static bool CameraBefore() => !capture.Capturing && !WantsCapture;
    /// <summary>
    /// Forces TakeInput to report no input for the local player while Blocking, leaving other
    /// players untouched.
    /// </summary>
    private static void InputAfter(Player __instance, ref bool __result) { if (__instance == Player.m_localPlayer && Blocking) __result = false; }
    /// <summary>
    /// Returning false skips StartAttack and reports that no attack started; other characters are
    /// never affected.
    /// </summary>
    private static bool AttackBefore(Character __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer || !AttackBlocking) return true;
        __result = false; return false;
    }
    /// <summary>
    /// Two levels: attack flags are cleared whenever AttackBlocking holds, while movement and every
    /// other control is cleared only under the stricter Blocking.
    /// </summary>
    private static void ControlsBefore(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (__instance != Player.m_localPlayer) return;
        if (AttackBlocking) attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        if (!Blocking) return;
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
    /// <summary>
    /// Validates the session, focus and busy state, then defers the actual opening to a coroutine
    /// by one frame. The returned string is a message for the chat caller; the request number lets
    /// a later Close or request invalidate this one.
    /// </summary>
    internal static string RequestFromChat(Chat chat)
    {
        if (instance == null || !CanalMode.Available) return "Companion Canal planner is disabled or unavailable.";
        var player = Player.m_localPlayer; if (player == null || player.IsDead() || player.InIntro() || ZNet.instance == null) return "Enter a living player session before opening the planner.";
        if (!Application.isFocused || Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible()) return "Close other menus and focus the game before opening the planner.";
        if (instance.busy) return "Wait for or cancel the current terrain survey first.";
        int request = ++commandRequest; instance.StartCoroutine(instance.OpenAfterChat(chat, player, instance.Identity(), request));
        return "Opening local planner. Excavation state is unchanged.";
    }
    /// <summary>
    /// After waiting one frame, every condition is checked again, because the player, focus,
    /// session or menus may have changed in the meantime.
    /// </summary>
    private IEnumerator OpenAfterChat(Chat chat, Player player, string id, int request)
    {
        yield return null;
        if (request != commandRequest || !Application.isFocused || Player.m_localPlayer != player || player == null || player.IsDead() || id != Identity() || !CanalMode.Available) yield break;
        if (Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible()) yield break;
        // Reads Terminal's private m_input field by reflection and deactivates that object so the
        // chat input does not keep keyboard focus over the panel.
        if (chat != null && AccessTools.Field(typeof(Terminal), "m_input").GetValue(chat) is Component field && field != null) field.gameObject.SetActive(false);
        CanalMode.Choose(2);
        OpenInternal(true);
        status = "Planner opened through /thcompanion. Excavation remains " + (ExcavationMode.Enabled ? "ON" : "OFF") + "; no job was started or resumed.";
    }
    /// <summary>
    /// Combines the world UID, read by reflection through ZNet.GetWorldUID, with the player id; for
    /// example UID 42 and player 7 give "42-7". It returns an empty string without a player or
    /// network.
    /// </summary>
    private string Identity()
    {
        if (Player.m_localPlayer == null || ZNet.instance == null) return "";
        return Convert.ToInt64((AccessTools.Method(typeof(ZNet), "GetWorldUID") ?? throw new Exception("World identity unavailable.")).Invoke(ZNet.instance, null)) + "-" + Player.m_localPlayer.GetPlayerID();
    }
    /// <summary>
    /// On any identity change, stops every coroutine (surveys and pending chat opens), drops busy,
    /// preview and the draft, adopts the new identity and closes the panel.
    /// </summary>
    private void EnsureIdentity()
    {
        string next = Identity(); if (next == identity) return;
        StopAllCoroutines(); busy = false; preview = null; draft = new RouteDraft(); selectedPoint = -1; identity = next; Close();
    }
    private string GuideRoot => Path.Combine(Paths.ConfigPath, "TunnelheimCompanionGuides");
    private void Save()
    {
        if (draft.Confirmed == null) throw new Exception("No confirmed world-bound guide.");
        RouteGuideStore.Save(GuideRoot, identity, draft.Confirmed);
    }
    /// <summary>
    /// Validates the stored guide, then rejects it when its sea level differs from the current
    /// water level by more than 0.01; for example 30.00 against 30.02 throws. Loading never touches
    /// terrain.
    /// </summary>
    private void Load()
    {
        RouteSurface loaded = RouteGuideStore.Load(GuideRoot, identity); loaded.Validate(); if (Math.Abs(loaded.Sea - ZoneSystem.instance.m_waterLevel) > .01) throw new Exception("Guide sea level differs; replan.");
        draft.Load(loaded); preview = loaded; selectedPoint = -1; status = "Loaded confirmed local guide; no terrain changes.";
    }
    /// <summary>
    /// Records the identity, revision and confirmed guide at request time so ConfirmContinuation
    /// can verify that nothing changed while the prompt was showing.
    /// </summary>
    private void RequestContinuation()
    {
        EnsureIdentity();
        if (busy || ultra.Active || draft.IsContinuationDraft) throw new InvalidOperationException("Finish/cancel the current operation or continuation draft first.");
        continuationConfirmation.Begin(identity, draft.Revision, draft.Confirmed);
    }
    private void ConfirmContinuation()
    {
        EnsureIdentity();
        if (!continuationConfirmation.Matches(identity, draft.Revision, draft.Confirmed)) throw new InvalidOperationException("Guide or session changed; request continuation again.");
        // Selection lands on index 1, the second locked join point, and any pending Move/Insert
        // mode is cleared.
        draft.BeginContinuation(); preview = null; selectedPoint = 1; action = 0; continuationConfirmation.Cancel();
        status = "New continuation draft: first two points lock the 2.5 m aligned join. Add the next endpoint, preview and confirm. Prior saved guide is retained until confirmation.";
    }
    /// <summary>
    /// Continuation is cancelled before anything can throw, so both prompts never stay pending
    /// together.
    /// </summary>
    private void DeleteSavedPlan()
    {
        continuationConfirmation.Cancel();
        EnsureIdentity(); if (!deleteConfirmation.Matches(identity, draft.Revision)) throw new Exception("Plan or world changed; request deletion again.");
        // Stops a running survey before the files and draft are removed, so the survey cannot
        // write a preview for the deleted plan.
        StopAllCoroutines(); busy = false;
        GuideDeleteResult cleanup = RouteGuideStore.Delete(GuideRoot, identity, draft); preview = null; selectedPoint = -1; action = 0; progress = 0; deleteConfirmation.Cancel();
        // Hides every pooled line at once and forces a redraw, so the old guide disappears
        // immediately.
        foreach (LineRenderer line in lines) line.enabled = false; nextDraw = 0;
        status = "Plan deleted. Excavated terrain unchanged. Plot a new route or choose Round/Square.";
        if (cleanup.Warning.Length > 0) status += " " + cleanup.Warning;
    }
    /// <summary>
    /// Placement starts only from an interactive panel with no survey, job or confirmation pending.
    /// Capture is suspended so the player can walk and look, and the two-frame block keeps the Add
    /// click from reaching the player.
    /// </summary>
    private void BeginPlacement()
    {
        if (!Visible || !Application.isFocused || !capture.Capturing || busy || ultra.Active || deleteConfirmation.IsPending || continuationConfirmation.Pending) return;
        if (PlannerPlacementState.AtLimit(draft.Points)) { status = "Guide limit reached. Finish this guide or plan a continuation."; return; }
        action = 0; placement.Begin(); capture.Suspend(); blockUntil = Time.frameCount + 2; placementTargetValid = false; placementHint = "Release the Add click, then aim at terrain within 32 m.";
        status = "Continuous placement: no terrain edits; right-click or Escape returns to planner.";
    }
    private void EndPlacement(string message)
    {
        placement.End(); placementTargetValid = false; capture.Suspend(); blockUntil = Time.frameCount + 2; status = message;
    }
    /// <summary>
    /// Casts a 60 m ray from the screen centre against the terrain and static_solid layers, takes
    /// the nearest hit that CanalMode accepts as terrain, and requires it within 32 m of the
    /// player. RejectNext returns an empty string when the point is allowed, and any exception
    /// becomes the reason.
    /// </summary>
    private bool FindPlacementTarget(out Vector3 point, out string reason)
    {
        point = Vector3.zero; reason = "Aim at visible terrain within 32 m."; try
        {
            Camera camera = Camera.main; Player player = Player.m_localPlayer; if (camera == null || player == null) return false;
            var hits = Physics.RaycastAll(camera.ScreenPointToRay(new Vector3(Screen.width * .5f, Screen.height * .5f, 0)), 60, LayerMask.GetMask("terrain", "static_solid"), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance);
            RaycastHit hit = hits.FirstOrDefault(h => CanalMode.TerrainCollider(h.collider)); if (hit.collider == null || Vector3.Distance(player.transform.position, hit.point) > 32) return false;
            CanalMode.Ready(hit.point); point = hit.point; reason = PlannerPlacementState.RejectNext(draft, new RoutePoint(point.x, point.z)); return reason.Length == 0;
        }
        catch (Exception error) { reason = error.GetBaseException().Message; return false; }
    }
    /// <summary>
    /// The rejection check is repeated here because the draft may differ from the one the target
    /// was validated against; reaching the limit ends placement automatically.
    /// </summary>
    private void AppendPlacementPoint(Vector3 point)
    {
        RoutePoint value = new(point.x, point.z); string rejection = PlannerPlacementState.RejectNext(draft, value); if (rejection.Length > 0) throw new InvalidOperationException(rejection);
        draft.Add(value); preview = null; selectedPoint = draft.Points.Length - 1; nextDraw = 0; status = "Point " + draft.Points.Length + " added; preview and confirm before excavation."; if (PlannerPlacementState.AtLimit(draft.Points)) EndPlacement("Guide limit reached. Preview/confirm this guide before continuing.");
    }
    /// <summary>
    /// placement.Tick reports whether this frame's click should add a point, and it deactivates
    /// placement on Escape, right-click, ineligibility or the limit.
    /// </summary>
    private void UpdatePlacement()
    {
        bool eligible = Visible && Application.isFocused && !busy && !ultra.Active && !deleteConfirmation.IsPending && !continuationConfirmation.Pending;
        bool click = placement.Tick(eligible, Input.GetMouseButton(0), Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1), PlannerPlacementState.AtLimit(draft.Points));
        // EndPlacement runs here only once, because the next Update sees placement inactive and
        // skips UpdatePlacement.
        if (!placement.Active) { EndPlacement("Point placement ended; draft retained. Preview and confirm before excavation."); return; }
        placementTargetValid = FindPlacementTarget(out placementTarget, out string reason);
        placementHint = placementTargetValid ? "Click to add point " + (draft.Points.Length + 1) + ". No excavation." : reason;
        if (!click) return;
        if (!placementTargetValid) { EndPlacement("Point not added: " + reason + " Adjust the draft, then click Add again."); return; }
        try { AppendPlacementPoint(placementTarget); }
        catch (Exception error) { EndPlacement("Point not added: " + error.GetBaseException().Message); return; }
    }
    /// <summary>
    /// Order matters: key changes and identity are settled before capture is ticked, placement or
    /// Escape is handled after the tick, and drawing comes last.
    /// </summary>
    private void Update()
    {
        // Changing the key while playing resets capture and briefly blocks input, so a
        // half-finished toggle from the old key cannot carry over.
        if (lastInteractKey != interactKey.Value) { capture.Suspend(); lastInteractKey = interactKey.Value; blockUntil = Time.frameCount + 2; }
        if (open && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Player.m_localPlayer.InIntro())) Close();
        try { EnsureIdentity(); } catch (Exception error) { status = error.GetBaseException().Message; Close(); return; }
        bool wasPlacing = placement.Active;
        // held is computed only in toggle mode; capture is told the panel is not visible while
        // placing, so it cannot take the cursor during placement.
        bool held = !Modal && Input.GetKey(interactKey.Value); capture.Tick(Visible && !placement.Active, Application.isFocused, OtherUi, Modal, held, Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2));
        // wasPlacing is read before the tick, so an Escape that ends placement returns to the
        // planner instead of also closing the panel through the else branch.
        if (wasPlacing) UpdatePlacement();
        else if (open && Input.GetKeyDown(KeyCode.Escape)) Close();
        // The job key includes the player object's instance id, so a different player object in
        // the same session is treated as a different job context.
        ultra.Update(draft.Confirmed, identity + ":" + (Player.m_localPlayer != null ? Player.m_localPlayer.GetInstanceID() : 0), draft.Revision, UltraLazyPreview.CutSize, Visible && Application.isFocused && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead());
        // Without excavation, only a chat-opened planner may stay open.
        if (!ExcavationMode.Enabled && open && !commandPlanning) { StopAllCoroutines(); busy = false; Close(); }
        if (Time.realtimeSinceStartup < nextDraw) return;
        nextDraw = Time.realtimeSinceStartup + .3f; DrawPreview();
    }
    /// <summary>
    /// When the panel loses visibility, focus or capture, a hot control it still owns is released
    /// so the game's GUI does not stay stuck mid-drag.
    /// </summary>
    private void OnGUI()
    {
        if ((!Visible || !Application.isFocused || !capture.Capturing) && ownedHotControl != 0)
        {
            if (GUIUtility.hotControl == ownedHotControl) GUIUtility.hotControl = 0;
            ownedHotControl = 0;
        }
        if (!Visible || !Application.isFocused) return;
        using (new CanalUi.Scope())
        {
            if (placement.Active)
            {
                float width = Math.Min(660, Screen.width - 32); CanalUi.Marker(new Rect((Screen.width - width) * .5f, 40, width, 100), "PLACE CANAL POINTS  " + draft.Points.Length + "/16\nWalk/look; left-click adds. Right-click / Escape returns to planner.\n" + placementHint);
                // Screen y is inverted for GUI coordinates, and z > 0 keeps the marker only for
                // points in front of the camera.
                if (placementTargetValid && Camera.main != null) { Vector3 screen = Camera.main.WorldToScreenPoint(placementTarget); if (screen.z > 0) CanalUi.Marker(new Rect(screen.x - 12, Screen.height - screen.y - 12, 24, 24), "+"); }
                return;
            }
            Vector3 workPoint; if (ultra.TryWorkMarker(out workPoint) && Camera.main != null) { Vector3 screen = Camera.main.WorldToScreenPoint(workPoint + Vector3.up * 5); if (screen.z > 0) CanalUi.Marker(new Rect(screen.x - 110, Screen.height - screen.y - 28, 220, 28), "Next Ultra Lazy work"); }
            bool wasEnabled = GUI.enabled;
            int hotControlBefore = GUIUtility.hotControl;
            try
            {
                bool capturing = capture.Capturing;
                // When not capturing, the panel is drawn disabled and keyboard focus is dropped,
                // so it stays visible while the player walks.
                if (!capturing) GUI.FocusControl(null);
                GUI.enabled = capturing;
                // The window is clamped to the screen on each frame; for example at 1280x720 it
                // becomes 460x620 and y is limited to 40..84.
                panel.width = Math.Min(460, Screen.width - 32);
                panel.height = Math.Min(800, Screen.height - 100);
                panel.x = Mathf.Clamp(panel.x, 16, Screen.width - panel.width - 16);
                panel.y = Mathf.Clamp(panel.y, 40, Screen.height - panel.height - 16);
                panel = GUI.Window(707071, panel, Window, "");
                Event e = Event.current;
                // A left click outside the panel while capturing places a point on terrain, unless
                // a survey, job or confirmation is in progress.
                if (capturing && !busy && !ultra.Active && !deleteConfirmation.IsPending && !continuationConfirmation.Pending && e.type == EventType.MouseDown && e.button == 0 && !panel.Contains(e.mousePosition))
                {
                    try
                    {
                        Camera camera = Camera.main; if (camera == null) throw new Exception("Camera unavailable.");
                        // The mouse y is flipped from GUI coordinates, which start at the top, to
                        // screen coordinates, which start at the bottom, before the ray is cast;
                        // range and layers match FindPlacementTarget.
                        var hits = Physics.RaycastAll(camera.ScreenPointToRay(new Vector3(e.mousePosition.x, Screen.height - e.mousePosition.y, 0)), 60, LayerMask.GetMask("terrain", "static_solid"), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance);
                        RaycastHit hit = hits.FirstOrDefault(h => CanalMode.TerrainCollider(h.collider)); if (hit.collider == null || Vector3.Distance(Player.m_localPlayer.transform.position, hit.point) > 32) throw new Exception("Click terrain within 32 m. Press the interaction key to switch to walking, or close the panel.");
                        RoutePoint value = new(hit.point.x, hit.point.z);
                        if (action == 1 && selectedPoint >= 0) draft.Move(selectedPoint, value);
                        else if (action == 2 && selectedPoint >= 0) { draft.Add(value, selectedPoint); selectedPoint++; }
                        else { draft.Add(value); selectedPoint = draft.Points.Length - 1; }
                        preview = null; status = "Draft changed: preview and confirm before digging."; action = 0;
                    }
                    catch (Exception error) { status = error.GetBaseException().Message; }
                    // The event is consumed even when the click failed, so it does not reach the
                    // game or other GUI.
                    e.Use();
                }
            }
            finally
            {
                // Remembers a hot control acquired during this frame's window only while
                // capturing, so OnGUI can release it later; when no control is hot, ownership is
                // cleared.
                if (capture.Capturing && hotControlBefore == 0 && GUIUtility.hotControl != 0) ownedHotControl = GUIUtility.hotControl;
                if (GUIUtility.hotControl == 0) ownedHotControl = 0;
                GUI.enabled = wasEnabled;
            }
        }
    }
    private void Window(int id)
    {
        CanalUi.Header(panel.width); ultra.DrawFixedStop();
        if (!Modal) CanalUi.Hint((capture.Capturing ? "MENU ON  |  " : "MENU OFF  |  ") + interactKey.Value + (capture.Capturing ? ": walk/look" : ": menu cursor"));
        else if (!ultra.Active) CanalUi.Hint("LOCAL GUIDE  /  F4 excavation  /  F7 shape");
        // The scroll area gets at least 80 px, and 28 px less in toggle mode, where the extra hint
        // line takes room.
        panelScroll = GUILayout.BeginScrollView(panelScroll, GUILayout.Height(Math.Max(80, CanalUi.ContentHeight(panel.height, ultra.Active) - (Modal ? 0 : 28))));
        try { WindowContents(); }
        finally { GUI.enabled = capture.Capturing; GUILayout.EndScrollView(); }
        if (CanalUi.Button(ultra.Active ? "Stop job and close" : busy ? "Cancel survey / close" : "Close planner (keep draft)")) { StopAllCoroutines(); busy = false; Close(); }
        // Only the top 80 px of the window act as its drag handle.
        GUI.DragWindow(new Rect(0, 0, panel.width, 80));
    }
    private void WindowContents()
    {
        if (!ExcavationMode.Enabled) CanalUi.Hint("PLANNING ONLY - excavation is OFF. F4 is required before manual digging or Ultra Lazy. /thcompanion opens this planner; F7 still cycles shapes.");
        // While Ultra Lazy runs, only its review and key controls are shown; the early return
        // hides all planning controls.
        if (ultra.Active) { ultra.DrawReview(); if (Modal) { if (CanalUi.Button("Enable Right Alt menu toggle")) { interactKey.Value = KeyCode.RightAlt; capture.Suspend(); blockUntil = Time.frameCount + 2; } GUILayout.Label("Optional movement mode: Right Alt may conflict with AltGr/overlays; configurable. Stop remains above. Closing ends this job."); } else GUILayout.Label("Press " + interactKey.Value + " to switch between walk/look and menu cursor. Switch to the cursor to click Continue / Retry. This key never starts excavation."); return; }
        if (ultra.Status.Length > 0) GUILayout.Label(ultra.Status);
        CanalUi.Section("AUTOMATED EXCAVATION"); UltraLazyPreview.DrawSettings();
        if (CanalUi.Primary("Ultra Lazy")) {
            try { if (!ExcavationMode.Enabled) throw new Exception("Press F4 to enable excavation before starting Ultra Lazy."); if (busy || draft.Confirmed == null || !DraftMatchesConfirmed()) throw new Exception("Confirm the current draft before starting Ultra Lazy."); ultra.Begin(draft.Confirmed, identity + ":" + (Player.m_localPlayer != null ? Player.m_localPlayer.GetInstanceID() : 0), draft.Revision, UltraLazyPreview.CutSize); }
            catch (Exception error) { status = error.GetBaseException().Message; }
            // Returning right after the button press skips the rest of this frame's layout once a
            // job may have started.
            return;
        }
        CanalUi.Hint("Planning changes no terrain. Confirm and close before digging.");
        CanalUi.Section("PANEL CONTROLS");
        if (Modal) { if (CanalUi.Button("Enable Right Alt menu toggle")) { interactKey.Value = KeyCode.RightAlt; capture.Suspend(); blockUntil = Time.frameCount + 2; } CanalUi.Hint("Press Right Alt once for menu interaction; again for walking. Check AltGr/overlay conflicts."); }
        else { CanalUi.Hint("Press " + interactKey.Value + " once to edit/place points; again to walk/look. Opening starts in walk/look mode. F4 excavation is separate."); if (CanalUi.Button("Use modal editing instead")) { interactKey.Value = KeyCode.None; capture.Suspend(); } }
        // Each pending confirmation replaces the rest of the panel with its own prompt and
        // returns, so only one prompt shows at a time.
        if (continuationConfirmation.Pending)
        {
            CanalUi.Section("CONTINUE FROM LAST POINT");
            GUILayout.Label("Start a new bounded guide at the saved endpoint? This replaces the current draft, not excavated terrain. The previous guide may be unfinished; this does not resume its queue. The old saved guide stays until the new preview is confirmed.");
            if (CanalUi.Primary("Start continuation draft")) { try { ConfirmContinuation(); } catch (Exception error) { status = error.GetBaseException().Message; continuationConfirmation.Cancel(); } }
            if (CanalUi.Button("Keep current draft")) continuationConfirmation.Cancel();
            GUILayout.Label(status); return;
        }
        if (deleteConfirmation.IsPending)
        {
            CanalUi.Section("REMOVE SAVED GUIDE");
            GUILayout.Label("Delete this world/character's saved plan and current draft? Excavated terrain is NOT changed. A metadata recovery copy is kept; it never loads automatically.");
            if (CanalUi.Danger("Yes, delete plan")) { try { DeleteSavedPlan(); } catch (Exception error) { status = "Plan deletion failed: " + error.GetBaseException().Message; deleteConfirmation.Cancel(); } }
            if (CanalUi.Primary("Keep plan")) { deleteConfirmation.Cancel(); status = "Deletion cancelled; plan retained."; }
            GUILayout.Label(status); return;
        }
        // GUI.enabled is set again before each group, so each button's availability depends only
        // on the conditions listed for it.
        GUI.enabled = capture.Capturing && !busy;
        if (CanalUi.Danger("Delete saved plan...")) { deleteConfirmation.Begin(identity, draft.Revision); return; }
        CanalUi.Hint("Delete removes the saved guide, never excavated terrain.");
        // Continuation needs a confirmed guide and is unavailable while a continuation draft is
        // already being edited.
        GUI.enabled = capture.Capturing && !busy && draft.Confirmed != null && !draft.IsContinuationDraft;
        if (CanalUi.Button("Continue from last point...")) { try { RequestContinuation(); } catch (Exception error) { status = error.GetBaseException().Message; } return; }
        GUI.enabled = capture.Capturing && !busy;
        if (draft.IsContinuationDraft)
            CanalUi.Hint("Continuation: first two points preserve the join direction. Add the next endpoint. Cancel draft restores the prior guide; Clear draft removes the join constraint.");
        CanalUi.Section("EXCAVATION SIZE");
        float current = CanalMode.CutSize; GUILayout.Label("Canal cut size: " + current.ToString("F2") + " m radius/depth cap");
        // The slider is rounded to quarter metres: 1.37 becomes 5.48 after multiplying by 4,
        // rounds to 5, giving 1.25.
        float next = (float)(Math.Round(CanalUi.Slider(current, (float)CanalCutLimits.Minimum, (float)CanalCutLimits.Maximum) * 4) / 4);
        GUILayout.BeginHorizontal();
        if (CanalUi.Button("Fine 0.25")) next = .25f;
        if (CanalUi.Button("Original 0.75")) next = .75f;
        if (CanalUi.Button("Bulk 3.0")) next = 3;
        GUILayout.EndHorizontal();
        // CutSize is written only on a real change, so merely drawing the slider does not set the
        // value.
        if (Math.Abs(next - current) > .001f) CanalMode.CutSize = next;
        CanalUi.Hint("Maximum cut radius; banks may reduce it. Normal swing costs and drops.");
        CanalUi.Section("CANAL PROFILE");

        // Edits apply to a copy, which replaces the draft settings only when a value moved by more
        // than 0.001; that invalidates the preview.
        RouteSettings settings = draft.Settings.Copy();
        settings.BottomWidth = Slider("Bottom width", settings.BottomWidth, 2, 32);
        settings.Depth = Slider("Water depth", settings.Depth, .5f, 10);
        settings.BankRun = Slider("Bank blend per side", settings.BankRun, 2, 24);
        // A negative corner radius marks legacy smoothing and is kept until the user opts in; the
        // opt-in sets a 6 m radius.
        if (settings.CornerRadius < 0)
        {
            CanalUi.Hint("Legacy corner smoothing preserved. Existing guide is unchanged.");
            if (CanalUi.Button("Enable adjustable rounded corners")) settings.CornerRadius = 6;
        }
        else
        {
            settings.CornerRadius = Slider("Corner radius", settings.CornerRadius, 0, 24);
            CanalUi.Hint("0 keeps sharp corners. Short segments reduce the requested radius; preview before confirming. Points control corners, so rounded bends cut inside them.");
        }
        if (Math.Abs(settings.BottomWidth - draft.Settings.BottomWidth) > .001 || Math.Abs(settings.Depth - draft.Settings.Depth) > .001 ||
            Math.Abs(settings.BankRun - draft.Settings.BankRun) > .001 || Math.Abs(settings.CornerRadius - draft.Settings.CornerRadius) > .001)
        { draft.ChangeSettings(settings); preview = null; }
        GUILayout.Label("Defaults 14 m / 3 m: provisional, not a ship-clearance guarantee.");

        CanalUi.Section("CENTERLINE POINTS");
        // The list is 38 px per point, at least 38 px and at most the smaller of 150 px and a
        // fifth of the screen height; for example 3 points give 114 px.
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Math.Min(Math.Min(150, Screen.height / 5), Math.Max(38, draft.Points.Length * 38))));
        var points = draft.Points;
        for (int i = 0; i < points.Length; i++) if (CanalUi.Button((i == selectedPoint ? "> " : "") + (i + 1) + (i < draft.LockedStartCount ? " [join]" : "") + ": " + points[i].X.ToString("F1") + ", " + points[i].Z.ToString("F1"))) selectedPoint = i;
        GUILayout.EndScrollView();
        GUILayout.BeginHorizontal();
        if (CanalUi.Button("Add")) BeginPlacement();
        // With LockedStartCount 2, Move and Remove accept indices from 2 upward, while Insert
        // after also accepts index 1 so new points can follow the join.
        GUI.enabled = capture.Capturing && !busy && selectedPoint >= draft.LockedStartCount && selectedPoint < points.Length;
        if (CanalUi.Button("Move")) action = 1;
        GUI.enabled = capture.Capturing && !busy && selectedPoint >= Math.Max(0, draft.LockedStartCount - 1) && selectedPoint < points.Length;
        if (CanalUi.Button("Insert after")) action = 2;
        GUI.enabled = capture.Capturing && !busy && selectedPoint >= draft.LockedStartCount && selectedPoint < points.Length;
        if (CanalUi.Button("Remove")) { draft.Remove(selectedPoint); selectedPoint = -1; preview = null; }
        GUILayout.EndHorizontal(); GUI.enabled = capture.Capturing && !busy;
        GUILayout.Label(action == 1 ? "Next click moves selected point." : action == 2 ? "Next click inserts after selected point." : "Next click adds a point.");

        CanalUi.Section("SAVE & PREVIEW");
        GUILayout.BeginHorizontal();
        if (CanalUi.Button("Preview surface")) StartCoroutine(Survey());
        // Confirm requires a preview surveyed from this exact draft revision; after saving, the
        // panel closes.
        GUI.enabled = capture.Capturing && !busy && preview != null && preview.Revision == draft.Revision;
        if (CanalUi.Primary("Confirm guide")) { try { draft.Confirm(preview); Save(); status = "Guide saved; dig toward the green target. Cycle shapes to reopen."; Close(); } catch (Exception error) { status = error.GetBaseException().Message; } }
        GUILayout.EndHorizontal(); GUI.enabled = capture.Capturing && !busy;
        GUILayout.BeginHorizontal();
        // Cancel restores the prior draft state and shows the confirmed guide again, leaving
        // terrain alone.
        if (CanalUi.Button("Cancel draft")) { draft.Restore(); preview = draft.Confirmed; selectedPoint = -1; status = "Draft discarded; prior guide and terrain retained."; Close(); }
        if (CanalUi.Button("Clear draft")) { draft.ClearDraft(); preview = null; selectedPoint = -1; status = "Draft cleared; confirmed plan retained. Use Delete saved plan to remove it."; }
        if (CanalUi.Button("Load guide")) { try { Load(); } catch (Exception error) { status = error.GetBaseException().Message; } }
        GUILayout.EndHorizontal(); GUI.enabled = capture.Capturing;
        GUILayout.Label(busy ? "Surveying terrain: " + (progress * 100).ToString("F0") + "%" : status);
        CanalUi.Hint("White: centerline  |  Yellow: bed  |  Cyan: banks  |  Green: target. Guide is local; multiplayer terrain sync is unverified.");
    }

    /// <summary>
    /// Compares exact settings values and each control point within 1e-8 m, so any edit since
    /// confirmation blocks Ultra Lazy.
    /// </summary>
    private bool DraftMatchesConfirmed()
    {
        RouteSurface confirmed = draft.Confirmed; if (confirmed == null) return false;
        RoutePoint[] controls = draft.Points; if (controls.Length != confirmed.Controls.Length || draft.Settings.BottomWidth != confirmed.Settings.BottomWidth || draft.Settings.Depth != confirmed.Settings.Depth || draft.Settings.BankRun != confirmed.Settings.BankRun || draft.Settings.CornerRadius != confirmed.Settings.CornerRadius) return false;
        for (int i = 0; i < controls.Length; i++) if (RoutePoint.Distance(controls[i], confirmed.Controls[i]) > .00000001) return false;
        return true;
    }
    /// <summary>
    /// Rounds to half metres: 3.3 doubles to 6.6, rounds to 7, giving 3.5.
    /// </summary>
    private static double Slider(string title, double value, float min, float max)
    { GUILayout.Label(title + ": " + value.ToString("F1") + " m"); return Math.Round(CanalUi.Slider((float)value, min, max) * 2) / 2; }
    /// <summary>
    /// Prepare builds the surface grid; each node is then probed for its terrain height. A failure
    /// in Prepare exits before busy is set.
    /// </summary>
    private IEnumerator Survey()
    {
        RouteSurface built;
        try { built = draft.Prepare(ZoneSystem.instance.m_waterLevel); }
        catch (Exception error) { status = error.GetBaseException().Message; yield break; }
        busy = true; preview = null; string id = identity; bool failed = false;
        for (int i = 0; i < built.Heights.Length; i++)
        {
            try
            {
                // The survey aborts if the session or draft revision changed during any yield, so
                // heights are never applied to a stale draft.
                if (id != identity || built.Revision != draft.Revision) throw new Exception("Draft/world changed.");
                RoutePoint node = built.Node(i); Vector3 probe = new((float)node.X, 0, (float)node.Z); CanalMode.Ready(probe); built.Set(i, CanalMode.Surface(probe));
            }
            catch (Exception error) { status = error.GetBaseException().Message; failed = true; break; }
            // Yields once every 128 nodes and reports progress; for 1000 nodes, i = 127 gives
            // 12.7%.
            if (i % 128 == 127) { progress = (float)i / built.Heights.Length; yield return null; }
        }
        // busy is cleared on both success and failure; Validate must pass before the result
        // becomes the preview.
        busy = false; if (failed) yield break;
        try { built.Validate(); preview = built; status = "Preview ready. Confirmation locks the target without excavating. Narrow dimensions and bends require testing."; }
        catch (Exception error) { status = error.GetBaseException().Message; }
    }
    /// <summary>
    /// Hides every pooled line, then re-enables only those drawn this pass. Errors are shown as
    /// status unless a survey owns the status text.
    /// </summary>
    private void DrawPreview()
    {
        foreach (LineRenderer line in lines) line.enabled = false;
        if (!CanalMode.Selected || (!ExcavationMode.Enabled && !commandPlanning) || Player.m_localPlayer == null) return;
        try
        {
            // The magenta marker takes line slots 0 to 2, so the route lines start at slot 3 when
            // it is present.
            Vector3 workPoint; if (ultra.TryWorkMarker(out workPoint)) { Draw(0, new() { workPoint + Vector3.left, workPoint + Vector3.right }, Color.magenta); Draw(1, new() { workPoint + Vector3.back, workPoint + Vector3.forward }, Color.magenta); Draw(2, new() { workPoint, workPoint + Vector3.up * 5 }, Color.magenta); }
            // While open, the surveyed preview is shown, falling back to the compiled draft path;
            // once closed, only the confirmed guide is shown.
            RouteSurface shown = open ? preview : draft.Confirmed;
            if (shown == null && draft.Points.Length < 2) return;
            RoutePoint[] path = shown != null ? shown.Path : RouteMath.Compile(draft.Points, draft.Settings.CornerRadius);
            RouteSettings settings = shown != null ? shown.Settings : draft.Settings;
            // The five offsets draw the centerline, the two bed edges and the two outer bank
            // edges.
            int index = ultra.TryWorkMarker(out _) ? 3 : 0; foreach (double offset in new[] { 0, -settings.BottomWidth / 2, settings.BottomWidth / 2, -settings.BottomWidth / 2 - settings.BankRun, settings.BottomWidth / 2 + settings.BankRun })
            {
                List<Vector3> offsetPoints = new(); for (int i = 0; i < path.Length; i++)
                {
                    // Direction comes from the chord between the neighbours, with the ends using
                    // themselves; near-zero chords are skipped rather than divided by.
                    RoutePoint before = path[Math.Max(0, i - 1)], after = path[Math.Min(path.Length - 1, i + 1)]; double length = RoutePoint.Distance(before, after); if (length < .000001) continue;
                    // Offsets along the normal (dz, -dx)/length: with before (0,0), after (2,0)
                    // and offset 7, x is unchanged and z moves 7 toward -Z.
                    Vector3 point = new((float)(path[i].X + (after.Z - before.Z) / length * offset), 0, (float)(path[i].Z - (after.X - before.X) / length * offset));
                    // Lines sit 0.2 m above the terrain so they are not hidden in the ground.
                    point.y = CanalMode.Surface(point) + .2f; offsetPoints.Add(point);
                }
                Draw(index++, offsetPoints, offset == 0 ? Color.white : Math.Abs(offset) <= settings.BottomWidth / 2 ? Color.yellow : Color.cyan);
            }
            // Every 12th path node gets a green cross-section of the target height, sampled each
            // 0.5 m across bed and banks; width 14 with bank run 8 gives span 15 and 61 samples.
            if (shown != null) for (int i = 0; i < path.Length; i += 12)
                {
                    RoutePoint before = path[Math.Max(0, i - 1)], after = path[Math.Min(path.Length - 1, i + 1)]; double length = RoutePoint.Distance(before, after); if (length < .000001) continue;
                    List<Vector3> target = new(); double span = settings.BottomWidth / 2 + settings.BankRun;
                    for (double offset = -span; offset <= span; offset += .5) { double x = path[i].X + (after.Z - before.Z) / length * offset, z = path[i].Z - (after.X - before.X) / length * offset; target.Add(new((float)x, (float)shown.Height(x, z) + .1f, (float)z)); }
                    Draw(index++, target, Color.green);
                }
        }
        catch (Exception error) { if (!busy) status = error.GetBaseException().Message; }
    }
    /// <summary>
    /// Grows the LineRenderer pool only as far as index i, parented to this object, and shares one
    /// material across all lines.
    /// </summary>
    private void Draw(int i, List<Vector3> points, Color color)
    {
        while (lines.Count <= i) { GameObject o = new("Canal guide"); o.transform.SetParent(transform, false); LineRenderer l = o.AddComponent<LineRenderer>();
            // The material is created once from the first shader found; its depth-test,
            // depth-write, blend and cull properties are set here, and a missing shader throws
            // into DrawPreview's handler.
            if (material == null) { Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default"); if (shader == null) throw new Exception("Preview shader unavailable."); material = new Material(shader); material.SetInt("_ZTest", 8); material.SetInt("_ZWrite", 0); material.SetInt("_SrcBlend", 5); material.SetInt("_DstBlend", 10); material.SetInt("_Cull", 0); }
            l.sharedMaterial = material; l.useWorldSpace = true; l.startWidth = l.endWidth = .1f; lines.Add(l); }
        LineRenderer line = lines[i]; line.startColor = line.endColor = color; line.positionCount = points.Count; line.SetPositions(points.ToArray()); line.enabled = true;
    }
    /// <summary>
    /// Closing first releases the input blocks, then the pooled lines and material are destroyed,
    /// and the static instance is cleared only when it refers to this component.
    /// </summary>
    private void OnDestroy() { Close(); CanalUi.Release(); foreach (LineRenderer l in lines) if (l != null) Destroy(l.gameObject); if (material != null) Destroy(material); if (instance == this) instance = null; }
}
