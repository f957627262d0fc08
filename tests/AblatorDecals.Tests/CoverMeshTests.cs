/*
 * Round-trips a tile cover through CoverMesh's byte format and moves one by a matrix. Cover builds
 * a small overlay on a 0.3 test box capped at 40 tiles, and Bytes writes it to memory. The tests
 * compare every part array and collider after Read, and check that points move while directions
 * only turn. They also check that a changed header byte is refused with a message saying what is
 * wrong.
 */
using System.IO;
using System.Linq;
using AblatorDecals;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    public class CoverMeshTests
    {
        static TileResult Cover()
        {
            var (pos, tri) = TestMeshes.Box(new Vector3(0.3f, 0.3f, 0.3f), 3, Vector3.zero);
            TileSettings o = TileBuilder.OverlaySettings(TestMeshes.Settings());
            o.MaxTiles = 40;
            // One entry per triangle, all 0, so every triangle carries the same index, which
            // matches the single-entry flag arrays.
            return TileBuilder.BuildOverlay(pos, tri, new int[tri.Length / 3], new[] { false }, new[] { false }, o);
        }

        static byte[] Bytes(TileResult r)
        {
            var ms = new MemoryStream();
            CoverMesh.Write(ms, r);
            return ms.ToArray();
        }

        [Fact]
        public void Write_then_Read_gives_the_cover_back()
        {
            TileResult r = Cover();
            TileResult back = CoverMesh.Read(Bytes(r));

            Assert.Equal(r.TileCount, back.TileCount);
            Assert.Equal(r.PartialCount, back.PartialCount);
            // Exact equality: floats must come back bit for bit.
            Assert.Equal(r.CoveredArea, back.CoveredArea);
            Assert.Equal(r.Parts.Length, back.Parts.Length);
            for (int i = 0; i < r.Parts.Length; i++)
            {
                PartTiles a = r.Parts[i], b = back.Parts[i];
                Assert.Equal(a.Vertices, b.Vertices);
                Assert.Equal(a.Normals, b.Normals);
                Assert.Equal(a.Uvs, b.Uvs);
                Assert.Equal(a.BinTriangles, b.BinTriangles);
                Assert.Equal(a.BinNormals, b.BinNormals);
                Assert.Equal(a.BinAreas, b.BinAreas);
                Assert.Equal(a.JointTriangles, b.JointTriangles);
                Assert.Equal(a.BackTriangles, b.BackTriangles);
                Assert.Equal(a.TileAreaVectors, b.TileAreaVectors);
                Assert.Equal(a.CoveredArea, b.CoveredArea);
            }
            Assert.NotEmpty(r.Colliders);
            // Colliders are compared through their fields, and hull arrays only by length, with a
            // null hull counting as 0.
            Assert.Equal(r.Colliders.Select(c => (c.Center, c.Forward, c.Up, c.Size, c.Owner)), back.Colliders.Select(c => (c.Center, c.Forward, c.Up, c.Size, c.Owner)));
            Assert.Equal(r.Colliders.Select(c => c.Hull?.Length ?? 0), back.Colliders.Select(c => c.Hull?.Length ?? 0));
        }

        [Fact]
        public void Transform_moves_points_and_turns_directions()
        {
            TileResult r = Cover();
            Quaternion turn = Quaternion.AngleAxis(90f, Vector3.up);
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(1f, 2f, 3f), turn, Vector3.one * 2f);
            TileResult moved = CoverMesh.Transform(r, m);

            PartTiles a = r.Parts[0], b = moved.Parts[0];
            for (int i = 0; i < a.Vertices.Length; i += 97)
            {
                // TRS scales, then turns, then moves, so a vertex v should land at (1, 2, 3) +
                // turn · (2v).
                Assert.True((b.Vertices[i] - (new Vector3(1f, 2f, 3f) + turn * (a.Vertices[i] * 2f))).magnitude < 1e-4f);
                // Normals only turn; the scale of 2 and the move leave their length and direction
                // otherwise unchanged.
                Assert.True((b.Normals[i] - turn * a.Normals[i]).magnitude < 1e-4f);
            }
            Assert.True((b.BinNormals[0] - turn * a.BinNormals[0]).magnitude < 1e-4f);
            // An area vector's length is doubled by the uniform scale of 2, not raised to 4.
            Assert.Equal(2f * a.TileAreaVectors[0].magnitude, b.TileAreaVectors[0].magnitude, 3);
            Assert.True((moved.Colliders[0].Center - m.MultiplyPoint3x4(r.Colliders[0].Center)).magnitude < 1e-4f);
            // The total covered area stays as it was, even though the matrix doubles lengths.
            Assert.Equal(r.CoveredArea, moved.CoveredArea);
        }

        [Fact]
        public void Read_rejects_a_wrong_magic_or_version_and_says_which()
        {
            byte[] data = Bytes(Cover());
            byte[] magic = (byte[])data.Clone();
            // Byte 0 lies in the magic, and byte 4 holds the version.
            magic[0] ^= 0xFF;
            var e = Assert.Throws<InvalidDataException>(() => CoverMesh.Read(magic));
            Assert.Contains("not an AblatorDecals cover file", e.Message);

            byte[] version = (byte[])data.Clone();
            version[4] = 3;
            e = Assert.Throws<InvalidDataException>(() => CoverMesh.Read(version));
            Assert.Contains("unsupported AblatorDecals cover version 3", e.Message);
        }
    }
}
