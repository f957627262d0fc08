/*
 * Plain data types for a tiling step. TileSettings holds the inputs: shape, size, gap, thickness,
 * texture mapping, limits, and optional per-part flag arrays and planes. TileResult gathers the
 * outputs: counts, covered area, a PartTiles entry per covering part and a set of collider boxes.
 * TileOutline describes a single tile. None of these types contains logic, so defaults exist only
 * as the field initializers below.
 */
using UnityEngine;

namespace AblatorDecals
{
    public class TileSettings
    {
        /// <summary>
        /// Shape has no initializer, so it starts as the enum value 0.
        /// </summary>
        public TileShape Shape;
        public float TileSize = 0.2f;     // 一辺[m]（幅・高さどちらが効くかは形状による）
        public float Gap = 0.004f;        // 目地
        public float Thickness = 0.04f;   // 被覆面から外向きの厚み
        public float Width = 2f;
        public float Height = 2f;
        /// <summary>
        /// With no initializer this starts at 0, inside the range noted beside it.
        /// </summary>
        public float AngleDeg;            // 貼り付け重なり -15 ～ 30
        public bool StraightBorder = false; // 境界セルを被覆面に直線投影
        public float MaxWrapDeg = 120f;   // 虚像を許す最大の屈折角
        public float SurfaceOffset = 0.003f;
        public float BevelWidth = 0.006f; // 外殻の斜め帯の幅
        public float BevelDepth = 0.005f; // 外殻の窪み深さ
        public float CornerBendDeg = 35f; // ≤ この角度の折り目は丸めず尖らせる
        public float FaceBendDeg = 60f;
        public bool Unrolled = true;
        public float TileLoss = 0f;       // 欠損率
        public bool AtlasRandomRotation = false;
        public UvMode UvMode = UvMode.Window;
        /// <summary>
        /// The defaults of 4 columns and 4 rows give a 16-cell atlas.
        /// </summary>
        public int AtlasCols = 4;
        public int AtlasRows = 4;
        public float TextureScale = 2f;   // テクスチャを貼る時の一枚の大きさ倍率
        public float TextureAspect = 1f;
        public int Seed = 0;              // 乱数の種
        public int MaxTiles = 60000;      // 総タイル数の上限
        public int MaxBins = 16;          // 向き束（コライダー）の上限
        public float BinAngleDeg = 20f;   // 法線角度で束ねる幅[度]
        public float ColliderPatchSize = 1f; // コライダー箱の一辺目安
        public int MaxColliders = 256;    // コライダー箱の総数の上限
        public float CurvatureFactor = 1f;
        /// <summary>
        /// These optional arrays and plane lists start null, not empty, so a missing setting and an
        /// empty one are different values.
        /// </summary>
        public bool[] SeparateOwner = null;
        public Vector4[] ClipPlanes = null;
        public Vector4[] CutPlanes = null;
        public Vector3[] Occupied = null;
        public Vector3[] KeepOut = null;
        public CoverRegion[] Regions = null; // 被覆許可帯
        public bool[] Obstacle = null;
        public bool Overlay = false;
        public bool[] PassUnder = null;
        public bool[] WrapOwner = null;
        /// <summary>
        /// WrapN, TankAxis and TankCenter have no initializer, so each starts as Vector3.zero.
        /// </summary>
        public Vector3 WrapN;
        public bool[] Inward = null;
        public bool GearSkin = false;
        public bool LimitedTank = false;
        public Vector3 TankAxis;
        public Vector3 TankCenter;
        public bool SmoothAxisLock = false;
        public bool FillHull = false;
        public bool Skin = false;
        public bool CeramicAxis = false;
        public float CeramicSideDeg = 0f;
    }

    // 被覆を許可する帯
    public class CoverRegion
    {
        public Vector3 O, A, B;
        /// <summary>
        /// Loops is jagged: each inner array is a separate loop of 2D points.
        /// </summary>
        public Vector2[][] Loops;
        public Vector4[] Domain;
    }

    public class PartTiles
    {
        public int Owner;                                     // 被覆元の部品番号
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Vector2[] Uvs;
        /// <summary>
        /// Jagged array with one triangle index array per entry.
        /// </summary>
        public int[][] BinTriangles;
        public Vector3[] BinNormals;
        public float[] BinAreas;
        public int[] JointTriangles;
        public int[] BackTriangles;
        public float CoveredArea;
        public Vector3[] TileAreaVectors;
    }

    public class TileResult
    {
        public bool OnSurface;
        public int TileCount;        // タイル数（部分タイル含む）
        public int PartialCount;
        public bool HitTileLimit;    // 上限に当たって打ち切った？
        public float CoveredArea;
        public PartTiles[] Parts;    // 持ち物ごとの結果
        /// <summary>
        /// Uses the Box type nested in TileBuilder rather than a type declared here.
        /// </summary>
        public TileBuilder.Box[] Colliders; // 装甲コライダー
    }

    public class TileOutline
    {
        public int A, B;
        public int Owner;                 // 被覆元の部品番号
        public bool Partial;
        public bool Virtual;
        public bool Strip;
        /// <summary>
        /// Center and N start as Vector3.zero, and the array fields start null until assigned.
        /// </summary>
        public Vector3 Center, N;         // 中心と面の向き（法線）
        public Vector3 TopPoint;
        public Vector3[] Outline;         // 外周の形
        public Vector3[] Joint;
        public Vector3[] Hull;            // 外殻面の形
        public float Area;
        public float MaxGap;
        public float MaxSag;
    }
}
