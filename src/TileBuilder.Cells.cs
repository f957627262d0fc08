namespace AblatorDecals
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    public partial class TileBuilder
    {
        /// <summary>Raycast from above onto the cell's OWN body; fall back to the gently-rounded surface it rests on.</summary>
        private void Prefit(Tile t, Vector2[] corners)
        {
            // The ray starts up above the centre and runs 2 x up, so it reaches equally far below:
            // s = 1 gives 0.27 each way.
            float up = 0.25f * s + 0.02f;
            if (surface.Raycast(t.C + t.N * up, -t.N, 2 * up, 0.17f, out SurfaceHit h, false))
            {
                t.HP = h.P; t.HF = h.FaceN; t.Body = h.Owner;
            }
            else
            {
                t.HP = t.W.P; t.HF = t.W.F;
                t.Body = surface.Closest(t.W.P, 0.05f, t.W.N, 0, out SurfaceHit near) ? near.Owner : -1;
            }
            // A region's body overrides the hit; an obstacle body is replaced by the owner at W.
            if (t.Region > 0) t.Body = BodyOf(t.Region);
            else if (Obstacle(t.Body)) t.Body = OwnerAt(t.W);

            Vector3 plane = Vector3.zero;
            var pts = new List<Vector3>(corners.Length);
            foreach (var p in corners)
                if (Drop(t, p, out SurfaceHit c, 0))
                {
                    // Newell terms accumulate only between corners that dropped, so a failed
                    // corner is skipped, not treated as zero.
                    if (pts.Count > 0) plane += Newell(pts[pts.Count - 1], c.P);
                    pts.Add(c.P);
                }
            float edge = 0;
            if (pts.Count >= 3)
            {
                // The closing edge completes the loop; with fewer than 3 hits no normal is formed
                // and edge stays 0.
                plane += Newell(pts[pts.Count - 1], pts[0]);
                Vector3 n = plane.sqrMagnitude > 1e-12f ? plane.normalized : t.N;
                if (Vector3.Dot(n, t.N) < 0) n = -n; // wound the wrong way
                Vector3 u = Tangent(t.U, n); // keep the print direction sensible
                // The frame is only replaced when the fitted normal is within about 37 degrees of
                // the old one (cos 0.8) and a tangent exists.
                if (Vector3.Dot(n, t.N) >= 0.8f && u != Vector3.zero) { t.N = n; t.U = u; t.V = Vector3.Cross(u, n) * vSign; }
                edge = float.MinValue;
                // Highest dropped corner above the centre, measured along the possibly updated N.
                foreach (var p in pts) edge = Math.Max(edge, Vector3.Dot(p - t.C, t.N));
            }
            // A negative BevelDepth is treated as zero.
            t.Edge = edge + S.SurfaceOffset + S.Thickness - Math.Max(S.BevelDepth, 0);
        }

        private static Vector3 Top(Tile t) => t.C + t.N * t.Edge;

        // ------------------------------------------------------------------------ cell shapes ---
        /// <summary>Distance along n to where the two fitted faces meet; over-shoot capped by grow, fatter so a
        /// concave cell does not pinch off, stronger at obtuse corners so a bolder seam still fuses through.</summary>
        private static float Meet(Tile t, Vector3 d, Vector3 n)
        {
            Vector3 ext = d - t.N * Vector3.Dot(d, t.N);
            // grow is |d|^2 / |in-plane part|^2, which is at least 1 and capped at EmptyGrow. A
            // rise equal to the in-plane distance gives 2. A purely vertical d hits the cap
            // instead of dividing by zero.
            float grow = Math.Min(d.sqrMagnitude / Math.Max(ext.sqrMagnitude, 1e-12f), EmptyGrow);
            // Half the separation along n, so each of the two tiles takes its share.
            return Vector3.Dot(d, n) / 2 * grow;
        }

        /// <summary>The hard kinks between sheets are NOT deposits, so normally skipped; when surfaces meet
        /// edge-on we can still tie the two lips together where TILE CENTRES project near each other.</summary>
        private bool CreaseCut(Tile t, Tile j, Vector2 toward, out Vector2 n, out float h)
        {
            n = default;
            h = 0;
            float fold = Vector3.Dot(t.HF, j.HF);
            float face = Vector3.Dot(t.N, t.HF);
            if (fold >= cosCrease || face < 0.3f) return false;
            // both squares sit flat AND over a broad face. Over a sliver or a corner the depth design
            // controls, so the closing gap is not ours to guess (and the sliver would be too thin to print)
            if (Vector3.Dot(t.F, t.HF) < cosCrease || Vector3.Dot(j.F, j.HF) < cosCrease) return false;
            if (!BroadFace(t.HP, t.HF) || !BroadFace(j.HP, j.HF)) return false;

            // The centre is projected along N onto this tile's hit plane, then measured against
            // j's hit plane. Dividing by face is bounded because face >= 0.3 was checked above.
            float gap = Vector3.Dot(t.C + t.N * (Vector3.Dot(t.HP - t.C, t.HF) / face) - j.HP, j.HF);
            Vector3 u = t.U - t.N * (Vector3.Dot(t.U, t.HF) / face);
            Vector3 v = t.V - t.N * (Vector3.Dot(t.V, t.HF) / face);
            // the fold line's in-plane projection is exact; the point on it is NOT, on a tent the ridge
            // leans toward this side by tan(fold/2) x the offset
            Vector2 cut = new Vector2(Vector3.Dot(u, j.HF), Vector3.Dot(v, j.HF));
            float len = cut.magnitude;
            if (len < 1e-4f || Math.Abs(gap) < 1e-6f) return false;
            // The sign of gap picks the cut normal's side, and h is the in-plane distance to the
            // fold line, e.g. gap 0.02 with len 0.5 gives h 0.04.
            n = cut * (-Math.Sign(gap) / len);
            h = Math.Abs(gap) / len;
            // The cut must face the neighbour within about 84 degrees and must not land beyond the
            // neighbour's centre.
            if (Vector2.Dot(n, toward.normalized) < 0.1f || h > toward.magnitude) return false;

            // every crossing orthogonal to the fold line must be a planar patch, else the cut line
            // meets the other lip where that lip is not there and the seam merely moves sideways
            Vector2 s2 = new Vector2(-n.y, n.x);
            // Three parallel samples, at -s, 0 and +s sideways, check this face just short of the
            // cut and j's face MinPiece past it.
            for (int side = -1; side <= 1; side++)
                if (!FaceAt(t, n * Math.Max(h - MinPiece, 0) + s2 * (side * s), t.HP, t.HF)
                    || !FaceAt(t, n * (h + MinPiece) + s2 * (side * s), j.HP, j.HF)) return false;

            // snap into overlap, and into the body the same way Drop pulls inward
            float half = Mathf.Acos(Mathf.Clamp(fold, -1, 1)) / 2;
            // The pull applies only while the half fold angle stays under 40 degrees, i.e. normals
            // under 80 degrees apart. At 30 degrees it is about 0.577 x depth.
            float pull = half < 40 * Mathf.Deg2Rad ? (S.SurfaceOffset + S.Thickness - Math.Max(S.BevelDepth, 0)) * Mathf.Tan(half) : 0;
            h += gap < 0 ? pull : -pull; // >0 snaps THIS tile in; on a tent its crossing sits above the face
            return true;
        }

        private bool FaceAt(Tile t, Vector2 q, Vector3 fp, Vector3 f)
        {
            // t's plane sits tilt-times right of where q is SEEN, so aim q up the plane to where the ray
            // meets it; without this a steep crossing measures the wrong face
            Vector3 p = t.C + t.U * q.x + t.V * q.y;
            float visible = Vector3.Dot(t.N, f);
            if (visible < 0.2f) return false;
            // Moves p along N onto the face plane through fp. The visible >= 0.2 test keeps this
            // division bounded.
            p += t.N * (Vector3.Dot(fp - p, f) / visible);
            // The ray starts 0.01 above the plane and is 0.02 long, so only a face within 0.01 of
            // it can count.
            return surface.Raycast(p + f * 0.01f, -f, 0.02f,
                0.17f, out SurfaceHit h, false) && Vector3.Dot(h.FaceN, f) >= cosPlanar;
        }

        /// <summary>
        /// Summed around a closed loop this is twice the polygon's area vector; only its direction
        /// is used.
        /// </summary>
        private static Vector3 Newell(Vector3 a, Vector3 b) => new Vector3(
            (a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));

        /// <summary>Clip in tile space, tagging every surviving edge with the half-plane that made it
        /// (the starting frame is tagged TagBorder).</summary>
        private Vector2[] ClipCell(List<Half> halves, int which, out int[] tags, Func<Half, float> dist = null)
        {
            var poly = new List<Vector2>(10);
            var next = new List<Vector2>(10);
            var tag = new List<int>(10);
            var nextTag = new List<int>(10);
            // Start square of +-2.5 s, tagged TagBorder; such an edge that survives means no half-plane
            // reached that side.
            float big = 2.5f * s;
            poly.Add(new Vector2(-big, -big)); poly.Add(new Vector2(big, -big)); poly.Add(new Vector2(big, big)); poly.Add(new Vector2(-big, big));
            tag.Add(TagBorder); tag.Add(TagBorder); tag.Add(TagBorder); tag.Add(TagBorder);
            foreach (Half h in halves)
            {
                // which 0 uses HTile, 1 uses HMid; any other value needs dist to be non-null.
                float lim = which == 1 ? h.HMid : which == 0 ? h.HTile : dist(h);
                next.Clear(); nextTag.Clear();
                for (int i = poly.Count, j = 0; j < i; j++)
                {
                    Vector2 a = poly[j], b = poly[(j + 1) % i];
                    float da = Vector2.Dot(a, h.N) - lim, db = Vector2.Dot(b, h.N) - lim;
                    // Points exactly on the line count as kept. An edge leaving the half-plane
                    // keeps its own tag up to the crossing, and the new edge along the cut line
                    // takes h.Tag; an edge entering keeps tag[j] because it continues original
                    // edge j.
                    if (da <= 0) { next.Add(a); nextTag.Add(tag[j]); if (db > 0) { next.Add(Vector2.Lerp(a, b, da / (da - db))); nextTag.Add(h.Tag); } }
                    else if (db <= 0) { next.Add(Vector2.Lerp(a, b, da / (da - db))); nextTag.Add(tag[j]); }
                }
                (poly, next) = (next, poly);
                (tag, nextTag) = (nextTag, tag);
                if (poly.Count < 3) break;
            }
            tags = tag.ToArray();
            // Null when fewer than 3 points remain; tags still holds whatever the last pass left.
            return poly.Count >= 3 ? poly.ToArray() : null;
        }

        /// <summary>Seams are where neighbouring squares' full geometry is cut seen from the dome tops
        /// (directions differ per neighbour), turning the plateau into polygon tiles. Uncovered
        /// tiles keep the nominal pattern domain.</summary>
        private void Cell(Tile t)
        {
            float half = S.Gap / 2;
            t.Halves = new List<Half>(8);
            t.EdgeOwners = new List<Tile>[pat.Edges.Length];
            t.Crease = new bool[pat.Edges.Length];
            for (int k = 0; k < pat.Edges.Length; k++)
            {
                TilePattern.Edge e = pat.Edges[k];
                Vector3 d = t.U * e.Normal.x + t.V * e.Normal.y;
                float sel = float.MaxValue;
                List<Tile> owners = null;
                bool emptyNeighbour = false;
                foreach (int sym in e.Owners)
                    if (tileAt.TryGetValue(SiteKey(t.A + pat.StepA[sym], t.B + pat.StepB[sym], t.Region), out Tile o))
                        if (empty != null && empty.Contains(o)) emptyNeighbour = true; // an empty neighbour widens the nominal domain
                        else
                        {
                            float d2 = SeamGrow * pat.StepVec[sym].magnitude; // the other piece near enough that the two faces mean to meet
                            Vector3 off = o.C - t.C;
                            // A neighbour farther than SeamGrow steps contributes nothing to this
                            // edge.
                            if (off.sqrMagnitude >= d2 * d2) continue;
                            sel = Math.Min(sel, Meet(t, Top(o) - Top(t), d));
                            (owners ?? (owners = new List<Tile>(2))).Add(o);
                        }
                t.EdgeOwners[k] = owners;
                float nominal = e.H;
                if (owners != null)
                {
                    Vector2 n = e.Normal;
                    bool crease = false;
                    if (owners.Count == 1 && e.Owners.Length == 1) // a single neighbour across a single-owner edge
                    {
                        Vector3 to = owners[0].C - t.C;
                        var toward = new Vector2(Vector3.Dot(to, t.U), Vector3.Dot(to, t.V));
                        // the neighbour IS this boundary's tile, just rotated: aim the edge straight at it
                        if (toward.sqrMagnitude > 1e-8f && Vector2.Dot(toward.normalized, n) > 0.7f)
                        {
                            n = toward.normalized;
                            sel = Meet(t, Top(owners[0]) - Top(t), t.U * n.x + t.V * n.y);
                            if (CreaseCut(t, owners[0], toward, out Vector2 cn, out float ch)) { n = cn; sel = ch; crease = true; }
                        }
                    }
                    // Creases may pull in to 0.05 x nominal and out to 2 x; ordinary seams stay
                    // within 0.35 to EmptyGrow x nominal.
                    float lim = crease ? Mathf.Clamp(sel, 0.05f * nominal, 2 * nominal) : Mathf.Clamp(sel, 0.35f * nominal, EmptyGrow * nominal);
                    t.Crease[k] = crease;
                    // HTile leaves half the gap on this side; HMid is the shared meeting line used
                    // for MidArea.
                    t.Halves.Add(new Half { N = n, HTile = lim - half, HMid = lim, Raw = Math.Max(sel, lim - half), Tag = k });
                }
                else
                {
                    // no neighbour on this edge: the nominal domain, grown when the neighbour is empty
                    if (emptyNeighbour) nominal *= EmptyGrow;
                    t.Halves.Add(new Half { N = e.Normal, HTile = nominal - half, HMid = nominal, Raw = nominal - half, Tag = TagBorder });
                }
            }
            // Halves from here on are extras; the loop below only revisits the first own, the
            // pattern edges.
            int own = t.Halves.Count;
            foreach (Tile o in Near(t.C, SeamReach * s))
            {
                int da = o.A - t.A, db = o.B - t.B;
                if (o == t || (empty != null && empty.Contains(o))) continue;
                if (Vector3.Dot(o.N, t.N) <= 0.3f) continue; // a tile on the opposite face never rolls over this one
                if (Split(t.Body, o.Body)) continue; // separate bodies' seams stay flat, like region boundaries
                // Same-region pattern steps and the surrounding 3x3 block are already handled by
                // the pattern edges.
                if (o.Region == t.Region && (pat.StepIndex(da, db) >= 0 || (Math.Abs(da) <= 1 && Math.Abs(db) <= 1))) continue;
                Vector3 dv = Top(o) - Top(t);
                var dir = new Vector2(Vector3.Dot(dv, t.U), Vector3.Dot(dv, t.V));
                float len = dir.magnitude;
                if (len < 1e-4f) continue;
                dir /= len;
                bool covered = false; // an open pattern edge facing this site is grown toward it
                for (int k = 0; k < own; k++)
                {
                    Half h = t.Halves[k];
                    // Only open edges (TagBorder) facing the site within about 32 degrees are
                    // regrown, to SeamGrow x H whether or not they were grown for an empty
                    // neighbour.
                    if (h.Tag != TagBorder || Vector2.Dot(h.N, dir) < 0.85f) continue;
                    covered = true;
                    float grow = SeamGrow * pat.Edges[k].H;
                    h.HTile = grow - half; h.HMid = grow; h.Raw = h.HTile;
                    t.Halves[k] = h;
                }
                // 1.5625 is 1.25 squared: with no facing open edge, only sites within 1.25 s cut
                // this tile.
                if (!covered && (o.C - t.C).sqrMagnitude > 1.5625f * s * s) continue; // a far site, not this seam's crossing
                float lim = Meet(t, dv, t.U * dir.x + t.V * dir.y);
                // A minimum 0.0003 gap is kept even when S.Gap is zero.
                t.Halves.Add(new Half { N = dir, HTile = lim - Math.Max(half, 0.0003f), HMid = lim, Raw = lim, Tag = TagForeign, Other = o });
            }
            if (S.StraightBorder && S.Unrolled && !t.Strip)
            {
                // the rectangular footprint IS this surface's own border, so a square can be cut to it
                Vector2 q = pat.Position(t.A, t.B);
                // The footprint is centred on the pattern origin, so half the width minus q.x is
                // the distance to the right border.
                t.Halves.Add(new Half { N = new Vector2(1, 0), HTile = footW / 2 - q.x, HMid = footW / 2 - q.x, Raw = footW / 2 - q.x, Tag = TagFootprint });
                t.Halves.Add(new Half { N = new Vector2(-1, 0), HTile = footW / 2 + q.x, HMid = footW / 2 + q.x, Raw = footW / 2 + q.x, Tag = TagFootprint });
                t.Halves.Add(new Half { N = new Vector2(0, 1), HTile = footH / 2 - q.y, HMid = footH / 2 - q.y, Raw = footH / 2 - q.y, Tag = TagFootprint });
                t.Halves.Add(new Half { N = new Vector2(0, -1), HTile = footH / 2 + q.y, HMid = footH / 2 + q.y, Raw = footH / 2 + q.y, Tag = TagFootprint });
            }
            else if (S.StraightBorder)
            {
                // decal footprint: one half-plane per side of the width x height rectangle
                float descent = S.SurfaceOffset + S.Thickness;
                for (int bx = 0; bx < 4; bx++)
                {
                    // bx 0..3 gives +U, -U, +V, -V.
                    Vector3 bn = bx < 2 ? decalU : decalV;
                    if ((bx & 1) == 1) bn = -bn;
                    float span = (bx < 2 ? S.Width : S.Height) / 2;
                    var nn = new Vector2(Vector3.Dot(t.U, bn), Vector3.Dot(t.V, bn));
                    float mag = nn.magnitude;
                    if (mag < 0.05f) continue; // perpendicular to the footprint plane
                    // Distance to the border along bn, reduced by how far the descent leans toward
                    // it, then rescaled from bn units to tile-plane units.
                    float lim = (span - Vector3.Dot(t.C - origin, bn) - descent * Vector3.Dot(t.N, bn)) / mag;
                    t.Halves.Add(new Half { N = nn / mag, HTile = lim, HMid = lim, Raw = lim, Tag = TagFootprint });
                }
            }
            bool removed = false;
            if (HasClip)
            {
                var cut = new Vector4();
                float nearPt = float.MaxValue;
                CoverRegion near = null;
                // nearest cut wins outright
                if (S.ClipPlanes != null)
                    foreach (Vector4 pl in S.ClipPlanes)
                    {
                        float v = pl.x * t.C.x + pl.y * t.C.y + pl.z * t.C.z + pl.w;
                        if (v < nearPt) { nearPt = v; cut = pl; }
                    }
                if (S.Regions != null)
                    foreach (CoverRegion r in S.Regions)
                    {
                        float v = RegionDistFast(r, t.C, out Vector4 rc);
                        if (v < nearPt) { nearPt = v; cut = rc; near = r; }
                    }
                // A region within s of the centre is cut by its own segments; nearPt >= 0 means
                // the centre is outside it.
                if (near != null && nearPt < s) removed |= RegionHalves(t, near, nearPt >= 0);
                else if (cut == default) removed |= nearPt > 0;
                else removed |= PlaneHalf(t, cut);
            }
            if (cuts != null) foreach (Vector4 pl in cuts) removed |= PlaneHalf(t, pl);
            OccupiedHalves(t);
            removed |= KeepOutHalves(t);
            // A removed tile gets no polygon but still has its MidArea computed.
            t.O = removed ? null : ClipCell(t.Halves, 0, out t.Tags);
            Vector2[] mid = ClipCell(t.Halves, 1, out _);
            t.MidArea = mid != null ? Math.Abs(Shoelace(mid)) : 0;
            // a cell cut by a border, clip plane or keep-out may keep a smaller piece
            bool split = t.Tags != null && Array.IndexOf(t.Tags, TagFootprint) >= 0;
            // A piece cut by a border (TagFootprint) survives down to 0.6% of a cell, others only down
            // to 2%.
            if (t.O == null || Math.Abs(Shoelace(t.O)) < (split ? 0.006f : 0.02f) * pat.CellArea) t.State = State.Empty;
        }

        private bool PlaneHalf(Tile t, Vector4 pl)
        {
            var n = new Vector3(pl.x, pl.y, pl.z);
            var d = new Vector2(Vector3.Dot(t.U, n), Vector3.Dot(t.V, n));
            float mag = d.magnitude;
            // shift the plane by the tile's depth depending on how the tile leans toward it
            float dot = Vector3.Dot(t.N, n);
            // Depth is SurfaceOffset + Thickness. A tile leaning away (dot < 0) moves the plane by
            // depth x dot, and one leaning in past 0.5 by depth x (dot - 0.5); at dot = 1 that is
            // half the depth.
            float push = dot < 0 ? (S.SurfaceOffset + S.Thickness) * dot : dot > 0.5f ? (S.SurfaceOffset + S.Thickness) * (dot - 0.5f) : 0f;
            float sIn = Vector3.Dot(n, t.C) + pl.w + push;
            // With the plane nearly parallel to the tile there is no in-plane direction to cut
            // along, so the centre's side alone decides: positive means removed.
            if (mag < 0.05f) return sIn > 0;
            // Kept points satisfy dot(d, p) <= -sIn, so dividing by |d| gives the line's distance
            // in tile units along the unit normal d / mag.
            float pos = -sIn / mag;
            // Beyond 2.5 s the line lies outside ClipCell's starting square and could not cut
            // anything.
            if (pos < 2.5f * s) t.Halves.Add(new Half { N = d / mag, HTile = pos, HMid = pos, Raw = pos, Tag = TagFootprint });
            return false;
        }

        /// <summary>
        /// Cuts the tile by the region boundary's own segments near it, nearest first; a segment nearly
        /// parallel to one already used is skipped. Then every domain plane of the region that passes
        /// close to the tile cuts it too.
        /// </summary>
        private bool RegionHalves(Tile t, CoverRegion r, bool outside)
        {
            bool removed = false;
            // Each cut's tile must reach the boundary there, to the depth it stands on.
            float reach = 1.15f * s + S.Thickness; // each cut's tile must cover the boundary there, to the depth it stands on
            Vector3 rel = t.C - r.O;
            var c = new Vector2(Vector3.Dot(rel, r.A), Vector3.Dot(rel, r.B));
            var segs = new List<(float, Vector2, Vector4)>();
            RegionGrid g = GridOf(r);
            // Centres off the grid use the nearest edge cell.
            int gx = Mathf.Clamp(Mathf.FloorToInt((c.x - g.X0) / g.Cell), 0, g.W - 1), gy = Mathf.Clamp(Mathf.FloorToInt((c.y - g.Y0) / g.Cell), 0, g.H - 1);
            foreach ((Vector2, Vector2) ab in g.Edges[gy * g.W + gx])
            {
                Vector2 a = ab.Item1, d = ab.Item2 - a;
                if (d.sqrMagnitude < 1e-12f) continue;
                float k = Mathf.Clamp01(Vector2.Dot(c - a, d) / d.sqrMagnitude); // nearest POINT of the segment, not its line
                Vector2 p = a + d * k;
                float far = (p - c).sqrMagnitude;
                if (far > reach * reach) continue;
                // A negative cross product puts the centre on the inner side of this segment's
                // winding.
                bool inside = d.x * (c.y - a.y) - d.y * (c.x - a.x) < 0;
                if (inside && !outside) continue;
                Vector3 outN = (r.A * d.y - r.B * d.x).normalized;
                Vector3 cutP = r.O + r.A * a.x + r.B * a.y;
                if (!inside)
                {
                    // the nearest point nudged outward and moved onto the tile's plane
                    Vector3 through = r.O + r.A * p.x + r.B * p.y + outN * 0.01f;
                    through += t.N * Vector3.Dot(t.C - through, t.N);
                    if (KeptElsewhere(through, r)) continue; // its keep plane keeps this side
                }
                segs.Add((far, new Vector2(d.y, -d.x).normalized, new Vector4(outN.x, outN.y, outN.z, -Vector3.Dot(outN, cutP))));
            }
            segs.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            var used = new List<Vector2>();
            foreach (var (_, dir, plane) in segs)
            {
                // Segments within about 10 degrees of one already used are skipped.
                if (used.Exists(u => Vector2.Dot(u, dir) > 0.985f)) continue;
                used.Add(dir);
                removed |= PlaneHalf(t, plane);
            }
            if (r.Domain != null)
                foreach (Vector4 plane in r.Domain) // EVERY plane its boundary owns, not the selected segment's
                {
                    var pn = new Vector3(plane.x, plane.y, plane.z);
                    float eval = Vector3.Dot(pn, t.C) + plane.w;
                    // Only planes the centre sits inside of, by no more than reach, are used.
                    if (eval > 0 || eval < -reach) continue;
                    Vector3 through = t.C - pn * (eval - 0.01f);
                    if (KeptElsewhere(through, r)) continue; // a plane whose kept side belongs to ANOTHER region is redundant
                    removed |= PlaneHalf(t, plane);
                }
            return removed;
        }

        /// <summary>Is p kept by a clip plane or by any region other than except?</summary>
        private bool KeptElsewhere(Vector3 p, CoverRegion except)
        {
            if (S.ClipPlanes != null) foreach (Vector4 pl in S.ClipPlanes) if (pl.x * p.x + pl.y * p.y + pl.z * p.z + pl.w <= 0) return true;
            foreach (CoverRegion r in S.Regions) if (r != except && RegionDistFast(r, p, out _) < 0) return true;
            return false;
        }

        /// <summary>Trims the tile against every keep-out module. KeepOut packs 4 entries per module: the centre,
        /// then three axes whose lengths are the radii. A module with three equal radii is a sphere; otherwise the
        /// axis plane the tile lies furthest beyond is used. Returns true when the tile's centre is inside a module.</summary>
        private bool KeepOutHalves(Tile t)
        {
            if (S.KeepOut == null) return false;
            bool removed = false;
            // A trailing group of fewer than 4 entries is ignored.
            for (int q = 0; q + 3 < S.KeepOut.Length; q += 4)
            {
                Vector3 centre = S.KeepOut[q];
                Vector3 d = t.C - centre;
                float r = S.KeepOut[q + 1].magnitude;
                float rb = S.KeepOut[q + 2].magnitude, rs = S.KeepOut[q + 3].magnitude;
                // Radii within 1% of each other count as a sphere.
                if (r > 1e-6f && Math.Abs(rb - r) < 0.01f * r && Math.Abs(rs - r) < 0.01f * r) // sphere
                {
                    float len = d.magnitude;
                    if (len <= r) return true; // the tile's own centre is inside: no half-plane can trim it to kept space
                    if (len <= r + 0.8f * s + S.Thickness)
                    {
                        Vector3 n = d / len; // the supporting half-plane facing the tile centre
                        // The plane is positive inside the sphere, so that side is removed.
                        removed |= PlaneHalf(t, new Vector4(-n.x, -n.y, -n.z, Vector3.Dot(n, centre) + r));
                    }
                    continue;
                }
                // general oriented box of radius planes
                float front = float.MinValue, over = 0;
                Vector4 fp = default;
                for (int a = 1; a <= 3; a++)
                {
                    Vector3 axis = S.KeepOut[q + a];
                    float ra = axis.magnitude;
                    if (ra < 1e-6f) continue;
                    Vector3 na = axis / ra;
                    float sd = Vector3.Dot(d, na);
                    // over sums squared excesses, so its root is the distance from the centre to
                    // the box.
                    float u = Math.Abs(sd) - ra; // signed distance beyond this radius plane
                    if (u > 0) over += u * u;
                    if (u <= front) continue;
                    front = u;
                    if (sd < 0) na = -na;
                    fp = new Vector4(-na.x, -na.y, -na.z, Vector3.Dot(na, centre) + ra);
                }
                if (front == float.MinValue || over > Sq(0.8f * s + S.Thickness)) continue;
                // Not beyond any radius plane means the centre is inside the box.
                if (front <= 0) return true;
                removed |= PlaneHalf(t, fp);
            }
            return removed;
        }

        /// <summary>Is p inside any keep-out module's box of radius planes?</summary>
        private bool InKeepOut(Vector3 p)
        {
            if (S.KeepOut == null) return false;
            for (int q = 0; q + 3 < S.KeepOut.Length; q += 4)
            {
                bool inside = true;
                for (int a = 1; a <= 3 && inside; a++)
                {
                    Vector3 axis = S.KeepOut[q + a];
                    // Comparing with |axis|^2 is the same as comparing the unit-axis projection
                    // with the radius. A zero axis always passes.
                    inside = Math.Abs(Vector3.Dot(p - S.KeepOut[q], axis)) <= axis.sqrMagnitude;
                }
                if (inside) return true;
            }
            return false;
        }

        private static float Sq(float x) => x * x;

        /// <summary>Occupied points within r of p that lie within half a square of p along n.</summary>
        private IEnumerable<Vector3> OccupiedNear(Vector3 p, Vector3 n, float r)
        {
            if (occupied.Count == 0) yield break;
            HashCell(p, out int cx, out int cy, out int cz);
            // Only the 27 hash cells around p are searched.
            for (int x = cx - 1; x <= cx + 1; x++)
                for (int y = cy - 1; y <= cy + 1; y++)
                    for (int z = cz - 1; z <= cz + 1; z++)
                        if (occupied.TryGetValue(HashKey(x, y, z), out var b))
                            foreach (Vector3 c in b)
                                if ((c - p).sqrMagnitude < r * r && Math.Abs(Vector3.Dot(c - p, n)) < 0.5f * s) yield return c;
        }
        private bool Taken(Vector3 p, Vector3 n) { foreach (var _ in OccupiedNear(p, n, 0.4f * s)) return true; return false; }

        /// <summary>Trims the tile away from occupied points nearby: the cut faces the weighted mean direction
        /// of those points and sits a gap short of the nearest one along it.</summary>
        private void OccupiedHalves(Tile t)
        {
            var bis = Vector2.zero;
            var offs = new List<Vector2>();
            foreach (Vector3 c in OccupiedNear(t.C, t.N, s))
            {
                var o = new Vector2(Vector3.Dot(c - t.C, t.U), Vector3.Dot(c - t.C, t.V));
                offs.Add(o);
                // Weight is 1 / distance, floored at 0.1 s.
                bis += o.normalized / Math.Max(o.magnitude, 0.1f * s); // nearer points weigh more
            }
            // Points on opposite sides can cancel; then no cut is made.
            if (offs.Count == 0 || bis.sqrMagnitude < 1e-12f) return;
            bis.Normalize();
            float lim = float.MaxValue;
            foreach (var o in offs) lim = Math.Min(lim, Vector2.Dot(o, bis));
            // A point lying behind the mean direction can make lim negative.
            lim -= S.Gap;
            t.Halves.Add(new Half { N = bis, HTile = lim, HMid = lim, Raw = lim, Tag = TagFootprint });
        }
    }
}
