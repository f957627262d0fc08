/*
 * Merges overlay tile results into a base result, collects landing-gear faces in their retracted
 * pose so the tiles can account for them, and reacts to editor events on this part, its symmetry
 * counterparts and neighbouring parts. Overlay parts and colliders are moved into decal space by
 * one matrix, and their body indices are remapped through the overlay's Body table. Gear and
 * control-surface geometry become Body entries that own their triangles. Editor handlers mostly
 * set the shared rebuildNow or rebuildPending flags and clear surfaceCache, comparing against
 * lastTargets, lastPoses and lastMeshSig. Covered area then drives both the ablator resource
 * amount and the reported module mass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ModuleWheels;

namespace AblatorDecals
{
    public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
    {
        // Fold an overlay result into a base.
        private static void AddOverlay(TileResult r, TileResult o, OverlayInput oi)
        {
            Matrix4x4 m = oi.ToDecal;
            // A negative determinant means the matrix mirrors space, so triangle winding must be
            // reversed below to keep faces pointing outward.
            bool flip = m.determinant < 0;
            foreach (PartTiles p in o.Parts)
            {
                // Positions take the full transform, while normals and bin normals take only the
                // linear part and are renormalized; area vectors are left unnormalized so any
                // scale in the matrix carries into the area.
                for (int i = 0; i < p.Vertices.Length; i++) p.Vertices[i] = m.MultiplyPoint3x4(p.Vertices[i]);
                for (int i = 0; i < p.Normals.Length; i++) p.Normals[i] = m.MultiplyVector(p.Normals[i]).normalized;
                for (int i = 0; i < p.BinNormals.Length; i++) p.BinNormals[i] = m.MultiplyVector(p.BinNormals[i]).normalized;
                for (int i = 0; i < p.TileAreaVectors.Length; i++) p.TileAreaVectors[i] = m.MultiplyVector(p.TileAreaVectors[i]);
                if (flip)
                    foreach (int[] tri in p.BinTriangles.Append(p.JointTriangles).Append(p.BackTriangles))
                        for (int i = 0; i + 2 < tri.Length; i += 3) { int t = tri[i + 1]; tri[i + 1] = tri[i + 2]; tri[i + 2] = t; }
                // Owner is an index into the overlay's bodies and is remapped through oi.Body to
                // the matching body in the base result.
                p.Owner = oi.Body[p.Owner];
            }
            if (o.Colliders != null && o.Colliders.Length > 0)
            {
                // Starts from the base colliders, or from an empty list when there are none, so
                // the overlay boxes are appended after them.
                List<TileBuilder.Box> c = new List<TileBuilder.Box>(r.Colliders ?? (new TileBuilder.Box[0]));
                foreach (TileBuilder.Box b in o.Colliders)
                {
                    // Boxes whose owner has no entry in the body map are dropped, as are boxes
                    // whose owner is marked inward.
                    if (b.Owner < 0 || b.Owner >= oi.Body.Length) continue;
                    if (b.Owner < oi.Inward.Length && oi.Inward[b.Owner]) continue;
                    Vector3 f = m.MultiplyVector(b.Forward).normalized;
                    Vector3 u = m.MultiplyVector(b.Up).normalized;
                    // After normalizing, a usable axis has a squared length near 1 and a zero axis
                    // stays at 0, so this test rejects boxes whose axes collapse under the matrix.
                    if (f.sqrMagnitude < 0.5f || u.sqrMagnitude < 0.5f) continue;
                    // Size is copied unchanged; only the centre, axes and optional hull points are
                    // transformed.
                    c.Add(new TileBuilder.Box { Center = m.MultiplyPoint3x4(b.Center), Forward = f, Up = u, Size = b.Size, Owner = oi.Body[b.Owner], Hull = b.Hull != null ? Array.ConvertAll(b.Hull, q => m.MultiplyPoint3x4(q)) : null });
                }
                r.Colliders = c.ToArray();
            }
            // Overlay parts are appended after the base parts, tile counts and area are summed,
            // and the tile-limit flag is set if either result hit it.
            r.Parts = r.Parts.Concat(o.Parts).ToArray();
            r.TileCount += o.TileCount;
            r.PartialCount += o.PartialCount;
            r.CoveredArea += o.CoveredArea;
            r.HitTileLimit |= o.HitTileLimit;
        }

        bool InFootprint(Part g, Vector3 u, Vector3 v)
        {
            // With no area limit, or when CoverOfParent returns a cover, every gear counts as
            // inside the footprint.
            if (!areaLimited || CoverOfParent() != null) return true;
            Vector3 d = part.partTransform.InverseTransformPoint(AttachPoint(g));
            // The gear's attach point, in this part's local space, must lie within half the width
            // and half the height plus one tile; for example, width 2 and tileSize 0.1 allow |d·u|
            // up to 1.1.
            return Mathf.Abs(Vector3.Dot(d, u)) <= width / 2 + tileSize && Mathf.Abs(Vector3.Dot(d, v)) <= height / 2 + tileSize;
        }
        /// <summary>
        /// Gear are looked for among the children of the given parts: each needs a wheel module,
        /// must pass the footprint and facing tests, and appears only once.
        /// </summary>
        Part[] GearInFootprint(Part[] parts, Vector3 u, Vector3 v) => parts.SelectMany(t => t.children).Where(g => g != null && g.FindModuleImplementing<ModuleWheelBase>() != null && InFootprint(g, u, v) && GearOnDecalSide(g)).Distinct().ToArray();
        // Gear mounted on the side the panel faces.
        bool GearOnDecalSide(Part g)
        {
            // Gear without a surface attach node are always accepted.
            if (g.srfAttachNode == null) return true;
            // Negating the attach orientation gives the direction the gear points away from its
            // mount; a dot product of at least -0.3 with the world shield normal accepts gear up
            // to about 107 degrees off the normal.
            return Vector3.Dot(-g.partTransform.TransformDirection(g.srfAttachNode.orientation).normalized, part.partTransform.TransformDirection(shieldNormal).normalized) >= -0.3f;
        }
        // The gear's faces near its mount, sampled in the retracted pose.
        void AddGear(Part g, Matrix4x4 toPart, SurfaceIndex hull, List<Vector3> pos, List<Vector3> wpos, List<int> tri, List<int> owner, List<Body> bodies)
        {
            var wheel = g.FindModuleImplementing<ModuleWheelDeployment>();
            // The deploy animation is looked up only when the deployment module names an animation
            // state; otherwise the gear is sampled in its current pose.
            Animation anim = wheel != null && !String.IsNullOrEmpty(wheel.animationStateName) ? g.FindModelAnimator(wheel.animationTrfName, wheel.animationStateName) : null;
            AnimationState state = anim != null ? anim[wheel.animationStateName] : null;
            Transform[] T = null; Vector3[] p0 = null, s0 = null; Quaternion[] q0 = null; bool en0 = false; float nt0 = 0, wt0 = 0;
            int gearFaces = 0, gearBodies = 0, gearSkinned = 0;
            if (state != null)
            {
                // Every child transform's local pose and the state's enabled flag, time and weight
                // are saved so the finally block can undo the sampling.
                T = g.partTransform.GetComponentsInChildren<Transform>(true);
                p0 = T.Select(t => t.localPosition).ToArray();
                q0 = T.Select(t => t.localRotation).ToArray();
                s0 = T.Select(t => t.localScale).ToArray();
                en0 = state.enabled; nt0 = state.normalizedTime; wt0 = state.weight;
                // Sets normalizedTime to 1 - deployedPosition to sample the retracted end of the
                // clip at full weight.
                state.enabled = true; state.weight = 1f; state.normalizedTime = 1f - wheel.deployedPosition;
                anim.Sample();
            }
            try
            {
                var pieces = new List<GearPiece>();
                foreach (MeshFilter mf in g.FindModelComponents<MeshFilter>())
                {
                    Renderer r = mf.GetComponent<Renderer>();
                    Mesh m = mf.sharedMesh;
                    // Skips meshes that are missing, disabled, inactive, unreadable or marked as
                    // decal tiles, so the decal's own tiles are never read back as gear.
                    if (m == null || r == null || !r.enabled || !mf.gameObject.activeInHierarchy || !m.isReadable || mf.GetComponent<AblativeDecalTilesMarker>() != null) continue;
                    Matrix4x4 lw = mf.transform.localToWorldMatrix;
                    // Vertices are baked into world space here, and ToDecal keeps the matching
                    // path from mesh space to part space.
                    Vector3[] v = m.vertices; for (int i = 0; i < v.Length; i++) v[i] = lw.MultiplyPoint3x4(v[i]);
                    pieces.Add(new GearPiece { T = mf.transform, ToDecal = toPart * lw, V = v, Tri = GearTriangles(m, r, lw.determinant < 0) });
                }
                foreach (SkinnedMeshRenderer r in g.FindModelComponents<SkinnedMeshRenderer>())
                {
                    Mesh m = r.sharedMesh;
                    if (m == null || !r.enabled || !r.gameObject.activeInHierarchy || !m.isReadable || r.GetComponent<AblativeDecalTilesMarker>() != null) continue;
                    Transform[] bone = r.bones; Matrix4x4[] bind = m.bindposes; BoneWeight[] wts = m.boneWeights; Vector3[] v = m.vertices;
                    Matrix4x4 rigid = r.transform.localToWorldMatrix;
                    // Skinning is applied only when bones, bind poses and bone weights all line
                    // up; otherwise the mesh is treated as rigid under its renderer transform.
                    bool skin = bone != null && bone.Length > 0 && bind.Length == bone.Length && wts.Length == v.Length;
                    // Each bone matrix is the bone's world matrix times its bind pose, with a
                    // missing bone falling back to the rigid renderer matrix.
                    Matrix4x4[] boneMatrices = skin ? bone.Select((b, i) => b != null ? b.localToWorldMatrix * bind[i] : rigid).ToArray() : null;
                    for (int i = 0; i < v.Length; i++)
                    {
                        if (!skin) { v[i] = rigid.MultiplyPoint3x4(v[i]); continue; }
                        BoneWeight w = wts[i]; Vector3 d = v[i];
                        // Linear blend skinning: each vertex is the weighted sum of its four
                        // bone-transformed positions.
                        v[i] = w.weight0 * boneMatrices[w.boneIndex0].MultiplyPoint3x4(d) + w.weight1 * boneMatrices[w.boneIndex1].MultiplyPoint3x4(d)
                             + w.weight2 * boneMatrices[w.boneIndex2].MultiplyPoint3x4(d) + w.weight3 * boneMatrices[w.boneIndex3].MultiplyPoint3x4(d);
                    }
                    Transform t0 = r.rootBone != null ? r.rootBone : r.transform;
                    // Picks the bone with the largest weight for each vertex, with ties going to
                    // the lower slot; it later decides which Body owns a triangle.
                    int[] mainBone = skin ? wts.Select(w => w.weight0 >= w.weight1 && w.weight0 >= w.weight2 && w.weight0 >= w.weight3 ? w.boneIndex0
                        : w.weight1 >= w.weight2 && w.weight1 >= w.weight3 ? w.boneIndex1 : w.weight2 >= w.weight3 ? w.boneIndex2 : w.boneIndex3).ToArray() : null;
                    // Whether the winding is mirrored is judged from the first bone matrix for
                    // skinned meshes, or from the renderer matrix otherwise.
                    pieces.Add(new GearPiece { T = t0, ToDecal = toPart * t0.localToWorldMatrix, V = v, Tri = GearTriangles(m, r, (skin ? boneMatrices[0] : rigid).determinant < 0), Skinned = true, Bone = mainBone, Bones = skin ? bone : null });
                }
                // All pieces are merged into one world-space mesh, with each piece's indices
                // offset by the vertex count before it, so the occlusion raycast below can see
                // every piece of the gear at once.
                var all = new List<Vector3>();
                var allTri = new List<int>();
                foreach (GearPiece piece in pieces)
                {
                    int b0 = all.Count;
                    all.AddRange(piece.V);
                    foreach (int i in piece.Tri) allTri.Add(b0 + i);
                }
                // A gear with no usable triangles adds nothing; the finally block still restores
                // the pose and writes the log line.
                if (allTri.Count == 0) return;
                SurfaceIndex gearW = new SurfaceIndex(all.ToArray(), allTri.ToArray(), g.partTransform.position, 20f, 0.1f, 0.02f, null);
                // p and n0 start at the gear's attach point and outward mount direction; when the
                // hull has a nearby surface they are replaced by that hit's point and face normal.
                Vector3 p = AttachPoint(g), n0 = g.srfAttachNode != null ? -g.partTransform.TransformDirection(g.srfAttachNode.orientation).normalized : Vector3.zero;
                if (hull.Closest(p, 0.6f, n0, 0.7f, out SurfaceHit hit0)) { p = hit0.P; n0 = hit0.FaceN; }
                foreach (GearPiece pi in pieces)
                {
                    // Counts taken before each piece, used for the per-piece totals in the log.
                    int tri0 = tri.Count, bod0 = bodies.Count;
                    // idx maps a piece's vertex index to its index in pos, so shared vertices are
                    // added once per piece.
                    var idx = new Dictionary<int, int>();
                    var boneBody = new Dictionary<Transform, int>();
                    for (int i = 0; i + 2 < pi.Tri.Length; i += 3)
                    {
                        Vector3 a = pi.V[pi.Tri[i]], b = pi.V[pi.Tri[i + 1]], c = pi.V[pi.Tri[i + 2]];
                        Vector3 faceNormal = Vector3.Cross(b - a, c - a);
                        if (faceNormal.sqrMagnitude < 1e-16f) continue;
                        faceNormal.Normalize();
                        Vector3 ct = (a + b + c) / 3f;
                        // Triangles that lie entirely more than 0.012 below the mount plane,
                        // measured along n0, are dropped.
                        if (Mathf.Max(Vector3.Dot(a - p, n0), Mathf.Max(Vector3.Dot(b - p, n0), Vector3.Dot(c - p, n0))) < -0.012f) continue;
                        // Faces that point strongly back into the hull are dropped.
                        if (Vector3.Dot(faceNormal, n0) < -0.45f) continue;
                        // A ray cast from just off the face centroid along its normal that hits
                        // the gear itself marks the face as covered by other gear geometry.
                        if (gearW.Raycast(ct + faceNormal * 0.002f, faceNormal, 0.5f, -1, out SurfaceHit h, false)) continue;
                        for (int j = 0; j < 3; j++)
                        {
                            int o = pi.Tri[i + j];
                            int k;
                            // pos receives the vertex in part space through toPart, while wpos
                            // keeps the world position at the same index.
                            if (!idx.TryGetValue(o, out k)) { k = pos.Count; idx[o] = k; pos.Add(toPart.MultiplyPoint3x4(pi.V[o])); wpos.Add(pi.V[o]); }
                            tri.Add(k);
                        }
                        // The triangle belongs to its first vertex's dominant bone when that bone
                        // exists, and otherwise to the piece's transform.
                        Transform bone = pi.Bone != null && pi.Bones[pi.Bone[pi.Tri[i]]] != null ? pi.Bones[pi.Bone[pi.Tri[i]]] : pi.T;
                        int bodyIndex;
                        // Each distinct bone gets one gear Body per piece, because boneBody is
                        // reset for every piece.
                        if (!boneBody.TryGetValue(bone, out bodyIndex)) { boneBody[bone] = bodyIndex = bodies.Count; bodies.Add(new Body { Part = g, T = bone, Flap = true, Gear = true, ToDecal = bone == pi.T ? pi.ToDecal : toPart * bone.localToWorldMatrix }); }
                        owner.Add(bodyIndex);
                    }
                    if (tri.Count != tri0) { gearFaces += (tri.Count - tri0) / 3; gearBodies += bodies.Count - bod0; if (pi.Skinned) gearSkinned++; }
                }
            }
            finally
            {
                if (state != null)
                {
                    for (int i = 0; i < T.Length; i++) if (T[i] != null) { T[i].localPosition = p0[i]; T[i].localRotation = q0[i]; T[i].localScale = s0[i]; }
                    state.normalizedTime = nt0; state.weight = wt0; state.enabled = en0;
                }
                Debug.Log($"[AblatorDecals] gear {g.partInfo?.name}: deploy={(state != null ? wheel.animationTrfName + "/" + wheel.animationStateName : "none")} retracted faces={gearFaces} bodies={gearBodies} skinned={gearSkinned}");
            }
        }

        static int[] GearTriangles(Mesh mesh, Renderer renderer, bool mirrored)
        {
            // Renderers named "flare" give no triangles.
            if (Same(renderer.transform.name, "flare")) return new int[0];
            Material[] m = renderer.sharedMaterials;
            var tri = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                // A submesh without a matching material gets an empty shader name; submeshes whose
                // shader name contains any SkipShaders entry are left out.
                string sh = s < m.Length ? m[s]?.shader?.name ?? "" : "";
                if (SkipShaders.Any(sh.Contains)) continue;
                tri.AddRange(mesh.GetTriangles(s));
            }
            return Wound(tri.ToArray(), mirrored);
        }

        static int[] Wound(int[] t, bool mirrored)
        {
            // Unmirrored input is returned as the same array, while mirrored input is cloned and
            // has the second and third index of each triangle swapped.
            if (!mirrored) return t;
            var r = (int[])t.Clone();
            for (int i = 0; i + 2 < r.Length; i += 3) { r[i + 1] = t[i + 2]; r[i + 2] = t[i + 1]; }
            return r;
        }

        // Every transform some ModuleControlSurface drives, posed at its prefab rotation.
        static List<Body> Flaps(Part p, Matrix4x4 toPart)
        {
            var r = new List<Body>();
            foreach (ModuleControlSurface s in p.Modules.Cast<PartModule>().OfType<ModuleControlSurface>())
            {
                if (String.IsNullOrEmpty(s.transformName)) continue;
                Transform[] ts = p.FindModelTransforms(s.transformName);
                Transform[] pr = p.partInfo != null && p.partInfo.partPrefab != null ? p.partInfo.partPrefab.FindModelTransforms(s.transformName) : null;
                for (int i = 0; i < ts.Length; i++)
                {
                    Transform t = ts[i];
                    // A transform found through more than one control-surface module is added only
                    // once.
                    if (r.Any(b => b.T == t)) continue;
                    // Uses the prefab's rotation at the same index, so the flap is posed at rest
                    // whatever its current deflection; without a matching prefab transform the
                    // current rotation is used.
                    Quaternion qr = pr != null && i < pr.Length ? pr[i].localRotation : t.localRotation;
                    // World matrix built from the parent's world matrix and the rest local pose,
                    // and kept as ToWorld beside the part-space ToDecal.
                    Matrix4x4 w = (t.parent != null ? t.parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(t.localPosition, qr, t.localScale);
                    r.Add(new Body { Part = p, T = t, Flap = true, ToDecal = toPart * w, ToWorld = w });
                }
            }
            return r;
        }

        static bool SamePoses(Matrix4x4[] a, Matrix4x4[] b)
        {
            if (a.Length != b.Length) return false;
            // Lists of different length never match; otherwise all 16 entries of each matrix must
            // agree within 0.0001.
            for (int i = 0; i < a.Length; i++) for (int k = 0; k < 16; k++)
                if (Mathf.Abs(a[i][k] - b[i][k]) > 0.0001f) return false;
            return true;
        }

        void OnTweak(BaseField field, object oldValue)
        {
            // Flags a setting as chosen by the user so InitParentDefaults will not overwrite it.
            if (field != null && field.name == nameof(keepHatches)) keepHatchesInit = true;
            if (field != null && field.name == nameof(keepWindows)) keepWindowsInit = true;
            if (field != null && field.name == nameof(smoothHull)) smoothHullInit = true;
            rebuildPending = true;
            CopyToCounterparts();
        }

        // Defaults follow the parent part: the first parent seen is remembered, and a new parent resets the hatch and window defaults.
        void InitParentDefaults()
        {
            // Does nothing while detached or without a parent.
            if (part.parent == null || detached) return;
            string pn = part.parent.partInfo != null ? part.parent.partInfo.name : "";
            // A module that already has user hatch settings but no remembered parent adopts the
            // current parent without resetting anything.
            if (String.IsNullOrEmpty(initParent) && keepHatchesInit) initParent = pn;
            bool rigid = Same(pn, "mk3CrewCabin") || Same(pn, "Large_Crewed_Lab") || Same(pn, "Large.Crewed.Lab");
            // Attaching to a different parent resets the defaults, with hatches kept only on parts
            // that are not rigid; for example, moving onto mk3CrewCabin sets keepHatches to false.
            // smoothHullInit is cleared so that default can be recomputed.
            if (!Same(initParent, pn))
            {
                initParent = pn;
                keepHatches = !rigid; keepHatchesInit = true;
                keepWindows = true; keepWindowsInit = true;
                smoothHullInit = false;
                return;
            }
            // With the same parent, only settings not yet initialized get their defaults.
            if (!keepHatchesInit) { keepHatches = !rigid; keepHatchesInit = true; }
            if (!keepWindowsInit) { keepWindows = true; keepWindowsInit = true; }
        }

        void OnPatternChanged(BaseField field, object oldValue)
        {
            SyncSettings();
            rebuildPending = true;
            CopyToCounterparts();
            MonoUtilities.RefreshPartContextWindow(part);
        }

        void OnFinishChanged(BaseField field, object oldValue)
        {
            // The UI finish value is pushed into the finish module before the settings are synced.
            if (finishModule != null) finishModule.finish = finishUi;
            SyncSettings();
            rebuildPending = true;
            CopyToCounterparts();
            MonoUtilities.RefreshPartContextWindow(part);
        }

        void CopyToCounterparts()
        {
            foreach (Part sp in part.symmetryCounterparts)
            {
                ModuleAblativeDecal m = sp != null ? sp.FindModuleImplementing<ModuleAblativeDecal>() : null;
                if (m == null) continue;
                m.pattern = pattern;
                if (m.finishModule != null) m.finishModule.finish = Finish;
                m.tileSize = tileSize;
                // Mirror symmetry negates the pattern angle, so 30 on this part becomes -30 on its
                // counterpart.
                m.patternAngle = part.symMethod == SymmetryMethod.Mirror ? -patternAngle : patternAngle;
                m.tileGap = tileGap;
                m.width = width;
                m.height = height;
                m.thickness = thickness;
                m.maxWrap = maxWrap;
                m.coverHeight = coverHeight;
                m.unrolled = unrolled;
                m.straightBorder = straightBorder;
                m.areaLimited = areaLimited;
                m.cockpitShape = cockpitShape;
                m.tileLoss = tileLoss;
                m.textureAcross = textureAcross;
                m.textureScale = textureScale;
                m.weathering = weathering;
                m.tileShedding = tileShedding;
                // Init flags are set so the counterpart's InitParentDefaults keeps the copied
                // values.
                m.keepHatches = keepHatches; m.keepHatchesInit = true;
                m.keepWindows = keepWindows; m.keepWindowsInit = true;
                m.smoothHull = smoothHull; m.smoothHullInit = true;
                // Only counterparts whose decal has already been built sync and schedule a
                // rebuild.
                if (m.decalRoot != null) { m.SyncSettings(); m.rebuildPending = true; }
            }
        }

        void OnEditorPartEvent(ConstructionEventType type, Part eventPart)
        {
            // Events for parts without this module only toggle colliders, lift newly attached
            // parts onto the tiles and check for gear changes.
            if (eventPart != null && eventPart.FindModuleImplementing<ModuleAblativeDecal>() == null)
            {
                switch (type)
                {
                    case ConstructionEventType.PartCreated:
                    case ConstructionEventType.PartDeleted:
                    case ConstructionEventType.PartDropped:
                        SetColliders(false);
                        break;
                    case ConstructionEventType.PartAttached:
                        SetColliders(true);
                        LiftOntoTiles(eventPart);
                        foreach (Part sp in eventPart.symmetryCounterparts) LiftOntoTiles(sp);
                        GearChanged(eventPart);
                        break;
                    case ConstructionEventType.PartDetached:
                    case ConstructionEventType.PartOffset:
                    case ConstructionEventType.PartRotated:
                        GearChanged(eventPart);
                        break;
                    case ConstructionEventType.PartCopied:
                    case ConstructionEventType.PartDragging:
                        SetColliders(true);
                        break;
                }
                return;
            }
            // For decal parts, only events on this part or its symmetry counterparts matter.
            if (eventPart != part && !part.symmetryCounterparts.Contains(eventPart)) return;
            switch (type)
            {
                case ConstructionEventType.PartDetached:
                    detached = true;
                    rebuildNow = true;
                    break;
                case ConstructionEventType.PartAttached:
                    detached = false;
                    InitParentDefaults();
                    rebuildNow = true;
                    break;
                case ConstructionEventType.PartOffset:
                case ConstructionEventType.PartRotated:
                    // A finished move or rotation sets rebuildNow, while the ongoing offsetting
                    // and rotating events set only rebuildPending.
                    rebuildNow = true;
                    break;
                case ConstructionEventType.PartOffsetting:
                case ConstructionEventType.PartRotating:
                    rebuildPending = true;
                    break;
            }
        }

        // Gear added to, moved on or removed from the hull changes what the tiles must leave room for.
        void GearChanged(Part p)
        {
            if (decalRoot == null) return;
            // Acts only when the part or one of its descendants has a wheel module, and only once
            // the decal has been built; the cached surface is dropped so the gear is sampled
            // again.
            if (p.FindModulesImplementing<ModuleWheelBase>().Count == 0 && !p.FindChildParts<Part>(true).Any(c => c.FindModuleImplementing<ModuleWheelBase>() != null)) return;
            surfaceCache = null;
            rebuildNow = true;
        }

        // Move a surface-attached part that sits on the tiles out onto their outer face.
        void LiftOntoTiles(Part p)
        {
            // Only parts surface-attached to one of the last target parts are moved, and parts on
            // this decal's parent that Glued reports are left in place.
            if (p == null || p.parent == null || p.attachMode != AttachModes.SRF_ATTACH || !lastTargets.Contains(p.parent)) return;
            if (p.parent == part.parent && Glued(p)) return;
            Vector3 root = AttachPoint(p);
            if (!OnTiles(root)) return;
            Vector3 dir = p.srfAttachNode != null ? p.partTransform.TransformDirection(p.srfAttachNode.orientation).normalized : -p.partTransform.up;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                RaycastHit best = default; float near = float.MaxValue;
                // Casts 1 unit along the attach direction, starting 0.5 behind the attach point,
                // and keeps the nearest hit on the parent part's colliders.
                foreach (RaycastHit h in Physics.RaycastAll(root - dir * 0.5f, dir, 1f))
                    if (h.distance < near && h.collider.GetComponentInParent<Part>() == p.parent) { best = h; near = h.distance; }
                // Shifts the part so its attach point sits on the hit, raised along the hit normal
                // by the tile thickness plus surfaceOffset.
                if (near != float.MaxValue) { p.partTransform.position += best.point + best.normal * (thickness + surfaceOffset) - root; return; }
                // Tries the opposite direction once if nothing was hit.
                dir = -dir;
            }
        }

        void OnEditorShipModified(ShipConstruct ship)
        {
            if (part.parent == null || detached) return;
            Part[] tg = TargetParts();
            // A rebuild is scheduled when the set or order of target parts changes, or when any of
            // their poses moves beyond the SamePoses tolerance.
            if (!tg.SequenceEqual(lastTargets) || !SamePoses(lastPoses, Poses(tg))) rebuildPending = true;
            CheckMeshSig();
        }

        void CheckMeshSig()
        {
            // A changed mesh signature on the targets drops the cached surface as well as
            // scheduling a rebuild; with no targets nothing is checked.
            if (lastTargets.Length == 0 || ComputeMeshSig(lastTargets) == lastMeshSig) return;
            surfaceCache = null;
            rebuildPending = true;
        }

        void OnVariantApplied(Part variantPart, PartVariant variant)
        {
            // A variant change on the parent or on a target part can change the hull geometry, so
            // the cache is dropped and the rebuild happens at once.
            if (variantPart == part.parent || lastTargets.Contains(variantPart))
            {
                surfaceCache = null;
                rebuildNow = true;
            }
        }

        void OnEditorShip(ShipConstruct ship) { SetColliders(true); surfaceCache = null; rebuildNow = true; }

        void UpdateAblatorAmount()
        {
            if (ablator == null) return;
            // Capacity is area times thickness times units per cubic metre; for example, 2 m² ×
            // 0.05 m × 1000 gives 100 units, and the tank is set full.
            double max = coveredArea * thickness * unitsPerCubicMeter;
            bool changed = Math.Abs(max - ablator.maxAmount) > 1e-6;
            ablatorUnits = ablator.maxAmount = ablator.amount = max;
            // The ship-modified event fires only when the capacity really changed, so repeated
            // calls with the same area do not fire it again.
            if (changed && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        /// <summary>
        /// Mass depends only on covered area times massPerArea, and the part's default mass is
        /// ignored.
        /// </summary>
        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) { return (float)coveredArea * massPerArea; }
        public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.CONSTANTLY; }
    }
}
