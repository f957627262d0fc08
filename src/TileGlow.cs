using System;

namespace AblatorDecals
{
    // One tile's temperature, advanced by a slab balance:
    // heat in from the air, heat lost by radiation, exchange with the skin behind it.
    public class TileGlow
    {
        /// <summary>
        /// Stefan–Boltzmann constant scaled down by a thousand (W to kW), so the heat terms in Step
        /// are in kilowatt units.
        /// </summary>
        public const double Sigma = 5.670374e-11;
        // Weight of an exposed joint's tiles, as against a cell's own.
        public const float JointGlow = 0.75f;
        public double T { get; private set; }
        public double Emissivity = 0.85;
        // Heat capacity per unit area of a tile.
        public double HeatCapacity = 6.0;
        // Conductance of the backing and substrate behind a tile.
        public double Conduction = 0.02;

        public TileGlow(double skinTemp) { T = skinTemp; }

        // Share of flow a tile of area f takes within one piece's patch of area fMax; the
        // one that takes it all is hot, the ones that take almost none carry what little
        // reaches them. Without a usable fMax the tile counts as whole.
        public static double LocalWeight(double f, double fMax)
        {
            double u = fMax > 1e-6 ? Math.Max(0, Math.Min(1, f / fMax)) : 1;
            // Smoothstep on u, so the weight runs from 0.15 at u = 0 to 1.25 at u = 1 (0.7 at u =
            // 0.5) and may exceed 1.
            return 0.15 + 1.1 * u * u * (3 - 2 * u);
        }

        // Effective facing: a fluid that is at least as hot as the tile keeps the tile's own
        // facing, a cooler one acts on every tile with at least a fixed share.
        public static double EffectiveFacing(double facing, double extTemp, double tileTemp)
        {
            // A NaN temperature also fails the comparison and keeps facing.
            if (!(extTemp < tileTemp)) return facing;
            return Math.Max(facing, 0.65);
        }

        // Temperature drawn for a bin's tiles: the lower of skin and shown temperature,
        // moved toward the shown temperature by the local weight as the fluid gets hotter.
        public static double BinTemp(double skin, double shown, double extTemp, double f, double fMax)
        {
            // Blend ramps from 720 to 900; below 720, w = 1 and the shown temperature is returned.
            // At 810, u = k = 0.5.
            double u = Math.Max(0, Math.Min(1, (extTemp - 720) / 180));
            double k = u * u * (3 - 2 * u);
            double w = 1 + (LocalWeight(f, fMax) - 1) * k;
            double n = Math.Min(skin, shown);
            return n + (shown - n) * w;
        }

        // Advances the tile by dt; radiation exchanges with the skin as T^4 - skin^4.
        public double Step(double dt, double skinTemp, double extTemp, double h, double f)
        {
            if (dt <= 0) return T;
            // Negative h or f count as zero.
            double hf = Math.Max(0, h) * Math.Max(0, f);
            double T3 = T * T * T;
            double b = Emissivity * Sigma;
            // Semi-implicit step: each loss term's slope sits in the denominator, so a large dt
            // settles toward balance instead of overshooting.
            double dT = (hf * (extTemp - T) - b * (T3 * T - Math.Pow(skinTemp, 4))
                         - Conduction * (T - skinTemp))
                        / (HeatCapacity / dt + hf + 4 * b * T3 + Conduction);
            T = Math.Max(0, T + dT);
            return T;
        }
    }
}
