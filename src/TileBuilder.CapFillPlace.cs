/*
 * Builds the parts of a decal that are not plain pattern tiles, and holds the helpers that place
 * tiles on the surface. CapShell picks cap triangles and marks them in shellTris. AddCap groups a
 * returned shell into one virtual tile per owner, and EmitCap draws such a tile lifted off the
 * surface, with walls on its open edges. Fill covers the wrapped facets that no drawn tile lies
 * over with filler tiles, cut along the pattern lattice. Drop, Under and Place test and place
 * ordinary tiles. shellTris must be set before Fill or OnCap run, or neither excludes cap
 * triangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AblatorDecals
{
    public partial class TileBuilder
    {
        /// <summary>
        /// Returns a shell for AddCap only in the non-cone case with CeramicSideDeg at or below
        /// zero and a non-empty shell. With a positive side angle it only marks triangles in
        /// shellTris and returns null.
        /// </summary>
        private List<SurfaceIndex.ShellTri> CapShell()
        {
            // At 89.5 degrees or more every hit counts as cap, because OnCap then returns true
            // unconditionally.
            bool cone = S.CeramicSideDeg >= 89.5f;
            // Leaves shellTris untouched and returns null when there is no clip and no side angle,
            // or when a non-cone region has a non-empty Domain.
            if ((!HasClip && S.CeramicSideDeg <= 0f) ||
                (!cone && S.Regions != null && Array.Exists(S.Regions, r => r.Domain != null && r.Domain.Length > 0)))
                return null;
            float cosSkirt = Mathf.Cos(45f * Mathf.Deg2Rad);
            // The cone case skips CurvedShell and keeps an empty list, so it never returns a
            // shell.
            List<SurfaceIndex.ShellTri> shell = cone ? new List<SurfaceIndex.ShellTri>()
                : surface.CurvedShell(2f * s, 80f * Mathf.Deg2Rad, s, cosSkirt,
                    (a, b, c) =>
                    {
                        // A triangle is taken only if all three corners have ClipDist at or below
                        // zero.
                        if (ClipDist(a) > 0f || ClipDist(b) > 0f || ClipDist(c) > 0f) return false;
                        if (Vector3.Dot(Vector3.Cross(b - a, c - a).normalized, decalN) < cosWrap) return false;
                        // The cross product's length is twice the triangle's area, so this caps
                        // the area at 2 s².
                        return Vector3.Cross(b - a, c - a).magnitude <= 4f * s * s;
                    });
            if (S.CeramicSideDeg > 0f)
            {
                // sin(deg) equals cos(90 - deg). For 30° it gives 0.5, so in the decal-normal test
                // a facet within 60° of ±decalN is skipped.
                float cosAng = Mathf.Sin(S.CeramicSideDeg * Mathf.Deg2Rad);
                shellTris = new HashSet<int>();
                foreach (var t in shell) shellTris.Add(t.Index);
                // The axis is used only if TankAxis has a squared length above 0.5; otherwise it
                // stays zero and the decal-normal test applies.
                Vector3 axis = S.TankAxis.sqrMagnitude > 0.5f ? S.TankAxis.normalized : Vector3.zero;
                for (int i = 0; i < surface.TriangleSlots; i++)
                {
                    if (!wrapIn[i] || !surface.Triangle(i, out var a, out var b, out var c, out var tn, out int owner) || Obstacle(owner)) continue;
                    if (axis.sqrMagnitude > 0.5f)
                    {
                        // Skips facets facing almost straight against the axis: beyond about 162°
                        // for a cone, and nearly exactly opposite otherwise.
                        float minCos = cone ? -0.95f : -0.999f;
                        if (Vector3.Dot(tn, axis) < minCos) continue;
                    }
                    if (!cone)
                    {
                        // With the axis test, a 30° side angle keeps only facets within 30° of
                        // ±axis, because |dot| must reach cos 30° ≈ 0.866.
                        bool off = (HasClip && !S.CeramicAxis) || axis.sqrMagnitude < 0.5f
                            ? Mathf.Abs(Vector3.Dot(tn, decalN)) > cosAng
                            : Mathf.Abs(Vector3.Dot(tn, axis)) < Mathf.Cos(S.CeramicSideDeg * Mathf.Deg2Rad);
                        if (off) continue;
                    }
                    // Casts 0.5 along the facet normal from just above its centroid. A hit on
                    // non-obstacle surface means something lies over the facet, so it is not
                    // marked.
                    if (surface.Raycast((a + b + c) / 3f + tn * 0.01f, tn, 0.5f, -1.01f, out var down, false) && !Obstacle(down.Owner)) continue;
                    shellTris.Add(i);
                }
                // Marked triangles are excluded from Drop through OnCap and from Fill, and AddCap
                // receives nothing here.
                return null;
            }
            else if (shell.Count > 0) { shellTris = new HashSet<int>(); foreach (var t in shell) shellTris.Add(t.Index); }
            // A cone always yields null; otherwise an empty shell also becomes null.
            return cone ? null : (shell.Count > 0 ? shell : null);
        }

        private bool OnCap(SurfaceHit h) => S.CeramicSideDeg >= 89.5f
            || (shellTris != null && shellTris.Contains(h.Triangle));

        /// <summary>
        /// Does nothing on null. Each owner gets one virtual Intact tile, and all of that owner's
        /// triangles land in its Shell.
        /// </summary>
        private void AddCap(List<SurfaceIndex.ShellTri> shell)
        {
            if (shell == null) return;
            var byOwner = new Dictionary<int, Tile>();
            foreach (var t in shell)
            {
                if (!byOwner.TryGetValue(t.Owner, out var tile))
                    byOwner[t.Owner] = tile = new Tile { Shell = new List<SurfaceIndex.ShellTri>(), Owner = t.Owner,
                        Body = t.Owner, State = State.Intact, Virtual = true };
                tile.Shell.Add(t);
                // Half the cross product has the triangle's area as its length and the facet
                // normal as its direction. Summing these gives an area-weighted normal.
                Vector3 n = Vector3.Cross(t.B - t.A, t.C - t.A) * 0.5f;
                tile.TileN += n; tile.Area += n.magnitude;
                // Accumulates the centroid weighted by area; it is divided by the total area
                // below.
                tile.Hit += (t.A + t.B + t.C) * (n.magnitude / 3f);
            }
            foreach (var tile in byOwner.Values)
            {
                // The 1e-9 floor keeps a zero-area group from dividing by zero.
                tile.Hit /= Math.Max(tile.Area, 1e-9f);
                // Opposing facets can cancel the summed normal; decalN is used then.
                tile.TileN = tile.TileN.sqrMagnitude > 1e-12f ? tile.TileN.normalized : decalN;
                tile.C = tile.Hit;
                tile.N = tile.F = tile.TileN;
                // Uses up as the reference unless the normal is within about 26° of vertical,
                // where right is used so the tangent stays well defined.
                tile.U = Tangent(Math.Abs(tile.TileN.y) < 0.9f ? Vector3.up : Vector3.right, tile.TileN);
                tile.V = Vector3.Cross(tile.U, tile.TileN) * vSign;
                tile.MidArea = tile.Area;
                tiles.Add(tile);
            }
        }

        /// <summary>
        /// Draws each shell triangle raised by lift along its vertex normals. Every open edge gets
        /// a wall quad reaching back down to the surface. The tile's outline is recorded when
        /// outlines is given.
        /// </summary>
        private void EmitCap(Tile t, Acc acc, List<TileOutline> outlines)
        {
            List<int> tris = acc.Bins[t.Bin];
            // Fillers sit a little lower. For offset 0.01 and thickness 0.1, a cap lifts by 0.11
            // and a filler by 0.10.
            float lift = S.SurfaceOffset + S.Thickness * (t.Filler ? 0.9f : 1f);
            float reach = 0.0001f;
            foreach (var tri in t.Shell) foreach (var p in new[] { tri.A, tri.B, tri.C })
                reach = Math.Max(reach, (p - t.C).magnitude);
            // reach is the farthest vertex from the centre, at least 0.0001, so Flat maps every
            // vertex within 0.1 s of the origin. With s = 1 and reach 2, uvScale is 0.05.
            float uvScale = 0.1f * s / reach;
            Vector2 Flat(Vector3 p) => new Vector2(Vector3.Dot(p - t.C, t.U), Vector3.Dot(p - t.C, t.V)) * uvScale;
            var outline = new List<Vector3>();
            var hull = new List<Vector3>();
            foreach (var tri in t.Shell)
            {
                Vector3 facetN = Vector3.Cross(tri.B - tri.A, tri.C - tri.A);
                Vector3 A = tri.A + tri.NA * lift, B = tri.B + tri.NB * lift, C = tri.C + tri.NC * lift;
                // UV priority: the triangle's own UV, then one shared point for fillers, then a
                // planar projection around the tile centre.
                int index = Add(acc, A, tri.NA, tri.HasUv ? tri.UA : (t.Filler ? Uv(t, Vector2.zero) : Uv(t, Flat(tri.A))));
                Add(acc, B, tri.NB, tri.HasUv ? tri.UB : (t.Filler ? Uv(t, Vector2.zero) : Uv(t, Flat(tri.B))));
                Add(acc, C, tri.NC, tri.HasUv ? tri.UC : (t.Filler ? Uv(t, Vector2.zero) : Uv(t, Flat(tri.C))));
                // Relies on the three Add calls taking consecutive indices starting at index.
                Tri(acc, tris, index, index + 1, index + 2, facetN);
                outline.Add(A); outline.Add(B); outline.Add(C);
                hull.Add(tri.A); hull.Add(tri.B); hull.Add(tri.C);
                Vector3 cen = (tri.A + tri.B + tri.C) / 3f;
                for (int side = 0; side < 3; side++)
                {
                    bool open = side == 0 ? tri.OpenAB : (side == 1 ? tri.OpenBC : tri.OpenCA);
                    if (!open) continue;
                    Vector3 a = side == 0 ? tri.A : (side == 1 ? tri.B : tri.C);
                    Vector3 b = side == 0 ? tri.B : (side == 1 ? tri.C : tri.A);
                    Vector3 na = side == 0 ? tri.NA : (side == 1 ? tri.NB : tri.NC);
                    Vector3 nb = side == 0 ? tri.NB : (side == 1 ? tri.NC : tri.NA);
                    // Lies in the facet plane, perpendicular to the edge, and is flipped to point
                    // away from the centroid, so the wall faces outward.
                    Vector3 f = Vector3.Cross(b - a, facetN);
                    if (Vector3.Dot(f, a - cen) < 0f) f = -f;
                    f.Normalize();
                    // w and w+1 are the lifted ends, and w+2 and w+3 the ends on the surface. The
                    // two triangles below make the quad between them.
                    int w = Add(acc, a + na * lift, f, Uv(t, Flat(a)));
                    Add(acc, b + nb * lift, f, Uv(t, Flat(b)));
                    Add(acc, a, f, Uv(t, Flat(a)));
                    Add(acc, b, f, Uv(t, Flat(b)));
                    Tri(acc, tris, w, w + 1, w + 3, f);
                    Tri(acc, tris, w, w + 3, w + 2, f);
                }
            }
            outlines?.Add(new TileOutline { A = t.A, B = t.B, Owner = t.Owner, Virtual = true,
                Center = t.Hit, N = t.TileN, TopPoint = t.Hit + t.TileN * lift,
                Outline = outline.ToArray(), Hull = hull.ToArray(), Area = t.Area });
        }

        /// <summary>
        /// True when, along U, V or either diagonal, the points 0.6 s on both sides of the centre
        /// both lie outside the clip. The centre then sits in a band narrower than 1.2 s along that
        /// line.
        /// </summary>
        private bool NarrowBand(Tile t)
        {
            float r = 0.6f * s;
            foreach (var d in new[] { t.U, t.V, (t.U + t.V).normalized, (t.U - t.V).normalized })
                if (ClipDist(t.C + d * r) > 0f && ClipDist(t.C - d * r) > 0f) return true;
            return false;
        }

        /// <summary>
        /// True when the centre is no more than EmptyGrow·s inside the clip and a live, non-shell
        /// tile nearby lies at least 0.2 s deeper. That tile's normal must also differ from this
        /// one's by more than 30° (cos 0.866).
        /// </summary>
        private bool OverCrease(Tile t)
        {
            float da = ClipDist(t.C); if (da < -EmptyGrow * s) return false;
            foreach (var b in Near(t.C, EmptyGrow * s))
                if (b != t && !b.Dead && b.Shell == null && ClipDist(b.C) < da - 0.2f * s
                    && Vector3.Dot(b.TileN, t.TileN) < 0.866f) return true;
            return false;
        }

        private void Fill()
        {
            // With clip regions, first empties drawn tiles that have an outline corner failing
            // InClip at a 0.05 s margin, or that sit in a narrow band or over a crease.
            if (HasClip && S.Regions != null && S.Regions.Length > 0)
                foreach (var t in tiles)
                    if (t.Shell == null && t.State > State.Empty && t.O != null
                        && (Array.Exists(t.O, p => !InClip(To3(t, p), 0.05f * s)) || NarrowBand(t) || OverCrease(t)))
                        t.State = State.Empty;
            // grid indexes the drawn tiles that can cover a facet; fillers are never added to it.
            var grid = new Dictionary<(int, int, int), List<Tile>>();
            float gc = s;
            // the fill pass's own grid cell, gc on a side, as grid is keyed
            (int, int, int) Cell(Vector3 q) => ((int)Math.Floor(q.x / gc), (int)Math.Floor(q.y / gc), (int)Math.Floor(q.z / gc));
            foreach (var t in tiles)
                if (t.Shell == null && t.O != null && t.O.Length >= 3 && !t.Dead && (t.State > State.Empty || t.Lost))
                {
                    var k = ((int)Math.Floor(t.C.x / gc), (int)Math.Floor(t.C.y / gc), (int)Math.Floor(t.C.z / gc));
                    if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<Tile>();
                    l.Add(t);
                }
            // Without any drawn tile nothing is filled.
            if (grid.Count == 0) return;
            Vector3 lo = Vector3.one * float.MaxValue, hi = -lo;
            foreach (var l in grid.Values) foreach (var t in l) { lo = Vector3.Min(lo, t.C); hi = Vector3.Max(hi, t.C); }
            // Without a clip, facets outside this box padded by 4 s are skipped.
            lo -= Vector3.one * 4f * s; hi += Vector3.one * 4f * s;
            bool mask = HasClip;
            var coarse = new HashSet<(int, int, int)>();
            foreach (var l in grid.Values) foreach (var t in l) coarse.Add(Cell(t.C));
            // Points within half the gap of a tile's edge count as under it, so the fill does not
            // creep into the joints.
            float tol = 0.5f * S.Gap + 0.001f;
            float fineStep = s / 2f;
            var cellTile = new Tile();
            var cellTiles = new List<Tile>();

            // With Overlay, facets reaching within 0.3 of the highest non-obstacle point are
            // filled even outside the wrap, and get back faces below.
            float apex = float.MinValue;
            if (S.Overlay)
                for (int k = 0; k < surface.TriangleSlots; k++)
                    if (surface.Triangle(k, out var a0, out var b0, out var c0, out _, out int o0) && !Obstacle(o0))
                        apex = Math.Max(apex, Math.Max(a0.y, Math.Max(b0.y, c0.y)));
            int pieces = 0;
            for (int k = 0; k < surface.TriangleSlots; k++)
            {
                if (shellTris != null && shellTris.Contains(k)) continue;
                if (!surface.Triangle(k, out var pa, out var pb, out var pc, out _, out int o)) continue;
                if (Obstacle(o)) continue;
                bool tip = S.Overlay && Math.Max(pa.y, Math.Max(pb.y, pc.y)) > apex - 0.3f;
                if (!wrapIn[k] && !tip) continue;
                var fn = Vector3.Cross(pb - pa, pc - pa);
                if (fn.sqrMagnitude < 1e-14f) continue;
                fn.Normalize();
                float side = Math.Max((pb - pa).magnitude, Math.Max((pc - pb).magnitude, (pa - pc).magnitude));
                Vector3 bmin = Vector3.Min(pa, Vector3.Min(pb, pc)), bmax = Vector3.Max(pa, Vector3.Max(pb, pc));
                // This cull and the cell search below apply only without a clip. With a clip,
                // every wrapped facet is subdivided.
                if (!mask && (bmax.x < lo.x || bmax.y < lo.y || bmax.z < lo.z || bmin.x > hi.x || bmin.y > hi.y || bmin.z > hi.z)) continue;
                if (!mask)
                {
                    var (x0, y0, z0) = Cell(bmin - Vector3.one * 4f * s);
                    var (x1, y1, z1) = Cell(bmax + Vector3.one * 4f * s);
                    bool near = false;
                    for (int i = x0; i <= x1 && !near; i++)
                        for (int j = y0; j <= y1 && !near; j++)
                            for (int q = z0; q <= z1 && !near; q++) near = coarse.Contains((i, j, q));
                    if (!near) continue;
                }
                // For a longest side of 3 with s = 1, fineStep is 0.5 and m is 6, giving 28 nodes
                // and 36 sub-triangles. m stays within 1..48.
                int m = Mathf.Clamp(Mathf.CeilToInt(side / fineStep), 1, 48);
                var field = new Vector3[(m + 1) * (m + 2) / 2];
                for (int i = 0; i <= m; i++) for (int j = 0; j + i <= m; j++)
                    field[Node(i, j)] = pa + (pb - pa) * i / m + (pc - pa) * j / m;
                List<SurfaceIndex.ShellTri> list = null; Tile filler = null; int wanted = -1; Vector3 wantAt = default;
                var keys = new List<long>();
                // A node of the triangular field, row i holding m + 1 - i nodes.
                int Node(int i, int j) => i * (m + 1) - i * (i - 1) / 2 + j;
                // The key of an edge, the same from the sub-triangles on both its sides. The facet's
                // own border meets the next facet, never a piece of this one, so it has none (-1).
                long Key(int i0, int j0, int i1, int j1) => i0 == 0 && i1 == 0 || j0 == 0 && j1 == 0 || i0 + j0 == m && i1 + j1 == m
                    ? -1 : LatticeKey(Math.Min(Node(i0, j0), Node(i1, j1)), Math.Max(Node(i0, j0), Node(i1, j1)));
                // The drawn tile lying over p on this facet's side, or null.
                Tile Over(Vector3 p)
                {
                    var (x, y, z) = Cell(p);
                    for (int i = x - 1; i <= x + 1; i++) for (int j = y - 1; j <= y + 1; j++) for (int q = z - 1; q <= z + 1; q++)
                        if (grid.TryGetValue((i, j, q), out var l))
                            foreach (var t in l)
                                if (Vector3.Dot(t.TileN, fn) > 0.5f && Math.Abs(Vector3.Dot(p - t.C, t.TileN)) < s && Under(t, p, tol)) return t;
                    return null;
                }
                // Gathers what no tile lies over into the filler. A sub-triangle the tiles cover in
                // part is cut along the pattern's cells first, then halved, and at depth 3 its centre
                // decides. Halves keep their parent's edge keys, so an edge keyed by one piece only
                // is where the filler meets a tile, and gets a wall.
                void Emit(Vector3 a, Vector3 b, Vector3 c, long kab, long kbc, long kca, int depth)
                {
                    // pieces counts across all facets, so once MaxFillPieces is reached every
                    // later piece is dropped.
                    if (pieces >= MaxFillPieces) return;
                    Vector3 cc = (a + b + c) / 3f;
                    Vector3[] at = { a, b, c, cc };
                    // Tests the three corners and the centroid.
                    Tile[] over = Array.ConvertAll(at, Over);
                    // a point past the clip or a cut is as good as covered: the fill stops there too
                    int covered = 0;
                    for (int q = 0; q < 4; q++) if (over[q] != null || !InClip(at[q], 0f)) covered++;
                    if (covered == 4) return;
                    Tile t0 = Array.Find(over, t => t != null);
                    if (covered > 0 && depth == 0 && t0 != null)
                    {
                        // one lattice per facet, the first reaching tile's, so the cuts line up
                        if (wanted < 0)
                        {
                            Vector2 P = pat.Position(t0.A, t0.B);
                            // wantAt is the lattice origin: the tile centre minus the tile's
                            // pattern position along U and V.
                            wanted = t0.Region; wantAt = t0.C - t0.U * P.x - t0.V * P.y;
                            cellTile.C = wantAt; cellTile.U = t0.U; cellTile.V = t0.V;
                        }
                        Vector2 a2 = To2(cellTile, a), e1 = To2(cellTile, b) - a2, e2 = To2(cellTile, c) - a2;
                        // A zero determinant means the sub-triangle projects edge-on to the
                        // lattice plane; it then falls through to halving.
                        float det = e1.x * e2.y - e1.y * e2.x;
                        if (Math.Abs(det) > 1e-12f)
                        {
                            // each cell's piece goes back onto the facet through its place in a, b, c
                            ForCells(a2, a2 + e1, a2 + e2, (i, j, poly) =>
                            {
                                // Cramer's rule solves q - a2 = β·e1 + γ·e2 and maps the result to
                                // a + β(b - a) + γ(c - a). For q = a2 + e1, β is 1 and γ is 0,
                                // which gives b.
                                var p3 = poly.ConvertAll(q => a + (b - a) * (((q - a2).x * e2.y - (q - a2).y * e2.x) / det)
                                    + (c - a) * ((e1.x * (q - a2).y - e1.y * (q - a2).x) / det));
                                // Fans the convex cell polygon from its first point. These pieces
                                // carry key -1, so their edges never become open.
                                for (int f = 1; f + 1 < p3.Count; f++) Emit(p3[0], p3[f], p3[f + 1], -1, -1, -1, 1);
                            });
                            return;
                        }
                    }
                    if (covered > 0 && depth < 3)
                    {
                        Vector3 ab = (a + b) / 2f, bc = (b + c) / 2f, ca = (c + a) / 2f;
                        // Each corner child keeps its parent's keys on the two edges it shares
                        // with the parent. Inner edges get -1.
                        Emit(a, ab, ca, kab, -1, kca, depth + 1); Emit(ab, b, bc, kab, kbc, -1, depth + 1);
                        Emit(ca, bc, c, -1, kbc, kca, depth + 1); Emit(ab, bc, ca, -1, -1, -1, depth + 1);
                        return;
                    }
                    float area = 0.5f * Vector3.Cross(b - a, c - a).magnitude;
                    // At a leaf only the centroid decides; the leaf is also dropped when it is
                    // degenerate.
                    if (over[3] != null || !InClip(cc, 0f) || area < 1e-10f) return;
                    // One filler per facet, created with the first kept piece.
                    if (filler == null)
                        filler = new Tile { Shell = list = new List<SurfaceIndex.ShellTri>(), Owner = o, Body = o,
                            State = State.Intact, Virtual = true, Filler = true };
                    list.Add(new SurfaceIndex.ShellTri { Index = k, Owner = o, A = a, B = b, C = c, NA = fn, NB = fn, NC = fn });
                    // Triangle q's keys sit at 3q, 3q+1 and 3q+2, in the order ab, bc, ca that
                    // Open reads.
                    keys.Add(kab); keys.Add(kbc); keys.Add(kca);
                    filler.Area += area; filler.Hit += cc * area;
                    pieces++;
                }
                // Each step emits the upward sub-triangle and, except on the diagonal row, the
                // downward one that completes the rhombus.
                for (int i = 0; i < m; i++) for (int j = 0; i + j < m; j++)
                {
                    Emit(field[Node(i, j)], field[Node(i + 1, j)], field[Node(i, j + 1)],
                        Key(i, j, i + 1, j), Key(i + 1, j, i, j + 1), Key(i, j + 1, i, j), 0);
                    if (i + j < m - 1)
                        Emit(field[Node(i + 1, j)], field[Node(i + 1, j + 1)], field[Node(i, j + 1)],
                            Key(i + 1, j, i + 1, j + 1), Key(i + 1, j + 1, i, j + 1), Key(i, j + 1, i + 1, j), 0);
                }
                if (filler == null || list.Count == 0 || filler.Area <= 0f) continue;
                var uses = new Dictionary<long, int>();
                foreach (long e in keys) uses[e] = uses.TryGetValue(e, out int u) ? u + 1 : 1;
                // An edge seen by exactly one kept piece borders something not filled here, such
                // as a tile, and gets a wall in EmitCap.
                bool Open(int at) => keys[at] >= 0 && uses[keys[at]] == 1;
                for (int q = 0; q < list.Count; q++)
                {
                    var st = list[q];
                    st.OpenAB = Open(3 * q); st.OpenBC = Open(3 * q + 1); st.OpenCA = Open(3 * q + 2);
                    list[q] = st;
                }
                // Tip facets get reversed copies with B and C swapped and normals negated. The
                // copies are added after the open flags are set, so they carry no walls.
                if (tip)
                {
                    foreach (var s0 in list.ToArray())
                        list.Add(new SurfaceIndex.ShellTri { Index = s0.Index, Owner = s0.Owner,
                            A = s0.A, B = s0.C, C = s0.B, NA = -s0.NA, NB = -s0.NC, NC = -s0.NB,
                            HasUv = s0.HasUv, UA = s0.UA, UB = s0.UC, UC = s0.UB });
                }
                // Area is positive here because the check above skipped fillers with zero area.
                filler.Hit /= filler.Area;
                filler.C = filler.Hit; filler.TileN = filler.F = filler.N = fn;
                filler.U = Tangent(Math.Abs(fn.y) < 0.9f ? Vector3.up : Vector3.right, fn);
                filler.V = Vector3.Cross(filler.U, fn) * vSign;
                filler.MidArea = filler.Area;
                cellTiles.Add(filler);
            }
            // Fillers join tiles only after all facets, so none of them counts as cover for a
            // later facet.
            tiles.AddRange(cellTiles);
        }

        /// <summary>
        /// Clips triangle pa, pb, pc against each lattice cell of pat near it. For every piece with
        /// at least three corners it calls piece with the cell's indices. The list it passes is a
        /// reused buffer, valid only during the call.
        /// </summary>
        private void ForCells(Vector2 pa, Vector2 pb, Vector2 pc, Action<int, int, List<Vector2>> piece)
        {
            float det = pat.E1.x * pat.E2.y - pat.E1.y * pat.E2.x;
            Vector2 lo = Vector2.Min(pa, Vector2.Min(pb, pc)), hi = Vector2.Max(pa, Vector2.Max(pb, pc));
            int imin = int.MaxValue, imax = int.MinValue, jmin = int.MaxValue, jmax = int.MinValue;
            foreach (var c in new[] { lo, hi, new Vector2(lo.x, hi.y), new Vector2(hi.x, lo.y) })
            {
                // Converts each bounding-box corner to lattice coordinates by Cramer's rule. The
                // range is widened by one cell on every side.
                float u = (c.x * pat.E2.y - c.y * pat.E2.x) / det, v = (pat.E1.x * c.y - pat.E1.y * c.x) / det;
                imin = Math.Min(imin, Mathf.FloorToInt(u) - 1); imax = Math.Max(imax, Mathf.CeilToInt(u) + 1);
                jmin = Math.Min(jmin, Mathf.FloorToInt(v) - 1); jmax = Math.Max(jmax, Mathf.CeilToInt(v) + 1);
            }
            // Triangles spanning 8 s or more on either axis yield no pieces.
            if (hi.x - lo.x >= 8f * s || hi.y - lo.y >= 8f * s) return;
            for (int i = imin; i <= imax; i++)
                for (int j = jmin; j <= jmax; j++)
                {
                    var P = pat.Position(i, j);
                    if (P.x < lo.x - s || P.y < lo.y - s || P.x > hi.x + s || P.y > hi.y + s) continue;
                    var a = cellPoly; var b = cellNext;
                    a.Clear(); a.Add(pa); a.Add(pb); a.Add(pc);
                    // Clips the polygon against each cell edge in turn, keeping the side where
                    // Dot(x - P, Normal) is at most H.
                    foreach (var e in pat.Edges)
                    {
                        b.Clear();
                        for (int k = 0; k < a.Count; k++)
                        {
                            Vector2 s2 = a[k], e2 = a[(k + 1) % a.Count];
                            float da = Vector2.Dot(s2 - P, e.Normal) - e.H, db = Vector2.Dot(e2 - P, e.Normal) - e.H;
                            if (da <= 0f) b.Add(s2);
                            // With da = 1 and db = -3, the crossing point lies a quarter of the
                            // way from s2 to e2.
                            if (da < 0f != db < 0f && da != db) b.Add(Vector2.Lerp(s2, e2, da / (da - db)));
                        }
                        (a, b) = (b, a);
                        if (a.Count < 3) break;
                    }
                    // A piece with fewer than three points has no area and is not passed on.
                    if (a.Count < 3) continue;
                    piece(i, j, a);
                }
        }

        /// <summary>
        /// Tests whether p's projection lies inside outline O, which may wind either way, with a
        /// tolerance. Each cross product divided by the edge length is a signed distance. The point
        /// fails once it is more than tol outside any edge.
        /// </summary>
        private static bool Under(Tile t, Vector3 p, float tol)
        {
            var q = To2(t, p);
            // The shoelace sign picks which side of every edge counts as inside.
            float orient = Shoelace(t.O) >= 0 ? 1f : -1f;
            for (int k = 0; k < t.O.Length; k++)
            {
                var a = t.O[k]; var e = t.O[(k + 1) % t.O.Length] - a;
                float len = e.magnitude; if (len < 1e-6f) continue;
                float cross = e.x * (q.y - a.y) - e.y * (q.x - a.x);
                if (cross * orient < -tol * len) return false;
            }
            return true;
        }

        /// <summary>
        /// Maps p from the tile's U, V plane to 3D and casts down along -N over twice dropHeight.
        /// It then rejects the hit by each test in turn: cap, split body, gap plane, depth, wrap,
        /// obstacle, clip, then facing. A split only records the other owner.
        /// </summary>
        private bool Drop(Tile t, Vector2 p, out SurfaceHit h, int gap = 0)
        {
            var probe = t.C + t.U * p.x + t.V * p.y;
            if (!surface.Raycast(probe + t.N * dropHeight, -t.N, 2 * dropHeight, 0.17f, out h, false) || OnCap(h)) return false;
            if (Split(h.Owner, t.Body)) { t.SplitOther = h.Owner; return false; }
            // gap 1 rejects every hit below the gap plane. Other positive values reject one there
            // only when its face bends past cosCrease from GapN.
            if (gap > 0 && t.GapCut && Vector3.Dot(h.P - t.C, t.GapN) < t.GapMin)
            {
                if (gap == 1 || Vector3.Dot(h.FaceN, t.GapN) < cosCrease) return false;
            }
            if (Math.Abs(Vector3.Dot(h.P - t.C, t.N)) > depthLimit) return false;
            if (!InWrap(h) || UnderObstacle(h.P, t.N)) return false;
            if (HasClip && !InClip(h.P, 0.001f)) return false;
            if (t.Strip)
                return Vector3.Dot(h.FaceN, t.F) >= cosPlanar;
            if (Vector3.Dot(h.FaceN, t.F) < cosCrease && BroadFace(t.W.P, t.F) && StripFace(h, t.F)) return false;
            if (Vector3.Dot(h.FaceN, t.F) >= cosFace) return true;
            // For a creased face, the smoothed normal is compared with the corner threshold
            // instead; it also overwrites h.N.
            h.N = surface.Smooth(h);
            return Vector3.Dot(h.N, t.N) >= cosCorner;
        }

        /// <summary>
        /// True only when a ray along n hits an obstacle and four rays tilted 60° from n all do
        /// too. Obstacles flagged in PassUnder do not count.
        /// </summary>
        private bool UnderObstacle(Vector3 p, Vector3 n)
        {
            if (S.Obstacle == null || S.Overlay) return false;
            var org = p + n * 0.002f;
            if (!surface.Raycast(org, n, 1.5f, -1.01f, out var hit, false)
                || !Obstacle(hit.Owner) || (S.PassUnder != null && hit.Owner < S.PassUnder.Length && S.PassUnder[hit.Owner]))
                return false;
            // Falls back to decalV when decalU gives a zero tangent against n.
            var perp = Tangent(decalU, n); if (perp == Vector3.zero) perp = Tangent(decalV, n);
            var perp2 = Vector3.Cross(n, perp);
            foreach (var d in new[] { n * 0.5f + perp * 0.866f, n * 0.5f - perp * 0.866f, n * 0.5f + perp2 * 0.866f, n * 0.5f - perp2 * 0.866f })
                if (!surface.Raycast(org, d, 1.5f, -1.01f, out var h, false) || !Obstacle(h.Owner)) return false;
            return true;
        }

        /// <summary>
        /// Any tag outside the Crease array counts as not on a crease.
        /// </summary>
        private static bool OnCrease(Tile t, int tag) => tag >= 0 && t.Crease != null && tag < t.Crease.Length && t.Crease[tag];

        /// <summary>
        /// Returns 1 for the border, footprint and cut tags, and 0 for every other tag.
        /// </summary>
        private int GapMode(Tile t, int tag) => (tag == TagBorder || tag == TagFootprint || tag == TagCut) ? 1 : 0;

        private bool BorderEdge(Tile t, int tag)
        {
            if (tag == TagBorder || tag == TagFootprint || tag == TagCut) return true;
            if (tag < 0 || t.EdgeOwners == null || tag >= t.EdgeOwners.Length || t.EdgeOwners[tag] == null) return false;
            // Special tags count as border. Otherwise the edge is a border only if every owner
            // across it is virtual and not flooding, which includes an empty owner list.
            foreach (var b in t.EdgeOwners[tag]) if (!b.Virtual || b.Floods) return false;
            return true;
        }

        /// <summary>
        /// Keeps the starting outline in O0 and Tags0, then places once. While the tile stays
        /// placed and is not a strip, it retries up to four times with a gap-cut plane. It stops as
        /// soon as Worst is within gapLimit.
        /// </summary>
        private void Place(Tile t)
        {
            t.GapCut = false;
            var o = t.O; var tags = t.Tags;
            t.O0 = o; t.Tags0 = tags;
            PlaceOnce(t);
            for (int pass = 0; pass < 4 && t.State > State.Empty && !t.Strip; pass++)
            {
                float top = t.Htop - S.Thickness - S.SurfaceOffset;
                if (t.Worst <= gapLimit) return;
                t.GapCut = true;
                // The first retry uses the HF plane if it lies within the crease angle of the tile
                // normal.
                if (pass == 0 && t.HF != Vector3.zero && Vector3.Dot(t.HF, t.TileN) >= cosCrease)
                {
                    t.GapN = t.HF;
                    t.GapMin = Vector3.Dot(t.HP - t.C, t.HF) - gapLimit;
                }
                else
                {
                    t.GapN = t.TileN;
                    // Later passes raise the plane toward top. For gapLimit 0.01, passes 1 to 3
                    // sit 0.008, 0.006 and 0.004 below top.
                    t.GapMin = top - gapLimit * (1f - 0.2f * pass);
                }
                // Every retry starts from the same outline and tags and from Intact.
                t.O = o; t.Tags = tags;
                t.State = State.Intact;
                PlaceOnce(t);
            }
        }
    }
}
