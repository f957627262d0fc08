/*
 * Tests the collider steps of ColliderHull. A 2D convex hull is taken of the points, a ring is cut
 * down to a corner cap, and the hull is extruded along a frame between two depths. The prism is
 * then made into a mesh moved by a matrix, and the distance from a point to a hull is checked.
 */
using System.Collections.Generic;
using AblatorDecals;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    public class ColliderHullTests
    {
        /// <summary>
        /// Shoelace formula: positive for a counter-clockwise ring, so one assert checks both area
        /// and winding. For the 2 × 2 square it gives 4.
        /// </summary>
        static float SignedArea(List<Vector2> r)
        {
            float a = 0f;
            for (int i = 0; i < r.Count; i++) a += r[i].x * r[(i + 1) % r.Count].y - r[(i + 1) % r.Count].x * r[i].y;
            return a / 2f;
        }

        [Fact]
        public void A_collider_prism_is_the_counter_clockwise_hull_extruded_and_moved()
        {
            // a square with its edge midpoints and an inner point
            var pts = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(2, 0), new Vector2(2, 1),
                new Vector2(2, 2), new Vector2(1, 2), new Vector2(0, 2), new Vector2(0, 1), new Vector2(1, 1) };
            List<Vector2> hull = ColliderHull.Hull(pts);
            // The edge midpoints and the inner point (1, 1) lie on or inside the square, so only
            // the four corners remain.
            Assert.Equal(4, hull.Count);
            Assert.Equal(4f, SignedArea(hull), 4);
            Assert.Equal(new Vector2(1, 1), pts[8]);    // the caller's list keeps its order

            // With origin zero and axes right, up and forward, hull x and y stay as they are and
            // the depths 0.1 and 0.3 become z. Index 0 is on the near cap and index 4 on the far
            // one.
            Vector3[] prism = ColliderHull.Prism(hull, Vector3.zero, Vector3.right, Vector3.up, Vector3.forward, 0.1f, 0.3f);
            Assert.Equal(8, prism.Length);
            Assert.Equal(0.1f, prism[0].z, 5);
            Assert.Equal(0.3f, prism[4].z, 5);

            Mesh m = ColliderHull.ToMesh(prism, Matrix4x4.TRS(new Vector3(0, 5, 0), Quaternion.identity, Vector3.one));
            Assert.Equal(prism[2].y + 5f, m.vertices[2].y, 5);
            // A closed prism over an n-corner ring has 2(n − 2) cap triangles and 2n side
            // triangles, 4n − 4 in all. For n = 4 that is 12 triangles, or 36 indices.
            Assert.Equal(3 * (4 * 4 - 4), m.triangles.Length);
        }

        [Fact]
        public void Hull_drops_collinear_points_and_degenerate_input()
        {
            var line = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 1), new Vector2(2, 2) };
            Assert.Equal(2, ColliderHull.Hull(line).Count);
            Assert.Empty(ColliderHull.Hull(new List<Vector2> { new Vector2(3, 3) }));
        }

        [Fact]
        public void Simplify_cuts_a_ring_down_to_the_cap_but_never_below_a_triangle()
        {
            var ring = new List<Vector2>();
            for (int i = 0; i < 40; i++)
                ring.Add(new Vector2(Mathf.Cos(i * 2f * Mathf.PI / 40), Mathf.Sin(i * 2f * Mathf.PI / 40)));
            // Simplify changes the list in place: 40 points on a circle are cut to MaxRing, and a
            // cap of 1 still leaves 3.
            ColliderHull.Simplify(ring, ColliderHull.MaxRing);
            Assert.Equal(ColliderHull.MaxRing, ring.Count);
            ColliderHull.Simplify(ring, 1);
            Assert.Equal(3, ring.Count);
        }

        [Fact]
        public void Prism_inflates_too_thin_bounds_and_Distance_is_zero_inside()
        {
            var sq = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            Vector3[] p = ColliderHull.Prism(sq, Vector3.zero, Vector3.right, Vector3.up, Vector3.forward, 0.5f, 0.4f);
            // The far depth 0.4 lies before the near depth 0.5, yet the prism still comes out
            // exactly MinThick deep, with index 4 beyond index 0.
            Assert.Equal(ColliderHull.MinThick, p[4].z - p[0].z, 5);
            Assert.Equal(0f, ColliderHull.Distance(sq, new Vector2(0.5f, 0.5f)));
            Assert.Equal(1f, ColliderHull.Distance(sq, new Vector2(2f, 0.5f)), 5);
        }
    }
}
