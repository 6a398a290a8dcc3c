/*
 * Runs a confirmed terrain-cutting plan as a polled state machine. Each Tick walks the plan's
 * section queues and reads the current surface at a node. It asks the plan for a cut, has the
 * executor check it, clears any overlapping scenery, submits the cut, and then waits across later
 * ticks for the executor to confirm the save. After every executor call the job rechecks that the
 * world context still matches the copy taken at construction and that the free/no-drops policy
 * holds; a mismatch stops the job. Recoverable problems pause the job, uncertain mutations fault
 * it, and only Continue moves a paused job back to Running.
 */
using System;

namespace TunnelheimBuildingFix
{
   public enum UltraLazyApplyResult { Accepted=0, RejectedBeforeMutation=1, Uncertain=2, NoDensityChange=3 }
   public enum UltraLazyReceipt { Pending=0, Saved=1, Rejected=2, Uncertain=3 }
   public enum UltraLazyState { Preparing, AwaitingConfirmation, Running, WaitingForTerrain, Paused,
      Stopped, Completed, Faulted, WaitingForScenery }
   public enum UltraLazySceneryResult { None, Submitted, Rejected, Uncertain }
   public interface IUltraLazyExecutor
   {
      // UltraLazyTerrainUnavailableException pauses the job for deliberate retry.
      // Other exceptions are uncertain and fault without retry.
      bool FreeNoDropsPolicy { get; }
      /// <summary>
      /// Rejection on the returned context, compared with the job's stored copy, yields an empty
      /// string when the world still matches and a reason otherwise.
      /// </summary>
      UltraLazyContext Context();
      double Seconds { get; }
      double ReadSurface(RoutePoint point);
      /// <summary>
      /// An empty string accepts the cut; any other text becomes the pause reason.
      /// </summary>
      string CheckCut(UltraLazyCut cut);
      UltraLazyApplyResult ApplyFreeCut(UltraLazyCut cut,out string reason);
      /// <summary>
      /// Polled once per interval while it returns Pending, until ReceiptTimeout after submission.
      /// </summary>
      UltraLazyReceipt VerifySaved(UltraLazyCut cut);
   }
   /// <summary>
   /// Removes scenery that overlaps a cut before the cut itself; the job polls the removal like a
   /// saved cut.
   /// </summary>
   public interface IUltraLazySceneryExecutor
   {
      /// <summary>
      /// None means nothing needed removing, so the cut proceeds at once; Submitted makes the job
      /// wait on VerifyScenery.
      /// </summary>
      UltraLazySceneryResult PrepareScenery(UltraLazyCut cut,out string reason);
      UltraLazyReceipt VerifyScenery(out string reason);
   }
   public sealed class UltraLazyJob
   {
      private readonly UltraLazyPlan plan; private readonly UltraLazyContext expected;
      private readonly IUltraLazyExecutor executor;
      /// <summary>
      /// Caps supplied by the constructor: total accepted cuts for the job, and accepted cuts at
      /// one node; reaching either pauses the job for good.
      /// </summary>
      private readonly int cutLimit, nodeLimit;
      /// <summary>
      /// section and offset index the plan's queues; nodeCuts counts accepted cuts at the current
      /// node and is reset by AdvanceNode.
      /// </summary>
      private int section, offset, nodeCuts;
      /// <summary>
      /// next is the earliest clock time at which Tick acts again; receiptDeadline bounds save
      /// polling; lastTime starts at negative infinity so the first clock reading passes the
      /// monotonic check.
      /// </summary>
      private double next, receiptDeadline, lastTime=double.NegativeInfinity;
      /// <summary>
      /// Cut whose save is polled by VerifySaved and whose Before height is compared with the
      /// surface after the save.
      /// </summary>
      private UltraLazyCut pending;
      /// <summary>
      /// Set only when a limit is hit and never cleared, which keeps CanContinue false.
      /// </summary>
      private bool budgetExhausted;
      public const int MaxProbesPerTick=8;
      public const int MaxCutsPerJob=20000, MaxCutsPerNode=256;
      public const double Interval=0.25, ScanBudgetSeconds=0.002, ReceiptTimeout=10.0;
      /// <summary>
      /// Starting in Running with next at zero lets the first Tick probe without waiting an
      /// interval, given a non-negative clock.
      /// </summary>
      public UltraLazyState State { get; private set; }=UltraLazyState.Running;
      public string Reason { get; private set; }="";
      public int AcceptedCuts { get; private set; }
      public int VerifiedCuts { get; private set; }
      public bool UnverifiedCut { get; private set; }
      public int VerifiedScenery { get; private set; }
      public bool UnverifiedScenery { get; private set; }
      public int VisitedNodes { get; private set; }
      public int ResidualNodes { get; private set; }
      /// <summary>
      /// Node being examined; it is cleared when the cursor advances, and NextWorkHeight holds the
      /// node's original height until the current surface is read.
      /// </summary>
      public RoutePoint? NextWorkPoint { get; private set; }
      public double NextWorkHeight { get; private set; }
      /// <summary>
      /// Once a cut or scenery removal is unverified or the budget is spent, a paused job stays
      /// paused for good.
      /// </summary>
      public bool CanContinue { get { return State==UltraLazyState.Paused && !UnverifiedCut && !UnverifiedScenery && !budgetExhausted; } }

      // This deliberately explicit restart is the only path from the exception-
      // safe Pause state back to Running. It rechecks the exact same world/frame
      // and concrete cut before testing the next row; faults and budget
      // exhaustion are never resumed by this call.
      public bool Continue(out string reason)
      {
         reason="";
         if (!CanContinue)
         { reason="This job cannot continue. Stopped, changed, completed or uncertain jobs require review; budgets are not reset."; return false; }
         try
         {
            reason=executor.Context().Rejection(expected);
            if (reason.Length>0) { Stop(reason); return false; }
            if (!executor.FreeNoDropsPolicy)
            { reason="Free/no-drops policy unavailable."; Stop(reason); return false; }
            // A paused job keeps its cursor on the node it stopped at; if that position does not
            // exist there is nothing to recheck.
            if (section>=plan.SectionCount || offset>=plan.Count(section))
            { reason="Queue cursor unavailable."; Stop(reason); return false; }
            RoutePoint p=plan.Surface.Node(plan.Node(section,offset));
            double before=executor.ReadSurface(p);
            if (!RouteMath.Finite(before)) throw new Exception("Invalid current terrain height.");
            double y,r;
            // When the plan needs no cut here, reason keeps the empty value from the context
            // check, so the job resumes and the next Tick advances past this node.
            if (plan.TryCut(p.X,p.Z,before,out y,out r))
               reason=executor.CheckCut(new UltraLazyCut(p,before,y,r,section,plan.Node(section,offset)));
            // Stop is public and the executor calls above run outside this class, so the state is
            // tested again before anything is changed.
            if (!CanContinue) { reason="Continuation was cancelled during validation."; return false; }
            string latest=executor.Context().Rejection(expected);
            if (latest.Length>0) { reason=latest; Stop(reason); return false; }
            if (reason.Length>0) { Pause(reason); return false; }
            double now=executor.Seconds;
            // The clock must be finite and no earlier than the last reading, the same rule Tick
            // enforces.
            if (!RouteMath.Finite(now) || now<lastTime) { Fault("Invalid scheduler clock."); reason=Reason; return false; }
            State=UltraLazyState.Running;
            // Waits one interval before the first probe, which rechecks this same node.
            next=now+Interval;
            lastTime=now;
            Reason="Continue requested explicitly; rechecking current terrain before each cut.";
            return true;
         }
         catch (Exception e)
         { reason=e.GetBaseException().Message; if (State==UltraLazyState.Paused) Pause(reason); return false; }
      }
      /// <summary>
      /// One-based section number for display, capped at SectionCount once the cursor has run past
      /// the last section.
      /// </summary>
      public int CurrentSection { get { return Math.Min(section+1,plan.SectionCount); } }
      public int Sections { get { return plan.SectionCount; } }
      /// <summary>
      /// With no candidate nodes the job counts as fully done; otherwise, for example, 30 visited
      /// of 120 candidates gives 0.25.
      /// </summary>
      public double Progress { get { return plan.CandidateNodes==0?1:(double)VisitedNodes/plan.CandidateNodes; } }
      // The object is deliberately constructed only by short-lived confirmation.
      internal UltraLazyJob(UltraLazyPlan p,UltraLazyContext c,IUltraLazyExecutor e,int maxCuts,int maxNodeCuts)
      { plan=p;expected=c.Copy();executor=e;cutLimit=maxCuts;nodeLimit=maxNodeCuts; }
      /// <summary>
      /// Completed and Faulted are final and are not overwritten; stopping while a cut awaits
      /// verification adds a warning to the reason.
      /// </summary>
      public void Stop(string reason="Stopped by user; completed edits remain.") { if (State!=UltraLazyState.Completed && State!=UltraLazyState.Faulted) { State=UltraLazyState.Stopped;Reason=reason+(UnverifiedCut?" Last submitted cut is not yet save-verified; preserve evidence and reconcile before retrying.":""); } }
      private void Pause(string reason) { State=UltraLazyState.Paused;Reason=reason+(budgetExhausted?" Review the completed work before starting a new job.":" Resolve this condition, then choose Continue / Retry. No automatic resume."); }
      private void Fault(string reason) { State=UltraLazyState.Faulted;Reason=reason+" Preserve evidence; do not retry an uncertain mutation."; }
      /// <summary>
      /// Shared guard after each executor call: it returns false if the state has left the active
      /// states, and stops the job when the policy or the world context no longer holds.
      /// </summary>
      private bool CheckContext()
      {
         if (State!=UltraLazyState.Running && State!=UltraLazyState.WaitingForTerrain && State!=UltraLazyState.WaitingForScenery) return false;
         if (!executor.FreeNoDropsPolicy) { Stop("Free/no-drops execution policy unavailable."); return false; }
         string actual=executor.Context().Rejection(expected);
         if (actual.Length>0) { Stop(actual); return false; }
         return true;
      }
      /// <summary>
      /// Moves to the next queued node, counts the node left behind as visited and resets the
      /// per-node cut count.
      /// </summary>
      private void AdvanceNode()
      { offset++;VisitedNodes++;nodeCuts=0;NextWorkPoint=null; }
      public void Tick()
      {
         if (State!=UltraLazyState.Running && State!=UltraLazyState.WaitingForTerrain && State!=UltraLazyState.WaitingForScenery) return;
         try
         {
            double now=executor.Seconds;
            // The clock is checked on every active tick, before the interval gate, so a backward
            // or non-finite reading faults the job even between actions.
            if (!RouteMath.Finite(now) || now<lastTime) { Fault("Invalid scheduler clock."); return; }
            lastTime=now;
            if (!CheckContext() || now<next) return;
            if (State==UltraLazyState.WaitingForScenery)
            {
               // Polled like a saved cut; once the removal is saved, the same sample is probed again.
               string detail;
               // The cast holds because WaitingForScenery is entered only from the
               // IUltraLazySceneryExecutor branch below.
               UltraLazyReceipt removal=((IUltraLazySceneryExecutor)executor).VerifyScenery(out detail);
               if (!CheckContext()) return;
               if (removal==UltraLazyReceipt.Pending)
               {
                  // The deadline was set when the removal was submitted; for example, a removal
                  // submitted at 100.0 and still pending at 110.0 faults.
                  if (now>=receiptDeadline) Fault("Timed out verifying scenery removal.");
                  else next=now+Interval;
                  return;
               }
               if (removal!=UltraLazyReceipt.Saved) { Fault("Scenery removal was not verifiably saved. "+detail); return; }
               // Falls through to the scan loop in this same tick, since the state is now Running.
               UnverifiedScenery=false;VerifiedScenery++;State=UltraLazyState.Running;
            }
            if (State==UltraLazyState.WaitingForTerrain)
            {
               UltraLazyReceipt receipt=executor.VerifySaved(pending);
               if (!CheckContext()) return;
               if (receipt==UltraLazyReceipt.Pending)
               {
                  if (now>=receiptDeadline) Fault("Timed out verifying saved operation.");
                  else next=now+Interval;
                  return;
               }
               if (receipt!=UltraLazyReceipt.Saved)
               { Fault("Submitted operation was not verifiably saved."); return; }
               UnverifiedCut=false;VerifiedCuts++;
               double after=executor.ReadSurface(pending.Point);
               if (!CheckContext()) return;
               if (!RouteMath.Finite(after)) { Fault("Invalid post-operation surface."); return; }
               // A save that lowered the surface by less than 0.04 counts as no progress; for
               // example, before 10.00 and after 9.97 gives 9.97 > 9.96, so the node is counted as
               // residual and skipped rather than cut again.
               if (after>pending.Before-0.04) { ResidualNodes++;AdvanceNode();State=UltraLazyState.Running;Reason="Saved voxel-scale cut had no measurable surface lowering; that sample is deferred to manual review."; return; }
               // After a real lowering the node is not advanced, so the scan loop below probes it
               // again and may cut further.
               State=UltraLazyState.Running;
            }
            // Both the probe count and ScanBudgetSeconds of executor clock time bound the work
            // done in one tick.
            double start=executor.Seconds;
            for (int probes=0;probes<MaxProbesPerTick;probes++)
            {
               if (!CheckContext()) return;
               if (executor.Seconds-start>=ScanBudgetSeconds) return;
               // Skips empty and finished sections, resetting offset for each new one.
               while (section<plan.SectionCount && offset>=plan.Count(section)) { section++;offset=0; }
               if (section>=plan.SectionCount)
               { State=UltraLazyState.Completed;Reason="Scanned all queued guide nodes; "+ResidualNodes+" samples need manual surface review. Residual voxel roughness is possible.";return; }
               int node=plan.Node(section,offset);
               RoutePoint p=plan.Surface.Node(node);
               NextWorkPoint=p;NextWorkHeight=plan.Surface.Original[node];
               double current;
               try { current=executor.ReadSurface(p); }
               catch (UltraLazyTerrainUnavailableException e) { Pause(e.Message);return; }
               NextWorkHeight=current;
               if (!CheckContext()) return;
               if (!RouteMath.Finite(current)) { Fault("Invalid terrain height.");return; }
               double y,r;
               // No cut is needed here, so the node is done and the loop moves on within the same
               // tick.
               if (!plan.TryCut(p.X,p.Z,current,out y,out r)) { AdvanceNode();continue; }
               // The limits are checked only when a cut is actually needed, so a job can complete
               // without reaching them.
               if (AcceptedCuts>=cutLimit || nodeCuts>=nodeLimit)
               { budgetExhausted=true;Pause("Bounded operation limit reached; this job cannot continue.");return; }
               var cut=new UltraLazyCut(p,current,y,r,section,node);
               string rejection=executor.CheckCut(cut);
               if (!CheckContext()) return;
               if (rejection.Length>0) { Pause(rejection);return; }
               // Overlapping scenery is removed and verified before the cut is applied.
               if (executor is IUltraLazySceneryExecutor scenery)
               {
                  string sceneryReason;
                  UltraLazySceneryResult removal=scenery.PrepareScenery(cut,out sceneryReason);
                  if (!CheckContext()) return;
                  if (removal==UltraLazySceneryResult.Rejected) { Pause(sceneryReason);return; }
                  if (removal==UltraLazySceneryResult.Submitted)
                  { UnverifiedScenery=true;State=UltraLazyState.WaitingForScenery;Reason=sceneryReason;next=executor.Seconds+Interval;receiptDeadline=executor.Seconds+ReceiptTimeout;return; }
                  // Any other result, such as Uncertain, leaves the removal unverified, which
                  // blocks Continue.
                  if (removal!=UltraLazySceneryResult.None) { UnverifiedScenery=true;Fault(sceneryReason);return; }
               }
               // Marked unverified before submission so that an exception from ApplyFreeCut,
               // caught below, faults with the cut still flagged.
               pending=cut;UnverifiedCut=true;
               string applyReason;
               UltraLazyApplyResult result=executor.ApplyFreeCut(cut,out applyReason);
               if (result==UltraLazyApplyResult.Uncertain) { Fault(applyReason);return; }
               // The node is deferred rather than paused on, and the next probe waits a full
               // interval.
               if (result==UltraLazyApplyResult.NoDensityChange) { UnverifiedCut=false;ResidualNodes++;AdvanceNode();next=executor.Seconds+Interval;Reason="Native cut made no density change; sample deferred to manual review.";return; }
               // Nothing was changed, so the flag is cleared and the pause stays resumable.
               if (result==UltraLazyApplyResult.RejectedBeforeMutation) { UnverifiedCut=false;Pause(applyReason);return; }
               if (result!=UltraLazyApplyResult.Accepted) { Fault("Unknown operation result.");return; }
               // The node is not advanced; after verification the same node is probed again, up to
               // nodeLimit accepted cuts.
               AcceptedCuts++;nodeCuts++;pending=cut;UnverifiedCut=true;next=executor.Seconds+Interval;
               receiptDeadline=executor.Seconds+ReceiptTimeout;
               // A Stop raised during ApplyFreeCut is kept; the job then stays stopped with the
               // cut still flagged as unverified.
               if (State==UltraLazyState.Stopped) return;
               State=UltraLazyState.WaitingForTerrain;
               return;
            }
         }
         catch (UltraLazyTerrainUnavailableException e) { Pause(e.Message); }
         catch (Exception e) { Fault(e.GetBaseException().Message); }
      }
   }
}
