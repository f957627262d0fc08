/*
 * Checks the tile lattice for each shape: the number of neighbour steps and edges, the number of
 * turns that map it onto itself, and its cell area. It also checks that step indices round-trip,
 * that the pattern angle turns the first lattice direction, and that Rotate and Unrotate undo each
 * other. The brick case also checks which neighbours each wall edge borders and the half-brick
 * shift of the next course.
 */
using AblatorDecals;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    public class TilePatternTests
    {
        [Theory]
        [InlineData(TileShape.Hex, 6, 6, 6)]
        [InlineData(TileShape.Square, 4, 4, 4)]
        [InlineData(TileShape.Brick, 6, 4, 2)]
        public void Lattice_neighbours_sit_one_tile_apart_in_the_turned_frame(TileShape shape, int sets, int edges, int turns)
        {
            var p = new TilePattern(shape, 2f, 30f);
            Assert.Equal(sets, p.StepVec.Length);
            Assert.Equal(edges, p.Edges.Length);
            Assert.Equal(turns, p.RotationSteps);
            // For a spacing of 2, a hex cell is 2√3, the area of a hexagon 2 across its flats, and
            // a square or brick cell is 2 × 2 = 4.
            float area = shape == TileShape.Hex ? 2f * Mathf.Sqrt(3f) : 4f;
            Assert.Equal(area, p.CellArea, 4);
            for (int i = 0; i < sets; i++)
            {
                // each set's opposite steps back, and the step index finds the set again
                Assert.Equal(i, p.StepIndex(p.StepA[i], p.StepB[i]));
                // Brick steps are not checked for length, because the bricks above and below sit
                // half a brick aside and are farther than one spacing.
                if (shape != TileShape.Brick) Assert.Equal(2f, p.StepVec[i].magnitude, 4);
            }
            // (0, 0) is no step, so it gives -1.
            Assert.Equal(-1, p.StepIndex(0, 0));
            // the first lattice direction is turned by the pattern angle
            Assert.Equal(30f, Mathf.Atan2(p.E1.y, p.E1.x) * Mathf.Rad2Deg, 3);
            Vector2 q = p.Unrotate(p.Rotate(new Vector2(0.3f, -1.7f)));
            Assert.Equal(0.3f, q.x, 4);
            Assert.Equal(-1.7f, q.y, 4);
        }

        [Fact]
        public void Brick_walls_border_two_bricks_above_and_below_and_one_beside()
        {
            var p = new TilePattern(TileShape.Brick, 1f, 0f);
            // The side walls, edges 0 and 2, border one brick each; the top and bottom, edges 1
            // and 3, border two.
            Assert.Equal(new[] { 0 }, p.Edges[0].Owners);
            Assert.Equal(new[] { 1, 2 }, p.Edges[1].Owners);
            Assert.Equal(new[] { 3 }, p.Edges[2].Owners);
            Assert.Equal(new[] { 4, 5 }, p.Edges[3].Owners);
            // the course above is shifted by half a brick
            Assert.Equal(new Vector2(0.5f, 1f), p.Position(0, 1));
        }
    }
}
