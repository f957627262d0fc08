/*
 * Lays tiles over a surface by flood-filling a 2D lattice outward from a start walker, then gives
 * uncovered bodies and islands their own numbered regions, and builds plain skin meshes as an
 * alternative to tiles. Flood runs breadth-first over lattice sites, walking each neighbour step
 * across the surface and falling back to a flat placement when a walk fails. FloodMissedBodies and
 * FloodIslands each pick seeds, bump the shared region counter, set regionBody and call Flood,
 * then reset regionBody to -1. The static helpers classify faces and keep-out boxes, and
 * BuildVisualSkin and RunSkin turn wrapped triangles into lifted, normal-binned meshes that share
 * one SkinState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AblatorDecals
{
    public partial class TileBuilder
    {
        // Every tile grid flood-fills outward. Placement stops at the patch edge, at the
        // clip limit, or at an existing neighbour.
        void Flood(Walker start, int a0, int b0)
        {
            // every grid member is marked the moment we know it, so the neighbour test below
            // asks "is this site taken?" instead of re-deriving positions from scratch
            var done = new HashSet<long> { LatticeKey(a0, b0) }; var work = new Queue<Tile>();
            // The start walker's U goes through Lock with its normal before anything is placed,
            // and every later tile walks from a copy of a queued tile's walker.
            start.U = Lock(start.U, start.N);
            Tile first = AddTile(a0, b0, start, start.P, false);
            // If the start site can't be placed, nothing is laid and the lattice stays empty for
            // this call.
            if (first == null) return;
            // Only tiles whose Floods flag is set spread to neighbours; others are placed but
            // never dequeued.
            if (first.Floods) work.Enqueue(first);
            // With StraightBorder the footprint test is shrunk by the inset, so tiles stop a full
            // step short of the patch edge.
            float inset = S.StraightBorder ? s : 0f;
            while (work.Count > 0 && !hitLimit)
            {
                Tile t = work.Dequeue();
                // A queued tile can be marked dead before its turn, for example when it was a
                // reservation that a later claim replaced; the inner loop also stops once the
                // current tile dies.
                if (t.Dead) continue;
                for (int i = 0; i < pat.StepVec.Length && !hitLimit && !t.Dead; i++)
                {
                    // Neighbour lattice indices come from the pattern's step tables, which run
                    // parallel to StepVec.
                    int na = t.A + pat.StepA[i], nb = t.B + pat.StepB[i];
                    long key = LatticeKey(na, nb);
                    Tile virt = null;
                    bool seen = done.Contains(key);
                    // A site already in done is normally skipped; only with Cockpit set can it be
                    // looked at again, and then only to replace a reservation.
                    if (seen)
                    {
                        if (!Cockpit) continue; // another grid owns this site, or we have walked it
                        // a walked site may still replace a short reservation
                        Tile prior;
                        // With a tile at this site in the current region, go on only if it is
                        // virtual, does not flood and is alive; with no tile there, go on only
                        // when claimDot is not zero.
                        if (tileAt.TryGetValue(SiteKey(na, nb, region), out prior)
                            ? !prior.Virtual || prior.Floods || prior.Dead
                            : claimDot == 0f) continue;
                        virt = prior;
                    }
                    Walker step = t.W; Vector2 d = pat.StepVec[i]; float len = d.magnitude;
                    // Walk moves a copy of the tile's walker along the unit step direction for the
                    // step's length; turn is kept for Snap in the failed-walk branch.
                    if (Walk(ref step, d / len, len, out float turn))
                    {
                        if (seen)
                        {
                            // A replacement must pass the same footprint, clip and taken tests,
                            // stay on the owner of the tile it was walked from, and not face away
                            // from the reservation it replaces.
                            if (InFoot(na, nb, step.P, inset) && InClip(step.P, s) && !Taken(step.P, step.N) &&
                                OwnerAt(step) == OwnerAt(t.W) &&
                                !(virt != null && Vector3.Dot(virt.N, step.N) <= 0f))
                            {
                                // Replace only the short reservation; it comes back if the claim fails.
                                if (virt != null) Remove(virt);
                                // On a failed claim the site is given up for this neighbour; done
                                // already holds it, so no other branch retries it.
                                if (!Claim(na, nb, step.P, step.N)) { if (virt != null) Revive(virt); continue; }
                                Tile made = AddTile(na, nb, step, step.P, false);
                                if (made != null && made.Floods) work.Enqueue(made);
                            }
                            continue;
                        }
                        // The site is marked before the tests below, so a rejected site is never
                        // tried again from another neighbour in this flood, except through the
                        // Cockpit path.
                        done.Add(key);
                        // the footprint must fit, lie inside the clip and not sit on a taken or
                        // enclosed spot before the site is claimed
                        if (InFoot(na, nb, step.P, inset) && InClip(step.P, s) && !Taken(step.P, step.N) &&
                            (regionBody < 0 || !Enclosed(step.P, step.N)) && Claim(na, nb, step.P, step.N))
                        {
                            Tile made = AddTile(na, nb, step, step.P, false);
                            if (made != null && made.Floods) work.Enqueue(made);
                        }
                    }
                    else
                    {
                        // a failed step: swing the walker onto the face's own plane and place there
                        if (seen) continue;
                        // When the walk fails, the tile is placed on a plane instead: if the face
                        // normal F leans within about 45 degrees of N (dot above 0.7) and gives a
                        // usable tangent, the walker turns onto the face plane.
                        Walker edge = t.W;
                        Vector3 edgeDir = Tangent(edge.U, edge.F);
                        if (edgeDir != Vector3.zero && Vector3.Dot(edge.F, edge.N) > 0.7f)
                        {
                            edge.N = edge.F; edge.U = edgeDir;
                        }
                        // The neighbour position is the step vector laid flat on the walker's U
                        // and V axes from its point, with no surface walk.
                        Vector3 q = edge.P + edge.U * d.x + V(edge) * d.y;
                        if (!InFoot(na, nb, q, inset) || !InClip(q, s) || Taken(q, edge.N)) continue;
                        if (regionBody >= 0 && Enclosed(q, edge.N)) continue;
                        // Here the site is marked only after the cheap tests pass, so a site
                        // rejected above stays open for another neighbour's attempt.
                        done.Add(key);
                        // Snap may move q and the walker; its result decides below whether this
                        // tile may keep spreading.
                        bool consumed = Snap(ref edge, ref q, q - edge.P, turn);
                        if (!Claim(na, nb, q, edge.N)) continue;
                        // The last argument is true here and false for walked tiles, marking this
                        // one as placed by the flat fallback.
                        Tile made = AddTile(na, nb, edge, q, true);
                        // A fallback tile spreads only if Snap consumed the step and its centre
                        // lies inside the footprint and clip with no inset at all.
                        if (made != null && consumed && InFoot(na, nb, q, 0f) && InClip(q, 0f))
                        {
                            made.Floods = true; work.Enqueue(made);
                        }
                    }
                }
            }
            // Dead tiles, such as replaced reservations, are purged only once the whole flood has
            // ended, so indices stay stable during it.
            tiles.RemoveAll(x => x.Dead);
        }

        // Bodies beside the laid tiles that no tile reached start jigsaw spaces of their own,
        // each joined onto the nearest tile's lattice.
        void FloodMissedBodies()
        {
            // Without owner data no body can be told apart, so nothing is added.
            if (!surface.HasOwners) return;
            // stamp each tile with the owner of the surface under its centre
            foreach (Tile t in tiles)
                t.Body = surface.Closest(t.W.P, 0.02f, t.W.N, 0f, out SurfaceHit under) ? under.Owner : -1;
            // Array.TrueForAll on an empty array is true, so an empty SeparateOwner also counts as
            // the whole part.
            bool wholePart = S.SeparateOwner != null && Array.TrueForAll(S.SeparateOwner, x => x);
            // walked holds bodies under real tiles, and arrived holds bodies found beside laid
            // tiles; a tile with no surface under its centre adds -1 to walked.
            var walked = new HashSet<int>(); var arrived = new HashSet<int>();
            foreach (Tile t in tiles)
                if (!t.Virtual) walked.Add(t.Body);
            // a body counts as missed when a probe of one of its triangles lies beside laid tiles
            for (int tri = 0; tri < surface.TriangleSlots; tri++)
            {
                // The start body, bodies already holding real tiles (unless whole-part), bodies
                // already found and faces outside the wrap are not probed.
                if (!surface.Triangle(tri, out Vector3 ta, out Vector3 tb, out Vector3 tc, out Vector3 fn, out int owner) ||
                    owner == startBody || (walked.Contains(owner) && !wholePart) || arrived.Contains(owner) ||
                    !wrapIn[tri]) continue;
                foreach (Vector3 probe in new[] { ta, tb, tc, (ta + tb + tc) / 3f })
                {
                    if (!InClip(probe, 0f)) continue;
                    // A probe counts only when some tile lies within EmptyGrow·s of it.
                    if (Near(probe, EmptyGrow * s).Count == 0) continue; // nothing laid nearby
                    if (Enclosed(probe, fn)) continue;
                    arrived.Add(owner);
                    break;
                }
            }
            // With no arrived body there is nothing to seed.
            if (arrived.Count == 0) return;
            // pool keeps seeds whose region ended empty, so nearby sources are dropped in later
            // rounds.
            var pool = new List<Vector3>();               // sources that started no space
            var sources = new List<(Vector3 q, Vector3 n, int owner)>();
            for (int tri = 0; tri < surface.TriangleSlots; tri++)
            {
                if (!surface.Triangle(tri, out Vector3 ta, out Vector3 tb, out Vector3 tc,
                    out Vector3 fn, out int owner) || !arrived.Contains(owner)) continue;
                if (!wrapIn[tri]) continue;
                // corners, edge midpoints and the centroid may all start a space
                foreach (Vector3 probe in new[] { ta, tb, tc, (ta + tb) / 2f, (tb + tc) / 2f, (tc + ta) / 2f, (ta + tb + tc) / 3f })
                {
                    if (!InClip(probe, 0f)) continue;
                    // Unless the layout is unrolled, a source must also be inside the decal
                    // outline.
                    if (!S.Unrolled && !Inside(probe, 0f)) continue;
                    if (InKeepOut(probe)) continue;
                    if (Enclosed(probe, fn)) continue;
                    // In whole-part mode, spots that Thin rejects for this owner are left out.
                    if (wholePart && Thin(probe, fn, owner)) continue;
                    sources.Add((probe, fn, owner));
                }
            }
            // an already walked body must show enough bare area away from the ship skin
            var bare = new Dictionary<int, float>();
            // nearMain is true when a live region-0 tile within 1.2·s faces roughly the same way
            // (normal dot above 0.5).
            Func<Vector3, Vector3, bool> nearMain = (q, n) => Near(q, 1.2f * s).Exists(t => !t.Dead && t.Region == 0 && Vector3.Dot(t.N, n) > 0.5f);
            for (int tri = 0; tri < surface.TriangleSlots; tri++)
            {
                if (!surface.Triangle(tri, out Vector3 ta, out Vector3 tb, out Vector3 tc, out Vector3 fn, out int owner)
                    || !walked.Contains(owner) || !arrived.Contains(owner) || !wrapIn[tri]) continue;
                Vector3 cc = (ta + tb + tc) / 3f;
                if (!InClip(cc, 0f) || Enclosed(cc, fn) || nearMain(cc, fn)) continue;
                // Triangle area is half the cross product's length; a right triangle with legs 1
                // and 2 adds 1.0 to its body's bare total.
                bare[owner] = (bare.TryGetValue(owner, out float a) ? a : 0f) + 0.5f * Vector3.Cross(tb - ta, tc - ta).magnitude;
            }
            // Sources on walked bodies survive only with bare area of at least 20 *
            // CellArea and no main tile nearby.
            sources.RemoveAll(sp => walked.Contains(sp.owner) && (!bare.TryGetValue(sp.owner, out float b) || b < 20f * pat.CellArea || nearMain(sp.q, sp.n)));
            // in order, and the closest anchor wins
            for (int g = 0; g < 48 && !hitLimit && sources.Count > 0; g++)
            {
                // best starts at the search radius, so only tiles closer than any anchor found so
                // far can win this round.
                float best = EmptyGrow * s;
                Vector3 seedN = default, seed = default; Tile anchor = null;
                int body = -1;
                // Iterating backwards lets sources be removed in place without skipping entries.
                for (int k = sources.Count - 1; k >= 0; k--)
                {
                    var (q, n, owner) = sources[k];
                    // 0.5625·s² is (0.75·s)², so any source within 0.75·s of a seed that already
                    // failed is dropped.
                    if (pool.Exists(f => (f - q).sqrMagnitude < 0.5625f * s * s)) { sources.RemoveAt(k); continue; }
                    // gap starts at the round's best, so nn is set only by a tile closer than
                    // every anchor found so far.
                    Tile nn = null; float gap = best; bool aligned = false;
                    foreach (Tile o in Near(q, EmptyGrow * s)) { if (o.Dead) continue;
                        float d = (o.C - q).magnitude;
                        // A same-body tile, or a main-region tile on a walked body, within 0.75·s
                        // and facing the same way means the source is already covered.
                        if (BodyOf(o.Region) == owner || (o.Region == 0 && walked.Contains(owner)))
                        { if (d < 0.75f * s && Vector3.Dot(o.N, n) > 0.5f) { aligned = true; break; } }
                        if (d < gap) { gap = d; nn = o; }
                    }
                    // Otherwise the source becomes the round's candidate if its nearest tile beats
                    // best and the point, mapped onto that tile's lattice position, lies in the
                    // footprint.
                    if (aligned) sources.RemoveAt(k); // a tile's own ring already covers it
                    else if (nn != null && InFoot(pat.Position(nn.A, nn.B) + To2(nn, q), q, 0f))
                    { best = gap; seed = q; seedN = n; anchor = nn; body = owner; }
                }
                // No source has an anchor left in reach, so the rounds end early; at most 48
                // rounds run.
                if (anchor == null) break;
                // The new region records its body, and Flood sees regionBody set, which turns on
                // its Enclosed tests.
                region++; regionBodies.Add(body); regionBody = body;
                // start ON the anchor's own lattice: the flood then joins its sheet exactly
                Vector2 dv = To2(anchor, seed);
                // Cramer's rule solves dv = ua·E1 + ub·E2; with E1 = (1,0), E2 = (0,1) and dv =
                // (2.4, -0.6), den is 1, ua rounds 2.4 to 2 and ub rounds -0.6 to -1.
                float den = pat.E1.x * pat.E2.y - pat.E1.y * pat.E2.x;
                int ua = Mathf.RoundToInt((dv.x * pat.E2.y - dv.y * pat.E2.x) / den);
                int ub = Mathf.RoundToInt((pat.E1.x * dv.y - pat.E1.y * dv.x) / den);
                // try the nearest lattice site, then its neighbours, until one floods
                bool got = false;
                // o = -1 tries the rounded site itself, then each step neighbour of it, stopping
                // at the first that floods.
                for (int o = -1; o < pat.StepA.Length && !got; o++)
                {
                    int la = anchor.A + ua + (o < 0 ? 0 : pat.StepA[o]);
                    int lb = anchor.B + ub + (o < 0 ? 0 : pat.StepB[o]);
                    Vector2 lv = pat.Position(la, lb) - pat.Position(anchor.A, anchor.B);
                    // The candidate site is placed on the anchor's tangent plane at its lattice
                    // offset, then a ray cast along -N from half a cell above picks up the body's
                    // surface.
                    Vector3 place = anchor.C + anchor.U * lv.x + anchor.V * lv.y;
                    // sample the body's own surface under the site and start from that normal
                    if (surface.Raycast(place + anchor.N * (0.5f * s), -anchor.N, EmptyGrow * s, 0.17f, out SurfaceHit h, true)
                        && h.Owner == body
                        && Vector3.Dot(h.FaceN, seedN) >= 0.9f && !Taken(h.P, h.N) && !Enclosed(h.P, h.FaceN))
                    {
                        // The anchor's U is carried onto the hit normal so the new sheet keeps its
                        // tile direction; the decal's U is the fallback.
                        Vector3 to = Carry(anchor.U, anchor.N, h.N);
                        if (to == Vector3.zero) to = Tangent(decalU, h.N);
                        if (to == Vector3.zero) continue; // this site is hopeless
                        Flood(new Walker { P = h.P, N = h.N, U = to, F = h.FaceN }, la, lb);
                        got = true;
                    }
                }
                // If no lattice site worked, the flood starts from the surface point nearest the
                // seed, but at the anchor's own lattice indices.
                if (!got && surface.Closest(seed, 0.05f, seedN, 0.3f, out SurfaceHit hit) && hit.Owner == body && !Taken(hit.P, hit.N))
                {
                    Vector3 up = Tangent(anchor.U, hit.N); if (up == Vector3.zero) up = Tangent(decalU, hit.N);
                    if (up != Vector3.zero) Flood(new Walker { P = hit.P, N = hit.N, U = up, F = hit.FaceN }, anchor.A, anchor.B);
                }
                // An empty region pools its seed; a region that placed tiles on a body first
                // adopted here, and not walked, removes that body's region-0 tiles.
                if (!tiles.Exists(t => t.Region == region)) pool.Add(seed);
                // a body first reached here is adopted whole: its ship-skin tiles go
                else if (ownBodies.Add(body) && !walked.Contains(body))
                    foreach (Tile o in tiles) if (o.Region == 0 && o.Body == body && !o.Dead) Remove(o);
            }
            // Tiles removed during adoption are purged once, after every round.
            tiles.RemoveAll(x => x.Dead);
            // Resetting regionBody turns Flood's Enclosed tests off again for any later caller.
            regionBody = -1;
        }

        // Surface patches no flood reached start spaces of their own, skipping sites
        // already taken so the ship skin is never overlapped.
        void FloodIslands()
        {
            // islandFlood is set for the whole pass and cleared at the end, so code that reads it
            // sees island seeding.
            islandFlood = true;
            // without regions only the start body's own faces, off the tank axis, may seed
            bool boxed = S.Regions == null || S.Regions.Length == 0;
            // A tank axis counts only when its squared length exceeds 0.5, so a zero axis disables
            // the axis test below.
            Vector3 awayAxis = S.TankAxis.sqrMagnitude > 0.5f ? S.TankAxis.normalized : Vector3.zero;
            var starts = new List<(Vector3 q, Vector3 n)>();
            for (int tri = 0; tri < surface.TriangleSlots; tri++)
            {
                if (!surface.Triangle(tri, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 fn, out int owner) || !wrapIn[tri]) continue;
                // Triangles listed in shellTris never seed an island.
                if (shellTris != null && shellTris.Contains(tri)) continue; // a vanilla window stays dormant
                // Without regions, a seed must be on the start body, have its centroid inside the
                // outline, and not face within about 23 degrees of the tank axis (dot at most
                // 0.92).
                if (boxed && !(owner == startBody && (awayAxis == Vector3.zero ||
                    Math.Abs(Vector3.Dot(fn, awayAxis)) <= 0.92f) && Inside((a + b + c) / 3f, 0f))) continue;
                // Without regions only the centroid is probed; otherwise edge midpoints are tried
                // too.
                foreach (Vector3 p in boxed
                    ? new[] { (a + b + c) / 3f }
                    : new[] { (a + b + c) / 3f, (a + b) / 2f, (b + c) / 2f, (c + a) / 2f })
                {
                    // Only points whose ClipDist is below -0.3·s are kept.
                    if (ClipDist(p) >= -0.3f * s) continue;
                    if (InKeepOut(p) || Enclosed(p, fn)) continue;
                    starts.Add((p, fn));
                }
            }
            // At most 64 islands are started.
            for (int guard = 0; guard < 64 && starts.Count > 0 && !hitLimit; guard++)
            {
                // an upcoming space's own walk may cover its neighbours before their turn
                starts.RemoveAll(sp => Near(sp.q, 0.75f * s).Exists(t => !t.Dead && Vector3.Dot(t.N, sp.n) > 0.5f));
                if (starts.Count == 0) break;
                // Starts are taken in triangle order.
                var (q0, n) = starts[0];
                starts.RemoveAt(0);
                if (!surface.Closest(q0, 0.05f, n, 0.3f, out SurfaceHit h)) continue;
                if (Obstacle(h.Owner) || !wrapIn[h.Triangle]) continue;
                // The boxed checks are repeated on the hit, since the nearest surface may belong
                // to another owner.
                if (boxed && (h.Owner != startBody || Thin(q0, n, h.Owner))) continue;
                // The decal's U is projected onto the hit normal, with V as the fallback when U is
                // parallel to the normal.
                Vector3 up = Tangent(decalU, h.N);
                if (up == Vector3.zero) up = Tangent(decalV, h.N);
                if (up == Vector3.zero) continue;
                region++; regionBodies.Add(h.Owner); regionBody = h.Owner;
                // Each island starts a fresh lattice at indices 0, 0, unrelated to other regions.
                Flood(new Walker { P = h.P, N = h.N, U = up, F = h.FaceN }, 0, 0);
                // A failed island removes starts within 0.75·s of its seed ((0.75·s)² is
                // 0.5625·s²) so they are not retried.
                if (!tiles.Exists(t => t.Region == region && !t.Dead))
                    starts.RemoveAll(sp => (sp.q - q0).sqrMagnitude < 0.5625f * s * s);
            }
            tiles.RemoveAll(x => x.Dead);
            regionBody = -1; islandFlood = false;
        }

        public static bool Mk2Hull(string partName)
        {
            // A null name becomes empty and so is never a match.
            string n = (partName ?? "").ToLowerInvariant();
            return n.StartsWith("mk2") && !n.Contains("cockpit") && !n.Contains("cargobay") &&
                   !n.Contains("lander");
        }

        /// <summary>
        /// True only when the node id names neither an airlock nor a hatch and the normalised
        /// direction is within about 45 degrees of the y axis; a zero direction normalises to zero
        /// and gives false.
        /// </summary>
        public static bool FreeNodeCuts(string nodeId, Vector3 partDir) =>
            !(nodeId ?? "").ToLowerInvariant().Contains("airlock") &&
            !(nodeId ?? "").ToLowerInvariant().Contains("hatch") && Mathf.Abs(partDir.normalized.y) > 0.7f;

        // a hatch's keep-out: grown on every axis, its thinnest axis at least 0.14
        public static Vector3 HatchKeepHalf(Vector3 half)
        {
            // a is the index of the smallest half-extent, ties going to x, then y; for (0.5, 0.02,
            // 0.5) it is 1.
            int a = half.x <= half.y && half.x <= half.z ? 0 : (half.y <= half.z ? 1 : 2);
            Vector3 h = new Vector3(half.x + 0.05f, half.y + 0.05f, half.z + 0.05f);
            // Continuing the example, h starts as (0.55, 0.07, 0.55) and its y is raised to 0.14.
            h[a] = Mathf.Max(h[a], 0.14f);
            return h;
        }

        // a fixed window's keep-out: a thin ring past the mesh, its thinnest axis at least 0.14
        public static Vector3 WindowKeepHalf(Vector3 half)
        {
            // Picks the thinnest axis the same way as HatchKeepHalf.
            int a = half.x <= half.y && half.x <= half.z ? 0 : (half.y <= half.z ? 1 : 2);
            Vector3 h = new Vector3(half.x + JointReach, half.y + JointReach, half.z + JointReach);
            // The thinnest axis takes the ungrown half-extent, raised to at least 0.14, not the
            // value grown by JointReach; for (0.3, 0.3, 0.01) z becomes 0.14.
            h[a] = Mathf.Max(half[a], 0.14f);
            return h;
        }

        // a face well outside the door radius that faces radially outward
        public static bool DoorOuterFace(Vector3 a, Vector3 b, Vector3 c, float maxDoorR)
        {
            // The normal is the unnormalised cross product; its length is only used to reject
            // degenerate faces.
            Vector3 ctr = (a + b + c) / 3f, fn = Vector3.Cross(b - a, c - a);
            // The radius is measured in the xz plane, so the door axis is taken as y.
            float rr = Mathf.Sqrt(ctr.x * ctr.x + ctr.z * ctr.z);
            // With maxDoorR = 1, a face needs a centroid radius of at least 0.85 and a normal
            // within about 70 degrees of the outward radial (dot at least 0.35).
            return !(rr < maxDoorR * 0.85f || rr < 1e-6f || fn.sqrMagnitude < 1e-16f) &&
                Vector3.Dot(fn.normalized, new Vector3(ctr.x / rr, 0f, ctr.z / rr)) >= 0.35f;
        }

        // a hull face tipped toward the cargo bay's centre
        public static bool CargoBayInnerFace(Vector3 a, Vector3 b, Vector3 c, Vector3 bayCenter)
        {
            // Degenerate faces with near-zero cross products never count.
            Vector3 fn = Vector3.Cross(b - a, c - a);
            if (fn.sqrMagnitude < 1e-16f) return false;
            fn.Normalize();
            // outward is the offset from the bay centre to the face centroid.
            Vector3 outward = (a + b + c) * (1f / 3f) - bayCenter;
            // A face whose normal is mostly along y counts when it sits more than 0.1 above or
            // below the centre and its normal points back toward it.
            if (Mathf.Abs(fn.y) >= 0.85f)
                return Mathf.Abs(outward.y) > 0.1f && fn.y * outward.y < 0f;
            // Other faces count when their normal is not aimed outward from the centre in xz (dot
            // below 0.15); a centroid on the y axis gives false.
            Vector3 radial = new Vector3(outward.x, 0f, outward.z);
            return radial.sqrMagnitude >= 0.0001f && Vector3.Dot(fn, radial.normalized) < 0.15f;
        }

        // an intake's opening: the forward-facing square ahead of the front, or a wall near
        // the front that faces the axis
        public static bool IntakeOpening(Vector3 a, Vector3 b, Vector3 c,
            Vector3 axisPos, Vector3 fwd, float front)
        {
            Vector3 fn = Vector3.Cross(b - a, c - a);
            if (fn.sqrMagnitude < 1e-16f) return false;
            fn.Normalize();
            // rel is the centroid relative to the axis point; ahead is front minus its distance
            // along fwd.
            Vector3 rel = (a + b + c) / 3f - axisPos;
            float ahead = front - Vector3.Dot(rel, fwd);
            // A face whose normal is within 60 degrees of fwd and whose ahead exceeds MinStrip is
            // part of the square cut.
            if (Vector3.Dot(fn, fwd) > 0.5f && ahead > MinStrip) return true; // the square cut
            // Beyond that, only faces with ahead at most 0.35 can be walls.
            if (ahead > 0.35f) return false;
            // Removing the forward part leaves the radial offset; a wall counts when its normal
            // points back toward the axis (dot below -0.3).
            rel -= fwd * Vector3.Dot(rel, fwd);
            return rel.sqrMagnitude > 1e-4f && Vector3.Dot(fn, rel.normalized) < -0.3f;
        }

        // the overlay's own settings: the host's geometry, UVs and budget, with the
        // angle, size and wrap limits lifted
        public static TileSettings OverlaySettings(TileSettings m)
        {
            // Fields not set here keep the values a new TileSettings starts with; the bin count is
            // capped at 8 and the bin angle kept at least 24 degrees.
            return new TileSettings
            {
                Shape = m.Shape, TileSize = m.TileSize, AngleDeg = 0f, Gap = m.Gap,
                Thickness = m.Thickness, Width = 10000f, Height = 10000f, MaxWrapDeg = 180f,
                StraightBorder = false, TileLoss = m.TileLoss, SurfaceOffset = m.SurfaceOffset,
                BevelWidth = m.BevelWidth, BevelDepth = m.BevelDepth, CornerBendDeg = m.CornerBendDeg,
                FaceBendDeg = m.FaceBendDeg, CurvatureFactor = m.CurvatureFactor, UvMode = m.UvMode,
                AtlasCols = m.AtlasCols, AtlasRows = m.AtlasRows, AtlasRandomRotation = m.AtlasRandomRotation,
                TextureScale = m.TextureScale, TextureAspect = m.TextureAspect,
                MaxTiles = m.MaxTiles, MaxBins = Math.Min(m.MaxBins, 8),
                BinAngleDeg = Math.Max(m.BinAngleDeg, 24f),
                ColliderPatchSize = m.ColliderPatchSize, MaxColliders = m.MaxColliders,
                Seed = m.Seed, Unrolled = true, Overlay = true
            };
        }

        // what the visual skin's vertex helpers share
        struct SkinState
        {
            public TileSettings s;
            /// <summary>
            /// weld maps an integer key to an index in vn, so corners that share a key share one
            /// accumulated normal.
            /// </summary>
            public Dictionary<(int, int, int), int> weld;
            /// <summary>
            /// vn holds one normal per welded corner, normalised once all faces have been added.
            /// </summary>
            public List<Vector3> vn;
            public bool atlas;
            public int cols, rows;
            public float scale;
            public CoverRegion region;
        }

        // A plain visual skin: the part's own triangles that face the decal, lifted just off
        // the hull and binned by normal, with no tiles or joints.
        public static PartTiles BuildVisualSkin(Vector3[] pos, int[] tri, int owner, TileSettings s, Vector3 decalN,
            Vector4[] cuts, Vector3 origin = default, Vector3 decalU = default, Vector3 decalV = default)
        {
            var st = new SkinState { s = s };
            // The state is built first, but nothing is read from it before this null and size
            // check.
            if (pos == null || tri == null || tri.Length < 3) return null;
            // With MaxWrapDeg 180 the cosine is -1, so the wrap test never rejects a face.
            float wrapCos = Mathf.Cos(s.MaxWrapDeg * Mathf.Deg2Rad);
            // With a tank axis the wrap test uses the direction out from the axis; otherwise it
            // uses the face normal itself.
            Vector3 axis = s.TankAxis.sqrMagnitude > 0.5f ? s.TankAxis.normalized : Vector3.zero;
            // Width and height limits apply only for a limited tank with both decal axes given.
            bool limited = s.LimitedTank && decalU.sqrMagnitude > 0.5f && decalV.sqrMagnitude > 0.5f;
            var kept = new List<int>();
            st.weld = new Dictionary<(int, int, int), int>();
            st.vn = new List<Vector3>();
            var corner = new List<int>();
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 p0 = pos[tri[i]], p1 = pos[tri[i + 1]], p2 = pos[tri[i + 2]];
                Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
                if (cross.sqrMagnitude < 1e-16f) continue;
                Vector3 fn = cross.normalized;
                Vector3 cc = (p0 + p1 + p2) / 3f;
                Vector3 radial = axis != Vector3.zero ? Vector3.ProjectOnPlane(cc - s.TankCenter, axis) : Vector3.zero;
                radial = radial.sqrMagnitude > 1e-10f ? radial.normalized : fn;
                // A face is dropped when its radial lies past the wrap angle from the decal
                // normal, or its normal points more than about 127 degrees away from the radial
                // (dot at most -0.6).
                if (Vector3.Dot(radial, decalN) < wrapCos || Vector3.Dot(fn, radial) <= -0.6f) continue;
                bool cut = false;
                if (cuts != null)
                    foreach (Vector4 c in cuts)
                        if (c.x * cc.x + c.y * cc.y + c.z * cc.z + c.w > JointReach) { cut = true; break; }
                // Each cut is a plane (x, y, z, w); a centroid more than JointReach on its
                // positive side is dropped.
                if (cut || SkinKeptOut(cc, ref st)) continue;
                if (limited && (Math.Abs(Vector3.Dot(cc - origin, decalU)) > s.Width / 2f ||
                    Math.Abs(Vector3.Dot(cc - origin, decalV)) > s.Height / 2f)) continue;
                kept.Add(i);
                // The unnormalised cross product is passed on, so each corner's weld gets this
                // face's normal scaled by twice its area.
                corner.Add(Weld(p0, cross, ref st));
                corner.Add(Weld(p1, cross, ref st));
                corner.Add(Weld(p2, cross, ref st));
            }
            if (kept.Count == 0) return null;
            // Normals that summed to almost nothing fall back to the decal normal.
            for (int i = 0; i < st.vn.Count; i++)
                st.vn[i] = st.vn[i].sqrMagnitude > 1e-20f ? st.vn[i].normalized : decalN;
            // The skin sits SurfaceOffset plus at most 0.006 of thickness above the hull; offset
            // 0.002 with thickness 0.01 gives 0.008.
            float lift = s.SurfaceOffset + Mathf.Min(s.Thickness, 0.006f);
            st.atlas = s.UvMode == UvMode.Atlas;
            st.cols = Math.Max(1, s.AtlasCols);
            st.rows = Math.Max(1, s.AtlasRows);
            // Atlas UVs repeat once per tile size (at least 0.01); otherwise once per
            // TextureScale, or 0.5 when TextureScale is not positive.
            st.scale = st.atlas ? 1f / Math.Max(s.TileSize, 0.01f) : s.TextureScale > 0f ? 1f / s.TextureScale : 0.5f;
            var acc = new Acc();
            // With BinAngleDeg 30, binCos is about 0.866, so a face 40 degrees from every bin (dot
            // about 0.766) opens a new bin while there is room.
            float binCos = Mathf.Cos(s.BinAngleDeg * Mathf.Deg2Rad);
            int maxBins = Math.Max(1, s.MaxBins);
            for (int k = 0; k < kept.Count; k++)
            {
                int at = kept[k];
                Vector3 p0 = pos[tri[at]], p1 = pos[tri[at + 1]], p2 = pos[tri[at + 2]];
                Vector3 fn = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                // Each face joins the bin whose running normal sum is closest; once maxBins is
                // reached, it joins the closest bin however far off.
                int bin = -1; float bestDot = -2f;
                for (int b = 0; b < acc.BinSum.Count; b++)
                {
                    float dot = Vector3.Dot(acc.BinSum[b].normalized, fn);
                    if (dot > bestDot) { bestDot = dot; bin = b; }
                }
                if (bin < 0 || (bestDot < binCos && acc.BinSum.Count < maxBins))
                {
                    // Bin area starts at a tiny constant and is not added to below, so visual-skin
                    // bins carry no real area.
                    acc.Bins.Add(new List<int>()); acc.BinSum.Add(Vector3.zero); acc.BinArea.Add(0.0001f);
                    bin = acc.Bins.Count - 1;
                }
                // Sums here are not weighted by area, unlike RunSkin.
                acc.BinSum[bin] += fn;
                int w0 = corner[3 * k], w1 = corner[3 * k + 1], w2 = corner[3 * k + 2];
                // Every triangle gets three new vertices, so UVs follow each face's own normal
                // while the welded normals keep the shading smooth.
                int first = Add(acc, p0 + st.vn[w0] * lift, st.vn[w0], SkinUv(p0, fn, ref st));
                Add(acc, p1 + st.vn[w1] * lift, st.vn[w1], SkinUv(p1, fn, ref st));
                Add(acc, p2 + st.vn[w2] * lift, st.vn[w2], SkinUv(p2, fn, ref st));
                Tri(acc, acc.Bins[bin], first, first + 1, first + 2, fn);
            }
            var binTris = new int[acc.Bins.Count][];
            var binNormals = new Vector3[acc.Bins.Count];
            for (int b = 0; b < binTris.Length; b++)
            {
                binTris[b] = acc.Bins[b].ToArray();
                // A bin whose normals cancel takes the decal normal.
                binNormals[b] = acc.BinSum[b].sqrMagnitude > 1e-12f ? acc.BinSum[b].normalized : decalN;
            }
            // The visual skin has no joints, back faces or tile areas, and reports no covered
            // area.
            return new PartTiles
            {
                Owner = owner, Vertices = acc.V.ToArray(), Normals = acc.N.ToArray(), Uvs = acc.Uv.ToArray(),
                BinTriangles = binTris, BinNormals = binNormals, BinAreas = acc.BinArea.ToArray(),
                JointTriangles = new int[0], BackTriangles = new int[0], TileAreaVectors = new Vector3[0],
                CoveredArea = 0f
            };
        }

        // Settings.Skin: a frame, door, gear or glued part gets a skin in place of tiles. Like
        // BuildVisualSkin, but over this surface's wrapped faces, cut by the cuts, clip, decal
        // limits and keep-out as the tiles would be, and binned per owner body with real areas,
        // since flight shares the heat by them. Each body's skin counts as one tile.
        TileResult RunSkin(TileResult result, List<TileOutline> outlines)
        {
            // One SkinState serves every owner, so corners that weld to the same key share a
            // normal across owners.
            var st = new SkinState
            {
                s = S, weld = new Dictionary<(int, int, int), int>(), vn = new List<Vector3>(),
                atlas = S.UvMode == UvMode.Atlas, cols = Math.Max(1, S.AtlasCols), rows = Math.Max(1, S.AtlasRows)
            };
            // Atlas UVs repeat once per s; other UV modes scale as in BuildVisualSkin.
            st.scale = st.atlas ? 1f / s : S.TextureScale > 0f ? 1f / S.TextureScale : 0.5f;
            var kept = new List<(List<Vector3> poly, Vector3 cc, Vector3 fn, int owner, int[] at)>();
            for (int t = 0; t < wrapIn.Length; t++)
            {
                // Only faces inside the wrap are skinned, and each is split into polygons by
                // SkinPolygons before the tests.
                if (!wrapIn[t] || !surface.Triangle(t, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 fn, out int owner)) continue;
                // a gear's faces inside the hull around it stay bare
                if (S.GearSkin && Enclosed((a + b + c) / 3f, fn)) continue;
                foreach (var poly in SkinPolygons(a, b, c))
                {
                    Vector3 cc = Vector3.zero;
                    foreach (var p in poly) cc += p;
                    cc /= poly.Count;
                    // Each polygon is judged by its vertex average, using the same clip, keep-out
                    // and limited-tank tests as tiles.
                    if (!InClip(cc, 0f) || InKeepOut(cc) || (S.LimitedTank && !Inside(cc, 0f))) continue;
                    var at = new int[poly.Count];
                    // Corners are welded with the face's unit normal, so each face weighs the same
                    // in the smoothed normals.
                    for (int k = 0; k < at.Length; k++) at[k] = Weld(poly[k], fn, ref st);
                    kept.Add((poly, cc, fn, owner, at));
                }
            }
            float lift = S.SurfaceOffset + Mathf.Min(S.Thickness, 0.006f);
            float binCos = Mathf.Cos(S.BinAngleDeg * Mathf.Deg2Rad);
            var accs = new Dictionary<int, Acc>();
            var owners = new List<int>();
            foreach (var (poly, cc, fn, owner, at) in kept)
            {
                // Each owner body gets its own accumulator and mesh; owners records first-seen
                // order for the output.
                if (!accs.TryGetValue(owner, out Acc acc)) { accs[owner] = acc = new Acc(); owners.Add(owner); }
                int bin = -1; float bestDot = -2f;
                for (int b = 0; b < acc.BinSum.Count; b++)
                {
                    float dot = Vector3.Dot(acc.BinSum[b].normalized, fn);
                    if (dot > bestDot) { bestDot = dot; bin = b; }
                }
                // Binning works as in BuildVisualSkin, but per owner and starting from zero area.
                if (bin < 0 || (bestDot < binCos && acc.BinSum.Count < Math.Max(1, S.MaxBins)))
                {
                    acc.Bins.Add(new List<int>()); acc.BinSum.Add(Vector3.zero); acc.BinArea.Add(0f);
                    bin = acc.Bins.Count - 1;
                }
                // first is the index of this polygon's first vertex, so the triangles below can
                // address it.
                int first = acc.V.Count;
                var top = new Vector3[poly.Count];
                for (int k = 0; k < top.Length; k++)
                {
                    // A welded normal that cancelled out falls back to the face normal.
                    Vector3 n = st.vn[at[k]].sqrMagnitude > 1e-20f ? st.vn[at[k]].normalized : fn;
                    top[k] = poly[k] + n * lift;
                    Add(acc, top[k], n, SkinUv(poly[k], fn, ref st));
                }
                float area = 0f;
                // The polygon is fanned from its first corner: a quad yields (0,1,2) and (0,2,3).
                for (int k = 1; k + 1 < top.Length; k++)
                {
                    // Area is measured on the hull polygon, not the lifted one.
                    area += 0.5f * Vector3.Cross(poly[k] - poly[0], poly[k + 1] - poly[0]).magnitude;
                    Tri(acc, acc.Bins[bin], first, first + k, first + k + 1, fn);
                }
                // Bin normals here are weighted by area, and each polygon adds its own area vector
                // for the heat share.
                acc.BinSum[bin] += fn * area; acc.BinArea[bin] += area; acc.AreaVecs.Add(fn * area);
                acc.Covered += area; result.CoveredArea += area;
                // Outlines are optional; each polygon is reported as one virtual outline.
                outlines?.Add(new TileOutline { Owner = owner, Virtual = true, Center = cc, N = fn, TopPoint = cc + fn * lift,
                    Outline = top, Hull = poly.ToArray(), Area = area });
            }
            // One PartTiles is built per owner in first-seen order, with empty joint and back
            // triangles.
            result.Parts = owners.ConvertAll(o => new PartTiles
            {
                Owner = o, Vertices = accs[o].V.ToArray(), Normals = accs[o].N.ToArray(), Uvs = accs[o].Uv.ToArray(),
                BinTriangles = accs[o].Bins.ConvertAll(l => l.ToArray()).ToArray(),
                BinNormals = accs[o].BinSum.ConvertAll(v => v.sqrMagnitude > 1e-12f ? v.normalized : decalN).ToArray(),
                BinAreas = accs[o].BinArea.ToArray(), JointTriangles = new int[0], BackTriangles = new int[0],
                TileAreaVectors = accs[o].AreaVecs.ToArray(), CoveredArea = accs[o].Covered
            }).ToArray();
            // Each owner's skin counts as a single tile, so an empty skin reports zero tiles.
            result.TileCount = owners.Count;
            // OnSurface is set only when at least one polygon was kept, and is otherwise left as
            // it came in.
            if (owners.Count > 0) result.OnSurface = true;
            return result;
        }
    }
}
