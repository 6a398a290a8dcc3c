using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TunnelheimBuildingFix {
/// <summary>
/// Singleton planner component attached to the plugin object; static flags let Harmony patches
/// query editing state without an instance reference.
/// </summary>
sealed class RoutePlanner : MonoBehaviour {
 static RoutePlanner instance;
 static bool open;
 readonly GuideDeleteConfirmation deleteConfirmation = new GuideDeleteConfirmation();
 readonly UltraLazyPreview ultra = new UltraLazyPreview();
 RouteDraft draft = new RouteDraft();
 RouteSurface preview;
 int selectedPoint = -1;
 string status = "Place a centerline; dimensions are not a tested Drakkar minimum.";
 bool busy;
 int action;
 float progress;
 Vector2 scroll;
 Vector2 panelScroll;
 string identity = "";
 /// <summary>
 /// Frame number through which player input stays blocked after the panel closes or capture mode
 /// changes, so the click or key that closed it does not also reach the game.
 /// </summary>
 static int blockUntil = -1;
 static readonly PlannerCaptureState capture = new PlannerCaptureState();
 static ConfigEntry<KeyCode> interactKey;
 int ownedHotControl;
 Rect panel = new Rect(20f, 70f, 460f, 650f);
 readonly List<LineRenderer> lines = new List<LineRenderer>();
 Material material;
 float nextDraw;
 internal static RouteSurface Guide { get { return instance != null ? instance.draft.Confirmed : null; } }
 static bool OtherUi { get { return Console.IsVisible() || Menu.IsVisible() ||
  TextInput.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() ||
  Minimap.IsOpen() || Chat.instance != null && Chat.instance.HasFocus(); } }
 /// <summary>
 /// Input is blocked while capture is active, while the interact key is held, whenever the modal
 /// panel is open in canal mode, and for the short grace window set by blockUntil.
 /// </summary>
 internal static bool Blocking { get { return capture.Blocking || WantsCapture ||
  Modal && open && CanalMode.Selected && ExcavationMode.Enabled && Player.m_localPlayer != null ||
  Time.frameCount <= blockUntil; } }
 /// <summary>
 /// Attacks are suppressed whenever the panel is open in canal mode, even in walk mode where
 /// movement is allowed, so clicks on terrain never swing the tool.
 /// </summary>
 internal static bool AttackBlocking { get { return Blocking || open && CanalMode.Selected &&
  ExcavationMode.Enabled && Player.m_localPlayer != null; } }
 static bool WantsCapture { get { return Visible && Application.isFocused && (Modal || Input.GetKey(interactKey.Value)); } }
 /// <summary>
 /// Modal unless the configured key is one of the three allowed modifiers; a null entry before
 /// Install counts as modal, which also guards the Input.GetKey(interactKey.Value) calls in
 /// WantsCapture.
 /// </summary>
 static bool Modal { get { return interactKey == null || (interactKey.Value != KeyCode.RightAlt &&
  interactKey.Value != KeyCode.RightControl && interactKey.Value != KeyCode.LeftAlt); } }
 static bool Visible { get { return open && CanalMode.Selected && ExcavationMode.Enabled &&
  Player.m_localPlayer != null && !OtherUi; } }
 internal static void Install(BaseUnityPlugin plugin, Harmony h) {
  interactKey = plugin.Config.Bind("Canal", "MenuInteractKey", KeyCode.None,
   new ConfigDescription("None keeps modal editing. Optional RightAlt/RightControl/LeftAlt enables walking with panel visible; hold the key to interact. Check your own bindings/keyboard layout. RightAlt may act as AltGr."));
  // Missing methods throw at install so a game update that renames them fails loudly instead of
  // leaving the cursor or camera unpatched.
  h.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture") ??
   throw new Exception("Missing mouse capture contract"), postfix: new HarmonyMethod(
   typeof(RoutePlanner), "CursorAfter"));
  h.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera") ??
    throw new Exception("Missing camera contract"), prefix: new HarmonyMethod(
   typeof(RoutePlanner), "CameraBefore"));
  // TakeInput and StartAttack are patched without a null check; AccessTools.Method returns null
  // when a method is absent.
  h.Patch(AccessTools.Method(typeof(Player), "TakeInput"), postfix: new HarmonyMethod(
   typeof(RoutePlanner), "InputAfter"));
  h.Patch(AccessTools.Method(typeof(Player), "SetControls"), prefix: new HarmonyMethod(
   typeof(RoutePlanner), "ControlsBefore"));
  h.Patch(AccessTools.Method(typeof(Humanoid), "StartAttack"), prefix: new HarmonyMethod(
   typeof(RoutePlanner), "AttackBefore"));
  // open is reset after AddComponent so a fresh install never starts with the panel shown.
  instance = plugin.gameObject.AddComponent<RoutePlanner>();
  open = false;
 }
 internal static void Open() {
  if (instance == null) return;
  instance.EnsureIdentity();
  open = true;
  // Capture state is ticked immediately so the first frame after opening already reflects focus,
  // overlays and held mouse buttons.
  capture.Tick(true, Application.isFocused, OtherUi, Modal,
   !Modal && Input.GetKey(interactKey.Value),
   Input.GetMouseButton(0) || Input.GetMouseButton(1));
  instance.status = "Click visible terrain to add points. Use Move/Insert to edit. Planning never digs.";
 }
 internal static void Close() {
  if (instance != null) instance.ultra.Reset("Ultra Lazy stopped; completed edits remain.");
  capture.Suspend();
  if (instance != null) instance.deleteConfirmation.Cancel();
  // Grace period only when actually closing, so repeated Close calls from Update do not keep
  // extending the block.
  if (open) blockUntil = Time.frameCount + 2;
  open = false;
 }
 static void CursorAfter() {
  if (Visible && capture.Capturing && Application.isFocused) {
   ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
  }
 }
 /// <summary>
 /// Returning false skips the game's camera update while the panel owns the mouse.
 /// </summary>
 static bool CameraBefore() { return !capture.Capturing && !WantsCapture; }
 static void InputAfter(Player __instance, ref bool __result) {
  if (__instance == Player.m_localPlayer && Blocking) __result = false;
 }
 /// <summary>
 /// Returning false skips the original StartAttack; __result reports that no attack started.
 /// </summary>
 static bool AttackBefore(Character __instance, ref bool __result) {
  if (__instance == Player.m_localPlayer && AttackBlocking) {
   __result = false;
   return false;
  }
  return true;
 }
 static void ControlsBefore(Player __instance, ref Vector3 movedir, ref bool attack,
  ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
  ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
  ref bool autoRun, ref bool dodge) {
  if (__instance != Player.m_localPlayer) return;
  // Attack flags are cleared before the Blocking check because attacks are suppressed in walk mode
  // too, while movement is not.
  if (AttackBlocking) attack = attackHold = secondaryAttack = secondaryAttackHold = false;
  if (!Blocking) return;
  movedir = Vector3.zero;
  attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold =
   jump = crouch = run = autoRun = dodge = false;
 }
 string Identity() {
  if (Player.m_localPlayer == null || ZNet.instance == null) return "";
  // GetWorldUID is resolved by reflection each call; the key combines world UID and player ID,
  // e.g. "123-456".
  long uid = Convert.ToInt64((AccessTools.Method(typeof(ZNet), "GetWorldUID") ??
   throw new Exception("World identity unavailable.")).Invoke(ZNet.instance, null));
  return uid + "-" + Player.m_localPlayer.GetPlayerID();
 }
 void EnsureIdentity() {
  string current = Identity();
  if (current == identity) return;
  // A new world or character discards all in-memory planning state, including a running survey, so
  // a draft is never saved under the wrong identity.
  StopAllCoroutines(); busy = false; preview = null; draft = new RouteDraft(); selectedPoint = -1; identity = current;
  Close();
 }
 string GuideRoot { get { return Path.Combine(Paths.ConfigPath, "TunnelheimCompanionGuides"); } }
 void Save() {
  if (draft.Confirmed == null) throw new Exception("No confirmed world-bound guide.");
  RouteGuideStore.Save(GuideRoot, identity, draft.Confirmed);
 }
 void Load() {
  RouteSurface loaded = RouteGuideStore.Load(GuideRoot, identity);
  // Validated before anything is replaced, so a corrupt file leaves the current draft untouched.
  loaded.Validate();
  // A guide stores absolute heights relative to sea level; a tolerance of 0.01 m rejects guides
  // from worlds with a different water level.
  if (Math.Abs(loaded.Sea - ZoneSystem.instance.m_waterLevel) > 0.01) throw new Exception("Guide sea level differs; replan.");
  draft.Load(loaded);
  preview = loaded;
  selectedPoint = -1;
  status = "Loaded confirmed local guide; no terrain changes.";
 }
 void DeleteSavedPlan() {
  EnsureIdentity();
  // Confirmation is bound to identity and draft revision; any edit or world switch since the
  // request invalidates it.
  if (!deleteConfirmation.Matches(identity, draft.Revision)) throw new Exception("Plan or world changed; request deletion again.");
  StopAllCoroutines();
  busy = false;
  var result = RouteGuideStore.Delete(GuideRoot, identity, draft);
  preview = null; selectedPoint = -1; action = 0; progress = 0f;
  deleteConfirmation.Cancel();
  foreach (var line in lines) line.enabled = false;
  nextDraw = 0f;
  status = "Plan deleted. Excavated terrain unchanged. Plot a new route or choose Round/Square.";
  if (result.Warning.Length > 0) status += " " + result.Warning;
 }
 void Update() {
  bool usingRightAlt = !Modal && Input.GetKey(interactKey.Value);
  capture.Tick(Visible, Application.isFocused, OtherUi, Modal, usingRightAlt,
   Input.GetMouseButton(0) || Input.GetMouseButton(1) ||
   Input.GetMouseButton(2));
  if (open && Input.GetKeyDown(KeyCode.Escape)) Close();
  // Identity lookup can throw when the reflected method is missing; the panel is closed so no
  // edits proceed without an identity.
  try { EnsureIdentity(); } catch (Exception exception) { status = exception.GetBaseException().Message; Close(); return; }
  // The job key includes the player object's instance ID, so a respawned player object gives a
  // different key from the one the job started with.
  ultra.Update(draft.Confirmed, identity + ":" +
   (Player.m_localPlayer != null ? Player.m_localPlayer.GetInstanceID() : 0), draft.Revision,
   CanalMode.CutSize, Visible && Application.isFocused && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead());
  if (!ExcavationMode.Enabled && open) { StopAllCoroutines(); busy = false; Close(); }
  // Preview lines are rebuilt at most every 0.3 s of real time, because each rebuild samples
  // terrain for every path node.
  if (Time.realtimeSinceStartup < nextDraw) return;
  nextDraw = Time.realtimeSinceStartup + 0.3f;
  DrawPreview();
 }
 void OnGUI() {
  // Releases a hot control this panel claimed once capture ends, so a drag started in the panel
  // does not stay stuck after walk mode resumes.
  if (!Visible || !Application.isFocused || !capture.Capturing) {
   if (ownedHotControl != 0) {
    if (GUIUtility.hotControl == ownedHotControl) GUIUtility.hotControl = 0;
    ownedHotControl = 0;
   }
  }
  if (!Visible || !Application.isFocused) return;
  using (new CanalUi.Scope()) {
   Vector3 work;
   if (ultra.TryWorkMarker(out work) && Camera.main != null) {
    Vector3 at = Camera.main.WorldToScreenPoint(work + Vector3.up * 5f);
    if (at.z > 0f) CanalUi.Marker(new Rect(at.x - 110f, Screen.height - at.y - 28f,
     220f, 28f), "Next Ultra Lazy work");
   }
   // oldHot records whether another control already held hotControl, so only controls grabbed
   // during this panel's drawing are claimed as owned.
   bool oldEnabled = GUI.enabled, oldHot = GUIUtility.hotControl != 0;
   try {
   bool capturing = capture.Capturing;
   if (!capturing) GUI.FocusControl(null);
   GUI.enabled = capturing;
   panel.width = Math.Min(460, Screen.width - 32);
   panel.height = Math.Min(800, Screen.height - 100);
   panel.x = Mathf.Clamp(panel.x, 16f, Screen.width - panel.width - 16f);
   panel.y = Mathf.Clamp(panel.y, 40f, Screen.height - panel.height - 16f);
   panel = GUI.Window(707071, panel, Window, "Canal Planner");
   Event e = Event.current;
   // Terrain clicks are ignored during surveys, automated jobs and pending deletes, and when the
   // click lands on the panel itself.
   if (capturing && !busy && !ultra.Active && !deleteConfirmation.IsPending &&
    e.type == EventType.MouseDown && e.button == 0 && !panel.Contains(e.mousePosition)) {
    try {
     Camera camera = Camera.main; if (camera == null) throw new Exception("Camera unavailable.");
     // GUI y grows downward, screen y upward, hence Screen.height minus y; the 60 m ray and layer
     // mask limit hits to nearby ground.
     RaycastHit hit = Physics.RaycastAll(camera.ScreenPointToRay(new Vector3(e.mousePosition.x,
      Screen.height - e.mousePosition.y)), 60f, LayerMask.GetMask("terrain", "static_solid"),
       QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).FirstOrDefault(h => CanalMode.TerrainCollider(h.collider));
     // Points farther than 32 m from the player are rejected, matching the message shown.
     if (hit.collider == null || Vector3.Distance(Player.m_localPlayer.transform.position, hit.point) > 32f) throw new Exception("Click terrain within 32 m. Release the interaction key to walk, or close the panel.");
     RoutePoint p = new RoutePoint(hit.point.x, hit.point.z);
     if (action == 1 && selectedPoint >= 0) draft.Move(selectedPoint, p);
     else if (action == 2 && selectedPoint >= 0) { draft.Add(p, selectedPoint); selectedPoint++; }
     else { draft.Add(p, -1); selectedPoint = draft.Points.Length - 1; }
     preview = null; status = "Draft changed: preview and confirm before digging.";
     action = 0;
    } catch (Exception x) { status = x.GetBaseException().Message; }
    // The event is consumed even on failure so the click does not fall through to other IMGUI
    // handlers.
    e.Use();
   }
   } finally {
    // Claims ownership of a hot control created by the panel this frame so it can be released
    // later.
    if (capture.Capturing && !oldHot && GUIUtility.hotControl != 0) ownedHotControl = GUIUtility.hotControl;
    if (GUIUtility.hotControl == 0) ownedHotControl = 0;
    GUI.enabled = oldEnabled;
   }
  }
 }
 void Window(int id) {
  ultra.DrawFixedStop();
  if (!ultra.Active) CanalUi.Hint("LOCAL GUIDE  /  F4 excavation  /  F7 shape");
  if (!capture.Capturing) GUILayout.Label("Walk/look mode. Hold " + interactKey.Value + " to interact. Escape closes.");
  panelScroll = GUILayout.BeginScrollView(panelScroll,
   GUILayout.Height(Math.Max(120f, panel.height - (ultra.Active ? 225 : 155))));
  // finally keeps BeginScrollView/EndScrollView balanced if drawing the contents throws, which
  // IMGUI layout requires.
  try { WindowContents(); } finally { GUI.enabled = capture.Capturing; GUILayout.EndScrollView(); }
  if (GUILayout.Button(ultra.Active ? "Stop job and close" : busy ? "Cancel survey / close" : "Close planner (keep draft)")) {
   StopAllCoroutines(); busy = false; Close();
  }
  GUI.DragWindow(new Rect(0f, 0f, panel.width, 34f));
 }

 void WindowContents() {
  if (ultra.Active) {
   ultra.DrawReview();
   if (Modal) {
    // Switching to walk mode suspends capture and blocks input for two frames so the button click
    // does not leak into gameplay.
    if (GUILayout.Button("Enable hold Right Alt to interact / release to walk")) { interactKey.Value = KeyCode.RightAlt; capture.Suspend(); blockUntil = Time.frameCount + 2; }
    GUILayout.Label("Optional movement mode: Right Alt may conflict with AltGr/overlays; configurable. Stop remains above. Closing ends this job.");
   } else GUILayout.Label("Release " + interactKey.Value + " to walk/look toward or away from the marker; hold it to click Continue / Retry.");
   return;
  }
  if (ultra.Status.Length > 0) GUILayout.Label(ultra.Status);
  CanalUi.Section("AUTOMATED EXCAVATION");
  if (CanalUi.Primary("Ultra Lazy")) {
   try {
    // Ultra Lazy only runs against a confirmed guide that still equals the draft point for point
    // and setting for setting.
    if (busy || draft.Confirmed == null || !DraftMatchesConfirmed()) throw new Exception("Confirm the current draft before starting Ultra Lazy.");
    ultra.Begin(draft.Confirmed, identity + ":" + (Player.m_localPlayer != null ?
     Player.m_localPlayer.GetInstanceID() : 0), draft.Revision, CanalMode.CutSize);
   } catch (Exception x) { status = x.GetBaseException().Message; }
   return;
  }
  CanalUi.Hint("Planning changes no terrain. Confirm and close before digging.");
  CanalUi.Section("PANEL CONTROLS");
  if (Modal) {
   if (GUILayout.Button("Enable hold Right Alt to interact")) { interactKey.Value = KeyCode.RightAlt; capture.Suspend(); blockUntil = Time.frameCount + 2; }
   CanalUi.Hint("Hold Right Alt to edit; release to walk. Check AltGr/overlay conflicts.");
  } else {
   CanalUi.Hint("Release " + interactKey.Value + " to walk/look; hold to edit or place points.");
   if (GUILayout.Button("Use modal editing instead")) { interactKey.Value = KeyCode.None; capture.Suspend(); }
  }
  if (deleteConfirmation.IsPending) {
   CanalUi.Section("REMOVE SAVED GUIDE");
   GUILayout.Label("Delete this world/character's saved plan and current draft? Excavated terrain is NOT changed. A metadata recovery copy is kept; it never loads automatically.");
   if (CanalUi.Danger("Yes, delete plan")) { try { DeleteSavedPlan(); } catch (Exception x) { status = "Plan deletion failed: " + x.GetBaseException().Message; deleteConfirmation.Cancel(); } }
   if (CanalUi.Primary("Keep plan")) { deleteConfirmation.Cancel(); status = "Deletion cancelled; plan retained."; }
   GUILayout.Label(status);
   return;
  }
  GUI.enabled = capture.Capturing && !busy;
  if (CanalUi.Danger("Delete saved plan...")) { deleteConfirmation.Begin(identity, draft.Revision); return; }
  CanalUi.Hint("Delete removes the saved guide, never excavated terrain.");
  CanalUi.Section("EXCAVATION SIZE");
  float oldCut = CanalMode.CutSize;
  GUILayout.Label("Canal cut size: " + oldCut.ToString("F2") + " m radius/depth cap");
  // Slider value snapped to 0.25 m steps: 1.37 becomes round(5.48)/4 = 1.25.
  float newCut = (float)(Math.Round(GUILayout.HorizontalSlider(oldCut, 0.25f, 3.0f) * 4.0) / 4.0);
  GUILayout.BeginHorizontal();
  if (GUILayout.Button("Fine 0.25")) newCut = 0.25f;
  if (GUILayout.Button("Original 0.75")) newCut = 0.75f;
  if (GUILayout.Button("Bulk 3.0")) newCut = 3.0f;
  GUILayout.EndHorizontal();
  if (Math.Abs(newCut - oldCut) > 0.001f) CanalMode.CutSize = newCut;
  CanalUi.Hint("Maximum cut radius; banks may reduce it. Normal swing costs and drops.");
  CanalUi.Section("CANAL PROFILE");
  // Edits a copy so the draft only changes, and bumps its revision, when a value really moved.
  RouteSettings settings = draft.Settings.Copy();
  settings.BottomWidth = Slider("Bottom width", settings.BottomWidth, 2f, 32f);
  settings.Depth = Slider("Water depth", settings.Depth, 0.5f, 10f);
  settings.BankRun = Slider("Bank blend per side", settings.BankRun, 2f, 24f);
  if (Math.Abs(settings.BottomWidth - draft.Settings.BottomWidth) > 0.001 ||
      Math.Abs(settings.Depth - draft.Settings.Depth) > 0.001 ||
      Math.Abs(settings.BankRun - draft.Settings.BankRun) > 0.001) { draft.ChangeSettings(settings); preview = null; }
  GUILayout.Label("Defaults 14 m / 3 m: provisional, not a ship-clearance guarantee.");
  CanalUi.Section("CENTERLINE POINTS");
  scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Math.Min(Math.Min(150, Screen.height / 5), Math.Max(38, draft.Points.Length * 38))));
  RoutePoint[] points = draft.Points;
  for (int i = 0; i < points.Length; i++)
   if (GUILayout.Button((i == selectedPoint ? "> " : "") + (i + 1) + ": " + points[i].X.ToString("F1") + ", " + points[i].Z.ToString("F1"))) selectedPoint = i;
  GUILayout.EndScrollView();
  GUILayout.BeginHorizontal();
  if (GUILayout.Button("Add")) action = 0;
  GUI.enabled = capture.Capturing && !busy && selectedPoint >= 0 && selectedPoint < points.Length;
  if (GUILayout.Button("Move")) action = 1;
  if (GUILayout.Button("Insert after")) action = 2;
  if (GUILayout.Button("Remove")) { draft.Remove(selectedPoint); selectedPoint = -1; preview = null; }
  GUILayout.EndHorizontal();
  GUI.enabled = capture.Capturing && !busy;
  GUILayout.Label(action == 1 ? "Next click moves selected point." : action == 2 ? "Next click inserts after selected point." : "Next click adds a point.");
  CanalUi.Section("SAVE & PREVIEW");
  GUILayout.BeginHorizontal();
  if (GUILayout.Button("Preview surface")) StartCoroutine(Survey());
  // Confirm requires a preview surveyed from the current draft revision; any later edit disables
  // it.
  GUI.enabled = capture.Capturing && !busy && preview != null && preview.Revision == draft.Revision;
  if (CanalUi.Primary("Confirm guide")) {
   try {
    draft.Confirm(preview); Save(); status = "Guide saved; dig toward the green target. Cycle shapes to reopen."; Close();
   } catch (Exception x) { status = x.GetBaseException().Message; }
  }
  GUILayout.EndHorizontal();
  GUI.enabled = capture.Capturing && !busy;
  GUILayout.BeginHorizontal();
  if (GUILayout.Button("Cancel draft")) { draft.Restore(); preview = draft.Confirmed; selectedPoint = -1; status = "Draft discarded; prior guide and terrain retained."; Close(); }
  if (GUILayout.Button("Clear draft")) { draft.ClearDraft(); preview = null; selectedPoint = -1; status = "Draft cleared; confirmed plan retained. Use Delete saved plan to remove it."; }
  if (GUILayout.Button("Load guide")) { try { Load(); } catch (Exception x) { status = x.GetBaseException().Message; } }
  GUILayout.EndHorizontal();
  GUI.enabled = capture.Capturing;
  GUILayout.Label(busy ? "Surveying terrain: " + (progress * 100f).ToString("F0") + "%" : status);
  CanalUi.Hint("White: centerline  |  Yellow: bed  |  Cyan: banks  |  Green: target. Guide is local; multiplayer terrain sync is unverified.");
 }
 bool DraftMatchesConfirmed() {
  RouteSurface confirmed = draft.Confirmed; if (confirmed == null) return false;
  RoutePoint[] points = draft.Points;
  if (points.Length != confirmed.Controls.Length ||
   draft.Settings.BottomWidth != confirmed.Settings.BottomWidth ||
   draft.Settings.Depth != confirmed.Settings.Depth ||
   draft.Settings.BankRun != confirmed.Settings.BankRun) return false;
  for (int i = 0; i < points.Length; i++)
   if (RoutePoint.Distance(points[i], confirmed.Controls[i]) > 1e-8) return false;
  return true;
 }
 static double Slider(string title, double value, float min, float max) {
  GUILayout.Label(title + ": " + value.ToString("F1") + " m");
  // Profile sliders snap to 0.5 m: 3.3 becomes round(6.6)/2 = 3.5.
  return Math.Round(GUILayout.HorizontalSlider((float)value, min, max) * 2.0) / 2.0;
 }
 IEnumerator Survey() {
  RouteSurface surface;
  try { surface = draft.Prepare(ZoneSystem.instance.m_waterLevel); }
  catch (Exception x) { status = x.GetBaseException().Message; yield break; }
  busy = true;
  preview = null;
  string id = identity;
  bool failed = false;
  for (int i = 0; i < surface.Heights.Length; i++) {
   try {
    // Aborts mid-survey if the world, character or draft changes between frames, since sampled
    // heights would belong to a stale plan.
    if (id != identity || surface.Revision != draft.Revision) throw new Exception("Draft/world changed.");
    RoutePoint p = surface.Node(i); Vector3 v = new Vector3((float)p.X, 0f, (float)p.Z);
    // Ready is called before Surface, presumably so the terrain at the node is available before
    // its height is read.
    CanalMode.Ready(v); surface.Set(i, CanalMode.Surface(v));
   } catch (Exception x) { status = x.GetBaseException().Message; failed = true; break; }
   // Yields every 128 nodes so long routes survey across several frames; progress is updated only
   // at those yields.
   if (i % 128 == 127) { progress = (float)i / surface.Heights.Length; yield return null; }
  }
  busy = false;
  if (failed) yield break;
  try {
   surface.Validate(); preview = surface;
   status = "Preview ready. Confirmation locks the target without excavating. Narrow dimensions and bends require testing.";
  } catch (Exception x) { status = x.GetBaseException().Message; }
 }
 void DrawPreview() {
  foreach (var line in lines) line.enabled = false;
  if (!CanalMode.Selected || !ExcavationMode.Enabled || Player.m_localPlayer == null) return;
  try {
   int channel; Vector3 target;
   if (ultra.TryWorkMarker(out target)) {
    Draw(0, new List<Vector3> { target + Vector3.left, target + Vector3.right }, Color.magenta);
    Draw(1, new List<Vector3> { target + Vector3.back, target + Vector3.forward }, Color.magenta);
    Draw(2, new List<Vector3> { target, target + Vector3.up * 5f }, Color.magenta);
    channel = 3;
   } else channel = 0;
   // The open panel shows the unconfirmed preview; when closed, only the confirmed guide is drawn.
   RouteSurface surface = open ? preview : draft.Confirmed;
   if (surface == null && draft.Points.Length < 2) return;
   // With no surveyed surface, a path is compiled from raw points so the centerline still shows
   // while plotting.
   RoutePoint[] path = surface != null ? surface.Path : RouteMath.Compile(draft.Points);
   RouteSettings s = surface != null ? surface.Settings : draft.Settings;
   foreach (double offset in new[] { 0d, -s.BottomWidth / 2d, s.BottomWidth / 2d,
      -s.BottomWidth / 2d - s.BankRun, s.BottomWidth / 2d + s.BankRun }) {
    List<Vector3> ring = new List<Vector3>();
    for (int i = 0; i < path.Length; i++) {
     // Direction from neighbours either side; endpoints use themselves, and coincident neighbours
     // are skipped to avoid dividing by zero.
     RoutePoint a = path[Math.Max(0, i - 1)], b = path[Math.Min(path.Length - 1, i + 1)];
     double length = RoutePoint.Distance(a, b); if (length < 1e-6) continue;
     // (dz, -dx)/length is the unit normal to the path, so offset moves the point sideways by that
     // many metres.
     Vector3 v = new Vector3((float)(path[i].X + (b.Z - a.Z) / length * offset), 0f,
      (float)(path[i].Z - (b.X - a.X) / length * offset));
     v.y = (float)CanalMode.Surface(v) + 0.2f; ring.Add(v);
    }
    Draw(channel++, ring, offset == 0 ? Color.white : Math.Abs(offset) <= s.BottomWidth / 2d ? Color.yellow : Color.cyan);
   }
   // Green cross-sections every 12th node, sampled each 0.5 m across the full width including
   // banks.
   if (surface != null) for (int i = 0; i < path.Length; i += 12) {
    RoutePoint a = path[Math.Max(0, i - 1)], b = path[Math.Min(path.Length - 1, i + 1)];
    double length = RoutePoint.Distance(a, b); if (length < 1e-6) continue;
    List<Vector3> v = new List<Vector3>(); double halfCross = s.BottomWidth / 2d + s.BankRun;
    for (double cross = -halfCross; cross <= halfCross; cross += .5) {
     double x = path[i].X + (b.Z - a.Z) / length * cross, z = path[i].Z - (b.X - a.X) / length * cross;
     v.Add(new Vector3((float)x, (float)surface.Height(x, z) + 0.1f, (float)z));
    }
    Draw(channel++, v, Color.green);
   }
  } catch (Exception x) { if (!busy) status = x.GetBaseException().Message; }
 }
 void Draw(int i, List<Vector3> points, Color color) {
  while (lines.Count <= i) {
   GameObject obj = new GameObject("Canal guide"); obj.transform.SetParent(transform, false);
   LineRenderer added = obj.AddComponent<LineRenderer>();
   if (material == null) {
    // Always-pass depth test and no culling so guide lines stay visible through terrain.
    Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
    if (shader == null) throw new Exception("Preview shader unavailable.");
    material = new Material(shader); material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
    material.SetInt("_ZWrite", 0); material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); material.SetInt("_Cull", 0);
   }
   added.sharedMaterial = material; added.useWorldSpace = true; added.startWidth = added.endWidth = 0.1f; lines.Add(added);
  }
  LineRenderer line = lines[i]; line.startColor = line.endColor = color;
  line.positionCount = points.Count; line.SetPositions(points.ToArray()); line.enabled = true;
 }
 void OnDestroy() {
  Close(); CanalUi.Release();
  // Line objects are children of this component's object, but are destroyed explicitly along with
  // the shared material.
  foreach (var line in lines) if (line != null) Destroy(line.gameObject);
  if (material != null) Destroy(material);
  if (instance == this) instance = null;
 }
}
}
