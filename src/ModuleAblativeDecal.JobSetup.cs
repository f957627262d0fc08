/*
 * Builds a texture catalogue from ABLATORDECAL_TEXTURE config nodes and the textures in
 * textureFolder, then picks the entry that fits the current tile shape and finish. It loads that
 * entry's main, emissive, metallic and bump maps, falling back to cached one-pixel textures when a
 * map is missing. MakeJob assigns those maps to tileTemplate and turns the module's fields into a
 * TileSettings. It then gathers the target parts, their poses and surface, and reshapes size, cut
 * and clip planes for the cover, unlimited-area and height-limited cases. Everything is packed,
 * with one settings object per overlay, into a BuildJob. FindTexture has to run before the other
 * Find helpers and MakeSettings, because they read the texture and currentTexture fields it fills.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using KSP.Localization;
using KSP.UI.Screens;
using System.Collections;
using System.Linq;

namespace AblatorDecals
{
    public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Rebuilds the list from scratch. A path that any node names as emissive, metallic or bump
        /// is never offered as a main texture. Each remaining texture yields one entry per node
        /// whose texture value equals its name, or a single default entry when no node names it.
        /// </summary>
        void LoadTextures()
        {
            textures.Clear();
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("ABLATORDECAL_TEXTURE");
            // The set ignores case, so a claimed path still excludes a texture whose name differs
            // only in letter case.
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in nodes)
                foreach (var key in new[] { "emissive", "metallic", "bump" })
                {
                    var p = node.GetValue(key);
                    if (!string.IsNullOrEmpty(p)) claimed.Add(p.Trim());
                }
            foreach (var info in GameDatabase.Instance.GetAllTexturesInFolder(textureFolder)
                .Where(i => !claimed.Contains(i.name)))
            {
                // DefaultIfEmpty yields one null when no node matches, so an unconfigured texture
                // still gets a default entry; two nodes naming the same texture give two entries.
                foreach (var node in nodes.Where(n => n.GetValue("texture") == info.name).DefaultIfEmpty())
                {
                    // The default title is the text after the last slash, so "a/b/hexDark" gives
                    // "hexDark"; a name with no slash gets -1 + 1 = 0 and is kept whole.
                    var t = new TexEntry { Url = info.name, Title = info.name.Substring(info.name.LastIndexOf('/') + 1) };
                    if (node != null)
                    {
                        var title = node.GetValue("title");
                        if (!string.IsNullOrEmpty(title)) t.Title = Localizer.Format(title);
                        var shape = node.GetValue("shape");
                        if (!string.IsNullOrEmpty(shape)) t.Shape = shape.Trim();
                        var finish = node.GetValue("finish");
                        if (!string.IsNullOrEmpty(finish)) t.Finish = finish.Trim();
                        var cells = node.GetValue("cells");
                        if (!string.IsNullOrEmpty(cells))
                        {
                            // Comma, lowercase x and space all separate, so "4x2", "4,2" and "4 2"
                            // each give Cols 4 and Rows 2; fewer than two numbers or a non-integer
                            // leaves both unchanged.
                            var dims = cells.Split(new[] { ',', 'x', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (dims.Length >= 2 && int.TryParse(dims[0], out int c) && int.TryParse(dims[1], out int r))
                            {
                                t.Cols = c;
                                t.Rows = r;
                            }
                        }
                        // TryParse writes false when the value is missing or unparsable, so these
                        // flags end up true only for an explicit true.
                        bool.TryParse(node.GetValue("randomRotation"), out t.RandomRotation);
                        bool.TryParse(node.GetValue("plainOptions"), out t.PlainOptions);
                        // Only a case-insensitive "false" disables the entry; any other value, or
                        // none, leaves Enabled as it was.
                        if (Same(node.GetValue("enabled"), "false")) t.Enabled = false;
                        var emissive = node.GetValue("emissive");
                        if (!string.IsNullOrEmpty(emissive)) t.Emissive = emissive.Trim();
                        var metal = node.GetValue("metallic");
                        if (!string.IsNullOrEmpty(metal)) t.Metallic = metal.Trim();
                        var bump = node.GetValue("bump");
                        if (!string.IsNullOrEmpty(bump)) t.Bump = bump.Trim();
                    }
                    textures.Add(t);
                }
            }
        }

        /// <summary>
        /// Parses pattern ignoring case and falls back to Hex for an empty or unknown name.
        /// </summary>
        TileShape Shape => Enum.TryParse(pattern, true, out TileShape s) ? s : TileShape.Hex;

        string Finish => finishModule != null ? finishModule.finish : "Black";

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A texture fits when its shape is "Any" or names the current shape; Brick is compared
        /// against "Square".
        /// </summary>
        bool Fits(TexEntry t) => Same(t.Shape, "Any") || Same(t.Shape, Shape == TileShape.Brick ? "Square" : Shape.ToString());

        // Brick uses square textures. The option is only offered while it is already selected.
        void SetupPatternOptions()
        {
            var ui = (UI_ChooseOption)Fields["pattern"].uiControlEditor;
            bool bricksAvailable = Same(pattern, "Brick");
            ui.options = bricksAvailable ? new[] { "Hex", "Square", "Brick" } : new[] { "Hex", "Square" };
            // Labels are localization keys built from the lowercase option, e.g. "Square" becomes
            // "#LOC_AblatorDecals_pattern_square".
            ui.display = ui.options.Select(o => Localizer.Format("#LOC_AblatorDecals_pattern_" + o.ToLowerInvariant())).ToArray();
            // Takes the listed spelling of the matching option, so a stored "hex" is rewritten to
            // "Hex"; any value not in the list resets pattern to Hex.
            var keep = ui.options.FirstOrDefault(o => Same(o, pattern));
            pattern = keep ?? "Hex";
        }

        // A texture matching shape and finish comes first, one made for the shape winning over
        // one for any shape; then any texture fitting the shape, then the first texture.
        TexEntry ResolveTexture() =>
            textures.Where(t => Fits(t) && Same(t.Finish, Finish))
                .OrderBy(t => Same(t.Shape, "Any") ? 1 : 0).FirstOrDefault()
            ?? textures.FirstOrDefault(Fits)
            ?? textures.FirstOrDefault();

        bool UpdateTextureUi()
        {
            return false;
        }

        /// <summary>
        /// Atlas mode needs an entry with Atlas set; a PlainOptions entry uses it only while
        /// textureAcross is off and textureScale is about 2.
        /// </summary>
        bool UseTileAtlas => texture != null && texture.Atlas &&
            (!texture.PlainOptions || (!textureAcross && Mathf.Approximately(textureScale, 2f)));

        /// <summary>
        /// Stores the resolved entry in the shared texture field and loads its main image, or
        /// returns null when no entry exists.
        /// </summary>
        Texture2D FindTexture()
        {
            texture = ResolveTexture();
            string routeKey = pattern + "/" + Finish;
            // A fallback whose finish differs from the wanted one still gets loaded; only a
            // warning is raised.
            if (texture == null || !Same(texture.Finish, Finish))
            {
                // warnedTexture holds the last pattern/finish key warned about, so a warning is
                // logged once per key change; switching Hex/Black to Square/Black and back logs on
                // each switch.
                if (warnedTexture != routeKey)
                {
                    warnedTexture = routeKey;
                    Debug.LogWarning("[AblatorDecals] no texture for pattern " + pattern + " and finish " + Finish +
                        " in Textures.cfg, using '" + (texture?.Url ?? "none") + "'");
                }
            }
            if (texture == null) return null;
            return GameDatabase.Instance.GetTexture(texture.Url, false);
        }

        /// <summary>
        /// Loads the entry's emissive map or, without one, a 1x1 texture tinted with glowFlatColor;
        /// that pixel is written only when the texture is first created.
        /// </summary>
        Texture FindGlow()
        {
            var glow = texture != null && texture.Emissive != null
                ? GameDatabase.Instance.GetTexture(texture.Emissive, false) : null;
            if (glow != null)
            {
                // Same wrap rule as the main texture: Clamp while atlas cells of a non-plain entry
                // are in use, Repeat otherwise.
                glow.wrapMode = UseTileAtlas && !texture.PlainOptions ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                return glow;
            }
            if (flatGlow == null)
            {
                flatGlow = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "AblativeDecalGlowFlat" };
                flatGlow.SetPixel(0, 0, new Color(glowFlatColor.x, glowFlatColor.y, glowFlatColor.z));
                flatGlow.Apply();
            }
            return flatGlow;
        }

        /// <summary>
        /// Loads the entry's metallic map or a cached 1x1 default made on first need.
        /// </summary>
        Texture FindMetal()
        {
            var metal = texture != null && texture.Metallic != null
                ? GameDatabase.Instance.GetTexture(texture.Metallic, false) : null;
            if (metal != null)
            {
                metal.wrapMode = UseTileAtlas && !texture.PlainOptions ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                return metal;
            }
            if (defaultMetal == null)
            {
                defaultMetal = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "AblativeDecalMetalDefault" };
                defaultMetal.SetPixel(0, 0, new Color(0.03f, 0.03f, 0.03f, 0.25f));
                defaultMetal.Apply();
            }
            return defaultMetal;
        }

        Texture FindBump()
        {
            var bump = texture != null && texture.Bump != null
                ? GameDatabase.Instance.GetTexture(texture.Bump, true) ?? GameDatabase.Instance.GetTexture(texture.Bump, false) : null;
            if (bump != null)
            {
                bump.wrapMode = UseTileAtlas && !texture.PlainOptions ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                return bump;
            }
            if (defaultBump == null)
            {
                defaultBump = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "AblativeDecalBumpDefault" };
                defaultBump.SetPixel(0, 0, new Color(0.5f, 0.5f, 1f, 0.5f));
                defaultBump.Apply();
            }
            return defaultBump;
        }

        /// <summary>
        /// TileLoss clamps tileLoss to 0–20, turns it into a fraction, adds battleLoss and caps the
        /// sum at 0.35; e.g. tileLoss 30 with battleLoss 0.2 gives 0.2 + 0.2 = 0.4, capped to 0.35.
        /// TextureAspect reads currentTexture, so that must be set first.
        /// </summary>
        TileSettings MakeSettings()
        {
            var s = new TileSettings
            {
                Shape = Shape,
                TileSize = tileSize,
                AngleDeg = patternAngle,
                Gap = tileGap,
                Thickness = thickness,
                Width = width,
                Height = height,
                MaxWrapDeg = maxWrap,
                StraightBorder = straightBorder,
                Unrolled = unrolled,
                TileLoss = Mathf.Clamp(Mathf.Clamp(tileLoss, 0f, 20f) / 100f + battleLoss, 0f, 0.35f),
                SurfaceOffset = surfaceOffset,
                CornerBendDeg = cornerBendAngle,
                FaceBendDeg = faceBendAngle,
                CurvatureFactor = curvatureFactor,
                TextureScale = textureScale,
                TextureAspect = currentTexture != null ? (float)currentTexture.height / currentTexture.width : 1f,
                MaxTiles = maxTiles,
                ColliderPatchSize = colliderPatchSize,
                Seed = seed,
                BinAngleDeg = glowBinAngle,
                MaxBins = glowMaxBins,
            };
            // Atlas mode copies the grid and rotation flag from the entry; otherwise textureAcross
            // chooses Across over Window.
            if (UseTileAtlas)
            {
                s.UvMode = UvMode.Atlas;
                s.AtlasCols = texture.Cols;
                s.AtlasRows = texture.Rows;
                s.AtlasRandomRotation = texture.RandomRotation;
            }
            else s.UvMode = textureAcross ? UvMode.Across : UvMode.Window;
            return s;
        }

        /// <summary>
        /// Without an area limit the reach is a fixed 10000. Otherwise, e.g. width 4, height 3 and
        /// tileSize 0.5 give 0.5·5 + 0.5·4 + 1 + 1 = 6.5.
        /// </summary>
        float Reach => !areaLimited ? 10000f : ReachFor(width, height);
        float ReachFor(float w, float h) => 0.5f * Mathf.Sqrt(w * w + h * h) + 0.5f * Mathf.Max(w, h) + 2f * tileSize + 1f;
        /// <summary>
        /// With tileSize 1 the cell is 0.5 and the smoothing radius is clamped from 0.4 down to
        /// 0.3.
        /// </summary>
        float CellSize => Mathf.Max(tileSize * 0.5f, 0.05f);
        float SmoothRadius => Mathf.Clamp(tileSize * 0.4f, 0.02f, 0.3f);

        // Gathers textures, settings and the target surface into a build job.
        BuildJob MakeJob()
        {
            // FindTexture sets texture, which UseTileAtlas and the later Find helpers read, so it
            // runs first.
            currentTexture = FindTexture();
            if (currentTexture != null) currentTexture.wrapMode = UseTileAtlas && !texture.PlainOptions ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            tileTemplate.mainTexture = currentTexture;
            currentGlow = FindGlow();
            // A property id of 0 skips the assignment.
            int glowProp = TileHost.EmissiveTexProperty(tileTemplate);
            if (glowProp != 0) tileTemplate.SetTexture(glowProp, currentGlow);
            currentMetal = FindMetal();
            int metalProp = TileHost.MetalTexProperty(tileTemplate);
            if (metalProp != 0) tileTemplate.SetTexture(metalProp, currentMetal);
            currentBump = FindBump();
            if (tileTemplate.HasProperty(TileHost.BumpMapID)) tileTemplate.SetTexture(TileHost.BumpMapID, currentBump);
            Vector3 n = shieldNormal.normalized;
            // sight is helper made perpendicular to n; forward serves as helper unless n lies
            // within |dot| 0.9 of the forward axis, where right is used.
            Vector3 helper = Mathf.Abs(Vector3.Dot(n, Vector3.forward)) < 0.9f ? Vector3.forward : Vector3.right;
            Vector3 sight = Quaternion.LookRotation(n, helper) * Vector3.up;
            Vector3 side = Vector3.Cross(n, sight);
            // A detached or parentless decal gets no targets, no gear and no surface, so the later
            // steps fall back to empty arrays and defaults.
            bool attachedPart = part.parent != null && !detached;
            Part[] targets = attachedPart ? TargetParts() : new Part[0];
            var poses = Poses(targets);
            lastTargets = targets;
            lastPoses = poses;
            Part[] gear = attachedPart ? GearInFootprint(targets, side, sight) : new Part[0];
            SurfaceInput surface = attachedPart ? Collect(targets, poses, gear, side, sight) : null;
            var bodies = surface != null ? surface.Bodies : new Body[0];
            var s = MakeSettings();
            // Per-body arrays are filled only when some body needs them, so otherwise TileSettings
            // keeps its defaults.
            if (bodies.Any(b => b.Flap)) s.SeparateOwner = bodies.Select(b => b.Flap).ToArray();
            if (bodies.Any(b => b.Group != -1))
            {
                s.Obstacle = bodies.Select(b => b.Group != -1).ToArray();
                s.PassUnder = bodies.Select(b => b.Gear).ToArray();
            }
            s.Occupied = attachedPart ? Occupied(targets) : null;
            if (attachedPart) InitParentDefaults();
            s.KeepOut = attachedPart ? KeepOut(targets) : null;
            bool blocked = attachedPart && Blocker(targets) != null;
            Cover cover = CoverOfParent();
            s.FillHull = cover != null || (targets.Length != 0 && TileBuilder.Mk2Hull(targets[0].partInfo.name));
            s.Skin = surface != null && surface.FrameSkin && cover == null;
            // Tank axis and center are the first target's local up axis and origin expressed in
            // this part's space.
            if (attachedPart && targets.Length != 0)
            {
                s.LimitedTank = cover == null && areaLimited;
                s.TankAxis = poses[0].MultiplyVector(Vector3.up).normalized;
                s.TankCenter = poses[0].MultiplyPoint3x4(Vector3.zero);
            }
            // The smooth hull is checked once; parents with flaps, centrifuges or deployable
            // habitats never get one.
            if (attachedPart && cover == null && surface != null && !smoothHullInit)
            {
                // The flag is set before the check, so the result, even false, is kept and never
                // rebuilt.
                smoothHullInit = true;
                bool barrel = !bodies.Any(b => b.Part == part.parent && b.Flap) &&
                    !part.parent.Modules.Cast<PartModule>().Any(m =>
                        m.moduleName.Contains("Centrifuge") || m.moduleName.Contains("DeployableHabitat"));
                smoothHull = barrel && SurfaceIndex.BuildSmoothHull(
                    surface.Pos, surface.Tri, surface.Owner, 0, s.TankAxis, s.TankCenter, false) != null;
            }
            // Unlimited area: size to the surface's extent and cut at the targets' stack nodes.
            if (cover == null && !areaLimited && surface != null)
            {
                // radius is the farthest surface vertex from this part's origin; e.g. radius 1.25
                // with tileSize 0.5 gives π·1.25 + 1 ≈ 4.93.
                float radius = 0f;
                foreach (var q in surface.Pos) radius = Mathf.Max(radius, q.magnitude);
                s.Width = s.Height = Mathf.PI * radius + 2f * tileSize;
                s.SeparateOwner = bodies.Select(b => true).ToArray();
                var lines = new List<Vector4>();
                for (int k = 0; k < targets.Length; k++)
                    foreach (var node in targets[k].attachNodes)
                    {
                        // Only stack nodes cut; nodes joining two targets, zero-length
                        // orientations and free nodes refused by FreeNodeCuts are skipped.
                        if (node.nodeType != AttachNode.NodeType.Stack)
                            continue;
                        if (node.attachedPart != null && targets.Contains(node.attachedPart))
                            continue;
                        Vector3 o = node.orientation.normalized;
                        if (o.sqrMagnitude < 0.5f || (node.attachedPart == null && !TileBuilder.FreeNodeCuts(node.id, o)))
                            continue;
                        Vector3 p = node.position;
                        // When the node faces back toward the origin, the normal flips and the cut
                        // moves to the farthest stack node facing that way; e.g. o (0,-1,0) at y 1
                        // flips to up, and a node facing up at y 1.5 moves p there.
                        if (Vector3.Dot(o, p) < 0)
                        {
                            o = -o;
                            float far = Vector3.Dot(o, p);
                            foreach (var q in targets[k].attachNodes)
                                if (q.nodeType == AttachNode.NodeType.Stack && Vector3.Dot(q.orientation.normalized, o) > 0.9f)
                                {
                                    float sq = Vector3.Dot(o, q.position);
                                    if (sq > far) { far = sq; p = q.position; }
                                }
                        }
                        // The plane is (o, −o·p) with p pushed 0.0005 along o, then mapped by the
                        // target's pose; o up and p at y 1 give d = −1.0005.
                        lines.Add(ToDecal(new Vector4(o.x, o.y, o.z, -Vector3.Dot(o, p + 0.0005f * o)), poses[k]));
                    }
                if (lines.Count > 0) s.CutPlanes = lines.ToArray();
            }
            if (cover != null)
            {
                // Cover planes and regions are given in the first target's space and mapped
                // through poses[0].
                s.ClipPlanes = cover.Clip.Select(c => ToDecal(c, poses[0])).ToArray();
                s.CutPlanes = cover.Cut.Select(c => ToDecal(c, poses[0])).ToArray();
                if (cover.Regions.Length != 0) s.Regions = cover.Regions.Select(rg => ToDecal(rg, poses[0])).ToArray();
                s.CeramicSideDeg = cover.CeramicSideDeg;
                s.CeramicAxis = cover.CeramicAxis;
                // Size to the farthest point of the surface outside any obstacle group.
                Vector3 bc = poses[0].MultiplyPoint3x4(Vector3.zero);
                float farthest = 0f;
                if (surface != null)
                    for (int k = 0; k < surface.Tri.Length; k++)
                        if (surface.Bodies[surface.Owner[k / 3]].Group == -1)
                            farthest = Mathf.Max(farthest, (surface.Pos[surface.Tri[k]] - bc).magnitude);
                s.Width = s.Height = 2f * farthest;
                s.MaxWrapDeg = 180f;
            }
            Vector4? heightCut = HeightCut(surface, n);
            // The height cut is appended to any cut planes set earlier.
            if (heightCut.HasValue)
                s.CutPlanes = (s.CutPlanes ?? new Vector4[0]).Append(heightCut.Value).ToArray();
            // Each overlay gets settings derived from s; door skins, other skins and remaining
            // overlays are handled in that order.
            var oSettings = (surface != null ? surface.Overlays : new OverlayInput[0]).Select(oi =>
            {
                TileSettings o = TileBuilder.OverlaySettings(s);
                // Door skins wrap over non-obstacle entries, keep the parent's wrap limit and,
                // without a cover, receive the cut planes mapped into door space.
                if (oi.Skin && oi.DoorSkin)
                {
                    Matrix4x4 toDoor = oi.ToDecal.inverse;
                    o.Skin = true;
                    o.WrapOwner = oi.Obstacle.Select(x => !x).ToArray();
                    o.WrapN = toDoor.MultiplyVector(n).normalized;
                    o.MaxWrapDeg = s.MaxWrapDeg;
                    if (cover == null && s.CutPlanes != null)
                        o.CutPlanes = s.CutPlanes.Select(c => ToDecal(c, toDoor)).ToArray();
                    return o;
                }
                if (oi.Skin)
                {
                    Matrix4x4 toDoor = oi.ToDecal.inverse;
                    o.WrapN = toDoor.MultiplyVector(n).normalized;
                    o.Skin = true;
                    o.GearSkin = oi.Body.Any(b => bodies[b].Gear);
                    // Skins touching landing gear wrap only over non-obstacle entries, limited to
                    // 95 degrees.
                    if (o.GearSkin)
                    {
                        o.WrapOwner = oi.Obstacle.Select(x => !x).ToArray();
                        o.MaxWrapDeg = 95f;
                    }
                    return o;
                }
                Matrix4x4 toObj = oi.ToDecal.inverse;
                // A remaining overlay is a skin only when nothing in it faces inward. Inward
                // overlays keep the full wrap limit and every cut plane; the others get 150
                // degrees and only the height cut.
                o.Skin = !oi.Inward.Any(x => x);
                o.WrapOwner = oi.Obstacle.Select(x => !x).ToArray();
                o.WrapN = toObj.MultiplyVector(n).normalized;
                bool wrapInner = oi.Inward.Any(x => x);
                o.FillHull = oi.Body.Any(b => bodies[b].Inward && bodies[b].Part != targets[0] && ShieldedPort(bodies[b].Part));
                o.MaxWrapDeg = wrapInner ? s.MaxWrapDeg : 150f;
                if (cover == null && s.CutPlanes != null)
                    o.CutPlanes = (wrapInner ? s.CutPlanes : (heightCut.HasValue ? new[] { heightCut.Value } : new Vector4[0]))
                        .Select(c => ToDecal(c, toObj)).ToArray();
                return o;
            }).ToArray();
            s.SmoothAxisLock = smoothHull && cover == null;
            // A premade cover is used only with a cover, a surface and no positive battleLoss; it
            // is placed with the first target's pose.
            TileResult premade = cover != null && surface != null && battleLoss <= 0 ? PremadeCover(part.parent, Shape) : null;
            return new BuildJob
            {
                Settings = s,
                OverlaySettings = oSettings,
                Premade = premade,
                PremadePose = premade != null ? poses[0] : Matrix4x4.identity,
                N = n,
                U = side,
                V = sight,
                Attached = attachedPart,
                Flight = HighLogic.LoadedSceneIsFlight,
                Bodies = bodies,
                Surface = surface,
                Blocked = blocked,
                SmoothHull = smoothHull && cover == null,
                Reach = ReachFor(s.Width, s.Height),
                Cell = CellSize,
                Smooth = SmoothRadius,
                Width = s.Width, Height = s.Height
            };
        }

        // A cut plane along the normal that keeps coverHeight percent of the parent's own surface.
        Vector4? HeightCut(SurfaceInput surface, Vector3 n)
        {
            // No cut when coverHeight is at least 99.95, or when there is no surface or parent.
            if (coverHeight >= 99.95f || surface == null || part.parent == null) return null;
            float lo = float.MaxValue, hi = float.MinValue;
            // Only triangles owned by a parent body on the parent's own transform count; owner
            // indices out of range are skipped.
            for (int k = 0; k < surface.Owner.Length; k++)
            {
                int o = surface.Owner[k];
                if (o < 0 || o >= surface.Bodies.Length || surface.Bodies[o].Part != part.parent ||
                    surface.Bodies[o].T != part.parent.partTransform) continue;
                for (int c = 0; c < 3; c++)
                {
                    float h = Vector3.Dot(n, surface.Pos[surface.Tri[3 * k + c]]);
                    lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
                }
            }
            // lo ≥ hi when no triangle qualified, since lo stays at MaxValue, or when the surface
            // is flat along n.
            if (lo >= hi) return null;
            // With lo −2, hi 2 and coverHeight 75, d = 2 − 0.75·4 = −1; coverHeight 0 gives min(2,
            // −0.01) = −0.01, so d never exceeds −0.01.
            float d = Mathf.Min(hi - Mathf.Clamp01(coverHeight / 100f) * (hi - lo), -0.01f);
            return new Vector4(-n.x, -n.y, -n.z, d);
        }

        Matrix4x4[] Poses(Part[] parts)
        {
            // Each pose maps a part's local space into this part's local space: this part's
            // world-to-local times the part's local-to-world.
            Matrix4x4 toPart = part.partTransform.worldToLocalMatrix;
            return parts.Select(p => toPart * p.partTransform.localToWorldMatrix).ToArray();
        }

        // The parent's cover planes, when the decal is attached and follows the parent's shape.
        Cover CoverOfParent()
        {
            // No cover when the part has no parent, is detached or has cockpitShape off.
            if (part.parent == null || detached || !cockpitShape) return null;
            return CoverPlanes(part.parent);
        }
    }
}
