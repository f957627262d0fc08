// Stand-in for the engine's API (UnityEngine.Matrix4x4), not the engine: 4x4 affine maths,
// column-major like the engine (index = row + 4 * column).
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        // Sixteen floats held by value, so a copy of a matrix is its own.
        [InlineArray(16)]
        struct Cells { float e; }

        Cells m;

        float[] M { get { var a = new float[16]; for (int i = 0; i < 16; i++) a[i] = m[i]; return a; } }

        Matrix4x4(float[] values) { m = default; for (int i = 0; i < 16; i++) m[i] = values[i]; }

        public float this[int row, int column]
        {
            get { return m[row + 4 * column]; }
            set { this[row + 4 * column] = value; }
        }

        public float this[int index]
        {
            get { return m[index]; }
            set { m[index] = value; }
        }

        public static Matrix4x4 identity => new Matrix4x4(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 r = q * Vector3.right * s.x, u = q * Vector3.up * s.y, f = q * Vector3.forward * s.z;
            return new Matrix4x4(new float[] { r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, pos.x, pos.y, pos.z, 1 });
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            ref Cells a = ref m;
            return new Vector3(a[0] * p.x + a[4] * p.y + a[8] * p.z + a[12],
                               a[1] * p.x + a[5] * p.y + a[9] * p.z + a[13],
                               a[2] * p.x + a[6] * p.y + a[10] * p.z + a[14]);
        }

        public Vector3 MultiplyVector(Vector3 v)
        {
            ref Cells a = ref m;
            return new Vector3(a[0] * v.x + a[4] * v.y + a[8] * v.z,
                               a[1] * v.x + a[5] * v.y + a[9] * v.z,
                               a[2] * v.x + a[6] * v.y + a[10] * v.z);
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            float[] a = lhs.M, b = rhs.M, r = new float[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++) sum += a[row + 4 * k] * b[k + 4 * col];
                    r[row + 4 * col] = sum;
                }
            return new Matrix4x4(r);
        }

        public float determinant
        {
            get
            {
                float[] a = M;
                float det = 0f;
                for (int c = 0; c < 4; c++) det += a[4 * c] * Cofactor(a, 0, c);
                return det;
            }
        }

        /// <summary>The inverse, or the zero matrix when there is none.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                float[] a = M, r = new float[16];
                float det = determinant;
                if (Math.Abs(det) < 1e-30f) return new Matrix4x4(r);
                for (int row = 0; row < 4; row++)
                    for (int col = 0; col < 4; col++)
                        r[col + 4 * row] = Cofactor(a, row, col) / det;
                return new Matrix4x4(r);
            }
        }

        // Signed minor of element (row, col): the 3x3 determinant with that row and column left out.
        static float Cofactor(float[] a, int row, int col)
        {
            var s = new float[9];
            int n = 0;
            for (int c = 0; c < 4; c++)
            {
                if (c == col) continue;
                for (int r = 0; r < 4; r++)
                    if (r != row) s[n++] = a[r + 4 * c];
            }
            // s is column-major 3x3
            float d = s[0] * (s[4] * s[8] - s[7] * s[5]) - s[3] * (s[1] * s[8] - s[7] * s[2]) + s[6] * (s[1] * s[5] - s[4] * s[2]);
            return ((row + col) & 1) == 0 ? d : -d;
        }
    }
}
