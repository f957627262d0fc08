using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AblatorDecals
{
    /// <summary>
    /// Strip joins, the tile helpers the mesh uses (planes, walls, joint reach, UVs, bevel
    /// inset), the tank and mask joint beds and the ceramic inside shell.
    /// </summary>
    public partial class TileBuilder
    {
        private void JoinStrips(List<Tile> strips)
        {
            foreach (var t in strips)
            {
                var k = Copy(t);
                var extended = false;
                for (var end = 0; end < 2; end++)
                {
                    var p = end == 0 ? t.SA : t.SB;
                    // End 0 moves SA back along -SE; end 1 moves SB forward along SE.
                    var dir = (end == 0 ? -t.SE : t.SE);
                    var p3 = To3(t, p);
                    var D = (t.U * dir.x + t.V * dir.y).normalized;
                    // float.MaxValue marks that no collinear endpoint was found.
                    var reach = float.MaxValue;
                    foreach (var u in strips)
                    {
                        // Only strips whose footprint normal F is within about 2.6 degrees of this
                        // one (dot at least 0.999) can stop the extension.
                        if (u == t || Vector3.Dot(u.F, t.F) < 0.999f) continue;
                        foreach (var q in new[] { u.SA, u.SB })
                        {
                            var diff = To3(u, q) - p3;
                            var along = Vector3.Dot(diff, D);
                            // An endpoint counts when it lies within 1 cm of the ray and no more
                            // than 1 cm behind p. The nearest one wins, less the gap: an endpoint
                            // 0.30 ahead with Gap 0.02 gives a reach of 0.28.
                            if ((diff - D * along).magnitude < 0.01f && along > -0.01f)
                                reach = Math.Min(reach, Math.Max(along - S.Gap, 0f));
                        }
                    }
                    // No collinear same-footprint strip: end at the plane's own extent.
                    if (reach == float.MaxValue)
                    {
                        var outw = (t.U * t.SO.x + t.V * t.SO.y).normalized;
                        // The probe starts half MinStrip out along SO, and the result keeps a 1 mm
                        // margin, floored at zero.
                        reach = Math.Max(Extent(p3 + outw * MinStrip * 0.5f, t.F, D, 0.5f * s) - 0.0010f, 0f);
                    }
                    // Reaches under 1 mm leave that end as it is and do not count as an extension.
                    if (reach < 0.001f) continue;
                    if (end == 0) t.SA += dir * reach; else t.SB += dir * reach;
                    extended = true;
                }
                // A strip with neither end moved is not reshaped.
                if (!extended) continue;
                // Keep the reach only if the strip can still be shaped.
                if (!Shape(t, false)) Restore(t, k);
            }
        }

        /// <summary>
        /// Copy and Restore must name the same fields; one added to either belongs in both.
        /// </summary>
        private static Tile Copy(Tile t)
        {
            return new Tile
            {
                O = t.O, SA = t.SA, SB = t.SB, Tags = t.Tags, Seg2 = t.Seg2, SegHull = t.SegHull, Area = t.Area,
                MidArea = t.MidArea, TileN = t.TileN, Htop = t.Htop, Hit = t.Hit,
                Owner = t.Owner, State = t.State
            };
        }
        private static void Restore(Tile t, Tile k)
        {
            t.O = k.O; t.SA = k.SA; t.SB = k.SB; t.Tags = k.Tags; t.Seg2 = k.Seg2; t.SegHull = k.SegHull; t.Area = k.Area;
            t.MidArea = k.MidArea; t.TileN = k.TileN; t.Htop = k.Htop; t.Hit = k.Hit;
            t.Owner = k.Owner; t.State = k.State;
        }

        private static Vector2 To2(Tile t, Vector3 q) { return new Vector2(Vector3.Dot(q - t.C, t.U), Vector3.Dot(q - t.C, t.V)); }
        private static Vector3 To3(Tile t, Vector2 q) { return t.C + t.U * q.x + t.V * q.y; }
        /// <summary>Neighbour-over-strip test (the strip spreads to the level), projecting onto
        /// the candidate's plane so edge-join slopes are covered.</summary>
        private static bool Covers(Tile o, Vector3 p, Vector3 n)
        {
            // Planes more than about 72.5 degrees apart (dot under 0.3) never cover.
            if (Vector3.Dot(o.TileN, n) < 0.3f) return false;
            var q = To2(o, p);
            // The winding sign lets one half-plane test serve either orientation. A point on an
            // edge counts as covered, and the test is exact only for convex outlines.
            var sign = Shoelace(o.O) >= 0 ? 1 : -1;
            for (var k = 0; k < o.O.Length; k++)
            {
                var a = o.O[k]; var b = o.O[(k + 1) % o.O.Length];
                if (((b.x - a.x) * (q.y - a.y) - (b.y - a.y) * (q.x - a.x)) * sign < 0) return false;
            }
            return true;
        }

        /// <summary>A point's location on another tile's plane along a straight ray.</summary>
        private Vector3 OnPlane(Tile t, Vector2 o, float height)
        {
            var p = t.C + t.U * o.x + t.V * o.y;
            // Slides p along N until its height on TileN equals height. N must not be
            // perpendicular to TileN, or the divisor is zero.
            return p + t.N * ((height - Vector3.Dot(p - t.C, t.TileN)) / Vector3.Dot(t.N, t.TileN));
        }

        /// <summary>Direction on the tile's tangent plane.</summary>
        private Vector3 Dir3(Tile t, Vector2 d) { return Tangent(t.U * d.x + t.V * d.y, t.TileN); }
        /// <summary>Whether the mesh lies along this vertical.</summary>
        private bool OverHull(Tile t, Vector2 p)
        {
            var q = t.C + t.U * p.x + t.V * p.y;
            SurfaceHit h;
            // The ray starts dropHeight above the point and runs 2 * dropHeight, so it finds mesh
            // up to dropHeight on either side of the plane.
            return surface.Raycast(q + t.N * dropHeight, -t.N, 2f * dropHeight, 0.17f, out h);
        }

        /// <summary>Every edge's footprint is owned by a tile that is drawn whole (no strips,
        /// no caps): nothing else would sit over the gap.</summary>
        private static bool AllFull(Tile t)
        {
            foreach (var owners in t.EdgeOwners)
            {
                if (owners == null) return false;
                foreach (var o in owners) if (!o.DrawnFull) return false;
            }
            return true;
        }

        /// <summary>True if another strip's plane runs over this edge: the pocket then fills up
        /// to that plane and leaves no wall.</summary>
        private bool NextStrip(Tile t, Vector3 p)
        {
            foreach (var o in Near(p, s))
                if (o != t && o.Strip && o.Drawn && Vector3.Dot(o.TileN, t.TileN) > 0.99f && Covers(o, p, t.TileN))
                    return true;
            return false;
        }

        /// <summary>Whether an edge gets its vertical wall: edges without owners always;
        /// owned edges only if some owner is not drawn whole.</summary>
        private static bool NeedsWall(Tile t, int tag)
        {
            // Negative tags have no owner entry and always get a wall.
            if (tag < 0) return true;
            var owners = t.EdgeOwners[tag];
            if (owners == null) return true;
            foreach (var o in owners) if (!o.DrawnFull) return true;
            return false;
        }

        /// <summary>True if the neighbour stands proud of this tile's plane somewhere over the
        /// edge: its own material covers the exposed face there and walls are enough.</summary>
        private bool StandsProud(Tile t, int tag, Vector3 p, bool bevel)
        {
            // tag must index a non-null owner list here.
            foreach (var o in t.EdgeOwners[tag])
            {
                var d = Vector3.Dot(p - o.C, o.TileN) - (o.Htop - (bevel ? S.BevelDepth : 0));
                // True once p lies more than 2 mm above an owner's top, measured along that
                // owner's TileN and from the bevel floor when bevel is set.
                if (d > 0.0020f) return true;
            }
            return false;
        }

        /// <summary>How far this tile's strip runs along the shared edge: to its far end, or to
        /// an owner's own edge if that owner stands proud of this plane above it.</summary>
        private float JointDistance(Tile t, Half hp)
        {
            var cap = hp.HTile - 0.0005f;
            // These tags never defer to a neighbour: the strip covers the edge less 0.5 mm.
            if (hp.Tag == TagCut || hp.Tag == TagFootprint || hp.Tag == TagBorder) return cap;
            if (hp.Tag == TagForeign)
                return hp.Other.Drawn && !Split(t.Body, hp.Other.Body) ? Reach(t, hp, hp.Other) : cap;
            var d = float.MaxValue;
            foreach (var o in t.EdgeOwners[hp.Tag])
            {
                if (!o.Drawn || Split(t.Body, o.Body)) return cap; // wall along this edge: span the whole wall
                d = Math.Min(d, Reach(t, hp, o));
            }
            // An empty owner list leaves d at float.MaxValue.
            return d;
        }

        /// <summary>Along the shared edge, how far this tile's plane extends before the owner's
        /// own edge takes over. Compared at the picked points' depths.</summary>
        private float Reach(Tile t, Half hp, Tile o)
        {
            var d0 = hp.Raw + eps;
            // JointReach past the owner's edge so the geometric join (and its round) can form
            // where the strip surface meets the owner's vertical side.
            var d2 = Math.Max(hp.Raw, hp.HTile) + S.Gap / 2f + JointReach;
            var round = S.BevelWidth > 0f && S.BevelDepth > 0f;
            // Planes top at their own arcs, so compare where the arcs cross.
            var ht = (round ? t.Htop - S.BevelDepth : t.Htop) - 0.0010f;
            // With a bevel, the owner's top drops by the share of BevelDepth not yet reached at
            // JointReach. JointReach at half BevelWidth with BevelDepth 0.004 takes 0.002 off
            // Htop; at or past BevelWidth it takes nothing.
            var ho = (round ? o.Htop - S.BevelDepth * (1f - Math.Min(1f, JointReach / S.BevelWidth)) : o.Htop) - 0.0005f;
            var g0 = Vector3.Dot(OnPlane(t, hp.N * d0, ht) - o.C, o.TileN);
            var g2 = Vector3.Dot(OnPlane(t, hp.N * d2, ht) - o.C, o.TileN);
            // If the plane is still under the owner's top at d2, the strip runs the full d2; if it
            // is already over it at d0, it stops at d0.
            if (g2 <= ho) return d2;
            if (g0 >= ho) return d0;
            // This line is reached only when g0 < ho < g2, so the divisor is positive. Example: d0
            // 1.0, d2 1.4, g0 0.1, g2 0.3 and ho 0.2 give 1.2.
            return d0 + (d2 - d0) * (ho - g0) / (g2 - g0);
        }

        /// <summary>UV for a vertex at a plane point: an atlas cell picked by the tile's hash,
        /// a global frame across tiles, or a per-tile random offset.</summary>
        private Vector2 Uv(Tile t, Vector2 o)
        {
            switch (S.UvMode)
            {
                case UvMode.Atlas:
                    var cc = Math.Max(1, S.AtlasCols);
                    var cr = Math.Max(1, S.AtlasRows);
                    // Example: 4 columns, 2 rows and cell 5 give column 1, row 1; a centred sample
                    // at (0.5, 0.5) maps to (0.375, 0.75).
                    var cell = Hash(t.A, t.B, S.Seed * 31 + 1) % (cc * cr);
                    // Sample inside the cell, never its border ring; optionally rotate the
                    // sampling patch by a random step first.
                    var q = pat.Unrotate(o);
                    if (S.AtlasRandomRotation)
                    {
                        // The rotation is a whole number of 2π / RotationSteps steps, picked per
                        // tile from the hash.
                        var a = 2f * Mathf.PI / pat.RotationSteps * (Hash(t.A, t.B, S.Seed * 31 + 2) % pat.RotationSteps);
                        var ca = Mathf.Cos(a);
                        var sa = Mathf.Sin(a);
                        q = new Vector2(q.x * ca - q.y * sa, q.x * sa + q.y * ca);
                    }
                    var x = Mathf.Clamp(q.x / pat.AtlasEdge + 0.5f, 0.004f, 0.996f);
                    var z = Mathf.Clamp(q.y / pat.AtlasEdge + 0.5f, 0.004f, 0.996f);
                    return new Vector2((cell % cc + x) / cc, (cell / cc + z) / cr);
                case UvMode.Across:
                    var global = pat.Position(t.A, t.B) + o;
                    // With TextureScale set, one repeat spans TextureScale across and TextureScale
                    // * TextureAspect up. Otherwise the cover's Width by Height maps once, centred
                    // at 0.5.
                    if (S.TextureScale > 0f)
                        return new Vector2(global.x / S.TextureScale + 0.5f,
                            global.y / (S.TextureScale * S.TextureAspect) + 0.5f);
                    return new Vector2(global.x / S.Width + 0.5f, global.y / S.Height + 0.5f);
                default:
                    // Scale falls back to 2, and the per-tile offset is hashed in steps of 0.001
                    // on each axis.
                    var r = S.TextureScale > 0f ? S.TextureScale : 2f;
                    var rnd = new Vector2(Hash(t.A, t.B, S.Seed * 31 + 3) % 1000 / 1000f,
                        Hash(t.A, t.B, S.Seed * 31 + 4) % 1000 / 1000f);
                    return new Vector2(o.x / r, o.y / (r * S.TextureAspect)) + rnd;
            }
        }

        /// <summary>Same-side (miter) inset ring the extruded band rises through.</summary>
        private static Vector2[] Inset(Vector2[] o, float w, out Vector2[] dirs)
        {
            var n = o.Length;
            var ins = new Vector2[n];
            dirs = new Vector2[n];
            // w3 flips the edge normals so the ring moves inward for either winding.
            var w3 = Shoelace(o) >= 0 ? 1f : -1f;
            // The miter spike is capped so slivers stay bounded and no ring vertex can pass
            // the centre.
            var c = Centroid(o);
            for (var k = 0; k < n; k++)
            {
                var prev = o[(k + n - 1) % n]; var next = o[(k + 1) % n];
                var e0 = (o[k] - prev).normalized; var e1 = (next - o[k]).normalized;
                var n0 = new Vector2(-e0.y, e0.x) * w3; var n1 = new Vector2(-e1.y, e1.x) * w3;
                var dir = n0 + n1;
                // Opposite edge normals (a spike folding back on itself) have no bisector, so the
                // vertex moves toward the centroid instead.
                dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : (c - o[k]).normalized;
                // The miter length is w divided by the cosine of the half turn, floored at 0.4, so
                // it never exceeds 2.5 * w. A right-angle corner gives about 1.41 * w.
                var d = w / Math.Max(Vector2.Dot(dir, n0), 0.4f);
                // Cap at a fraction of the distance to the centroid.
                d = Math.Min(d, 0.45f * (c - o[k]).magnitude);
                dirs[k] = dir; ins[k] = o[k] + dir * d;
            }
            return ins;
        }

        // ---------------------------------------------------------------- tank seal

        /// <summary>Bed on the tank's wrapped triangles: a flat patch, lifted off the axis,
        /// that closes the joints along the wall.</summary>
        private void AddTankJointBed(Dictionary<int, Acc> accs)
        {
            // The cover's own limits, as planes on the decal axes: the bed only ever fills
            // the cover's extent.
            var bedCuts = new List<Vector4>(cuts ?? new Vector4[0]);
            if (S.LimitedTank)
            {
                // Unrolled: the strip IS the outline fill above, limits and all.
                if (S.Unrolled)
                    return;
                // A bordered patch stops at the boundary itself, a bare one a fringe inside it.
                var inset = S.StraightBorder ? 0f : s;
                void Limit(Vector3 axis, float extent)
                {
                    var u = extent / 2f - inset;
                    // Points within u of origin along axis give a non-positive value on both
                    // planes and are kept. Example: Width 2 with inset 0.1 keeps ±0.9.
                    bedCuts.Add(new Vector4(axis.x, axis.y, axis.z, -Vector3.Dot(origin, axis) - u));
                    bedCuts.Add(new Vector4(-axis.x, -axis.y, -axis.z, Vector3.Dot(origin, axis) - u));
                }
                Limit(decalU, S.Width);
                Limit(decalV, S.Height);
            }
            // A cover with obstacles or keep-out zones must not fill the region under them.
            var excluded = (S.Obstacle != null && S.Obstacle.Any(x => x)) || S.KeepOut?.Length > 0;
            Vector3 Lift(Vector3 v)
            {
                var rad = Vector3.ProjectOnPlane(v - S.TankCenter, S.TankAxis).normalized;
                // Each vertex moves 1.5 mm radially out from the tank axis.
                return v + rad * 0.0015f;
            }
            for (var i = 0; i < wrapIn.Length; i++)
            {
                Vector3 a, b, c, n;
                Acc acc;
                void Face(Vector3 u, Vector3 v, Vector3 w)
                {
                    if (excluded)
                    {
                        // Large faces are subdivided, each piece tested at its corners and
                        // its centroid.
                        if (Math.Max((u - v).sqrMagnitude, Math.Max((v - w).sqrMagnitude, (w - u).sqrMagnitude)) > Math.Max(0.01f, s * s))
                        {
                            var uv = (u + v) / 2f; var vw = (v + w) / 2f; var wu = (w + u) / 2f;
                            Face(u, uv, wu); Face(uv, v, vw); Face(wu, vw, w); Face(uv, vw, wu);
                            return;
                        }
                        var cen = (u + v + w) / 3f;
                        if (InKeepOut(cen) || InKeepOut(u) || InKeepOut(v) || InKeepOut(w) || UnderObstacle(cen, n) || UnderObstacle(u, n) || UnderObstacle(v, n) || UnderObstacle(w, n)) return;
                    }
                    // The three adds are taken to return consecutive indices starting at bsi.
                    var bsi = Add(acc, Lift(u), n, Vector2.zero);
                    Add(acc, Lift(v), n, Vector2.zero); Add(acc, Lift(w), n, Vector2.zero);
                    Tri(acc, acc.Joint, bsi, bsi + 1, bsi + 2, n);
                }
                int owner;
                if (!wrapIn[i] || !surface.Triangle(i, out a, out b, out c, out n, out owner) || !accs.TryGetValue(owner, out acc) ||
                    Mathf.Abs(Vector3.Dot(n, S.TankAxis)) > 0.99f) continue;
                var tri = new List<Vector3> { a, b, c };
                foreach (var pl in bedCuts)
                {
                    var next = new List<Vector3>();
                    for (var k = 0; k < tri.Count; k++)
                    {
                        var u = tri[k]; var v = tri[(k + 1) % tri.Count];
                        var du = Vector3.Dot(pl, u) + pl.w;
                        var dv = Vector3.Dot(pl, v) + pl.w;
                        // This is one Sutherland–Hodgman pass per plane: vertices with a
                        // non-positive value are kept and crossings are interpolated. A triangle
                        // clipped away entirely leaves an empty list and adds no faces.
                        if (du <= 0f) next.Add(u);
                        if (du < 0f != dv < 0f) next.Add(Vector3.Lerp(u, v, du / (du - dv)));
                    }
                    tri = next;
                }
                // Clipping a triangle by planes leaves a convex polygon, so a fan from vertex 0
                // covers it.
                for (var k = 1; k + 1 < tri.Count; k++)
                    Face(tri[0], tri[k], tri[k + 1]);
            }
        }

        /// <summary>Mask cover: a lifted bed over every wrapped triangle inside the mask that
        /// has no surface above it.</summary>
        private void AddMaskJointBed(Dictionary<int, Acc> accs)
        {
            bool ExactInMask(Vector3 t)
            {
                if (cuts != null) foreach (var pl in cuts) if (pl.x * t.x + pl.y * t.y + pl.z * t.z + pl.w > 0.0001f) return false;
                if (S.ClipPlanes != null) foreach (var pl in S.ClipPlanes) if (pl.x * t.x + pl.y * t.y + pl.z * t.z + pl.w <= 0.0001f) return true;
                if (S.Regions != null) foreach (var src in S.Regions) if (RegionDist(src, t, out _) <= 0.0001f) return true;
                return false;
            }
            // The offset is at least 1.5 mm; SurfaceOffset 0.004 gives 0.003, under the shell's
            // lift of SurfaceOffset plus thickness.
            var off = Math.Max(0.0015f, S.SurfaceOffset * 0.75f);
            for (var i = 0; i < wrapIn.Length; i++)
            {
                if (!wrapIn[i] || !surface.Triangle(i, out var a, out var b, out var c, out var n, out var owner) || !accs.TryGetValue(owner, out var acc)) continue;
                // Faces pointing straight down the tank axis get no bed; neither do faces
                // covered from above, unless the cover is an obstacle.
                if (S.TankAxis.sqrMagnitude > 0.5f && Vector3.Dot(n, S.TankAxis.normalized) < -0.999f) continue;
                if (surface.Raycast((a + b + c) / 3f + n * 0.01f, n, 0.5f, -1.01f, out var above) && !Obstacle(above.Owner)) continue;
                foreach (var poly in SkinPolygons(a, b, c))
                {
                    var ctr = Vector3.zero; foreach (var p in poly) ctr += p; ctr /= poly.Count;
                    if (!ExactInMask(ctr) || InKeepOut(ctr) || UnderObstacle(ctr, n)) continue;
                    var bi = acc.V.Count;
                    for (var k = 0; k < poly.Count; k++) Add(acc, poly[k] + n * off, n, Vector2.zero);
                    for (var k = 1; k + 1 < poly.Count; k++) Tri(acc, acc.Joint, bi, bi + k, bi + k + 1, n);
                }
            }
        }
        private void EmitCeramicShell(Dictionary<int, Acc> accs, List<int> order, TileResult result, List<TileOutline> outlines)
        {
            // ---- Shell triangles, welded so each vertex gathers the normals of the faces
            // around it.
            var faces = new List<(Vector3 A, Vector3 B, Vector3 C, int Owner)>();
            var wsTris = new List<int>();
            var vp = new List<Vector3>(); var vn = new List<Vector3>();
            var welded = new Dictionary<(int, int, int), int>();
            bool ExactInMask(Vector3 p)
            {
                if (cuts != null) foreach (var cut in cuts) if (cut.x * p.x + cut.y * p.y + cut.z * p.z + cut.w > 0.0001f) return false;
                if (!HasClip) return true; // unclipped cover: everything is inside
                if (S.ClipPlanes != null)
                    foreach (var cp in S.ClipPlanes)
                        if (cp.x * p.x + cp.y * p.y + cp.z * p.z + cp.w <= 0.0001f) return true;
                if (S.Regions != null)
                    foreach (var src in S.Regions)
                        if (RegionDist(src, p, out _) <= 0.0001f) return true;
                return false;
            }
            int Weld(Vector3 v, Vector3 normal)
            {
                var key = (Mathf.RoundToInt(v.x * 10000), Mathf.RoundToInt(v.y * 10000), Mathf.RoundToInt(v.z * 10000));
                // Coordinates are rounded to 0.1 mm steps, so vertices that round to the same step
                // in every axis share one id and keep the first position seen.
                if (!welded.TryGetValue(key, out var id)) { welded[key] = id = vp.Count; vp.Add(v); vn.Add(Vector3.zero); }
                // Accumulate the normals of every face around the vertex.
                vn[id] += normal;
                return id;
            }
            // Faces pointing down the tank axis are skipped; a near-vertical side setting
            // widens that cone.
            var tankV = S.TankAxis.sqrMagnitude > 0.5f ? S.TankAxis.normalized : Vector3.zero;
            foreach (var i in shellTris)
            {
                if (!surface.Triangle(i, out var a, out var b, out var c, out var n, out var owner)) continue;
                // Shells on foreign obstacles are the other cover's problem.
                if (Obstacle(owner)) continue;
                // A CeramicSideDeg of 89.5 or more widens the skipped cone from about 2.6 to about
                // 18 degrees.
                if (tankV.sqrMagnitude > 0.5f && Vector3.Dot(n, tankV) < (S.CeramicSideDeg >= 89.5f ? -0.95f : -0.999f)) continue;
                foreach (var polygon in SkinPolygons(a, b, c))
                {
                    var ctr = Vector3.zero;
                    foreach (var p in polygon) ctr += p;
                    ctr /= polygon.Count;
                    if (!ExactInMask(ctr) || InKeepOut(ctr) || UnderObstacle(ctr, n)) continue;
                    for (var k = 1; k + 1 < polygon.Count; k++)
                    {
                        var raw = Vector3.Cross(polygon[k] - polygon[0], polygon[k + 1] - polygon[0]);
                        // Near-zero-area triangles are dropped before either list grows, so face
                        // idx always owns wsTris entries 3*idx to 3*idx+2.
                        if (raw.sqrMagnitude < 1e-16f) continue;
                        faces.Add((polygon[0], polygon[k], polygon[k + 1], owner));
                        // The cross product is not normalized; its length is twice the triangle
                        // area, so larger faces weigh more in the summed vertex normal.
                        wsTris.Add(Weld(polygon[0], raw)); wsTris.Add(Weld(polygon[k], raw)); wsTris.Add(Weld(polygon[k + 1], raw));
                    }
                }
            }
            if (faces.Count == 0) return;
            // Boundary edges (referenced by exactly one face) are the outline: borders and
            // keep-out holes. The shell is raised by the offset; the raw positions still
            // feed the side bands.
            var edgeCount = new Dictionary<(int, int), int>();
            for (var i = 0; i < wsTris.Count; i += 3)
                for (var k = 0; k < 3; k++)
                {
                    var u = wsTris[i + k]; var w = wsTris[i + (k + 1) % 3];
                    var key = u < w ? (u, w) : (w, u);
                    edgeCount[key] = edgeCount.TryGetValue(key, out var e) ? e + 1 : 1;
                }
            // Near-vertical sides cap the thickness at JointReach.
            var thick = S.SurfaceOffset + (S.CeramicSideDeg >= 89.5f ? Math.Min(S.Thickness, JointReach) : S.Thickness);
            var raised = new Vector3[vp.Count];
            for (var i = 0; i < vp.Count; i++)
            {
                // Vertices near a cut plane are raised along the plane, not across it.
                vn[i] = vn[i].sqrMagnitude > 1e-20f ? vn[i].normalized : decalN;
                var dir = vn[i];
                if (cuts != null)
                    foreach (var pl in cuts)
                    {
                        var nx = new Vector3(pl.x, pl.y, pl.z);
                        // Only planes closer than JointReach redirect the vertex. A direction
                        // almost along the plane normal is kept as it is.
                        if (Mathf.Abs(Vector3.Dot(nx, vp[i]) + pl.w) >= JointReach) continue;
                        var tan = dir - nx * Vector3.Dot(dir, nx);
                        if (tan.sqrMagnitude > 1e-6f) dir = tan.normalized;
                    }
                raised[i] = vp[i] + dir * thick;
            }
            // Every shell vertex shares one fixed UV, which lies inside cell 0 in atlas mode.
            var vUv = S.UvMode == UvMode.Atlas
                ? new Vector2(0.5f / Math.Max(1, S.AtlasCols), 0.625f / Math.Max(1, S.AtlasRows))
                : new Vector2(0.5f, 0.5f);
            // Faces are grouped into bins of similar normal.
            var cosAngle = Mathf.Cos(S.BinAngleDeg * Mathf.Deg2Rad);
            var maxBins = Math.Max(1, S.MaxBins);
            for (var idx = 0; idx < faces.Count; idx++)
            {
                var f = faces[idx];
                var n0 = Vector3.Cross(f.B - f.A, f.C - f.A);
                var area = 0.5f * n0.magnitude; if (area < 1e-10f) continue;
                // Dividing by twice the area, the cross product's length, makes n0 unit length.
                n0 /= (2f * area);
                // An owner with no accumulator gets a new one, appended to order.
                if (!accs.TryGetValue(f.Owner, out var acc)) { accs[f.Owner] = acc = new Acc(); order.Add(f.Owner); }
                var binIndex = -1; var best = -2f;
                for (var j = 0; j < acc.BinSum.Count; j++)
                {
                    var avg = acc.BinSum[j].normalized;
                    var dot = Vector3.Dot(avg, n0);
                    if (dot > best) { best = dot; binIndex = j; }
                }
                // A new bin opens when none exists, or when the best mean normal is farther than
                // BinAngleDeg and MaxBins is not yet reached. At the limit, a face joins its
                // closest bin however far; 30 degrees gives a threshold of 0.866.
                if (binIndex < 0 || (best < cosAngle && acc.BinSum.Count < maxBins))
                {
                    acc.Bins.Add(new List<int>()); acc.BinSum.Add(Vector3.zero); acc.BinArea.Add(0f); binIndex = acc.Bins.Count - 1;
                }
                acc.BinSum[binIndex] += n0 * area; acc.BinArea[binIndex] += area;
                acc.AreaVecs.Add(n0 * area);
                acc.Covered += area; result.CoveredArea += area;
                var bin = acc.Bins[binIndex];
                var a0 = Add(acc, raised[wsTris[3 * idx]], vn[wsTris[3 * idx]], vUv);
                Add(acc, raised[wsTris[3 * idx + 1]], vn[wsTris[3 * idx + 1]], vUv);
                Add(acc, raised[wsTris[3 * idx + 2]], vn[wsTris[3 * idx + 2]], vUv);
                Tri(acc, bin, a0, a0 + 1, a0 + 2, n0);
                var centroid = (f.A + f.B + f.C) / 3f;
                var tri = new[] { wsTris[3 * idx], wsTris[3 * idx + 1], wsTris[3 * idx + 2] };
                for (var q = 0; q < 3; q++)
                {
                    var ca = tri[q]; var cb = tri[(q + 1) % 3]; var key = ca < cb ? (ca, cb) : (cb, ca);
                    // An edge used by exactly one welded face lies on the outline and gets a side
                    // band; shared edges get none.
                    if (edgeCount[key] != 1) continue;
                    var n1 = Vector3.Cross(vp[cb] - vp[ca], n0);
                    // n1 is turned to point away from the face centroid.
                    if (Vector3.Dot(n1, vp[ca] - centroid) < 0f) n1 = -n1;
                    if (n1.sqrMagnitude < 1e-16f) continue;
                    n1.Normalize();
                    // The side band shares the bin: upper edge raised, lower edge on the raw
                    // surface.
                    var band = Add(acc, raised[ca], n1, vUv); Add(acc, raised[cb], n1, vUv);
                    Add(acc, vp[ca], n1, vUv); Add(acc, vp[cb], n1, vUv);
                    // The vertices are raised ca, raised cb, raw ca and raw cb; the two triangles
                    // split that quad along raised ca to raw cb.
                    Tri(acc, bin, band, band + 1, band + 3, n1); Tri(acc, bin, band, band + 3, band + 2, n1);
                }
            }
            // The whole shell counts as one tile, and a shell with no faces has already returned.
            result.TileCount++;
        }
    }
}
