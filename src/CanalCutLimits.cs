/*
 * Checks a cut size against the 0.25–3 range, then yields that size and each smaller fallback
 * radius in descending order.
 */
using System;
using System.Collections.Generic;

namespace TunnelheimBuildingFix
{
    public static class CanalCutLimits
    {
        public const double Minimum = 0.25, Maximum = 3.0, Default = 0.75;
        public static void Validate(double size)
        {
            if (!RouteMath.Finite(size) || size < Minimum || size > Maximum)
                throw new ArgumentException("Canal cut size must be 0.25 to 3 metres.");
        }
        public static System.Collections.Generic.IEnumerable<double> Radii(double size)
        {
            Validate(size);
            yield return size;
            // A candidate equal to size is skipped, so size 1.2 yields 1.2, 1.0, 0.75, 0.5, 0.35
            // and 0.25.
            foreach (double candidate in new[] { 2.5, 2.0, 1.5, 1.0, Default, 0.5, 0.35, Minimum })
                if (candidate < size - 1e-8) yield return candidate;
        }
    }
}
