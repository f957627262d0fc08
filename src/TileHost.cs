/*
 * Builds and maintains a child object whose mesh tiles an ablative decal over a part. Apply turns
 * a PartTiles set, given in the decal's frame, into a host-space mesh with one submesh and
 * material per bin, followed by a joint submesh and a back submesh. It also stores the frame
 * matrices that DecalDirection and WorldBinNormal use to move directions between world and decal
 * space. Per-bin setters write char, glow and joint colors into those materials, while Intact,
 * Difference and Restore let a caller detect and undo material swaps made elsewhere. Optional
 * streak and cross-streak overlays live under the tile object: callers set per-bin alphas, then
 * EnsureStreaks creates, rebuilds or re-projects them lazily. Apply must run before the setters
 * and overlays can do anything, and Destroy frees the meshes, materials and tile object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AblatorDecals
{
    // One set of tile meshes: one material instance per bin, then the joint bin and the back bin, plus the
    // per-bin normals, areas and tile area vectors in the decal's frame, the bin glow colors, and optional
    // streak overlays drawn over the bins.
    public class TileHost
    {
        /// <summary>
        /// Set once in the constructor; nothing in this class reads it afterwards.
        /// </summary>
        public readonly Part TargetPart;
        public GameObject Go { get; private set; }
        public bool Alive
        {
            // Unity's overloaded null test makes destroyed objects compare equal to null, so this
            // turns false after Destroy or after Unity destroys any of the three.
            get { return Go != null && Renderer != null && Mesh != null; }
        }
        public MeshRenderer Renderer { get; private set; }
        public Mesh Mesh { get; private set; }
        /// <summary>
        /// Indexed like the mesh submeshes: bins 0 to BinCount-1, then the joint at BinCount and
        /// the back at BinCount+1, because the renderer pairs materials and submeshes by index.
        /// </summary>
        public Material[] Materials { get; private set; } = new Material[0];
        public int BinCount { get; private set; }
        /// <summary>
        /// Apply assigns the PartTiles arrays themselves, not copies, so these share storage with
        /// the PartTiles they came from.
        /// </summary>
        public Vector3[] BinNormals = new Vector3[0];
        public float[] BinAreas = new float[0];
        public Vector3[] TileAreaVectors = new Vector3[0];
        /// <summary>
        /// Apply reallocates this to one all-zero color per bin; SetBinGlow writes only the
        /// material, not this array.
        /// </summary>
        public Color[] GlowSet = new Color[0];

        // Bins start without glow.
        static readonly Color Dark = Color.clear;

        // Spec color the char fades towards (SetBinChar).
        static readonly Color MatteScorch = new Color(0.04f, 0.035f, 0.03f, 1f);
        /// <summary>
        /// Cached shader property IDs; the GlowProperty, EmissiveTexProperty and MetalTexProperty
        /// helpers try them in a fixed order so one code path serves shaders that name the same
        /// input differently.
        /// </summary>
        public static readonly int EmissiveColorID = Shader.PropertyToID("_EmissiveColor");
        public static readonly int EmissiveID = Shader.PropertyToID("_Emissive");
        public static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");
        public static readonly int EmissionMapID = Shader.PropertyToID("_EmissionMap");
        public static readonly int MetallicGlossMapID = Shader.PropertyToID("_MetallicGlossMap");
        public static readonly int MetalMapID = Shader.PropertyToID("_MetalMap");
        public static readonly int BumpMapID = Shader.PropertyToID("_BumpMap");
        public static readonly int MetalID = Shader.PropertyToID("_Metal");
        public static readonly int SmoothnessID = Shader.PropertyToID("_Smoothness");
        public static readonly int GlossMapScaleID = Shader.PropertyToID("_GlossMapScale");

        // Decal-local unit direction for a world direction; zero for a destroyed tile set or a degenerate result.
        public Vector3 DecalDirection(Vector3 world)
        {
            if (Go == null)
                return Vector3.zero;
            // World to host-local first, then hostToDecal (the inverse of the matrix given to
            // Apply) into the decal frame; MultiplyVector ignores translation, so only rotation
            // and scale apply.
            Vector3 local = Go.transform.InverseTransformDirection(world);
            Vector3 d = hostToDecal.MultiplyVector(local);
            // The 1e-12 squared-length threshold is a length of 1e-6.
            return d.sqrMagnitude <= 1e-12f ? Vector3.zero : d.normalized;
        }

        // The bin's normal in world space at the current orientation. Zero for a destroyed tile set or an
        // out-of-range bin.
        public Vector3 WorldBinNormal(int bin)
        {
            if (Go == null || bin < 0 || bin >= BinNormals.Length)
                return Vector3.zero;
            // Reverse of DecalDirection: BinNormals are stored in the decal frame, so they go
            // through decalToHostMat to host-local and then to world.
            Vector3 local = decalToHostMat.MultiplyVector(BinNormals[bin]);
            Vector3 world = Go.transform.TransformDirection(local);
            return world.sqrMagnitude <= 1e-12f ? Vector3.zero : world.normalized;
        }
        /// <summary>
        /// Both are set together in Apply; until then both are identity, so the direction helpers
        /// treat the decal and host frames as the same.
        /// </summary>
        Matrix4x4 hostToDecal = Matrix4x4.identity;
        Matrix4x4 decalToHostMat = Matrix4x4.identity;
        /// <summary>
        /// Spec color of the tile template, captured in Apply; SetBinChar lerps from it, and it is
        /// gray when the template has no _SpecColor.
        /// </summary>
        Color baseSpecColor = Color.gray;
        bool hasSpecColor;
        /// <summary>
        /// Last color passed to SetJointGlow; Apply resets it to black.
        /// </summary>
        public Color JointSet = Color.black;

        // Streak overlays: child renderers under the tile object, built from the bin triangles lifted slightly
        // along their normals, one material per bin tinted white with the bin's alpha. Cross streaks use a
        // second projection on the same triangles.
        static readonly float StreakLift = 0.0035f;
        /// <summary>
        /// CrossLift exceeds StreakLift, so the cross layer sits 0.0006 units further out along
        /// each vertex normal than the streak layer.
        /// </summary>
        static readonly float CrossLift = 0.0041f;
        GameObject streakGo;
        GameObject crossGo;
        MeshRenderer streakRenderer;
        MeshRenderer crossRenderer;
        Mesh streakMesh;
        Mesh crossMesh;
        Material[] streakMats = new Material[0];
        Material[] crossMats = new Material[0];
        float[] streakAlpha = new float[0];
        float[] crossAlpha = new float[0];
        /// <summary>
        /// Forces BuildStreaks on the next EnsureStreaks. Apply sets it, and so does creating
        /// either overlay object; BuildStreaks clears it first thing.
        /// </summary>
        bool streakDirty = true;
        /// <summary>
        /// Flow, belly and peak that the current UVs were projected with; EnsureStreaks compares
        /// new values against these to decide whether to re-project.
        /// </summary>
        Vector3 streakFlow;
        Vector3 streakBelly;
        float streakBellyZ;
        /// <summary>
        /// Streak vertex positions in the root transform's frame, taken at build time;
        /// ProjectStreaks derives UVs only from these, so they change only on the next
        /// BuildStreaks.
        /// </summary>
        Vector3[] streakRootPos = new Vector3[0];
        // UV scales of the streak and cross-streak projections.
        const float StreakU = 4.2f;
        /// <summary>
        /// UVs are divided by these, so the texture repeats once per 4.2 units of U offset and 7.5
        /// units of V offset.
        /// </summary>
        const float StreakV = 7.5f;
        const float CrossU = 3.6f;
        const float CrossV = 4.8f;
        /// <summary>
        /// One entry per cross vertex, in the same order as the streak vertices; every corner of a
        /// triangle carries that triangle's center, so its U offset is uniform.
        /// </summary>
        Vector3[] crossRootPos = new Vector3[0];
        Vector3[] crossTriCenter = new Vector3[0];
        /// <summary>
        /// Texture the overlays were last built with; passing a different one to EnsureStreaks
        /// forces a rebuild.
        /// </summary>
        Texture streakTex;

        /// <summary>
        /// Creates the tile object under parent with no local offset (worldPositionStays false),
        /// gives it a marker set to owner, and adds an empty MeshFilter and a shadow-casting
        /// renderer; the mesh and materials come later from Apply.
        /// </summary>
        public TileHost(PartModule owner, Part targetPart, Transform parent, int layer, string name)
        {
            TargetPart = targetPart;
            Go = new GameObject(name);
            Go.layer = layer;
            Go.transform.SetParent(parent, false);
            AblativeDecalTilesMarker marker = Go.AddComponent<AblativeDecalTilesMarker>();
            marker.SetOwner(owner);
            Go.AddComponent<MeshFilter>();
            Renderer = Go.AddComponent<MeshRenderer>();
            Renderer.shadowCastingMode = ShadowCastingMode.On;
            Renderer.receiveShadows = true;
        }

        // Build the mesh (bin submeshes, then the joint, then the back) and one material instance per submesh
        // copied from the given materials, then reset the glow, the joint color and the streak state.
        public void Apply(PartTiles t, Matrix4x4 decalToHost, Material tile, Material joint, Material back)
        {
            // After Destroy, Go is null and Apply does nothing.
            if (Go == null)
                return;
            // The spec base is read from the template before the instances are made; SetBinChar
            // skips the spec fade when the template lacks _SpecColor.
            hasSpecColor = tile.HasProperty("_SpecColor");
            baseSpecColor = hasSpecColor ? tile.GetColor("_SpecColor") : Color.gray;
            int bins = t.BinTriangles.Length;
            // BinCount is the number of bin triangle lists, and it is also the index of the joint
            // submesh and material.
            BinCount = bins;
            BinNormals = t.BinNormals;
            BinAreas = t.BinAreas;
            TileAreaVectors = t.TileAreaVectors;
            decalToHostMat = decalToHost;
            hostToDecal = decalToHost.inverse;
            int n = t.Vertices.Length;
            Vector3[] verts = new Vector3[n];
            Vector3[] norms = new Vector3[n];
            // Vertices become points (translation applied) and normals become directions (no
            // translation), which are renormalized because decalToHost may scale.
            for (int i = 0; i < n; i++)
            {
                verts[i] = decalToHost.MultiplyPoint3x4(t.Vertices[i]);
                norms[i] = decalToHost.MultiplyVector(t.Normals[i]).normalized;
            }
            // The mesh is created once and reused by later Apply calls, so the MeshFilter and any
            // collider from SetMeshCollider keep the same Mesh object.
            if (Mesh == null)
            {
                Mesh = new Mesh();
                Mesh.name = "AblativeDecalTiles";
                Go.GetComponent<MeshFilter>().sharedMesh = Mesh;
            }
            // Clearing first drops the old triangles, so they can never index past a new, shorter
            // vertex array.
            Mesh.Clear();
            // 16-bit indices address at most 65535 vertices; above 65000 the 32-bit format is
            // used, so for example 70000 vertices gives UInt32.
            Mesh.indexFormat = n > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            Mesh.vertices = verts;
            Mesh.normals = norms;
            Mesh.uv = t.Uvs;
            Mesh.subMeshCount = bins + 2;
            for (int b = 0; b < bins; b++)
                Mesh.SetTriangles(t.BinTriangles[b], b);
            Mesh.SetTriangles(t.JointTriangles, bins);
            Mesh.SetTriangles(t.BackTriangles, bins + 1);
            Mesh.RecalculateBounds();
            // Tangents are derived from the positions, normals and UVs just set, so this has to
            // come after them.
            Mesh.RecalculateTangents();

            // The old instances are destroyed and the cached property lookups reset; the lookups
            // are read again below from the new bin 0 material.
            DestroyMaterials();
            Materials = new Material[bins + 2];
            for (int b = 0; b < bins; b++)
            {
                Material m = new Material(tile);
                m.name = "AblativeDecalTile" + b;
                Materials[b] = m;
            }
            Material j = new Material(joint);
            j.name = "AblativeDecalJoint";
            Materials[bins] = j;
            Material k = new Material(back);
            k.name = "AblativeDecalBack";
            Materials[bins + 1] = k;
            // These exact instances go on the renderer; Intact and Restore later compare against
            // them by reference.
            Renderer.sharedMaterials = Materials;

            // Every bin is a copy of the same tile template, so bin 0 stands for all of them. With
            // zero bins the IDs stay 0 and the flags false, so the glow, texture and char setters
            // skip those inputs.
            glowPropId = bins > 0 ? GlowProperty(Materials[0]) : 0;
            emissiveTexProp = bins > 0 ? EmissiveTexProperty(Materials[0]) : 0;
            metalTexProp = bins > 0 ? MetalTexProperty(Materials[0]) : 0;
            hasBump = bins > 0 && Materials[0].HasProperty(BumpMapID);
            hasMetal = bins > 0 && Materials[0].HasProperty(MetalID);
            hasSmoothness = bins > 0 && Materials[0].HasProperty(SmoothnessID);
            hasGlossMapScale = bins > 0 && Materials[0].HasProperty(GlossMapScaleID);

            GlowSet = new Color[bins];
            // Every bin starts clear; SetBinGlow only writes when a glow property was found.
            for (int b = 0; b < bins; b++)
                SetBinGlow(b, Dark);
            JointSet = Color.black;
            // Alphas reset to zero and the overlays are marked for rebuild, because the new mesh
            // may have different triangles and a different bin count.
            streakDirty = true;
            streakAlpha = new float[bins];
            crossAlpha = new float[bins];
        }

        /// <summary>
        /// When want is false, any collider is removed. When it is true, a collider is added if
        /// missing, pointed at the current Mesh, and its enabled state set.
        /// </summary>
        public void SetMeshCollider(bool want, bool enabled)
        {
            if (Go == null)
                return;
            MeshCollider c = Go.GetComponent<MeshCollider>();
            if (!want)
            {
                if (c != null)
                    UnityEngine.Object.Destroy(c);
                return;
            }
            if (c == null)
                c = Go.AddComponent<MeshCollider>();
            // Clearing sharedMesh first makes the next assignment a real change even when Apply
            // reused the same Mesh object, so the collider picks up the rebuilt geometry.
            c.sharedMesh = null;
            c.sharedMesh = Mesh;
            c.enabled = enabled;
        }

        /// <summary>
        /// Only toggles an existing collider; it never creates one, and it does nothing after
        /// Destroy.
        /// </summary>
        public void EnableCollider(bool on)
        {
            MeshCollider c = Go != null ? Go.GetComponent<MeshCollider>() : null;
            if (c != null)
                c.enabled = on;
        }

        /// <summary>
        /// Read from bin 0 by Apply and reset by DestroyMaterials; an ID of 0 means the shader
        /// lacks that property.
        /// </summary>
        int glowPropId;
        int emissiveTexProp;
        int metalTexProp;
        bool hasBump;
        bool hasMetal;
        bool hasSmoothness;
        bool hasGlossMapScale;

        public bool HasGlow
        {
            // True only after an Apply with at least one bin whose tile shader exposes one of the
            // glow properties.
            get { return BinCount > 0 && glowPropId != 0; }
        }

        public static int GlowProperty(Material m)
        {
            // First match wins: _EmissiveColor, then _EmissionColor, then
            // PhysicsGlobals.TemperaturePropertyID; 0 when none exists, and SetBinGlow then writes
            // nothing.
            if (m.HasProperty(EmissiveColorID))
                return EmissiveColorID;
            if (m.HasProperty(EmissionColorID))
                return EmissionColorID;
            if (m.HasProperty(PhysicsGlobals.TemperaturePropertyID))
                return PhysicsGlobals.TemperaturePropertyID;
            return 0;
        }

        public static int EmissiveTexProperty(Material m)
        {
            // _Emissive is preferred over _EmissionMap; 0 turns off the glow-texture check in
            // Intact and the glow-texture write in Restore.
            if (m.HasProperty(EmissiveID))
                return EmissiveID;
            if (m.HasProperty(EmissionMapID))
                return EmissionMapID;
            return 0;
        }

        public static int MetalTexProperty(Material m)
        {
            // _MetallicGlossMap is preferred over _MetalMap; 0 turns off the metal-texture check
            // and write in the same way.
            if (m.HasProperty(MetallicGlossMapID))
                return MetallicGlossMapID;
            if (m.HasProperty(MetalMapID))
                return MetalMapID;
            return 0;
        }

        // True when the renderer still uses this set's own materials and the bins carry the given textures
        // (null textures are not checked); otherwise the caller rebuilds.
        public bool Intact(Texture tex, Texture glow, Texture metal = null, Texture bump = null)
        {
            if (Renderer == null)
                return false;
            Material[] cur = Renderer.sharedMaterials;
            // Slots are compared by reference, so any swap fails the check, including a
            // per-renderer copy of one of our own materials.
            if (cur == null || cur.Length != Materials.Length)
                return false;
            for (int s = 0; s < cur.Length; s++)
                if (cur[s] != Materials[s])
                    return false;
            // Only bin materials are checked for textures; a null argument or a missing shader
            // slot skips that check.
            for (int b = 0; b < BinCount; b++)
            {
                if (tex != null && Materials[b].mainTexture != tex)
                    return false;
                if (glow != null && emissiveTexProp != 0 && Materials[b].GetTexture(emissiveTexProp) != glow)
                    return false;
                if (metal != null && metalTexProp != 0 && Materials[b].GetTexture(metalTexProp) != metal)
                    return false;
                if (bump != null && hasBump && Materials[b].GetTexture(BumpMapID) != bump)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Text for logging a mismatch: missing renderer, wrong slot count, the first foreign slot
        /// with its name and shader, or otherwise bin 0's main texture against tex.
        /// </summary>
        public string Difference(Texture tex)
        {
            if (Renderer == null)
                return "renderer gone";
            Material[] cur = Renderer.sharedMaterials;
            if (cur.Length != Materials.Length)
                return cur.Length + " materials instead of " + Materials.Length;
            for (int s = 0; s < cur.Length; s++)
                if (cur[s] != Materials[s])
                    return "slot " + s + ": '" + (cur[s] != null ? cur[s].name : "null")
                        + "' shader '" + (cur[s] != null && cur[s].shader != null ? cur[s].shader.name : "?")
                        + "'";
            return "texture '" + (BinCount > 0 && Materials[0].mainTexture != null
                ? Materials[0].mainTexture.name : "null") + "' instead of '"
                + (tex != null ? tex.name : "null") + "'";
        }

        // Put the set's own materials back on the renderer, destroy instanced copies of ours that were swapped
        // in, and point the bins at the given textures.
        public void Restore(Texture tex, Texture glow, Texture metal = null, Texture bump = null)
        {
            if (Renderer == null)
                return;
            // The current array is read before ours go back, so the foreign materials can still be
            // inspected afterwards.
            Material[] cur = Renderer.sharedMaterials;
            Renderer.sharedMaterials = Materials;
            if (cur != null)
                for (int s = 0; s < cur.Length; s++)
                {
                    Material m = cur[s];
                    // Only materials that are not ours, carry the AblativeDecal name prefix and
                    // have Unity's (Instance) suffix are destroyed; other foreign materials are
                    // left alone.
                    if (m != null && Array.IndexOf(Materials, m) < 0 && m.name != null
                        && m.name.StartsWith("AblativeDecal") && m.name.Contains("(Instance)"))
                        UnityEngine.Object.Destroy(m);
                }
            for (int b = 0; b < BinCount; b++)
            {
                // The main texture is always written, null included; the other textures are
                // written only when given and when the shader has that slot.
                Materials[b].mainTexture = tex;
                if (glow != null && emissiveTexProp != 0)
                    Materials[b].SetTexture(emissiveTexProp, glow);
                if (metal != null && metalTexProp != 0)
                    Materials[b].SetTexture(metalTexProp, metal);
                if (bump != null && hasBump)
                    Materials[b].SetTexture(BumpMapID, bump);
            }
        }

        // Applies SetBinChar to every bin.
        public void SetChar(Color c, float charAmt = 0f)
        {
            // Before the first Apply, BinCount is 0, so no bin is touched.
            if (Go == null)
                return;
            for (int b = 0; b < BinCount; b++)
                SetBinChar(b, c, charAmt);
        }

        // Per-bin base color plus the char fade: the spec color moves towards MatteScorch, smoothness and
        // gloss-map scale drop, and the metal value is reduced.
        public void SetBinChar(int bin, Color c, float charAmt = 0f)
        {
            if (Go == null || bin < 0 || bin >= BinCount || bin >= Materials.Length)
                return;
            Material m = Materials[bin];
            if (m == null)
                return;
            // _Color is set by name only when the shader has it.
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", c);
            // The char amount is scaled by 0.9 and clamped. For example, charAmt 0.5 gives cl 0.45
            // and smoothness lerp(1, 0.22, 0.45) = 0.649; any charAmt of about 1.11 or more gives
            // cl 1 and the full matte values.
            float cl = Mathf.Clamp01(charAmt * 0.9f);
            if (hasSpecColor && m.HasProperty("_SpecColor"))
                m.SetColor("_SpecColor", Color.Lerp(baseSpecColor, MatteScorch, cl));
            // Smoothness and gloss scale are set outright, ranging from 1 down to 0.22, not scaled
            // from the template's own value, so charAmt 0 sets them to 1.
            if (hasSmoothness)
                m.SetFloat(SmoothnessID, Mathf.Lerp(1f, 0.22f, cl));
            if (hasGlossMapScale)
                m.SetFloat(GlossMapScaleID, Mathf.Lerp(1f, 0.22f, cl));
            if (hasMetal)
                m.SetFloat(MetalID, Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(charAmt * 0.85f)));
        }

        public void SetJointGlow(Color c)
        {
            // The joint material sits at index BinCount. The guard needs at least one bin and a
            // material at that index, so nothing happens before Apply and JointSet stays
            // unchanged.
            if (BinCount <= 0 || BinCount >= Materials.Length)
                return;
            Material m = Materials[BinCount];
            // Only _EmissiveColor is written here, whereas the bins use whichever glow property
            // was found; JointSet records c even when the material lacks _EmissiveColor.
            if (m != null && m.HasProperty(EmissiveColorID))
                m.SetColor(EmissiveColorID, c);
            JointSet = c;
        }

        // Writes the bin's glow color to the material's glow property, if it has one.
        public void SetBinGlow(int bin, Color c)
        {
            if (bin < 0 || bin >= BinCount)
                return;
            if (glowPropId != 0)
                Materials[bin].SetColor(glowPropId, c);
        }

        /// <summary>
        /// Frees the tile, joint and back instances and clears every cached lookup, so later calls
        /// see no properties; streak materials are freed separately in BuildStreaks and Destroy.
        /// </summary>
        void DestroyMaterials()
        {
            foreach (Material m in Materials)
                if (m != null)
                    UnityEngine.Object.Destroy(m);
            Materials = new Material[0];
            glowPropId = 0;
            emissiveTexProp = 0;
            metalTexProp = 0;
            hasBump = false;
            hasMetal = false;
            hasSmoothness = false;
            hasGlossMapScale = false;
        }

        // Per-bin streak alpha, applied by the next EnsureStreaks.
        public void SetStreakAlpha(int bin, float a)
        {
            // Out-of-range bins are ignored, including every bin before the first Apply;
            // EnsureStreaks treats values of 0.001 or below as off.
            if (bin >= 0 && bin < streakAlpha.Length)
                streakAlpha[bin] = a;
        }

        public void SetCrossStreakAlpha(int bin, float a)
        {
            // Cross streaks follow the same rules; the cross object is created only once some
            // bin's cross alpha exceeds 0.001.
            if (bin >= 0 && bin < crossAlpha.Length)
                crossAlpha[bin] = a;
        }

        // Creates the streak layers on demand, rebuilds them when the texture, shader or bin count changes,
        // and re-projects their UVs when the flow or belly direction drifts by more than 10 degrees.
        #region Streaks
        public void EnsureStreaks(Texture tex, Shader shader, Transform root, Vector3 flow, Vector3 belly, float bellyPeak)
        {
            // Needs a built tile mesh, a root frame, a texture and a shader; with no bins there is
            // nothing to overlay.
            if (Go == null || Mesh == null || root == null || tex == null || shader == null || BinCount == 0)
                return;
            bool wantStreaks = false;
            for (int i = 0; i < streakAlpha.Length; i++)
                if (streakAlpha[i] > 0.001f)
                {
                    wantStreaks = true;
                    break;
                }
            bool wantCross = false;
            for (int i = 0; i < crossAlpha.Length; i++)
                if (crossAlpha[i] > 0.001f)
                {
                    wantCross = true;
                    break;
                }
            bool wantAny = wantStreaks || wantCross;
            // The streak object is created first even when only cross streaks are wanted, because
            // BuildStreaks always fills streakMesh and ProjectStreaks reads the streakRootPos
            // built with it.
            if (streakGo == null)
            {
                if (!wantAny)
                    return;
                streakGo = new GameObject("AblativeDecalStreaks");
                streakGo.layer = Go.layer;
                streakGo.transform.SetParent(Go.transform, false);
                MeshFilter mf = streakGo.AddComponent<MeshFilter>();
                streakMesh = new Mesh();
                streakMesh.name = "AblativeDecalStreaks";
                mf.sharedMesh = streakMesh;
                streakRenderer = streakGo.AddComponent<MeshRenderer>();
                streakRenderer.shadowCastingMode = ShadowCastingMode.Off;
                streakRenderer.receiveShadows = false;
                streakDirty = true;
                // A renderer added under a part needs the part's renderer and highlighter caches rebuilt.
                Part hostPart = Go.GetComponentInParent<Part>();
                if (hostPart != null)
                    ResetRendererCaches(hostPart);
            }
            // Created the first time a cross alpha is positive and kept from then on; later it is
            // only disabled, never removed here.
            if (crossGo == null && wantCross)
            {
                crossGo = new GameObject("AblativeDecalCrossStreaks");
                crossGo.layer = Go.layer;
                crossGo.transform.SetParent(Go.transform, false);
                MeshFilter mf = crossGo.AddComponent<MeshFilter>();
                crossMesh = new Mesh();
                crossMesh.name = "AblativeDecalCrossStreaks";
                mf.sharedMesh = crossMesh;
                crossRenderer = crossGo.AddComponent<MeshRenderer>();
                crossRenderer.shadowCastingMode = ShadowCastingMode.Off;
                crossRenderer.receiveShadows = false;
                streakDirty = true;
                Part hostPart = Go.GetComponentInParent<Part>();
                if (hostPart != null)
                    ResetRendererCaches(hostPart);
            }
            // Layers are copied again on every call, so the overlays follow any change to the tile
            // object's layer.
            streakGo.layer = Go.layer;
            if (crossGo != null)
                crossGo.layer = Go.layer;
            // A rebuild is needed when the dirty flag is set, the bin count changed, the texture
            // changed, or either layer's shader changed; the cross checks count only once the
            // cross object exists.
            bool rebuild = streakDirty || streakMats.Length != BinCount || streakTex != tex
                || (streakMats.Length != 0 && streakMats[0].shader != shader)
                || (crossGo != null
                    && (crossMats.Length != BinCount || (crossMats.Length != 0 && crossMats[0].shader != shader)));
            if (rebuild)
                BuildStreaks(tex, shader, root, flow, belly, bellyPeak);
            else
            {
                // Otherwise only the UVs are redone, and only when flow or belly turns more than
                // 10 degrees or the peak moves more than 0.25. For example, a 5 degree flow change
                // with a 0.1 peak shift keeps the old UVs.
                if (Vector3.Angle(streakFlow, flow) > 10f
                    || Vector3.Angle(streakBelly, belly) > 10f
                    || Mathf.Abs(streakBellyZ - bellyPeak) > 0.25f)
                    ProjectStreaks(flow, belly, bellyPeak);
            }
            // Alpha is written only when it differs by more than 0.002, which avoids touching the
            // material on every call; the tint stays white, so the texture's own colors show.
            for (int i = 0; i < streakMats.Length; i++)
            {
                float a = i < streakAlpha.Length ? streakAlpha[i] : 0f;
                if (Mathf.Abs(streakMats[i].color.a - a) > 0.002f)
                    streakMats[i].color = new Color(1f, 1f, 1f, a);
            }
            // The renderer's array is reassigned only if some slot no longer holds our instance.
            Material[] curStreak = streakRenderer.sharedMaterials;
            bool streakSame = curStreak.Length == streakMats.Length;
            for (int i = 0; streakSame && i < curStreak.Length; i++)
                streakSame = curStreak[i] == streakMats[i];
            if (!streakSame)
                streakRenderer.sharedMaterials = streakMats;
            // The layer is hidden, not destroyed, when every bin's alpha is at or below 0.001.
            streakRenderer.enabled = wantStreaks;
            if (crossGo != null && crossRenderer != null)
            {
                for (int i = 0; i < crossMats.Length; i++)
                {
                    float a = i < crossAlpha.Length ? crossAlpha[i] : 0f;
                    if (Mathf.Abs(crossMats[i].color.a - a) > 0.002f)
                        crossMats[i].color = new Color(1f, 1f, 1f, a);
                }
                Material[] curCross = crossRenderer.sharedMaterials;
                bool crossSame = curCross.Length == crossMats.Length;
                for (int i = 0; crossSame && i < curCross.Length; i++)
                    crossSame = curCross[i] == crossMats[i];
                if (!crossSame)
                    crossRenderer.sharedMaterials = crossMats;
                crossRenderer.enabled = wantCross;
            }
        }

        /// <summary>
        /// Reads the per-bin triangle lists back from the tile mesh's submeshes, so it depends on
        /// Apply having built that mesh, and it makes each overlay submesh match its tile bin.
        /// </summary>
        void BuildStreaks(Texture tex, Shader shader, Transform root, Vector3 flow, Vector3 belly, float bellyPeak)
        {
            streakDirty = false;
            streakTex = tex;
            Vector3[] verts = Mesh.vertices;
            Vector3[] norms = Mesh.normals;
            // Tile-local to root-local via world space; used for the streak vertex positions and
            // triangle centers that drive the UV projection.
            Matrix4x4 toRoot = root.worldToLocalMatrix * Go.transform.localToWorldMatrix;
            // Each bin triangle gets its own three vertices, lifted along the normals; the cross layer shares
            // the triangle lists and normals, and records each triangle's center in the root frame.
            List<Vector3> streakVerts = new List<Vector3>();
            List<Vector3> streakNorms = new List<Vector3>();
            List<Vector3> rootPos = new List<Vector3>();
            List<Vector3> crossVerts = crossGo != null ? new List<Vector3>() : null;
            List<Vector3> crossCenters = crossGo != null ? new List<Vector3>() : null;
            int[][] binTris = new int[BinCount][];
            for (int b = 0; b < BinCount; b++)
            {
                int[] tris = Mesh.GetTriangles(b);
                List<int> outT = new List<int>(tris.Length);
                Vector3 binN = BinNormals != null && b < BinNormals.Length ? BinNormals[b] : Vector3.zero;
                // The i + 2 bound ignores a trailing partial triangle in a list whose length is
                // not a multiple of three.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = verts[tris[i]];
                    Vector3 b2 = verts[tris[i + 1]];
                    Vector3 c = verts[tris[i + 2]];
                    // The edge cross product has a squared length of four times the squared area;
                    // triangles below 1e-14 are dropped as degenerate.
                    Vector3 nrm = Vector3.Cross(b2 - a, c - a);
                    if (nrm.sqrMagnitude < 1e-14f)
                        continue;
                    // Skip triangles turned away from the bin's normal.
                    if (binN != Vector3.zero)
                    {
                        // The face normal is moved into the decal frame to compare with the
                        // decal-frame bin normal; a dot of 0.6 is about 53 degrees, and triangles
                        // tilted further than that are skipped.
                        Vector3 triN = hostToDecal.MultiplyVector(nrm).normalized;
                        if (Vector3.Dot(triN, binN) < 0.6f)
                            continue;
                    }
                    // The constant is 1/3 in float, so this is the centroid; it is computed only
                    // when a cross layer exists.
                    Vector3 triCenter = crossCenters != null ? toRoot.MultiplyPoint3x4((a + b2 + c) * 0.33333334f) : Vector3.zero;
                    for (int k = 0; k < 3; k++)
                    {
                        int vi = tris[i + k];
                        // Vertices are duplicated per triangle, so a vertex shared by two kept
                        // triangles appears twice; the lift follows the smooth vertex normal, not
                        // the face normal.
                        Vector3 p = verts[vi] + norms[vi] * StreakLift;
                        outT.Add(streakVerts.Count);
                        streakVerts.Add(p);
                        streakNorms.Add(norms[vi]);
                        // The cross layer later reuses these root positions of the streak-lifted
                        // vertices for its UVs, not positions from its own lifted vertices.
                        rootPos.Add(toRoot.MultiplyPoint3x4(p));
                        if (crossVerts != null)
                        {
                            crossVerts.Add(verts[vi] + norms[vi] * CrossLift);
                            crossCenters.Add(triCenter);
                        }
                    }
                }
                binTris[b] = outT.ToArray();
            }
            streakRootPos = rootPos.ToArray();
            streakMesh.Clear();
            streakMesh.indexFormat = streakVerts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            streakMesh.SetVertices(streakVerts);
            streakMesh.SetNormals(streakNorms);
            // One submesh per bin, so each bin gets its own alpha material; a bin whose triangles
            // were all skipped gets an empty submesh.
            streakMesh.subMeshCount = BinCount;
            for (int b = 0; b < BinCount; b++)
                streakMesh.SetTriangles(binTris[b], b);
            if (crossGo != null && crossMesh != null && crossVerts != null)
            {
                // The cross layer shares the streak root positions and normals; only its vertices
                // and triangle centers are its own.
                crossRootPos = streakRootPos;
                crossTriCenter = crossCenters.ToArray();
                crossMesh.Clear();
                crossMesh.indexFormat = crossVerts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                crossMesh.SetVertices(crossVerts);
                crossMesh.SetNormals(streakNorms);
                crossMesh.subMeshCount = BinCount;
                for (int b = 0; b < BinCount; b++)
                    crossMesh.SetTriangles(binTris[b], b);
            }
            // Projection comes after both meshes have their vertices, because a UV array must
            // match the vertex count; bounds are recalculated afterwards.
            ProjectStreaks(flow, belly, bellyPeak);
            streakMesh.RecalculateBounds();
            if (crossMesh != null)
                crossMesh.RecalculateBounds();
            // Materials are recreated only when the bin count or shader changed; otherwise the
            // existing instances keep their current alphas and are only retextured.
            if (streakMats.Length != BinCount || (streakMats.Length != 0 && streakMats[0].shader != shader))
            {
                foreach (Material m in streakMats)
                    if (m != null)
                        UnityEngine.Object.Destroy(m);
                streakMats = new Material[BinCount];
                for (int b = 0; b < BinCount; b++)
                {
                    Material m = new Material(shader);
                    m.name = "AblativeDecalStreaks" + b;
                    // Streaks render at queue 3001, cross streaks above them at 3002; alpha starts at zero.
                    m.renderQueue = 3001;
                    m.color = new Color(1f, 1f, 1f, 0f);
                    // Where the shader has _Opacity, it is pinned to 1, so the color alpha alone
                    // sets visibility.
                    if (m.HasProperty("_Opacity"))
                        m.SetFloat("_Opacity", 1f);
                    streakMats[b] = m;
                }
            }
            foreach (Material m in streakMats)
                m.mainTexture = tex;
            streakRenderer.sharedMaterials = streakMats;
            if (crossGo != null && crossRenderer != null)
            {
                // Same rule as the streak materials: recreate on a bin-count or shader change,
                // otherwise keep and retexture.
                if (crossMats.Length != BinCount || (crossMats.Length != 0 && crossMats[0].shader != shader))
                {
                    foreach (Material m in crossMats)
                        if (m != null)
                            UnityEngine.Object.Destroy(m);
                    crossMats = new Material[BinCount];
                    for (int b = 0; b < BinCount; b++)
                    {
                        Material m = new Material(shader);
                        m.name = "AblativeDecalCrossStreaks" + b;
                        m.renderQueue = 3002;
                        m.color = new Color(1f, 1f, 1f, 0f);
                        if (m.HasProperty("_Opacity"))
                            m.SetFloat("_Opacity", 1f);
                        crossMats[b] = m;
                    }
                }
                foreach (Material m in crossMats)
                    m.mainTexture = tex;
                crossRenderer.sharedMaterials = crossMats;
            }
        }

        /// <summary>
        /// Builds a frame from belly and flow and maps each root-frame position into it: axis is
        /// the belly direction (forward when belly is near zero), along is flow with its axis
        /// component removed, and across completes the right-handed set.
        /// </summary>
        void ProjectStreaks(Vector3 flow, Vector3 belly, float bellyPeak)
        {
            streakFlow = flow;
            streakBelly = belly;
            streakBellyZ = bellyPeak;
            Vector3 axis = belly.sqrMagnitude > 1e-6f ? belly.normalized : Vector3.forward;
            Vector3 along = flow - axis * Vector3.Dot(flow, axis);
            // When flow is nearly parallel to the axis, a fallback of down (or back, when the axis
            // is within about 26 degrees of vertical) is projected instead, so along stays
            // defined.
            if (along.sqrMagnitude < 1e-4f)
            {
                Vector3 fb = Mathf.Abs(axis.y) < 0.9f ? Vector3.down : Vector3.back;
                along = fb - axis * Vector3.Dot(fb, axis);
            }
            along.Normalize();
            Vector3 across = Vector3.Cross(along, axis).normalized;
            Vector2[] uv = new Vector2[streakRootPos.Length];
            for (int i = 0; i < uv.Length; i++)
            {
                Vector3 p = streakRootPos[i];
                // w is the offset across the flow, e is how far the point lies below bellyPeak
                // along the axis (0 above it), and s is a smooth sign of w; for example, w = 0.5
                // gives s = 0.5 / sqrt(0.5) ≈ 0.707.
                float w = Vector3.Dot(p, across);
                float e = Mathf.Max(0f, bellyPeak - Vector3.Dot(p, axis));
                float s = w / Mathf.Sqrt(w * w + 0.25f);
                // U grows outward by 0.65·e·s below the peak; for example, w = 0.5 and e = 1 give
                // du = 0.5 + 0.65 × 0.707 ≈ 0.96, so U ≈ 0.23.
                float du = w + 0.65f * e * s;
                float dv = Vector3.Dot(p, along);
                uv[i] = new Vector2(du / StreakU, dv / StreakV);
            }
            streakMesh.uv = uv;
            // Cross UVs are written only while the cross arrays match the streak vertex count,
            // that is after a build that included the cross layer.
            if (crossMesh != null && crossRootPos.Length == streakRootPos.Length
                && crossTriCenter.Length == streakRootPos.Length)
            {
                Vector2[] cuv = new Vector2[crossRootPos.Length];
                for (int i = 0; i < cuv.Length; i++)
                {
                    Vector3 p = crossRootPos[i];
                    float w = Vector3.Dot(p, across);
                    float dvc = Vector3.Dot(p, along);
                    float eb = Mathf.Max(0f, bellyPeak - Vector3.Dot(p, axis));
                    // ac grows with distance from the center line and with depth below the peak; U
                    // runs diagonally (dvc minus 0.65·ac) and V mixes ac with 0.35·dvc, so this
                    // pattern crosses the plain streaks.
                    float ac = Mathf.Abs(w) + 0.85f * eb;
                    // Triangles whose center lies on the negative side of across get a 0.37 shift
                    // in U; this is decided per triangle, so no triangle straddles two offsets.
                    float offset = Vector3.Dot(crossTriCenter[i], across) >= 0f ? 0f : 0.37f;
                    cuv[i] = new Vector2((dvc - 0.65f * ac) / CrossU + offset, (ac + 0.35f * dvc) / CrossV);
                }
                crossMesh.uv = cuv;
            }
        }

        // Rebuilds the part's renderer caches and highlighter after renderers were added under it.
        public static void ResetRendererCaches(Part p)
        {
            // The caches are cleared before FindModelRenderersCached refills them, and the
            // filtered list is assigned before the highlighter refreshes from it.
            p.ResetModelRenderersCache();
            p.ResetModelMeshRenderersCache();
            p.ResetModelSkinnedMeshRenderersCache();
            List<Renderer> rs = p.FindModelRenderersCached();
            KSPUtil.RemoveNonHighlightableRenderers(rs);
            p.HighlightRenderer = rs;
            p.RefreshHighlighter();
        }
        #endregion

        public void Destroy()
        {
            // Materials and meshes made with new are not freed along with a GameObject, so they
            // are destroyed one by one; the overlay objects are children of Go and go with it.
            DestroyMaterials();
            foreach (Material m in streakMats)
                if (m != null)
                    UnityEngine.Object.Destroy(m);
            streakMats = new Material[0];
            if (streakMesh != null)
                UnityEngine.Object.Destroy(streakMesh);
            streakMesh = null;
            streakRenderer = null;
            foreach (Material m in crossMats)
                if (m != null)
                    UnityEngine.Object.Destroy(m);
            crossMats = new Material[0];
            if (crossMesh != null)
                UnityEngine.Object.Destroy(crossMesh);
            crossMesh = null;
            crossRenderer = null;
            if (Mesh != null)
                UnityEngine.Object.Destroy(Mesh);
            if (Go != null)
            {
                // Deactivating and detaching takes effect immediately, while Destroy acts at the
                // end of the frame, so the object stops rendering and leaves the part's hierarchy
                // at once.
                Go.SetActive(false);
                Go.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(Go);
            }
            // With these nulled, Alive turns false and the methods that check Go or Renderer
            // return early.
            Mesh = null;
            Go = null;
            Renderer = null;
        }
    }
}
