/*
 * Declares the value types TileBuilder works with: a box given by a center, forward and up
 * vectors, a size, an owner index and hull points; integer codes for tile state; and two structs
 * of vectors and scalars.
 */
using UnityEngine;

namespace AblatorDecals
{
    public partial class TileBuilder
    {
        public struct Box
        {
            public Vector3 Center, Forward, Up, Size;
            public int Owner;
            /// <summary>
            /// Hull is an array reference, so copies of a Box share the same points.
            /// </summary>
            public Vector3[] Hull;
        }

        // Tile.State: 0 empty, 1 whole, 2 partial (a piece of the cell).
        private static class State
        {
            public const int Empty = 0, Intact = 1, Partial = 2;
        }

        private struct Half
        {
            public Vector2 N;
            public float HTile;
            public float HMid;
            public float Raw;
            public int Tag;
            /// <summary>
            /// Copies of a Half refer to the same Tile object.
            /// </summary>
            public Tile Other;
        }

        private struct Walker
        {
            public Vector3 P;
            public Vector3 N;
            public Vector3 U;
            public Vector3 F;
            public Vector3 N1;
            public Vector3 N2;
            public Vector3 N3;
            public Vector3 N4;
            public float D1;
            public float D2;
            public float D3;
            public float D4;
        }
    }
}
