/*
 * Builds bounded steps that move a surface from top toward an accepted height, plus small
 * predicates for exterior hits, finite values and action names. Create returns no steps when
 * accepted equals before, when a lowering target is not below top, or when a raise is disallowed
 * or not above top. Otherwise it walks from top toward accepted in steps of at most 7.5.
 */
using System;
using System.Collections.Generic;

namespace TunnelheimBuildingFix
{
    // Invariant-preserving sequence for one accepted surface change. The surface may move downward by one level per step only.
    // A player may explicitly raise it back by that same bounded amount. Values are absolute world heights.
    internal static class AcceptedSurfacePlan
    {
        internal struct Step
        {
            internal float Reference;
            internal float Target;
            internal Step(float r, float t) { Reference = r; Target = t; }
        }

        internal static List<Step> Create(float before, float accepted, float top, bool allowRaise)
        {
            if (!Finite(before) || !Finite(accepted) || !Finite(top) || Math.Abs(accepted - top) > 128f)
                throw new ArgumentException("Unsupported accepted surface height");
            var steps = new List<Step>();
            if (Math.Abs(accepted - before) < 0.0001f) return steps;
            bool lowering = accepted < before;
            if (lowering && accepted >= top - 0.0001f) return steps;
            if (!lowering && (!allowRaise || accepted <= top + 0.0001f)) return steps;
            // Raising from top 10 to accepted 25 gives (10, 17.5) then (17.5, 25). The loop stops
            // once current is within 0.0001 of accepted.
            for (float current = top; Math.Abs(accepted - current) > 0.0001f;)
            {
                float target = lowering
                    ? Math.Max(accepted, current - 7.5f)
                    : Math.Min(accepted, current + 7.5f);
                steps.Add(new Step(current, target));
                current = target;
            }
            return steps;
        }

        internal static bool Exterior(float hit, float top)
        {
            // A hit counts as exterior when it lies no more than 0.75 below top.
            return Finite(hit) && Finite(top) && hit >= top - 0.75f;
        }

        internal static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }

        internal static bool NativeOnlyAction(string name)
        {
            return name != "LevelWall" && name != "LevelCeiling" && name != "CarveStairs";
        }
    }
}
