/*
 * Checks the shield arithmetic on small numbers: coverage as a share that is floored at zero and
 * scaled down once the parent's sum passes one, and absorption that is limited by the ablator
 * left.
 */
using AblatorDecals;
using Xunit;

namespace AblatorDecals.Tests
{
    public class ShieldMathTests
    {
        [Fact]
        public void Coverage_is_the_windward_share_and_is_shared_once_the_parent_sum_passes_one()
        {
            // 2 × 0.5 / 4 gives 0.25; a negative middle value or a zero last value gives no
            // coverage.
            Assert.Equal(0.25, ShieldMath.RawCoverage(2, 0.5, 4), 9);
            Assert.Equal(0, ShieldMath.RawCoverage(2, -0.5, 4));
            Assert.Equal(0, ShieldMath.RawCoverage(2, 1, 0));
            // Over a sum of 1.5 the share 0.6 becomes 0.6 / 1.5 = 0.4; under one it is kept.
            Assert.Equal(0.4, ShieldMath.Coverage(0.6, 1.5), 9);
            Assert.Equal(0.6, ShieldMath.Coverage(0.6, 0.8), 9);
        }

        [Fact]
        public void Absorb_burns_ablator_for_the_covered_flux_and_lowers_q_when_it_runs_short()
        {
            Assert.Equal(50, ShieldMath.Absorb(0.5, 100, 10, 50, 1, out double used), 9);
            Assert.Equal(1, used, 9);
            // With only 0.5 left, just half of the 50 is taken off.
            Assert.Equal(25, ShieldMath.Absorb(0.5, 100, 0.5, 50, 1, out used), 9);
            Assert.Equal(0.5, used, 9);
            Assert.Equal(0, ShieldMath.Absorb(0.5, 100, 0, 50, 1, out used));
            Assert.Equal(0, used);
        }
    }
}
