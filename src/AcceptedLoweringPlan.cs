/*
 * Splits a descent from top down to accepted into steps of at most 7.5 units. Each step's target
 * becomes the next step's reference. NaN or infinite heights, or a drop over 128, throw.
 */
using System;
using System.Collections.Generic;

namespace TunnelheimBuildingFix
{
    // Pure descending lowering contract.
    internal static class AcceptedLoweringPlan
    {
        internal struct Step
        {
            internal float Reference;
            internal float Target;
            internal Step(float r, float t) { Reference = r; Target = t; }
        }

        internal static List<Step> Create(float top, float accepted)
        {
            if (float.IsNaN(top) || float.IsInfinity(top) || float.IsNaN(accepted) ||
                float.IsInfinity(accepted) || top - accepted > 128f)
                throw new ArgumentException("Unsupported surface heights");
            var s = new List<Step>();
            // Yields nothing when top is already within 0.0001 of accepted or below it; top 20 and
            // accepted 5 give (20, 12.5) then (12.5, 5).
            for (float r = top; r > accepted + 0.0001f;)
            {
                float t = Math.Max(accepted, r - 7.5f);
                s.Add(new Step(r, t));
                r = t;
            }
            return s;
        }
    }
}
