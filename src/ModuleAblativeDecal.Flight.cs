/*
 * Runs the part's flight-time heat shield each physics tick. FixedUpdate measures how much of each
 * covered part's tile area faces the airflow and turns that into a blocked share of convective
 * heating, pooled with every other decal on the vessel. It removes that heat from the parts while
 * burning the ablator resource, then hands off to a glow simulation shared per vessel that tints
 * the tiles. It also posts warnings and status text and tracks a summary for each heating event.
 * Part-death and vessel-change events only flag a rebuild for the rebuild code to act on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AblatorDecals
{
    public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// The cost is covered area times costPerArea, and defaultCost and the staging situation
        /// are ignored: for example, 2 m² at 50 per m² adds 100.
        /// </summary>
        public float GetModuleCost(float defaultCost,
                                   ModifierStagingSituation sit)
        {
            return (float)coveredArea * costPerArea;
        }
        public ModifierChangeWhen GetModuleCostChangeWhen()
        {
            // Reports the cost modifier as FIXED to the game's cost system.
            return ModifierChangeWhen.FIXED;
        }
        /// <summary>
        /// When the parent this decal sits on dies, the decal part is killed with it. When one of
        /// the covered targets dies, the part is recorded, the surface cache is dropped and a
        /// rebuild is flagged for the next pass.
        /// </summary>
        void OnPartWillDie(Part dying)
        {
            if (dying == null || part == null)
                return;
            if (dying == part.parent)
            {
                // Returns at once, because the part itself is being destroyed and the target
                // checks below no longer matter.
                part.Die();
                return;
            }
            if (targets.Contains(dying))
            {
                dyingPart = dying;
                surfaceCache = null;
                rebuildNow = true;
            }
        }
        /// <summary>
        /// Acts only for this decal's own vessel, while attached and after the first unpacked
        /// flight tick, because lastTargets is not compared before then.
        /// </summary>
        void OnVesselWasModified(Vessel v)
        {
            if (v != vessel || part == null
                || part.parent == null || !flightStarted)
                return;
            // SequenceEqual is order-sensitive, so the same parts in a new order also count as a
            // change and trigger a rebuild.
            if (!TargetParts().SequenceEqual(lastTargets))
            {
                // A neighbour was added or removed: rebuild, or
                // this decal is left with a stale wrap pose.
                surfaceCache = null;
                rebuildNow = true;
            }
            else
            {
                // The covered set is unchanged, so only the list of parts sitting on the tiles
                // needs refreshing.
                onTiles = PartsOnTiles();
            }
            // Collision suppression runs now and once more when FixedUpdate counts ignoreFrames
            // down to zero.
            IgnoreTileCollisions();
            // The staple lands a frame or two after this
            // message; suppress them again once it is on.
            ignoreFrames = 2;
        }
        bool HasAblator
        {
            // With no ablator resource, or an empty one, FrontalOn reports zero, so other decals
            // no longer count this one's coverage.
            get { return ablator != null && ablator.amount > 0; }
        }
        /// <summary>
        /// Returns the projected frontal area this decal presented on part p during the last
        /// FixedUpdate. The result is 0 when p is not a target or its index lies past the frontal
        /// array.
        /// </summary>
        double FrontalOn(Part p)
        {
            if (!HasAblator)
                return 0;
            int i = Array.IndexOf(targets, p);
            return (i < 0 || i >= frontal.Length) ? 0 : frontal[i];
        }
        /// <summary>
        /// Caches the vessel's decal modules. The list is fetched again when the vessel changes,
        /// when no list exists yet, or when the vessel's part count differs from the cached count.
        /// </summary>
        List<ModuleAblativeDecal> VesselDecals()
        {
            if (vessel != cachedVessel || vesselDecals == null
                || vesselDecalsPartCount != vessel.parts.Count)
            {
                cachedVessel = vessel;
                vesselDecals = vessel.FindPartModulesImplementing
                    <ModuleAblativeDecal>();
                // A part added or lost without a VesselModified
                // fires keeps the list stale, so rebuild whenever
                // the count moves.
                vesselDecalsPartCount = vessel.parts.Count;
            }
            return vesselDecals;
        }
        /// <summary>
        /// The order of steps matters: frontal area first, then the per-segment heat split,
        /// absorption and resource burn, glow, warnings and shedding, display strings, event
        /// tracking and logging.
        /// </summary>
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight)
                return;
            // With ignoreFrames at 2, the first tick leaves 1 and the second reaches 0 and calls
            // IgnoreTileCollisions exactly once.
            if (ignoreFrames > 0 && --ignoreFrames == 0)
                IgnoreTileCollisions();
            if (ablator == null || vessel == null || part.parent == null)
                return;
            // Packed vessels are on rails with no thermal physics, so the tick is skipped.
            if (vessel.packed)
                return;
            if (!flightStarted)
            {
                flightStarted = true;
                // The first unpacked tick marks flight as started, which lets OnVesselWasModified
                // act, and schedules diagnoseAt three seconds later.
                diagnoseAt = Time.time + 3;
            }
            // The vacuum shortcut applies only once a heating event has ended, the glow has faded
            // below 0.002 and the last tick absorbed nothing. Until then the tick runs in full, so
            // the glow can cool and TrackReentry can close the event.
            if (vessel.atmDensity <= 0 && !heating && glowShownMax < 0.002f
                && absorbed <= 0)
            {
                facing = 0;
                absorbed = 0;
                return;
            }
            Vector3d srfV = vessel.srf_velocity;
            // Below 1 m/s the flow direction is zero, so every dot product and every frontal area
            // comes out as zero.
            Vector3 vWorld = srfV.magnitude < 1
                ? Vector3.zero : (Vector3)srfV.normalized;
            double total = 0;
            // For each target, the positive projections of its live hosts' bins onto the flow
            // direction in decal space are summed. For example, a 0.2 m² bin at 60° to the flow
            // adds 0.5 × 0.2 = 0.1 m².
            for (int i = 0; i < targets.Length; i++)
            {
                double raw = 0;
                foreach (TileHost h in hosts)
                {
                    if (h.TargetPart != targets[i] || !h.Alive)
                        continue;
                    Vector3 v = h.DecalDirection(vWorld);
                    if (h.BinCount > 0)
                    {
                        for (int j = 0; j < h.BinCount; j++)
                        {
                            float c = Vector3.Dot(h.BinNormals[j], v);
                            if (c > 0)
                                raw += c * h.BinAreas[j];
                        }
                    }
                    else
                    {
                        // A host without bins uses its tile area vectors directly, with no
                        // separate area factor applied.
                        foreach (Vector3 n in h.TileAreaVectors)
                        {
                            float c = Vector3.Dot(n, v);
                            if (c > 0)
                                raw += c;
                        }
                    }
                }
                frontal[i] = raw;
                total += raw;
            }
            // facing is the fraction of covered area that faces the flow: for example, 1.5 m² of 3
            // m² gives 0.5.
            facing = coveredArea > 0 ? total / coveredArea : 0;

            int n0 = targets.Length;
            int count = n0 + onTiles.Count;
            // The buffers only ever grow and are reused across ticks, so steady flight allocates
            // nothing.
            if (qBuf.Length < count)
                qBuf = new double[count];
            if (covBuf.Length < n0)
                covBuf = new double[n0];
            // q holds the targets in its first n0 entries, followed by one entry for each part
            // sitting on the tiles.
            double[] q = qBuf; // per-segment heat routed to ablator
            double[] cov = covBuf;
            double qTotal = 0, heatRaw = 0;
            // peakMax starts at 1 so that the skin ratio below stays finite when no target is
            // valid.
            double peakRatio = 0, peakSkin = 0, peakMax = 1;
            for (int i = 0; i < n0; i++)
            {
                Part t = targets[i];
                // A target that is gone or now belongs to another vessel contributes neither heat
                // nor coverage.
                if (t == null || t.vessel != vessel)
                {
                    q[i] = cov[i] = 0;
                    continue;
                }
                double own = HasAblator
                    ? ShieldMath.RawCoverage(frontal[i], 1, t.exposedArea)
                    : 0;
                // others loops over every decal on the vessel, this one included, using own for
                // itself. ShieldMath.Coverage then combines the two values into the blocked
                // fraction.
                double others = 0;
                foreach (ModuleAblativeDecal d in VesselDecals())
                {
                    others += d == this ? own
                        : ShieldMath.RawCoverage(d.FrontalOn(t), 1,
                        t.exposedArea);
                }
                double blocked = cov[i] = ShieldMath.Coverage(own, others);
                // Heat is routed to the ablator only when the skin is above ablationTempThresh,
                // and only from positive convection.
                double convection = t.skinTemperature > ablationTempThresh
                    ? Math.Max(0, t.thermalConvectionFlux) : 0;
                // For example, blocked 0.6 × efficiency 0.8 × 100 kW of convection gives 48 kW for
                // this segment.
                q[i] = blocked * efficiency * convection;
                qTotal += q[i];
                // heatRaw sums all positive convection, whatever the threshold, and serves as the
                // denominator for blockedAvg.
                heatRaw += Math.Max(0, t.thermalConvectionFlux);
                // The hottest part is chosen by the ratio of skin temperature to its limit, not by
                // absolute temperature.
                if (t.skinTemperature / t.skinMaxTemp > peakRatio)
                {
                    peakRatio = t.skinTemperature / t.skinMaxTemp;
                    peakSkin = t.skinTemperature;
                    peakMax = t.skinMaxTemp;
                }
            }
            // Anchored joint discs, at the per-segment blocked
            // value of the part they stand on.
            for (int i = 0; i < onTiles.Count; i++)
            {
                // A disc counts only if its parent is one of the targets, and then it takes that
                // target's blocked fraction.
                Part jt = onTiles[i];
                int seg = jt != null && jt.vessel == vessel
                    ? Array.IndexOf(targets, jt.parent) : -1;
                if (seg < 0)
                {
                    q[n0 + i] = 0;
                    continue;
                }
                double convection = jt.skinTemperature
                    > ablationTempThresh
                    ? Math.Max(0, jt.thermalConvectionFlux) : 0;
                q[n0 + i] = cov[seg] * efficiency * convection;
                qTotal += q[n0 + i];
                heatRaw += Math.Max(0, jt.thermalConvectionFlux);
            }
            // Absorb reports the power absorbed and, through burned, the ablator units it consumed
            // over this fixed step.
            absorbed = ShieldMath.Absorb(1.0, qTotal, ablator.amount,
                kJPerUnit, TimeWarp.fixedDeltaTime, out double burned);
            // scale shares the absorbed power out in proportion to each segment's q. For example,
            // with qTotal 200 and absorbed 150 the scale is 0.75, so a segment with q = 80 loses
            // 60.
            double scale = qTotal > 0 ? absorbed / qTotal : 0;
            if (absorbed > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (q[i] <= 0)
                        continue;
                    Part t = i < n0 ? targets[i]
                        : onTiles[i - n0];
                    // Adding negative exposed flux takes the absorbed heat out of that part.
                    t.AddExposedThermalFlux(-q[i] * scale);
                }
                ablator.amount -= burned;
                // absorbed × seconds / 1000 accumulates energy in the same units the summary
                // reports as MJ.
                energyAbsorbed += absorbed * TimeWarp.fixedDeltaTime
                    / 1000;
            }
            double blockedAvg = heatRaw > 0 ? absorbed / heatRaw : 0;
            if (absorbed > 0)
                TrackExposure(vWorld, absorbed);
            // The glow updates every tick, even when nothing is absorbed, so the tiles can cool
            // visibly.
            UpdateGlow(vWorld);
            double fill = ablator.maxAmount > 0
                ? ablator.amount / ablator.maxAmount : 0;
            double ratio = peakSkin / peakMax;
            // Each warning fires once, guarded by its flag, and only while heat is flowing.
            if (absorbed > 0 || qTotal > 0)
            {
                if (!lowWarned && fill < 0.1)
                {
                    lowWarned = true;
                    ScreenMessages.PostScreenMessage(
                        KSP.Localization.Localizer.Format(
                            L + "lowAblator_msg"), 5,
                        ScreenMessageStyle.UPPER_LEFT);
                }
                if (!depletedWarned && ablator.amount <= 0)
                {
                    depletedWarned = true;
                    ScreenMessages.PostScreenMessage(
                        KSP.Localization.Localizer.Format(
                            L + "depleted_msg"),
                        5, ScreenMessageStyle.UPPER_LEFT);
                }
                // One step down per lost tenth: hot enough to
                // melt just as much tile as it lost ablator.
                if (tileShedding && (fill < 0.3 || ratio > 0.85))
                {
                    // loss takes the worse of the fill shortfall below 30% and the skin ratio
                    // above 0.85, each normalised to 0..1, scales it by 0.25 and floors it to 0.05
                    // steps. For example, fill 0.15 gives 0.5 × 0.25 = 0.125, which floors to
                    // 0.10. The 0.0001 keeps exact steps from flooring down.
                    float loss = Mathf.Floor(Mathf.Clamp(
                        Mathf.Max((float)(0.3 - fill) / 0.3f,
                        (float)(ratio - 0.85) / 0.15f) * 0.25f,
                        0, 0.25f) / 0.05f + 0.0001f) * 0.05f;
                    // battleLoss only rises, and each new step triggers one rebuild and one
                    // message.
                    if (loss > battleLoss + 0.0001f)
                    {
                        battleLoss = loss;
                        rebuildNow = true;
                        ScreenMessages.PostScreenMessage(
                            KSP.Localization.Localizer.Format(
                                L + "shedding_msg"), 4,
                            ScreenMessageStyle.UPPER_LEFT);
                    }
                }
            }

            if (Time.realtimeSinceStartup >= nextDisplay)
            {
                // The display strings refresh at most four times per second of real time, whatever
                // the time warp.
                nextDisplay = Time.realtimeSinceStartup + 0.25f;
                heatBlocked = targets.Length > 1
                    ? KSP.Localization.Localizer.Format(
                        L + "parts_fmt", blockedAvg.ToString("P0"),
                        targets.Length)
                    : blockedAvg.ToString("P0");
                hottestSkin = string.Format("{0:F0} / {1:F0} K",
                    peakSkin, peakMax);
                tileTemp = string.Format("{0:F0} K", hottestTile);
                // Checks run in order of precedence: depleted first, then low below 10% fill, then
                // marginal when the skin ratio is over 0.7 or fill is under 30%, and nominal
                // otherwise.
                thermalStatus = KSP.Localization.Localizer.Format(
                    L + (ablator.amount <= 0
                        ? "status_depleted"
                        : fill < 0.1 ? "status_low"
                            : ratio > 0.7 || fill < 0.3
                            ? "status_marginal" : "status_nominal"));
            }
            TrackReentry(blockedAvg, peakSkin, peakMax);
            // Logs only in atmosphere. For each target, the detail shows q[i] × scale, the heat
            // actually removed from that part.
            if (logInterval > 0 && vessel.atmDensity > 0
                && Time.fixedTime >= nextLog)
            {
                nextLog = Time.fixedTime + logInterval;
                string detail = string.Join("; ", Enumerable.Range(
                    0, targets.Length).Where(i => targets[i] != null)
                    .Select(i => string.Format(
                        "{0} frontal={1:F2}/{2:F2}m2 Q={3:F0}kW ",
                        targets[i].partInfo.name, frontal[i],
                        targets[i].exposedArea,
                        targets[i].thermalConvectionFlux)
                        + string.Format("absorbed={0:F0}kW skin={1:F0}/{2:F0}K",
                        q[i] * scale,
                        targets[i].skinTemperature,
                        targets[i].skinMaxTemp)));
                Debug.Log("[AblatorDecals] " + PartName
                    + " mach=" + vessel.mach.ToString("F2")
                    + " facing=" + facing.ToString("F2")
                    + " blocked=" + blockedAvg.ToString("P1")
                    + " absorbed=" + absorbed.ToString("F0") + "kW"
                    + " ablator=" + ablator.amount.ToString("F1")
                    + "/" + ablator.maxAmount.ToString("F1")
                    + " tile=" + hottestTile.ToString("F0") + "K"
                    + " | " + detail);
            }
        }
        /// <summary>
        /// The glow pool is computed once per universal-time tick per vessel. The first decal to
        /// run sets LastTick, and every other decal reuses the stored Skin, FMax, ExtTemp and Shown
        /// values to colour its own hosts.
        /// </summary>
        void UpdateGlow(Vector3 vWorld)
        {
            VesselGlow vg = GlowFields.GetOrCreateValue(vessel);
            double at = Planetarium.GetUniversalTime();
            if (at != vg.LastTick)
            {
                // Area-weighted pool over every covered tile.
                double skin = 0, aSum = 0, aSkin = 0;
                double hSum = 0, hArea = 0, maxF = 0;
                // skinRef is the pooled surface temperature from the previous step, or 0 before
                // the pool first exists.
                double skinRef = vg.Surface != null
                    ? vg.Surface.T : 0;
                foreach (ModuleAblativeDecal d in VesselDecals())
                {
                    if (d == null || d.vessel != vessel)
                        continue;
                    foreach (TileHost h in d.hosts)
                    {
                        Part anchor = h.TargetPart;
                        if (!h.Alive || anchor == null)
                            continue;
                        PartThermalData tdp = anchor.ptd;
                        // coeff is the anchor's convective coefficient per unit area, or 0 when it
                        // has no thermal data or convection area.
                        double coeff = tdp != null
                            && tdp.convectionArea > 0
                            ? tdp.finalCoeff / tdp.convectionArea : 0;
                        double recovery = tdp != null
                            ? tdp.postShockExtTemp
                            : anchor.skinTemperature;
                        Vector3 decDir =
                            h.DecalDirection(vWorld);
                        for (int bi = 0; bi < h.BinCount; bi++)
                        {
                            double a = h.BinAreas[bi];
                            double exposure = Math.Max(0, Vector3.Dot(
                                h.BinNormals[bi], decDir));
                            // Brightness reference: the most
                            // exposed bin of any covered tile.
                            if (a > 0)
                                maxF = Math.Max(maxF, exposure);
                            // Once the pool exists, EffectiveFacing adjusts raw exposure using the
                            // recovery temperature against the pooled surface temperature.
                            double faceE = vg.Surface == null
                                ? exposure
                                : TileGlow.EffectiveFacing(
                                    exposure, recovery, skinRef);
                            double e = a * coeff * faceE;
                            aSum += a;
                            hSum += a * recovery;
                            hArea += e;
                            skin += e * recovery;
                            aSkin += a * anchor.skinTemperature;
                        }
                    }
                }
                // Without any bin area there is nothing to average, so LastTick stays unset, the
                // next decal this tick tries again, and no colours change.
                if (aSum <= 0)
                    return;
                vg.LastTick = at;
                // reading is the area-weighted mean anchor skin temperature. ext is the
                // heating-weighted mean recovery temperature, which falls back to an area-weighted
                // mean when nothing is heating.
                double reading = aSkin / aSum;
                double ext = hArea > 0 ? skin / hArea : hSum / aSum;
                vg.Skin = reading;
                vg.FMax = maxF;
                vg.ExtTemp = ext;
                if (vg.Surface == null)
                {
                    // The pool starts at the current reading, so the first frames show no jump.
                    vg.Surface = new TileGlow(reading)
                    {
                        Emissivity = glowEmissivity,
                        HeatCapacity = glowHeatCapacity,
                        Conduction = glowConduction
                    };
                    vg.Shown = reading;
                }
                double dt = TimeWarp.fixedDeltaTime;
                // The local skin is the lower of the mean skin and the mean recovery temperature,
                // but never below 250 K.
                double skinLocal = Math.Max(250,
                    Math.Min(reading, hSum / aSum));
                double target = vg.Surface.Step(dt, skinLocal,
                    ext, hArea / aSum, 1.0);
                // The shown value eases toward the target. With dt 0.02 and a 1 s fade, alpha is
                // about 0.0198 per tick, and a fade time of 0 jumps straight to the target.
                double alpha = glowFadeTime > 0
                    ? 1 - Math.Exp(-dt / glowFadeTime) : 1;
                vg.Shown += (target - vg.Shown) * alpha;
            }
            if (vg.Surface == null)
            {
                return;
            }
            // The whole field drives off the pool: this part's
            // glow and the anchored discs alike.
            hottestTile = vg.Surface.T;
            glowShownMax = 0;
            // Keep KSP's own reentry heat glow off the tiles.
            bool kspGlowCheck = Time.time >= nextKspGlowCheck;
            if (kspGlowCheck)
                nextKspGlowCheck = Time.time + 1f;
            foreach (TileHost h in hosts)
            {
                Part anchor = h.TargetPart;
                if (anchor == null || !h.Alive)
                    continue;
                if (kspGlowCheck)
                {
                    List<Renderer> rs = KspGlowRenderers(anchor);
                    if (rs != null && rs.Remove(h.Renderer))
                        h.Renderer.SetPropertyBlock(
                            null);
                }
                // The game-glow removal above still runs when tile glow is disabled or the host
                // has none.
                if (!glowEnabled
                    || !h.HasGlow)
                    continue;
                Vector3 decDir = h.DecalDirection(vWorld);
                Color jointSum = Color.black;
                double jointArea = 0;
                for (int bi = 0; bi < h.BinCount; bi++)
                {
                    // Each bin's temperature comes from the pooled values and its own exposure
                    // against FMax, and the ramp turns it into a colour.
                    Color bc = GlowColor((float)TileGlow.BinTemp(
                        vg.Skin, vg.Shown, vg.ExtTemp,
                        Math.Max(0f, Vector3.Dot(
                            h.BinNormals[bi], decDir)), vg.FMax));
                    glowShownMax = Math.Max(glowShownMax,
                        Mathf.Max(new[]{
                            bc.r, bc.g, bc.b}));
                    jointSum += bc * h.BinAreas[bi];
                    jointArea += h.BinAreas[bi];
                    Color set = h.GlowSet[bi];
                    // Colours are pushed only when a channel moves by 0.002 or more, which skips
                    // redundant renderer updates.
                    if (Mathf.Max(new[]{
                            Mathf.Abs(bc.r - set.r),
                            Mathf.Abs(bc.g - set.g),
                            Mathf.Abs(bc.b - set.b)}) < 0.002f)
                        continue;
                    h.GlowSet[bi] = bc;
                    h.SetBinGlow(bi, bc);
                }
                // The tile's own joint: three quarters of the
                // area-weighted mean of its bins.
                Color joint = jointArea > 0
                    ? jointSum * (float)(TileGlow.JointGlow / jointArea) : Color.black;
                if (Mathf.Max(new[]{
                        Mathf.Abs(joint.r - h.JointSet.r),
                        Mathf.Abs(joint.g - h.JointSet.g),
                        Mathf.Abs(joint.b - h.JointSet.b)}) >= 0.002f)
                    h.SetJointGlow(joint);
            }
        }
        /// <summary>
        /// Maps a material's glow property ID to a name: the two known emissive IDs, "none" for 0,
        /// and any other ID as "_TemperatureColor".
        /// </summary>
        static string GlowName(Material m)
        {
            int id = TileHost.GlowProperty(m);
            if (id == TileHost.EmissiveColorID)
                return "_EmissiveColor";
            if (id == TileHost.EmissionColorID)
                return "_EmissionColor";
            if (id == 0)
                return "none";
            return "_TemperatureColor";
        }
        /// <summary>
        /// Reads the game's temperature renderer list by reflection. The result is null when either
        /// field did not resolve or the part has no renderer.
        /// </summary>
        static List<Renderer> KspGlowRenderers(Part p)
        {
            object temperatureRenderer = TempRendererField?.GetValue(p);
            return temperatureRenderer == null ? null
                : RendererListField?.GetValue(temperatureRenderer) as List<Renderer>;
        }
        /// <summary>
        /// Keyframes are separated by ';' and each must hold exactly five numbers split by spaces,
        /// commas or tabs: position, r, g, b and a weight. Entries with any other count or an
        /// unparseable number are dropped, and the rest are sorted by position.
        /// </summary>
        static float[][] ParseRamp(string text)
        {
            return (text ?? "").Split(';')
                .Select(e => e.Split(new[] { ' ', ',', '\t' },
                    StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length == 5)
                .Select(f => f.Select(x =>
                    float.TryParse(x, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float v)
                        ? v : float.NaN).ToArray())
                .Where(f => !f.Any(float.IsNaN)).OrderBy(f => f[0])
                .ToArray();
        }
        // The two keyframes around t, blended with a smoothstep ease.
        Color GlowColor(float t)
        {
            if (ramp == null || ramp.Length == 0)
                return Color.black;
            // Below the second key, the clamp holds the colour at the first key. Above the last
            // key, a is the first key and b the last, so f clamps to 1 and the last key's colour
            // is used. A single key has a equal to b, which gives f = 1.
            float[] a = ramp[0];
            float[] b = ramp[ramp.Length - 1];
            for (int i = 1; i < ramp.Length; i++)
            {
                if (t <= ramp[i][0])
                {
                    a = ramp[i - 1];
                    b = ramp[i];
                    break;
                }
            }
            float f = b[0] > a[0]
                ? Mathf.Clamp01((t - a[0]) / (b[0] - a[0])) : 1;
            // For example, f = 0.25 eases to 0.15625.
            f = f * f * (3 - 2 * f);
            // The interpolated weight scales all three channels, and alpha stays at 1.
            float w = Mathf.Lerp(a[4], b[4], f);
            return new Color(Mathf.Lerp(a[1], b[1], f) * w,
                Mathf.Lerp(a[2], b[2], f) * w,
                Mathf.Lerp(a[3], b[3], f) * w, 1);
        }
        /// <summary>
        /// Pattern and finish go through a matching B9 part switch when one exists, and are
        /// otherwise written directly to the fields. A rebuild is always flagged.
        /// </summary>
        internal void ApplyGlobal(string newPattern, string newFinish,
            float newSize, float newThickness)
        {
            if (!SwitchB9("tilePattern", newPattern))
                pattern = newPattern;
            ModuleAblativeDecalFinish fin = finishModule
                ?? part.FindModuleImplementing
                    <ModuleAblativeDecalFinish>();
            if (!SwitchB9("tileFinish", newFinish) && fin != null)
                fin.finish = newFinish;
            // Size and thickness change only when no premade cover is shown and either no parent
            // cover or no premade shape exists. Size is clamped to 0.03–0.5 and thickness to
            // 0.005–0.3.
            if (!premadeShown && (CoverOfParent() == null
                || PremadeCover(part.parent, Shape) == null))
            {
                tileSize = Mathf.Clamp(newSize, 0.03f, 0.5f);
                thickness = Mathf.Clamp(newThickness, 0.005f, 0.3f);
            }
            if (decalRoot != null)
                SyncSettings();
            rebuildPending = true;
        }
        /// <summary>
        /// Finds the first ModuleB9PartSwitch whose moduleID matches and invokes its
        /// SwitchSubtype(string) by reflection. Returns false when there is no match or the method
        /// is missing.
        /// </summary>
        bool SwitchB9(string moduleId, string subtype)
        {
            foreach (PartModule m in part.Modules)
            {
                if (m.moduleName != "ModuleB9PartSwitch")
                    continue;
                object id = m.GetType().GetField("moduleID")?.GetValue(m);
                if (id as string != moduleId)
                    continue;
                MethodInfo switchSubtype = m.GetType().GetMethod(
                    "SwitchSubtype", new[] { typeof(string) });
                if (switchSubtype == null)
                    return false;
                switchSubtype.Invoke(m, new object[] { subtype });
                return true;
            }
            return false;
        }
        internal string PatternValue
        {
            get { return pattern; }
        }
        internal string FinishValue
        {
            get { return Finish; }
        }
        internal float TileSizeValue
        {
            get { return tileSize; }
        }
        internal float ThicknessValue
        {
            get { return thickness; }
        }
        internal bool TileSheddingValue
        {
            get { return tileShedding; }
            // Setting the value also marks shedding as explicitly initialised.
            set { tileShedding = value; tileSheddingInit = true; }
        }
        /// <summary>
        /// A heating event starts on the first tick that absorbs heat, snapshotting ablator and
        /// energy and resetting the peaks. It ends after 10 s of fixed-step time with no
        /// absorption, and then the summary is logged once.
        /// </summary>
        void TrackReentry(double blocked, double skin, double skinMax)
        {
            if (absorbed > 0)
            {
                if (!heating)
                {
                    heating = true;
                    ablatorAtStart = ablator.amount;
                    peakSkin = peakBlocked = 0;
                    peakGlowTemp = peakGlowShown = 0;
                    energyAtStart = energyAbsorbed;
                }
                quietTime = 0;
                peakGlowTemp = Math.Max(peakGlowTemp, hottestTile);
                peakGlowShown = Math.Max(peakGlowShown, glowShownMax);
                peakSkin = Math.Max(peakSkin, skin);
                peakBlocked = Math.Max(peakBlocked, blocked);
                return;
            }
            if (!heating)
                return;
            peakGlowTemp = Math.Max(peakGlowTemp, hottestTile);
            peakGlowShown = Math.Max(peakGlowShown, glowShownMax);
            quietTime += TimeWarp.fixedDeltaTime;
            // Glow peaks keep updating during the quiet period, because the tiles go on cooling
            // after absorption stops.
            if (quietTime < 10)
                return;
            heating = false;
            Debug.Log("[AblatorDecals] reentry summary "
                + PartName + " over " + targets.Length + " part(s): "
                + "absorbed "
                + (energyAbsorbed - energyAtStart).ToString("F1") + " MJ, "
                + "hottest covered skin " + peakSkin.ToString("F0") + "/"
                + skinMax.ToString("F0") + " K, "
                + "peak heat blocked " + peakBlocked.ToString("P0") + ", "
                + "ablator used " + (ablatorAtStart - ablator.amount)
                .ToString("F1") + " of " + ablator.maxAmount.ToString("F1")
                + " u, " + (ablator.amount / ablator.maxAmount)
                .ToString("P0") + " left, "
                + "peak glow temp=" + peakGlowTemp.ToString("F0")
                + " K, peak intensity=" + peakGlowShown.ToString("F2"));
        }
    }
}
