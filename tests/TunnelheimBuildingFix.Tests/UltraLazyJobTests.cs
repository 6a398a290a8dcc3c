/*
 * Tests of UltraLazyJob, driven by a scripted executor that stands in for terrain, receipts and
 * scenery. Start builds a plan over a flat surface where every sample is 34. It then requests
 * confirmation and confirms at the executor's clock, which gives a running job. Tick moves that
 * clock forward by one Interval before each job tick, so the tests control time precisely. The
 * cases cover the confirmation checks, the cut budget, receipt timeouts, pause and continue, and
 * the rule that scenery must be cleared before a cut is applied.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TunnelheimBuildingFix.Tests;

public class UltraLazyJobTests
{
    /// <summary>A terrain that lowers to each cut's bottom; receipts and scenery answers are set by the test.</summary>
    internal sealed class Executor : IUltraLazyExecutor, IUltraLazySceneryExecutor
    {
        public double Now;
        public bool Free = true;
        public readonly Dictionary<(double, double), double> Ground = new();
        /// <summary>
        /// An empty string lets CheckCut pass. Any other text is returned as the refusal, and the
        /// job pauses with that text as its reason.
        /// </summary>
        public string Rejection = "";
        public UltraLazyReceipt Receipt = UltraLazyReceipt.Saved;
        /// <summary>
        /// Each PrepareScenery call dequeues one queued answer. Once the queue is empty it reports
        /// None, so scenery is only met on the ticks the test has queued.
        /// </summary>
        public Queue<UltraLazySceneryResult> Scenery = new();
        public UltraLazyReceipt SceneryReceipt = UltraLazyReceipt.Saved;
        public int Applied, Probed;
        /// <summary>
        /// This is the context captured when confirmation is requested. Changing one of its fields
        /// afterwards, such as Session, makes Confirm fail against the changed copy.
        /// </summary>
        public readonly UltraLazyContext Live = new() { Session = "s", GuideToken = "g", Alive = true, ExcavationOn = true, CanalSelected = true, Focused = true, StopControlAvailable = true, Authority = true, Ready = true };
        public bool FreeNoDropsPolicy => Free;
        public UltraLazyContext Context() => Live;
        public double Seconds => Now;
        public bool Unloaded;
        /// <summary>
        /// Setting Unloaded makes every read throw the terrain-unavailable exception. Otherwise a
        /// point no cut has touched reads 34, which matches the flat surface Start builds.
        /// </summary>
        public double ReadSurface(RoutePoint p) => Unloaded ? throw new UltraLazyTerrainUnavailableException("Next work terrain is unavailable.") : Ground.TryGetValue((p.X, p.Z), out var h) ? h : 34;
        /// <summary>
        /// Probed counts every feasibility check, so a test can tell how many times the same sample
        /// was rechecked.
        /// </summary>
        public string CheckCut(UltraLazyCut cut) { Probed++; return Rejection; }
        /// <summary>
        /// The cut's lowest point, cut.Y minus cut.Radius, is stored as the new ground at its
        /// centre, so the next read at that point sees lowered terrain.
        /// </summary>
        public UltraLazyApplyResult ApplyFreeCut(UltraLazyCut cut, out string reason) { reason = "ok"; Applied++; Ground[(cut.Point.X, cut.Point.Z)] = cut.Y - cut.Radius; return UltraLazyApplyResult.Accepted; }
        public UltraLazyReceipt VerifySaved(UltraLazyCut cut) => Receipt;
        public UltraLazySceneryResult PrepareScenery(UltraLazyCut cut, out string reason) { reason = "tree"; return Scenery.Count > 0 ? Scenery.Dequeue() : UltraLazySceneryResult.None; }
        public UltraLazyReceipt VerifyScenery(out string reason) { reason = ""; return SceneryReceipt; }
    }

    /// <summary>
    /// The plan is built in chunks of 64 until Built, because Request refuses a plan that is not
    /// built. Confirm runs at the same clock reading as Request. maxCuts caps the number of
    /// verified cuts before the job pauses.
    /// </summary>
    static UltraLazyJob Start(Executor e, double size = 6, int maxCuts = 20000)
    {
        var surface = RouteCoreTests.Surface(new RouteSettings { BottomWidth = 4, Depth = 2, BankRun = 3, CornerRadius = 6 });
        for (int i = 0; i < surface.Heights.Length; i++) surface.Set(i, 34);
        var plan = new UltraLazyPlan(surface, size);
        while (!plan.Built) plan.BuildStep(64);
        var confirmation = new UltraLazyConfirmation();
        confirmation.Request(plan, e.Live, e.Now);
        return confirmation.Confirm(e, e.Now, maxCuts);
    }

    /// <summary>
    /// Advancing by exactly one Interval per tick means that n ticks span n times Interval seconds
    /// of executor time.
    /// </summary>
    static void Tick(UltraLazyJob job, Executor e, int times = 1) { for (int i = 0; i < times; i++) { e.Now += UltraLazyJob.Interval; job.Tick(); } }

    [Fact]
    public void ConfirmationNeedsABuiltPlanAndTheSameContext()
    {
        var e = new Executor();
        var plan = new UltraLazyPlan(RouteCoreTests.Surface(new RouteSettings { BottomWidth = 4, BankRun = 3, CornerRadius = 6 }), 6);
        var confirmation = new UltraLazyConfirmation();
        // Requesting confirmation on a plan that is not yet built throws before anything is
        // stored.
        Assert.Throws<ArgumentException>(() => confirmation.Request(plan, e.Live, 0));
        while (!plan.Built) plan.BuildStep(64);
        confirmation.Request(plan, e.Live, 0);
        e.Live.Session = "other";
        // The session is changed between Request and Confirm, so Confirm throws. The pending
        // request is dropped as well, so it cannot be confirmed later.
        Assert.Equal("Player/world session changed.", Assert.Throws<InvalidOperationException>(() => confirmation.Confirm(e, 1)).Message);
        Assert.False(confirmation.Pending);
    }

    [Fact]
    public void AutoSizedCutsRunAndStopAtTheBudget()
    {
        var e = new Executor();
        var job = Start(e, 6, 2);
        Tick(job, e);
        // The first sample is cut at the plan's own auto radius, not refused as a manual cutter size.
        Assert.Equal(UltraLazyState.WaitingForTerrain, job.State);
        // Over six more ticks, two cuts are saved and verified. The budget of 2 then pauses the
        // job, and CanContinue stays false, so it cannot be resumed past the limit.
        Tick(job, e, 6);
        Assert.Equal(2, job.VerifiedCuts);
        Assert.Equal(UltraLazyState.Paused, job.State);
        Assert.StartsWith("Bounded operation limit reached", job.Reason);
        Assert.False(job.CanContinue);
    }

    [Fact]
    public void ReceiptTimeoutFaults()
    {
        var e = new Executor { Receipt = UltraLazyReceipt.Pending };
        var job = Start(e);
        // The tick count covers the whole timeout span plus two more ticks, so the pending receipt
        // outlasts the timeout whichever tick submitted the cut.
        Tick(job, e, 2 + (int)(UltraLazyJob.ReceiptTimeout / UltraLazyJob.Interval));
        Assert.Equal(UltraLazyState.Faulted, job.State);
        Assert.StartsWith("Timed out verifying saved operation.", job.Reason);
        // The cut was submitted but never confirmed as saved, so it stays flagged as unverified.
        Assert.True(job.UnverifiedCut);
    }

    [Fact]
    public void PausedJobContinuesOnlyOnRequest()
    {
        var e = new Executor { Rejection = "Too close to the next cut." };
        var job = Start(e);
        Tick(job, e);
        Assert.Equal(UltraLazyState.Paused, job.State);
        Assert.True(job.CanContinue);
        // More ticks while paused change nothing, so the job never resumes on its own.
        Tick(job, e, 3);
        Assert.Equal(UltraLazyState.Paused, job.State);
        // Continue rechecks the next cut and fails with the same reason while the rejection
        // stands.
        Assert.False(job.Continue(out string reason));
        Assert.Equal("Too close to the next cut.", reason);
        e.Rejection = "";
        Assert.True(job.Continue(out _));
        Assert.Equal(UltraLazyState.Running, job.State);
        Tick(job, e);
        // After a successful Continue, a single tick applies exactly one cut.
        Assert.Equal(1, e.Applied);
        // Terrain unloaded after the save: paused for a retry, not faulted.
        e.Unloaded = true;
        Tick(job, e);
        Assert.Equal(UltraLazyState.Paused, job.State);
        Assert.StartsWith("Next work terrain is unavailable.", job.Reason);
        e.Unloaded = false;
        Assert.True(job.Continue(out _));
    }

    [Fact]
    public void SceneryIsClearedAndVerifiedBeforeTheCut()
    {
        var e = new Executor();
        // The first scenery answer is Submitted, so the first sample has an object to clear before
        // it can be cut.
        e.Scenery.Enqueue(UltraLazySceneryResult.Submitted);
        var job = Start(e);
        Tick(job, e);
        // The job waits for the scenery receipt, and no cut has been applied yet.
        Assert.Equal(UltraLazyState.WaitingForScenery, job.State);
        Assert.True(job.UnverifiedScenery);
        Assert.Equal(0, e.Applied);
        Tick(job, e);
        // Saved: counted, and the same sample is probed again and cut.
        Assert.Equal(1, job.VerifiedScenery);
        Assert.False(job.UnverifiedScenery);
        // Probed reaches 2 because the sample is checked once before clearing and once again after
        // the scenery is saved.
        Assert.Equal(2, e.Probed);
        Assert.Equal(1, e.Applied);

        // A rejected scenery answer pauses the job, and the job can still be continued.
        e.Scenery.Enqueue(UltraLazySceneryResult.Rejected);
        Tick(job, e, 2);
        Assert.Equal(UltraLazyState.Paused, job.State);
        Assert.True(job.CanContinue);

        var uncertain = new Executor();
        uncertain.Scenery.Enqueue(UltraLazySceneryResult.Submitted);
        // An uncertain scenery receipt faults the job instead of pausing it, and leaves the
        // clearing flagged as unverified.
        uncertain.SceneryReceipt = UltraLazyReceipt.Uncertain;
        var faulted = Start(uncertain);
        Tick(faulted, uncertain, 2);
        Assert.Equal(UltraLazyState.Faulted, faulted.State);
        Assert.True(faulted.UnverifiedScenery);
    }
}
