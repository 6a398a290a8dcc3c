/*
 * Geometry for Canal cuts: how deep one cut may go, how a bank's floor rises away from the
 * channel, which grid cell a point falls in, and a floor height that clears the surrounding
 * terrain.
 */
using System;

namespace TunnelheimBuildingFix
{
    // Runtime-independent Canal geometry.
    public static class CanalPlanMath
    {
        public static double CutBottom(double exposedSurface, double targetFloor)
        {
            if (double.IsNaN(exposedSurface) || double.IsInfinity(exposedSurface) ||
                double.IsNaN(targetFloor) || double.IsInfinity(targetFloor)) throw new ArgumentException("Invalid Canal surface");
            // Limits one cut to 2 below the rounded-up surface but never below targetFloor. A
            // surface of 10.3 with target 5 gives ceil(10.299) - 2 = 9.
            return Math.Max(targetFloor, Math.Ceiling(exposedSurface - 0.001) - 2.0);
        }

        public static double BankFloor(double lateral, double width, double bed, double slope)
        {
            // Stays at bed inside the half-width and rises by 1/slope per unit beyond it. Lateral
            // 5, width 4, bed 0 and slope 2 give 1.5.
            return bed + Math.Max(Math.Abs(lateral) - width / 2.0, 0.0) / slope;
        }

        public static bool Cell(double x, double z, double size, double width, double length,
            double bed, double slope, out double cx, out double cz, out double floor)
        {
            // Snaps x and z to cell centers, measuring z from -length/2, and takes the floor at
            // the cell's outer edge. It returns false when the cell extends past the route's ends.
            cx = (Math.Floor(x / size) + 0.5) * size;
            cz = -length / 2.0 + (Math.Floor((z + length / 2.0) / size) + 0.5) * size;
            floor = BankFloor(Math.Abs(cx) + size / 2.0, width, bed, slope);
            return Math.Abs(cz) + size / 2.0 <= length / 2.0 + 0.0001;
        }

        // Conservatively converges bank/floor: bank half-width grows with allowed floor depth.
        public static double Resolve(double width, double length, double bed, double slope, double maxWidth, Func<double, double, double> height)
        {
            // Starts 2 above bed or above the rounded-up center height and widens the sampled band
            // by (floor - bed) * slope. It raises the floor to clear the highest sample until the
            // floor stops rising, and throws after 8 rounds.
            double floor = Math.Max(bed + 2.0, Math.Ceiling(height(0.0, 0.0) + 2.0));
            for (int i = 0; i < 8; i++)
            {
                double reach = width / 2.0 + (floor - bed) * slope;
                if (reach * 2.0 > maxWidth) throw new InvalidOperationException("Surrounding hillside exceeds the configured Canal opening width; choose a lower route.");
                double top = bed;
                for (double x = -Math.Ceiling(reach); x <= Math.Ceiling(reach); x++)
                    for (double z = -length / 2.0; z <= length / 2.0; z++)
                    {
                        double h = height(x, z);
                        if (double.IsNaN(h) || double.IsInfinity(h)) throw new InvalidOperationException("Canal terrain is not loaded; move closer and retry.");
                        top = Math.Max(top, h);
                    }
                double needed = Math.Ceiling(top + 2.0);
                if (needed <= floor) return floor;
                floor = needed;
            }
            throw new InvalidOperationException("Canal hillside bound did not converge; choose a lower route.");
        }
    }
}
