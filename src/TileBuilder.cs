/*
 * Lays a tile pattern over a surface around a decal origin and returns the placed tiles and
 * colliders. Build makes a fresh builder, and the constructor turns the settings into tolerances,
 * cosine thresholds and a per-triangle wrap mask. Run finds the seed hit, orients the cut planes,
 * may move the seed off the keep-out, then floods and hands over to Finish. Finish clips each
 * tile's cell, drops strip-face tiles, places the rest and emits the result. The clip,
 * cover-region and key helpers at the end serve every stage, and all stages share the tile lists,
 * hashes and masks held in fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AblatorDecals
{
    public partial class TileBuilder
    {
        readonly SurfaceIndex surface;
        /// <summary>
        /// The settings for this run; most thresholds below are derived from it once in the
        /// constructor.
        /// </summary>
        readonly TileSettings S;
        readonly TilePattern pat;
        readonly Vector3 origin, decalN, decalU, decalV;
        readonly float vSign;
        /// <summary>
        /// s is the tile size, clamped to at least 0.01; step and eps are derived from it and from
        /// the gap in the constructor.
        /// </summary>
        readonly float step, s, eps;

        const float SeamReach = 1.7f;      // hash radius, in tile sizes
        const float SeamGrow = 1.6f;
        const float CreaseDeg = 20f;       // normals differ beyond this = crease, wrap stops
        const float PlanarDeg = 8f;
        const float MinStrip = 0.03f;
        const float MinPiece = 0.004f;
        const float EmptyGrow = 1.5f;
        /// <summary>
        /// Negative tags mark which kind of edge bounds a cell piece; Finish tags the pattern's own
        /// edges with TagBorder.
        /// </summary>
        const int TagStrip = -5, TagStripSide = -6;
        const int TagBorder = -1, TagForeign = -2, TagFootprint = -3, TagCut = -4;
        /// <summary>
        /// Side of a spatial hash cell, SeamReach tile sizes; with s = 0.2 a cell is 0.34 m.
        /// </summary>
        readonly float hashCell;
        /// <summary>
        /// Cosines of the angle limits, worked out once so that angle tests become dot-product
        /// comparisons; cosBound is a fixed 15 degrees.
        /// </summary>
        readonly float cosWrap, cosCorner, cosFace, cosCrease, cosPlanar, cosBound;
        /// <summary>
        /// Lengths that scale with tile size, all set at the end of the constructor.
        /// </summary>
        readonly float minBendRadius, dropHeight, depthLimit, gapLimit;
        readonly List<Tile> tiles = new List<Tile>();
        readonly Dictionary<long, Tile> tileAt = new Dictionary<long, Tile>();
        readonly Dictionary<long, List<Tile>> hash = new Dictionary<long, List<Tile>>();
        readonly List<Tile> nearBuffer = new List<Tile>();
        readonly Dictionary<long, bool> stripFace = new Dictionary<long, bool>(), broadFace = new Dictionary<long, bool>();
        /// <summary>
        /// Points are bucketed by HashCell and HashKey in the constructor, so they can be found by
        /// cell instead of by scanning the whole list.
        /// </summary>
        readonly Dictionary<long, List<Vector3>> occupied = new Dictionary<long, List<Vector3>>();  // tile centres already placed by earlier layers
        readonly HashSet<int> ownBodies = new HashSet<int>();
        HashSet<Tile> empty;
        HashSet<int> shellTris;
        int regionBody = -1;                       // which detached body a flood is on, -1 = main tank
        readonly List<int> regionBodies = new List<int> { -1 };  // parallel to regions, main tank is -1, extras get bodies as they mesh
        int startBody = -1;                      // the body the decal started on, unreachable bodies are left out
        readonly Dictionary<CoverRegion, RegionGrid> regionGrids = new Dictionary<CoverRegion, RegionGrid>();
        float enclosedReach = 0.5f;
        readonly List<Vector2> cellPoly = new List<Vector2>();
        readonly List<Vector2> cellNext = new List<Vector2>();
        int region;
        bool hitLimit;
        int live;
        /// <summary>
        /// One flag per triangle slot, built in the constructor and read through InWrap and Reseed.
        /// </summary>
        bool[] wrapIn;
        /// <summary>
        /// A copy of the cut planes, each turned in Run so the seed lies on its negative side; it
        /// stays null until then, so ClipDist ignores cuts before Run.
        /// </summary>
        Vector4[] cuts;
        bool axisLock;
        /// <summary>
        /// A signed angle in radians from the axis tangent to the seed's u, set in Run only when
        /// axisLock is set.
        /// </summary>
        float axisAngle;
        readonly float footW, footH;  // a cylinder unrolls, its panel is flat on the table, narrow ways around it
        bool islandFlood;  // while the plain flood chases islands, a chained tile never puddles, it is dropped
        const int MaxFillPieces = 40000;
        const float JointReach = 0.005f;  // metres, where two pieces meet on the wall

        // a glued-on cover is its own body after the split, a region owns its faces, the tank is body -1
        int BodyOf(int r) { return regionBodies[r]; }
        /// <summary>
        /// Tiles in a region above 0 take that region's body; main-region tiles keep their own Body
        /// field.
        /// </summary>
        int TileBody(Tile t) { return t.Region > 0 ? regionBodies[t.Region] : t.Body; }

        /// <summary>
        /// True when the hit's triangle passed the wrap mask built in the constructor.
        /// </summary>
        private bool InWrap(SurfaceHit h) { return wrapIn[h.Triangle]; }

        public static TileResult Build(SurfaceIndex surface, TileSettings s, Vector3 origin, Vector3 n, Vector3 u, Vector3 v)
        {
            // Forwards to the full overload with no outline list.
            return Build(surface, s, origin, n, u, v, null);
        }

        public static TileResult Build(SurfaceIndex surface, TileSettings s, Vector3 origin, Vector3 n, Vector3 u, Vector3 v, List<TileOutline> outlines)
        {
            // Each call makes a new builder, so every list, dictionary and flag starts empty for
            // the run.
            return new TileBuilder(surface, s, origin, n, u, v).Run(outlines);
        }

        TileBuilder(SurfaceIndex surface, TileSettings settings, Vector3 origin, Vector3 n, Vector3 u, Vector3 v)
        {
            this.surface = surface;
            S = settings;
            // The tile size is floored at 1 cm, so a zero or negative setting still gives a usable
            // lattice.
            s = Math.Max(settings.TileSize, 0.01f);
            pat = new TilePattern(settings.Shape, s, settings.AngleDeg);
            this.origin = origin;
            decalN = n;
            decalU = u;
            decalV = v;
            // +1 when (u×n)·v is non-negative, else -1; V() multiplies by it so the local v keeps
            // the decal frame's handedness.
            vSign = Vector3.Dot(Vector3.Cross(u, n), v) >= 0f ? 1 : -1;
            // A quarter tile, capped at 10 cm: s = 0.2 gives 0.05, s = 1 gives 0.1.
            step = Mathf.Min(s * 0.25f, 0.1f);
            // A quarter of the gap, floored at 0.5 mm: a gap of 0.004 gives 0.001, a gap of 0
            // gives 0.0005.
            eps = Math.Max(S.Gap / 4f, 0.0005f);
            hashCell = SeamReach * s;

            if (settings.Occupied != null)
                foreach (Vector3 p in settings.Occupied)
                {
                    int x, y, z;
                    HashCell(p, out x, out y, out z);
                    long key = HashKey(x, y, z);
                    List<Vector3> list;
                    if (!occupied.TryGetValue(key, out list))
                        occupied[key] = list = new List<Vector3>();
                    list.Add(p);
                }

            // With Cockpit the footprint is stretched by π/2, so a Width of 2 gives footW ≈ 3.14;
            // otherwise footW and footH equal Width and Height.
            float unroll = Cockpit ? Mathf.PI / 2f : 1f;
            footW = S.Width * unroll;
            footH = S.Height * unroll;
            cosWrap = Mathf.Cos(S.MaxWrapDeg * Mathf.Deg2Rad);
            // In overlay mode every flag starts false and is set per owner below; otherwise the
            // mask comes from the surface for the decal normal.
            wrapIn = S.Overlay ? new bool[surface.TriangleSlots] : surface.WrapMask(n, S.MaxWrapDeg, 25f, CreaseDeg);
            // A second mask along WrapN is only built for overlays that name wrap owners.
            bool[] ownerWrap = S.Overlay && S.WrapOwner != null ? surface.WrapMask(S.WrapN.normalized, S.MaxWrapDeg, 25f, CreaseDeg) : null;
            for (int t = 0; t < wrapIn.Length; t++)
            {
                Vector3 a, b, c, fn;
                int owner;
                // Triangles the surface cannot return keep their starting flag. Overlay: a face is
                // wrapped unless its owner is an obstacle, and an owner flagged in WrapOwner
                // (index in range) must also pass ownerWrap. Otherwise the mask is kept but
                // obstacle faces are cleared.
                if (surface.Triangle(t, out a, out b, out c, out fn, out owner))
                    wrapIn[t] = S.Overlay
                        ? !Obstacle(owner) && (ownerWrap == null || owner < 0 || owner >= S.WrapOwner.Length || !S.WrapOwner[owner] || ownerWrap[t])
                        : wrapIn[t] && !Obstacle(owner);
            }

            // faces close to a cut plane and turned towards it, or close and looking into an open side, are not wrapped
            if (!S.Overlay && !HasClip && S.CeramicSideDeg <= 0f && S.CutPlanes != null && S.CutPlanes.Length > 0)
                for (int t = 0; t < wrapIn.Length; t++)
                {
                    Vector3 a, b, c, fn;
                    int owner;
                    if (!wrapIn[t] || !surface.Triangle(t, out a, out b, out c, out fn, out owner))
                        continue;
                    Vector3 centre = (a + b + c) / 3f;
                    bool close = false, facing = false;
                    foreach (Vector4 pl in S.CutPlanes)
                    {
                        // These use the planes as given in S.CutPlanes, not the flipped copies,
                        // because cuts is only filled later in Run.
                        float dist = pl.x * centre.x + pl.y * centre.y + pl.z * centre.z + pl.w;
                        float align = pl.x * fn.x + pl.y * fn.y + pl.z * fn.z;
                        // A face is facing when it lies within 0.35 of a plane and is nearly
                        // aligned with it (above 0.85), or within 0.15 and aligned above 0.5. For
                        // example, dist -0.2 with align 0.9 is facing, while dist -0.2 with align
                        // 0.6 is neither facing nor close.
                        if (dist > -0.35f && align > 0.85f || dist > -0.15f && align > 0.5f)
                            facing = true;
                        if (dist > -0.15f)
                            close = true;
                    }
                    SurfaceHit blocker;
                    if (facing)
                        wrapIn[t] = false;
                    else if (close && surface.Raycast(centre + fn * 0.01f, fn, 1f, -1.01f, out blocker, false) && !Obstacle(blocker.Owner))
                        wrapIn[t] = false;
                }

            cosCorner = Mathf.Cos(S.CornerBendDeg * Mathf.Deg2Rad);
            cosFace = Mathf.Cos(S.FaceBendDeg * Mathf.Deg2Rad);
            cosCrease = Mathf.Cos(CreaseDeg * Mathf.Deg2Rad);
            cosPlanar = Mathf.Cos(PlanarDeg * Mathf.Deg2Rad);
            cosBound = Mathf.Cos(15f * Mathf.Deg2Rad);
            // Factor 3 and s = 0.2 give 0.6; that is kept over 0.25 when the smoothing radius is
            // 0.1.
            minBendRadius = Math.Max(S.CurvatureFactor * s, 2.5f * surface.SmoothRadius);
            // With s = 0.2 this is max(0.12, 0.05) plus the thickness.
            dropHeight = Math.Max(0.6f * s, 0.05f) + S.Thickness;
            depthLimit = 0.25f * s;
            // At least 3 mm: s = 0.02 gives 0.003, s = 0.2 gives 0.01.
            gapLimit = Math.Max(0.003f, 0.05f * s);
        }

        private bool Separate(int owner)
        {
            // False for a missing array or an owner out of range, so negative owners are never
            // separate.
            return S.SeparateOwner != null && owner >= 0 && owner < S.SeparateOwner.Length && S.SeparateOwner[owner];
        }

        private bool Obstacle(int owner)
        {
            // Same guards as Separate: a missing array, -1 or an index past the end means not an
            // obstacle.
            return S.Obstacle != null && owner >= 0 && owner < S.Obstacle.Length && S.Obstacle[owner];
        }

        // one body may let a region tile through that it must not meet, and vice versa
        private bool Split(int a, int b)
        {
            // Only two distinct non-negative bodies can split, so the main tank at -1 never splits
            // from anything.
            return a != b && a >= 0 && b >= 0 && (Separate(a) || Separate(b) || ownBodies.Contains(a) || ownBodies.Contains(b));
        }

        TileResult Run(List<TileOutline> outlines)
        {
            // Every early exit returns this empty result; OnSurface stays false unless the seed
            // checks pass.
            TileResult result = new TileResult { Parts = new PartTiles[0], Colliders = new Box[0] };
            if (S.Overlay)
                return RunOverlay(result, outlines);

            SurfaceHit hit;
            // The search radius is at least 0.5 or one tile size, whichever is larger.
            if (!surface.Closest(origin, Mathf.Max(0.5f, s), decalN, 0f, out hit))
                return result;
            // A seed outside the Width by Height rectangle yields no tiles.
            if (!Inside(hit.P, 0f))
                return result;

            // decalU is projected onto the hit's tangent plane; it comes back zero when decalU is
            // parallel to the normal, and then no frame exists.
            Vector3 u = Tangent(decalU, hit.N);
            if (u == Vector3.zero)
                return result;
            result.OnSurface = true;

            // every cut plane is turned so the hit lies on its kept side
            if (S.CutPlanes != null)
            {
                // The clone leaves S.CutPlanes untouched. A plane is negated when the hit is on
                // its positive side, so the kept side is negative, as ClipDist expects. For
                // example, (0,1,0,-1) at y = 3 gives 2, so it becomes (0,-1,0,1), which gives -2.
                cuts = (Vector4[])S.CutPlanes.Clone();
                for (int k = 0; k < cuts.Length; k++)
                    if (Vector3.Dot(new Vector3(cuts[k].x, cuts[k].y, cuts[k].z), hit.P) + cuts[k].w > 0f)
                        cuts[k] = -cuts[k];
            }

            // Skin runs after the cuts are oriented, so it sees the flipped planes.
            if (S.Skin)
                return RunSkin(result, outlines);

            List<SurfaceIndex.ShellTri> shell = null;

            // A seed in the keep-out is moved with Reseed, preferring the hit's owner; if that
            // fails, or the new normal gives no tangent, OnSurface is reset to false.
            if (InKeepOut(hit.P))
            {
                SurfaceHit alt;
                if (!Reseed(hit.Owner, out alt))
                {
                    result.OnSurface = false;
                    return result;
                }
                Vector3 u2 = Tangent(decalU, alt.N);
                if (u2 == Vector3.zero)
                {
                    result.OnSurface = false;
                    return result;
                }
                hit = alt;
                u = u2;
            }

            // Taken after any reseed, so it names the body the flood really starts on.
            startBody = hit.Owner;
            // one fixed turn against the tank axis for the whole run
            if (S.SmoothAxisLock && S.TankAxis.sqrMagnitude > 0.5f)
            {
                Vector3 a = AxisTangent(hit.N);
                if (a != Vector3.zero)
                {
                    // The signed angle from a to u about the normal: atan2 of (a×u)·n and a·u. A u
                    // turned 90° counter-clockwise from a gives π/2.
                    axisAngle = Mathf.Atan2(Vector3.Dot(Vector3.Cross(a, u), hit.N), Vector3.Dot(a, u));
                    axisLock = true;
                }
            }
            // The shell is taken before flooding and handed to Finish for AddCap.
            shell = CapShell();
            Flood(new Walker { P = hit.P, N = hit.N, U = u, F = hit.FaceN }, 0, 0);
            FloodMissedBodies();
            // Islands are flooded when there are cover regions, or for an unlimited, unclipped,
            // non-overlay tank with a set axis.
            if (S.Regions != null && S.Regions.Length > 0 || (!S.LimitedTank && !HasClip && !S.Overlay && S.TankAxis.sqrMagnitude > 0.5f))
                FloodIslands();

            return Finish(result, outlines, shell);
        }

        // falls to the nearest wrapped face that is off the keep-out, at its closest point or else at its centre.
        // faces of the preferred owner come first
        bool Reseed(int preferOwner, out SurfaceHit hit)
        {
            hit = default(SurfaceHit);
            float best = float.MaxValue;
            Vector3 bestP = Vector3.zero, bestFace = Vector3.zero;
            for (int t = 0; t < wrapIn.Length; t++)
            {
                Vector3 a, b, c, fn;
                int owner;
                // Skips faces that are unwrapped, unreadable, or turned more than MaxWrapDeg from
                // the decal normal.
                if (!wrapIn[t] || !surface.Triangle(t, out a, out b, out c, out fn, out owner) || Vector3.Dot(fn, decalN) < cosWrap)
                    continue;
                float d;
                // The closest point to the origin is tried first; if it is in the keep-out or
                // outside the clip, the centroid is tried, and it too must pass every test.
                Vector3 closest = SurfaceIndex.ClosestPointOnTriangle(origin, a, b, c, out _, out _, out _);
                if (InKeepOut(closest) || !InClip(closest, 0f))
                    closest = (a + b + c) / 3f;
                if (InKeepOut(closest) || !InClip(closest, 0f) || !Inside(closest, 0f))
                    continue;
                // Other owners pay 2s extra. With s = 0.2, a preferred face 0.5 m away beats
                // another face 0.2 m away, which scores 0.6.
                d = (closest - origin).magnitude + (owner == preferOwner ? 0f : 2f * s);
                if (d < best)
                {
                    best = d;
                    bestP = closest;
                    bestFace = fn;
                }
            }
            // The winner is snapped back onto the surface within max(1 cm, a tenth of a tile);
            // false if no face qualified or the snap found nothing.
            return best < float.MaxValue && surface.Closest(bestP, Mathf.Max(0.01f, 0.1f * s), bestFace, 0.9f, out hit);
        }

        /// <summary>
        /// Runs the post-flood stages in a fixed order: cells are clipped before strip faces are
        /// judged, placement comes before Regrow, and strips, twins and the cap come before Emit.
        /// </summary>
        private TileResult Finish(TileResult result, List<TileOutline> outlines, List<SurfaceIndex.ShellTri> shell)
        {
            List<Half> edges = new List<Half>();
            // Every pattern edge becomes a border half-plane; clipping them for region 0 gives the
            // bare cell shape that Prefit fits each tile against.
            foreach (TilePattern.Edge e in pat.Edges)
                edges.Add(new Half { N = e.Normal, HTile = e.H, Tag = TagBorder });

            int[] plane;
            Vector2[] dom = ClipCell(edges, 0, out plane, null);
            foreach (Tile t in tiles)
                Prefit(t, dom);
            foreach (Tile t in tiles)
                Cell(t);
            // tiles on a strip face are dropped, and every virtual tile at the same spot with them
            HashSet<Vector3> lost = new HashSet<Vector3>();
            // A real tile on a strip face is emptied and its position kept, so that virtual tiles
            // at the same position are emptied by the next loop.
            foreach (Tile t in tiles)
                if (!t.Virtual && OnStripFace(t))
                {
                    t.State = State.Empty;
                    lost.Add(t.W.P);
                }
            foreach (Tile t in tiles)
                if (t.Virtual && lost.Contains(t.W.P))
                    t.State = State.Empty;
            // Only tiles that are not lost and whose state orders above Empty are placed.
            foreach (Tile t in tiles)
                if (!t.Lost && t.State > State.Empty)
                    Place(t);
            Regrow();

            Strips();
            Twins();
            AddCap(shell);

            // Fill runs only for overlays with FillHull, no tile loss and no occupied points.
            if (S.Overlay && S.FillHull && S.TileLoss == 0f && (S.Occupied == null || S.Occupied.Length == 0))
                Fill();

            Emit(result, outlines);
            result.HitTileLimit = hitLimit;
            result.Colliders = Colliders();
            return result;
        }

        private Vector3 V(Walker w)
        {
            // Perpendicular to the walker's U and N, with vSign keeping it on the same side as
            // decalV.
            return Vector3.Cross(w.U, w.N) * vSign;
        }

        private bool Inside(Vector3 p, float margin)
        {
            Vector3 d = p - origin;
            // A rectangle test in the decal's U and V axes, ignoring depth along the normal. With
            // Width 1 and margin 0, 0.5 along U is inside and 0.5002 is outside.
            return Math.Abs(Vector3.Dot(d, decalU)) <= S.Width / 2 + margin + 1e-4f
                && Math.Abs(Vector3.Dot(d, decalV)) <= S.Height / 2 + margin + 1e-4f;
        }

        // An unrolled footprint is measured on the lattice, against footW and footH, not in space.
        private bool InFoot(Vector2 lattice, Vector3 c, float margin)
        {
            if (!S.Unrolled)
                return Inside(c, margin);
            // With footW 3.14 and margin 0, a lattice x of 1.5 is inside and 1.6 is outside.
            return Math.Abs(lattice.x) <= footW / 2 + margin + 1e-4f && Math.Abs(lattice.y) <= footH / 2 + margin + 1e-4f;
        }

        private bool InFoot(int a, int b, Vector3 c, float margin)
        {
            // The lattice position comes from the pattern for indices a and b.
            return InFoot(pat.Position(a, b), c, margin);
        }

        // ----- the cut lines, and the keep-out where nothing is tileable -----

        private bool HasClip
        {
            // Only clip planes and cover regions count; cut planes alone do not make a clip.
            get { return (S.ClipPlanes != null && S.ClipPlanes.Length > 0) || (S.Regions != null && S.Regions.Length > 0); }
        }

        // A cover's outline rasterised once into cells, each holding the edges near it and whether its centre is inside.
        private RegionGrid GridOf(CoverRegion r)
        {
            RegionGrid g;
            // Grids are cached per region for the builder's lifetime, so each outline is
            // rasterised once.
            if (regionGrids.TryGetValue(r, out g))
                return g;
            // Cells are at least 2.5 tiles or 5 cm wide.
            float cellSize = Math.Max(2.5f * s, 0.05f);
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector2[] loop in r.Loops)
                foreach (Vector2 q in loop)
                {
                    minX = Math.Min(minX, q.x); minY = Math.Min(minY, q.y);
                    maxX = Math.Max(maxX, q.x); maxY = Math.Max(maxY, q.y);
                }
            // The minimum is pushed out two cells and the counts get 3 extra. An extent of 1.0
            // with cells of 0.5 gives (2/0.5) + 3 = 7 cells.
            minX -= 2 * cellSize; minY -= 2 * cellSize;
            g = new RegionGrid
            {
                X0 = minX, Y0 = minY, Cell = cellSize,
                W = (int)((maxX - minX) / cellSize) + 3, H = (int)((maxY - minY) / cellSize) + 3
            };
            g.Edges = new List<(Vector2, Vector2)>[g.W * g.H];
            g.Inside = new bool[g.W * g.H];
            for (int k = 0; k < g.Edges.Length; k++)
                g.Edges[k] = new List<(Vector2, Vector2)>();
            foreach (Vector2[] loop in r.Loops)
            {
                // j trails m, so (q, p) also covers the closing edge from the last point back to
                // the first.
                int m = 0, j = loop.Length - 1;
                while (m < loop.Length)
                {
                    Vector2 q = loop[j], p = loop[m];
                    // Each edge is listed in every cell its bounding box touches, widened by one
                    // cell each way and clamped to the grid.
                    int cx0 = Math.Max(0, (int)((Math.Min(q.x, p.x) - minX) / cellSize) - 1);
                    int cx1 = Math.Min(g.W - 1, (int)((Math.Max(q.x, p.x) - minX) / cellSize) + 1);
                    int cy0 = Math.Max(0, (int)((Math.Min(q.y, p.y) - minY) / cellSize) - 1);
                    int cy1 = Math.Min(g.H - 1, (int)((Math.Max(q.y, p.y) - minY) / cellSize) + 1);
                    for (int cx = cx0; cx <= cx1; cx++)
                        for (int cy = cy0; cy <= cy1; cy++)
                            g.Edges[cy * g.W + cx].Add((q, p));
                    j = m;
                    m++;
                }
            }
            // the inside test at each cell's centre
            for (int cx = 0; cx < g.W; cx++)
                for (int cy = 0; cy < g.H; cy++)
                {
                    Vector2 c = new Vector2(minX + (cx + 0.5f) * cellSize, minY + (cy + 0.5f) * cellSize);
                    bool inside = false;
                    foreach (Vector2[] loop in r.Loops)
                    {
                        int m = 0, j = loop.Length - 1;
                        while (m < loop.Length)
                        {
                            Vector2 q = loop[j], p = loop[m];
                            // Even-odd ray test. All loops toggle the same flag, so a loop inside
                            // another counts as a hole.
                            if ((p.y > c.y) != (q.y > c.y) && c.x < p.x + (c.y - p.y) * (q.x - p.x) / (q.y - p.y))
                                inside = !inside;
                            j = m;
                            m++;
                        }
                    }
                    g.Inside[cy * g.W + cx] = inside;
                }
            regionGrids[r] = g;
            return g;
        }

        // distance to the outline measured against the edges listed in the point's cell, capped at one cell, and one
        // cell off the grid. negative means the point is inside
        private float RegionDistFast(CoverRegion r, Vector3 p, out Vector4 plane)
        {
            // The domain planes give the largest plane distance and its plane, as in RegionDist.
            plane = default(Vector4);
            float best = float.MinValue;
            if (r.Domain != null)
                foreach (Vector4 dp in r.Domain)
                {
                    float m = dp.x * p.x + dp.y * p.y + dp.z * p.z + dp.w;
                    if (m > best)
                    {
                        best = m;
                        plane = dp;
                    }
                }
            RegionGrid g = GridOf(r);
            Vector3 d = p - r.O;
            Vector2 q = new Vector2(Vector3.Dot(d, r.A), Vector3.Dot(d, r.B));
            int cx = (int)Math.Floor((q.x - g.X0) / g.Cell), cy = (int)Math.Floor((q.y - g.Y0) / g.Cell);
            // A point off the grid counts as at least one cell outside.
            if (cx < 0 || cy < 0 || cx >= g.W || cy >= g.H)
                return Math.Max(best, g.Cell);
            Vector2 c = new Vector2(g.X0 + (cx + 0.5f) * g.Cell, g.Y0 + (cy + 0.5f) * g.Cell);
            bool inside = g.Inside[cy * g.W + cx];
            // Starting at one cell squared caps the edge distance at one cell.
            float bestSq = g.Cell * g.Cell;
            Vector2 a = default, b = default;
            bool found = false;
            foreach ((Vector2 pe, Vector2 pf) in g.Edges[cy * g.W + cx])
            {
                // Inside starts as the cell centre's flag and flips for each listed edge the
                // segment from the centre to the point crosses.
                if (SegmentsCross(c, q, pe, pf))
                    inside = !inside;
                Vector2 e = pf - pe;
                float par = e.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector2.Dot(q - pe, e) / e.sqrMagnitude) : 0f;
                float dd = (pe + e * par - q).sqrMagnitude;
                if (dd < bestSq)
                {
                    bestSq = dd;
                    a = pe;
                    b = pf;
                    found = true;
                }
            }
            float near = (inside ? -1f : 1f) * Mathf.Sqrt(bestSq);
            // A positive domain distance wins when it is farther out than the outline distance.
            if (best > 0f && best > near)
                return best;
            // No listed edge lies within one cell, so no edge plane is made and ±one cell is
            // returned.
            if (!found)
            {
                plane = default;
                return near;
            }
            Vector3 nr = Vector3.Cross(r.A, r.B);
            Vector3 bp = r.O + r.A * a.x + r.B * a.y;
            // The edge direction crossed with the face normal gives an in-plane normal to the
            // edge; for a zero-length edge the direction to the point is used instead.
            Vector3 edge = Vector3.Cross(r.A * (b.x - a.x) + r.B * (b.y - a.y), nr);
            if (edge.sqrMagnitude < 1e-12f)
                edge = r.A * (q.x - a.x) + r.B * (q.y - a.y);
            edge.Normalize();
            // The normal is flipped so the plane is positive outside the outline and negative
            // inside.
            if (inside == Vector3.Dot(edge, p - bp) > 0f)
                edge = -edge;
            plane = new Vector4(edge.x, edge.y, edge.z, -Vector3.Dot(edge, bp));
            return near;
        }

        // proper crossing, endpoints count once and collinear overlaps never toggle
        private static bool SegmentsCross(Vector2 p, Vector2 q, Vector2 a, Vector2 b)
        {
            float Cross(Vector2 o, Vector2 u, Vector2 v) { return (u.x - o.x) * (v.y - o.y) - (u.y - o.y) * (v.x - o.x); }
            float d1 = Cross(a, b, p), d2 = Cross(a, b, q);
            float d3 = Cross(p, q, a), d4 = Cross(p, q, b);
            // d1 and d2 say on which side of ab the points p and q lie, and d3 and d4 say on which
            // side of pq the points a and b lie; zero counts as not positive, so a touched
            // endpoint falls on one side only.
            return ((d1 > 0f) != (d2 > 0f)) && !((d3 > 0f) == (d4 > 0f));
        }

        // signed distance to the clip: the nearest of the clip planes and cover regions
        private float ClipDist(Vector3 p)
        {
            // With no clip, the start is MinValue, so only the cuts can move it and a point with
            // neither is always inside.
            float best = float.MinValue;
            if (HasClip)
            {
                // With a clip, the smallest distance over planes and regions is kept.
                best = float.MaxValue;
                if (S.ClipPlanes != null)
                    foreach (Vector4 pl in S.ClipPlanes)
                        best = Math.Min(best, pl.x * p.x + pl.y * p.y + pl.z * p.z + pl.w);
                if (S.Regions != null)
                    foreach (CoverRegion r in S.Regions)
                    {
                        Vector4 unused;
                        best = Math.Min(best, RegionDistFast(r, p, out unused));
                    }
            }
            // the cut planes can only push it further out
            if (cuts != null)
                foreach (Vector4 pl in cuts)
                    best = Math.Max(best, pl.x * p.x + pl.y * p.y + pl.z * p.z + pl.w);
            // Clip -0.2 with a cut at 0.1 gives 0.1, which is outside.
            return best;
        }

        private bool InClip(Vector3 p, float margin)
        {
            // A point counts as inside up to margin plus 0.1 mm.
            return ClipDist(p) <= margin + 1e-4f;
        }

        // along the face plane, signed distance to the outline in metres, negative inside. The plane of the
        // nearest edge, facing out of the outline, goes back too
        public static float RegionDist(CoverRegion r, Vector3 p, out Vector4 plane)
        {
            plane = default(Vector4);
            float best = float.MinValue;
            if (r.Domain != null)
                foreach (Vector4 dp in r.Domain)
                {
                    float m = dp.x * p.x + dp.y * p.y + dp.z * p.z + dp.w;
                    if (m > best)
                    {
                        best = m;
                        plane = dp;
                    }
                }
            // Unlike RegionDistFast, every edge of every loop is scanned and the distance has no
            // one-cell cap.
            Vector3 d = p - r.O;
            Vector2 q = new Vector2(Vector3.Dot(d, r.A), Vector3.Dot(d, r.B));
            bool inside = false;
            float bestSq = float.MaxValue;
            Vector2 ba = default, bb = default;
            foreach (Vector2[] loop in r.Loops)
            {
                int m = 0, j = loop.Length - 1;
                while (m < loop.Length)
                {
                    Vector2 a = loop[j], b = loop[m];
                    if ((b.y > q.y) != (a.y > q.y) && q.x < a.x + (q.y - a.y) * (b.x - a.x) / (b.y - a.y))
                        inside = !inside;
                    Vector2 e = b - a;
                    float par = e.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector2.Dot(q - a, e) / e.sqrMagnitude) : 0f;
                    float dd = (a + e * par - q).sqrMagnitude;
                    if (dd < bestSq)
                    {
                        bestSq = dd;
                        ba = a;
                        bb = b;
                    }
                    j = m;
                    m++;
                }
            }
            // Negative inside, positive outside, with magnitude the distance to the nearest edge
            // segment.
            float near = (inside ? -1f : 1f) * Mathf.Sqrt(bestSq);
            if (best > 0f && best > near)
                return best;
            Vector3 nr = Vector3.Cross(r.A, r.B);
            Vector3 bp = r.O + r.A * ba.x + r.B * ba.y;
            Vector3 edge = Vector3.Cross(r.A * (bb.x - ba.x) + r.B * (bb.y - ba.y), nr);
            if (edge.sqrMagnitude < 1e-12f)
                edge = r.A * (q.x - ba.x) + r.B * (q.y - ba.y);
            edge.Normalize();
            float toP = Vector3.Dot(edge, p - bp);
            if (inside == toP > 0f)
                edge = -edge;
            plane = new Vector4(edge.x, edge.y, edge.z, -Vector3.Dot(edge, bp));
            return near;
        }

        private static Vector3 Tangent(Vector3 dir, Vector3 n)
        {
            Vector3 t = dir - n * Vector3.Dot(dir, n);
            // Projects dir into the plane of n and normalises it, or returns zero when almost
            // nothing is left.
            return t.sqrMagnitude < 1e-8f ? Vector3.zero : t.normalized;
        }

        private static long LatticeKey(int a, int b)
        {
            // a fills the high 32 bits and b the low 32 as unsigned, so (1, -1) gives 0x1FFFFFFFF.
            return ((long)a << 32) ^ (uint)b;
        }

        private static long SiteKey(int a, int b, int r)
        {
            // Each region shifts a by 4,000,000, so keys of different regions stay apart while |a|
            // is below 2,000,000.
            return LatticeKey(a + r * 4000000, b);
        }

        private static long HashKey(int x, int y, int z)
        {
            // Each coordinate is masked to 21 bits: x in bits 42–62, y in bits 21–41, z in bits
            // 0–20. Negatives wrap into those bits, and coordinates that differ by 2^21 share a
            // key.
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (uint)(z & 0x1FFFFF);
        }

        private static int Hash(int a, int b, int salt)
        {
            unchecked
            {
                // An unchecked multiply-xor mix of the three inputs; the final mask keeps the
                // result non-negative.
                int h = a * 73856093 ^ b * 19349663 ^ salt * 83492791;
                h = (h ^ (h >> 13)) * 1274126177;
                return (h ^ (h >> 16)) & 0x7FFFFFFF;
            }
        }
    }
}
