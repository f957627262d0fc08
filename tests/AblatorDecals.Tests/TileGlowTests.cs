/*
 * Checks that TileGlow steps a tile's temperature toward balance, rising steadily, never passing
 * the target and never going below zero. It also checks that the static helpers change the facing
 * and the binned temperature only on one side of the fluid threshold.
 */
using AblatorDecals;
using Xunit;

namespace AblatorDecals.Tests
{
    public class TileGlowTests
    {
        [Fact]
        public void Step_heats_a_tile_toward_balance_without_overshooting()
        {
            var glow = new TileGlow(300);
            double last = glow.T;
            // Each of 200 steps must be no cooler than the last and stay under 1500.
            for (int i = 0; i < 200; i++)
            {
                double t = glow.Step(5, 300, 1500, 2, 1);
                Assert.True(t >= last && t < 1500);
                last = t;
            }
            // settled: one more step hardly moves it
            Assert.True(glow.Step(5, 300, 1500, 2, 1) - last < 1e-3);
            Assert.True(last > 800);
            // A zero first argument leaves the temperature where it was.
            Assert.Equal(last, glow.Step(0, 300, 1500, 2, 1));
        }

        [Fact]
        public void Step_never_takes_the_tile_below_zero()
        {
            var glow = new TileGlow(50);
            // A huge first argument against a negative target would drive the temperature
            // negative; the result is floored at 0.
            Assert.Equal(0, glow.Step(1e6, 0, -1000, 100, 1));
        }

        [Fact]
        public void EffectiveFacing_and_BinTemp_follow_the_fluid_temperature()
        {
            Assert.Equal(0.2, TileGlow.EffectiveFacing(0.2, 900, 800));
            // With the fluid at 700, under 800, the facing 0.2 is raised to 0.65, while 0.9 is
            // kept; at 900, or with NaN, the value is returned unchanged.
            Assert.Equal(0.65, TileGlow.EffectiveFacing(0.2, 700, 800));
            Assert.Equal(0.9, TileGlow.EffectiveFacing(0.9, 700, 800));
            Assert.Equal(0.2, TileGlow.EffectiveFacing(0.2, double.NaN, 800));

            // cool fluid: the shown temperature
            Assert.Equal(1000, TileGlow.BinTemp(600, 1000, 700, 0.1, 1));
            // hot fluid: the whole-patch tile runs hotter than shown, the sliver cooler
            Assert.Equal(600 + 400 * 1.25, TileGlow.BinTemp(600, 1000, 900, 1, 1), 6);
            Assert.Equal(600 + 400 * 0.15, TileGlow.BinTemp(600, 1000, 900, 0, 1), 6);
        }
    }
}
