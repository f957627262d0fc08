/*
 * Collects the meshes of a list of parts into one triangle surface in this module's part frame,
 * keeping world positions alongside. The result is cached in surfaceCache, keyed by the parts,
 * gear, poses, footprint flags and the mesh signature from ComputeMeshSig. For each part it adds a
 * main body, flap bodies and door bodies. Doors are found by sampling a deploy animation at both
 * ends, and the transforms are restored afterwards. It drops intake-mouth, radial-bay and
 * cargo-cavity faces, then adds gear through AddGear against a SurfaceIndex, and Overlay turns
 * each extra group into its own overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AblatorDecals
{
    public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>Gathers the meshes of the part, its flaps, doors and gear into one surface:
        /// part-local and world positions, triangles with their owning body, and overlay groups.
        /// Returns the cached result while parts, poses, area flags and meshes are unchanged.</summary>
        SurfaceInput Collect(Part[] parts, Matrix4x4[] poses, Part[] gear, Vector3 u, Vector3 v)
        {
            Matrix4x4 toPart = part.partTransform.worldToLocalMatrix;
            var inArea = parts.Select(p => InFootprint(p, u, v)).ToArray();
            // The signature is computed and stored in lastMeshSig before the cache test, so it is
            // refreshed even when the cached surface is returned.
            int meshSig = ComputeMeshSig(parts);
            lastMeshSig = meshSig;
            // reuse the last result while the parts and all their meshes are unchanged
            if (surfaceCache != null && surfaceCache.Parts.SequenceEqual(parts)
                                     && surfaceCache.Gear.SequenceEqual(gear) && SamePoses(surfaceCache.Poses, poses)
                                     && surfaceCache.InArea.SequenceEqual(inArea) && surfaceCache.MeshSig == meshSig)
                return surfaceCache;
            // partPos and worldPos are parallel lists, so one vertex index addresses both.
            List<Vector3> partPos = new List<Vector3>(), worldPos = new List<Vector3>();
            List<int> tri = new List<int>(), owner = new List<int>();
            List<Body> bodies = new List<Body>();
            // extra body groups (attached parts, flaps, doors, shields, gear) with their frame and name
            List<(Transform t, string name)> extra = new List<(Transform, string)>();
            // Index into extra of the single group shared by part 0's flaps and doors; it stays -1
            // until part 0 has either.
            int extraFlaps = -1;
            // Becomes true only when part 0 itself is a radial bay.
            var frameSkin = false;
            var radialDoorGroups = new HashSet<int>();
            for (int p = 0; p < parts.Length; p++)
            {
                // Group codes: -1 for part 0 (the main surface), the next extra index for a part
                // inside the footprint, and -2 for any other part. Example: parts [A,B,C] with B
                // inside and C outside give A -1, B 0 and C -2.
                int partBody = bodies.Count, grp = p == 0 ? -1 : inArea[p] ? extra.Count : -2;
                // The extra entry is appended at index grp, so extra[grp] always describes this
                // group.
                if (grp >= 0) extra.Add((parts[p].partTransform, parts[p].partInfo?.name));
                bodies.Add(new Body { Part = parts[p], T = parts[p].partTransform, ToDecal = poses[p],
                    ToWorld = parts[p].partTransform.localToWorldMatrix, Group = grp, Flap = grp >= 0 });
                var flaps = Flaps(parts[p], toPart);
                // Flap k of this part becomes body firstFlap+k, which lets the mesh loop map a
                // mesh under flaps[mb] to its body.
                int firstFlap = bodies.Count;
                bodies.AddRange(flaps);
                if (p == 0 && flaps.Count > 0) { extraFlaps = extra.Count; extra.Add((parts[0].partTransform, parts[0].partInfo?.name + " flaps")); }
                // Part 0's flaps go to their own overlay group, while another part's flaps share
                // that part's group (or -2).
                foreach (var b in flaps) b.Group = p == 0 ? extraFlaps : grp;

                // intake mouths: faces inside the opening in front of the intake transform are dropped;
                // a part whose intake transform is missing gets no faces at all
                bool hasIntake = false; int intakeDrop = 0, intakeTris = tri.Count;
                Vector3 intakePos = Vector3.zero, intakeDir = Vector3.zero; float intakeFront = 0f;
                var im = parts[p].FindModuleImplementing<ModuleResourceIntake>();
                if (im != null)
                {
                    var t = parts[p].FindModelTransform(im.intakeTransformName);
                    if (t == null)
                    {
                        Debug.Log("[AblatorDecals] intake " + parts[p].partInfo?.name + ": transform=" + im.intakeTransformName + " not found, left bare");
                        // Skips the whole part: its body and flap bodies stay in the list but get
                        // no triangles, and no bay or door handling happens.
                        continue;
                    }
                    hasIntake = true; intakePos = t.position;
                    // Starting at float.MinValue lets the first projection set the front.
                    intakeDir = t.forward.normalized; intakeFront = float.MinValue;
                    // furthest extent of the part's meshes along the intake direction
                    foreach (var mf in parts[p].FindModelComponents<MeshFilter>())
                    {
                        var r = mf.GetComponent<Renderer>();
                        if (mf.sharedMesh == null || r == null || !r.enabled || mf.sharedMesh.isReadable == false || mf.GetComponent<AblativeDecalTilesMarker>() != null) continue;
                        var m = mf.transform.localToWorldMatrix;
                        // intakeFront ends as the furthest vertex projection from intakePos along the
                        // intake direction. With no readable mesh it stays float.MinValue.
                        foreach (var vp in mf.sharedMesh.vertices) intakeFront = Mathf.Max(intakeFront, Vector3.Dot(m.MultiplyPoint3x4(vp) - intakePos, intakeDir));
                    }
                }
                // cargo bays and shielded docking ports: the deploy animation is sampled at both
                // ends, the doors are taken in the closed pose and the original pose is restored
                var doors = new List<Body>();
                var bay = parts[p].FindModuleImplementing<ModuleCargoBay>();
                // A docking port is considered only on parts other than part 0, only when no cargo
                // bay is present, and only when ShieldedPort accepts the part.
                var port = bay == null && p > 0 && ShieldedPort(parts[p]) ? parts[p].FindModuleImplementing<ModuleDockingNode>() : null;
                int doorAnim = bay != null ? bay.DeployModuleIndex : port != null ? port.deployAnimationController : -1;
                float closedAt = bay != null ? bay.closedPosition : port != null ? 1f - port.deployAnimationTarget : 0f;
                // doorAnim is an index into the part's module list; it must be in range and point
                // to a ModuleAnimateGeneric.
                var deployMod = doorAnim >= 0 && doorAnim < parts[p].Modules.Count
                    ? parts[p].Modules[doorAnim] as ModuleAnimateGeneric : null;
                var clip = deployMod != null && !string.IsNullOrEmpty(deployMod.animationName)
                    ? parts[p].FindModelAnimators(deployMod.animationName).FirstOrDefault() : null;
                // A null state means no animation to sample, so the part gets no doors.
                var state = clip != null ? clip[deployMod.animationName] : null;
                Transform[] all = null; Vector3[] startPos = null, startScale = null; Quaternion[] startRot = null;
                bool wasEnabled = false;
                float wasTime = 0f, wasWeight = 0f;
                // Set only once sampling has started; AddDoors and CoveringError read it.
                Part bayPart = null;
                // The doors are the transforms whose local pose differs from the other sampled end;
                // each is taken in the pose it shows now, the end taken as closed.
                void AddDoors(Vector3[] otherP, Quaternion[] otherR)
                {
                    doors.Clear();
                    for (int i = 0; i < all.Length; i++)
                    {
                        Quaternion q = all[i].localRotation, o = otherR[i];
                        // A transform is skipped when it moved less than 1e-5 and its rotation is
                        // unchanged. The absolute dot product treats q and -q as the same
                        // rotation.
                        if ((all[i].localPosition - otherP[i]).sqrMagnitude < 1e-10f && Mathf.Abs(q.x * o.x + q.y * o.y + q.z * o.z + q.w * o.w) > 0.99999f) continue;
                        // ToDecal is taken from the current pose, so AddDoors must run while the
                        // animation stands at the end chosen as closed.
                        doors.Add(new Body { Part = bayPart, T = all[i], ToDecal = toPart * all[i].localToWorldMatrix, ToWorld = all[i].localToWorldMatrix, Inward = true });
                    }
                }
                // How badly the doors cover the bay in the current pose: the mean distance by which
                // their vertices stand outside the box of the bay's other meshes. Closed doors lie
                // on the bay's hull; open ones swing out of it.
                float CoveringError()
                {
                    Matrix4x4 toBay = bayPart.partTransform.worldToLocalMatrix;
                    List<Vector3> hull = new List<Vector3>(), door = new List<Vector3>();
                    foreach (var mf in bayPart.FindModelComponents<MeshFilter>())
                    {
                        if (mf.sharedMesh == null || !mf.sharedMesh.isReadable || mf.GetComponent<AblativeDecalTilesMarker>() != null) continue;
                        Matrix4x4 m = toBay * mf.transform.localToWorldMatrix;
                        (doors.Any(d => mf.transform.IsChildOf(d.T)) ? door : hull).AddRange(mf.sharedMesh.vertices.Select(m.MultiplyPoint3x4));
                    }
                    // With no hull or no door vertices the error is 0, so the comparison below
                    // keeps the default end.
                    if (hull.Count == 0 || door.Count == 0) return 0f;
                    Vector3 lo = hull.Aggregate(Vector3.Min), hi = hull.Aggregate(Vector3.Max);
                    // Each door vertex is clamped into the hull box and the clamp distance is
                    // averaged. Example: with the box spanning x in [-1,1], a vertex at x=1.5 adds
                    // 0.5, and any vertex inside adds 0.
                    return door.Average(w => (w - Vector3.Max(lo, Vector3.Min(hi, w))).magnitude);
                }
                if (state != null)
                {
                    all = parts[p].partTransform.GetComponentsInChildren<Transform>(true);
                    // Full local pose snapshot of every transform, inactive ones included, used by
                    // the finally block to undo the sampling.
                    startPos = all.Select(x => x.localPosition).ToArray(); startRot = all.Select(x => x.localRotation).ToArray(); startScale = all.Select(x => x.localScale).ToArray();
                    wasEnabled = state.enabled;
                    wasTime = state.normalizedTime; wasWeight = state.weight;
                    // Enabled at full weight so that Sample applies the clip pose completely.
                    state.enabled = true; state.weight = 1f;
                    state.normalizedTime = 1f - closedAt; clip.Sample();
                    var closedP = all.Select(x => x.localPosition).ToArray();
                    var closedR = all.Select(x => x.localRotation).ToArray();
                    // After this sample the pose stands at closedAt, and AddDoors compares it with
                    // the snapshot from 1-closedAt.
                    state.normalizedTime = closedAt; clip.Sample();
                    var openP = all.Select(x => x.localPosition).ToArray();
                    var openR = all.Select(x => x.localRotation).ToArray();
                    bayPart = parts[p];
                    AddDoors(closedP, closedR);
                    if (doors.Count > 0)
                    {
                        // a is the error at closedAt and b the error at 1-closedAt.
                        float a = CoveringError();
                        state.normalizedTime = 1f - closedAt; clip.Sample();
                        float b = CoveringError();
                        // the sample end that covers better decides which end is closed
                        if (a > b * 1.05f) { closedAt = 1f - closedAt; AddDoors(openP, openR); }
                        else { state.normalizedTime = closedAt; clip.Sample(); }
                    }
                    Debug.Log("[AblatorDecals] " + (port != null ? "shielded port" : "bay") + " " + parts[p].partInfo?.name + ": anim=" + deployMod.animationName + " closed=" + closedAt + " doors=" + doors.Count);
                }
                // Door bodies follow the flap bodies, so for this part meshBody >= doorFirst means
                // a door mesh.
                int doorFirst = bodies.Count;
                bodies.AddRange(doors);
                // Part 0's doors reuse the flap group when one exists; otherwise they open a "
                // doors" group.
                if (p == 0 && doors.Count > 0 && extraFlaps < 0) { extraFlaps = extra.Count; extra.Add((parts[0].partTransform, parts[0].partInfo?.name + " doors")); }
                // A shielded port's doors move to a new " shield" group, while the port body keeps
                // the group it was given above.
                if (port != null && grp >= 0 && doors.Count > 0) { grp = extra.Count; extra.Add((parts[p].partTransform, parts[p].partInfo?.name + " shield")); }
                foreach (var d in doors) d.Group = p == 0 ? extraFlaps : grp;

                // radial bays (not mk2/mk3): faces of the body and doors inside the door radius are dropped
                bool radialBay = bay != null && doors.Count >= 2
                    && !(((parts[p].partInfo?.name) ?? "").StartsWith("mk2", StringComparison.OrdinalIgnoreCase) || ((parts[p].partInfo?.name) ?? "").StartsWith("mk3", StringComparison.OrdinalIgnoreCase));
                // Unlike toPart, this is the frame of the part being processed, used for the
                // radius and cavity tests.
                Matrix4x4 toTarget = parts[p].partTransform.worldToLocalMatrix;
                float doorR = 0f;
                if (radialBay)
                {
                    foreach (var mf in doors.SelectMany(d => d.T.GetComponentsInChildren<MeshFilter>(true)).Distinct())
                    {
                        if (mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                        var m = toTarget * mf.transform.localToWorldMatrix;
                        // doorR ends as the largest distance of any door vertex from the part's
                        // local y axis, measured in the x-z plane.
                        foreach (var vp in mf.sharedMesh.vertices) { var w = m.MultiplyPoint3x4(vp); doorR = Mathf.Max(doorR, Mathf.Sqrt(w.x * w.x + w.z * w.z)); }
                    }
                    // All doors of a part share one group, so the first door's group stands for
                    // them all.
                    if (doors.Count > 0 && doors[0].Group >= 0) radialDoorGroups.Add(doors[0].Group);
                    if (p == 0) frameSkin = true;
                }
                // other cargo bays: inner cavity faces are dropped, judged against the centre of
                // the part's mesh bounds
                bool lips = bay != null && !radialBay;
                var bayCentre = Vector3.zero;
                if (lips)
                {
                    var bmin = Vector3.one * float.MaxValue; var bmax = Vector3.one * float.MinValue;
                    foreach (var mf in parts[p].FindModelComponents<MeshFilter>())
                    {
                        var r = mf.GetComponent<Renderer>();
                        if (mf.sharedMesh == null || r == null || !r.enabled || mf.gameObject.activeInHierarchy == false || mf.sharedMesh.isReadable == false || mf.GetComponent<AblativeDecalTilesMarker>() != null) continue;
                        var m = toTarget * mf.transform.localToWorldMatrix;
                        foreach (var vp in mf.sharedMesh.vertices)
                        {
                            var w = m.MultiplyPoint3x4(vp);
                            bmin = Vector3.Min(bmin, w); bmax = Vector3.Max(bmax, w);
                        }
                    }
                    // bmin.x < bmax.x only once at least one vertex was seen; otherwise the centre
                    // stays at the part origin.
                    if (bmin.x < bmax.x) bayCentre = (bmin + bmax) * 0.5f;
                }
                int doorFacesDropped = 0, cavityFacesDropped = 0;
                // The finally block restores the sampled animation even if reading a mesh throws.
                try
                {
                foreach (var mf in parts[p].FindModelComponents<MeshFilter>())
                {
                    var r = mf.GetComponent<Renderer>();
                    var me = mf.sharedMesh;
                    if (me == null || r == null || !r.enabled || mf.gameObject.activeInHierarchy == false || mf.GetComponent<AblativeDecalTilesMarker>() != null) continue;
                    var mat = r.sharedMaterial;
                    string sh = mat != null && mat.shader != null ? mat.shader.name : "";
                    // Any material whose shader name contains one of the SkipShaders entries is
                    // left out.
                    if (SkipShaders.Any(sh.Contains)) continue;
                    if (me.isReadable == false)
                    {
                        Debug.LogWarning("[AblatorDecals] mesh '" + me.name + "' on " + parts[p].partInfo.name + " is not readable, skipped");
                        continue;
                    }
                    int meshBody = partBody;
                    Matrix4x4 meshToWorld = mf.transform.localToWorldMatrix;
                    for (int mb = 0; mb < flaps.Count; mb++)
                        if (mf.transform.IsChildOf(flaps[mb].T)) { meshBody = firstFlap + mb; meshToWorld = flaps[mb].ToWorld * flaps[mb].T.worldToLocalMatrix * mf.transform.localToWorldMatrix; break; }
                    // Doors are tried only for meshes not already claimed by a flap, from the last
                    // door to the first, stopping at the first match.
                    for (int di = doors.Count - 1; di >= 0 && meshBody == partBody; di--)
                        if (mf.transform.IsChildOf(doors[di].T)) meshBody = doorFirst + di;
                    Matrix4x4 rel = toPart * meshToWorld;
                    // A negative determinant means mirrored scale, so b and c are swapped to keep
                    // the winding order.
                    bool mirrored = rel.determinant < 0;
                    int off = partPos.Count;
                    foreach (var vp in me.vertices)
                    {
                        // partPos holds positions local to this module's part, and worldPos holds
                        // world positions. Both lists grow together, so off indexes either one.
                        partPos.Add(rel.MultiplyPoint3x4(vp));
                        worldPos.Add(meshToWorld.MultiplyPoint3x4(vp));
                    }
                    var tris = me.triangles;
                    // The t + 2 bound ignores an incomplete trailing index triple.
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        int ia = off + tris[t], ib = off + (mirrored ? tris[t + 2] : tris[t + 1]), ic = off + (mirrored ? tris[t + 1] : tris[t + 2]);
                        if (hasIntake && TileBuilder.IntakeOpening(worldPos[ia], worldPos[ib], worldPos[ic], intakePos, intakeDir, intakeFront)) { intakeDrop++; continue; }
                        if (radialBay || lips)
                        {
                            var wa = toTarget.MultiplyPoint3x4(worldPos[ia]);
                            var wb = toTarget.MultiplyPoint3x4(worldPos[ib]);
                            var wc = toTarget.MultiplyPoint3x4(worldPos[ic]);
                            // Flap faces are never dropped here; only faces on the part body or
                            // its doors are tested.
                            bool inner = meshBody >= doorFirst || meshBody == partBody;
                            if (radialBay && inner && !TileBuilder.DoorOuterFace(wa, wb, wc, doorR)) { doorFacesDropped++; continue; }
                            if (lips && inner && TileBuilder.CargoBayInnerFace(wa, wb, wc, bayCentre))
                            {
                                cavityFacesDropped++;
                                continue;
                            }

                        }
                        tri.Add(ia); tri.Add(ib); tri.Add(ic);
                        // owner gets exactly one entry per kept triangle, so owner[k] belongs to
                        // tri[3k..3k+2]. Overlay relies on this pairing.
                        owner.Add(meshBody);
                    }
                }
                } finally
                {
                    // restore the transforms and animation state the sampling above overwrote
                    if (state != null) { for (int ai = 0; ai < all.Length; ai++) if (all[ai] != null) { all[ai].localPosition = startPos[ai]; all[ai].localRotation = startRot[ai]; all[ai].localScale = startScale[ai]; } state.normalizedTime = wasTime; state.weight = wasWeight; state.enabled = wasEnabled; }
                }
                // Kept faces are counted from the triangle count at this part's start.
                if (hasIntake) Debug.Log("[AblatorDecals] intake " + parts[p].partInfo?.name + ": transform=" + im.intakeTransformName + " faces kept=" + (tri.Count - intakeTris) / 3 + " dropped=" + intakeDrop);
                if (radialBay) Debug.Log("[AblatorDecals] radial bay " + ((parts[p].partInfo?.name) ?? "") + ": door radius=" + doorR.ToString("F3") + " inner door faces dropped=" + doorFacesDropped);
                if (lips && cavityFacesDropped > 0) Debug.Log("[AblatorDecals] cargo bay " + ((parts[p].partInfo?.name) ?? "") + ": inner cavity faces dropped=" + cavityFacesDropped);
            }
            // gear parts are added against the collected surface, each as its own group
            if (gear.Length > 0 && tri.Count > 0)
            {
                // The index is built from the surface collected so far; triangles that AddGear
                // appends are not in it.
                var surf = new SurfaceIndex(worldPos.ToArray(), tri.ToArray(), part.partTransform.position, Reach, 0.25f, SmoothRadius, null);
                foreach (var f in gear)
                {
                    int firstGearBody = bodies.Count;
                    AddGear(f, toPart, surf, partPos, worldPos, tri, owner, bodies);
                    // A gear part that added bodies gets the next group index and an extra entry;
                    // one that added nothing gets no overlay.
                    if (bodies.Count != firstGearBody) { for (int gb = firstGearBody; gb < bodies.Count; gb++) bodies[gb].Group = extra.Count; extra.Add((f.partTransform, f.partInfo?.name)); }
                }
            }
            // each extra group becomes an overlay with its own re-indexed geometry
            var overlays = new List<OverlayInput>();
            for (int j = 0; j < extra.Count && tri.Count > 0; j++)
            {
                var ov = Overlay(extra[j].t, j, worldPos, tri, owner, bodies, toPart);
                if (ov == null) continue;
                // IsParentMoving holds only for part 0's flap or door group; DoorSkin marks groups
                // from radial bays.
                ov.Name = extra[j].name; ov.IsParentMoving = j == extraFlaps; ov.DoorSkin = radialDoorGroups.Contains(j);
                // Skin holds when the overlay includes body 0, when all its bodies belong to
                // parts[0], or when it is a door skin.
                ov.Skin = ov.Body.Any(i => i == 0) || ov.Body.All(i => bodies[i].Part == parts[0]) || ov.DoorSkin;
                overlays.Add(ov);
            }
            // With no triangles the cache is null, so the next call collects again.
            surfaceCache = tri.Count > 0 ? new SurfaceInput { Pos = partPos.ToArray(), Tri = tri.ToArray(), Owner = owner.ToArray(), Bodies = bodies.ToArray(),
                Parts = parts, Poses = poses, Gear = gear, Overlays = overlays.ToArray(), InArea = inArea, MeshSig = meshSig, FrameSkin = frameSkin } : null;
            return surfaceCache;
        }

        /// <summary>Signature of the parts' meshes: which meshes are present, active, rendered,
        /// and their world scale. Changes when a model is regenerated, rescaled or switched.</summary>
        static int ComputeMeshSig(Part[] parts)
        {
            // Hashes each mesh, in order, by instance id, active flag, renderer enabled flag and
            // world scale.
            int h = 17;
            foreach (var pt in parts)
            {
                // Null parts are skipped, and they add nothing to the hash.
                if (pt == null) continue;
                foreach (var mf in pt.FindModelComponents<MeshFilter>())
                {
                    if (mf == null || mf.GetComponent<AblativeDecalTilesMarker>() != null) continue;
                    var r = mf.GetComponent<Renderer>();
                    var s = mf.transform.lossyScale;
                    h = h * 31 + (mf.sharedMesh != null ? mf.sharedMesh.GetInstanceID() : 0);
                    h = h * 31 + (mf.gameObject.activeInHierarchy ? 1 : 0);
                    h = h * 31 + (r != null && r.enabled ? 1 : 0);
                    // Scale is rounded to 1e-4, so smaller changes leave the signature unchanged.
                    // Example: 1.00004 gives 10000 and 1.00006 gives 10001.
                    h = h * 31 + Mathf.RoundToInt(s.x * 10000f);
                    h = h * 31 + Mathf.RoundToInt(s.y * 10000f);
                    h = h * 31 + Mathf.RoundToInt(s.z * 10000f);
                }
            }
            return h;
        }

        /// <summary>One body group as an overlay in its frame's local space: the group's own
        /// triangles, plus the frame part's (and, for a shielded port, the host part's other)
        /// triangles near it as an extra obstacle body.</summary>
        static OverlayInput Overlay(Transform frame, int group, List<Vector3> wpos, List<int> tri, List<int> owner, List<Body> bodies, Matrix4x4 toPart)
        {
            var toFrame = frame.worldToLocalMatrix;
            var ids = new List<int>(); var map = new Dictionary<int, int>();
            var pos = new List<Vector3>(); var tr = new List<int>(); var ow = new List<int>();
            var lo = Vector3.one * float.MaxValue; var hi = Vector3.one * float.MinValue;
            // Walks the kept triangles through the owner pairing, where owner[k] belongs to
            // tri[3k..3k+2].
            for (int k = 0; k < owner.Count; k++)
            {
                if (bodies[owner[k]].Group != group) continue;
                // Global body indices are renumbered in first-seen order, and ids[o] maps local
                // index o back to the global one.
                if (!map.TryGetValue(owner[k], out int o)) { map[owner[k]] = o = ids.Count; ids.Add(owner[k]); }
                for (int m = 0; m < 3; m++)
                {
                    var w = toFrame.MultiplyPoint3x4(wpos[tri[3 * k + m]]);
                    lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w);
                    // Vertices are copied per triangle, so no vertex is shared between triangles
                    // in the overlay.
                    tr.Add(pos.Count); pos.Add(w);
                }
                ow.Add(o);
            }
            // A group with no triangles gives no overlay.
            if (ids.Count == 0) return null;
            // The group's box is widened by one unit on every side to pick up nearby obstacle
            // triangles.
            lo -= Vector3.one; hi += Vector3.one;
            var host = bodies[ids[0]].Part;
            bool shield = ShieldedPort(host);
            for (int k = 0; k < owner.Count; k++)
                if (bodies[owner[k]].Group == -1 || (shield && bodies[owner[k]].Group != group && bodies[owner[k]].Part == host))
                {
                    var a = toFrame.MultiplyPoint3x4(wpos[tri[3 * k]]); var b = toFrame.MultiplyPoint3x4(wpos[tri[3 * k + 1]]); var c = toFrame.MultiplyPoint3x4(wpos[tri[3 * k + 2]]);
                    var l2 = Vector3.Min(a, Vector3.Min(b, c)); var h2 = Vector3.Max(a, Vector3.Max(b, c));
                    if (l2.x > hi.x || l2.y > hi.y || l2.z > hi.z || h2.x < lo.x || h2.y < lo.y || h2.z < lo.z) continue;
                    // Obstacle triangles all get owner ids.Count, one extra body after the group's
                    // own bodies.
                    tr.Add(pos.Count); pos.Add(a); tr.Add(pos.Count); pos.Add(b); tr.Add(pos.Count); pos.Add(c); ow.Add(ids.Count);
                }
            return new OverlayInput { Pos = pos.ToArray(), Tri = tr.ToArray(), Owner = ow.ToArray(), Body = ids.ToArray(),
                Obstacle = Enumerable.Range(0, ids.Count + 1).Select(i => i == ids.Count).ToArray(),
                Inward = Enumerable.Range(0, ids.Count + 1).Select(i => i < ids.Count && bodies[ids[i]].Inward).ToArray(),
                ToDecal = toPart * frame.localToWorldMatrix };
        }
    }
}
