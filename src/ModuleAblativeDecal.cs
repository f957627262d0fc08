/*
 * Manages a part module that covers its part with ablator tiles and keeps that cover in step with
 * editor settings and flight heating. OnStart reads the ablator resource and derives kJPerUnit,
 * loads textures and the glow ramp, sets up visuals, and in the editor hooks the tweakables and
 * game events. OnStartFinished then starts the first build. Update polls each frame: it collects a
 * finished build, reacts to pattern or finish changes, acts on the rebuildPending and rebuildNow
 * flags that the editor buttons and tweak handlers set, and in flight updates the repair action
 * and the char look. decalRoot stays null when OnStart returns early, and that null value disables
 * OnStartFinished and Update. OnDestroy cancels any running job and undoes the event hooks and the
 * objects it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Experience.Effects;
using UnityEngine;

namespace AblatorDecals
{
    /// <summary>
    /// Drapes ablator tiles over an existing part. The tiles sit just above the host surface and
    /// follow its curvature, so the part reads as ablator-covered hull.
    /// </summary>
    public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Group keys for the right-click menu. Fields in the same group share one fold-out, and
        /// GrpFine opens expanded.
        /// </summary>
        private const string Grp = "ablatorTiles";
        private const string GrpName = "#LOC_AblatorDecals_group_tiles";
        private const string GrpArea = "ablatorArea";
        private const string GrpAreaName = "#LOC_AblatorDecals_group_area";
        private const string GrpFine = "ablatorFine";
        private const string GrpFineName = "#LOC_AblatorDecals_group_fine";
        /// <summary>
        /// Prefix shared by this module's localization tags.
        /// </summary>
        private const string L = "#LOC_AblatorDecals_";

        /// <summary>
        /// Persistent and shown in both scenes with two decimals, so the covered area survives save
        /// and load.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiActive = true, guiName = "#LOC_AblatorDecals_coveredArea", guiFormat = "F2", guiUnits = " m²")]
        public double coveredArea;

        /// <summary>
        /// The P0 format shows this value as a whole percentage, so 0.42 reads as 42 %.
        /// </summary>
        [KSPField(guiActive = true, guiName = "#LOC_AblatorDecals_facing", guiFormat = "P0")]
        public double facing;

        [KSPField(guiActive = true, guiName = "#LOC_AblatorDecals_absorbing", guiUnits = " kW", guiFormat = "F0")]
        public double absorbed;

        [KSPField(guiActive = true, guiName = "#LOC_AblatorDecals_energyAbsorbed", guiUnits = " MJ", guiFormat = "F1")]
        public double energyAbsorbed;

        /// <summary>
        /// Shown only in the editor, in the expanded fine-tuning group.
        /// </summary>
        [KSPField(guiActiveEditor = true, guiName = "#LOC_AblatorDecals_tileCount", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        public int tileCount;

        [KSPField(guiActiveEditor = false, guiActive = true, guiName = "#LOC_AblatorDecals_partsCovered")]
        public int partsCovered;

        [KSPField(guiActiveEditor = false, guiName = "#LOC_AblatorDecals_ablatorUnits", guiFormat = "F1", guiUnits = " u")]
        public double ablatorUnits;

        /// <summary>
        /// The editor slider limits the angle to -90° to 90°. affectSymCounterparts is None, so a
        /// change is not copied to symmetry partners by the UI itself.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_patternAngle", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        [UI_FloatEdit(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, minValue = -90f, maxValue = 90f, incrementLarge = 15f, incrementSmall = 5f, incrementSlide = 5f, sigFigs = 0, unit = "°")]
        public float patternAngle;

        /// <summary>
        /// The gap can be set from 0 to 0.02 m in 0.0005 m slide steps.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_tileGap", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        [UI_FloatEdit(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, minValue = 0f, maxValue = 0.02f, incrementLarge = 0.005f, incrementSmall = 0.001f, incrementSlide = 0.0005f, sigFigs = 4, unit = " m")]
        public float tileGap;

        [KSPField(isPersistant = true)]
        public bool areaLimited;

        [KSPField(isPersistant = true)]
        public bool spanParts;

        [KSPField(isPersistant = true)]
        public bool straightBorder;

        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_smoothHull", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        [UI_Toggle(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, enabledText = "#LOC_AblatorDecals_smoothHull_on", disabledText = "#LOC_AblatorDecals_smoothHull_off")]
        public bool smoothHull;

        [KSPField(isPersistant = true)]
        public bool smoothHullInit;

        [KSPField(isPersistant = true)]
        public bool textureAcross;

        /// <summary>
        /// The tile loss percentage runs from 0 to 20.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_tileLoss", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        [UI_FloatEdit(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, minValue = 0f, maxValue = 20f, incrementLarge = 5f, incrementSmall = 1f, incrementSlide = 1f, sigFigs = 0, unit = " %")]
        public float tileLoss;

        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_weathering", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        [UI_FloatRange(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, minValue = 0f, maxValue = 100f, stepIncrement = 5f)]
        public float weathering;

        /// <summary>
        /// Shown in both scenes. The tweak handler hooked in OnStart copies changes to counterparts
        /// by hand, because the UI does not.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiActive = true, guiName = "#LOC_AblatorDecals_tileShedding", groupName = Grp, groupDisplayName = GrpName)]
        [UI_Toggle(affectSymCounterparts = UI_Scene.None, enabledText = "#LOC_AblatorDecals_tileShedding_on", disabledText = "#LOC_AblatorDecals_tileShedding_off")]
        public bool tileShedding;

        /// <summary>
        /// Set once by OnStart so the opt-in default for tileShedding is applied only the first
        /// time.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool tileSheddingInit;

        [KSPField(isPersistant = true)]
        public bool keepHatchesInit;

        [KSPField(isPersistant = true)]
        public bool keepWindowsInit;

        [KSPField(isPersistant = true)]
        public float battleLoss;

        /// <summary>
        /// One static flag shared by every instance of this module.
        /// </summary>
        internal static bool HighlightAll;

        /// <summary>
        /// Read from config and not persisted.
        /// </summary>
        [KSPField]
        public float logInterval;

        private PartResource ablator;
        /// <summary>
        /// Set in OnStart from the resource definition. It stays 0 when the resource or its
        /// definition is missing.
        /// </summary>
        private double kJPerUnit;
        private float nextLog;
        private TexEntry texture;
        private Texture2D currentTexture;
        private Texture currentGlow;
        private Texture currentMetal;
        private Texture currentBump;
        private Texture2D flatGlow;
        private Texture2D defaultMetal;
        private Texture2D defaultBump;
        private Material tileTemplate;
        private Material jointTemplate;
        private Material backTemplate;
        private GameObject decalRoot;
        private double hottestTile;
        private SurfaceInput surfaceCache;
        private int lastMeshSig;
        private float nextMeshCheck;
        /// <summary>
        /// Handoff slot for a completed build. Update takes it under the gate lock and clears it.
        /// </summary>
        private BuildJob finished;
        private BuildJob activeJob;
        private bool running;
        private bool dirty;
        private bool destroyed;
        private bool detached;
        private bool rebuildPending;
        /// <summary>
        /// rebuildNow makes Update rebuild at once. rebuildPending waits until nextRebuild.
        /// </summary>
        private bool rebuildNow;
        private float nextRebuild;
        private float nextGuard;
        private float nextEditorLog;
        private float nextDisplay;
        private float nextKeepOutLog;
        private float nextKspGlowCheck;
        private bool guardWarned;
        private float diagnoseAt;
        private bool flightStarted;
        private Part dyingPart;
        private List<ModuleAblativeDecal> vesselDecals;
        private Vessel cachedVessel;
        private ModuleAblativeDecalFinish finishModule;
        private string seenPattern;
        private string seenFinish;
        private string warnedTexture;
        private TileResult lastResult;
        private BuildJob lastJob;
        private int ignoreFrames;
        private bool othersHeld;
        private float[][] ramp;
        private bool blocked;
        private bool premadeShown;
        private GameObject anchor;
        private MeshRenderer anchorRenderer;
        private bool heating;
        private double quietTime;
        private double peakSkin;
        private double peakBlocked;
        private double ablatorAtStart;
        private double energyAtStart;
        private double peakGlowTemp;
        private double peakGlowShown;
        private double glowShownMax;
        private float maxExposure;
        private bool lowWarned;
        private bool depletedWarned;
        private float nextEvaCheck;

        /// <summary>
        /// These statics are shared by every instance of the module in the process.
        /// </summary>
        private static Shader streakShader;
        private static Shader resolvedTileShader;
        private static bool loggedTileShader;
        private static Dictionary<string, Cover> covers;
        private static Dictionary<string, List<(Vector3, Vector3)>> windows;
        private static bool heldNonDecalCached;

        // -- editor buttons --
        [KSPEvent(guiActiveEditor = true, guiName = "#LOC_AblatorDecals_shuffle", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        public void Shuffle()
        {
            // Goes through each symmetry counterpart's module and then this one. A null
            // counterpart gives a null module, which the loop skips.
            foreach (ModuleAblativeDecal m in part.symmetryCounterparts
                                .Select(p => p != null ? p.FindModuleImplementing<ModuleAblativeDecal>() : null)
                                .Append(this))
            {
                if (m == null) { continue; }
                // A new random seed in the range 0 to 999999. Update rebuilds once rebuildPending
                // is honoured.
                m.seed = UnityEngine.Random.Range(0, 1000000);
                m.rebuildPending = true;
            }
        }

        [KSPEvent(guiActiveEditor = true, guiName = "#LOC_AblatorDecals_copyAll", groupName = Grp, groupDisplayName = GrpName)]
        public void CopySettingsToAll()
        {
            // Only works while the editor and its ship exist.
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) { return; }
            int n = 0;
            foreach (Part p in EditorLogic.fetch.ship.parts)
            {
                ModuleAblativeDecal m = p != null ? p.FindModuleImplementing<ModuleAblativeDecal>() : null;
                // Skips parts without the module, and skips this part so it does not overwrite
                // itself.
                if (m == null || m == this) { continue; }
                // Pattern, finish, tile size and thickness go through ApplyGlobal. The other
                // settings are plain field copies.
                m.ApplyGlobal(pattern, Finish, tileSize, thickness);
                m.maxWrap      = maxWrap;
                m.coverHeight  = coverHeight;
                m.tileGap      = tileGap;
                m.weathering   = weathering;
                m.tileShedding = tileShedding;
                n++;
            }
            // An undo snapshot is recorded only when at least one part changed.
            if (n > 0) { EditorLogic.fetch.SetBackup(); }
            // The message reports the count even when it is zero.
            ScreenMessages.PostScreenMessage(KSP.Localization.Localizer.Format("#LOC_AblatorDecals_copyAll_msg", n),
                4f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// EVA repair, for engineers: restores the ablator and lost tiles and rebuilds the cover.
        /// </summary>
        [KSPEvent(guiActive = false, guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 4f, guiName = "#LOC_AblatorDecals_eva_repair")]
        public void RepairTiles()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // Only an EVA vessel with crew qualifies. Its first crew member is the one checked.
            ProtoCrewMember kerb = v != null && v.isEVA && v.GetCrewCount() > 0 ? v.GetVesselCrew()[0] : null;
            // Either the repair skill effect or an Engineer trait, compared without regard to
            // case, is enough.
            if (kerb == null || (!kerb.HasEffect<RepairSkill>() &&
                !string.Equals(kerb.trait, "Engineer", StringComparison.OrdinalIgnoreCase)))
            {
                ScreenMessages.PostScreenMessage(KSP.Localization.Localizer.Format("#LOC_AblatorDecals_eva_needEngineer"),
                    4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            // Only career play asks for a repair kit.
            if (HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER)
            {
                // The kit is looked up in the root part's inventory, and one kit is removed when
                // found.
                ModuleInventoryPart inv = v.rootPart != null ? v.rootPart.FindModuleImplementing<ModuleInventoryPart>() : null;
                if (inv == null || !inv.ContainsPart("evaRepairKit"))
                {
                    ScreenMessages.PostScreenMessage(KSP.Localization.Localizer.Format("#LOC_AblatorDecals_eva_needKit"),
                        4f, ScreenMessageStyle.UPPER_LEFT);
                    return;
                }
                inv.RemoveNPartsFromInventory("evaRepairKit", 1, true);
            }
            // Clears tile loss, refills the ablator, and resets exposure, char flow and the low
            // and depleted warnings. BuildNow then rebuilds the cover from this clean state.
            battleLoss = 0f;
            if (ablator != null) { ablator.amount = ablator.maxAmount; }
            binExposure.Clear();
            maxExposure = 0f;
            charFlowDir = Vector3.zero;
            lowWarned = depletedWarned = false;
            BuildNow();
            ScreenMessages.PostScreenMessage(KSP.Localization.Localizer.Format("#LOC_AblatorDecals_eva_repaired"),
                4f, ScreenMessageStyle.UPPER_LEFT);
        }
        // -- naming --
        private string PartName { get { return part != null && part.partInfo != null ? part.partInfo.name : "?"; } }
        /// <summary>
        /// True only in the editor and flight scenes. Every other scene skips start-up and Update.
        /// </summary>
        private static bool Active { get { return HighLogic.LoadedSceneIsEditor || HighLogic.LoadedSceneIsFlight; } }

        // ------------------------------------------------------------------ start

        public override void OnStart(StartState state)
        {
            // An early return leaves decalRoot unset, so OnStartFinished and Update also do
            // nothing.
            if (!Active || part.partInfo == null || part.partTransform == null) { return; }
            ablator = part.Resources.Get(ablativeResource);
            PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition(ablativeResource);
            if (ablator == null || def == null)
            {
                Debug.LogError("[AblatorDecals] " + PartName + ": resource '" + ablativeResource + "' missing on part or unknown");
            }
            else
            {
                // Product of three values. For example, a factor of 2, a heat capacity of 400 and
                // a density of 0.005 give 4.
                kJPerUnit = pyrolysisLossFactor * def.specificHeatCapacity * def.density;
            }
            // A negative seed means none was saved yet, so a random one is chosen once and then
            // persisted.
            if (seed < 0) { seed = UnityEngine.Random.Range(0, 1000000); }
            if (!tileSheddingInit)
            {
                // Crafts saved before this field existed start with shedding off; the
                // switch is opt-in by default.
                tileSheddingInit = true;
                tileShedding     = false;
            }
            // Parent defaults, textures and the ramp are loaded before the finish and texture are
            // resolved below.
            InitParentDefaults();
            LoadTextures();
            ramp    = ParseRamp(glowRamp);
            finishModule = part.FindModuleImplementing<ModuleAblativeDecalFinish>();
            // An old texture choice carries over as its finish.
            if (!string.IsNullOrEmpty(textureName))
            {
                // Maps a saved texture URL to its finish. textureName is cleared afterwards, so
                // the migration runs only once.
                TexEntry fromTexture = textures.FirstOrDefault(t => t.Url == textureName);
                if (fromTexture != null && finishModule != null && !string.IsNullOrEmpty(fromTexture.Finish))
                {
                    finishModule.finish = fromTexture.Finish;
                }
                textureName = "";
            }
            SetupVisuals();

            // In the editor, hook the tweakables.
            if (HighLogic.LoadedSceneIsEditor)
            {
                // Each of these tweakables triggers OnTweak when it is changed in the editor.
                foreach (string n in new[] { "tileSize", "patternAngle", "tileGap", "thickness", "maxWrap", "coverHeight", "cockpitShape", "tileLoss", "keepHatches", "keepWindows", "smoothHull" })
                {
                    Fields[n].uiControlEditor.onFieldChanged = OnTweak;
                }
                Fields["pattern"].uiControlEditor.onFieldChanged = OnPatternChanged;
                Fields["finishUi"].uiControlEditor.onFieldChanged = OnFinishChanged;
                Fields["weathering"].uiControlEditor.onFieldChanged = OnWeatheringChanged;
                // Shedding changes only copy to counterparts and do not schedule a rebuild here.
                Fields["tileShedding"].uiControlEditor.onFieldChanged = (f, o) => CopyToCounterparts();

                // Finish offers the enabled finishes.
                UI_ChooseOption finishControl = (UI_ChooseOption)Fields["finishUi"].uiControlEditor;
                // The dropdown values are finish keys. The labels are localized from a tag built
                // from each lower-cased key.
                finishControl.options = EnabledFinishes();
                finishControl.display = finishControl.options.Select(o => KSP.Localization.Localizer.Format("#LOC_AblatorDecals_finish_" + o.ToLowerInvariant())).ToArray();

                // On a part with ModuleB9PartSwitch, the pattern and finish dropdowns are hidden.
                // The finish dropdown is also hidden when there is no finish module.
                bool b9 = part.Modules.Cast<PartModule>().Any(m => m.moduleName == "ModuleB9PartSwitch");
                Fields["pattern"].guiActiveEditor = !b9;
                Fields["finishUi"].guiActiveEditor = !b9 && finishModule != null;
                SyncSettings();
                // Editor events are hooked only in the editor and flight events only in flight.
                // OnDestroy removes all of them.
                GameEvents.onEditorPartEvent.Add(OnEditorPartEvent);
                GameEvents.onVariantApplied.Add(OnVariantApplied);
                GameEvents.onEditorUndo.Add(OnEditorShip);
                GameEvents.onEditorRedo.Add(OnEditorShip);
                GameEvents.onEditorShipModified.Add(OnEditorShipModified);
            }

            if (HighLogic.LoadedSceneIsFlight)
            {
                GameEvents.onPartWillDie.Add(OnPartWillDie);
                GameEvents.onVesselWasModified.Add(OnVesselWasModified);
                GameEvents.OnCollisionIgnoreUpdate.Add(OnCollisionIgnoreUpdate);
            }
        }

        public override void OnStartFinished(StartState state)
        {
            // A null decalRoot means OnStart bailed out.
            if (decalRoot == null) { return; }
            // Flight builds right away. The editor queues a build, which Update picks up from
            // finished when it is done.
            if (HighLogic.LoadedSceneIsFlight) { BuildNow(); return; }
            RequestBuild();
        }

        // Mirrored counterparts get the opposite pattern angle.
        public override void OnWasCopied(PartModule copyPartModule, bool asSymCounterpart)
        {
            if (asSymCounterpart && copyPartModule is ModuleAblativeDecal src
                && part.symMethod == SymmetryMethod.Mirror)
            {
                src.patternAngle = -patternAngle;
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            // An old save with width but no areaLimited value is treated as area-limited.
            if (node.HasValue("width") && !node.HasValue("areaLimited"))
            {
                areaLimited = true;
            }
            // Settings loaded in the editor after the build: adopt the new values and rebuild.
            if (decalRoot != null && HighLogic.LoadedSceneIsEditor) { SettingsLoaded(); }
        }

        // SettingsLoaded(): editor-only, and only if the build has run.
        internal void SettingsLoaded()
        {
            // Only the editor after the first build counts. Otherwise the settings just wait for
            // OnStart.
            if (decalRoot == null || !HighLogic.LoadedSceneIsEditor) { return; }
            // The part menu is refreshed only when UpdateTextureUi reports a change. A rebuild is
            // forced either way.
            if (SyncSettings()) { MonoUtilities.RefreshPartContextWindow(part); }
            rebuildNow = true;
        }

        // Refreshes the pattern and finish options and resolves the texture; the saved finish
        // keeps a slot in the dropdown even if it is not among the enabled finishes.
        private bool SyncSettings()
        {
            SetupPatternOptions();
            if (finishModule != null)
            {
                UI_ChooseOption finishControl = (UI_ChooseOption)Fields["finishUi"].uiControlEditor;
                string[] local = EnabledFinishes();
                // A saved finish is foreign when it is set, is not among the enabled finishes, and
                // is still used by some known texture. Such a finish is appended so the dropdown
                // can show it.
                bool foreign = !string.IsNullOrEmpty(finishModule.finish)
                    && !local.Any(o => Same(o, finishModule.finish))
                    && textures.Any(t => Same(t.Finish, finishModule.finish));
                finishControl.options = foreign ? local.Append(finishModule.finish).ToArray() : local;
                finishControl.display = finishControl.options.Select(o => KSP.Localization.Localizer.Format("#LOC_AblatorDecals_finish_" + o.ToLowerInvariant())).ToArray();
                // Keeps the saved finish if the options contain it. Otherwise the first enabled
                // finish is used, or "Black" when none is enabled.
                finishModule.finish = finishControl.options.FirstOrDefault(o => Same(o, finishModule.finish))
                    ?? (local.Length > 0 ? local[0] : "Black");
            }
            // Record what is shown so Update sees no change.
            finishUi = Finish;
            // Update compares pattern and Finish against these values, so storing them here stops
            // SettingsLoaded from firing again for the same state.
            seenPattern = pattern;
            seenFinish = Finish;
            texture = ResolveTexture();
            // The result of UpdateTextureUi becomes this method's result.
            return UpdateTextureUi();
        }

        private void OnDestroy()
        {
            // Sets destroyed and cancels the running job first, so a build that completes later is
            // not used.
            destroyed = true;
            if (activeJob != null) { activeJob.Cancelled = true; }
            // In the editor, the parts this cover spanned are passed to NotifyYounger before
            // teardown.
            if (HighLogic.LoadedSceneIsEditor && targets.Length > 0)
            {
                NotifyYounger(new HashSet<Part>(targets));
            }
            GameEvents.onEditorPartEvent.Remove(OnEditorPartEvent);
            GameEvents.onVariantApplied.Remove(OnVariantApplied);
            GameEvents.onEditorUndo.Remove(OnEditorShip);
            GameEvents.onEditorRedo.Remove(OnEditorShip);
            GameEvents.onEditorShipModified.Remove(OnEditorShipModified);
            GameEvents.onPartWillDie.Remove(OnPartWillDie);
            GameEvents.onVesselWasModified.Remove(OnVesselWasModified);
            GameEvents.OnCollisionIgnoreUpdate.Remove(OnCollisionIgnoreUpdate);
            ClearHosts();
            ClearColliders();
            // The anchor's mesh, texture and material are destroyed here.
            if (anchor != null)
            {
                Destroy(anchor.GetComponent<MeshFilter>().sharedMesh);
                Destroy(anchorRenderer.sharedMaterial.mainTexture);
                Destroy(anchorRenderer.sharedMaterial);
            }
            if (decalRoot != null) { Destroy(decalRoot); }
            // The texture of the joint and back templates is destroyed with them. The tile
            // template's mainTexture is left alone.
            Material[] derived = { tileTemplate, jointTemplate, backTemplate };
            foreach (Material tpl in derived)
            {
                if (tpl == null) { continue; }
                if (tpl.mainTexture != null && tpl != tileTemplate) { Destroy(tpl.mainTexture); }
                Destroy(tpl);
            }
            // These helper textures are created by this module and are freed here.
            if (flatGlow != null) { Destroy(flatGlow); }
            if (defaultMetal != null) { Destroy(defaultMetal); }
            if (defaultBump != null) { Destroy(defaultBump); }
        }

        // ------------------------------------------------------------------ editor

        public void Update()
        {
            if (!Active || decalRoot == null) { return; }

            // Colliders follow whether another part is being held.
            if (HighLogic.LoadedSceneIsEditor && NonDecalHeld() != othersHeld)
            {
                // Runs only when the held state differs from the last recorded value.
                SetColliders(othersHeld);
            }

            // Pick up a finished background build.
            BuildJob done;
            // The finished job is taken and cleared in one step under gate, so each job is
            // received only once.
            lock (gate) { done = finished; finished = null; }
            if (done != null) { Receive(done); }

            if (HighLogic.LoadedSceneIsEditor)
            {
                // A pattern or finish change made outside the tweak handlers is noticed here and
                // applied through SettingsLoaded.
                if (pattern != seenPattern || Finish != seenFinish) { SettingsLoaded(); }
            }
            if (HighLogic.LoadedSceneIsEditor)
            {
                UpdateFocus();
                // The parent mesh is checked at most every 0.5 s of real time, and only while the
                // part has a parent and is not detached.
                if (Time.realtimeSinceStartup >= nextMeshCheck && part.parent != null && !detached)
                {
                    nextMeshCheck = Time.realtimeSinceStartup + 0.5f;
                    CheckMeshSig();   // the parent's mesh may have changed since the build
                }
            }

            // Rebuilds are held back while another part is held in the editor. rebuildNow skips
            // the nextRebuild wait.
            if (!(HighLogic.LoadedSceneIsEditor && OtherPartHeld())
                && (rebuildNow || (rebuildPending && Time.realtimeSinceStartup >= nextRebuild)))
            {
                // Both flags are cleared before building, so a flag set during the build triggers
                // another pass.
                rebuildPending = rebuildNow = false;
                if (HighLogic.LoadedSceneIsFlight) { BuildNow(); } else { RequestBuild(); }
            }
            // Materials are checked once per second of game time, which stops advancing when time
            // is paused.
            if (Time.time >= nextGuard) { nextGuard = Time.time + 1f; GuardMaterials(); }

            if (HighLogic.LoadedSceneIsFlight)
            {
                // The repair action shows outside sandbox while tiles or ablator are missing.
                if (Time.realtimeSinceStartup >= nextEvaCheck)
                {
                    nextEvaCheck = Time.realtimeSinceStartup + 0.25f;
                    // The action is offered in career and science mode, or when no game is loaded.
                    // It needs tile loss above 0.001, or ablator below 99.9 % of capacity.
                    Events["RepairTiles"].active = (HighLogic.CurrentGame == null
                        || HighLogic.CurrentGame.Mode != Game.Modes.SANDBOX)
                        && (battleLoss > 0.001f
                            || (ablator != null && ablator.maxAmount > 0
                                && ablator.amount < ablator.maxAmount * 0.999));
                }
                // Remesh only when the char state changes beyond display resolution.
                if (ablator != null && ablator.maxAmount > 0)
                {
                    // Char grows as ablator is used up. For example, 300 of 400 units gives 1 -
                    // 0.75 = 0.25.
                    float charFrac = 1f - (float)(ablator.amount / ablator.maxAmount);
                    VesselChar vc = CharField();
                    // When the vessel char field exists it outweighs this part's own char. With
                    // Used 0.4 and charFrac 0.25, the result is 0.38 + 0.0125 = 0.3925.
                    float unified = vc != null ? 0.95f * vc.Used + 0.05f * charFrac : charFrac;
                    // The glow gauge is 1 minus 0.85 times the SmoothStep01 result between 0.32
                    // and 0.72 of the highest glow shown.
                    float glowGauge = 1f - 0.85f * SmoothStep01(0.32f, 0.72f, (float)glowShownMax);
                    // A remesh happens only past these steps: 0.003 in char or unified char, 0.02
                    // in glow gauge, or more than 10° of turn in the char flow direction.
                    if (Mathf.Abs(charFrac - appliedChar) >= 0.003f
                        || Mathf.Abs(unified - appliedUnified) >= 0.003f
                        || Mathf.Abs(glowGauge - appliedGlowMask) >= 0.02f
                        || vc != null && Vector3.Angle(vc.Flow, appliedFlow) > 10f)
                    {
                        // ApplyChar is the only remesh path here and gets this part's own
                        // charFrac.
                        ApplyChar(charFrac);
                    }
                }
                // Runs once: diagnoseAt is set back to 0 before the log is written.
                if (diagnoseAt > 0 && Time.time >= diagnoseAt)
                {
                    diagnoseAt = 0;
                    foreach (TileHost host in hosts)
                    {
                        // Dead hosts are skipped, so only live renderers are reported.
                        if (!host.Alive) { continue; }
                        Debug.Log("[AblatorDecals] flight check " + PartName + " on " + (host.TargetPart != null && host.TargetPart.partInfo != null ? host.TargetPart.partInfo.name : "?") + ": "
                            + string.Format("visible={0} enabled={1} layer={2} vertices={3} bins={4} ",
                                host.Renderer.isVisible, host.Renderer.enabled, host.Go.layer,
                                host.Mesh.vertexCount, host.BinCount)
                            + "texture=" + (host.Materials.Length > 0 && host.Materials[0].mainTexture != null ? host.Materials[0].mainTexture.name : "NONE")
                            + " shader=" + (host.Materials.Length > 0 ? host.Materials[0].shader.name : "?")
                            + " glow=" + (host.HasGlow ? GlowName(host.Materials[0]) : "none"));
                    }
                }
            }
        }

    }
}
