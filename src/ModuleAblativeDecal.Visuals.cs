/*
 * Replaces a heat-shield part's own mesh with generated ablator tiles and recolors them as the
 * ablator is used up. SetupVisuals runs once: it hides the part's renderers, hangs a root object
 * under the model, and builds the tile, joint and back material templates, plus a hidden collider
 * anchor in the editor. ApplyChar turns the used fraction, the weathering setting and an airflow
 * direction into per-bin char colors and streak alphas on every live TileHost. In flight it reads
 * a vessel-wide char field that CharField computes once per frame over all of the vessel's decals.
 * TrackExposure and CarryExposure accumulate heat dose per tile bin and keep it across tile
 * rebuilds. Shader lookup and streak textures are resolved once and held in static caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AblatorDecals
{
    // Covers a heat-shield part with ablator tiles that char and
    // streak as the shield is used up.
    public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Field-change callback for weathering. It recolors this decal, then copies the new value
        /// to the module on each symmetry counterpart and recolors that one too. It passes zero as
        /// the decal's own used fraction. In flight the vessel average still dominates: with a
        /// vessel Used of 0.4, unified becomes 0.95 × 0.4 = 0.38.
        /// </summary>
        private void OnWeatheringChanged(BaseField field, object oldValue)
        {
            ApplyChar(0f);
            foreach (Part p in part.symmetryCounterparts)
            {
                var m = p != null ? p.FindModuleImplementing<ModuleAblativeDecal>() : null;
                if (m == null) continue;
                m.weathering = weathering;
                m.ApplyChar(0f);
            }
        }

        /// <summary>
        /// Runs at most once per module, because a decal root that already exists returns early.
        /// Later code relies on the fields it sets: decalRoot, tileTemplate, jointTemplate,
        /// backTemplate and, in the editor, anchor.
        /// </summary>
        private void SetupVisuals()
        {
            if (decalRoot != null) return;

            // Hide the part's own mesh: the tiles on top are the part now.
            foreach (Renderer r in part.FindModelComponents<Renderer>())
            {
                // DestroyImmediate removes the components within this call rather than at frame
                // end, so the renderer cache reset at the end of this method already sees them
                // gone.
                UnityEngine.Object.DestroyImmediate(r);
            }
            foreach (MeshFilter mf in part.FindModelComponents<MeshFilter>())
            {
                UnityEngine.Object.DestroyImmediate(mf);
            }
            // Disable the part's own colliders too.
            foreach (Collider c in part.FindModelComponents<Collider>())
            {
                // Colliders stay on the object but are switched off, so they no longer take part
                // in physics or picking.
                c.enabled = false;
            }

            // The tiles ride on the part's own model transform.
            Transform modelRoot = part.partTransform.Find("model");
            // A model without a child named "model" gets the tiles directly on the part transform.
            if (modelRoot == null)
            {
                modelRoot = part.partTransform;
            }
            decalRoot = new GameObject("AblativeDecalRoot")
            {
                layer = modelRoot.gameObject.layer
            };
            // Parenting first with worldPositionStays false puts the root at the part's origin
            // with no local offset. Reparenting under the model with true then keeps that world
            // pose while letting the root follow the model transform.
            decalRoot.transform.SetParent(part.partTransform, false);
            decalRoot.transform.SetParent(modelRoot, true);
            // Tags the root with a marker component that points back to this module.
            decalRoot.AddComponent<AblativeDecalTilesMarker>().SetOwner(this);

            // Uses the configured shader name, or the automatic pick when it is empty or "PBR".
            Shader shipShader = ResolveTileShader(shader);
            tileTemplate = new Material(shipShader)
            {
                name = "AblativeDecalTileTemplate"
            };
            // Each property is set only when the chosen shader exposes it, because the candidate
            // shaders differ in their channels.
            if (tileTemplate.HasProperty("_SpecColor"))
            {
                tileTemplate.SetColor("_SpecColor",
                    new Color(specColor.x, specColor.y, specColor.z));
            }
            if (tileTemplate.HasProperty("_Shininess"))
            {
                tileTemplate.SetFloat("_Shininess", shininess);
            }
            // Neutral full-strength values for the material's own channels.
            if (tileTemplate.HasProperty("_Metal")) tileTemplate.SetFloat("_Metal", 1f);
            if (tileTemplate.HasProperty("_Metallic")) tileTemplate.SetFloat("_Metallic", 1f);
            if (tileTemplate.HasProperty("_Smoothness")) tileTemplate.SetFloat("_Smoothness", 1f);
            if (tileTemplate.HasProperty("_GlossMapScale")) tileTemplate.SetFloat("_GlossMapScale", 1f);
            if (tileTemplate.HasProperty("_BumpScale")) tileTemplate.SetFloat("_BumpScale", 1f);
            if (tileTemplate.HasProperty("_Opacity")) tileTemplate.SetFloat("_Opacity", 1f);
            // Tile emission/temperature: always neutral.
            if (tileTemplate.HasProperty(TileHost.EmissiveColorID))
            {
                // Emission colors are set to black and the temperature color to fully transparent,
                // so only the char colors that ApplyChar sets change the tiles' look.
                tileTemplate.SetColor(TileHost.EmissiveColorID, Color.black);
            }
            if (tileTemplate.HasProperty(TileHost.EmissionColorID))
            {
                tileTemplate.SetColor(TileHost.EmissionColorID, Color.black);
            }
            if (tileTemplate.HasProperty(PhysicsGlobals.TemperaturePropertyID))
            {
                tileTemplate.SetColor(PhysicsGlobals.TemperaturePropertyID,
                    Color.clear);
            }
            // The name comparison is ordinal and exact, so these keywords are enabled only for
            // Unity's built-in "Standard" shader.
            if (string.Equals(shipShader.name, "Standard",
                    StringComparison.Ordinal))
            {
                // Standard shader: gloss map, normal map and emission keywords.
                tileTemplate.EnableKeyword("_METALLICGLOSSMAP");
                tileTemplate.EnableKeyword("_NORMALMAP");
                tileTemplate.EnableKeyword("_EMISSION");
            }

            // Joint face: flat near-black material.
            Shader stock = Shader.Find("KSP/Diffuse");
            // The emissive diffuse shader is preferred for joints; the stock "KSP/Diffuse" is the
            // fallback when it can't be found.
            Shader joint = Shader.Find("KSP/Emissive/Diffuse");
            jointTemplate = FlatMaterial(joint != null ? joint : stock,
                new Color(0.04f, 0.04f, 0.045f), "Joint");
            // The emissive texture is white but its color is black, so the emissive channel adds
            // nothing to the joint faces.
            if (jointTemplate.HasProperty(TileHost.EmissiveID))
            {
                jointTemplate.SetTexture(TileHost.EmissiveID, Texture2D.whiteTexture);
            }
            if (jointTemplate.HasProperty(TileHost.EmissiveColorID))
            {
                jointTemplate.SetColor(TileHost.EmissiveColorID, Color.black);
            }
            // Back faces use the same near-black color on the stock diffuse shader, without any
            // emissive setup.
            backTemplate = FlatMaterial(stock, new Color(0.04f, 0.04f, 0.045f), "Back");

            // Editor placement anchor: an invisible mesh with a real
            // collider over the shield face.
            if (HighLogic.LoadedSceneIsEditor)
            {
                // Editor only. The anchor's renderer is disabled, so it never shows, but its box
                // collider can still be hit. The 2 × 2 × 0.3 box is in local units and is scaled
                // by PlaceAnchor.
                anchor = new GameObject("AblativeDecalAnchor")
                {
                    layer = decalRoot.layer
                };
                anchor.transform.SetParent(decalRoot.transform, false);
                var af = anchor.AddComponent<MeshFilter>();
                af.sharedMesh = RingMesh();
                anchorRenderer = anchor.AddComponent<MeshRenderer>();
                anchorRenderer.sharedMaterial = FlatMaterial(stock,
                    new Color(1f, 0.55f, 0.1f), "Anchor");
                anchorRenderer.enabled = false;
                var ac = anchor.AddComponent<BoxCollider>();
                ac.size = new Vector3(2f, 2f, 0.3f);
                // PlaceAnchor needs anchor set before it runs, because it returns early when
                // anchor is null.
                PlaceAnchor();
            }

            // Called after the part's own renderers were removed and the decal root was added, so
            // cached renderer lists for the part are rebuilt.
            TileHost.ResetRendererCaches(part);
        }

        /// <summary>
        /// Puts the anchor just outside the tile surface along the shield normal. LookRotation
        /// turns the box's thin local Z axis along the normal. For example, thickness 0.02 and
        /// surfaceOffset 0.005 place it 0.035 out. A tileSize of 0.2 gives a scale of 0.3 and so a
        /// 0.6 × 0.6 × 0.09 box; tiny tiles are held at the 0.08 minimum.
        /// </summary>
        private void PlaceAnchor()
        {
            if (anchor == null) return;
            Vector3 n = shieldNormal.normalized;
            anchor.transform.localPosition = n * (thickness + surfaceOffset + 0.01f);
            anchor.transform.localRotation = Quaternion.LookRotation(n);
            anchor.transform.localScale = Vector3.one * Mathf.Max(0.08f, 1.5f * tileSize);
        }

        /// <summary>
        /// Builds a new material and a 1×1 RGBA32 texture of color c on every call. _Color is set
        /// to white so the texture's color shows without a tint.
        /// </summary>
        private static Material FlatMaterial(Shader s, Color c, string name)
        {
            var m = new Material(s) { name = "AblativeDecal" + name + "Template" };
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                name = "AblativeDecal" + name
            };
            tex.SetPixel(0, 0, c);
            tex.Apply();
            m.mainTexture = tex;
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            return m;
        }

        /// <summary>
        /// Hermite smoothstep: it returns 0 at or below e0 and 1 at or above e1. For example, e0
        /// 0.32, e1 0.72 and x 0.52 give t 0.5 and a result of 0.5.
        /// </summary>
        private static float SmoothStep01(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Stores the inputs it used in the applied* fields. unified is the used fraction that
        /// drives char and streaks.
        /// </summary>
        private void ApplyChar(float used)
        {
            appliedChar = used;
            VesselChar fv = CharField();
            // The own decal's value folds slowly into the vessel average,
            // so neighbouring decals converge on one continuous field.
            const float slow = 0.05f;
            float unified = fv != null ? (1f - slow) * fv.Used + slow * used : used;
            appliedUnified = unified;
            Transform root = RootTransform();
            Vector3 flow = fv != null ? fv.Flow : DefaultFlow;
            appliedFlow = flow;
            // In flight, a higher glowShownMax dims the streaks. At 0.32 or below the mask is 1,
            // and at 0.72 or above it is 1 − 0.85 = 0.15. Outside flight it stays at 1.
            float glowMask = HighLogic.LoadedSceneIsFlight
                ? 1f - 0.85f * SmoothStep01(0.32f, 0.72f, (float)glowShownMax)
                : 1f;
            appliedGlowMask = glowMask;

            // Orientation basis: in flight one vessel-wide belly normal;
            // otherwise the decal's own shield normal.
            Vector3 belly;
            float bellyPeak;
            if (fv != null)
            {
                belly = fv.Belly;
                bellyPeak = fv.BellyPeak;
            }
            else if (root != null)
            {
                // Without a vessel field, the part-space shield normal is carried into root space
                // so that it matches the bin normals, which are converted the same way below.
                belly = root.InverseTransformDirection(part.partTransform
                    .TransformDirection(shieldNormal)).normalized;
                bellyPeak = 0f;
            }
            else
            {
                belly = Vector3.forward;
                bellyPeak = 0f;
            }
            // Uses the same peak formula as CharField: each live tile's bounds centre projected on
            // the belly plus half its bounds' extent length. If no host is alive, best stays at
            // float.MinValue, the half-MinValue test fails, and bellyPeak keeps 0.
            if ((fv == null) && (root != null))
            {
                // Editor/icon: compute the own part's peak here too.
                float best = float.MinValue;
                foreach (TileHost h in hosts)
                {
                    if (!h.Alive) continue;
                    float d = Vector3.Dot(
                        root.InverseTransformPoint(h.Renderer.bounds.center), belly)
                        + h.Renderer.bounds.extents.magnitude * 0.5f;
                    best = Mathf.Max(best, d);
                }
                if (best > float.MinValue / 2f) bellyPeak = best;
            }
            // Projects the flow onto the plane across the belly. When flow and belly are almost
            // parallel (squared length under 1e-4), a substitute direction is projected instead.
            // That substitute is down, or back when the belly is itself close to the y axis, so
            // the result never collapses to zero.
            Vector3 surfNormal = flow - belly * Vector3.Dot(flow, belly);
            if (surfNormal.sqrMagnitude < 1e-4f)
            {
                Vector3 aside = Mathf.Abs(belly.y) < 0.9f
                    ? Vector3.down : Vector3.back;
                surfNormal = aside - belly * Vector3.Dot(aside, belly);
            }
            // tangentU lies across both the belly and the projected flow. tangentV is tangentU at
            // unit length, and the cross-streak banding is measured against it.
            Vector3 tangentU = Vector3.Cross(surfNormal.normalized, belly);
            Vector3 tangentV = tangentU.normalized;

            // Cross-streak intensity grows as the flow meets the belly head-on.
            float intensity = HighLogic.LoadedSceneIsFlight
                ? 0.45f + 0.55f * Mathf.Clamp01(Vector3.Dot(-flow, belly))
                : 0.8f;

            // The finish names are matched case-insensitively. Any other finish falls through to
            // the last branches: Soot streaks, a dark char color and an achro of 0.88.
            bool black = string.Equals(Finish, "Black", StringComparison.OrdinalIgnoreCase);
            bool ceramic = string.Equals(Finish, "Ceramic", StringComparison.OrdinalIgnoreCase);
            bool steel = string.Equals(Finish, "Steel", StringComparison.OrdinalIgnoreCase);

            // Surface look per finish and per shader family: non-KSP
            // shaders get their own fresh tint and char colors.
            bool nonKspShader = tileTemplate != null && tileTemplate.shader != null &&
                !tileTemplate.shader.name.StartsWith("KSP/Emissive", StringComparison.Ordinal) &&
                !tileTemplate.shader.name.StartsWith("KSP/Diffuse", StringComparison.Ordinal);
            // Only shaders outside the KSP/Emissive and KSP/Diffuse families get a gray base tint,
            // and only for the Black and Ceramic finishes. Every other combination keeps white.
            Color freshTint = !nonKspShader
                ? Color.white
                : black
                    ? (Shape == TileShape.Square
                        ? new Color(0.56f, 0.57f, 0.59f)
                        : new Color(0.42f, 0.43f, 0.45f))
                    : ceramic
                        ? new Color(0.48f, 0.49f, 0.52f)
                        : Color.white;
            Color charBright = black
                ? (nonKspShader
                    ? (Shape == TileShape.Square
                        ? new Color(1.02f, 0.94f, 0.87f) // warm neutral ash
                        : new Color(0.82f, 0.75f, 0.69f))
                    : new Color(1.85f, 1.7f, 1.56f))
                : ceramic
                    ? (nonKspShader
                        ? new Color(0.9f, 0.83f, 0.77f)
                        : new Color(1.75f, 1.62f, 1.5f))
                    : steel
                        ? new Color(0.84f, 0.79f, 0.73f)
                        : new Color(0.28f, 0.25f, 0.22f);
            // How far the char color pulls away from the fresh tint.
            float achro = (black || ceramic) ? 0.75f
                : steel ? 0.62f
                : 0.88f;

            // Streak style per finish and tile shape.
            var style = !(black || ceramic) ? StreakStyle.Soot
                : Shape == TileShape.Square ? StreakStyle.SquareBlack
                : StreakStyle.HexBlack;
            // Square black tiles use a 0.9 streak alpha; all other styles use 0.96.
            float streakAlpha = style == StreakStyle.SquareBlack ? 0.9f : 0.96f;
            Texture2D streakTex = null;
            Shader overlayShader = null;
            // A failure here is logged and streaks are skipped for this pass, because
            // EnsureStreaks below needs both values. The bin char colors are still applied.
            try
            {
                streakTex = StreakTexture(style);
                overlayShader = StreakShader();
            }
            catch (Exception ex)
            {
                Debug.LogError(string.Format("[AblatorDecals] streak setup failed: {0}", ex));
            }

            // Weathering is a percentage that acts as a floor on char. For example, 40 gives 0.4,
            // which is added to every bin's shape term before clamping.
            float wFrac = Mathf.Clamp01(weathering / 100f);

            foreach (TileHost h in hosts)
            {
                if (!h.Alive) continue;
                for (int b = 0; b < h.BinCount; b++)
                {
                    // In flight, bins facing into the flow char harder;
                    // the facing against the streak tangent sets the
                    // crosswise banding.
                    float bExp = 1f;
                    // bExp scales char per bin in flight. A bin facing straight into the oncoming
                    // air (pf 1) gets 1.3, and one facing away gets 0.65. A zero bin normal, a
                    // null root or a scene other than flight leaves it at 1 and facingWeight at 0.
                    float facingWeight = 0f;
                    if (root != null)
                    {
                        Vector3 nWorld = h.WorldBinNormal(b);
                        if (nWorld != Vector3.zero)
                        {
                            Vector3 n = root.InverseTransformDirection(nWorld).normalized;
                            facingWeight = Mathf.Abs(Vector3.Dot(n, tangentV));
                            if (HighLogic.LoadedSceneIsFlight)
                            {
                                float pf = Mathf.Clamp01(Vector3.Dot(n, -flow));
                                bExp = 0.65f + 0.65f * Mathf.Sqrt(pf);
                            }
                        }
                    }
                    float shapeRaw = unified * bExp;
                    // Rises from zero only above 0.006 and saturates quickly. For example,
                    // shapeRaw 0.012 gives 0.5 × √0.0624 ≈ 0.125, shapeRaw 0.1 gives 1 × √0.52 ≈
                    // 0.72, and anything from about 0.19 up gives 1.
                    float shape = SmoothStep01(0.006f, 0.018f, shapeRaw) *
                        Mathf.Pow(Mathf.Clamp01(shapeRaw * 5.2f), 0.5f);
                    float charMix = Mathf.Clamp01(wFrac + shape);
                    // The char color moves from the fresh tint toward charBright by charMix ×
                    // achro. With achro 0.75, full char lands 75% of the way there.
                    h.SetBinChar(b,
                        Color.Lerp(freshTint, charBright, charMix * achro),
                        charMix);
                    // Bins whose normal lies along tangentV (facingWeight 0.55 or more) get full
                    // crosswise banding. Below 0.12 they get none.
                    float banding = SmoothStep01(0.12f, 0.55f, facingWeight);
                    float blobSum = Mathf.Clamp01(charMix * streakAlpha *
                        glowMask);
                    // Longitudinal streaks thin out where the crosswise
                    // banding takes over.
                    h.SetStreakAlpha(b, blobSum * (1f - 0.35f * banding));
                    // Example: charMix 1, HexBlack streakAlpha 0.96 and glowMask 1 give blobSum
                    // 0.96. At full banding the longitudinal alpha is 0.624, and at intensity 1
                    // the cross alpha is 0.864.
                    h.SetCrossStreakAlpha(b, Mathf.Clamp01(blobSum * banding *
                        intensity * 0.9f));
                }
                if ((streakTex != null) && (overlayShader != null))
                {
                    h.EnsureStreaks(streakTex, overlayShader, root, flow,
                        belly, bellyPeak);
                }
            }
        }

        // The live char field (flight only): coverage-weighted Used over
        // this vessel's decals, the summed flow direction, the
        // area-weighted belly normal and the peak tile along it.
        // Cached once per frame.
        private VesselChar CharField()
        {
            // Outside flight, or without a vessel, there is no shared field, and ApplyChar falls
            // back to this decal's own values.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null)
            {
                return null;
            }
            VesselChar f = CharFields.GetOrCreateValue(vessel);
            int frame = Time.frameCount;
            // The frame stamp means only the first decal asking in a frame recomputes the field.
            // Every other decal of the vessel in that frame receives the same object.
            if (f.Frame == frame)
            {
                return f;
            }
            f.Frame = frame;
            double area = 0d;
            double weighted = 0d;
            Vector3 flow = Vector3.zero;
            Vector3 bellySum = Vector3.zero;
            Transform root = RootTransform();
            foreach (ModuleAblativeDecal d in VesselDecals())
            {
                if ((d == null) || (d.vessel != vessel))
                {
                    continue;
                }
                // Flow is summed from every decal on this vessel, including ones with no covered
                // area.
                flow += d.charFlowDir;
                if (root != null && d.coveredArea > 0d)
                {
                    // Area-weighted shield normal.
                    bellySum += root.InverseTransformDirection(d.part.partTransform
                        .TransformDirection(d.shieldNormal)) * (float)d.coveredArea;
                }
                // Only decals with covered area and an ablator resource with a positive maximum
                // count toward Used. For example, areas 1 and 3 with used fractions 0.2 and 0.6
                // give (0.2 + 1.8) / 4 = 0.5.
                if (d.coveredArea <= 0d || d.ablator == null || d.ablator.maxAmount <= 0d)
                {
                    continue;
                }
                area += d.coveredArea;
                weighted += d.coveredArea * (1.0 - d.ablator.amount /
                    d.ablator.maxAmount);
            }
            f.Used = area > 0d ? (float)(weighted / area) : 0f;
            // With no accumulated exposure, flow is DefaultFlow. A belly without any area-weighted
            // normal falls back to forward, or to up when the flow lies mostly along z.
            f.Flow = flow.sqrMagnitude > 1e-12f
                ? flow.normalized
                : DefaultFlow;
            f.Belly = bellySum.sqrMagnitude > 1e-6f
                ? bellySum.normalized
                : Mathf.Abs(f.Flow.z) < 0.9f ? Vector3.forward : Vector3.up;
            // Vessel-wide furthest tile along the belly.
            float peak = float.MinValue;
            if (root != null)
            {
                // Same peak measure as the per-part path in ApplyChar, but over the tiles of every
                // covering decal on the vessel.
                foreach (ModuleAblativeDecal d in VesselDecals())
                {
                    if ((d == null) || (d.vessel != vessel) ||
                        d.coveredArea <= 0d)
                    {
                        continue;
                    }
                    foreach (TileHost h in d.hosts)
                    {
                        if (!h.Alive) continue;
                        float d2 = Vector3.Dot(
                            root.InverseTransformPoint(h.Renderer.bounds.center),
                            f.Belly)
                            + h.Renderer.bounds.extents.magnitude * 0.5f;
                        if (d2 > peak) peak = d2;
                    }
                }
            }
            // BellyPeak is 0 when no live tile was found, or when there is no root transform.
            f.BellyPeak = peak > float.MinValue / 2f ? peak : 0f;
            return f;
        }

        /// <summary>
        /// Defines the common space for flow, belly and bin normals. In flight it is the vessel's
        /// root part, or null when that is missing. In the editor it is the editor's root part,
        /// with this part as the fallback, and in other scenes it is this part.
        /// </summary>
        private Transform RootTransform()
        {
            if (HighLogic.LoadedSceneIsFlight)
            {
                return (vessel != null && vessel.rootPart != null)
                    ? vessel.rootPart.partTransform : null;
            }
            Part root = HighLogic.LoadedSceneIsEditor ? EditorLogic.RootPart : null;
            return root != null ? root.partTransform : part.partTransform;
        }

        /// <summary>
        /// Each style's texture is generated once per process and cached by enum index in
        /// StreakTextures. The generated bytes are read four per pixel as RGBA for a 512×512 image.
        /// </summary>
        private static Texture2D StreakTexture(StreakStyle style)
        {
            int idx = (int)style;
            if (StreakTextures[idx] != null)
            {
                return StreakTextures[idx];
            }
            const int size = 512;
            byte[] bytes = CharStreaks.Generate(style, size, 1);
            var colors = new Color32[size * size];
            for (int i = 0; i < colors.Length; i++)
            {
                int p = i * 4;
                colors[i] = new Color32(bytes[p], bytes[p + 1], bytes[p + 2], bytes[p + 3]);
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "AblativeDecalStreaks" + style
            };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            tex.SetPixels32(colors);
            // Apply(true, true) builds the mipmaps and drops the CPU copy, so the pixels of the
            // cached texture can't be changed afterwards.
            tex.Apply(true, true);
            Shader resolved = StreakShader();
            Debug.Log("[AblatorDecals] streak texture " + style +
                " ready (" + size + "x" + size +
                ", shader=" + (resolved != null ? resolved.name : "NONE") + ")");
            return StreakTextures[idx] = tex;
        }

        /// <summary>
        /// The KSP translucent shader is used only if a probe material shows it has both _Color and
        /// _MainTex. Otherwise the legacy transparent diffuse shader is used. A null result is
        /// stored too, so the lookup repeats on the next call.
        /// </summary>
        private static Shader StreakShader()
        {
            if (streakShader != null)
            {
                return streakShader;
            }
            Shader s = Shader.Find("KSP/Alpha/Translucent");
            if (s != null)
            {
                Material probe = new Material(s);
                bool valid = probe.HasProperty("_Color") &&
                    probe.HasProperty("_MainTex");
                UnityEngine.Object.Destroy(probe);
                if (!valid) s = null;
            }
            Shader chosen = s != null
                ? s
                : Shader.Find("Legacy Shaders/Transparent/Diffuse");
            streakShader = chosen;
            return chosen;
        }

        // Integrates heat exposure into the vessel flow direction and
        // into each tile bin facing the flow.
        private void TrackExposure(Vector3 vWorld, double heat)
        {
            // Heat times the physics step gives this tick's dose.
            float dose = (float)(heat * TimeWarp.fixedDeltaTime);
            Transform root = RootTransform();
            if (root != null && vWorld != Vector3.zero)
            {
                // The opposite of the velocity, which is the direction the oncoming air moves past
                // the vessel, is added in root space, weighted by dose. CharField later sums and
                // normalizes it.
                charFlowDir += root.InverseTransformDirection(-vWorld) * dose;
            }
            foreach (TileHost h in hosts)
            {
                if (!h.Alive || h.BinCount == 0) continue;
                float[] bins;
                // A new host, or one whose bin count changed, starts from a zeroed array, and any
                // earlier values for it are dropped.
                if (!binExposure.TryGetValue(h, out bins) || bins.Length != h.BinCount)
                {
                    bins = new float[h.BinCount];
                    binExposure[h] = bins;
                }
                Vector3 dir = h.DecalDirection(vWorld);
                for (int b = 0; b < bins.Length; b++)
                {
                    // Only bins facing the given direction gain dose, in proportion to the cosine.
                    // For example, dose 2 at a dot product of 0.5 adds 1. maxExposure tracks the
                    // highest bin over all hosts.
                    bins[b] += dose * Mathf.Max(0f, Vector3.Dot(h.BinNormals[b], dir));
                    if (bins[b] > maxExposure)
                    {
                        maxExposure = bins[b];
                    }
                }
            }
        }

        // Hands the exposure of rebuilt tiles over from the old tiles of
        // the same part, bin by best-aligned bin normal.
        private void CarryExposure(List<TileHost> old)
        {
            // hosts must already hold the rebuilt tiles while binExposure still holds the old
            // tiles' arrays. Each new bin copies the value of the old bin whose normal has the
            // largest dot product with its own, searching only old hosts on the same TargetPart.
            var carried = new Dictionary<TileHost, float[]>();
            foreach (TileHost h in hosts)
            {
                if (!h.Alive || h.BinCount == 0) continue;
                var bins = new float[h.BinCount];
                for (int b = 0; b < bins.Length; b++)
                {
                    // −2 is below any dot product of unit normals, so the first candidate always
                    // wins. A bin with no matching old host keeps 0.
                    float bestAlign = -2f;
                    foreach (TileHost prev in old)
                    {
                        float[] prevBins;
                        if (prev.TargetPart != h.TargetPart ||
                            !binExposure.TryGetValue(prev, out prevBins))
                        {
                            continue;
                        }
                        for (int k = 0; k < prevBins.Length && k < prev.BinNormals.Length; k++)
                        {
                            float align = Vector3.Dot(prev.BinNormals[k], h.BinNormals[b]);
                            if (align > bestAlign)
                            {
                                bestAlign = align;
                                bins[b] = prevBins[k];
                            }
                        }
                    }
                }
                carried[h] = bins;
            }
            // The dictionary is replaced wholesale, so exposure recorded on old hosts is not kept.
            binExposure.Clear();
            foreach (KeyValuePair<TileHost, float[]> kv in carried)
            {
                binExposure[kv.Key] = kv.Value;
            }
        }

        // A configured shader wins; otherwise ("PBR" or empty) the first
        // available candidate is picked and cached.
        private static Shader ResolveTileShader(string configured)
        {
            // Only automatic picks are cached. An explicitly configured name is looked up on every
            // call, and it falls back to the candidate list when not found.
            bool automatic = string.IsNullOrEmpty(configured) || Same(configured, "PBR");
            if (resolvedTileShader != null && automatic)
            {
                return resolvedTileShader;
            }
            Shader s = null;
            if (!automatic)
            {
                s = FindModShader(configured);
            }
            if (s == null)
            {
                // Candidates are tried in order, and the first one found wins.
                foreach (string candidate in new[]
                {
                    "TU/Metallic", "Resurfaced/Standard", "Standard",
                    "KSP/Emissive/Specular", "KSP/Diffuse",
                })
                {
                    s = FindModShader(candidate);
                    if (s != null) break;
                }
            }
            if (s == null)
            {
                s = Shader.Find("KSP/Diffuse");
            }
            if (automatic)
            {
                resolvedTileShader = s;
            }
            // The static flag limits the log line to the first resolved shader in the process.
            if (!loggedTileShader && s != null)
            {
                loggedTileShader = true;
                Debug.Log("[AblatorDecals] tile shader: " + s.name);
            }
            return s;
        }

        // Shader.Find first, then the shader loaders of Textures
        // Unlimited and Shabby, if installed.
        private static Shader FindModShader(string name)
        {
            // Empty names return null without any lookup.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            Shader s = Shader.Find(name);
            if (s != null)
            {
                return s;
            }
            const BindingFlags anyStatic =
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // Every loaded assembly is searched by type name for a static getShader or FindShader
            // method that takes one string. The first non-null Shader returned is used.
            foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            {
                if (loaded?.assembly == null) continue;
                try
                {
                    Type loader = loaded.assembly.GetType("KSPShaderTools.TexturesUnlimitedLoader", false)
                        ?? loaded.assembly.GetType("KSPShaderTools.KSPShaderLoader", false);
                    if (loader != null)
                    {
                        MethodInfo getShader = loader.GetMethod("getShader", anyStatic,
                            null, new[] { typeof(string) }, null);
                        if (getShader != null)
                        {
                            var found = getShader.Invoke(null, new object[] { name }) as Shader;
                            if (found != null)
                            {
                                return found;
                            }
                        }
                    }
                    Type shabby = loaded.assembly.GetType("Shabby.Shabby", false);
                    if (shabby != null)
                    {
                        MethodInfo findShader = shabby.GetMethod("FindShader", anyStatic,
                            null, new[] { typeof(string) }, null);
                        if (findShader != null)
                        {
                            var found = findShader.Invoke(null, new object[] { name }) as Shader;
                            if (found != null)
                            {
                                return found;
                            }
                        }
                    }
                }
                catch
                {
                    // An optional loader that fails is skipped.
                }
            }
            return null;
        }

        internal static string[] EnabledFinishes()
        {
            // Each ABLATORDECAL_TEXTURE node contributes its trimmed finish name unless its
            // enabled value matches "false". Duplicates are merged case-insensitively.
            ConfigNode[] fin = GameDatabase.Instance != null
                ? GameDatabase.Instance.GetConfigNodes("ABLATORDECAL_TEXTURE")
                : null;
            if (fin == null || fin.Length == 0)
            {
                // No texture configs loaded: the three default finishes.
                return new[] { "Black", "Ceramic", "Steel" };
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ConfigNode n in fin)
            {
                if (Same(n.GetValue("enabled"), "false"))
                {
                    continue;
                }
                string f = n.GetValue("finish");
                if (!string.IsNullOrEmpty(f))
                {
                    seen.Add(f.Trim());
                }
            }
            var list = new List<string>();
            // Canonical finishes come first, in CanonicalFinishes order and canonical spelling.
            // Remove also keeps them from being added a second time below. Other names follow in
            // HashSet enumeration order.
            foreach (string canonical in CanonicalFinishes)
            {
                if (seen.Remove(canonical))
                {
                    list.Add(canonical);
                }
            }
            foreach (string other in seen)
            {
                list.Add(other);
            }
            // When every node is disabled or has no finish name, Black is returned alone.
            if (list.Count <= 0)
            {
                return new[] { "Black" };
            }
            return list.ToArray();
        }

        private void GuardMaterials()
        {
            foreach (TileHost h in hosts)
            {
                if (!h.Alive) continue;
                // Hosts whose materials still match the current texture, glow, metal and bump
                // settings are left alone; the rest are restored.
                if (h.Intact(currentTexture, currentGlow, currentMetal, currentBump))
                {
                    continue;
                }
                // The warning is logged once per module, for the first host with a known target
                // part. Restoring happens every time.
                if (h.TargetPart != null && !guardWarned)
                {
                    guardWarned = true;
                    Debug.LogWarning("[AblatorDecals] " + PartName +
                        ": tile materials replaced on " +
                        (h.TargetPart.partInfo != null
                            ? h.TargetPart.partInfo.name
                            : "?") + " (" + h.Difference(currentTexture) +
                        "), restoring");
                }
                h.Restore(currentTexture, currentGlow, currentMetal, currentBump);
            }
        }

        /// <summary>
        /// The holding parts are collected before the hosts are destroyed, because afterwards their
        /// game objects can no longer be reached. Those parts' renderer caches are reset once the
        /// host list is empty.
        /// </summary>
        private void ClearHosts()
        {
            List<Part> holders = HostHolders();
            foreach (TileHost h in hosts)
            {
                h.Destroy();
            }
            hosts.Clear();
            ResetHolders(holders);
        }

        private List<Part> HostHolders()
        {
            // Distinct parts above the game objects of live hosts; hosts without a parent Part are
            // skipped.
            return hosts.Where(h => h.Alive)
                .Select(h => h.Go.GetComponentInParent<Part>())
                .Where(x => x != null).Distinct().ToList();
        }

        private static void ResetHolders(IEnumerable<Part> holders)
        {
            foreach (Part p in holders.Distinct())
            {
                if (p != null)
                {
                    TileHost.ResetRendererCaches(p);
                }
            }
        }

        /// <summary>
        /// Object.Destroy takes effect at the end of the frame, but both lists are emptied right
        /// away, so later code doesn't see the old entries.
        /// </summary>
        private void ClearColliders()
        {
            foreach (GameObject go in colliderObjects)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            colliderObjects.Clear();
            foreach (Mesh mesh in colliderMeshes)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            colliderMeshes.Clear();
        }
    }
}
