/*
 * Covers the canal route planner from the scripted UI down to its state objects. The first two
 * tests drive a World through keys, clicks and aims and read the rendered GUI.Screen lines. The
 * rest feed the capture and placement states, the draft and the confirmations one tick or call at
 * a time. Saved guides are keyed by the world UID and player ID joined by a dash. A stored
 * confirmation matches only the identity and revision it was begun with and, for a continuation,
 * the exact surface instance.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TunnelheimBuildingFix.Tests;

public class PlannerTests
{
    static RoutePoint P(double x, double z) => new(x, z);
    /// <summary>
    /// True when any line on the current GUI.Screen begins with the given text.
    /// </summary>
    static bool Shows(string start) => GUI.Screen.Any(l => l.StartsWith(start));

    // F4, F7 twice into Canal, three points 15 m apart, preview and confirm.
    internal static void PlanGuide(World w) =>
        w.Run("key F4", "key F7", "key F7", "click Add", "aim -15 5", "lmb", "aim 0 5", "lmb", "aim 15 5", "lmb", "rmb",
            "click Preview surface", "wait 2", "click Confirm guide");

    [Fact]
    public void PointsArePlacedPreviewedAndTheConfirmedGuideLoadsBack()
    {
        using var w = new World();
        // The first F7 after F4 switches the pickaxe to square digs; the second selects Canal and
        // opens the profile panel.
        Assert.Contains("HUD: Pickaxe: square digs", w.Run("key F4", "key F7"));
        Assert.Contains("HUD: Canal: plot and confirm a centerline.", w.Run("key F7"));
        Assert.True(Shows("label: CANAL PROFILE") && Shows("slider #5: 6 (0..24)") && Shows("button: Preview surface"));
        // The aim at 1,5 is only 1 m from the previous point, so the count stays at 2/16 and the
        // spacing warning is shown.
        w.Run("click Add", "aim -15 5", "lmb", "aim 0 5", "lmb", "aim 1 5");
        Assert.True(Shows("box: PLACE CANAL POINTS  2/16"));
        Assert.Contains(GUI.Screen, l => l.EndsWith("Keep adjacent points at least 2 m apart."));
        w.Run("aim 15 5", "lmb", "rmb", "click Preview surface", "wait 2");
        Assert.True(Shows("button: > 3: 15.0, 5.0") && Shows("label: Preview ready."));
        // A profile change clears the preview: Confirm is disabled until the next survey.
        w.Run("slider 2 10");
        Assert.Contains("button: Confirm guide [disabled]", GUI.Screen);
        w.Run("click Preview surface", "wait 2", "click Confirm guide");
        // Confirming closes the planner, so no GUI lines remain.
        Assert.Empty(GUI.Screen);
        // The guide file is named from the world UID, a dash and the player ID, under
        // TunnelheimCompanionGuides in the config folder.
        string root = Path.Combine(w.ConfigPath, "TunnelheimCompanionGuides"), id = ZNet.instance.GetWorldUID() + "-" + w.Player.GetPlayerID();
        Assert.True(File.Exists(Path.Combine(root, id + ".guide")));
        RouteSurface guide = RoutePlanner.Guide, back = RouteGuideStore.Load(root, id);
        Assert.Equal(guide.Heights, back.Heights);
        Assert.Equal(guide.Controls, back.Controls);
        // A bottom width of 10 comes from the slider change made before the second preview.
        Assert.Equal(10, back.Settings.BottomWidth);
        // Reopen, clear, load; then delete through its confirmation.
        w.Run("key F7", "key F7", "key F7", "click Clear draft", "click Load guide");
        Assert.True(Shows("label: Loaded confirmed local guide; no terrain changes.") && Shows("button: 3: 15.0, 5.0"));
        w.Run("click Delete saved plan...", "click Yes, delete plan");
        Assert.True(Shows("label: Plan deleted."));
        Assert.False(File.Exists(Path.Combine(root, id + ".guide")));
        // Deleting moves the file into Deleted/<id> as one recovery copy and clears the in-memory
        // guide.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "Deleted", id), "*.guide"));
        Assert.Null(RoutePlanner.Guide);
    }

    [Fact]
    public void ChatCommandOpensThePlannerWithoutTouchingExcavation()
    {
        using var w = new World();
        // A visible menu blocks the command; finally resets the flag so no later step sees a menu.
        Menu.m_visible = true;
        try { Assert.Contains("Chat: Close other menus and focus the game before opening the planner.", w.Run("chat /thcompanion")); }
        finally { Menu.m_visible = false; }
        Assert.Contains("Chat: Opening local planner. Excavation state is unchanged.", w.Run("chat /thcompanion"));
        w.Run("frame");
        Assert.True(CanalMode.Selected);
        Assert.False(ExcavationMode.Enabled);
        Assert.True(Shows("label: PLANNING ONLY - excavation is OFF"));
        // Any argument after the command gets the usage line instead.
        Assert.Contains("Chat: Usage: /thcompanion (in chat)", w.Run("chat /thcompanion now"));
        // F7 leaves Canal and closes the planner.
        Assert.Contains("HUD: Pickaxe: round digs", w.Run("key F7"));
        Assert.Empty(GUI.Screen);
    }

    [Fact]
    public void CaptureTogglesOnFreshPressesAndDrainsAfterRelease()
    {
        var c = new PlannerCaptureState();
        // The first two Tick arguments are always true here; the rest are other UI, modal, key
        // held and mouse held, in that order.
        void Tick(bool held, bool mouse = false, bool modal = false, bool otherUi = false) => c.Tick(true, true, otherUi, modal, held, mouse);
        Tick(true);
        Assert.False(c.Capturing); // a key already held when first seen does not toggle
        Tick(false); Tick(true);
        Assert.True(c.Capturing);
        Tick(true);
        Assert.True(c.Capturing); // holding does not toggle again
        // A fresh press while capturing moves into draining instead of dropping straight to idle.
        Tick(false); Tick(true, mouse: true);
        Assert.False(c.Capturing);
        Assert.True(c.Draining);
        // Draining lasts while the mouse is down and then for two released ticks; the third
        // released tick clears blocking.
        Tick(false, mouse: true); Tick(false, mouse: true); Tick(false, mouse: true);
        Assert.True(c.Blocking); // drains while the mouse is held
        Tick(false); Tick(false);
        Assert.True(c.Draining);
        Tick(false);
        Assert.False(c.Blocking);
        // Modal captures at once; other UI drops it; a mode switch resets the toggle.
        Tick(false, modal: true);
        Assert.True(c.Capturing);
        Tick(false, modal: true, otherUi: true);
        Assert.False(c.Capturing);
        Assert.True(c.Draining);
        Tick(false, modal: true);
        Tick(true);
        Assert.False(c.Capturing);
        c.Suspend();
        Assert.False(c.Capturing);
    }

    /// <summary>
    /// Tick takes allowed, pressed, cancel and limit. A point counts only after Begin and after the
    /// button has been seen released, one per press. A disallowed target, a cancel or a reached
    /// limit ends placement without adding a point.
    /// </summary>
    [Fact]
    public void PlacementArmsAfterReleaseAndEndsOnCancelOrLimit()
    {
        var p = new PlannerPlacementState();
        Assert.False(p.Tick(true, true, false, false));
        p.Begin();
        Assert.False(p.Tick(true, true, false, false)); // the Add click is still held
        Assert.False(p.Tick(true, false, false, false));
        Assert.True(p.Tick(true, true, false, false));
        Assert.False(p.Tick(true, true, false, false)); // one point per press
        foreach (var (allowed, cancel, limit) in new[] { (false, false, false), (true, true, false), (true, false, true) })
        {
            // Each case re-arms with Begin and a released tick, so only the rejecting input
            // decides the result.
            p.Begin(); p.Tick(true, false, false, false);
            Assert.False(p.Tick(allowed, true, cancel, limit));
            Assert.False(p.Active);
        }
    }

    /// <summary>
    /// The limit is reached at 16 points or a 96 m route: 16 points 2 m apart reach it and 15 do
    /// not. Two points 96 m apart reach it, and 95.99 m apart do not.
    /// </summary>
    [Theory]
    [InlineData(16, 2.0, true)]
    [InlineData(15, 2.0, false)]
    [InlineData(2, 96.0, true)]
    [InlineData(2, 95.99, false)]
    public void PlacementLimitIsSixteenPointsOrNinetySixMetres(int count, double spacing, bool limit) =>
        Assert.Equal(limit, PlannerPlacementState.AtLimit(Enumerable.Range(0, count).Select(i => P(i * spacing, 0)).ToArray()));

    /// <summary>
    /// The draft starts as 0,0 and 10,0. 12,0 is accepted. 10.5,1 is about 1.12 m from the last
    /// point. NaN is an invalid target. With 10,5 and 5,5 added, 5,-5 cuts the first leg at 5,0.
    /// With 96,0 added, the route already spans 96 m, so the next point hits the limit.
    /// </summary>
    [Theory]
    [InlineData(12.0, 0.0, "")]
    [InlineData(10.5, 1.0, "Keep adjacent points at least 2 m apart.")]
    [InlineData(double.NaN, 0.0, "Invalid target.")]
    [InlineData(5.0, -5.0, "Route crosses or doubles back onto itself.")]
    [InlineData(99.0, 0.0, "Guide limit reached; finish this guide or plan a continuation.")]
    public void NextPointIsCheckedAgainstTheDraft(double x, double z, string reason)
    {
        var d = new RouteDraft();
        d.Add(P(0, 0)); d.Add(P(10, 0));
        if (z < 0) { d.Add(P(10, 5)); d.Add(P(5, 5)); }
        if (x > 90) d.Add(P(96, 0));
        Assert.Equal(reason, PlannerPlacementState.RejectNext(d, P(x, z)));
    }

    [Fact]
    public void ConfirmationsGoStaleAndAStalePreviewIsRefused()
    {
        var delete = new GuideDeleteConfirmation();
        delete.Begin("1-2", 3);
        Assert.True(delete.Matches("1-2", 3));
        Assert.False(delete.Matches("1-2", 4));
        Assert.False(delete.Matches("1-3", 3));
        delete.Cancel();
        Assert.False(delete.Matches("1-2", 3));

        var settings = new RouteSettings { BottomWidth = 4, BankRun = 3, CornerRadius = 6 };
        // The two surfaces are equal in content but are distinct objects, which the continuation
        // check tells apart.
        RouteSurface guide = RouteCoreTests.Surface(settings), same = RouteCoreTests.Surface(settings);
        var next = new GuideContinuationConfirmation();
        // Begin refuses a null guide outright.
        Assert.Throws<InvalidOperationException>(() => next.Begin("1-2", 1, null));
        next.Begin("1-2", 1, guide);
        Assert.True(next.Matches("1-2", 1, guide));
        Assert.False(next.Matches("1-2", 1, same)); // equal content, another instance
        Assert.False(next.Matches("1-2", 2, guide));

        var draft = new RouteDraft { Settings = settings };
        draft.Add(P(0, 0)); draft.Add(P(12, 0));
        var preview = draft.Prepare(30);
        for (int i = 0; i < preview.Heights.Length; i++) preview.Set(i, 34);
        // Moving a point after Prepare makes the filled preview stale, so Confirm throws and
        // nothing is confirmed.
        draft.Move(1, P(12, 1));
        Assert.Equal("Draft changed; preview again.", Assert.Throws<ArgumentException>(() => draft.Confirm(preview)).Message);
        Assert.Null(draft.Confirmed);
    }
}
