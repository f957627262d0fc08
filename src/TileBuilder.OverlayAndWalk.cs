using System;
using System.Collections.Generic;
using UnityEngine;

namespace AblatorDecals
{
    // Fires tiles across a surface for one decal.
    public partial class TileBuilder
    {
        // The triangle's pieces within the decal's shape (for the combined selection outline).
        List<List<Vector3>> SkinPolygons(Vector3 a, Vector3 b, Vector3 c)
        {
            var pieces = new List<List<Vector3>> { new List<Vector3> { a, b, c } };
            // Cut every piece a plane crosses into its inside and outside parts.
            void Split(Vector3 normal, float d)
            {
                // Walks backward from the count taken at the start, so the outside pieces appended
                // below are not split again by the same plane.
                for (int idx = pieces.Count - 1; idx >= 0; idx--)
                {
                    var poly = pieces[idx];
                    float lo = float.MaxValue, hi = -lo;
                    foreach (var q in poly)
                    {
                        float sd = Vector3.Dot(normal, q) + d;
                        lo = Math.Min(lo, sd); hi = Math.Max(hi, sd);
                    }
                    // Pieces within 1e-5 of one side are left whole, which avoids slivers from
                    // points lying on the plane.
                    if (lo >= -1e-5f || hi <= 1e-5f) continue; // entirely on one side
                    var outside = new List<Vector3>();
                    var inside = new List<Vector3>();
                    for (int i = 0; i < poly.Count; i++)
                    {
                        Vector3 p = poly[i], q = poly[(i + 1) % poly.Count];
                        float dp = Vector3.Dot(normal, p) + d, dq = Vector3.Dot(normal, q) + d;
                        // A vertex exactly on the plane (dp == 0) goes into both pieces, so
                        // neither piece loses it.
                        if (dp >= 0) outside.Add(p);
                        if (dp <= 0) inside.Add(p);
                        if (dp * dq < 0)
                        {
                            // t = dp / (dp - dq) is where the signed distance reaches zero; dp =
                            // 2, dq = -1 gives a cut two thirds of the way from p to q.
                            Vector3 cut = Vector3.Lerp(p, q, dp / (dp - dq));
                            outside.Add(cut);
                            inside.Add(cut);
                        }
                    }
                    pieces[idx] = inside;
                    pieces.Add(outside);
                }
            }
            void Planes(Vector4[] planes)
            {
                if (planes == null) return;
                foreach (var pl in planes) Split(new Vector3(pl.x, pl.y, pl.z), pl.w);
            }
            Planes(cuts);
            Planes(S.ClipPlanes);
            if (S.LimitedTank)
                foreach (int side in new[] { -1, 1 })
                {
                    // Planes at half the width and height on each side of the origin, along decalU
                    // and decalV; sd = dot(side*axis, q - origin) - half size, so sd is positive
                    // beyond that edge.
                    Split(side * decalU, -Vector3.Dot(origin, side * decalU) - S.Width / 2f);
                    Split(side * decalV, -Vector3.Dot(origin, side * decalV) - S.Height / 2f);
                }
            // A region cuts along each of its loop edges whose bounds overlap the triangle's.
            if (S.Regions != null)
                foreach (var cr in S.Regions)
                {
                    Vector2 Project(Vector3 p) => new Vector2(Vector3.Dot(p - cr.O, cr.A), Vector3.Dot(p - cr.O, cr.B));
                    Planes(cr.Domain);
                    Vector2 min = Vector2.Min(Project(a), Vector2.Min(Project(b), Project(c)));
                    Vector2 max = Vector2.Max(Project(a), Vector2.Max(Project(b), Project(c)));
                    foreach (var loop in cr.Loops)
                        for (int e = 0; e < loop.Length; e++)
                        {
                            Vector2 p0 = loop[e], p1 = loop[(e + 1) % loop.Length];
                            // Zero-length edges and edges whose projected bounds miss the
                            // triangle's bounds give no cut.
                            if ((p1 - p0).sqrMagnitude < 1e-12f
                                || Math.Max(p0.x, p1.x) < min.x || Math.Min(p0.x, p1.x) > max.x
                                || Math.Max(p0.y, p1.y) < min.y || Math.Min(p0.y, p1.y) > max.y) continue;
                            // Normal in the region's plane, across the edge direction (dx, dy) in
                            // A, B terms; the cut plane passes through the edge's start point p0.
                            Vector3 edgeN = ((p1.y - p0.y) * cr.A - (p1.x - p0.x) * cr.B).normalized;
                            Split(edgeN, -Vector3.Dot(edgeN, cr.O + p0.x * cr.A + p0.y * cr.B));
                        }
                }
            if (S.KeepOut != null)
                for (int k = 0; k + 3 < S.KeepOut.Length; k += 4)
                    for (int axis = 1; axis <= 3; axis++)
                    {
                        Vector3 h = S.KeepOut[k + axis];
                        Vector3 n = h.normalized;
                        // Each KeepOut box takes four entries: the centre, then three half-axes.
                        // This cuts at centre + h; the next line cuts at centre - h. Entries left
                        // over past a multiple of four are ignored.
                        Split(n, -Vector3.Dot(n, S.KeepOut[k]) - h.magnitude);
                        Split(n, -Vector3.Dot(n, S.KeepOut[k]) + h.magnitude);
                    }
            return pieces;
        }
        // Whether any of the points lies within a grid cell of the main result's tile vertices.
        public static bool CoverReaches(TileResult main, List<Vector3> objectPoints, float dist)
        {
            var parts = main?.Parts;
            if (parts == null || objectPoints.Count == 0) return false;
            (int, int, int) Cell(Vector3 q) => (Mathf.FloorToInt(q.x / dist), Mathf.FloorToInt(q.y / dist), Mathf.FloorToInt(q.z / dist));
            var cover = new HashSet<(int, int, int)>();
            foreach (var part in parts)
                foreach (var v in part.Vertices) cover.Add(Cell(v));
            // All 27 neighbouring cells are checked. A tile vertex within dist of a point always
            // counts, and one up to two cells away on an axis may also count. dist must not be
            // zero.
            foreach (var p in objectPoints)
            {
                var (cx, cy, cz) = Cell(p);
                for (int x = -1; x <= 1; x++)
                    for (int y = -1; y <= 1; y++)
                        for (int z = -1; z <= 1; z++)
                            if (cover.Contains((cx + x, cy + y, cz + z))) return true;
            }
            return false;
        }
        // The overlay tiled over its own mesh. outlines gets the outline when not null.
        public static TileResult BuildOverlay(Vector3[] pos, int[] tri, int[] owner, bool[] obstacle, bool[] inward, TileSettings overlay,
            List<TileOutline> outlines = null)
        {
            float ext = 0f;
            foreach (var p in pos) ext = Math.Max(ext, p.magnitude);
            // Tile size is at least 0.01. For a size of 0.5 the two cell sizes are 0.25 and 0.2.
            float tileSize = Math.Max(overlay.TileSize, 0.01f);
            // These writes change the overlay settings object the caller passed in.
            overlay.Obstacle = obstacle;
            overlay.Inward = inward;
            overlay.Overlay = true;
            // The bound is the farthest vertex's distance from the origin plus 1.
            var surface = new SurfaceIndex(pos, tri, Vector3.zero, ext + 1f,
                Mathf.Max(tileSize * 0.5f, 0.05f), Mathf.Clamp(tileSize * 0.4f, 0.02f, 0.3f), owner);
            return Build(surface, overlay, Vector3.zero, Vector3.forward, Vector3.right, Vector3.up, outlines);
        }
        TileResult RunOverlay(TileResult result, List<TileOutline> outlines)
        {
            // A copy, so cuts is a separate array from the settings'.
            if (S.CutPlanes != null && S.CutPlanes.Length > 0) cuts = (Vector4[])S.CutPlanes.Clone();
            if (S.Skin)
            {
                return RunSkin(result, outlines);
            }
            int[] comp = surface.Patches(30f, true);
            // Per component: its area, area-weighted centroid sum and body.
            var compArea = new Dictionary<int, float>();
            var compSum = new Dictionary<int, Vector3>();
            var compBody = new Dictionary<int, int>();
            var compCandidates = new Dictionary<int, List<(Vector3 q, Vector3 n)>>();
            var lo = Vector3.one * float.MaxValue;
            var hi = Vector3.one * float.MinValue;
            for (int i = 0; i < surface.TriangleSlots; i++)
            {
                if (!surface.Triangle(i, out var A, out var B, out var C, out var N, out int bd) || !wrapIn[i]) continue;
                float area = 0.5f * Vector3.Cross(B - A, C - A).magnitude;
                int c = comp[i];
                compArea[c] = (compArea.TryGetValue(c, out float ca) ? ca : 0f) + area;
                compSum[c] = (compSum.TryGetValue(c, out var cs) ? cs : Vector3.zero) + (A + B + C) / 3f * area;
                // A component takes the body of its last eligible triangle.
                compBody[c] = bd;
                lo = Vector3.Min(lo, Vector3.Min(A, Vector3.Min(B, C)));
                hi = Vector3.Max(hi, Vector3.Max(A, Vector3.Max(B, C)));
            }
            if (compArea.Count == 0) return result;
            result.OnSurface = true;
            // The reach is 1.1 times the diagonal of the eligible bounds, at least 0.5, so an
            // outward probe can span the whole eligible surface; a 2 x 1 x 2 box gives 3.3.
            enclosedReach = Math.Max(0.5f, 1.1f * (hi - lo).magnitude);
            // Per component, the eligible start candidates: triangle corners, edge midpoints and centres.
            for (int i = 0; i < surface.TriangleSlots; i++)
            {
                if (!surface.Triangle(i, out var A, out var B, out var C, out var N, out int _) || !wrapIn[i]) continue;
                int c = comp[i];
                // Components smaller than half a cell get no candidates, so they are never
                // started.
                if (compArea[c] < 0.5f * pat.CellArea) continue; // too little surface for a cell
                if (!compCandidates.TryGetValue(c, out var list)) compCandidates[c] = list = new List<(Vector3, Vector3)>();
                foreach (var p in new[] { A, B, C, (A + B) / 2f, (B + C) / 2f, (C + A) / 2f, (A + B + C) / 3f })
                    if (!InKeepOut(p) && InClip(p, 0f) && !Enclosed(p, N)) list.Add((p, N));
            }
            var keys = new List<int>(compCandidates.Keys);
            // By body ascending, then larger area first, then key, for a fixed order.
            keys.Sort((x, y) =>
            {
                if (compBody[x] != compBody[y]) return compBody[x].CompareTo(compBody[y]); // by body, then biggest component
                if (compArea[x] != compArea[y]) return compArea[y].CompareTo(compArea[x]);
                return x.CompareTo(y);
            });
            foreach (int key in keys)
            {
                int body = compBody[key];
                ownBodies.Add(body);
                // Start at the candidate nearest the component's centroid; a failed start drops the
                // candidates near it.
                var centroidPt = compSum[key] / compArea[key];
                var candidates = compCandidates[key];
                for (int start = 0; start < 12 && !hitLimit; start++)
                {
                    // Drops candidates within 0.75 tile of a live tile on the same body facing
                    // within 60 degrees (dot > 0.5).
                    candidates.RemoveAll(sp => Near(sp.q, s * 0.75f).Exists(t => !t.Dead && TileBody(t) == body && Vector3.Dot(t.N, sp.n) > 0.5f));
                    if (candidates.Count == 0) break;
                    int pick = 0;
                    for (int c = 1; c < candidates.Count; c++)
                        if ((candidates[c].q - centroidPt).sqrMagnitude < (candidates[pick].q - centroidPt).sqrMagnitude) pick = c;
                    var (q, n) = candidates[pick];
                    // A failed start removes candidates within 0.75 tile of it, so the same spot
                    // is not tried again.
                    if (!StartOverlay(body, q, n))
                        candidates.RemoveAll(t => (t.q - q).sqrMagnitude < 0.75f * 0.75f * s * s);
                }
            }
            tiles.RemoveAll(q => q.Dead);
            // Clears the body confinement used while starting.
            regionBody = -1;
            if (tiles.Count == 0) return result;
            return Finish(result, outlines, null);
        }
        // The overlay's start: seeds the walk on the grid point nearest the start that lands on the
        // body's own eligible face, confining the walk to that body.
        bool StartOverlay(int body, Vector3 near, Vector3 n)
        {
            // Each start gets a new region id, so its tiles can be told apart from earlier starts.
            region++;
            regionBodies.Add(body);
            regionBody = body;
            // decalU is used unless it is within about 26 degrees of the normal (|dot| >= 0.9),
            // where its projection would be short; then decalV is used.
            Vector3 u = Mathf.Abs(Vector3.Dot(decalU, n)) < 0.9f ? Tangent(decalU, n) : Tangent(decalV, n);
            Vector3 w = Vector3.Cross(u, n) * vSign;
            var aim = new Vector2(Vector3.Dot(near - origin, u), Vector3.Dot(near - origin, w));
            // Solves aim = a*E1 + b*E2 by Cramer's rule; det is the determinant, so E1 and E2 must
            // not be parallel. With E1 = (1, 0) and E2 = (0, 1), a0 and b0 are aim rounded.
            float det = pat.E1.x * pat.E2.y - pat.E1.y * pat.E2.x;
            int a0 = Mathf.RoundToInt((aim.x * pat.E2.y - aim.y * pat.E2.x) / det);
            int b0 = Mathf.RoundToInt((pat.E1.x * aim.y - pat.E1.y * aim.x) / det);
            // The nine grid points around the start's cell in order of distance to the start;
            // ties go to the smaller (A, B).
            var cand = new List<(int a, int b, float d)>();
            for (int da = -1; da <= 1; da++)
                for (int db = -1; db <= 1; db++)
                    cand.Add((a0 + da, b0 + db, (pat.Position(a0 + da, b0 + db) - aim).sqrMagnitude));
            // Ties break by a, then b, so the same input always picks the same grid point.
            cand.Sort((x, y) => x.d != y.d ? x.d.CompareTo(y.d) : x.a != y.a ? x.a.CompareTo(y.a) : x.b.CompareTo(y.b));
            foreach (var (adx, bdx, _) in cand)
            {
                Vector2 off = pat.Position(adx, bdx) - aim;
                Vector3 ov = near + u * off.x + w * off.y;
                if (!surface.Raycast(ov + n * (0.5f * s), -n, s, 0.17f, out var hit, true)
                    || hit.Owner != body || !wrapIn[hit.Triangle] || Vector3.Dot(hit.FaceN, n) < cosCrease || Enclosed(hit.P, hit.FaceN)) continue;
                Vector3 tg = Tangent(u, hit.N);
                if (tg == Vector3.zero) continue;
                Flood(new Walker { P = hit.P, N = hit.N, U = tg, F = hit.FaceN }, adx, bdx);
                // Only the first grid point that lands is flooded. The start succeeds if this
                // region kept any live tile.
                return tiles.Exists(t => t.Region == region && !t.Dead);
            }
            // No grid point landed: start from the closest surface point to the start itself.
            if (!surface.Closest(near, 0.05f, n, 0.3f, out var wrapHit) || wrapHit.Owner != body || !wrapIn[wrapHit.Triangle]) return false;
            Vector3 u0 = Tangent(u, wrapHit.N);
            if (u0 == Vector3.zero) return false;
            Flood(new Walker { P = wrapHit.P, N = wrapHit.N, U = u0, F = wrapHit.FaceN }, a0, b0);
            return tiles.Exists(t => t.Region == region && !t.Dead);
        }
        // Whether the surface just behind q belongs to the given owner.
        bool Thin(Vector3 q, Vector3 n, int owner)
        {
            // The ray starts JointReach behind q and goes further in.
            return surface.Raycast(q - n * JointReach, -n, s, -1.01f, out var h, false) && h.Owner == owner;
        }
        // Whether the point lies inside the surface rather than on its outside.
        bool Enclosed(Vector3 q, Vector3 n)
        {
            // Rays start 0.01 out along n, clear of the face q lies on.
            if (!S.Overlay)
                return surface.Raycast(q + n * 0.01f, n, 0.5f, -1.01f, out var c, false);
            // On an inward body: behind the origin, or covered within a short reach.
            if (S.Inward != null && surface.Closest(q, 0.01f, n, 0.9f, out var oh)
                && oh.Owner >= 0 && oh.Owner < S.Inward.Length && S.Inward[oh.Owner])
                return Vector3.Dot(n, q - origin) < 0f
                    || surface.Raycast(q + n * 0.01f, n, 0.5f, -1.01f, out var _, false);
            // Covered straight outward, unless by a distant obstacle.
            if (surface.Raycast(q + n * 0.01f, n, enclosedReach, -1.01f, out var g, false)
                && !(Obstacle(g.Owner) && (g.P - q).sqrMagnitude >= 0.25f)) return true;
            // Otherwise enclosed only if every probe, straight out and tilted four ways, hits something.
            var u = Mathf.Abs(Vector3.Dot(decalU, n)) < 0.9f ? Tangent(decalU, n) : Tangent(decalV, n);
            var side = Vector3.Cross(n, u);
            // Four probes tilted 50 degrees from the normal (cos 0.6428, sin 0.766), two along u
            // and two along the side direction.
            var dirs = new[] { n,
                n * 0.6428f + u * 0.766f, n * 0.6428f - u * 0.766f,
                n * 0.6428f + side * 0.766f, n * 0.6428f - side * 0.766f };
            foreach (var dir in dirs)
                if (!surface.Raycast(q + n * 0.01f, dir, enclosedReach, -1.01f, out var _, false)) return false;
            return true;
        }
        // Snap the walker onto the surface at c, stepping across a crease ahead onto the next face
        // for square tiles or clipped decals. Returns false when no acceptable face is found.
        bool Snap(ref Walker w, ref Vector3 c, Vector3 ahead, float crease)
        {
            float near = s;
            bool wasOnCrease = false;
            SurfaceHit hit = default;
            var dAhead = Tangent(ahead, w.F);
            if ((pat.Shape == TileShape.Square || HasClip) && dAhead != Vector3.zero && crease >= 0f)
            {
                var edge = w.P + dAhead * crease;
                // Walk ahead until the face turns past the crease angle.
                SurfaceHit e = default;
                bool alongEdge = false;
                for (float d = JointReach; d <= step + 0.03f && !alongEdge; d += JointReach)
                {
                    if (!surface.Raycast(edge + dAhead * d + w.N * 0.05f, -w.N, 0.25f, 0.17f, out e, false)) break;
                    // The edge is placed 0.0025 short of the turn, so it stays on the current
                    // face.
                    if (Vector3.Dot(e.FaceN, w.F) <= cosCrease) { alongEdge = true; edge += dAhead * (d - 0.0025f); } // just inside
                }
                if (alongEdge)
                {
                    Vector3 ax = Vector3.Cross(w.F, e.FaceN);
                    if (ax.sqrMagnitude > 1e-8f)
                    {
                        ax.Normalize();
                        var rel = c - edge;
                        var along = ax * Vector3.Dot(ax, rel); // the component along the edge
                        var perpFrom = rel - along;
                        var third = Vector3.Cross(e.FaceN, ax); // away from the edge on the new face
                        if (Vector3.Dot(third, perpFrom) < 0f) third = -third;
                        // Folds c across the crease. The part along the edge is kept, and the
                        // distance off the edge is laid onto the new face; c 0.1 past the edge
                        // lands 0.1 from it on the new face.
                        var through = edge + along + third * perpFrom.magnitude; // c folded onto the new face
                        wasOnCrease = surface.Raycast(through + e.FaceN * near, -e.FaceN, 2f * near, 0.17f, out hit, true);
                    }
                }
            }
            if (!wasOnCrease && !surface.Raycast(c + w.N * near, -w.N, 2f * near, 0.17f, out hit, true)) return false;
            // A folded hit may tilt up to about 87 degrees from the old face (dot 0.05); a direct
            // hit must pass cosFace.
            if (!InWrap(hit) || Vector3.Dot(hit.FaceN, w.F) < (wasOnCrease ? 0.05f : cosFace) || (regionBody >= 0 && hit.Owner != regionBody)) return false;
            var u = Carry(w.U, w.N, hit.N);
            var axis = Tangent(ahead, hit.FaceN);
            if (u == Vector3.zero || axis == Vector3.zero || !SameFace(hit.P + axis * (0.5f * s), hit.FaceN)) return false;
            // The bend history is cleared after a snap, so TooBent compares only against normals
            // taken after it.
            w.U = u; w.P = c = hit.P; w.N = hit.N; w.F = hit.FaceN; w.N1 = w.N2 = w.N3 = w.N4 = Vector3.zero;
            w.D1 = w.D2 = w.D3 = w.D4 = 0f;
            return true;
        }
        bool SameFace(Vector3 q, Vector3 f) // the surface at q faces along f
        {
            float near = 0.25f * s;
            return surface.Raycast(q + f * near, -f, 2f * near, 0.17f, out var h, false) && Vector3.Dot(h.FaceN, f) >= cosCrease;
        }

        // The claim gate: an existing tile at least as close to its grid origin, facing the same way, ends the walk.
        float claimDot { get { return HasClip || S.Overlay ? Mathf.Cos(35f * Mathf.Deg2Rad) : 0f; } }
        bool Claim(int a, int b, Vector3 p, Vector3 n)
        {
            float dd = pat.Position(a, b).sqrMagnitude;
            var near = Near(p, (islandFlood ? 0.75f : 0.6f) * s);
            for (int k = near.Count - 1; k >= 0; k--)
            {
                var t = near[k];
                // Drops tiles facing more than claimDot away. When confined to a body, tiles of
                // other bodies are also dropped, except in an island flood. When not confined,
                // tiles outside region 0 are dropped. Iterates backward because of RemoveAt.
                if (Vector3.Dot(t.N, n) <= claimDot
                    || (!islandFlood && regionBody >= 0 && TileBody(t) != regionBody || regionBody < 0 && t.Region != 0)) { near.RemoveAt(k); continue; }
                // The tile nearer the grid origin, or equally near within 1e-6, keeps the site. A
                // new tile farther out fails the claim. Otherwise the nearby tiles it beats are
                // removed below.
                if (pat.Position(t.A, t.B).sqrMagnitude <= dd + 1e-6f) return false;
            }
            // In an island flood any remaining neighbour blocks the claim, whatever its grid
            // distance.
            if (islandFlood && near.Count > 0) return false;
            foreach (var t in near.ToArray())
            {
                Remove(t);
            }
            return true;
        }
        void Remove(Tile t)
        {
            t.Dead = true;
            live--;
            var k = SiteKey(t.A, t.B, t.Region);
            // Only clears the site if it still maps to this tile; another tile may have taken the
            // same key.
            if (tileAt.TryGetValue(k, out var at) && at == t) tileAt.Remove(k);
            HashCell(t.C, out int cx, out int cy, out int cz);
            // The hash is keyed by t.C, so C must not change while the tile is hashed, or this
            // removal misses it.
            hash[HashKey(cx, cy, cz)].Remove(t);
        }
        // The owner of the surface nearest the walker, or -1.
        int OwnerAt(Walker w) { return surface.Closest(w.P, 0.01f, w.N, 0f, out var h) ? h.Owner : -1; }
        /// <summary>
        /// With a clip this is always true. Otherwise it needs a non-empty SeparateOwner that is
        /// true for every entry.
        /// </summary>
        bool Cockpit { get { return !HasClip ? S.SeparateOwner != null && S.SeparateOwner.Length > 0 && Array.TrueForAll(S.SeparateOwner, x => x) : true; } }
        void Revive(Tile t)
        {
            t.Dead = false;
            live++;
            tileAt[SiteKey(t.A, t.B, t.Region)] = t;
            AddToHash(t);
        }
        Tile AddTile(int a, int b, Walker w, Vector3 p, bool virt)
        {
            // At MaxTiles live tiles, hitLimit is set and null returned.
            if (live >= S.MaxTiles) { hitLimit = true; return null; }
            // A tile's loss is decided by a hash of its grid site and the seed, so a site is lost
            // the same way on every run with that seed. TileLoss 0.25 drops sites whose hash mod
            // 10000 is under 2500.
            var t = new Tile
            {
                A = a, B = b, Virtual = virt, W = w,
                C = p, N = w.N, U = w.U, V = V(w), F = w.F,
                Floods = !virt && InFoot(a, b, p, 0f) && InClip(p, S.Regions != null && S.Regions.Length > 0 ? 0.5f * s : 0f),
                Lost = S.TileLoss > 0f && Hash(a, b, S.Seed * 31 + 7) % 10000 < S.TileLoss * 10000f,
                State = State.Intact, Region = region,
            };
            tiles.Add(t);
            live++;
            tileAt[SiteKey(a, b, region)] = t;
            AddToHash(t);
            return t;
        }
        // Grid hash over tile centres, for Near().
        void AddToHash(Tile t)
        {
            HashCell(t.C, out int cx, out int cy, out int cz);
            long key = HashKey(cx, cy, cz);
            if (!hash.TryGetValue(key, out var list)) hash[key] = list = new List<Tile>(2);
            list.Add(t);
        }
        void HashCell(Vector3 p, out int x, out int y, out int z)
        {
            x = Mathf.FloorToInt(p.x / hashCell);
            y = Mathf.FloorToInt(p.y / hashCell);
            z = Mathf.FloorToInt(p.z / hashCell);
        }
        List<Tile> Near(Vector3 p, float r)
        {
            // Returns one shared list, cleared on every call. A caller must finish with it before
            // calling Near again.
            nearBuffer.Clear();
            HashCell(p, out int cx, out int cy, out int cz);
            float r2 = r * r;
            // Only the 27 cells around p are searched, so r must not exceed hashCell or tiles
            // farther out are missed.
            for (int x = cx - 1; x <= cx + 1; x++)
                for (int y = cy - 1; y <= cy + 1; y++)
                    for (int z = cz - 1; z <= cz + 1; z++)
                        if (hash.TryGetValue(HashKey(x, y, z), out var list))
                            foreach (var t in list)
                                if ((t.C - p).sqrMagnitude < r2) nearBuffer.Add(t);
            return nearBuffer;
        }
        bool Walk(ref Walker w, Vector2 dir, float distance, out float got)
        {
            got = 0f;
            float left = distance;
            while (left > 1e-5f)
            {
                // Steps are at most step long. When this returns false, got and w keep the last
                // accepted step.
                float len = Math.Min(step, left);
                var mv = w.U * dir.x + V(w) * dir.y;
                var probe = w.P + mv * len;
                if (!surface.Raycast(probe + w.N * (len + 0.02f), -w.N, 2f * (len + 0.02f), 0.34f, out var h, true)) return false;
                if (!InWrap(h) || OnCap(h) || (regionBody >= 0 && h.Owner != regionBody)) return false;
                // A crease between broad faces ends the walk.
                if (Vector3.Dot(h.FaceN, w.F) < cosCrease && BroadFace(w.P, w.F) && StripFace(h, w.F))
                    return false;
                // The bend against the current and the last four normals along the path.
                if (TooBent(h.N, w.N, len) || TooBent(h.N, w.N1, w.D1 + len) || TooBent(h.N, w.N2, w.D2 + len) || TooBent(h.N, w.N3, w.D3 + len) || TooBent(h.N, w.N4, w.D4 + len)) return false;
                if ((h.P - probe).magnitude > len * 0.75f + JointReach) return false;
                // The hit must advance at least 90% of the step along the move direction.
                if (Vector3.Dot(h.P - w.P, mv) < len * 0.9f) return false; // the step fell short
                // The sideways drift of the hit within the walker's plane.
                var lift = h.P - probe;
                lift -= w.N * Vector3.Dot(lift, w.N);
                // Sideways drift allowed is 20% of the step plus 0.006; a 0.1 step allows 0.026.
                if (lift.magnitude > len * 0.2f + 0.006f) return false;
                var next = Carry(w.U, w.N, h.N);
                if (next == Vector3.zero) return false;
                // Shifts the normal history one slot. Each D holds the distance walked since its
                // normal was current. A zero D stays zero, so an empty slot never becomes a check.
                w.N4 = w.N3; w.D4 = w.D3 > 0f ? w.D3 + len : 0f;
                w.N3 = w.N2; w.D3 = w.D2 > 0f ? w.D2 + len : 0f;
                w.N2 = w.N1; w.D2 = w.D1 > 0f ? w.D1 + len : 0f;
                w.N1 = w.N; w.D1 = len;
                w.P = h.P; w.N = h.N; w.F = h.FaceN; w.U = next; got += len; left -= len;
            }
            return true;
        }
        // Carry a tangent along the surface as the normal turns from n1 to n2.
        static Vector3 Transport(Vector3 u, Vector3 n1, Vector3 n2)
        {
            float d = Vector3.Dot(n1, n2);
            if (d < -0.9f) return Tangent(u, n2); // nearly reversed normal: just project
            // Rotates u from the plane of n1 into the plane of n2. With n1 == n2, d = 1 and this
            // reduces to u minus its normal part. Below d = -0.9 the divisor 1 + d nears zero, so
            // the line above only projects.
            return Tangent(u - (n1 + n2) * (Vector3.Dot(u, n2) / (1f + d)), n2);
        }
        // The tank axis projected onto the surface's tangent plane; zero where it runs near the normal.
        Vector3 AxisTangent(Vector3 n)
        {
            var ax = S.TankAxis.normalized;
            ax -= n * Vector3.Dot(ax, n);
            // 0.09 is 0.3 squared. The projected length is the sine of the axis's angle to n, so
            // an axis within about 17.5 degrees of the normal gives zero.
            return ax.sqrMagnitude < 0.09f ? Vector3.zero : ax.normalized;
        }
        // Apply the running angle about the surface's normal (no-op unless locked)
        Vector3 Lock(Vector3 u, Vector3 n)
        {
            if (!axisLock || u == Vector3.zero) return u;
            var ax = AxisTangent(n);
            return ax == Vector3.zero ? u : ax * Mathf.Cos(axisAngle) + Vector3.Cross(n, ax) * Mathf.Sin(axisAngle);
        }
        Vector3 Carry(Vector3 u, Vector3 n1, Vector3 n2) { return Lock(Transport(u, n1, n2), n2); }
        // Whether the normal turned more over distance d than the minimum bend radius allows.
        bool TooBent(Vector3 n, Vector3 before, float d)
        {
            // An arc of radius R turns d / R radians over length d; with R = 0.5 and d = 0.1, more
            // than 0.2 rad (about 11.5 degrees) is too bent. A zero distance or zero normal means
            // no history and never fails.
            return d > 0f && before != Vector3.zero && Mathf.Acos(Mathf.Clamp(Vector3.Dot(n, before), -1f, 1f)) > d / minBendRadius;
        }
    }
}
