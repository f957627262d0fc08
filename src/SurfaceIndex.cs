/*
 * Builds a uniform-grid spatial index over a triangle mesh clipped to a cube around a center, and
 * answers nearest-point and ray queries that return the hit point, the face normal, an
 * area-weighted smoothed normal and the triangle's owner. The constructor computes unit normals
 * and areas, skips degenerate triangles and files each remaining triangle under every grid cell
 * its clipped bounding box touches. Gather fills the shared buf with deduplicated candidates,
 * which Closest, Raycast and SmoothAt then filter exactly; buf is overwritten by every Gather, so
 * a caller must finish with it before the next query starts. The same mesh also feeds analysis
 * passes: CurvedShell selects triangles around angle-deficit curvature, Patches and WrapMask group
 * triangles across shallow creases, and the static BuildSmoothHull fits a lofted surface of
 * revolution to one owner's triangles, with ClampEndCollar limiting the taper at each end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AblatorDecals
{
    public class SurfaceIndex
    {
        /// <summary>
        /// Vertex positions and index triples are kept as given, not copied; three consecutive tri
        /// entries form one triangle.
        /// </summary>
        private readonly Vector3[] pos;
        /// <summary>
        /// Unit normal per triangle, left as the zero vector for degenerate triangles.
        /// </summary>
        private readonly Vector3[] faceN;
        /// <summary>
        /// Half the cross-product length; zero marks a degenerate triangle, which CurvedShell and
        /// WrapMask use to skip it.
        /// </summary>
        private readonly float[] faceArea;
        private readonly int[] tri;
        private readonly int[] owners;          // null: every triangle reports owner 0
        /// <summary>
        /// Maps a packed cell key to every triangle whose clipped bounding box overlaps that cell,
        /// so one triangle can appear in many lists.
        /// </summary>
        private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
        private readonly float cell;
        /// <summary>
        /// Candidate buffer written by Gather; it doubles when full and is valid only until the
        /// next Gather call.
        /// </summary>
        private int[] buf = new int[256];
        /// <summary>
        /// Last query stamp per triangle; a match with the current query means the triangle is
        /// already in buf.
        /// </summary>
        private readonly int[] seen;
        private readonly bool[] indexed;        // false for slivers and triangles outside the indexed bounds
        /// <summary>
        /// Incremented before each Gather; seen starts at zero, so the first stamp of 1 never
        /// matches a stale entry.
        /// </summary>
        private int query;
        /// <summary>
        /// Cap on the area a single face may contribute while smoothing, equal to the area of a
        /// disk of radius SmoothRadius.
        /// </summary>
        private readonly float maxWeight;
        /// <summary>
        /// Used in several roles: minimum radius for a ring to count as round, the end-zone length
        /// clamped by ClampEndCollar, and the collar fraction in the roundness vote.
        /// </summary>
        private const float EndCollar = 0.15f;

        public float SmoothRadius { get; }
        /// <summary>
        /// Triangles actually filed in the grid; TriangleSlots also counts degenerate and
        /// out-of-bounds triangles.
        /// </summary>
        public int TriangleCount { get; private set; }
        public int CellCount { get { return grid.Count; } }
        public int TriangleSlots { get { return faceN.Length; } }
        /// <summary>
        /// Set when some indexed triangle's owner differs from owners[0], even when triangle 0
        /// itself was skipped.
        /// </summary>
        public bool HasOwners { get; private set; }

        /// <summary>
        /// Returns the corners, the unit normal (zero if degenerate), the owner and whether the
        /// triangle is indexed; t must be below TriangleSlots.
        /// </summary>
        public bool Triangle(int t, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 n, out int owner)
        {
            a = pos[tri[3 * t]]; b = pos[tri[3 * t + 1]]; c = pos[tri[3 * t + 2]];
            n = faceN[t]; owner = owners != null ? owners[t] : 0;
            return indexed[t];
        }

        public SurfaceIndex(Vector3[] positions, int[] triangles, Vector3 center, float radius, float cellSize,
                            float smoothRadius, int[] triangleOwners = null)
        {
            pos = positions; tri = triangles; owners = triangleOwners; cell = cellSize; SmoothRadius = smoothRadius;
            int n = triangles.Length / 3;
            faceN = new Vector3[n]; faceArea = new float[n]; seen = new int[n]; indexed = new bool[n];
            // Corners of the axis-aligned cube of half-size radius; only the parts of triangles
            // inside it get filed.
            Vector3 clo = center - Vector3.one * radius, chi = center + Vector3.one * radius;
            for (int t = 0; t < n; t++)
            {
                Vector3 a = pos[triangles[3 * t]], b = pos[triangles[3 * t + 1]], c = pos[triangles[3 * t + 2]];
                Vector3 cross = Vector3.Cross(b - a, c - a);
                float m = cross.magnitude;
                // Degenerate triangles keep a zero normal and area and stay unindexed, so no query
                // ever returns them.
                if (m < 1e-9f) continue;
                faceN[t] = cross / m; faceArea[t] = m * 0.5f;
                // Clips the triangle's bounding box to the cube; an inverted box on any axis means
                // the triangle lies wholly outside.
                Vector3 lo = Vector3.Max(Vector3.Min(Vector3.Min(a, b), c), clo);
                Vector3 hi = Vector3.Min(Vector3.Max(Vector3.Max(a, b), c), chi);
                if (lo.x > hi.x || lo.y > hi.y || lo.z > hi.z) continue;
                // The cell range is inclusive: with cell 0.1, lo.x 0.05 and hi.x 0.25 give x cells
                // 0, 1 and 2.
                Cell(lo, out int x0, out int y0, out int z0); Cell(hi, out int x1, out int y1, out int z1);
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++)
                {
                    long k = Key(x, y, z);
                    if (!grid.TryGetValue(k, out List<int> l)) grid[k] = l = new List<int>(4);
                    l.Add(t);
                }
                TriangleCount++; indexed[t] = true;
                if (owners != null && owners[t] != owners[0]) HasOwners = true;
            }
            // For smoothRadius 0.1 this gives about 0.0314, so a face larger than that disk weighs
            // no more than one of exactly that size.
            maxWeight = Mathf.PI * smoothRadius * smoothRadius;
        }

        // Blends the normals of faces within the smooth radius that face the same way as the hit face,
        // weighted by (capped) area, distance falloff and agreement with the hit face.
        private Vector3 SmoothAt(Vector3 p, int hitTriangle)
        {
            Vector3 fallback = faceN[hitTriangle];
            Vector3 acc = Vector3.zero;
            float r = SmoothRadius, r2 = r * r;
            // Collects candidates from the cube around p; exact distance checks below trim them to
            // the sphere.
            int n = Gather(p - Vector3.one * r, p + Vector3.one * r);
            for (int i = 0; i < n; i++)
            {
                int t = buf[i];
                float dot = Vector3.Dot(faceN[t], fallback);
                if (dot < 0.05f) continue;                    // hard boundary at ~87 deg, no averaging
                Vector3 a = pos[tri[3 * t]];
                float plane = Vector3.Dot(p - a, faceN[t]);   // plane gate, then one closest-point evaluation
                if (plane * plane >= r2) continue;
                float d2 = (ClosestPointOnTriangle(p, a, pos[tri[3 * t + 1]], pos[tri[3 * t + 2]],
                                out _, out _, out _) - p).sqrMagnitude;
                if (d2 >= r2) continue;
                // The weight falls linearly to zero at the radius: area 0.01 under a cap of
                // 0.0314, distance 0.05, r 0.1 and dot 0.9 give 0.01 * 0.5 * 0.9 = 0.0045.
                float w = Mathf.Min(faceArea[t], maxWeight) * (1 - Mathf.Sqrt(d2) / r) * dot;
                acc += faceN[t] * w;
            }
            // Falls back to the hit face's own normal when nothing contributed or the
            // contributions cancel.
            return acc.sqrMagnitude > 1e-12f ? acc.normalized : fallback;
        }

        // ------- Curvature-driven shell emission -------

        public struct ShellTri
        {
            /// <summary>
            /// Index is the source triangle; Owner is 0 when the index has no owner table.
            /// </summary>
            public int Index, Owner;
            /// <summary>
            /// Corners are the first position seen for each welded vertex, and normals are the
            /// welded vertex normals.
            /// </summary>
            public Vector3 A, B, C, NA, NB, NC;
            /// <summary>
            /// An open edge is one used by exactly one emitted triangle, either on the mesh
            /// boundary or on the edge of the selected region.
            /// </summary>
            public bool OpenAB, OpenBC, OpenCA;
            /// <summary>
            /// CurvedShell leaves these at their defaults and HasUv false.
            /// </summary>
            public Vector2 UA, UB, UC;
            public bool HasUv;
        }

        // Angle-deficit curvature per welded vertex; a vertex joins the shell when the deficit summed within
        // radius reaches minDeficit, or when it turns sharply within turnRadius close to such a vertex.
        // Triangles rejected by accept(a,b,c) are skipped. The vertex normal is the angle-weighted mean of
        // incident face normals.
        public List<ShellTri> CurvedShell(float radius, float minDeficit, float turnRadius, float maxTurnCos,
                                          Func<Vector3, Vector3, Vector3, bool> accept)
        {
            // Vertices are welded by position rounded to 1/1000 units, so split copies at the same
            // place share curvature and normal.
            var map = new Dictionary<long, int>(); // position key -> dense vertex
            var first = new List<Vector3>();
            var deficit = new List<float>();
            var nSum = new List<Vector3>();
            // Dense welded vertex index per triangle corner, parallel to tri.
            var dv = new int[tri.Length];
            for (int t = 0; t < faceN.Length; t++)
            {
                if (faceArea[t] <= 0) continue;
                for (int j = 0; j < 3; j++)
                {
                    Vector3 v = pos[tri[3 * t + j]], o1 = pos[tri[3 * t + (j + 1) % 3]], o2 = pos[tri[3 * t + (j + 2) % 3]];
                    long k = Key(Mathf.RoundToInt(v.x * 1000), Mathf.RoundToInt(v.y * 1000), Mathf.RoundToInt(v.z * 1000));
                    if (!map.TryGetValue(k, out int idx)) { map[k] = idx = first.Count; first.Add(v); deficit.Add(0); nSum.Add(Vector3.zero); }
                    float ang = Vector3.Angle(o1 - v, o2 - v) * Mathf.Deg2Rad;
                    // Accumulates each vertex's total corner angle and its normal weighted by that
                    // angle.
                    deficit[idx] += ang; nSum[idx] += faceN[t] * ang;
                    dv[3 * t + j] = idx;
                }
            }
            var defs = new float[first.Count]; var nrm = new Vector3[first.Count];
            // Buckets at least as large as both search radii let the 3x3x3 neighbour scan below
            // reach every vertex within range.
            float bucket = Mathf.Max(Mathf.Max(radius, turnRadius), 1e-3f);
            var buckets = new Dictionary<long, List<int>>(first.Count);
            for (int i = 0; i < first.Count; i++)
            {
                // Open-boundary vertices (small angle sum, coherent normals) carry no deficit.
                bool boundary = deficit[i] < 4.5f && nSum[i].magnitude > 0.85f * deficit[i];
                // Deficit is 2*pi minus the angle sum: six 60-degree corners give 0, and a cube
                // corner (three 90-degree corners, sum 4.71, above 4.5) gives pi/2; a flat open
                // edge sums to pi with a coherent normal and gets 0.
                defs[i] = boundary ? 0 : 2 * Mathf.PI - deficit[i];
                nrm[i] = nSum[i].normalized;
                long c = Key(Mathf.FloorToInt(first[i].x / bucket), Mathf.FloorToInt(first[i].y / bucket), Mathf.FloorToInt(first[i].z / bucket));
                if (!buckets.TryGetValue(c, out List<int> l)) buckets[c] = l = new List<int>(4);
                l.Add(i);
            }
            var shell = new bool[first.Count]; var turning = new bool[first.Count]; var core = new List<Vector3>(); // shell vertex positions
            float radius2 = radius * radius, turnRadius2 = turnRadius * turnRadius;
            for (int i = 0; i < first.Count; i++)
            {
                // Sums the deficits of all welded vertices within radius, the vertex itself
                // included.
                float sum = 0; Vector3 p = first[i], n = nrm[i];
                int cx = Mathf.FloorToInt(p.x / bucket), cy = Mathf.FloorToInt(p.y / bucket), cz = Mathf.FloorToInt(p.z / bucket);
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (buckets.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out List<int> l)) foreach (int j in l)
                        {
                            float d2 = (first[j] - p).sqrMagnitude;
                            if (d2 <= radius2) sum += defs[j];
                            // Flags a vertex whose normal differs from a neighbour's within
                            // turnRadius by more than the maxTurnCos limit.
                            if (d2 <= turnRadius2 && Vector3.Dot(n, nrm[j]) < maxTurnCos) turning[i] = true;
                        }
                // core gathers the positions of vertices that passed on curvature, used as anchors
                // for the turning pass.
                if (sum >= minDeficit) { shell[i] = true; core.Add(p); }
            }
            if (core.Count > 0)
            {
                // A turning vertex joins the shell only if some core vertex lies within twice
                // radius (squared distance 4 * radius2).
                float h2 = 4 * radius2;
                for (int i = 0; i < first.Count; i++)
                {
                    if (shell[i] || !turning[i]) continue; // only turning the deficit pass already rejected
                    Vector3 p = first[i];
                    for (int j = 0; j < core.Count; j++) if ((core[j] - p).sqrMagnitude <= h2) { shell[i] = true; break; }
                }
            }
            var result = new List<ShellTri>();
            var edgeUse = new Dictionary<long, int>();
            for (int t = 0; t < faceN.Length; t++)
            {
                if (faceArea[t] <= 0) continue;
                int i = dv[3 * t], j = dv[3 * t + 1], k = dv[3 * t + 2];
                // A triangle is emitted when any of its corners is a shell vertex and accept
                // allows its welded corners.
                if (!(shell[i] || shell[j] || shell[k])) continue;
                if (!accept(first[i], first[j], first[k])) continue;
                result.Add(new ShellTri { Index = t, Owner = owners != null ? owners[t] : 0,
                    A = first[i], B = first[j], C = first[k], NA = nrm[i], NB = nrm[j], NC = nrm[k] });
                // Counts how many emitted triangles use each welded edge; EdgeKey makes the count
                // independent of direction.
                edgeUse[EdgeKey(i, j)] = edgeUse.TryGetValue(EdgeKey(i, j), out int u1) ? u1 + 1 : 1;
                edgeUse[EdgeKey(j, k)] = edgeUse.TryGetValue(EdgeKey(j, k), out int u2) ? u2 + 1 : 1;
                edgeUse[EdgeKey(k, i)] = edgeUse.TryGetValue(EdgeKey(k, i), out int u3) ? u3 + 1 : 1;
            }
            for (int n = 0; n < result.Count; n++)
            {
                var st = result[n]; int t = st.Index;
                int i = dv[3 * t], j = dv[3 * t + 1], k = dv[3 * t + 2];
                st.OpenAB = edgeUse[EdgeKey(i, j)] == 1;
                st.OpenBC = edgeUse[EdgeKey(j, k)] == 1;
                st.OpenCA = edgeUse[EdgeKey(k, i)] == 1;
                // ShellTri is a struct and the list indexer returns a copy, so the updated value
                // must be written back.
                result[n] = st;
            }
            return result;
        }

        // Per-triangle angle between the face normal and n, judged per crease patch: patches wholly within
        // maxWrapDeg are kept, patches wholly beyond it are dropped, and straddling patches snap to the
        // nearer side within snapDeg or else are decided per triangle.
        public bool[] WrapMask(Vector3 n, float maxWrapDeg, float creaseDeg, float snapDeg)
        {
            var count = faceN.Length;
            var angle = new float[count];
            for (int t = 0; t < count; t++)
                angle[t] = faceArea[t] > 0 ? Mathf.Acos(Mathf.Clamp(Vector3.Dot(faceN[t], n), -1f, 1f)) * Mathf.Rad2Deg : 0;
            // Patches returns fully flattened roots, so Find below is a plain lookup.
            int[] root = Patches(creaseDeg, false);
            int Find(int x) { return root[x]; }
            var minA = new Dictionary<int, float>();
            var maxA = new Dictionary<int, float>();
            for (int t = 0; t < count; t++)
            {
                // Unindexed triangles take no part in a patch's range and stay false in the mask.
                if (!indexed[t]) continue;
                int r = Find(t);
                minA[r] = minA.TryGetValue(r, out float lo) ? Math.Min(lo, angle[t]) : angle[t];
                maxA[r] = maxA.TryGetValue(r, out float hi) ? Math.Max(hi, angle[t]) : angle[t];
            }
            var mask = new bool[count];
            for (int t = 0; t < count; t++)
            {
                if (!indexed[t]) continue;
                int r = Find(t);
                float lo = minA[r], hi = maxA[r];
                if (hi <= maxWrapDeg) { mask[t] = true; continue; }              // flat / shallow round: keeps its shell
                if (lo > maxWrapDeg) { mask[t] = false; continue; }               // the whole round is wrapping
                // Straddling round edge: resolve wholly to the nearer side where possible.
                bool snappable = lo > Math.Max(maxWrapDeg - snapDeg, 0.5f * maxWrapDeg);
                bool keepSide = hi <= maxWrapDeg + snapDeg;
                // Patch 55..65: snappable, and 60-55 = 5 is not more than 65-60 = 5, so all of it
                // is dropped; patch 55..80 is dropped because it exceeds the keep side.
                if (snappable && (!keepSide || maxWrapDeg - lo <= hi - maxWrapDeg)) { mask[t] = false; continue; }
                // Patch 52..64 is not nearer the low side (8 > 4) but is a keep side, so all of it
                // is kept; patch 40..80 falls back to testing each triangle's own angle against
                // 60.
                mask[t] = keepSide || angle[t] <= maxWrapDeg;                     // otherwise: per triangle
            }
            return mask;
        }

        // Union-find patches joined across shared edges whose face normals differ by less than creaseDeg.
        // byOwner also requires matching owners.
        public int[] Patches(float creaseDeg, bool byOwner)
        {
            int count = faceN.Length;
            var parent = new int[count];
            for (int i = 0; i < count; i++) parent[i] = i;
            var weld = new Dictionary<long, int>();
            // Path halving points each visited node at its grandparent, shortening later lookups.
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            void Join(int a, int b)
            {
                a = Find(a); b = Find(b);
                if (a < b) parent[b] = a; else if (b < a) parent[a] = b;   // smallest root: deterministic
            }
            int Vert(Vector3 p)
            {
                long k = Key(Mathf.RoundToInt(p.x * 1000), Mathf.RoundToInt(p.y * 1000), Mathf.RoundToInt(p.z * 1000));
                if (!weld.TryGetValue(k, out int v)) weld[k] = v = weld.Count;
                return v;
            }
            // creaseDeg 30 gives a cosine of about 0.866, so normals less than 30 degrees apart
            // join.
            float crease = Mathf.Cos(creaseDeg * Mathf.Deg2Rad);
            var edges = new Dictionary<long, int>();
            for (int t = 0; t < count; t++)
            {
                if (!indexed[t]) continue;
                // Corners are welded by rounded position, so triangles with split vertices still
                // share an edge key.
                int i = Vert(pos[tri[3 * t]]), j = Vert(pos[tri[3 * t + 1]]), k = Vert(pos[tri[3 * t + 2]]);
                var pairs = new[] { EdgeKey(i, j), EdgeKey(j, k), EdgeKey(k, i) };
                for (int e = 0; e < 3; e++)
                {
                    long key = pairs[e];
                    // The first triangle on an edge is recorded; each later triangle on that edge
                    // is compared only with it.
                    if (!edges.TryGetValue(key, out int other)) { edges[key] = t; continue; }
                    // With no owner table the byOwner test always passes.
                    if (Vector3.Dot(faceN[other], faceN[t]) >= crease && (!byOwner || owners == null || owners[other] == owners[t])) Join(other, t);
                }
            }
            // Flattens the forest so every entry holds its final root; unindexed triangles remain
            // their own roots.
            for (int i = 0; i < count; i++) parent[i] = Find(i);
            return parent;
        }

        private static long EdgeKey(int a, int b)
        {
            // Puts the smaller index in the high 32 bits, so (5, 2) and (2, 5) both give (2 << 32)
            // | 5.
            return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        }

        // Builds a closed hull of revolution around axis for the target owner's triangles: ring radii are
        // measured per sector, judged for roundness, closed into an envelope and lofted into 64-sided rings.
        // Other owners' triangles pass through; the owner's triangles standing clear of the envelope are
        // returned as protrusions. Null when the owner's mesh is not a round body (unless forced).
        public sealed class SmoothHullResult
        {
            public Vector3[] Pos;                  // hull rings, then the source mesh vertices
            public int[] Tri;                      // hull quads, then the other owners' triangles
            public int[] Owner;                    // per triangle
            public Vector3[] ProtrusionPos;
            public int[] ProtrusionTri;
            public float[] SliceY;                 // per ring height along the axis
            public float[] Radius;                 // per ring envelope radius
        }
        public static SmoothHullResult BuildSmoothHull(Vector3[] pos, int[] tri, int[] owner, int targetOwner, Vector3 axis, Vector3 center, bool force = false)
        {
            // Returns null for missing arrays or an axis too short to normalize.
            if (pos == null || tri == null || axis.sqrMagnitude < 1e-8f) return null;
            axis = axis.normalized;
            // e1 and e2 form a unit basis perpendicular to the axis; the helper vector switches
            // from right to up when the axis is close to x so the cross product does not vanish.
            Vector3 e1 = Vector3.Cross(axis, Math.Abs(axis.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 e2 = Vector3.Cross(axis, e1);
            int Own(int tr) { return owner != null && tr < owner.Length ? owner[tr] : 0; }
            float Y(Vector3 p) { return Vector3.Dot(p - center, axis); }
            float R(Vector3 p) { Vector3 rel = p - center; float x = Vector3.Dot(rel, e1), y = Vector3.Dot(rel, e2); return Mathf.Sqrt(x * x + y * y); }

            // Owner's slice table from its side triangles (faces nearly perpendicular to the axis are skipped).
            int triCount = tri.Length / 3;
            var slice = new List<int>();
            float yMin = float.MaxValue, yMax = float.MinValue;
            for (int gt = 0; gt < triCount; gt++)
            {
                if (Own(gt) != targetOwner) continue;
                Vector3 ga = pos[tri[3 * gt]], gb = pos[tri[3 * gt + 1]], gc = pos[tri[3 * gt + 2]];
                Vector3 gcross = Vector3.Cross(gb - ga, gc - ga);
                float gm = gcross.magnitude;
                // Keeps the owner's side faces, those whose unit normal has an axis component of
                // at most 0.92, and records their height span.
                if (gm < 1e-12f || Math.Abs(Vector3.Dot(gcross / gm, axis)) > 0.92f) continue;
                slice.Add(gt);
                yMin = Math.Min(yMin, Math.Min(Y(ga), Math.Min(Y(gb), Y(gc))));
                yMax = Math.Max(yMax, Math.Max(Y(ga), Math.Max(Y(gb), Y(gc))));
            }
            if (slice.Count == 0 || yMax - yMin < 0.1f) return null;
            // About one ring per 0.08 of height plus one, clamped to 4..160: a span of 1.0 gives
            // ceil(12.5) + 1 = 14 rings.
            int ny = Mathf.Clamp(Mathf.CeilToInt((yMax - yMin) / 0.08f) + 1, 4, 160);
            float shrink = 0.002f; // keeps exact cuts away from the end vertices
            float ring0 = yMin + shrink;
            // For that span, 13 gaps share 1.0 - 0.004, so dy is about 0.0766.
            float dy = (yMax - shrink - ring0) / (ny - 1);
            var sliceY = new float[ny];
            for (int si = 0; si < ny; si++) sliceY[si] = ring0 + si * dy;
            // 10 degree sectors; each ring keeps the outermost radius sampled per sector.
            const int sectors = 36;
            var secMax = new float[ny, sectors];
            var corner = new Vector3[3];
            var cornerY = new float[3];
            void Sample(int k, Vector3 s)
            {
                Vector3 rel = s - center;
                float su = Vector3.Dot(rel, e1), sv = Vector3.Dot(rel, e2);
                float rs = Mathf.Sqrt(su * su + sv * sv);
                if (rs < 1e-6f) return;
                // Maps atan2's -pi..pi onto 36 sectors; the clamp keeps an angle of exactly pi in
                // sector 35.
                int sec = Math.Min(sectors - 1, Math.Max(0, (int)((Math.Atan2(sv, su) + Math.PI) / (2 * Math.PI) * sectors)));
                secMax[k, sec] = Math.Max(secMax[k, sec], rs);
            }
            foreach (int gt in slice)
            {
                for (int k = 0; k < 3; k++) { corner[k] = pos[tri[3 * gt + k]]; cornerY[k] = Y(corner[k]); }
                float yLo = Math.Min(cornerY[0], Math.Min(cornerY[1], cornerY[2])), yHi = Math.Max(cornerY[0], Math.Max(cornerY[1], cornerY[2]));
                // k0..k1 are the rings whose height falls inside the triangle's vertical span.
                int k0 = Math.Max(0, Mathf.CeilToInt((yLo - ring0) / dy));
                int k1 = Math.Min(ny - 1, Mathf.FloorToInt((yHi - ring0) / dy));
                for (int k = k0; k <= k1; k++)
                {
                    float yk = sliceY[k];
                    int found = 0;
                    Vector3 pA = default, pB = default;
                    for (int e = 0; e < 3 && found < 2; e++)
                    {
                        int f = (e + 1) % 3;
                        float ya = cornerY[e], yb = cornerY[f];
                        // Skips edges that do not cross ring height yk, and edges level with the
                        // axis, which would divide by zero.
                        if ((ya - yk) * (yb - yk) > 0 || ya == yb) continue;
                        Vector3 hit = Vector3.Lerp(corner[e], corner[f], (yk - ya) / (yb - ya));
                        if (found == 0) pA = hit; else pB = hit;
                        found++;
                    }
                    if (found == 0) continue;
                    // A single crossing (through a vertex) is sampled as a point.
                    if (found == 1) pB = pA;
                    // Samples both ends and the midpoint of the cut; each sector keeps only its
                    // largest radius.
                    Sample(k, pA); Sample(k, 0.5f * (pA + pB)); Sample(k, pB);
                }
            }

            // Base profile = per-ring median over populated sectors. Rings with fewer than 24 populated
            // sectors are hollow: they are excluded from the roundness vote and interpolated afterwards.
            var measured = new bool[ny];
            var rawR = new float[ny];
            var vals = new List<float>(sectors);
            // Quantile by rounded index into the sorted values: with 30 values, 0.25 picks index
            // round(7.25) = 7.
            float Q(float frac) { return vals[Mathf.Clamp(Mathf.RoundToInt(frac * (vals.Count - 1)), 0, vals.Count - 1)]; }
            int shaped = 0, regular = 0, collared = 0;
            for (int k = 0; k < ny; k++)
            {
                vals.Clear();
                for (int sec = 0; sec < sectors; sec++) if (secMax[k, sec] > 0) vals.Add(secMax[k, sec]);
                // A ring needs at least 24 of the 36 sectors populated to count as measured.
                if (vals.Count < sectors * 2 / 3) continue;
                measured[k] = true; regular++;
                vals.Sort();
                float p5 = Q(0.05f), p10 = Q(0.1f);
                float p20 = Q(0.2f);
                float p25 = Q(0.25f);
                float p50 = Q(0.5f);
                float p75 = Q(0.75f);
                float p80 = Q(0.8f);
                rawR[k] = p50;
                // A collar ring has a tight spread across both the low tail and the middle
                // quantiles; a round ring needs only the 25th percentile close to the median and a
                // narrow middle spread.
                bool collarRing = p50 >= EndCollar && p5 >= p50 * 0.955f && p10 >= p50 * 0.965f
                    && (p75 - p25) / p50 <= 0.045f && (p80 - p20) / p50 <= 0.065f;
                bool round = p50 >= EndCollar && p25 >= p50 * 0.955f && (p75 - p25) / p50 <= 0.045f;
                if (collarRing) { collared++; shaped++; }
                else if (round) shaped++;
            }
            if (regular < 0.7f * ny) return null;
            // Unless forced, shaped rings must reach 70% of measured rings and collar rings max(1,
            // 0.15 * measured): with 20 measured rings, 14 shaped and 3 collared.
            if (!force && (shaped < 0.7f * regular || collared < Math.Max(1f, EndCollar * regular))) return null;
            for (int k = 0; k < ny; k++)
            {
                if (measured[k]) continue;
                int prev = k - 1, next = k + 1;
                while (prev >= 0 && !measured[prev]) prev--;
                while (next < ny && !measured[next]) next++;
                // Hollow rings are linearly interpolated between the nearest measured rings, or
                // copied from the nearest one past either end; the 70% check above ensures at
                // least one measured ring exists.
                rawR[k] = prev < 0 ? rawR[next] : next >= ny ? rawR[prev]
                    : Mathf.Lerp(rawR[prev], rawR[next], (k - prev) / (float)(next - prev));
            }
            bool capBottom = ClampEndCollar(rawR, sliceY, yMin, yMax, ny, true);
            bool capTop = ClampEndCollar(rawR, sliceY, yMin, yMax, ny, false);
            float maxR = 0;
            for (int k = 0; k < ny; k++) maxR = Math.Max(maxR, rawR[k]);
            // Rejects bodies whose profile never reaches EndCollar.
            if (maxR < EndCollar) return null;

            // Envelope: closing (running max, then running min) of the profile over +-0.08 m; isolated
            // bulges are spread down both sides at a slope of 0.35.
            float ringStep = (yMax - yMin) / (ny - 1);
            // Half-window in rings: a ring step of 0.0769 gives round(1.04) = 1 ring on each side.
            int yWin = Math.Max(1, Mathf.RoundToInt(0.08f / ringStep));
            var runMax = new float[ny]; var runMin = new float[ny];
            for (int k = 0; k < ny; k++)
            {
                float rMax = 0f;
                for (int o = Math.Max(0, k - yWin); o <= Math.Min(ny - 1, k + yWin); o++) rMax = Math.Max(rMax, rawR[o]);
                runMax[k] = rMax;
            }
            for (int k = 0; k < ny; k++)
            {
                float rMin = float.MaxValue;
                // Dilation followed by erosion fills dips narrower than the window without raising
                // wider plateaus.
                for (int o = Math.Max(0, k - yWin); o <= Math.Min(ny - 1, k + yWin); o++) rMin = Math.Min(rMin, runMax[o]);
                runMin[k] = rMin;
            }
            // The same step gives a bulge window of round(2.6) = 3 rings, with a minimum of 2.
            int bulgeWin = Math.Max(2, Mathf.RoundToInt(0.2f / ringStep));
            var envR = (float[])runMin.Clone();
            for (int k = 0; k < ny; k++)
            {
                // A ring counts as a bulge only when it stands more than 0.003 above the rings
                // bulgeWin away on both sides.
                if (runMin[k] <= runMin[Math.Max(0, k - bulgeWin)] + 0.003f || runMin[k] <= runMin[Math.Min(ny - 1, k + bulgeWin)] + 0.003f) continue;
                // Spreads the bulge as a cone: a bulge of 0.5 at height 0.3 lifts a ring at 0.5 to
                // at least 0.5 - 0.2 * 0.35 = 0.43.
                for (int m = 0; m < ny; m++) envR[m] = Math.Max(envR[m], runMin[k] - Math.Abs(sliceY[m] - sliceY[k]) * 0.35f);
            }
            // Keeps the envelope from ever dipping inside the clamped raw profile.
            for (int k = 0; k < ny; k++) envR[k] = Math.Max(envR[k], rawR[k]);
            var hv = new List<Vector3>(ny * 64 + pos.Length);
            var ht = new List<int>();
            var own = new List<int>();
            var rings = new float[ny]; // end rings sit on the mesh extremes
            // The end rings move out to the mesh extremes rather than the shrunk slice heights.
            for (int k = 0; k < ny; k++) rings[k] = k == 0 ? yMin : (k == ny - 1 ? yMax : sliceY[k]);
            var dirs = new Vector3[64];
            for (int j = 0; j < 64; j++)
            {
                float ang = 2 * Mathf.PI * j / 64;
                dirs[j] = e1 * Mathf.Cos(ang) + e2 * Mathf.Sin(ang);
            }
            for (int k = 0; k < ny; k++)
                for (int j = 0; j < 64; j++)
                    hv.Add(center + axis * rings[k] + dirs[j] * envR[k]);
            int yk0 = 0;
            // Picks the widest interior ring so the winding test below uses a quad of non-zero
            // size.
            for (int k = 1; k < ny - 1; k++) if (envR[k] > envR[yk0]) yk0 = k;
            if (yk0 >= ny - 1) yk0 = ny - 2;
            Vector3 qa = hv[yk0 * 64], qb = hv[yk0 * 64 + 1], qc = hv[(yk0 + 1) * 64 + 1];
            // Tests that quad's normal against the outward direction; flip reverses every quad so
            // the hull faces outward.
            bool flip = Vector3.Dot(Vector3.Cross(qb - qa, qc - qa), dirs[0] + dirs[1]) <= 0;
            for (int k = 0; k + 1 < ny; k++)
            {
                for (int j = 0; j < 64; j++)
                {
                    int j1 = (j + 1) % 64;
                    int a = k * 64 + j, a1 = k * 64 + j1, b = (k + 1) * 64 + j1, b1 = (k + 1) * 64 + j;
                    if (flip) ht.AddRange(new[] { a, b, a1, a, b1, b }); else ht.AddRange(new[] { a, a1, b, a, b, b1 });
                    // Two owner entries per quad, one for each of its triangles.
                    own.Add(targetOwner); own.Add(targetOwner);
                }
            }

            // Pass-through mesh for other owners and positive protrusions of the target owner.
            int meshStart = hv.Count;
            hv.AddRange(pos);
            var pv = new List<Vector3>();
            var pt = new List<int>();
            float Env(float yq)
            {
                // Ring position measured from the bottom ring in ring steps, clamped to the end
                // rings outside the hull.
                float u = (yq - rings[0]) / Math.Max(ringStep, 1e-6f);
                if (u <= 0) return envR[0];
                if (u >= ny - 1) return envR[ny - 1];
                int i = (int)u;
                return Mathf.Lerp(envR[i], envR[i + 1], u - i);
            }
            for (int gt = 0; gt < triCount; gt++)
            {
                int i0 = tri[3 * gt], i1 = tri[3 * gt + 1], i2 = tri[3 * gt + 2];
                Vector3 s0 = pos[i0], s1 = pos[i1], s2 = pos[i2];
                // Other owners' triangles pass through unchanged with their own owner; the target
                // owner's triangles never enter ht, since the hull stands in for them.
                if (Own(gt) != targetOwner) { ht.Add(meshStart + i0); ht.Add(meshStart + i1); ht.Add(meshStart + i2); own.Add(Own(gt)); continue; }
                Vector3 g = (s0 + s1 + s2) / 3f;
                Vector3 gcross = Vector3.Cross(s1 - s0, s2 - s0);
                float rad = R(g), yy = Y(g);
                // Skips end-cap faces: normals mostly along the axis with the centroid within 0.02
                // of either end.
                if (gcross.sqrMagnitude > 1e-24f && Math.Abs(Vector3.Dot(gcross.normalized, axis)) > 0.85f
                    && (yy < yMin + 0.02f || yy > yMax - 0.02f)) continue; // end-cap faces
                if (capBottom && yy < yMin + EndCollar) continue; // clamped bottom collar
                if (capTop && yy > yMax - EndCollar) continue; // clamped top collar
                float excess = Math.Max(R(s0) - Env(Y(s0)), Math.Max(R(s1) - Env(Y(s1)), R(s2) - Env(Y(s2))));
                // A protrusion needs some corner more than 0.015 outside the envelope and its
                // centroid more than 0.008 outside.
                if (excess <= 0.015f || rad - Env(yy) <= 0.008f) continue;
                int b = pv.Count;
                // Each protrusion gets its own three vertices; none are shared between triangles.
                pv.Add(s0); pv.Add(s1); pv.Add(s2);
                pt.Add(b); pt.Add(b + 1); pt.Add(b + 2);
            }
            return new SmoothHullResult { Pos = hv.ToArray(), Tri = ht.ToArray(), Owner = own.ToArray(),
                ProtrusionPos = pv.ToArray(), ProtrusionTri = pt.ToArray(), SliceY = rings, Radius = envR };
        }
        // Clamps the radius taper at one end (lo: the yMin end): rings within EndCollar of that end are
        // limited to a line through the median radii measured 0.14-0.245 and 0.245-0.35 from the end.
        // Returns whether any ring was clamped.
        internal static bool ClampEndCollar(float[] rawR, float[] sliceY, float yMin, float yMax, int ny, bool lo)
        {
            // Distance of a ring from the chosen end.
            float yAt(int i) { return lo ? sliceY[i] - yMin : yMax - sliceY[i]; }
            // Returns the upper median radius of rings at distances d0..d1 and their mean
            // distance, or NaN when none lie in the band.
            float Median(float d0, float d1, out float mean)
            {
                var col = new List<float>();
                mean = 0;
                for (int k = 0; k < ny; k++)
                {
                    float yk = yAt(k);
                    if (yk < d0 || yk > d1) continue;
                    col.Add(rawR[k]); mean += yk;
                }
                mean = col.Count > 0 ? mean / col.Count : 0;
                if (col.Count == 0) return float.NaN;
                col.Sort();
                return col[col.Count / 2];
            }
            // Spans under 0.6 or fewer than 8 rings are left untouched.
            if (yMax - yMin < 0.6f || ny < 8) return false;
            float rMin = Median(0.14f, 0.245f, out float m0);
            float rRef = Median(0.245f, 0.35f, out float m1);
            if (float.IsNaN(rMin)) return false;
            // Slope of radius against distance between the two bands; 0 when the reference band is
            // empty or the band centres nearly coincide.
            float g = float.IsNaN(rRef) || m1 - m0 < 1e-3f ? 0 : (rMin - rRef) / (m1 - m0);
            bool any = false;
            for (int k = 0; k < ny; k++)
            {
                float dist = yAt(k);
                if (dist >= EndCollar) continue;
                // Example: rMin 0.5 at m0 0.19 and rRef 0.52 at m1 0.3 give g of about -0.182, so
                // at distance 0.05 the line is 0.5 - 0.182 * 0.14, about 0.4745.
                float lineR = rMin + g * (m0 - dist);
                // Only rings more than 0.015 above the line are lowered; rings below it are kept.
                if (rawR[k] > lineR + 0.015f) { rawR[k] = lineR; any = true; }
            }
            return any;
        }

        public Vector3 Smooth(SurfaceHit h)
        {
            // h.Triangle must be a valid triangle index, as set by Closest or Raycast.
            return SmoothAt(h.P, h.Triangle);
        }

        public bool Closest(Vector3 q, float radius, Vector3 refNormal, float minDot, out SurfaceHit hit)
        {
            hit = new SurfaceHit();
            // Starting from radius squared accepts points exactly at radius; the later of two
            // equal distances wins because only strictly larger ones are skipped.
            float best = radius * radius;
            int hitTri = -1;
            var lo = q - Vector3.one * radius;
            var hi = q + Vector3.one * radius;
            int n = Gather(lo, hi);
            for (int i = 0; i < n; i++)
            {
                int t = buf[i];
                // Drops faces whose normal points away from refNormal by more than minDot allows.
                if (Vector3.Dot(faceN[t], refNormal) < minDot) continue;
                Vector3 c = ClosestPointOnTriangle(q, pos[tri[3 * t]], pos[tri[3 * t + 1]], pos[tri[3 * t + 2]],
                    out _, out _, out _);
                float d = (c - q).sqrMagnitude;
                if (d > best) continue;
                best = d; hitTri = t; hit.P = c;
            }
            // Finish runs after the loop because SmoothAt calls Gather, which overwrites buf.
            if (hitTri >= 0) Finish(ref hit, hitTri, true);
            return hitTri >= 0;
        }

        private void Finish(ref SurfaceHit h, int t, bool smooth)
        {
            h.FaceN = faceN[t];
            h.N = smooth ? SmoothAt(h.P, t) : faceN[t];
            h.Owner = owners != null ? owners[t] : 0;
            h.Triangle = t;
        }

        public bool Raycast(Vector3 origin, Vector3 dir, float maxDist, float minDot, out SurfaceHit hit, bool smooth = true)
        {
            hit = new SurfaceHit();
            float best = maxDist;
            int hitTri = -1;
            // Walk cuboid by cuboid; stop at the first batch that hits (early out).
            float step = Math.Max(4 * cell, 0.001f);
            for (float s = 0; s < maxDist && hitTri < 0; s += step)
            {
                Vector3 a = origin + dir * s, b = origin + dir * Math.Min(maxDist, s + step);
                // Gathers the box around the current segment; each iteration stamps a new query,
                // so triangles seen earlier can come back.
                int n = Gather(Vector3.Min(a, b), Vector3.Max(a, b));
                for (int i = 0; i < n; i++)
                {
                    int t = buf[i];
                    // The ray test is two-sided, so minDot alone decides which facing is accepted.
                    if (Vector3.Dot(faceN[t], -dir) < minDot) continue;
                    if (!RayTriangle(origin, dir, pos[tri[3 * t]], pos[tri[3 * t + 1]], pos[tri[3 * t + 2]],
                            out float tt, out _, out _)) continue;
                    // Hits beyond the current segment wait for a later segment, so the first
                    // segment that hits yields the nearest hit overall.
                    if (tt > best || tt > s + step + 1e-5f) continue;
                    best = tt; hitTri = t; hit.P = origin + dir * tt;
                }
            }
            if (hitTri >= 0) Finish(ref hit, hitTri, smooth);
            return hitTri >= 0;
        }

        private int Gather(Vector3 lo, Vector3 hi)
        {
            // A fresh stamp makes triangles filed in several cells enter buf only once per call.
            query++;
            int n = 0;
            Cell(lo, out int x0, out int y0, out int z0);
            Cell(hi, out int x1, out int y1, out int z1);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        if (!grid.TryGetValue(Key(x, y, z), out var l)) continue;
                        for (int i = 0; i < l.Count; i++)
                        {
                            int t = l[i];
                            if (seen[t] == query) continue;
                            seen[t] = query;
                            if (n == buf.Length) Array.Resize(ref buf, n * 2);
                            buf[n++] = t;
                        }
                    }
            // Candidates are buf[0..n); they can lie partly outside the box, since cells are
            // coarser than the query.
            return n;
        }

        private void Cell(Vector3 p, out int x, out int y, out int z)
        {
            // Floor keeps negative coordinates in the right cell: -0.05 with cell 0.1 gives -1.
            x = Mathf.FloorToInt(p.x / cell);
            y = Mathf.FloorToInt(p.y / cell);
            z = Mathf.FloorToInt(p.z / cell);
        }

        private static long Key(int x, int y, int z)
        {
            // Each axis keeps its low 21 bits, so -1 packs as 0x1FFFFF, and coordinates that
            // differ by a multiple of 2^21 share a key.
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (uint)(z & 0x1FFFFF);
        }

        // Moller-Trumbore, two-sided.
        private static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c,
            out float t, out float u, out float v)
        {
            t = u = v = 0;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            // A near-zero determinant means the ray is parallel to the plane; using its absolute
            // value accepts both windings.
            if (Mathf.Abs(det) < 1e-12f) return false;
            float inv = 1 / det;
            Vector3 tv = o - a;
            u = Vector3.Dot(tv, pv) * inv;
            // u and v are the barycentric weights of b and c; leaving 0..1 or u + v > 1 means the
            // ray misses the triangle.
            if (u < 0 || u > 1) return false;
            Vector3 q = Vector3.Cross(tv, e1);
            v = Vector3.Dot(d, q) * inv;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, q) * inv;
            // Only hits at or ahead of the origin count; t is measured in multiples of d.
            return t >= 0;
        }

        // Ericson.
        public static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c,
            out float u, out float v, out float w)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // Tests the Voronoi regions in turn, returning the vertex a when p lies behind both
            // edges leaving a; u, v and w weight a, b and c.
            if (d1 <= 0 && d2 <= 0) { u = 1; v = 0; w = 0; return a; }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) { u = 0; v = 1; w = 0; return b; }
            float vc = d1 * d4 - d3 * d2;
            // Edge ab region: x is the fraction along ab, for example d1 = 1 and d3 = -3 give
            // 0.25.
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { float x = d1 / (d1 - d3); u = 1 - x; v = x; w = 0; return a + ab * x; }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) { u = 0; v = 0; w = 1; return c; }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { float y = d2 / (d2 - d6); u = 1 - y; v = 0; w = y; return a + ac * y; }
            float va = d3 * d6 - d5 * d4;
            // Edge bc region, with z the fraction from b toward c.
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                float z = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                u = 0; v = 1 - z; w = z; return b + (c - b) * z;
            }
            // Interior: the normalized region measures give the barycentric weights of the
            // projection onto the face.
            float den = 1 / (va + vb + vc);
            v = vb * den; w = vc * den; u = 1 - v - w;
            return a + ab * v + ac * w;
        }
    }
}
