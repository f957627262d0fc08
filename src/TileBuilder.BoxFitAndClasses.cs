/*
 * Fits an oriented box, plus an optional prism, around a group of tiles, and holds the tile,
 * accumulator and region-grid data types along with small skin-mesh helpers. FitBox gets a
 * representative tile and frame from PatchFrame, then puts every tile corner, on the surface and
 * lifted along the tile normal, into that frame. The skin helpers share one SkinState passed by
 * ref.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AblatorDecals
{
    public partial class TileBuilder
    {
        /// <summary>
        /// Needs a non-empty group, since it divides by the count and reads group[0]. The
        /// representative is the tile whose Hit is nearest the mean, with the first one winning
        /// ties. fwd is the area-weighted normal sum, with each area floored at 0.0001, or
        /// rep.TileN when the sum is near zero.
        /// </summary>
        private void PatchFrame(List<Tile> group, out Tile rep, out Vector3 right, out Vector3 up, out Vector3 fwd)
        {
            Vector3 mean = Vector3.zero, nsum = Vector3.zero;
            foreach (var t in group) { mean += t.Hit; nsum += t.TileN * Math.Max(t.Area, 0.0001f); }
            mean /= group.Count;
            rep = group[0];
            foreach (var t in group)
                if ((t.Hit - mean).sqrMagnitude < (rep.Hit - mean).sqrMagnitude) rep = t;
            fwd = nsum.sqrMagnitude > 1e-12f ? nsum.normalized : rep.TileN;
            Vector3 side = Tangent(rep.U, fwd);
            // The fallback avoids Vector3.up once |fwd.y| ≥ 0.8, where the two would be nearly
            // parallel.
            if (side == Vector3.zero) side = Tangent(Math.Abs(fwd.y) < 0.8f ? Vector3.up : Vector3.right, fwd);
            up = Vector3.Cross(side, fwd) * vSign;
            // right comes from up and fwd, so the axes stay perpendicular and vSign flips up and
            // right together.
            right = Vector3.Cross(up, fwd);
        }
        private Box FitBox(List<Tile> group, Dictionary<Tile, Vector3[]> corners)
        {
            PatchFrame(group, out Tile rep, out Vector3 right, out Vector3 up, out Vector3 fwd);
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            var pts = new List<Vector2>(group.Count * 12);
            foreach (var t in group)
            {
                // Corner arrays are cached in the caller's dictionary, so TilePoints runs once per
                // tile across calls.
                if (!corners.TryGetValue(t, out Vector3[] cs)) corners[t] = cs = TilePoints(t);
                foreach (var q in cs)
                    for (int k = 0; k < 2; k++)
                    {
                        // k = 0 is the surface point; k = 1 is raised by SurfaceOffset + Thickness
                        // along the tile normal. Both are taken relative to rep.Hit.
                        Vector3 d = q + t.TileN * (k == 0 ? 0f : S.SurfaceOffset + S.Thickness) - rep.Hit;
                        var l = new Vector3(Vector3.Dot(d, right), Vector3.Dot(d, up), Vector3.Dot(d, fwd));
                        lo = Vector3.Min(lo, l); hi = Vector3.Max(hi, l);
                        pts.Add(new Vector2(l.x, l.y));
                    }
            }
            // With no points the box has zero size at rep.Hit and a single outline point, so no
            // prism is built.
            if (pts.Count == 0) { lo = hi = Vector3.zero; pts.Add(Vector2.zero); }
            float depth = Math.Max(S.Thickness + S.SurfaceOffset + MinStrip, 0.05f);
            // Caps depth by raising lo.z: with depth 0.05 and z from -0.2 to 0.03, lo.z becomes
            // -0.02.
            if (hi.z - lo.z > depth) lo.z = hi.z - depth;
            Vector3 mid = (lo + hi) * 0.5f;
            List<Vector2> hull = ColliderHull.Hull(pts);
            ColliderHull.Simplify(hull, 24);
            // Size is in right/up/fwd order. Hull is null unless the simplified outline keeps at
            // least three points.
            return new Box
            {
                Center = rep.Hit + right * mid.x + up * mid.y + fwd * mid.z,
                Forward = fwd,
                Up = up,
                Size = hi - lo,
                Owner = TileBody(group[0]),
                Hull = hull.Count >= 3 ? ColliderHull.Prism(hull, rep.Hit, right, up, fwd, lo.z, hi.z) : null
            };
        }
        /// <summary>
        /// Rounds toward negative infinity for positive b: FloorDiv(-7, 3) is -((7 + 2) / 3) = -3,
        /// where -7 / 3 is -2.
        /// </summary>
        static int FloorDiv(int a, int b)
        {
            return a < 0 ? -((-a + b - 1) / b) : a / b;
        }
        private class Tile
        {
            public int A, B;                            // lattice index
            public bool Virtual;
            public bool Floods;
            public bool Lost;
            public bool Dead;
            public bool Strip;
            public bool[] StripCut;
            public Vector2 SA, SB, SE, SO;
            public Tile Parent;
            public int K0, K1;
            public Walker W;
            public Vector3 C, N, U, V, F;
            public Vector3 TileN;
            public Vector3 Hit;
            public float Htop;
            public float Area;
            public float Edge;
            public int Owner;
            public int Bin;
            public Vector3 HP;
            public Vector3 HF;
            public List<Half> Halves;
            public List<Tile>[] EdgeOwners;
            public float MidArea;
            public int State;
            public Vector2[] O;
            public int[] Tags;
            public Vector2[][] Seg2;
            public Vector3[][] SegHull;
            public int Body = -1;
            public int SplitOther = -1;
            public bool[] Crease;
            public int Region;
            public float Worst;
            public bool GapCut;
            public Vector3 GapN;
            public float GapMin;
            public List<SurfaceIndex.ShellTri> Shell;
            public Vector2[] O0;
            public int[] Tags0;
            public bool Filler;

            /// <summary>
            /// Drawn relies on State values being ordered, so any state above Empty counts.
            /// DrawnFull needs exactly Intact. A Lost tile is neither.
            /// </summary>
            public bool DrawnFull { get { return State == TileBuilder.State.Intact && !Lost; } }
            public bool Drawn { get { return State > TileBuilder.State.Empty && !Lost; } }
        }
        private class Acc
        {
            public float Covered;
            public readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<List<int>> Bins = new List<List<int>>();
            public readonly List<Vector3> BinSum = new List<Vector3>();
            public readonly List<float> BinArea = new List<float>();
            public readonly List<int> Joint = new List<int>();
            public readonly List<int> Back = new List<int>();
            public readonly List<Vector3> AreaVecs = new List<Vector3>();
        }
        private class RegionGrid
        {
            public float X0, Y0, Cell;
            public int W, H;
            public List<(Vector2 a, Vector2 b)>[] Edges;

            public bool[] Inside;
        }
        /// <summary>
        /// KeepOut is read in fours: a centre, then three half-extent vectors. |dot(d, e)| ≤ |e|²
        /// keeps d within ±|e| along e: for e = (2,0,0), offset 1.5 gives 3 ≤ 4, inside, and 2.5
        /// gives 5 &gt; 4, outside. A trailing partial group is ignored.
        /// </summary>
        static bool SkinKeptOut(Vector3 p, ref SkinState ctx)
        {
            if (ctx.s.KeepOut == null) return false;
            for (int i = 0; i + 3 < ctx.s.KeepOut.Length; i += 4)
            {
                bool hit = true;
                for (int j = 1; j <= 3 && hit; j++)
                {
                    Vector3 e = ctx.s.KeepOut[i + j]; hit = Mathf.Abs(Vector3.Dot(p - ctx.s.KeepOut[i], e)) <= e.sqrMagnitude;
                }
                if (hit) return true;
            }
            return false;
        }
        /// <summary>
        /// Snaps to a 1/2000 grid: x = 0.10024 gives 200 and 0.10026 gives 201. New keys append a
        /// zero normal, and each call adds n, so vn holds unnormalised sums.
        /// </summary>
        private static int Weld(Vector3 p, Vector3 n, ref SkinState ctx)
        {
            var key = (Mathf.RoundToInt(p.x * 2000f), Mathf.RoundToInt(p.y * 2000f), Mathf.RoundToInt(p.z * 2000f));
            if (!ctx.weld.TryGetValue(key, out int j)) { ctx.weld[key] = j = ctx.vn.Count; ctx.vn.Add(Vector3.zero); }
            ctx.vn[j] += n; return j;
        }
        /// <summary>
        /// Triangle wave of period 2 into [0, 1]: 2.5 gives 0.5, 1.5 gives 0.5, and -0.3 gives 1.7,
        /// then 0.3.
        /// </summary>
        internal static float Fold(float x) { float t = x - 2f * Mathf.Floor(x / 2f); return t > 1f ? 2f - t : t; }
        private static Vector2 SkinUv(Vector3 p, Vector3 fn, ref SkinState ctx)
        {
            var an = new Vector3(Math.Abs(fn.x), Math.Abs(fn.y), Math.Abs(fn.z));
            // Uses the dominant normal axis, with ties going to x, then y. An x-facing face maps
            // to (z, y), a y-facing face to (x, z), otherwise (x, y).
            var k = an.x >= an.y && an.x >= an.z ? new Vector2(p.z, p.y) : an.y >= an.z ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y);
            k *= ctx.scale;
            // In atlas mode each folded value is squeezed to 0.35–0.65 and divided by cols or
            // rows: 0.5 with 4 columns gives 0.125.
            return !ctx.atlas ? k : new Vector2((0.35f + 0.30f * Fold(k.x)) / ctx.cols, (0.35f + 0.30f * Fold(k.y)) / ctx.rows);
        }
        internal static Vector3 Axis(int i) { return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward; }
        private static Vector2 ToRegion(Vector3 p, ref SkinState ctx) { return new Vector2(Vector3.Dot(ctx.region.A, p - ctx.region.O), Vector3.Dot(ctx.region.B, p - ctx.region.O)); }
        /// <summary>
        /// c²/|e|² is the squared distance to the infinite line through a2 and b2, so points within
        /// 1e-5 pass, even beyond the ends. Near-zero-length edges return false.
        /// </summary>
        internal static bool OnLine(Vector2 x, Vector2 a2, Vector2 b2)
        {
            var e = b2 - a2; float m = e.sqrMagnitude; if (m < 1e-14f) return false;
            float c = e.x * (x.y - a2.y) - e.y * (x.x - a2.x);
            return c * c <= 1e-10f * m;
        }
    }
}
