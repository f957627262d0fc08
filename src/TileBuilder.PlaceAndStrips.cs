using System;
using System.Collections.Generic;
using UnityEngine;

namespace AblatorDecals
{
    public partial class TileBuilder
    {
        private void PlaceOnce(Tile t)
        {
            int n = t.O.Length;
            var hull = new Vector2[3 * n];
            var hp = new Vector3[3 * n];
            var hf = new Vector3[3 * n];
            bool[] landed = new bool[3 * n];

            // Three samples per outline edge, each dropped onto the surface.
            bool atRest = true;
            for (int i = 0; i < 3 * n; i++)
            {
                // Sample i lies on edge i / 3 at 0, 1/3 or 2/3 of the way along. With n = 4 there
                // are 12 samples, and sample 7 sits a third along edge 2.
                hull[i] = Vector2.Lerp(t.O[i / 3], t.O[((i / 3) + 1) % n], (i % 3) / 3f);
                landed[i] = Drop(t, hull[i], out SurfaceHit h, GapMode(t, t.Tags[i / 3]));
                hp[i] = h.P; hf[i] = h.FaceN;
                atRest &= landed[i];
            }
            // This is the area of the outline before clipping replaces t.O; the clipped area is
            // scaled by it below.
            float whole = Math.Abs(Shoelace(t.O));

            if (atRest)
            {
                // The common case: the cell lies flat, the mesh is its footprint.
                t.Seg2 = new Vector2[n][]; t.SegHull = new Vector3[n][];
                for (int i = 0; i < n; i++)
                {
                    t.Seg2[i] = new[] { hull[3 * i], hull[3 * i + 1], hull[3 * i + 2] };
                    t.SegHull[i] = new[] { hp[3 * i], hp[3 * i + 1], hp[3 * i + 2] };
                }
                t.Area = t.MidArea;
            }
            else
            {
                // Keep the samples that landed, with the tag of their edge.
                // Where landing changes along the outline, bisect for the last
                // point that lands; the cut leaving a landed run is tagged TagCut.
                var pts = new List<Vector2>(24);
                var outwall = new List<Vector3>(24);
                var tags = new List<int>(24);
                var fs = new List<Vector3>(24);
                {
                    int c = 3 * n;
                    for (int i = 0; i < c; i++)
                    {
                        int j = (i + 1) % c, e = t.Tags[i / 3];
                        if (landed[i])
                        {
                            pts.Add(hull[i]);
                            outwall.Add(hp[i]);
                            tags.Add(e);
                            fs.Add(hf[i]);
                        }
                        if (landed[i] != landed[j])
                        {
                            // a0 is always the sample that landed and missed the one that did not,
                            // so lo stays on the landed side. Ten halvings leave the cut within
                            // 1/1024 of the sample spacing.
                            Vector2 a0 = landed[i] ? hull[i] : hull[j], missed = landed[i] ? hull[j] : hull[i];
                            // These start from the landed sample's hit, so if no midpoint lands,
                            // the cut at lo = 0 still has a surface point and a face.
                            Vector3 hos = landed[i] ? hp[i] : hp[j];
                            Vector3 hfs = landed[i] ? hf[i] : hf[j];
                            float lo = 0, hi = 1;
                            int mode = GapMode(t, t.Tags[i / 3]);
                            for (int k = 0; k < 10; k++)
                            {
                                float mid = (lo + hi) * 0.5f;
                                if (Drop(t, Vector2.Lerp(a0, missed, mid), out SurfaceHit g, mode))
                                {
                                    lo = mid;
                                    hos = g.P;
                                    hfs = g.FaceN;
                                }
                                else
                                {
                                    hi = mid;
                                }
                            }
                            pts.Add(Vector2.Lerp(a0, missed, lo));
                            outwall.Add(hos);
                            fs.Add(hfs);
                            // The cut leaving a landed run starts the edge across the gap. The cut
                            // entering a run starts an edge along the same outline edge as the
                            // sample before it, so it keeps that edge's tag.
                            tags.Add(landed[i] ? TagCut : e);
                        }
                    }
                }
                Simplify(pts, outwall, tags, fs);
                // A piece smaller than MinPiece of a cell counts as nothing, which sends it to the
                // radial cut.
                if (pts.Count >= 3 && Math.Abs(Shoelace(pts.ToArray())) < MinPiece * pat.CellArea)
                    pts.Clear();

                if (pts.Count < 3)
                {
                    // Too little of the cell landed: cut the piece radially
                    // around a point of it that does land.
                    if (!Radial(t, pts, outwall, tags))
                    { t.State = State.Empty; return; }
                    // Radial gives no face normals, so each point takes the cell's normal to keep
                    // hf at one entry per point.
                    fs.Clear();
                    for (int i = 0; i < outwall.Count; i++) fs.Add(t.N);
                }
                // From here hp and hf hold one entry per outline point, matching t.O.
                hf = fs.ToArray();

                t.O = pts.ToArray(); t.Tags = tags.ToArray();
                float got = Math.Abs(Shoelace(t.O));
                if (got < MinPiece * pat.CellArea)
                    { t.State = State.Empty; return; }
                t.Seg2 = new Vector2[t.O.Length][]; t.SegHull = new Vector3[t.O.Length][];
                for (int i = 0; i < t.O.Length; i++)
                {
                    // Each segment has one point here, against three at rest.
                    t.Seg2[i] = new[] { pts[i] };
                    t.SegHull[i] = new[] { outwall[i] };
                }
                hp = outwall.ToArray();
                // The placed area is scaled by the share kept: whole 1.0, got 0.4 and MidArea 0.9
                // give Area 0.36. A zero whole keeps the raw area.
                t.Area = whole > 0 ? got * t.MidArea / whole : got;
                t.State = State.Partial;
            }

            // Hit point and owner: the centroid if it lands, else the mean of
            // the samples.
            Vector2 mid2 = Centroid(t.O);
            if (Drop(t, mid2, out SurfaceHit h2, 0)) { t.Hit = h2.P; t.Owner = h2.Owner; }
            else
            {
                Vector3 c3 = Vector3.zero;
                foreach (Vector3 p in hp) c3 += p;
                t.Hit = c3 / hp.Length;
                if (surface.Closest(t.Hit, s, t.N, 0, out SurfaceHit h3))
                    t.Owner = Obstacle(h3.Owner) && t.Body >= 0 ? t.Body : h3.Owner;
            }

            // Fit points: samples on a crease edge do not steer the plane.
            List<Vector3> fit = new List<Vector3>(hp.Length);
            int m = t.O.Length;
            for (int i = 0; i < hp.Length; i++)
            {
                // At rest, sample i lies on edge i / 3; otherwise point i starts edge i. A vertex
                // sample (i % 3 == 0 at rest, every point otherwise) also touches the previous
                // edge.
                int c = atRest ? i / 3 : i, prev = (c + m - 1) % m;
                bool atJoint = !atRest || i % 3 == 0;
                if (OnCrease(t, t.Tags[c])) continue;            // drawn around it, never under it
                if (atJoint && OnCrease(t, t.Tags[prev])) continue;
                fit.Add(hp[i]);
            }
            // The plane needs at least three points; when creases leave fewer, all samples are
            // used.
            if (fit.Count < 3) fit = new List<Vector3>(hp);

            // Newell normal of the fit points, turned to the cell's side.
            Vector3 nrm = Vector3.zero;
            for (int i = 0; i < fit.Count; i++)
            {
                Vector3 a = fit[i], b = fit[(i + 1) % fit.Count];
                nrm += new Vector3((a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));
            }
            // Points in a line, or all at one spot, give no normal, so the cell's normal stands
            // in.
            Vector3 tileN = nrm.sqrMagnitude > 1e-12f ? nrm.normalized : t.N;
            if (Vector3.Dot(tileN, t.N) < 0) tileN = -tileN;
            // A plane tilted too far from the cell's normal is not trusted.
            if (Vector3.Dot(tileN, t.N) < 0.5f) tileN = t.N;
            t.TileN = tileN;
            // The top sits above the highest sample by the offset and thickness.
            float top = float.MinValue;
            foreach (Vector3 pt in hp) top = Math.Max(top, Vector3.Dot(pt - t.C, tileN));
            t.Htop = top + S.SurfaceOffset + S.Thickness;
            t.Worst = 0;
            // lift equals the highest sample's height above C. Worst becomes the deepest gap below
            // it: a top of 0.03 and a sample at 0.01 give 0.02.
            float lift = t.Htop - S.Thickness - S.SurfaceOffset;
            for (int i = 0; i < hp.Length; i++)
            {
                int c = atRest ? i / 3 : i, prev = (c + m - 1) % m;
                bool atJoint = !atRest || i % 3 == 0;
                int mode = GapMode(t, t.Tags[c]);
                // At a joint the previous edge's gap counts too; a crease on
                // either side keeps none.
                if (atJoint)
                {
                    int mp = GapMode(t, t.Tags[prev]);
                    if (OnCrease(t, t.Tags[prev]) || OnCrease(t, t.Tags[c])) mode = 0;
                    else if (mp != 0) mode = mode == 0 ? mp : Math.Min(mode, mp);
                }
                if (mode == 0) continue;
                // A sample whose face agrees with the tile's plane keeps no
                // gap of the second kind.
                if (mode == 2 && Vector3.Dot(hf[i], tileN) >= cosCrease) continue;
                float d = Vector3.Dot(hp[i] - t.C, tileN);
                if (lift - d > t.Worst) t.Worst = lift - d;
            }
        }

        // Drops points that sit almost on the next one, and points in the
        // middle of a straight run of one tag. A dropped point's cut tag
        // passes to the point before it.
        private static void Simplify(List<Vector2> p2, List<Vector3> p3, List<int> tg, List<Vector3> pf)
        {
            bool changed = true;
            while (changed && p2.Count > 3)
            {
                changed = false;
                for (int i = p2.Count - 1; i >= 0 && p2.Count > 3; i--)
                {
                    // Walking backwards keeps lower indices valid after a removal, and the outline
                    // never drops below three points.
                    int c = p2.Count, next = (i + 1) % c, prev = (i + c - 1) % c;
                    Vector2 a = p2[prev], b = p2[i], d = p2[next];
                    // Points closer than about 0.003 (squared 9e-6) count as one.
                    bool close = (d - b).sqrMagnitude < 9e-6f;
                    bool straight = tg[prev] == tg[i] && (b - a).sqrMagnitude > 1e-10f && (d - b).sqrMagnitude > 1e-10f
                        && Vector2.Dot((b - a).normalized, (d - b).normalized) > 0.99995f;
                    if (!close && !straight) continue;
                    // Point i's tag is the edge from it to the next point. Once it goes, prev's
                    // edge covers that span, so the cut moves there.
                    if (close && tg[i] == TagCut) tg[prev] = TagCut;
                    p2.RemoveAt(i); p3.RemoveAt(i); tg.RemoveAt(i); pf.RemoveAt(i);
                    changed = true;
                }
            }
        }

        // =====================================================================
        // The piece that grazes an edge
        // =====================================================================
        // Rays go out from a point of the cell that lands, one every 15
        // degrees, each to the outline or, where the surface ends first, to
        // the last point that still lands. A ray takes the tag of the edge it
        // leaves through; a ray cut short takes the cut's tag.
        private bool Radial(Tile t, List<Vector2> p2, List<Vector3> p3, List<int> tg)
        {
            p2.Clear(); p3.Clear(); tg.Clear();
            Vector2 c = Centroid(t.O);
            Vector2 mn = t.O[0], mx = t.O[0];
            foreach (Vector2 v in t.O) { mn = Vector2.Min(mn, v); mx = Vector2.Max(mx, v); }
            Vector2 o = c;
            if (!Drop(t, c, out SurfaceHit at, 0))
            {
                bool found = false;
                // Candidates are the centres of a 7 by 7 grid over the box, at (a + 0.5) / 7 of
                // each side. The first one that lies in the outline and lands is used.
                for (int a = 0; a < 7 && !found; a++)
                    for (int b = 0; b < 7 && !found; b++)
                    {
                        Vector2 q = new Vector2(Mathf.Lerp(mn.x, mx.x, (a + 0.5f) / 7), Mathf.Lerp(mn.y, mx.y, (b + 0.5f) / 7));
                        if (!InOutline(t.O, q) || !Drop(t, q, out at, 0)) continue;
                        o = q; found = true;
                    }
                if (!found) return false;
            }

            int[] under = new int[24];
            for (int i = 0; i < 24; i++)
            {
                float a = 2 * Mathf.PI * i / 24;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                float dist = RayExit(t.O, o, d, out int seg);
                Vector2 q = o + d * dist;
                int mode = GapMode(t, t.Tags[seg]);
                if (Drop(t, q, out SurfaceHit h, mode))
                {
                    p2.Add(q); p3.Add(h.P); under[i] = t.Tags[seg];
                    continue;
                }
                // Bisect along the ray for the last point that still lands.
                float lo = 0, hi = 1;
                // o is known to land in mode 0, so its hit is the fallback when no point along the
                // ray lands.
                Drop(t, o, out SurfaceHit flat, 0);
                Vector3 keep = flat.P;
                for (int k = 0; k < 10; k++)
                {
                    float mid = (lo + hi) / 2;
                    if (Drop(t, Vector2.Lerp(o, q, mid), out SurfaceHit g, mode)) { lo = mid; keep = g.P; }
                    else hi = mid;
                }
                p2.Add(Vector2.Lerp(o, q, lo));
                p3.Add(keep);
                under[i] = TagCut;
            }
            // Neighbouring rays that agree keep their tag; elsewhere the edge
            // between them is a cut.
            for (int i = 0; i < 24; i++)
                tg.Add(under[i] == under[(i + 1) % 24] ? under[i] : TagCut);
            return true;
        }

        private static bool InOutline(Vector2[] o, Vector2 q)
        {
            // Inside means on the inner side of every edge, with the side taken from the winding.
            // A point on an edge counts as inside.
            float wind = Shoelace(o) >= 0 ? 1 : -1;
            for (int i = 0; i < o.Length; i++)
            {
                Vector2 a = o[i], b = o[(i + 1) % o.Length];
                if (((b.x - a.x) * (q.y - a.y) - (b.y - a.y) * (q.x - a.x)) * wind < 0) return false;
            }
            return true;
        }

        private static float RayExit(Vector2[] o, Vector2 p, Vector2 dir, out int seg)
        {
            float best = float.MaxValue; seg = 0;
            for (int i = 0; i < o.Length; i++)
            {
                Vector2 a = o[i], e = o[(i + 1) % o.Length] - a;
                float den = dir.x * e.y - dir.y * e.x;
                if (Math.Abs(den) < 1e-12f) continue;
                Vector2 w = a - p;
                // For a unit dir, u is the distance along dir and v the fraction along the edge.
                // The margins on v let a ray through a vertex still hit, and u > 1e-6 skips edges
                // through p itself.
                float u = (w.x * e.y - w.y * e.x) / den;
                float v = (w.x * dir.y - w.y * dir.x) / den;
                if (u > 1e-6f && v >= -1e-4f && v <= 1.0001f && u < best) { best = u; seg = i; }
            }
            // With no edge ahead the exit is 0, so the ray ends at its start.
            return best == float.MaxValue ? 0 : best;
        }

        private static float Shoelace(Vector2[] p)
        {
            // This sums twice the signed area, positive for counter-clockwise order: (0,0), (1,0),
            // (1,1), (0,1) gives 1 after halving.
            float s2 = 0;
            for (int i = 0; i < p.Length; i++)
            {
                Vector2 a = p[i], b = p[(i + 1) % p.Length];
                s2 += a.x * b.y - b.x * a.y;
            }
            return s2 * 0.5f;
        }

        // True when the triangle (a, b, c), with the outline's sign, faces
        // the way of the tile's normal.
        private bool BevelUp(Tile t, Vector3 a, Vector3 b, Vector3 c, float oSign)
        {
            return Vector3.Dot(Vector3.Cross(b - a, c - a), t.TileN) * oSign * vSign > 0;
        }

        private static Vector2 Centroid(Vector2[] p)
        {
            // This is the mean of the vertices, not the area centroid.
            Vector2 sum = Vector2.zero;
            foreach (Vector2 v in p) sum += v;
            return sum / p.Length;
        }

        // =====================================================================
        // Pieces left in a hole
        // =====================================================================
        // A drawn tile whose neighbours along some edge all came up empty is
        // cut and placed again.
        private void Regrow()
        {
            empty = new HashSet<Tile>();
            foreach (Tile t in tiles) if (t.State == State.Empty && !t.Lost) empty.Add(t);
            if (empty.Count == 0) return;

            foreach (Tile t in tiles)
            {
                if (!t.Drawn || t.Strip) continue;
                bool spent = false;
                foreach (List<Tile> o in t.EdgeOwners)
                    if (o != null && o.TrueForAll(empty.Contains)) spent = true;
                if (!spent) continue;
                // The tile is placed again only if its new cell survives.
                t.State = State.Intact; Cell(t);
                if (t.State > State.Empty) Place(t);
            }
        }

        private void Twins()
        {
            // This loops over a copy, since twins are added to tiles inside the loop.
            foreach (Tile sheet in tiles.ToArray())
            {
                if (!sheet.Drawn || sheet.SplitOther < 0 || sheet.Strip || sheet.Shell != null || sheet.O0 == null) continue;
                // A tile split across two bodies gets a twin on the other one,
                // when either body stands apart and the other is no obstacle.
                if (!Separate(sheet.SplitOther) && !Separate(sheet.Body)) continue;
                if (Obstacle(sheet.SplitOther)) continue;
                // The twin shares the sheet's Halves and EdgeOwners lists and starts from O0 and
                // Tags0.
                Tile t = new Tile
                {
                    A = sheet.A, B = sheet.B, Virtual = sheet.Virtual, W = sheet.W,
                    C = sheet.C, N = sheet.N, U = sheet.U, V = sheet.V, F = sheet.F,
                    Edge = sheet.Edge, Halves = sheet.Halves, EdgeOwners = sheet.EdgeOwners,
                    Crease = sheet.Crease, MidArea = sheet.MidArea,
                    O = sheet.O0, Tags = sheet.Tags0,
                    Body = sheet.SplitOther, Region = sheet.Region,
                    HP = sheet.HP, HF = sheet.HF,
                    Lost = sheet.Lost, State = State.Intact
                };
                Place(t);
                if (t.State != State.Empty) { tiles.Add(t); AddToHash(t); }
            }
        }

        // A tile sits on a strip face when a neighbour turns away from it,
        // its own face is not broad, and a turning neighbour on a broad face
        // borders it as a strip.
        private bool OnStripFace(Tile t)
        {
            if (t.State == State.Empty) return false;

            bool turns = false;
            for (int i = 0; i < pat.StepA.Length && !turns; i++)
                turns = tileAt.TryGetValue(SiteKey(t.A + pat.StepA[i], t.B + pat.StepB[i], t.Region), out Tile u)
                    && Vector3.Dot(u.F, t.W.F) < cosCrease;
            if (!turns || !surface.Raycast(t.W.P + t.W.N * 0.02f, -t.W.N, 0.04f, 0.17f, out SurfaceHit at, false) || BroadFace(at.P, at.FaceN)) return false;
            for (int i = 0; i < pat.StepA.Length; i++)
                if (tileAt.TryGetValue(SiteKey(t.A + pat.StepA[i], t.B + pat.StepB[i], t.Region), out Tile u)
                    && Vector3.Dot(u.F, at.FaceN) < cosCrease && BroadFace(u.W.P, u.F) && StripFace(at, u.F)) return true;
            return false;
        }

        // Cache key: a 5cm grid cell of the hit point and its triangle.
        private static long FaceKey(SurfaceHit h)
        {
            // On the 5cm grid, x = 0.12 falls in cell 2. Hits in the same cell and triangle share
            // one cached answer.
            return HashKey(Mathf.FloorToInt(h.P.x / 0.05f), Mathf.FloorToInt(h.P.y / 0.05f), Mathf.FloorToInt(h.P.z / 0.05f)) * 31L + h.Triangle;
        }

        // Flat under a footprint, across most of a cell both ways.
        private bool BroadFace(Vector3 p, Vector3 f)
        {
            if (!surface.Raycast(p + f * 0.02f, -f, 0.04f, 0.17f, out SurfaceHit at, false)) return false;
            long k = FaceKey(at);
            if (broadFace.TryGetValue(k, out bool done)) return done;
            // Both tangent axes, each way.
            Vector3 tx = Tangent(Mathf.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, at.FaceN);
            Vector3 ty = Vector3.Cross(at.FaceN, tx);
            float need = 0.9f * s;
            // Each axis needs 0.9 s in total across both directions, less 1mm of slack.
            bool ok = Extent(at.P, at.FaceN, tx, need) + Extent(at.P, at.FaceN, -tx, need) >= 0.9f * s - 0.001f
                      && Extent(at.P, at.FaceN, ty, need) + Extent(at.P, at.FaceN, -ty, need) >= 0.9f * s - 0.001f;
            return broadFace[k] = ok;
        }

        // A narrow face between two bounded sides, long along the crease it
        // shares with the other face.
        private bool StripFace(SurfaceHit h, Vector3 other)
        {
            long k = FaceKey(h);
            if (stripFace.TryGetValue(k, out bool already)) return already;
            bool ok = false;
            Vector3 t = Vector3.Cross(h.FaceN, other);
            if (t.sqrMagnitude > 1e-6f && InWrap(h))
            {
                t.Normalize();
                Vector3 bt = Vector3.Cross(t, h.FaceN);
                float a = Extent(h.P, h.FaceN, bt, s);
                float b = Extent(h.P, h.FaceN, -bt, s);
                float w = a + b;
                // The face must be at least MinStrip but under 0.9 s across, run at least 1.9 s
                // along the crease, and end within JointReach past each side.
                ok = w >= MinStrip && w < 0.9f * s
                    && Extent(h.P, h.FaceN, t, s) + Extent(h.P, h.FaceN, -t, s) >= 1.9f * s
                    && Bounded(h.P + bt * (a + JointReach), h.FaceN)
                    && Bounded(h.P - bt * (b + JointReach), h.FaceN);
            }
            return stripFace[k] = ok;
        }

        // Past this point the face does not go on: no surface is found, or
        // the one found turns away.
        private bool Bounded(Vector3 q, Vector3 f)
        {
            float extra = MinStrip;
            return !surface.Raycast(q + f * extra, -f, 2 * extra, 0.17f, out SurfaceHit h, false)
                || Vector3.Dot(h.FaceN, f) < cosBound;
        }

        // How far the face stays flat along a direction, up to a limit.
        private float Extent(Vector3 p, Vector3 f, Vector3 dir, float max)
        {
            // The step is JointReach, which must be positive or the loop never ends. Six halvings
            // then fix the edge to 1/64 of a step.
            float acc = 0, step = JointReach;
            while (acc < max)
            {
                float next = Math.Min(acc + step, max);
                if (!Flat(p + dir * next, f)) break;
                acc = next;
            }
            if (acc >= max) return max;
            float lo = acc, hi = Math.Min(acc + step, max);
            for (int i = 0; i < 6; i++)
            {
                float mid = (lo + hi) / 2;
                if (Flat(p + dir * mid, f)) lo = mid; else hi = mid;
            }
            return lo;
        }

        private bool Flat(Vector3 q, Vector3 f)
        {
            float extra = 0.02f;
            // A hit counts within 2cm either side along f, facing within cosPlanar and lying
            // within 2mm of the plane.
            return surface.Raycast(q + f * extra, -f, 2 * extra, 0.17f, out SurfaceHit h, false)
                && Vector3.Dot(h.FaceN, f) >= cosPlanar
                && Math.Abs(Vector3.Dot(h.P - q, f)) < 0.002f;
        }

        // =====================================================================
        // Strips
        // =====================================================================
        // A drawn tile's cut edges, run together where they go on straight,
        // get a strip laid on the face beyond them. New strips are passed
        // through again, up to four passes.

        private void Strips()
        {
            var parents = new List<Tile>(tiles);
            var made = new List<Tile>();
            for (int pass = 0; pass < 4 && parents.Count > 0; pass++)
            {
                var next = new List<Tile>();
                foreach (Tile t in parents)
                {
                    if (!t.Drawn || t.State != State.Partial) continue;
                    int n = t.O.Length;
                    // Edge i continues a run when it and the edge before it are both cuts and turn
                    // by under 30 degrees (cos 0.866).
                    bool Joins(int i) => t.Tags[i] == TagCut && t.Tags[(i + n - 1) % n] == TagCut
                        && Vector2.Dot((t.O[(i + 1) % n] - t.O[i]).normalized, (t.O[i] - t.O[(i + n - 1) % n]).normalized) > 0.866f;
                    for (int i = 0; i < n; i++)
                    {
                        // A run starts only at a cut edge that does not continue one; if every
                        // edge joins, no run starts.
                        if (t.Tags[i] != TagCut || Joins(i)) continue;
                        int j = i + 1;
                        while (j - i < n && Joins(j % n)) j++;
                        Tile strip = MakeStrip(t, t.SegHull[i][0], t.SegHull[j % n][0]);
                        if (strip == null) continue;
                        strip.Parent = t; strip.K0 = i; strip.K1 = j;
                        next.Add(strip);
                        t.StripCut = t.StripCut ?? new bool[n];
                        // This marks edges i to j - 1 as covered by this strip.
                        for (int k = i; k < j; k++) t.StripCut[k % n] = true;
                    }
                }
                JoinStrips(next);
                tiles.AddRange(next);
                made.AddRange(next);
                // Strips from one pass become the next pass's parents, for up to four passes.
                parents = next;
            }
            // Strips meet their parents at the crease once all passes are done.
            foreach (Tile strip in made) MeetAtCrease(strip);
        }

        // Where parent and strip meet at a shallow crease, both outlines pull
        // back from it so their lifted tops meet instead of crossing.
        private void MeetAtCrease(Tile strip)
        {
            Tile p = strip.Parent;
            // ang is half the angle between the planes. With offset plus thickness 0.01 and planes
            // 60 degrees apart, r = 0.01 * tan 30° - Gap / 2, about 0.0058 - Gap / 2.
            float ang = Mathf.Acos(Mathf.Clamp(Vector3.Dot(p.TileN, strip.TileN), -1, 1)) / 2;
            float r = (S.SurfaceOffset + S.Thickness) * Mathf.Tan(ang) - S.Gap / 2;
            // Nothing moves when r is not positive or the planes are more than 80 degrees apart.
            if (r <= 0 || ang > 40 * Mathf.Deg2Rad) return;

            int n = p.O.Length;
            Vector2 a = p.O[strip.K0 % n], b = p.O[strip.K1 % n];
            Vector2 c = (b - a).normalized;
            Vector2 o = new Vector2(c.y, -c.x);
            // o points away from the parent's centroid, so vertices K0 to K1, ends included, move
            // outward by r.
            if (Vector2.Dot(o, (a + b) * 0.5f - Centroid(p.O)) < 0) o = -o;
            for (int i = strip.K0; i <= strip.K1; i++) p.O[i % n] += o * r;
            Resample(p);

            for (int i = 0; i < strip.O.Length; i++)
            {
                // TagStrip marks the strip's edge against the parent; both its ends move by r
                // against SO.
                if (strip.Tags[i] != TagStrip) continue;
                strip.O[i] -= strip.SO * r;
                strip.O[(i + 1) % strip.O.Length] -= strip.SO * r;
            }
            Resample(strip);
        }

        private static void Resample(Tile t)
        {
            int n = t.O.Length;
            // Each segment keeps its sample count, spread again at 0, 1/k, ... of the moved edge.
            // SegHull is not changed.
            for (int i = 0; i < n; i++)
                for (int k = t.Seg2[i].Length, f = 0; f < k; f++)
                    t.Seg2[i][f] = Vector2.Lerp(t.O[i], t.O[(i + 1) % n], f / (float)k);
        }

        private Tile MakeStrip(Tile p, Vector3 a3, Vector3 b3)
        {
            // The bar goes on the face beyond the cut edge, on the side away
            // from the tile's hit point.
            Vector3 n = p.TileN;
            Vector3 d = b3 - a3;
            // The run's direction is flattened into the tile's plane; runs shorter than 0.3 s make
            // no strip.
            d -= n * Vector3.Dot(d, n);
            Vector3 mid = (a3 + b3) * 0.5f;
            Vector3 toward = p.Hit;
            if (d.magnitude < 0.3f * s) return null;
            Vector3 across = Vector3.Cross(d.normalized, n);
            if (Vector3.Dot(across, mid - toward) < 0) across = -across;

            // The probe starts MinPiece past the run's midpoint, 2cm above, and reaches down as
            // far as s.
            if (!surface.Raycast(mid + across * MinPiece + n * 0.02f, -n, s, 0.17f, out SurfaceHit h, false)) return null;
            Vector3 f = h.FaceN;
            // The face found must turn away from both the tile's face and its
            // fitted plane.
            if (Vector3.Dot(f, p.F) >= cosCrease || Vector3.Dot(f, p.TileN) >= cosCrease) return null;
            if (!InFoot(pat.Position(p.A, p.B) + To2(p, h.P), h.P, 0)) return null;
            if (!InClip(h.P, 0) || Taken(h.P, f) || InKeepOut(h.P)) return null;

            Vector3 u = Tangent(across, f);
            if (u == Vector3.zero) return null;
            if (!StripFace(h, p.F)) return null;
            // This point lies MinStrip onto the face; another drawn tile covering it blocks the
            // strip.
            Vector3 inner = h.P + u * MinStrip;
            foreach (Tile q in Near(h.P, s))
                if (!ReferenceEquals(q, p) && q.Drawn && Covers(q, inner, f)) return null;
            var strip = new Tile
            {
                A = p.A, B = p.B, Virtual = true, Strip = true,
                Lost = p.Lost, State = State.Intact, Body = p.Body,
                C = h.P, N = f, F = f,
                U = Tangent(p.U, f), Halves = new List<Half>(), EdgeOwners = new List<Tile>[pat.Edges.Length]
            };
            if (strip.U == Vector3.zero) return null;
            strip.V = Vector3.Cross(strip.U, f) * vSign;
            strip.W = new Walker { P = h.P, N = f, U = strip.U, F = f };

            Vector2 a = To2(strip, a3), b = To2(strip, b3);
            Vector2 edge = (b - a).normalized;
            Vector2 o = new Vector2(Vector3.Dot(u, strip.U), Vector3.Dot(u, strip.V));
            // SO is the face's across direction in the strip's frame, made square to the edge.
            o = (o - edge * Vector2.Dot(o, edge)).normalized;
            strip.SA = a; strip.SB = b; strip.SE = edge; strip.SO = o;
            if (!Shape(strip, fresh: true)) return null;
            AddToHash(strip);
            return strip;
        }

        // 'fresh' rejects a bar whose ends all come up too short or all reach
        // nearly a whole cell.
        private bool Shape(Tile t, bool fresh)
        {
            Vector2 o = t.SO;
            // The ends start 0.5mm past the edge, and the same 0.5mm is taken off each reach
            // below.
            Vector2 a = t.SA + o * 0.0005f, b = t.SB + o * 0.0005f;
            Vector2 mid = (a + b) * 0.5f;
            Vector3 d = (t.U * o.x + t.V * o.y).normalized;
            float EndExtent(Vector2 e) { Vector3 q = To3(t, e); return Extent(q, t.F, d, s); }
            float ea = EndExtent(a), eb = EndExtent(b), em = EndExtent(mid);
            // A fresh bar is rejected when every reach is under MinStrip or every reach is at
            // least 0.9 s.
            if (fresh && (Math.Max(ea, Math.Max(eb, em)) < MinStrip || Math.Min(ea, Math.Min(eb, em)) >= 0.9f * s)) return false;
            // An end that found no flat face takes the longest extent.
            float best = Math.Max(ea, Math.Max(eb, em));
            if (ea < 0.0005f) ea = best;
            if (eb < 0.0005f) eb = best;
            Vector2[] hull = { a, b, b + o * Math.Max(eb - 0.0005f, 0), mid + o * Math.Max(em - 0.0005f, 0), a + o * Math.Max(ea - 0.0005f, 0) };
            // The tags are for a→b (TagStrip, against the parent), b→far b (TagStripSide), the two far edges (TagCut)
            // and far a→a (TagStripSide).
            int[] tag = { TagStrip, TagStripSide, TagCut, TagCut, TagStripSide };
            // Keep the outline's winding positive; the tags follow the reversed order.
            if (Shoelace(hull) < 0)
            {
                Array.Reverse(hull);
                // Reversed, the points run far a, far mid, far b, b, a, so the edges read TagCut, TagCut,
                // TagStripSide, TagStrip, TagStripSide.
                tag = new[] { TagCut, TagCut, TagStripSide, TagStrip, TagStripSide };
            }
            t.O = hull;
            t.Tags = tag;
            t.MidArea = Math.Abs(Shoelace(hull));
            if (t.MidArea < MinPiece * pat.CellArea) return false;
            t.State = State.Intact;
            Place(t);
            // Place may drop the tile.
            if (t.State == State.Empty) return false;
            t.State = State.Partial;
            return true;
        }
    }
}
