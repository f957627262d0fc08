using UnityEngine;

namespace AblatorDecals
{
    public enum TileShape
    {
        Hex,
        Square,
        Brick,
    }

    public enum UvMode
    {
        Atlas,
        Window,
        Across,
    }

    public enum StreakStyle
    {
        HexBlack,
        SquareBlack,
        Soot,
    }

    /// <summary>Hit point and normals of a surface hit, plus the struck owner and triangle.</summary>
    public struct SurfaceHit
    {
        /// <summary>Struck point.</summary>
        public Vector3 P;
        /// <summary>Normal at the struck point.</summary>
        public Vector3 N;
        /// <summary>Geometric normal of the struck triangle.</summary>
        public Vector3 FaceN;
        public int Owner;
        public int Triangle;
    }

    /// <summary>
    /// Geometry of a decal tiling: tile shapes, direction sets, lattice layout and tile edges.
    /// </summary>
    public class TilePattern
    {
        public readonly TileShape Shape;
        /// <summary>Tile size. For a hex this is the distance between opposite edges.</summary>
        public readonly float S;
        /// <summary>Angle the whole pattern is turned by, in degrees.</summary>
        public readonly float AngleDeg;
        /// <summary>Area one tile covers.</summary>
        public readonly float CellArea;
        /// <summary>Side of the square the tile's atlas section sits in: s for squares and bricks, 2s/sqrt 3 for a hex.</summary>
        public readonly float AtlasEdge;
        /// <summary>First lattice direction, turned by the pattern's angle.</summary>
        public readonly Vector2 E1;
        /// <summary>Second lattice direction, turned by the pattern's angle.</summary>
        public readonly Vector2 E2;
        /// <summary>Per-set lattice steps.</summary>
        public readonly int[] StepA;
        public readonly int[] StepB;
        /// <summary>Each set's step as a displacement, parallel to StepA and StepB.</summary>
        public readonly Vector2[] StepVec;
        /// <summary>The shape's tile edges: Brick's four walls, or one edge per direction set for Hex and Square.</summary>
        public readonly Edge[] Edges;
        /// <summary>Number of turns that map the tile onto itself.</summary>
        public readonly int RotationSteps;

        readonly float cos, sin;

        public struct Edge
        {
            public Vector2 Normal;
            public float H;
            /// <summary>
            /// Direction sets whose tile stands across this edge. Brick lists one or two sets per wall;
            /// Hex and Square list one set.
            /// </summary>
            public int[] Owners;
        }

        /// <param name="s">Tile size. For `TileShape.Hex` this is the distance between opposite edges. `TileShape.Square` and `TileShape.Brick` are s by s, `TileShape.Brick` coursed by half.</param>
        public TilePattern(TileShape shape, float s, float angleDeg)
        {
            Shape = shape;
            S = s;
            AngleDeg = angleDeg;
            // Cached once so that Rotate and Unrotate use the same angle and undo each other.
            cos = Mathf.Cos(angleDeg * Mathf.Deg2Rad);
            sin = Mathf.Sin(angleDeg * Mathf.Deg2Rad);

            var u = new Vector2(s, 0f);
            Vector2 v;
            if (shape == TileShape.Square)
            {
                v = new Vector2(0f, s);
                StepA = new[] { 1, 0, -1, 0 }; StepB = new[] { 0, 1, 0, -1 };
                RotationSteps = 4; AtlasEdge = s;
            }
            else if (shape == TileShape.Brick)
            {
                v = new Vector2(s / 2f, s);
                // Set i and set i + 3 step in opposite directions, as do i and i + 2 for Square.
                // The six steps reach the two tiles beside a brick and the two above and below it
                // in each course.
                StepA = new[] { 1, 0, -1, -1, 0, 1 }; StepB = new[] { 0, 1, 1, 0, -1, -1 };
                RotationSteps = 2; AtlasEdge = s;
            }
            else
            {
                // Hex neighbours sit one across-flats distance apart, so both lattice vectors have
                // length s; for s = 1, v is about (0.5, 0.866).
                v = new Vector2(s / 2f, s * Mathf.Sqrt(3f) / 2f);
                StepA = new[] { 1, 0, -1, -1, 0, 1 }; StepB = new[] { 0, 1, 1, 0, -1, -1 };
                // Corner-to-corner width of the hex; for s = 1 this is about 1.155.
                RotationSteps = 6; AtlasEdge = s * 2f / Mathf.Sqrt(3f);
            }

            E1 = Rotate(u);
            E2 = Rotate(v);
            // Worked out on the unturned vectors, since turning keeps area. Hex: s = 2 gives 2 ×
            // 1.732 = 3.464; Square and Brick give s squared.
            CellArea = Mathf.Abs(u.x * v.y - u.y * v.x);

            StepVec = new Vector2[StepA.Length];
            for (int i = 0; i < StepA.Length; i++)
                StepVec[i] = E1 * StepA[i] + E2 * StepB[i];

            if (shape == TileShape.Brick)
            {
                Vector2[] dirs = { new Vector2(1, 0), new Vector2(0, 1), new Vector2(-1, 0), new Vector2(0, -1) };
                // Walls are right, top, left and bottom. The top wall borders the bricks at steps
                // (0,1) and (-1,1), which land half a tile to either side one course up.
                Edges = new Edge[]
                {
                    new Edge { Normal = Rotate(dirs[0]), H = s / 2f, Owners = new[] { 0 } },
                    new Edge { Normal = Rotate(dirs[1]), H = s / 2f, Owners = new[] { 1, 2 } },
                    new Edge { Normal = Rotate(dirs[2]), H = s / 2f, Owners = new[] { 3 } },
                    new Edge { Normal = Rotate(dirs[3]), H = s / 2f, Owners = new[] { 4, 5 } },
                };
            }
            else
            {
                Edges = new Edge[StepA.Length];
                for (int i = 0; i < Edges.Length; i++)
                    Edges[i] = new Edge { Normal = StepVec[i].normalized, H = s / 2f, Owners = new[] { i } };
            }
        }

        /// <summary>
        /// Already turned, with lattice cell (0, 0) at the origin.
        /// </summary>
        public Vector2 Position(int a, int b) => E1 * a + E2 * b;

        public Vector2 Rotate(Vector2 p) => new Vector2(p.x * cos - p.y * sin, p.x * sin + p.y * cos);

        public Vector2 Unrotate(Vector2 p) => new Vector2(p.x * cos + p.y * sin, -p.x * sin + p.y * cos);

        /// <summary>Direction set whose lattice step is (da, db), or -1 when none matches.</summary>
        public int StepIndex(int da, int db)
        {
            for (int i = 0; i < StepA.Length; i++)
                if (StepA[i] == da && StepB[i] == db)
                    return i;
            // Also reached for (0, 0) and for any step that is not to a direct neighbour.
            return -1;
        }
    }
}
