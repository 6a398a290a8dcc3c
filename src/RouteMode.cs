/*
 * Validates a guide surface against its recompiled path and keeps a private copy of it. It then
 * scans the grid samples a few at a time, placing each sample that lies close enough to the path
 * into a bucket by section, and also by ring when optimized. UltraLazyConfirmation stores a fully
 * scanned plan with a context snapshot for a 60-unit window. Its one-shot Confirm checks the
 * budgets, the executor policy and a fresh context against that snapshot before it creates an
 * UltraLazyJob. UltraLazyContext holds those checks, and its Rejection returns the first failure
 * message or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TunnelheimBuildingFix
{
    /// <summary>
    /// Immutable value; the constructor sets every field once, and the struct has no other members.
    /// </summary>
    public struct UltraLazyCut
    {
        public readonly RoutePoint Point;
        public readonly double Before;
        public readonly double Y;
        public readonly double Radius;
        public readonly int Section;
        public readonly int Node;

        public UltraLazyCut(
            RoutePoint p,
            double before,
            double y,
            double radius,
            int section,
            int node)
        {
            Point = p;
            Before = before;
            Y = y;
            Radius = radius;
            Section = section;
            Node = node;
        }
    }

    /// <summary>
    /// Holds one pending confirmation at a time. Pending is true while a plan is held, and Confirm
    /// always clears the slot before it validates anything, so each confirmation can be used at
    /// most once.
    /// </summary>
    public sealed class UltraLazyConfirmation
    {
        private UltraLazyPlan plan;
        private UltraLazyContext context;
        private double expires;

        public bool Pending
        {
            get
            {
                return plan != null;
            }
        }

        public void Request(
            UltraLazyPlan p,
            UltraLazyContext c,
            double now)
        {
            // Only a plan whose scan has reached every node can be requested, and a clock value
            // that RouteMath.Finite rejects is refused.
            if (!p.Built || !RouteMath.Finite(now))
                throw new ArgumentException(
                    "Preview must finish before confirmation.");

            plan = p;
            // Copied so that later changes to the caller's context object cannot alter the
            // snapshot that Confirm compares against.
            context = c.Copy();
            // Window of 60 units of the supplied clock: a request at now=100 can be confirmed for
            // 100 <= now <= 160.
            expires = now + 60;
        }

        public void Cancel()
        {
            plan = null;
            context = null;
        }

        public UltraLazyJob Confirm(
            IUltraLazyExecutor executor,
            double now,
            int maxCuts = UltraLazyJob.MaxCutsPerJob,
            int maxNodeCuts = UltraLazyJob.MaxCutsPerNode)
        {
            UltraLazyPlan p = plan;
            UltraLazyContext c = context;

            // Clearing before the checks means any exception below also leaves nothing pending, so
            // a new Request is needed.
            Cancel();

            // Also rejects a clock earlier than the request time (expires - 60), so a clock that
            // went backwards cannot confirm. With expires=160, both now=161 and now=99 throw.
            if (p == null ||
                c == null ||
                !RouteMath.Finite(now) ||
                now > expires ||
                now < expires - 60)
            {
                throw new InvalidOperationException(
                    "Confirmation expired or absent.");
            }

            // Callers may lower the per-job and per-node budgets but not raise them above
            // UltraLazyJob's ceilings; zero or negative budgets also throw.
            if (maxCuts < 1 ||
                maxCuts > UltraLazyJob.MaxCutsPerJob ||
                maxNodeCuts < 1 ||
                maxNodeCuts > UltraLazyJob.MaxCutsPerNode)
            {
                throw new ArgumentOutOfRangeException(
                    "Operation budget cannot exceed hard ceiling.");
            }

            if (!executor.FreeNoDropsPolicy)
            {
                throw new InvalidOperationException(
                    "The explicit free/no-drops operation policy is unavailable.");
            }

            // The executor builds a fresh context, and it is checked against the snapshot taken at
            // Request; any non-empty message aborts the confirmation.
            string rejection = executor.Context().Rejection(c);

            if (rejection.Length > 0)
                throw new InvalidOperationException(rejection);

            return new UltraLazyJob(
                p,
                c,
                executor,
                maxCuts,
                maxNodeCuts);
        }
    }

    public sealed class UltraLazyTerrainUnavailableException : Exception
    {
        public UltraLazyTerrainUnavailableException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Rejection is called on the current context with the earlier snapshot as expected. Only
    /// Session and GuideToken are compared across the two; the boolean flags are checked on this
    /// instance alone.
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
            // A shallow clone is a full copy here, because every field is a string or a bool.
            return (UltraLazyContext)MemberwiseClone();
        }

        public string Rejection(UltraLazyContext expected)
        {
            // An empty session never matches, even when the expected session is also empty.
            if (Session.Length == 0 || Session != expected.Session)
                return "Player/world session changed.";

            if (GuideToken.Length == 0 ||
                GuideToken != expected.GuideToken)
                return "Guide changed, edited or deleted.";

            if (!Alive)
                return "Player is dead or unavailable.";

            if (!ExcavationOn || !CanalSelected)
                return "Canal excavation is no longer enabled.";

            if (!Focused || !StopControlAvailable)
                return "Focus or the Stop control is unavailable.";

            if (!Authority)
                return "Terrain authority is not verified.";

            if (!Ready)
                return "Terrain is loading or synchronizing; explicit retry required.";

            // Empty string means accepted; callers test Length > 0.
            return "";
        }
    }
}

namespace TunnelheimBuildingFix
{
    public sealed class UltraLazyPlan
    {
        internal readonly RouteSurface Surface;
        /// <summary>
        /// Indexed [section][ring] and holding grid node indices; each section has 4 rings when
        /// optimized, otherwise 1.
        /// </summary>
        private readonly List<int>[][] sections;
        private readonly bool optimize;
        private int cursor;

        /// <summary>
        /// Length of route progress that each section covers.
        /// </summary>
        public const double SectionLength = 4;
        public int Scanned { get { return cursor; } }
        public int TotalNodes { get { return Surface.Heights.Length; } }
        public int CandidateNodes { get; private set; }
        public int SectionCount { get { return sections.Length; } }
        public bool Built { get { return cursor == TotalNodes; } }
        public double Length { get; }
        public double Size { get; }

        public double FootprintWidth
        {
            get
            {
                return Surface.Settings.BottomWidth +
                    2 * Surface.Settings.BankRun;
            }
        }

        public UltraLazyPlan(
            RouteSurface source,
            double size,
            bool optimized = true)
        {
            optimize = optimized;

            // The accepted size range depends on the mode: UltraLazyGeometry limits when
            // optimized, CanalCutLimits otherwise.
            if (optimize)
                UltraLazyGeometry.Validate(size);
            else
                CanalCutLimits.Validate(size);

            // The guide must be version 1 with step 0.5, at least a 2x2 grid and at most 80,000
            // samples, with both height arrays sized NX*NZ. The products are taken in long, so
            // large NX and NZ cannot overflow int.
            if (source == null ||
                source.Version != 1 ||
                source.Step != .5 ||
                source.NX < 2 ||
                source.NZ < 2 ||
                (long)source.NX * source.NZ > 80000 ||
                source.Heights == null ||
                source.Original == null ||
                source.Heights.Length !=
                    (long)source.NX * source.NZ ||
                source.Original.Length != source.Heights.Length ||
                !RouteMath.Finite(source.X0) ||
                !RouteMath.Finite(source.Z0) ||
                !RouteMath.Finite(source.Sea))
            {
                throw new ArgumentException("Invalid guide bounds.");
            }

            source.Settings.Validate();

            // Recompiles the control points and requires the stored path to match point by point
            // within 1e-8, so a stored path that disagrees with its controls is refused.
            RoutePoint[] compiled = RouteMath.Compile(
                source.Controls,
                source.Settings.CornerRadius);

            if (source.Path == null ||
                compiled.Length != source.Path.Length)
            {
                throw new ArgumentException(
                    "Guide path mismatch.");
            }

            for (int i = 0; i < compiled.Length; i++)
            {
                if (RoutePoint.Distance(compiled[i], source.Path[i]) > 1e-8)
                {
                    throw new ArgumentException(
                        "Guide path mismatch.");
                }
            }

            // The control and height arrays are cloned into new arrays, settings go through Copy,
            // and Path is the freshly compiled array. In-place edits to the source arrays
            // therefore do not change what the plan scans.
            Surface = new RouteSurface
            {
                Version = source.Version,
                Revision = source.Revision,
                NX = source.NX,
                NZ = source.NZ,
                X0 = source.X0,
                Z0 = source.Z0,
                Step = source.Step,
                Sea = source.Sea,
                Settings = source.Settings.Copy(),
                Controls = (RoutePoint[])source.Controls.Clone(),
                Path = compiled,
                Original = (double[])source.Original.Clone(),
                Heights = (double[])source.Heights.Clone()
            };

            double length = 0;

            for (int i = 1; i < compiled.Length; i++)
            {
                length += RoutePoint.Distance(
                    compiled[i - 1],
                    compiled[i]);
            }

            Length = length;
            Size = size;

            // One section per started 4 units of route, with at least one: a 10-unit route gives 3
            // sections and a zero-length route gives 1.
            sections = new List<int>[Math.Max(
                1,
                (int)Math.Ceiling(length / SectionLength))][];

            for (int i = 0; i < sections.Length; i++)
            {
                sections[i] = new List<int>[optimize ? 4 : 1];

                for (int r = 0; r < sections[i].Length; r++)
                    sections[i][r] = new List<int>();
            }
        }

        /// <summary>
        /// Advances the cursor over up to maxNodes samples (1 to 64). For each sample it finds the
        /// nearest point on the path and the progress along the path to that point. It checks that
        /// the stored height equals RouteMath.Target for that distance within 1e-7, then files
        /// nodes close enough to the path into a bucket.
        /// </summary>
        public void BuildStep(int maxNodes = 32)
        {
            if (maxNodes < 1 || maxNodes > 64)
                throw new ArgumentOutOfRangeException("maxNodes");

            int end = Math.Min(TotalNodes, cursor + maxNodes);

            while (cursor < end)
            {
                RoutePoint p = Surface.Node(cursor);

                double bestDistance = double.PositiveInfinity;
                double bestProgress = 0;
                double progressBefore = 0;

                // Projects the sample onto every segment; because the comparison is strict, a tie
                // keeps the earlier segment.
                for (int segment = 1;
                     segment < Surface.Path.Length;
                     segment++)
                {
                    RoutePoint a = Surface.Path[segment - 1];
                    RoutePoint b = Surface.Path[segment];

                    double dx = b.X - a.X;
                    double dz = b.Z - a.Z;
                    double length = RoutePoint.Distance(a, b);

                    // The projection parameter is clamped to [0,1], and segments shorter than
                    // 1e-12 use 0 to avoid dividing by zero. Example: a=(0,0), b=(4,0), p=(1,3)
                    // gives amount 0.25, distance 3 and progress progressBefore+1.
                    double amount = length < 1e-12
                        ? 0
                        : RouteMath.Clamp(
                            ((p.X - a.X) * dx + (p.Z - a.Z) * dz) /
                            (length * length),
                            0,
                            1);

                    double distance = RoutePoint.Distance(
                        p,
                        RoutePoint.Lerp(a, b, amount));

                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestProgress = progressBefore + amount * length;
                    }

                    // Progress accumulates over every segment, whether or not it was the best one.
                    progressBefore += length;
                }

                double orig = Surface.Original[cursor];
                double terrain = Surface.Heights[cursor];

                // Any sample whose height disagrees with the guide's own target for its distance
                // fails the whole scan with an exception.
                if (!RouteMath.Finite(orig) ||
                    !RouteMath.Finite(terrain) ||
                    Math.Abs(terrain - RouteMath.Target(
                        orig,
                        bestDistance,
                        Surface.Settings,
                        Surface.Sea)) > 1e-7)
                {
                    throw new ArgumentException(
                        "Invalid guide sample.");
                }

                // A candidate needs bestDistance + 0.25 <= half the bottom width plus the bank
                // run. With bottom width 4 and bank run 2 the limit is 4, so distance 3.75
                // qualifies and 3.8 does not.
                if (!(bestDistance + .25 >
                    Surface.Settings.BottomWidth * .5 + Surface.Settings.BankRun))
                {
                    // Progress exactly at the route end would index one past the last section, so
                    // the index is clamped: a length of 8 gives 2 sections, and progress 8 maps to
                    // section 1.
                    int section = Math.Min(
                        sections.Length - 1,
                        (int)(bestProgress / SectionLength));

                    int ring = 0;

                    if (optimize)
                    {
                        // The ring is the distance in quarters of that same limit, capped at 3.
                        // With a limit of 4, distance 1.5 gives ring 1 and 3.75 gives ring 3.
                        ring = Math.Min(
                            3,
                            (int)(bestDistance /
                                (Surface.Settings.BottomWidth * .5 +
                                 Surface.Settings.BankRun) * 4));
                    }

                    sections[section][ring].Add(cursor);
                    CandidateNodes++;
                }

                cursor++;
            }
        }

        /// <summary>
        /// Total node count across all rings of the section.
        /// </summary>
        internal int Count(int section)
        {
            int total = 0;

            for (int i = 0; i < sections[section].Length; i++)
                total += sections[section][i].Count;

            return total;
        }

        /// <summary>
        /// Treats the rings as one list joined in ring order. With ring sizes 2 and 3, offset 4
        /// skips ring 0 and returns item 2 of ring 1.
        /// </summary>
        internal int Node(int section, int offset)
        {
            for (int i = 0; i < sections[section].Length; i++)
            {
                List<int> list = sections[section][i];

                if (offset < list.Count)
                    return list[offset];

                offset -= list.Count;
            }

            throw new ArgumentOutOfRangeException("offset");
        }

        /// <summary>
        /// Uses the surface's own cutter when not optimized and UltraLazyGeometry otherwise, both
        /// with the plan's Size.
        /// </summary>
        internal bool TryCut(
            double x,
            double z,
            double exposed,
            out double y,
            out double radius)
        {
            if (!optimize)
            {
                return Surface.TryCut(
                    x,
                    z,
                    exposed,
                    Size,
                    out y,
                    out radius);
            }

            return UltraLazyGeometry.TryCut(
                Surface,
                x,
                z,
                exposed,
                Size,
                out y,
                out radius);
        }
    }
}
