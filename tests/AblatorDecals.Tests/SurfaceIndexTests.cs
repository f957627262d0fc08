/*
 * Builds a unit cube by hand and checks SurfaceIndex's two queries. Closest finds the nearest face
 * to a point whose normal agrees with a reference direction. Raycast takes the first face along a
 * ray whose facing passes a threshold. The cube's outward winding is what gives each face the
 * normal these facing tests compare against.
 */
using System.Collections.Generic;
using AblatorDecals;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    public class SurfaceIndexTests
    {
        // A unit cube about the origin, each face wound so that its normal points out.
        static SurfaceIndex Cube()
        {
            var pos = new List<Vector3>();
            var tri = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    // For each of the six faces, n is the outward axis, u is the next axis and v =
                    // n × u, so the four corners go round the face centre at n / 2.
                    Vector3 n = axes[a] * sgn, u = axes[(a + 1) % 3], v = Vector3.Cross(n, u);
                    int b = pos.Count;
                    Vector3 c = n * 0.5f;
                    pos.Add(c - u * 0.5f - v * 0.5f); pos.Add(c + u * 0.5f - v * 0.5f);
                    pos.Add(c + u * 0.5f + v * 0.5f); pos.Add(c - u * 0.5f + v * 0.5f);
                    // u x v = n, so this winding gives each face its outward normal
                    tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
            return new SurfaceIndex(pos.ToArray(), tri.ToArray(), Vector3.zero, 2f, 0.25f, 0.1f);
        }

        [Fact]
        public void Closest_finds_the_nearest_face_that_faces_the_reference()
        {
            SurfaceIndex s = Cube();
            // Six faces of two triangles each give 12.
            Assert.Equal(12, s.TriangleCount);
            Assert.True(s.Closest(new Vector3(0.1f, 1.2f, 0f), 1f, Vector3.up, 0.5f, out SurfaceHit hit));
            // The hit is the point straight below on the top face, at y = 0.5.
            Assert.True(new Vector3(0.1f, 0.5f, 0f) == hit.P, hit.P.ToString());
            Assert.True(Vector3.up == hit.FaceN);
            // With a downward reference the top face no longer agrees, so nothing is found.
            Assert.False(s.Closest(new Vector3(0.1f, 1.2f, 0f), 1f, Vector3.down, 0.5f, out _));
            // A point 2.5 above the top face is beyond the second argument of 1, so nothing is
            // found.
            Assert.False(s.Closest(new Vector3(0f, 3f, 0f), 1f, Vector3.up, 0.5f, out _));
        }

        [Fact]
        public void Raycast_hits_the_first_face_whose_facing_passes()
        {
            SurfaceIndex s = Cube();
            // From z = -3 the ray meets the back face at z = -0.5 first, and that face's normal
            // points back toward the ray.
            Assert.True(s.Raycast(new Vector3(0.2f, 0.1f, -3f), Vector3.forward, 10f, 0f, out SurfaceHit hit));
            Assert.True(new Vector3(0.2f, 0.1f, -0.5f) == hit.P, hit.P.ToString());
            Assert.True(Vector3.back == hit.FaceN);
            // from inside, the far face is seen from behind: only a two-sided test takes it
            Assert.False(s.Raycast(Vector3.zero, Vector3.forward, 10f, 0f, out _));
            // A threshold of -1 lets any facing pass, so the ray from the centre takes the far
            // face at z = 0.5.
            Assert.True(s.Raycast(Vector3.zero, Vector3.forward, 10f, -1f, out hit));
            Assert.Equal(0.5f, hit.P.z, 5);
            // The nearest face is 2.5 away, beyond the ray length of 2.
            Assert.False(s.Raycast(new Vector3(0f, 0f, -3f), Vector3.forward, 2f, 0f, out _));
        }
    }
}
