using System;
using System.Collections.Generic;
using UnityEngine;

namespace AblatorDecals
{
    // 2D convex-hull geometry for the per-area colliders: hulls, their simplification, and their
    // extrusion into prism meshes.
    public static class ColliderHull
    {
        // Vertex cap a hull ring is simplified down to.
        public const int MaxRing = 24;
        // A prism thinner than this is inflated to it, centred on its mid-plane.
        public const float MinThick = 0.002f;

        // Monotone chain [Andrew 1979], O(n log n); the output is counter-clockwise. Collinear
        // vertices are dropped.
        public static List<Vector2> Hull(List<Vector2> pts)
        {
            // Sorts a copy, so the caller's list keeps its order.
            var p = new List<Vector2>(pts);
            p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            var h = new List<Vector2>(2 * p.Count);
            for (int side = 0; side < 2; side++)
            {
                int start = h.Count;
                for (int i = 0; i < p.Count; i++)
                {
                    var v = side == 0 ? p[i] : p[p.Count - 1 - i];
                    // Using <= rather than < pops collinear points as well as clockwise turns. A
                    // tiny positive epsilon also drops near-collinear ones.
                    while (h.Count >= start + 2 && Cross(h[h.Count - 2], h[h.Count - 1], v) <= 1e-9f)
                        h.RemoveAt(h.Count - 1);
                    h.Add(v);
                }
                // Each chain's last point is the other chain's first, so it is removed to avoid a
                // duplicate. The input needs at least one point. One point gives an empty hull;
                // two points or all-collinear input give two.
                h.RemoveAt(h.Count - 1);
            }
            return h;
        }

        // Repeatedly drops the vertex whose triangle with its two neighbours has the smallest area,
        // until the ring is down to the cap (never below three vertices).
        public static void Simplify(List<Vector2> ring, int max)
        {
            // Works in place. A max below 3 is treated as 3. Collinear vertices have zero area and
            // go first. Ties drop the lowest index.
            while (ring.Count > Math.Max(3, max))
            {
                int mi = 0;
                float mn = float.MaxValue;
                for (int i = 0; i < ring.Count; i++)
                {
                    float v = Math.Abs(Cross(ring[(i + ring.Count - 1) % ring.Count], ring[i],
                                             ring[(i + 1) % ring.Count]));
                    if (v < mn) { mn = v; mi = i; }
                }
                ring.RemoveAt(mi);
            }
        }

        /// <summary>
        /// Shoelace area, taken as an absolute value so either winding works. A unit square gives
        /// 1.
        /// </summary>
        public static float Area(List<Vector2> ring)
        {
            float a = 0f;
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                a += p.x * q.y - q.x * p.y;
            }
            return Math.Abs(a) * 0.5f;
        }

        public static float Perimeter(List<Vector2> ring)
        {
            float l = 0f;
            for (int i = 0; i < ring.Count; i++)
                l += (ring[(i + 1) % ring.Count] - ring[i]).magnitude;
            return l;
        }

        // Extrudes the ring, laid out from 'o' along 'right' and 'up', along 'n' from 'lo' to 'hi'.
        // Rings are [0,count) at 'lo' and [count,2*count) at 'hi'.
        public static Vector3[] Prism(List<Vector2> ring, Vector3 o, Vector3 right, Vector3 up,
                                      Vector3 n, float lo, float hi)
        {
            // Reversed or too-thin bounds become exactly MinThick thick around their midpoint.
            if (hi - lo < MinThick)
            {
                float mid = (lo + hi) * 0.5f;
                lo = mid - MinThick * 0.5f;
                hi = mid + MinThick * 0.5f;
            }
            var v = new Vector3[2 * ring.Count];
            for (int i = 0; i < ring.Count; i++)
            {
                var q = o + right * ring[i].x + up * ring[i].y;
                v[i] = q + n * lo;
                v[i + ring.Count] = q + n * hi;
            }
            return v;
        }

        /// <summary>
        /// Cap fans from vertex 0 and from vertex 'ring', wound opposite to each other, plus two
        /// triangles per side. That makes 4*ring-4 triangles: a 24-vertex ring gives 92 triangles,
        /// or 276 indices.
        /// </summary>
        public static int[] Triangles(int ring)
        {
            var t = new List<int>(3 * (4 * ring - 4));
            for (int i = 1; i + 1 < ring; i++)
            {
                t.Add(0); t.Add(i + 1); t.Add(i);
                t.Add(ring); t.Add(ring + i); t.Add(ring + i + 1);
            }
            for (int i = 0; i < ring; i++)
            {
                int j = (i + 1) % ring;
                t.Add(i); t.Add(j); t.Add(ring + i);
                t.Add(j); t.Add(ring + j); t.Add(ring + i);
            }
            return t.ToArray();
        }

        // Groups the items so that each group's combined hull is covered: a group whose hull is not
        // is halved along the longer axis of its centroids' extent, until only single items remain.
        public static List<List<int>> Split(List<Vector3[]> items, Vector3 right, Vector3 up,
                                            Func<Vector2, bool> covered, float spacing)
        {
            var groups = new List<List<int>>();
            var all = new List<int>(items.Count);
            var pts = new Vector2[items.Count][];
            var centre = new Vector2[items.Count];
            for (int a = 0; a < items.Count; a++)
            {
                all.Add(a);
                var v = items[a];
                var pv = new Vector2[v.Length];
                var s = Vector2.zero;
                for (int i = 0; i < v.Length; i++)
                {
                    // Projection uses dot products only, with no origin subtracted, so 'covered'
                    // must take points in the same right/up coordinates.
                    var p = new Vector2(Vector3.Dot(v[i], right), Vector3.Dot(v[i], up));
                    pv[i] = p;
                    s += p;
                }
                pts[a] = pv;
                centre[a] = v.Length > 0 ? s / v.Length : Vector2.zero;
            }
            var todo = new Stack<List<int>>();
            todo.Push(all);
            var hullPts = new List<Vector2>();
            while (todo.Count > 0)
            {
                var ids = todo.Pop();
                // A single item is accepted even if uncovered, so the loop always ends. Empty
                // lists only arise from empty input and are dropped.
                if (ids.Count <= 1) { if (ids.Count == 1) groups.Add(ids); continue; }
                hullPts.Clear();
                foreach (int i in ids) hullPts.AddRange(pts[i]);
                var hull = Hull(hullPts);
                // A degenerate hull (points or a line) is accepted as it is.
                if (hull.Count < 3 || Covered(hull, covered, spacing)) { groups.Add(ids); continue; }
                var lo = Vector2.one * float.MaxValue;
                var hi = Vector2.one * float.MinValue;
                foreach (int i in ids)
                {
                    lo = Vector2.Min(lo, centre[i]);
                    hi = Vector2.Max(hi, centre[i]);
                }
                // Ties split along X.
                bool alongX = hi.x - lo.x >= hi.y - lo.y;
                ids.Sort((a, b) => (alongX ? centre[a].x : centre[a].y)
                    .CompareTo(alongX ? centre[b].x : centre[b].y));
                // With an odd count, the extra item goes to the second half. That half is pushed
                // last, so it is processed first.
                int half = ids.Count / 2;
                todo.Push(ids.GetRange(0, half));
                todo.Push(ids.GetRange(half, ids.Count - half));
            }
            return groups;
        }

        // True where every grid sample inside the hull satisfies 'covered'. Spacing never drops
        // below 'spacing', and coarsens with the hull's area so a hull holds at most about 400
        // samples.
        private static bool Covered(List<Vector2> hull, Func<Vector2, bool> covered, float spacing)
        {
            var lo = hull[0];
            var hi = hull[0];
            foreach (var p in hull) { lo = Vector2.Min(lo, p); hi = Vector2.Max(hi, p); }
            // With area 4 and spacing 0.05, sqrt(4 / 400) = 0.1 wins, giving a grid of about 20 ×
            // 20.
            float s = Math.Max(spacing, Mathf.Sqrt(Math.Max(Area(hull), 1e-8f) / 400f));
            // Samples start half a step in. A hull narrower than half a step on an axis gets no
            // samples and counts as covered.
            for (float y = lo.y + 0.5f * s; y < hi.y; y += s)
            for (float x = lo.x + 0.5f * s; x < hi.x; x += s)
            {
                var q = new Vector2(x, y);
                bool inside = true;
                for (int i = 0; i < hull.Count && inside; i++)
                    inside = Cross(hull[i], hull[(i + 1) % hull.Count], q) >= 0f;
                if (inside && !covered(q)) return false;
            }
            return true;
        }

        // Distance from 'q' to the ring's edges; 0 inside a counter-clockwise ring.
        public static float Distance(List<Vector2> poly, Vector2 q)
        {
            // A ring of fewer than three vertices never counts as containing q.
            bool inside = poly.Count >= 3;
            float best = float.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                var e = b - a;
                if (Cross(a, b, q) < 0f) inside = false;
                // A zero-length edge measures distance to its start point.
                float t = e.sqrMagnitude > 1e-12f
                    ? Mathf.Clamp01(Vector2.Dot(q - a, e) / e.sqrMagnitude) : 0f;
                best = Math.Min(best, (a + e * t - q).sqrMagnitude);
            }
            return inside ? 0f : Mathf.Sqrt(best);
        }

        private static float Cross(Vector2 o, Vector2 a, Vector2 b)
            => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        // Builds the prism's mesh, its vertices moved by 'decalToLocal'.
        public static Mesh ToMesh(Vector3[] prism, Matrix4x4 decalToLocal)
        {
            var v = new Vector3[prism.Length];
            for (int i = 0; i < v.Length; i++) v[i] = decalToLocal.MultiplyPoint3x4(prism[i]);
            var m = new Mesh { name = "AblativeDecalColliderHull", vertices = v,
                               triangles = Triangles(prism.Length / 2) };
            m.RecalculateBounds();
            return m;
        }
    }
}
