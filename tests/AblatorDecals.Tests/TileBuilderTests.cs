using System;
using System.Collections.Generic;
using System.Linq;
using AblatorDecals;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    public class TileBuilderTests
    {
        // A cylinder of radius 0.5 along Y whose surface passes through the decal at the origin,
        // facing +Z, with an area-limited 1 by 1 decal as MakeJob sets it up on a tank.
        static readonly Vector3 Axis = new Vector3(0f, 0f, -0.5f);

        static TileSettings TankSettings(TileShape shape = TileShape.Hex)
        {
            TileSettings s = TestMeshes.Settings(shape);
            s.LimitedTank = true;
            s.TankAxis = Vector3.up;
            s.TankCenter = Axis;
            return s;
        }

        static TileResult OnTank(TileSettings s, List<TileOutline> outlines = null)
        {
            var (pos, tri) = TestMeshes.Cylinder(0.5f, 2f, 48, 8, Axis);
            return TileBuilder.Build(TestMeshes.Index(pos, tri), s, Vector3.zero, Vector3.forward, Vector3.right, Vector3.up, outlines);
        }

        // A flat 2 by 2 plate in the decal's plane, facing +Z.
        static TileResult OnPlate(TileSettings s, Vector3 origin)
        {
            var (pos, tri) = TestMeshes.Box(new Vector3(1f, 1f, 0.05f), 8, new Vector3(0f, 0f, -0.05f));
            return TileBuilder.Build(TestMeshes.Index(pos, tri), s, origin, Vector3.forward, Vector3.right, Vector3.up);
        }

        static IEnumerable<Vector3> Vertices(TileResult r) => r.Parts.SelectMany(p => p.Vertices);

        [Theory]
        [InlineData(TileShape.Hex)]
        [InlineData(TileShape.Square)]
        [InlineData(TileShape.Brick)]
        public void Build_covers_a_tank_within_the_decal(TileShape shape)
        {
            TileResult r = OnTank(TankSettings(shape));
            float cell = new TilePattern(shape, 0.1f, 0f).CellArea;

            Assert.True(r.OnSurface);
            Assert.False(r.HitTileLimit);
            // every tile lands whole on a smooth tank
            Assert.Equal(0, r.PartialCount);
            // the unrolled 1 by 1 footprint, give or take the border cells
            Assert.InRange(r.CoveredArea, 0.9f, 1.35f);
            Assert.InRange(r.TileCount, (int)(0.9f / cell), (int)(1.35f / cell));
            PartTiles part = Assert.Single(r.Parts);
            Assert.Equal(0, part.Owner);
            Assert.Equal(r.CoveredArea, part.BinAreas.Sum(), 3);
            Assert.All(part.BinNormals, n => Assert.Equal(1f, n.magnitude, 3));
            Assert.NotEmpty(part.JointTriangles);
            Assert.NotEmpty(part.BackTriangles);
            Assert.NotEmpty(r.Colliders);
            Assert.All(r.Colliders, b => Assert.True(b.Size.x > 0f && b.Size.y > 0f && b.Size.z > 0f));
            foreach (Vector3 v in part.Vertices)
            {
                // on or just off the hull, and within a tile of the unrolled footprint
                float radial = new Vector2(v.x - Axis.x, v.z - Axis.z).magnitude;
                Assert.InRange(radial, 0.49f, 0.5f + 0.04f);
                Assert.InRange(0.5f * Mathf.Atan2(v.x, v.z - Axis.z), -0.62f, 0.62f);
                Assert.InRange(v.y, -0.62f, 0.62f);
            }
        }

        [Fact]
        public void Build_lays_nothing_when_the_seed_is_off_the_decal()
        {
            TileSettings s = TestMeshes.Settings();
            s.Width = s.Height = 0.3f;
            // the plate's nearest point lies 0.2 along U from an origin off its edge
            TileResult r = OnPlate(s, new Vector3(1.2f, 0f, 0f));

            Assert.False(r.OnSurface);
            Assert.Equal(0, r.TileCount);
            Assert.Empty(r.Parts);
            Assert.Empty(r.Colliders);
        }

        [Fact]
        public void Build_stops_at_MaxTiles_and_says_so()
        {
            TileSettings s = TankSettings();
            s.MaxTiles = 20;
            TileResult r = OnTank(s);

            Assert.True(r.HitTileLimit);
            Assert.InRange(r.TileCount, 1, 25);
        }

        [Fact]
        public void TileLoss_drops_a_share_of_the_tiles_the_same_way_for_a_seed()
        {
            int whole = OnTank(TankSettings()).TileCount;
            TileSettings s = TankSettings();
            s.TileLoss = 0.3f;
            TileResult lost = OnTank(s);

            Assert.InRange(lost.TileCount, (int)(0.5f * whole), (int)(0.85f * whole));
            Assert.Equal(lost.TileCount, OnTank(s).TileCount);
        }

        [Fact]
        public void A_cut_plane_and_a_keep_out_box_stay_bare()
        {
            TileSettings s = TestMeshes.Settings();
            // kept where y <= 0.2; written facing the seed, so Run has to turn it
            s.CutPlanes = new[] { new Vector4(0f, -1f, 0f, 0.2f) };
            // a box 0.24 by 0.2 (unequal radii, so not taken for a sphere)
            s.KeepOut = new[] { new Vector3(-0.2f, -0.2f, 0f), new Vector3(0.12f, 0f, 0f), new Vector3(0f, 0.1f, 0f), new Vector3(0f, 0f, 0.05f) };
            TileResult r = OnPlate(s, Vector3.zero);

            Assert.InRange(r.TileCount, 50, 100);
            Assert.All(Vertices(r), v =>
            {
                Assert.True(v.y <= 0.2f + 0.001f, "past the cut: " + v);
                Assert.False(Math.Abs(v.x + 0.2f) < 0.115f && Math.Abs(v.y + 0.2f) < 0.095f, "in the keep-out: " + v);
            });
            // the tiles still reach the keep-out's edge and the cut
            Assert.Contains(Vertices(r), v => v.y > 0.18f);
            Assert.Contains(Vertices(r), v => Math.Abs(v.x + 0.2f) < 0.125f && Math.Abs(v.y + 0.2f) < 0.105f);
        }

        [Fact]
        public void BuildOverlay_tiles_a_small_box_but_not_its_obstacle_face()
        {
            var (pos, tri) = TestMeshes.Box(new Vector3(0.3f, 0.3f, 0.3f), 3, Vector3.zero);
            // the -X face (the first 18 triangles) belongs to an obstacle body
            int[] owner = Enumerable.Range(0, tri.Length / 3).Select(t => t < 18 ? 1 : 0).ToArray();
            TileSettings o = TileBuilder.OverlaySettings(TestMeshes.Settings());
            TileResult r = TileBuilder.BuildOverlay(pos, tri, owner, new[] { false, true }, new[] { false, false }, o);

            Assert.True(r.OnSurface);
            Assert.InRange(r.CoveredArea, 0.95f * 5 * 0.36f, 1.05f * 5 * 0.36f);
            // the tiles over the box's edges land only in part
            Assert.InRange(r.PartialCount, 1, r.TileCount - 1);
            PartTiles part = Assert.Single(r.Parts);
            Assert.Equal(0, part.Owner);
            Assert.NotEmpty(r.Colliders);
            Assert.All(part.Vertices, v => Assert.True(v.x > -0.3f - 0.001f, "on the obstacle: " + v));

            // faces of no body (owner -1) beside owner wrap flags are tiled as any unflagged body's
            TileSettings flagged = TileBuilder.OverlaySettings(TestMeshes.Settings());
            flagged.WrapOwner = new[] { false };
            TileResult free = TileBuilder.BuildOverlay(pos, tri, owner.Select(b => b - 1).ToArray(), new[] { true }, new[] { false }, flagged);
            Assert.Equal(r.CoveredArea, free.CoveredArea, 3);
        }

        // A skin: lifted just off the surface it covers, binned by normal with real areas, and with
        // no tile joints, backs or colliders.
        static void AssertSkin(PartTiles p, Func<Vector3, float> height, bool realAreas = true)
        {
            Assert.NotEmpty(p.Vertices);
            Assert.Equal(p.Vertices.Length, p.Normals.Length);
            Assert.Equal(p.Vertices.Length, p.Uvs.Length);
            Assert.InRange(p.BinTriangles.Length, 2, 12);
            Assert.Equal(p.BinTriangles.Length, p.BinNormals.Length);
            Assert.Empty(p.JointTriangles);
            Assert.Empty(p.BackTriangles);
            if (realAreas) Assert.Equal(p.CoveredArea, p.BinAreas.Sum(), 3);
            // SurfaceOffset 0.003 plus the thickness, held to 0.006
            Assert.All(p.Vertices, v => Assert.InRange(height(v), 0.004f, 0.0095f));
        }

        [Fact]
        public void Skin_runs_and_BuildVisualSkin_give_lifted_binned_skins_without_tiles()
        {
            Func<Vector3, float> offTank = v => new Vector2(v.x - Axis.x, v.z - Axis.z).magnitude - 0.5f;
            TileSettings s = TankSettings();
            s.Skin = true;
            var outlines = new List<TileOutline>();
            TileResult tank = OnTank(s, outlines);
            Assert.True(tank.OnSurface);
            // one tile for the body's skin, so the module keeps it
            Assert.Equal(1, tank.TileCount);
            Assert.Empty(tank.Colliders);
            AssertSkin(Assert.Single(tank.Parts), offTank);
            // the faces within the 1 by 1 limit and the 100 degree wrap: a 1.75 wide arc, 1 high
            Assert.InRange(tank.CoveredArea, 1.6f, 1.8f);
            Assert.Equal(tank.CoveredArea, outlines.Sum(l => l.Area), 3);
            Assert.All(Vertices(tank), v => Assert.InRange(v.y, -0.51f, 0.51f));

            var (pos, tri) = TestMeshes.Box(new Vector3(0.3f, 0.3f, 0.3f), 3, Vector3.zero);
            TileSettings o = TileBuilder.OverlaySettings(TestMeshes.Settings());
            o.Skin = true;
            TileResult box = TileBuilder.BuildOverlay(pos, tri, new int[tri.Length / 3], new[] { false }, new[] { false }, o);
            Assert.True(box.OnSurface);
            Assert.Equal(6 * 0.36f, box.CoveredArea, 3);
            AssertSkin(Assert.Single(box.Parts), v => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z))) - 0.3f);

            var (cp, ct) = TestMeshes.Cylinder(0.5f, 2f, 48, 8, Axis);
            PartTiles visual = TileBuilder.BuildVisualSkin(cp, ct, 3, TankSettings(), Vector3.forward, null, Vector3.zero, Vector3.right, Vector3.up);
            Assert.Equal(3, visual.Owner);
            AssertSkin(visual, offTank, realAreas: false);
        }

        [Fact]
        public void A_skin_keeps_each_body_apart_and_stays_off_obstacles_cuts_keep_outs_and_hidden_gear()
        {
            // a 0.2 gear box (bodies 0 and 1, split at x = 0) under a hull plate (body 2, an obstacle)
            var (gp, gt) = TestMeshes.Box(new Vector3(0.1f, 0.1f, 0.1f), 2, Vector3.zero);
            var (hp, ht) = TestMeshes.Box(new Vector3(0.5f, 0.01f, 0.5f), 2, new Vector3(0f, 0.2f, 0f));
            Vector3[] pos = gp.Concat(hp).ToArray();
            int[] tri = gt.Concat(ht.Select(i => i + gp.Length)).ToArray();
            int[] owner = Enumerable.Range(0, tri.Length / 3)
                .Select(t => 3 * t < gt.Length ? (pos[tri[3 * t]] + pos[tri[3 * t + 1]] + pos[tri[3 * t + 2]]).x < 0f ? 0 : 1 : 2).ToArray();
            TileResult Skin(Action<TileSettings> set)
            {
                TileSettings o = TileBuilder.OverlaySettings(TestMeshes.Settings());
                o.Skin = true;
                set(o);
                return TileBuilder.BuildOverlay(pos, tri, owner, new[] { false, false, true }, new[] { false, false, false }, o);
            }

            TileResult plain = Skin(o => { });
            Assert.Equal(new[] { 0, 1 }, plain.Parts.Select(p => p.Owner).OrderBy(x => x));
            Assert.Equal(plain.TileCount, plain.Parts.Length);
            Assert.All(plain.Parts, p => Assert.All(p.Vertices, v => Assert.True(p.Owner == 0 ? v.x <= 0.001f : v.x >= -0.001f)));
            Assert.DoesNotContain(Vertices(plain), v => v.y > 0.15f);
            Assert.Contains(Vertices(plain), v => v.y > 0.105f);

            // the gear's top, 0.1 under the hull plate, is inside the hull: a gear skin leaves it bare
            TileResult gear = Skin(o => o.GearSkin = true);
            Assert.DoesNotContain(Vertices(gear), v => v.y > 0.105f);
            Assert.Contains(Vertices(gear), v => v.y < -0.105f);

            TileResult cut = Skin(o =>
            {
                o.CutPlanes = new[] { new Vector4(0f, 0f, 1f, -0.05f) };
                o.KeepOut = new[] { new Vector3(0f, -0.1f, 0f), new Vector3(0.05f, 0f, 0f), new Vector3(0f, 0.05f, 0f), new Vector3(0f, 0f, 0.05f) };
            });
            Assert.DoesNotContain(Vertices(cut), v => v.z > 0.05f + 0.01f);
            Assert.DoesNotContain(Vertices(cut), v => Math.Abs(v.x) < 0.045f && v.y < -0.1f && Math.Abs(v.z) < 0.045f);
            // the cut takes the +Z face and a 0.05 strip of the four sides, the keep-out a 0.1 square
            Assert.Equal(plain.CoveredArea - 0.04f - 4 * 0.01f - 0.01f, cut.CoveredArea, 3);
        }

        [Fact]
        public void FillHull_fills_the_gap_the_tiles_leave_but_not_past_a_cut()
        {
            var (pos, tri) = TestMeshes.Box(new Vector3(0.3f, 0.3f, 0.3f), 3, Vector3.zero);
            TileResult Run(bool fill)
            {
                TileSettings o = TileBuilder.OverlaySettings(TestMeshes.Settings());
                // the tile limit leaves most of the box bare; the cut keeps x <= 0, across facets
                o.MaxTiles = 40;
                o.FillHull = fill;
                o.CutPlanes = new[] { new Vector4(1f, 0f, 0f, 0f) };
                return TileBuilder.BuildOverlay(pos, tri, new int[tri.Length / 3], new[] { false }, new[] { false }, o);
            }
            TileResult bare = Run(false), filled = Run(true);

            Assert.True(bare.HitTileLimit);
            Assert.InRange(bare.CoveredArea, 0.1f, 0.5f);
            Assert.True(filled.TileCount > bare.TileCount);
            // the -X face and the four sides up to the cut: 0.36 + 4 * 0.6 * 0.3
            Assert.InRange(filled.CoveredArea, 1.0f, 1.1f);
            Assert.All(Vertices(filled), v => Assert.True(v.x <= 0.03f, "past the cut: " + v));
        }
    }
}
