/*
 * Pure arithmetic for splitting a parent's exposed area among shields and capping the absorbed
 * heat by the ablator left.
 */
using System;

namespace AblatorDecals
{
    public static class ShieldMath
    {
        public static double RawCoverage(double shieldArea, double facing, double parentExposedArea)
        {
            if (parentExposedArea <= 0) return 0;
            // Negative facing counts as 0. For example, area 2, facing 0.5 and parent area 4 give
            // 0.25.
            return shieldArea * Math.Max(0, facing) / parentExposedArea;
        }

        public static double Coverage(double raw, double rawSumOnParent)
        {
            if (rawSumOnParent <= 0) return 0;
            // This scales down only when the sum is over 1. For example, raw 0.6 with a sum of 1.5
            // gives 0.4.
            return raw * Math.Min(1.0, 1.0 / rawSumOnParent);
        }

        /// <summary>
        /// The heat flux the covered area absorbs, limited by the ablator available.
        /// Returns kW and how many units were ablated away.
        /// </summary>
        public static double Absorb(double coverage, double convectionFluxKW, double ablatorUnits,
                                    double kJPerUnit, double dt, out double unitsUsed)
        {
            unitsUsed = 0;
            double q = coverage * Math.Max(0, convectionFluxKW);
            if (q <= 0 || ablatorUnits <= 0 || kJPerUnit <= 0 || dt <= 0) return 0;
            unitsUsed = q * dt / kJPerUnit;
            if (unitsUsed > ablatorUnits)
            {
                unitsUsed = ablatorUnits;
                // For example, 50 kW over 0.02 s at 10 kJ per unit needs 0.1 units. With only 0.05
                // units left, q becomes 25 kW.
                q = unitsUsed * kJPerUnit / dt;
            }
            return q;
        }
    }
}
