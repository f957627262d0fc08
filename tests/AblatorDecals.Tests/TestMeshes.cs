using System.Collections.Generic;
using AblatorDecals;
using UnityEngine;

namespace AblatorDecals.Tests
{
    // Small meshes in the decal part's space, and the settings ModuleAblativeDecal.MakeSettings
    // fills from the module's default fields.
    static class TestMeshes
    {
        public static TileSettings Settings(TileShape shape = TileShape.Hex) => new TileSettings
        {
            Shape = shape, TileSize = 0.1f, AngleDeg = 0f, Gap = 0.004f, Thickness = 0.025f,
            Width = 1f, Height = 1f, MaxWrapDeg = 100f, StraightBorder = false, Unrolled = true,
            TileLoss = 0f, SurfaceOffset = 0.003f, CornerBendDeg = 35f, FaceBendDeg = 60f,
            CurvatureFactor = 1f, TextureScale = 2f, TextureAspect = 1f, MaxTiles = 60000,
            ColliderPatchSize = 1f, Seed = -1, BinAngleDeg = 18f, MaxBins = 12, UvMode = UvMode.Window,
        };

        // The example's capped cylinder along Y, moved to 'centre'.
        public static (Vector3[] pos, int[] tri) Cylinder(float radius, float height, int sides, int rings, Vector3 centre)
        {
            Mesh m = AblatorDecals.Example.Craft.Cylinder(radius, height, sides, rings);
            return (System.Array.ConvertAll(m.vertices, p => p + centre), m.triangles);
        }

        // An axis-aligned box of the given half size about 'centre', split into n by n quads a side.
        public static (Vector3[] pos, int[] tri) Box(Vector3 half, int n, Vector3 centre)
        {
            var pos = new List<Vector3>();
            var tri = new List<int>();
            for (int axis = 0; axis < 3; axis++)
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 w = Vector3.zero, a = Vector3.zero, b = Vector3.zero;
                    w[axis] = side * half[axis];
                    a[(axis + 1) % 3] = half[(axis + 1) % 3];
                    b[(axis + 2) % 3] = half[(axis + 2) % 3];
                    int first = pos.Count;
                    for (int i = 0; i <= n; i++)
                        for (int j = 0; j <= n; j++)
                            pos.Add(centre + w + a * (2f * i / n - 1f) + b * (2f * j / n - 1f));
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < n; j++)
                        {
                            int p = first + i * (n + 1) + j, q = p + n + 1;
                            // a x b points along +axis, so the minus side is wound the other way
                            tri.AddRange(side > 0 ? new[] { p, q, q + 1, p, q + 1, p + 1 } : new[] { p, q + 1, q, p, p + 1, q + 1 });
                        }
                }
            return (pos.ToArray(), tri.ToArray());
        }

        public static SurfaceIndex Index(Vector3[] pos, int[] tri, int[] owner = null, float reach = 10f) =>
            new SurfaceIndex(pos, tri, Vector3.zero, reach, 0.05f, 0.04f, owner);
    }
}
