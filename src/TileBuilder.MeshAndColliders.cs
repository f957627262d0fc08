/*
 * Turns the built tiles into per-owner mesh data and into collider boxes. Emit walks every drawn
 * tile once, sorts it into a normal-direction bin of its owner's accumulator, and hands it to
 * EmitTile. EmitTile appends vertices to that accumulator and triangle indices to the bin, joint
 * or back lists. Shell and joint-bed passes then get the same accumulators before they are copied
 * into PartTiles arrays. Colliders groups drawn tiles by grid site and normal, splits each group
 * into connected patches in a shared 2D frame, and fits one box per patch, widening the site cell
 * until the count fits MaxColliders. Add, Tri and Fan are the shared helpers through which all
 * geometry reaches an accumulator.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AblatorDecals
{
    public partial class TileBuilder
    {
        /// <summary>
        /// Fills result with one PartTiles per owner, in the order owners are first met among drawn
        /// tiles, and appends tile outlines when outlines is not null. The counters on result are
        /// added to, not set.
        /// </summary>
        void Emit(TileResult result, List<TileOutline> outlines)
        {
            // accs is keyed by owner; owners keeps first-seen order, which fixes the order of
            // result.Parts.
            var accs = new Dictionary<int, Acc>();
            var owners = new List<int>();
            // Example: BinAngleDeg 30 gives cosCap about 0.866, so a tile whose normal makes more
            // than 30° with every bin's mean direction (dot below 0.866) wants a new bin; budget
            // is at least 1 even when MaxBins is zero or negative.
            float cosCap = Mathf.Cos(S.BinAngleDeg * Mathf.Deg2Rad);
            int budget = Math.Max(1, S.MaxBins);
            foreach (var t in tiles)
            {
                if (!t.Drawn) continue;
                if (!accs.TryGetValue(t.Owner, out var acc)) { accs[t.Owner] = acc = new Acc(); owners.Add(t.Owner); }
                int bin = -1;
                float bestDot = -2f;
                // Picks the bin whose area-weighted mean normal is closest to the tile normal;
                // with no bins yet, bin stays -1.
                for (int i = 0; i < acc.BinSum.Count; i++)
                {
                    float dot = Vector3.Dot(acc.BinSum[i].normalized, t.TileN);
                    if (dot > bestDot) { bestDot = dot; bin = i; }
                }
                // tiles that bend past BinAngleDeg from every bin open a new one, up to MaxBins per owner
                if (bin < 0 || bestDot < cosCap && acc.BinSum.Count < budget)
                {
                    // Reached when the owner has no bin yet, or when the best match is past the
                    // angle cap while bins remain; since && binds tighter than ||, once MaxBins is
                    // reached a far-off tile joins its closest bin anyway.
                    acc.Bins.Add(new List<int>()); acc.BinSum.Add(Vector3.zero); acc.BinArea.Add(0f);
                    bin = acc.Bins.Count - 1;
                }
                // t.Bin must be set before EmitTile, which writes the tile's top, bevel and wall
                // triangles into acc.Bins[t.Bin].
                t.Bin = bin;
                // The 1e-6 area floor keeps a zero-area tile's normal in the bin sum so the
                // direction stays defined; BinArea takes the true area.
                acc.BinSum[bin] += t.TileN * Math.Max(t.Area, 1e-6f);
                acc.BinArea[bin] += t.Area;
                acc.AreaVecs.Add(t.TileN * t.Area);
                acc.Covered += t.Area;
                EmitTile(t, acc, outlines);
                result.TileCount++; if (t.State == State.Partial) result.PartialCount++; result.CoveredArea += t.Area;
            }
            // The shell and joint-bed passes receive accs only after every drawn tile has been
            // emitted into it.
            if (S.CeramicSideDeg > 0f && shellTris != null && shellTris.Count > 0)
                EmitCeramicShell(accs, owners,result, outlines);

            // A joint bed is added only for a filled hull with no overlay, no tile loss, no
            // occupied list and a side angle below 89.5°; the tank variant is used without a clip,
            // the mask variant with one.
            if (S.FillHull && !HasClip && !S.Overlay && S.TileLoss == 0f && (S.Occupied == null || S.Occupied.Length == 0) && S.CeramicSideDeg < 89.5f) AddTankJointBed(accs);
            else if (S.FillHull && HasClip && !S.Overlay && S.TileLoss == 0f && (S.Occupied == null || S.Occupied.Length == 0) && S.CeramicSideDeg < 89.5f) AddMaskJointBed(accs);

            result.Parts = new PartTiles[owners.Count];
            for (int i = 0; i < owners.Count; i++)
            {
                var a = accs[owners[i]];
                var dirs = new Vector3[a.BinSum.Count];
                for (int k = 0; k < dirs.Length; k++)
                    dirs[k] = a.BinSum[k].sqrMagnitude > 1e-12f ? a.BinSum[k].normalized : decalN;
                var bins = new int[a.Bins.Count][];
                // Lists are copied to arrays here, so later appends to an accumulator do not reach
                // result.
                for (int k = 0; k < bins.Length; k++) bins[k] = a.Bins[k].ToArray();
                result.Parts[i] = new PartTiles
                {
                    Owner = owners[i], Vertices = a.V.ToArray(), Normals = a.N.ToArray(),
                    Uvs = a.Uv.ToArray(), BinTriangles = bins, BinNormals = dirs,
                    BinAreas = a.BinArea.ToArray(), JointTriangles = a.Joint.ToArray(),
                    BackTriangles = a.Back.ToArray(), TileAreaVectors = a.AreaVecs.ToArray(), CoveredArea = a.Covered
                };
            }
        }

        /// <summary>One tile: top face, optional bevel band, side walls down to the hull, joint face and back face.</summary>
        void EmitTile(Tile t, Acc acc, List<TileOutline> outlines)
        {
            // Tiles with a shell are emitted as caps and skip everything below. Otherwise the top
            // face, bevel and walls go into the tile's bin, the joint face into acc.Joint and the
            // back face into acc.Back, all sharing acc's vertex lists.
            if (t.Shell != null) { EmitCap(t, acc, outlines); return; }
            var tris = acc.Bins[t.Bin];
            var Nt = t.TileN;
            var oP = t.O;
            int m = oP.Length;
            var cO = Centroid(oP);
            // a cut edge lying on one of the shell's cut planes is a joint: no bevel there
            bool joint = false;
            // Only edges tagged TagCut are tested. Their midpoints at height 0 count as joints when
            // within 0.08 of a cut plane, with the plane given as (n, w) and the test n·p + w.
            if (cuts != null && Array.IndexOf(t.Tags, TagCut) >= 0)
                for (int k = 0; k < m && !joint; k++)
                {
                    if (t.Tags[k] != TagCut) continue;
                    // Each tagged cut edge is tested at its midpoint on the zero-height plane; the
                    // loop stops at the first joint found.
                    var mp = OnPlane(t, (oP[k] + oP[(k + 1) % m]) * 0.5f, 0f);
                    foreach (var pl in cuts) if (Mathf.Abs(pl.x * mp.x + pl.y * mp.y + pl.z * mp.z + pl.w) < 0.08f) { joint = true; break; }
                }
            // Any edge tagged TagFootprint disables the bevel for the whole tile.
            bool edgeBevel = S.BevelWidth > 0f && S.BevelDepth > 0f && Array.IndexOf(t.Tags, TagFootprint) < 0 && !joint;
            // With a bevel the outer rim drops by BevelDepth, so the bevel slopes from the inset
            // top at Htop down to the outline at rim.
            float rim = edgeBevel ? t.Htop - S.BevelDepth : t.Htop; // top rim sits on the sag plane
            var inner = oP; Vector2[] innerSeen = null;
            if (edgeBevel)
            {
                // the bevel runs over the whole rim; a tile too narrow for its full width halves it
                // and tries again, and every corner must still rise along an outward surface
                edgeBevel = false;
                // The sign of the shoelace area gives the winding, which BevelUp needs to tell an
                // outward-rising face.
                float ccw = Shoelace(oP) >= 0f ? 1f : -1f;
                // Tries BevelWidth, then half and a quarter of it; the next halving, an eighth,
                // falls below BevelWidth/4.01 and ends the loop.
                for (float w = S.BevelWidth; w >= S.BevelWidth / 4.01f && !edgeBevel; w *= 0.5f)
                {
                    inner = Inset(oP, w, out innerSeen);
                    edgeBevel = true;
                    for (int k = 0; k < m && edgeBevel; k++)
                    {
                        int l = (k + 1) % m;
                        Vector2 uE = oP[l] - oP[k];
                        // Per edge: the inset edge must keep its direction with a projection over
                        // a quarter of the original squared length, the centroid must lie more
                        // than 2.5·w from the edge line (the cross product is length times
                        // distance), and both triangles of the bevel quad must rise outward.
                        edgeBevel = Vector2.Dot(inner[l] - inner[k], uE) > 0.25f * uE.sqrMagnitude
                            && Mathf.Abs(uE.x * (cO.y - oP[k].y) - uE.y * (cO.x - oP[k].x)) > 2.5f * w * uE.magnitude
                            && BevelUp(t, OnPlane(t, inner[k], t.Htop), OnPlane(t, inner[l], t.Htop), OnPlane(t, oP[l], rim), ccw)
                            && BevelUp(t, OnPlane(t, inner[k], t.Htop), OnPlane(t, oP[l], rim), OnPlane(t, oP[k], rim), ccw);
                    }
                }
                // No width passed: the tile falls back to a flat rim at Htop with its own outline
                // as the top.
                if (!edgeBevel) { inner = oP; rim = t.Htop; }
            }
            bool intact = t.State == State.Intact;
            // damaged tiles fan from their centre point; intact tiles are fanned from a corner
            int centre = intact ? -1 : Add(acc, OnPlane(t, cO, t.Htop), Nt, Uv(t, cO));
            // centre is -1 for intact tiles, which makes Fan build a corner fan over the m top
            // vertices instead of a fan around an extra centre vertex.
            int outer0 = acc.V.Count;
            for (int i = 0; i < m; i++) Add(acc, OnPlane(t, inner[i], t.Htop), Nt, Uv(t, inner[i]));
            Fan(acc, tris, centre, outer0, m, Nt);

            // top rim (sag plane, flush if not bevelled) down to the final hull where walled
            var bot = new Vector3[m];
            // bot holds the outline at rim height; it is the lower edge of the bevel, the upper
            // edge of the walls, and the outline recorded for this tile.
            for (int i = 0; i < m; i++) bot[i] = OnPlane(t, oP[i], rim);
            if (edgeBevel)
            {
                // The lower bevel ring duplicates bot with normals tilted outward by the inset
                // direction, so the bevel shades apart from the flat top.
                int outer1 = acc.V.Count;
                for (int i = 0; i < m; i++)
                    Add(acc, bot[i], (Nt + Dir3(t, -innerSeen[i])).normalized, Uv(t, oP[i]));
                for (int i = 0; i < m; i++)
                {
                    int j = (i + 1) % m;
                    var nSeg = Nt + Dir3(t, (oP[i] + oP[j]) * 0.5f - cO);
                    // Two triangles per edge join top ring vertices i, j to lower ring j, i; Tri
                    // orients them towards the tilted segment normal.
                    Tri(acc, tris, outer0 + i, outer0 + j, outer1 + j, nSeg);
                    Tri(acc, tris, outer0 + i, outer1 + j, outer1 + i, nSeg);
                }
            }
            for (int i = 0; i < m; i++)
            {
                int j = (i + 1) % m;
                bool corbel = false;
                // An edge that needs no wall is skipped unless it stands proud, in which case it
                // gets one quad from its endpoints only.
                if (!NeedsWall(t, t.Tags[i]))
                {
                    if (!StandsProud(t, t.Tags[i], OnPlane(t, (oP[i] + oP[j]) * 0.5f, rim), edgeBevel)) continue;
                    corbel = true;         // a proud edge gets a single wall quad
                }
                var outN = Dir3(t, (oP[i] + oP[j]) * 0.5f - cO);
                // A zero outward direction (edge midpoint at the centroid) gives no usable wall
                // normal, so the edge is skipped.
                if (outN == Vector3.zero) continue;
                // a taper edge facing the next strip is left open
                if (t.Tags[i] == TagStripSide && NextStrip(t, OnPlane(t, (oP[i] + oP[j]) * 0.5f, 0f)
                                                     + outN * (S.Gap + 0.002f))) continue;
                // Strip edges sink 0.002 below the hull instead of sitting SurfaceOffset above it.
                bool strip = (t.StripCut != null && t.StripCut[i])
                             || (t.Strip && t.Tags[i] == TagStrip);
                var segp = t.Seg2[i];
                var segh = t.SegHull[i];
                // A normal wall follows every hull sample of the edge; a corbel uses sj = 1, so
                // only the start sample and the next edge's first point.
                int sj = corbel ? 1 : segp.Length;
                int v0 = acc.V.Count;
                // Each step adds a top vertex at rim and a bottom vertex on the hull, so column k
                // occupies v0+2k (top) and v0+2k+1 (bottom); the last column borrows the next
                // edge's first point so walls meet at corners.
                for (int k = 0; k <= sj; k++)
                {
                    var p = k < sj ? segp[k] : oP[j];
                    var hd = k < sj ? segh[k] : t.SegHull[j][0];
                    var u = Uv(t, p);
                    Add(acc, OnPlane(t, p, rim), outN, u);
                    Add(acc, hd + Nt * (strip ? -0.002f : S.SurfaceOffset), outN, u);
                }
                for (int k = 0; k < sj; k++)
                {
                    // The quad between columns k and k+1 is split into a,a+2,a+3 and a,a+3,a+1,
                    // each oriented by Tri towards outN.
                    int a = v0 + 2 * k;
                    Tri(acc, tris, a, a + 2, a + 3, outN);
                    Tri(acc, tris, a, a + 3, a + 1, outN);
                }
            }

            // the joint face just under the rim; a partial tile adds prism walls on its cut sides
            Vector3[] slot = null;
            var sg = t.Halves;
            if (t.State == State.Partial)
            {
                // A copy is taken so the extra half-planes do not enter t.Halves.
                sg = new List<Half>(t.Halves);
                float ccw = Shoelace(oP) >= 0f ? 1f : -1f;
                // Every edge of a strip tile, and the cut edges of other partial tiles, becomes a
                // half-plane through that edge.
                for (int i = 0; i < m; i++)                 // prism walls on cut sides and strip perimeter
                    if (t.Tags[i] == TagCut || t.Strip)
                    {
                        var e = oP[(i + 1) % m] - oP[i];
                        if (e.sqrMagnitude < 1e-10f) continue;
                        // (e.y, -e.x) is the right-hand normal; times ccw it points out of the
                        // polygon for either winding.
                        var out2 = new Vector2(e.y, -e.x).normalized * ccw;
                        bool sc = t.StripCut != null && t.StripCut[i];
                        // d2 is the edge's offset along out2, pushed outward by 5.5e-3 for strip
                        // cuts or by half the gap plus JointReach and 5e-4 for taper sides, and
                        // left on the edge otherwise.
                        float d2 = Vector2.Dot(oP[i], out2) + (sc ? 5.5e-3f :
                                   (t.Tags[i] == TagStripSide ? S.Gap * 0.5f + JointReach + 5e-4f : 0f)); // keep the prism off the taper run
                        sg.Add(new Half { N = out2, HTile = d2, HMid = d2, Raw = d2, Tag = TagCut });
                    }
            }
            var back = ClipCell(sg, 2, out var corner, hp => JointDistance(t, hp));
            // Only for partial tiles or tiles not fully over hull: each joint corner off the hull
            // is moved towards the centroid.
            if (back != null && (t.State == State.Partial || !AllFull(t)))
                for (int i = 0; i < back.Length; i++)       // pull points that leave the hull back towards the centre
                    if (!OverHull(t, back[i]))
                    {
                        float l = 0f, h = 1f;
                        // Eight bisection steps on the fraction from cO to the point keep l at the
                        // farthest tested fraction still over the hull, to 1/256 of the span; if
                        // none passes, the point lands on cO.
                        for (int k = 0; k < 8; k++) { float mid = (l + h) * 0.5f; if (OverHull(t, Vector2.Lerp(cO, back[i], mid))) l = mid; else h = mid; }
                        back[i] = Vector2.Lerp(cO, back[i], l);
                    }
            if (back != null)
            {
                // The joint face sits 0.001 under the rim plane; slot keeps its points for the
                // outline.
                float boty = rim - 0.001f;
                slot = new Vector3[back.Length];
                int b0 = acc.V.Count;
                for (int i = 0; i < back.Length; i++)
                {
                    slot[i] = OnPlane(t, back[i], boty);
                    Add(acc, slot[i], Nt, Uv(t, back[i]));
                }
                // Corner fan into acc.Joint, oriented along Nt.
                Fan(acc, acc.Joint, -1, b0, back.Length, Nt);
            }

            // back face over the hull at the surface offset, facing inward
            int cc = intact ? -1 : Add(acc, t.Hit + Nt * S.SurfaceOffset, -Nt, Uv(t, cO));
            // The back face uses each edge's first hull point lifted by SurfaceOffset, with
            // normals -Nt and triangles oriented towards -Nt; damaged tiles fan around the hit
            // point.
            int o0 = acc.V.Count;
            for (int i = 0; i < m; i++) Add(acc, t.SegHull[i][0] + Nt * S.SurfaceOffset, -Nt, Uv(t, oP[i]));
            Fan(acc, acc.Back, cc, o0, m, -Nt);

            // Outline records reuse the bot and slot arrays; Joint is null when ClipCell returned
            // nothing.
            if (outlines != null)
            {
                var ob = new Vector3[m];
                for (int i = 0; i < m; i++) ob[i] = t.SegHull[i][0];
                outlines.Add(new TileOutline
                {
                    A = t.A, B = t.B, Owner = t.Owner, Partial = t.State == State.Partial, Virtual = t.Virtual, Strip = t.Strip,
                    Center = t.Hit, N = Nt, TopPoint = OnPlane(t, cO, t.Htop), Outline = bot, Joint = slot, Hull = ob,
                    Area = t.Area, MaxGap = MaxGap(t, border: true), MaxSag = MaxGap(t, border: false)
                });
            }
        }

        /// <summary>Largest gap between the tile's rest height and its hull points, skipping crease edges;
        /// with border: only edges whose gap mode is 1.</summary>
        float MaxGap(Tile t, bool border)
        {
            // rest is the height along the tile normal, measured from t.C, where the back of the
            // tile would sit. Each hull point's gap is rest minus its height, so only points below
            // rest raise g, and g is never below zero. Example: Htop 0.1, Thickness 0.05,
            // SurfaceOffset 0.01 give rest 0.04; a hull point at height 0.01 adds a gap of 0.03.
            float rest = t.Htop - S.Thickness - S.SurfaceOffset;
            float g = 0f;
            int n = t.SegHull.Length;
            for (int i = 0; i < n; i++)
            {
                if (OnCrease(t, t.Tags[i])) continue;
                if (border && GapMode(t, t.Tags[i]) != 1) continue;
                var seg = t.SegHull[i];
                // When the previous edge is a crease, this edge's first point is the shared corner
                // and is skipped.
                for (int k = OnCrease(t, t.Tags[(i + n - 1) % n]) ? 1 : 0; k < seg.Length; k++)
                    g = Math.Max(g, rest - Vector3.Dot(seg[k] - t.C, t.TileN));
            }
            return g;
        }

        /// <summary>
        /// With centre &gt;= 0 every outline edge forms a triangle with the centre, count
        /// triangles; with centre -1 it fans from first, count-2 triangles, and adds nothing for
        /// fewer than three points.
        /// </summary>
        static void Fan(Acc acc, List<int> tris, int centre, int first, int count, Vector3 n)
        {
            if (centre >= 0)
                for (int i = 0; i < count; i++) Tri(acc, tris, centre, first + i, first + (i + 1) % count, n);
            else
                for (int i = 1; i + 1 < count; i++) Tri(acc, tris, first, first + i, first + i + 1, n);
        }
        /// <summary>
        /// Keeps V, N and Uv aligned index for index and returns the new vertex's index.
        /// </summary>
        static int Add(Acc a, Vector3 p, Vector3 n, Vector2 uv) { a.V.Add(p); a.N.Add(n); a.Uv.Add(uv); return a.V.Count - 1; }
        /// <summary>
        /// Skips triangles whose squared cross product is under 1e-14, an area under about 5e-8,
        /// and otherwise swaps b and c when the face normal points against reference, so callers
        /// need not care about vertex order.
        /// </summary>
        static void Tri(Acc acc, List<int> tris, int a, int b, int c, Vector3 reference)
        {
            var o = Vector3.Cross(acc.V[b] - acc.V[a], acc.V[c] - acc.V[a]);
            if (o.sqrMagnitude < 1e-14f) return;
            tris.Add(a);
            if (Vector3.Dot(o, reference) >= 0f) { tris.Add(b); tris.Add(c); }
            else { tris.Add(c); tris.Add(b); }
        }

        /// <summary>
        /// Returns one box per tile group. Tiles are binned by site, then subgroups are split into
        /// connected patches; if either the subgroup count or the final count exceeds MaxColliders,
        /// cell grows by EmptyGrow and everything is rebuilt, until it fits or cell reaches 1000.
        /// </summary>
        Box[] Colliders()
        {
            // tiles are grouped per grid site and normal direction, then split into boxes
            var living = tiles.FindAll(t => t.Drawn);
            // cell is never smaller than the tile pitch s, so cell / s rounds to at least 1.
            float cell = Math.Max(S.ColliderPatchSize, s);
            float mergeCos = Mathf.Cos(20f * Mathf.Deg2Rad);
            // mergeTol is at least 0.06; three quarters of it caps how far along a subgroup's
            // normal a tile's hit may lie from that subgroup's mean hit.
            float mergeTol = Math.Max(S.Thickness + S.SurfaceOffset + 0.04f, 0.06f);
            var corners = new Dictionary<Tile, Vector3[]>(living.Count);
            // coarse index for neighbour queries
            float probe = Math.Max(4f * s, 0.8f);
            // Hashes every drawn tile hit into cubes of side probe so neighbour searches visit
            // only nearby cubes.
            var grid = new Dictionary<long, List<Tile>>();
            foreach (var t in living) {
                long k = HashKey(Mathf.FloorToInt(t.Hit.x / probe), Mathf.FloorToInt(t.Hit.y / probe), Mathf.FloorToInt(t.Hit.z / probe));
                if (!grid.TryGetValue(k, out var bin)) grid[k] = bin = new List<Tile>();
                bin.Add(t);
            }

            List<List<Tile>> groups;
            while (true)
            {
                // the cell widens while the box count would exceed MaxColliders
                var site = new Dictionary<long, List<(Vector3 sum, Vector3 pt, List<Tile> ts)>>();
                int overflow = 0;
                foreach (var t in living)
                {
                    // Site key: tile grid coordinates floor-divided by cell in tile units, plus
                    // the tile's body shifted by one. Example: cell 3s gives divisor 3, so A from
                    // 0 to 2 share a site.
                    long k = SiteKey(FloorDiv(t.A, Math.Max(1, Mathf.RoundToInt(cell / s))),
                                     FloorDiv(t.B, Math.Max(1, Mathf.RoundToInt(cell / s))),
                                     TileBody(t) + 1);
                    if (!site.TryGetValue(k, out var list)) site[k] = list = new List<(Vector3, Vector3, List<Tile>)>();
                    // A tile joins the closest subgroup whose mean normal is within 20° and whose
                    // plane through the mean hit is within 0.75·mergeTol of the tile's hit;
                    // otherwise it starts a new subgroup, counted in overflow.
                    int best = -1; float bestDot = mergeCos;
                    for (int i = 0; i < list.Count; i++)
                    {
                        float dot = Vector3.Dot(t.TileN, list[i].sum.normalized);
                        if (dot >= bestDot && Mathf.Abs(Vector3.Dot(t.Hit - list[i].pt / list[i].ts.Count, list[i].sum.normalized)) <= mergeTol * 0.75f)
                        { bestDot = dot; best = i; }
                    }
                    if (best < 0) { list.Add((t.TileN * Math.Max(t.Area, 1e-4f), t.Hit, new List<Tile> { t })); overflow++; }
                    else
                    {
                        var cur = list[best];
                        cur.ts.Add(t);
                        // Tuples are values, so the updated sum and point total are written back
                        // into the list.
                        list[best] = (cur.sum + t.TileN * Math.Max(t.Area, 1e-4f), cur.pt + t.Hit, cur.ts);
                    }
                }
                // When subgroups alone already exceed MaxColliders, the split pass is skipped and
                // cell widens at once.
                if (overflow > S.MaxColliders && cell < 1000f) { cell *= EmptyGrow; continue; }

                groups = new List<List<Tile>>(overflow);
                float tol = S.Gap + 0.012f;
                foreach (var list in site.Values) foreach (var sub in list)
                {
                    // Single tiles go straight through as their own group.
                    if (sub.ts.Count <= 1) { groups.Add(sub.ts); continue; }
                    PatchFrame(sub.ts, out var ct2, out var U, out var V, out var N);
                    // corners caches TilePoints per tile across subgroups and across loop passes.
                    var quads = sub.ts.ConvertAll(t => corners.TryGetValue(t, out var q) ? q : corners[t] = TilePoints(t));
                    Vector3 mc = Vector3.zero, lo = Vector3.one * float.MaxValue, hi = -Vector3.one * float.MaxValue;
                    foreach (var t in sub.ts) { mc += t.Hit; lo = Vector3.Min(lo, t.Hit); hi = Vector3.Max(hi, t.Hit); }
                    mc /= sub.ts.Count;
                    // The search box covers the subgroup's hits padded by 1.2·s plus tol, and the
                    // loops visit every probe cube it touches.
                    lo -= Vector3.one * (1.2f * s + tol);
                    hi += Vector3.one * (1.2f * s + tol);
                    var polys = new List<(List<Vector2> p, Vector2 lo, Vector2 hi)>();
                    var gLo = Vector2.one * float.MaxValue;
                    Vector2 gHi = -Vector2.one * float.MaxValue;
                    for (int i0 = Mathf.FloorToInt(lo.x / probe), i1 = Mathf.FloorToInt(hi.x / probe); i0 <= i1; i0++)
                        for (int j0 = Mathf.FloorToInt(lo.y / probe), j1 = Mathf.FloorToInt(hi.y / probe); j0 <= j1; j0++)
                            for (int k0 = Mathf.FloorToInt(lo.z / probe), k1 = Mathf.FloorToInt(hi.z / probe); k0 <= k1; k0++)
                                if (grid.TryGetValue(HashKey(i0, j0, k0), out var near))
                                    foreach (var t in near)
                                    {
                                        var c = t.Hit;
                                        if (c.x < lo.x || c.y < lo.y || c.z < lo.z || c.x > hi.x || c.y > hi.y || c.z > hi.z) continue;
                                        // Neighbours count only within about 35° of the patch
                                        // normal (dot 0.82) and within 0.12 of the mean hit along
                                        // it; they need not belong to this subgroup, so the
                                        // together test below also counts points near tiles
                                        // outside it.
                                        if (Vector3.Dot(t.TileN, N) < 0.82f || Math.Abs(Vector3.Dot(c - mc, N)) > 0.12f) continue;
                                        if (!corners.TryGetValue(t, out var q)) corners[t] = q = TilePoints(t);
                                        List<Vector2> poly;
                                        // Intact tiles keep their point order, reversed if
                                        // clockwise and dropped if the area is near zero; other
                                        // tiles are replaced by ColliderHull.Hull of their points.
                                        if (t.State == State.Intact && q.Length >= 3)
                                        {
                                            poly = new List<Vector2>(q.Length);
                                            foreach (var v in q) poly.Add(new Vector2(Vector3.Dot(v, U), Vector3.Dot(v, V)));
                                            float a = 0f;
                                            for (int i = 0; i < poly.Count; i++)
                                            {
                                                var p = poly[i]; var v2 = poly[(i + 1) % poly.Count];
                                                a += p.x * v2.y - v2.x * p.y;
                                            }
                                            if (Math.Abs(a) < 1e-8f) continue;
                                            if (a < 0f) poly.Reverse();
                                        }
                                        else
                                        {
                                            var pts2 = new List<Vector2>(q.Length);
                                            foreach (var v in q) pts2.Add(new Vector2(Vector3.Dot(v, U), Vector3.Dot(v, V)));
                                            poly = ColliderHull.Hull(pts2);
                                        }
                                        if (poly.Count < 3) continue;
                                        var l = poly[0]; var h = poly[0];
                                        foreach (var p in poly) { l = Vector2.Min(l, p); h = Vector2.Max(h, p); }
                                        // Each polygon's box is padded by tol, and gLo and gHi
                                        // grow to enclose all padded boxes.
                                        l -= Vector2.one * tol; h += Vector2.one * tol;
                                        polys.Add((poly, l, h));
                                        gLo = Vector2.Min(gLo, l);
                                        gHi = Vector2.Max(gHi, h);
                                    }
                    // With no usable neighbour polygons the subgroup is kept whole.
                    if (polys.Count == 0) { groups.Add(sub.ts); continue; }
                    float pCell = Math.Max(s, 0.05f);
                    // Buckets are about one tile pitch wide, at least 0.05.
                    int gw = Math.Max(1, Mathf.CeilToInt((gHi.x - gLo.x) / pCell)), gh = Math.Max(1, Mathf.CeilToInt((gHi.y - gLo.y) / pCell));
                    // keep the bucket grid bounded: each cell lists the polygons whose bounds it touches
                    if ((long)gw * gh > 4096) {
                        // Over 4096 cells, pCell is reset so that area / pCell² is 2048. Example:
                        // a 10 × 10 span at pCell 0.05 needs 200 × 200 = 40000 cells; pCell
                        // becomes sqrt(100/2048) ≈ 0.221, giving 46 × 46 = 2116.
                        pCell = Mathf.Sqrt(Math.Max((gHi.x - gLo.x) * (gHi.y - gLo.y), 1e-6f) / 2048f);
                        gw = Math.Max(1, Mathf.CeilToInt((gHi.x - gLo.x) / pCell));
                        gh = Math.Max(1, Mathf.CeilToInt((gHi.y - gLo.y) / pCell));
                    }
                    var buckets = new List<int>[gw * gh];
                    for (int pi = 0; pi < polys.Count; pi++)
                    {
                        var b = polys[pi];
                        // Each polygon is listed in every bucket its padded box overlaps, with
                        // indices clamped into the grid.
                        int bx0 = Mathf.Clamp((int)((b.lo.x - gLo.x) / pCell), 0, gw - 1), bx1 = Mathf.Clamp((int)((b.hi.x - gLo.x) / pCell), 0, gw - 1);
                        int by0 = Mathf.Clamp((int)((b.lo.y - gLo.y) / pCell), 0, gh - 1), by1 = Mathf.Clamp((int)((b.hi.y - gLo.y) / pCell), 0, gh - 1);
                        for (int by = by0; by <= by1; by++)
                            for (int bx = bx0; bx <= bx1; bx++)
                            {
                                int bk = by * gw + bx;
                                if (buckets[bk] == null) buckets[bk] = new List<int>(4);
                                buckets[bk].Add(pi);
                            }
                    }
                    // together is true for a point inside the overall bounds when, for some
                    // polygon listed in its bucket, ColliderHull.Distance minus the point's
                    // distance outside that polygon's padded box is within tol.
                    Func<Vector2, bool> together = p =>
                    {
                        if (p.x < gLo.x || p.y < gLo.y || p.x > gHi.x || p.y > gHi.y) return false;
                        var bucket = buckets[((int)((p.y - gLo.y) / pCell)) * gw + (int)((p.x - gLo.x) / pCell)];
                        if (bucket == null) return false; // outside every polygon's bounds
                        foreach (var i in bucket)
                        {
                            var b = polys[i];
                            float dx = Math.Max(Math.Max(b.lo.x - p.x, p.x - b.hi.x), 0f);
                            float dy = Math.Max(Math.Max(b.lo.y - p.y, p.y - b.hi.y), 0f);
                            if (ColliderHull.Distance(b.p, p) - Mathf.Sqrt(dx * dx + dy * dy) <= tol) return true;
                        }
                        return false;
                    };
                    // Split gets the subgroup's tile points, the patch axes, the together test and
                    // a minimum strip width of half a pitch or MinStrip; each loop it returns
                    // holds indices into sub.ts.
                    foreach (var loop in ColliderHull.Split(quads, U, V, together, Math.Max(0.5f * s, MinStrip)))
                        groups.Add(loop.ConvertAll(k => sub.ts[k]));
                }
                // The final group count decides; at cell 1000 the loop stops whatever the count.
                if (groups.Count <= S.MaxColliders || cell >= 1000f) break;
                cell *= EmptyGrow;
            }

            var boxes = groups.ConvertAll(ts =>
            {
                // One box per group, fitted to the cached tile points.
                return FitBox(ts, corners); // so near-coplanar tiles keep a volume
            });
            return boxes.ToArray();
        }

        /// <summary>
        /// Returns the first hull point of each edge, substituting t.Hit for empty edges; a tile
        /// with no hull segments, or with zero edges, yields just its hit point.
        /// </summary>
        static Vector3[] TilePoints(Tile t)
        {
            if (t.SegHull == null) return new[] { t.Hit }; // a cap or filler tile: its shell has no hull segments
            var pts = new Vector3[Math.Max(1, t.SegHull.Length)];
            for (int i = 0; i < t.SegHull.Length; i++) pts[i] = t.SegHull[i].Length > 0 ? t.SegHull[i][0] : t.Hit;
            if (t.SegHull.Length == 0) pts[0] = t.Hit;
            return pts;
        }
    }
}
