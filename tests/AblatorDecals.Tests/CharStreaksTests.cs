/*
 * Checks that CharStreaks.Generate returns size × size pixels at four bytes each, the same bytes
 * for the same style and seed, and different bytes when either one changes.
 */
using AblatorDecals;
using Xunit;

namespace AblatorDecals.Tests
{
    public class CharStreaksTests
    {
        [Fact]
        public void Generate_gives_a_repeatable_rgba_tile_per_style_and_seed()
        {
            byte[] a = CharStreaks.Generate(StreakStyle.HexBlack, 16, 3);
            Assert.Equal(16 * 16 * 4, a.Length);
            Assert.Equal(a, CharStreaks.Generate(StreakStyle.HexBlack, 16, 3));
            Assert.NotEqual(a, CharStreaks.Generate(StreakStyle.HexBlack, 16, 4));
            Assert.NotEqual(a, CharStreaks.Generate(StreakStyle.SquareBlack, 16, 3));
            Assert.NotEqual(a, CharStreaks.Generate(StreakStyle.Soot, 16, 3));
            // The seed is left to its default here; size 0 gives no bytes at all.
            Assert.Empty(CharStreaks.Generate(StreakStyle.Soot, 0));
        }
    }
}
