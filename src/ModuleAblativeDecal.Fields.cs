/*
 * Declares the state of the decal part module. Some fields are editor tweakables that are saved
 * with the craft, some are read only from the part config to tune ablation, glow, mass and tiling,
 * and some are strings kept only for display. Nested plain classes carry the inputs and outputs of
 * a tile build job, the bodies and overlay meshes it works over, and the texture choices. State
 * that every module on a vessel must share lives in static ConditionalWeakTable maps keyed by
 * Vessel, next to static caches and reflection handles that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AblatorDecals
{
    public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// One selectable texture. It defaults to Shape "Any", an empty Finish and Enabled true, so
        /// an entry that sets none of these stays usable.
        /// </summary>
        class TexEntry
        {
            public string Url;
            public string Title;
            public int Cols;
            public int Rows;
            public bool RandomRotation;
            public string Emissive;
            public string Metallic;
            public string Bump;
            public bool PlainOptions;
            /// <summary>
            /// Both counts must be positive to count as an atlas. For example, Cols 4 and Rows 0
            /// gives false, so a texture given only one count is treated as a single image.
            /// </summary>
            public bool Atlas { get { return Cols > 0 && Rows > 0; } }
            public string Shape = "Any";
            public string Finish = "";
            public bool Enabled = true;
        }

        /// <summary>
        /// These flight readouts are plain strings without isPersistant, so they are display text
        /// only and are not saved with the vessel.
        /// </summary>
        [KSPField(guiActive = true, guiName = "#LOC_AblatorDecals_heatBlocked")]
        public string heatBlocked = "";
        [KSPField(guiActive = true, guiName = "#LOC_AblatorDecals_hottestSkin")]
        public string hottestSkin = "";
        [KSPField(guiActive = true, guiName = "#LOC_AblatorDecals_tileTemp")]
        public string tileTemp = "";

        /// <summary>
        /// Shown only in the editor, because guiActive is left at its default.
        /// </summary>
        [KSPField(guiActiveEditor = true, guiName = "#LOC_AblatorDecals_tileMass")]
        public string tileMass = "";
        /// <summary>
        /// Hidden in both the editor and flight, but still a KSPField, so it can be switched on in
        /// the UI later.
        /// </summary>
        [KSPField(guiActiveEditor = false, guiActive = false, guiName = "#LOC_AblatorDecals_status")]
        public string status = "";
        /// <summary>
        /// Saved with the craft. With affectSymCounterparts set to None, a change in the UI is not
        /// copied to symmetry counterparts by the UI itself.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_pattern", groupName = Grp, groupDisplayName = GrpName)]
        [UI_ChooseOption(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, options = new[] { "Hex", "Square" })]
        public string pattern = "Hex";
        /// <summary>
        /// Not persistent, unlike pattern. Its four options are the same as CanonicalFinishes.
        /// </summary>
        [KSPField(guiActiveEditor = true, guiName = "#LOC_AblatorDecals_finish", groupName = Grp, groupDisplayName = GrpName)]
        [UI_ChooseOption(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, options = new[] { "Black", "Ceramic", "White", "Steel" })]
        public string finishUi = "Black";
        /// <summary>
        /// The editor limits this to 0.03 to 0.5 m, with a default of 0.10 m.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_tileSize", groupName = Grp, groupDisplayName = GrpName)]
        [UI_FloatEdit(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, minValue = 0.03f, maxValue = 0.5f, incrementLarge = 0.05f, incrementSmall = 0.01f, incrementSlide = 0.005f, sigFigs = 3, unit = " m")]
        public float tileSize = 0.10f;
        /// <summary>
        /// The editor limits this to 0.005 to 0.30 m.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_thickness", groupName = Grp, groupDisplayName = GrpName)]
        [UI_FloatEdit(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, minValue = 0.005f, maxValue = 0.30f, incrementLarge = 0.05f, incrementSmall = 0.005f, incrementSlide = 0.001f, sigFigs = 3, unit = " m")]
        public float thickness = 0.025f;
        /// <summary>
        /// Width and height are saved but have no tweakable, so they change only through code or
        /// the saved craft.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float width = 2f;
        [KSPField(isPersistant = true)]
        public float height = 2f;
        /// <summary>
        /// The editor limits this to 10 to 180 degrees, in whole degrees (sigFigs 0).
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_maxWrap", groupName = GrpArea, groupDisplayName = GrpAreaName)]
        [UI_FloatEdit(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, minValue = 10f, maxValue = 180f, incrementLarge = 30f, incrementSmall = 5f, incrementSlide = 1f, sigFigs = 0, unit = "°")]
        public float maxWrap = 100f;
        /// <summary>
        /// A slider from 1 to 100 in steps of 1. The default of 100 is its upper end.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_coverHeight", groupName = GrpArea, groupDisplayName = GrpAreaName)]
        [UI_FloatRange(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, minValue = 1f, maxValue = 100f, stepIncrement = 1f)]
        public float coverHeight = 100f;
        [KSPField(isPersistant = true)]
        public bool unrolled = true;
        /// <summary>
        /// Saved, but guiActiveEditor is false, so the toggle is hidden in the editor until code
        /// shows it.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = false, guiName = "#LOC_AblatorDecals_cockpitShape", groupName = GrpArea, groupDisplayName = GrpAreaName)]
        [UI_Toggle(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, enabledText = "#LOC_AblatorDecals_cockpitShape_on", disabledText = "#LOC_AblatorDecals_cockpitShape_off")]
        public bool cockpitShape = true;
        [KSPField(isPersistant = true)]
        public float textureScale = 2f;
        /// <summary>
        /// groupStartCollapsed false makes this group open already expanded.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_keepHatches", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        [UI_Toggle(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, enabledText = "#LOC_AblatorDecals_keepHatches_on", disabledText = "#LOC_AblatorDecals_keepHatches_off")]
        public bool keepHatches = true;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "#LOC_AblatorDecals_keepWindows", groupName = GrpFine, groupDisplayName = GrpFineName, groupStartCollapsed = false)]
        [UI_Toggle(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.None, enabledText = "#LOC_AblatorDecals_keepWindows_on", disabledText = "#LOC_AblatorDecals_keepWindows_off")]
        public bool keepWindows = true;
        [KSPField(isPersistant = true)]
        public string initParent = "";
        /// <summary>
        /// Saved with a zero default. DefaultFlow (down) is the separate default for the runtime
        /// flow.
        /// </summary>
        [KSPField(isPersistant = true)]
        public Vector3 charFlowDir = Vector3.zero;
        [KSPField(guiActive = true, guiName = "#LOC_AblatorDecals_thermalStatus")]
        public string thermalStatus = "";
        [KSPField(isPersistant = true)]
        public int seed = -1;
        [KSPField(isPersistant = true)]
        public string textureName = "";
        /// <summary>
        /// The fields from here on are read from the part config only. They have no isPersistant,
        /// so craft files do not keep them.
        /// </summary>
        [KSPField] public string ablativeResource = "Ablator";
        [KSPField] public double unitsPerCubicMeter = 1000.0;
        [KSPField] public double pyrolysisLossFactor = 6000.0;
        [KSPField] public double ablationTempThresh = 500;
        [KSPField] public double efficiency = 1.0;
        [KSPField] public Vector3 shieldNormal = Vector3.up;
        [KSPField] public string textureFolder = "AblatorDecals/Textures/";
        [KSPField] public string shader = "PBR";
        [KSPField] public Vector3 specColor = new Vector3(0.25f, 0.25f, 0.25f);
        [KSPField] public float shininess = 0.35f;
        [KSPField] public Vector3 charColor = new Vector3(0.42f, 0.37f, 0.34f);
        [KSPField] public bool glowEnabled = true;
        [KSPField] public float glowEmissivity = 0.95f;
        [KSPField] public float glowHeatCapacity = 10f;
        [KSPField] public float glowConduction = 0.08f;
        [KSPField] public float glowFadeTime = 1.5f;
        /// <summary>
        /// Six semicolon-separated entries of five space-separated numbers each, with the first
        /// number rising from 720 to 2000.
        /// </summary>
        [KSPField] public string glowRamp =
            "720 0.70 0.04 0.00 0.00; 850 0.90 0.12 0.01 0.22; 1020 1.00 0.34 0.04 0.65;"
            + " 1280 1.00 0.72 0.26 1.20; 1600 1.00 0.96 0.82 1.85; 2000 1.00 1.00 1.00 2.60";
        [KSPField] public float glowBinAngle = 18f;
        [KSPField] public int glowMaxBins = 12;
        [KSPField] public Vector3 glowFlatColor = new Vector3(1.00f, 0.75f, 0.45f);
        [KSPField] public float massPerArea = 0.0015f;
        [KSPField] public float costPerArea = 20f;
        [KSPField] public float surfaceOffset = 0.003f;
        [KSPField] public float cornerBendAngle = 35f;
        [KSPField] public float faceBendAngle = 60f;
        [KSPField] public float curvatureFactor = 1f;
        [KSPField] public int maxTiles = 60000;
        [KSPField] public float colliderPatchSize = 1f;
        [KSPField] public float gearMargin = 0.3f;
        [KSPField] public float rcsKeepOut = 0.12f;

        static readonly string[] SkipShaders = { "DepthMask", "Particles", "Transparent", "Translucent", "FX" };
        /// <summary>
        /// This list is per instance, so each module fills its own texture choices.
        /// </summary>
        readonly List<TexEntry> textures = new List<TexEntry>();
        static readonly Vector3 DefaultFlow = Vector3.down;
        /// <summary>
        /// Weak keys let an entry be collected once its Vessel is no longer referenced elsewhere,
        /// and every module on the same vessel gets the same VesselChar.
        /// </summary>
        static readonly ConditionalWeakTable<Vessel, VesselChar> CharFields = new ConditionalWeakTable<Vessel, VesselChar>();
        /// <summary>
        /// Three static slots shared by every instance of the module.
        /// </summary>
        static readonly Texture2D[] StreakTextures = new Texture2D[3];

        readonly List<GameObject> colliderObjects = new List<GameObject>();
        readonly List<Mesh> colliderMeshes = new List<Mesh>();
        readonly List<TileHost> hosts = new List<TileHost>();
        float appliedChar = -1f;
        /// <summary>
        /// These arrays start empty instead of null, so reading Length needs no null check.
        /// </summary>
        Part[] targets = new Part[0];
        Part[] lastTargets = new Part[0];
        double[] frontal = new double[0];
        /// <summary>
        /// A private object used only as a lock target.
        /// </summary>
        readonly object gate = new object();
        double[] qBuf = new double[0];
        double[] covBuf = new double[0];
        Matrix4x4[] lastPoses = new Matrix4x4[0];
        int vesselDecalsPartCount = -1;

        /// <summary>
        /// Cancelled is volatile, so a write from one thread is seen by another thread polling it
        /// without taking a lock.
        /// </summary>
        class BuildJob
        {
            public volatile bool Cancelled;
            public TileSettings Settings;
            public Vector3 N, U, V;
            public SurfaceInput Surface;
            public float Reach, Cell, Smooth, Width, Height;
            public TileResult Result;
            public bool OnSurface, Attached, Flight, Blocked, SmoothHull;
            public Body[] Bodies;
            public TileResult Premade;
            public Matrix4x4 PremadePose;
            /// <summary>
            /// Starts empty, so a job with no overlays still iterates safely.
            /// </summary>
            public TileSettings[] OverlaySettings = new TileSettings[0];
            public Exception Error;
            public long Ms;
        }

        class Body
        {
            public Part Part;
            public Transform T;
            public bool Flap, Gear;
            public Matrix4x4 ToDecal, ToWorld;
            public bool Inward;
            /// <summary>
            /// -1 means no group has been assigned.
            /// </summary>
            public int Group = -1;
        }

        class Cover
        {
            public Vector4[] Clip, Cut;
            public bool KeepRcs;
            public float CeramicSideDeg;
            public bool CeramicAxis;
            /// <summary>
            /// Starts empty so callers can loop without a null check.
            /// </summary>
            public CoverRegion[] Regions = new CoverRegion[0];
        }

        class GearPiece
        {
            public Transform T;
            public Matrix4x4 ToDecal;
            public Vector3[] V;
            public int[] Tri;
            public bool Skinned;
            public int[] Bone;
            public Transform[] Bones;
        }

        class SurfaceInput
        {
            public Vector3[] Pos;
            public int[] Tri;
            public int[] Owner;
            public Body[] Bodies;
            public Part[] Parts;
            public Matrix4x4[] Poses;
            public Part[] Gear;
            public bool FrameSkin;
            public int MeshSig;
            /// <summary>
            /// Overlays and InArea start empty, for the same reason.
            /// </summary>
            public OverlayInput[] Overlays = new OverlayInput[0];
            public bool[] InArea = new bool[0];
        }

        class OverlayInput
        {
            public string Name;
            public Vector3[] Pos;
            public int[] Tri;
            public int[] Owner;
            public bool[] Obstacle, Inward;
            public bool Skin, IsParentMoving;
            public bool DoorSkin;
            public int[] Body;
            public Matrix4x4 ToDecal;
        }

        readonly HashSet<Part> noCollide = new HashSet<Part>();
        List<Part> onTiles = new List<Part>();
        int shownHighlight = -1;
        readonly Dictionary<TileHost, float[]> binExposure = new Dictionary<TileHost, float[]>();
        float appliedUnified = -1f;
        float appliedGlowMask = 1f;
        Vector3 appliedFlow = DefaultFlow;

        sealed class VesselChar
        {
            // The char layer per vessel, because every pod on a ship shows one result.
            public float Used;
            public Vector3 Flow = DefaultFlow;
            public Vector3 Belly = Vector3.forward;
            public float BellyPeak;
            /// <summary>
            /// -1 is a frame number that has not been processed yet.
            /// </summary>
            public int Frame = -1;
        }

        /// <summary>
        /// Static, so covers stored under a string key are shared by every module instance in the
        /// process.
        /// </summary>
        static readonly Dictionary<string, TileResult> premadeCovers = new Dictionary<string, TileResult>();
        static int heldCheckFrame = -1;

        sealed class VesselGlow
        {
            // Per vessel, because every pod on a ship glows from one heat.
            public double Shown, Skin, FMax;
            public double ExtTemp;
            public double LastTick = double.NaN;
            public TileGlow Surface;
        }

        /// <summary>
        /// A reflection lookup of Part's temperatureRenderer field, public or not. GetField returns
        /// null if no such field exists.
        /// </summary>
        static readonly FieldInfo TempRendererField =
            typeof(Part).GetField("temperatureRenderer",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// The ?. operator gives null instead of throwing when the outer field was not found, so
        /// both handles must be null-checked before use.
        /// </summary>
        static readonly FieldInfo RendererListField =
            TempRendererField?.FieldType.GetField("renderers",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Works like CharFields. A VesselGlow is created at most once per Vessel and shared by all
        /// of that vessel's modules.
        /// </summary>
        static readonly ConditionalWeakTable<Vessel, VesselGlow> GlowFields = new ConditionalWeakTable<Vessel, VesselGlow>();
        static readonly string[] CanonicalFinishes = { "Black", "Ceramic", "White", "Steel" };
    }
}
