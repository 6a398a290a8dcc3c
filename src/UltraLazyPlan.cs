/*
 * Builds the per-section work queues that UltraLazyJob walks. The constructor validates a route
 * surface, checks its path against one recompiled from its control points and keeps private
 * copies. BuildStep then classifies the grid samples a few at a time. Each sample is matched to
 * its nearest point on the path polyline, and samples close enough to the channel are queued in
 * the section that covers that distance along the path. The job reads the queues through Count and
 * Node, section by section.
 */
using System;
using System.Collections.Generic;

namespace TunnelheimBuildingFix
{
   public sealed class UltraLazyPlan
   {
      internal readonly RouteSurface Surface;
      private readonly List<int>[] sections;
      /// <summary>
      /// Index of the next grid sample BuildStep will classify; it only grows.
      /// </summary>
      private int cursor;
      public const double SectionLength = 4.0;
      public int Scanned { get { return cursor; } }
      public int TotalNodes { get { return Surface.Heights.Length; } }
      /// <summary>
      /// Counted as samples are queued, so its value is final only once Built is true.
      /// </summary>
      public int CandidateNodes { get; private set; }
      public int SectionCount { get { return sections.Length; } }
      public bool Built { get { return cursor == TotalNodes; } }
      public double Length { get; }
      public double Size { get; }
      public double FootprintWidth { get { return Surface.Settings.BottomWidth + 2.0 * Surface.Settings.BankRun; } }

      public UltraLazyPlan(RouteSurface source, double size)
      {
         CanalCutLimits.Validate(size);
         // The grid must be at least 2 by 2 with at most 80000 samples and a step of exactly 0.5;
         // the products are taken as long so that large NX and NZ cannot overflow int.
         if (source == null || source.Version != 1 || source.Step != 0.5 || source.NX < 2 ||
             source.NZ < 2 || (long)source.NX * source.NZ > 80000 || source.Heights == null ||
             source.Original == null || source.Heights.Length != (long)source.NX * source.NZ ||
             source.Original.Length != source.Heights.Length || !RouteMath.Finite(source.X0) ||
             !RouteMath.Finite(source.Z0) || !RouteMath.Finite(source.Sea))
            throw new ArgumentException("Invalid guide bounds.");
         source.Settings.Validate();
         RoutePoint[] path = RouteMath.Compile(source.Controls);
         if (source.Path == null || path.Length != source.Path.Length)
            throw new ArgumentException("Guide path mismatch.");
         // The stored path must match the one compiled from the controls point for point, within
         // 1E-8.
         for (int i = 0; i < path.Length; i++)
            if (RoutePoint.Distance(path[i], source.Path[i]) > 1E-8)
               throw new ArgumentException("Guide path mismatch.");
         // The arrays are cloned so that later changes to the source arrays do not affect this
         // plan.
         Surface = new RouteSurface{Version=source.Version, Revision=source.Revision, NX=source.NX,
            NZ=source.NZ, X0=source.X0, Z0=source.Z0, Step=source.Step, Sea=source.Sea,
            Settings=source.Settings.Copy(), Controls=(RoutePoint[])source.Controls.Clone(), Path=path,
            Original=(double[])source.Original.Clone(), Heights=(double[])source.Heights.Clone()};
         double length = 0.0;
         for (int i = 1; i < path.Length; i++) length += RoutePoint.Distance(path[i - 1], path[i]);
         Length = length;
         Size = size;
         // One section per 4 units of path, rounded up and at least one; for example, length 10
         // gives 3 sections and length 0 gives 1.
         sections = new List<int>[System.Math.Max(1, (int)System.Math.Ceiling(length / SectionLength))];
         for (int i=0;i<sections.Length;i++) sections[i]=new List<int>();
      }

      public void BuildStep(int maxNodes=32)
      {
         // Between 1 and 64 samples per call; the range end is capped at TotalNodes, so calls made
         // after Built do nothing.
         if (maxNodes<1 || maxNodes>64)
            throw new ArgumentOutOfRangeException("maxNodes");
         int end=System.Math.Min(TotalNodes, cursor+maxNodes);
         while (cursor<end)
         {
            RoutePoint p=Surface.Node(cursor);
            double best=double.PositiveInfinity, best0=0.0, run=0.0;
            // Projects the sample onto each segment with u clamped to the segment; best0 keeps the
            // distance along the path to the nearest projection, a zero-length segment projects to
            // its start, and the strict comparison keeps the earlier segment on ties.
            for (int i=1;i<Surface.Path.Length;i++)
            {
               RoutePoint a=Surface.Path[i-1], b=Surface.Path[i];
               double dx=b.X-a.X, dz=b.Z-a.Z, len=RoutePoint.Distance(a,b);
               double u=len<1E-12 ? 0 : RouteMath.Clamp(((p.X-a.X)*dx+(p.Z-a.Z)*dz)/(len*len),0,1);
               double d=RoutePoint.Distance(p, RoutePoint.Lerp(a,b,u));
               if (d<best){best=d;best0=run+u*len;}
               run+=len;
            }
            double original=Surface.Original[cursor], height=Surface.Heights[cursor];
            // The stored height must equal Target, computed from the original height and the path
            // distance, within 1E-7, or the whole build fails.
            if (!RouteMath.Finite(original) || !RouteMath.Finite(height) ||
                System.Math.Abs(height-RouteMath.Target(original,best,Surface.Settings,Surface.Sea))>1E-7)
               throw new ArgumentException("Invalid guide sample.");
            // Samples at least 0.25 inside half the bottom width plus the bank run become
            // candidates; the negated comparison also leaves out a NaN distance.
            if (!(best+0.25>Surface.Settings.BottomWidth*0.5+Surface.Settings.BankRun))
            {
               // The section index is the along-path distance divided by 4 and floored; for
               // example, 9.3 gives section 2, and a distance at the very end is clamped into the
               // last section.
               int s=System.Math.Min(sections.Length-1,(int)(best0/SectionLength));
               sections[s].Add(cursor); CandidateNodes++;
            }
            cursor++;
         }
      }

      /// <summary>
      /// No range checks here; the job checks section and offset against SectionCount and Count
      /// before calling.
      /// </summary>
      internal int Count(int section) { return sections[section].Count; }
      internal int Node(int section, int offset) { return sections[section][offset]; }
   }
}
