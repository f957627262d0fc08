/*
 * Flies the decal through reentry and checks what the module makes of it. Fly builds the craft
 * with Craft.Flight, loads each decal's saved fields and fills its Ablator. Reenter then sets the
 * air, the flow and every part's thermal inputs before each Frame.Step. The tests read the
 * module's outputs afterwards: facing, absorbed, the flux moved onto the parts'
 * thermalExposedFlux, the readout strings, material and emissive colours, streak renderers,
 * battleLoss and posted messages. Messages are matched through Localizer.Format on keys under L,
 * and counted against a count taken earlier in the same test.
 */
using System;
using System.Linq;
using AblatorDecals;
using AblatorDecals.Example;
using KSP.Localization;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    // The flight jobs through the module as the game runs it: the craft in the flight scene, each
    // fixed step with the reentry inputs the game sets on the parts and the vessel.
    public class FlightJobTests
    {
        /// <summary>
        /// The prefix for the mod's localization keys; Posted and the status asserts add the key's
        /// suffix to it.
        /// </summary>
        const string L = "#LOC_AblatorDecals_";

        /// <summary>
        /// xUnit builds a new instance for every test, so the game is loaded again each time.
        /// </summary>
        public FlightJobTests() { Craft.LoadGame(); }

        // The craft in flight as a saved craft comes back: the decals' saved fields (large tiles
        // keep the build quick) and their Ablator, full.
        static Vessel Fly(Func<Part[]> make = null, string saved = "", double ablator = 100, Game.Modes mode = Game.Modes.SANDBOX)
            => Craft.Flight(() =>
            {
                // Without a fixture, the craft is the example's decal on its tank.
                Part[] parts = (make ?? Craft.DecalOnTank)();
                foreach (Part p in parts.Where(p => p.FindModuleImplementing<ModuleAblativeDecal>() != null))
                {
                    // tileSize = 0.4 comes first in the node, and the saved lines are added after
                    // it inside the same MODULE block.
                    p.FindModuleImplementing<ModuleAblativeDecal>().Load(ConfigNode.Parse("MODULE {\n tileSize = 0.4\n" + saved + "\n}").nodes[0]);
                    PartResource r = p.Resources.Get("Ablator");
                    // Amount and capacity are both set, so with the default of 100 a fill fraction
                    // f means f × 100 units.
                    r.amount = r.maxAmount = ablator;
                }
                return parts;
            }, mode);

        /// <summary>
        /// Index 1 is the first decal in every fixture used here.
        /// </summary>
        static ModuleAblativeDecal Decal(Vessel v, int i = 1) => v.parts[i].FindModuleImplementing<ModuleAblativeDecal>();
        static PartResource Ablator(Vessel v, int i = 1) => v.parts[i].Resources.Get("Ablator");

        // Fixed steps of a reentry: each step the game sets the air, the flow and each part's skin,
        // convective flux and thermal data, and clears the flux its thermal step took.
        static void Reenter(Vessel v, int steps = 1, double skin = 1200, double flux = 400, double air = 0.01,
            Vector3d? velocity = null, Action after = null)
        {
            for (int i = 0; i < steps; i++)
            {
                // The default flow is 2000 m/s along +x, which the first test shows to be the side
                // the decal faces.
                v.srf_velocity = velocity ?? new Vector3d(2000, 0, 0);
                v.atmDensity = air;
                foreach (Part p in v.parts)
                {
                    p.skinTemperature = skin;
                    p.thermalConvectionFlux = flux;
                    // Zeroed at the start of every step, so after the step this field holds only
                    // what the module added.
                    p.thermalExposedFlux = 0;
                    p.ptd = new PartThermalData { convectionArea = 1, finalCoeff = 5, postShockExtTemp = skin };
                }
                after?.Invoke();
                Frame.Step();
            }
        }

        /// <summary>
        /// Counts every post of the localized message, including posts made earlier in the test
        /// run.
        /// </summary>
        static int Posted(string key) => ScreenMessages.posted.Count(m => m == Localizer.Format(L + key));

        // A small part of its own mesh, surface-attached at a point of the parent's frame.
        static Part Stuck(string name, Part parent, Vector3 at, params string[] modules)
        {
            // TestMeshes.Box returns vertex positions and triangles for a thin box, offset 0.25 up
            // from the part's origin.
            var (pos, tri) = TestMeshes.Box(new Vector3(0.2f, 0.25f, 0.03f), 1, new Vector3(0f, 0.25f, 0f));
            var mesh = new Mesh { vertices = pos, triangles = tri };
            // Only vertices and triangles were set, so the normals and bounds are worked out here.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Part p = Craft.MakePart(name, mesh);
            // Gives each stuck part its own exposed area, so a share of the flux can be taken from
            // it.
            p.exposedArea = 0.5;
            foreach (string m in modules) p.AddModule(ConfigNode.Parse("MODULE { name = " + m + " }").nodes[0]);
            // The part faces +x on its parent, the same side as the decal.
            Craft.Attach(p, parent, at, Vector3.right);
            return p;
        }

        // The tank and its decal, a fin glued beside the decal and an antenna standing on the tiles.
        static Part[] FinAndAntenna()
        {
            Part[] ship = Craft.DecalOnTank();
            // The fin sits 0.6 up beside the decal and, as a control surface, is covered. The
            // antenna sits 0.7 down on the tiles. The result is ordered tank, decal, fin, antenna.
            return ship.Append(Stuck("fin", ship[0], new Vector3(Craft.Radius, 0.6f, 0f), "ModuleControlSurface"))
                .Append(Stuck("antenna", ship[0], new Vector3(Craft.Radius, -0.7f, 0f))).ToArray();
        }

        // Two decals placed in symmetry on opposite sides of one tank.
        static Part[] TwoDecals()
        {
            // The same layout as the editor tests' Pair, but with no symmetry method or tile size;
            // Fly sets the tile size.
            Part tank = Craft.MakeParent(), a = Craft.MakeDecal(), b = Craft.MakeDecal();
            Craft.Attach(a, tank, new Vector3(Craft.Radius, 0f, 0f), Vector3.right);
            Craft.Attach(b, tank, new Vector3(-Craft.Radius, 0f, 0f), -Vector3.right);
            a.symmetryCounterparts.Add(b);
            b.symmetryCounterparts.Add(a);
            return new[] { tank, a, b };
        }

        // ---- heat shielding

        [Fact]
        public void Heat_shielding_takes_the_windward_share_of_the_parents_flux()
        {
            Vessel v = Fly();
            Part tank = v.parts[0];
            ModuleAblativeDecal decal = Decal(v);
            Reenter(v);
            // the decal's side leads: its windward tile area over the tank's exposed area
            Assert.InRange(decal.facing, 0.3, 0.8);
            // The absorbed flux equals the convective flux × facing × coveredArea / exposedArea.
            // For example, 400 × 0.5 × 1 / 2 gives 100.
            Assert.Equal(400 * decal.facing * decal.coveredArea / tank.exposedArea, decal.absorbed, 6);
            double windward = decal.facing;
            Reenter(v, velocity: new Vector3d(-2000, 0, 0));
            // When the flow is reversed, the facing drops below a twentieth of its windward value.
            Assert.InRange(decal.facing, 0, windward / 20);
            // below 1 m/s the flow has no direction
            Reenter(v, velocity: new Vector3d(0.5, 0, 0));
            // A speed of 0.5 m/s counts as having no direction, so nothing is absorbed.
            Assert.Equal(0, decal.facing);
            Assert.Equal(0, decal.absorbed);
        }

        [Fact]
        public void At_or_below_the_ablation_threshold_nothing_is_absorbed()
        {
            Vessel v = Fly();
            ModuleAblativeDecal decal = Decal(v);
            // The skin is set exactly at the threshold, so absorbing needs a skin strictly above
            // it.
            Reenter(v, skin: decal.ablationTempThresh);
            Assert.Equal(0, decal.absorbed);
            // Nothing is taken from the tank, and no ablator is burnt.
            Assert.Equal(0, v.parts[0].thermalExposedFlux);
            Assert.Equal(100, Ablator(v).amount);
        }

        [Fact]
        public void Two_decals_on_one_parent_share_its_coverage()
        {
            Vessel v = Fly(TwoDecals);
            Part tank = v.parts[0];
            // both decals face a flow across the tank, and together cover more than it exposes
            tank.exposedArea = 2;
            // Two steps with the flow along z, across the tank, so both sides face it alike.
            Reenter(v, 2, velocity: new Vector3d(0, 0, 2000));
            Assert.True(Decal(v, 1).absorbed > 50 && Decal(v, 2).absorbed > 50);
            // The two shares are capped together at the tank's full 400, even though their areas
            // add up to more than the tank exposes.
            Assert.Equal(400, Decal(v, 1).absorbed + Decal(v, 2).absorbed, 6);
            // The absorbed flux is taken off the tank's exposed flux, so the tank ends at -400.
            Assert.Equal(-400, tank.thermalExposedFlux, 6);
        }

        [Fact]
        public void Each_covered_part_and_each_part_standing_on_the_tiles_sheds_its_share()
        {
            Vessel v = Fly(FinAndAntenna);
            ModuleAblativeDecal decal = Decal(v);
            // The tank and the fin are covered. The antenna stands on the tiles and is not counted
            // among them.
            Assert.Equal(2, decal.partsCovered);
            // The flow has a z part, so the fin and the antenna meet it as well.
            Reenter(v, velocity: new Vector3d(2000, 0, 1000));
            // Every part except the decal gives up some flux; the part's name is shown if this
            // fails.
            Assert.All(v.parts.Where(p => p != v.parts[1]), p => Assert.True(p.thermalExposedFlux < 0, p.name));
            // Together the parts give up exactly what the decal absorbed.
            Assert.Equal(-decal.absorbed, v.parts.Sum(p => p.thermalExposedFlux), 6);
        }

        [Fact]
        public void The_ablator_burns_out_to_empty_and_then_absorbs_nothing()
        {
            Vessel v = Fly(ablator: 0.0005);
            ModuleAblativeDecal decal = Decal(v);
            PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition("Ablator");
            // The heat one Ablator unit takes up equals pyrolysisLossFactor × specificHeatCapacity
            // × density.
            double kJPerUnit = decal.pyrolysisLossFactor * def.specificHeatCapacity * def.density;
            Reenter(v);
            // a step would take more than is left: it takes what is left
            Assert.Equal(0, Ablator(v).amount);
            // The last 0.0005 units are spent in one fixed step, so the absorbed flux is 0.0005 ×
            // kJPerUnit / fixedDeltaTime.
            Assert.Equal(0.0005 * kJPerUnit / TimeWarp.fixedDeltaTime, decal.absorbed, 6);
            Reenter(v);
            // With the tank empty, later steps absorb nothing and take nothing from the tank.
            Assert.Equal(0, decal.absorbed);
            Assert.Equal(0, v.parts[0].thermalExposedFlux);
        }

        [Fact]
        public void Out_of_the_air_and_not_heating_a_tick_is_skipped()
        {
            Vessel v = Fly();
            ModuleAblativeDecal decal = Decal(v);
            // With no air, the step is skipped before the facing is worked out.
            Reenter(v, air: 0);
            Assert.Equal(0, decal.facing);
            Assert.Equal(0, decal.absorbed);
            Assert.Equal(0, v.parts[0].thermalExposedFlux);
        }

        // ---- readouts and warnings

        [Fact]
        public void Readouts_show_the_heat_blocked_the_hottest_skin_and_the_tile_temperature()
        {
            Vessel v = Fly();
            ModuleAblativeDecal decal = Decal(v);
            Reenter(v);
            // The share of the tank's 400 that was blocked, formatted as a whole percent.
            Assert.Equal((decal.absorbed / 400).ToString("P0"), decal.heatBlocked);
            // Shows the skin temperature over its limit; here the part is at 1200 K with a limit
            // of 2000 K.
            Assert.Equal("1200 / 2000 K", decal.hottestSkin);
            Assert.Equal("1200 K", decal.tileTemp);
            Assert.Equal(Localizer.Format(L + "status_nominal"), decal.thermalStatus);
        }

        [Fact]
        public void Over_several_parts_the_share_names_their_count_and_the_hottest_skin_is_the_nearest_its_limit()
        {
            Vessel v = Fly(FinAndAntenna);
            ModuleAblativeDecal decal = Decal(v);
            Part fin = v.parts[2];
            // The fin gets a lower limit than the tank's 2000 K.
            fin.skinMaxTemp = 1100;
            // Runs after Reenter has set every skin to 1200 K, so the fin is at 1000 K for the
            // step.
            Reenter(v, after: () => fin.skinTemperature = 1000);
            // the heat on the tank, the fin and the antenna on the tiles
            Assert.Equal(Localizer.Format(L + "parts_fmt", (decal.absorbed / 1200).ToString("P0"), 2), decal.heatBlocked);
            // The fin wins even though it is cooler, because 1000/1100 is about 91% of its limit,
            // against the tank's 1200/2000 at 60%.
            Assert.Equal("1000 / 1100 K", decal.hottestSkin);
        }

        [Fact]
        public void The_status_runs_from_nominal_through_marginal_and_low_to_depleted()
        {
            Vessel v = Fly();
            ModuleAblativeDecal decal = Decal(v);
            // Each row gives the fill, the skin and the status expected. A full tank at 1200 K is
            // nominal, at 1500 K marginal. A tank at 0.25 is marginal, at 0.05 low, and empty
            // depleted.
            foreach (var (fill, skin, status) in new[] { (1.0, 1200.0, "nominal"), (1.0, 1500.0, "marginal"),
                (0.25, 1200.0, "marginal"), (0.05, 1200.0, "low"), (0.0, 1200.0, "depleted") })
            {
                // The capacity is 100, so the fill becomes units directly.
                Ablator(v).amount = fill * 100;
                // Each row runs 13 steps before the status is read.
                Reenter(v, 13, skin);
                Assert.Equal(Localizer.Format(L + "status_" + status), decal.thermalStatus);
            }
        }

        [Fact]
        public void The_low_ablator_and_depleted_warnings_come_once_each()
        {
            int low = Posted("lowAblator_msg"), depleted = Posted("depleted_msg");
            // 0.01 units run out within the 40 steps below, passing through both low and empty.
            Vessel v = Fly(ablator: 0.01);
            Reenter(v, 40);
            Assert.Equal(0, Ablator(v).amount);
            // Each warning is posted only once, however many steps pass in that state.
            Assert.Equal(low + 1, Posted("lowAblator_msg"));
            Assert.Equal(depleted + 1, Posted("depleted_msg"));
        }

        // ---- char, streaks and glow

        static MeshRenderer[] Tiles(Part target) => target.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.gameObject.name == "AblativeDecalTiles").ToArray();

        /// <summary>
        /// Leaves out the last two materials of every tile renderer; the rest are the materials
        /// that get charred and glow.
        /// </summary>
        static Material[] Bins(Part target) => Tiles(target).SelectMany(r => r.sharedMaterials.Take(r.sharedMaterials.Length - 2)).ToArray();

        static MeshRenderer[] Streaks(Part target) => target.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.gameObject.name == "AblativeDecalStreaks").ToArray();

        [Fact]
        public void Using_ablator_chars_the_tiles_and_lays_streaks_over_them()
        {
            Vessel v = Fly();
            Part tank = v.parts[0];
            // With the Ablator still full, the tiles stay white and no streak is shown.
            Reenter(v);
            Assert.All(Bins(tank), m => Assert.Equal(Color.white, m.color));
            Assert.DoesNotContain(Streaks(tank), r => r.enabled);
            Ablator(v).amount = 40;
            Reenter(v);
            // A used Ablator pushes the red channel above 1.2.
            Assert.All(Bins(tank), m => Assert.True(m.color.r > 1.2f));
            Assert.Contains(Streaks(tank), r => r.enabled);
        }

        [Fact]
        public void The_char_is_shared_across_the_vessels_decals_and_its_streaks_run_with_the_flow()
        {
            Vessel v = Fly(TwoDecals);
            Part tank = v.parts[0];
            // only the first decal's ablator was used, and the flow came up from below
            Ablator(v, 1).amount = 20;
            // Five steps with the flow rising from below and across +x.
            Reenter(v, 5, velocity: new Vector3d(2000, -2000, 0));
            // Every bin on the tank is charred, including those of the decal whose Ablator is
            // untouched, so the char is shared across the vessel.
            Assert.All(Bins(tank), m => Assert.True(m.color.r > 1.2f));
            MeshRenderer[] streaks = Streaks(tank);
            // At least one streak is on the -x side, where the second decal sits.
            Assert.Contains(streaks, r => r.bounds.center.x < 0);
            foreach (MeshRenderer r in streaks)
            {
                Mesh mesh = r.GetComponent<MeshFilter>().sharedMesh;
                Vector3[] at = mesh.vertices;
                Vector2[] uv = mesh.uv;
                // Finds the highest and the lowest vertex of the streak mesh.
                int top = Array.IndexOf(at, at.OrderBy(p => p.y).Last()), bottom = Array.IndexOf(at, at.OrderBy(p => p.y).First());
                // The UV v coordinate rises with height, so each streak runs upward with the flow.
                Assert.True(uv[top].y > uv[bottom].y);
            }
        }

        [Fact]
        public void Hot_tiles_glow_by_the_ramp_and_cool_after()
        {
            // The glow ramp is dark at 1000 K and (1, 0.5, 0.2, 1) at 1200 K.
            Vessel v = Fly(saved: "glowRamp = 1000 0 0 0 0; 1200 1 0.5 0.2 1");
            Part tank = v.parts[0];
            Reenter(v);
            // A skin of 1200 K sits on the top key, so the emissive colour is exactly that key.
            Assert.All(Bins(tank), m => Assert.Equal(new Color(1f, 0.5f, 0.2f, 1f), m.GetColor("_EmissiveColor")));
            Reenter(v, skin: 300, flux: 0);
            // After one cold step the red is still above 0.5, so the glow fades over time instead
            // of following the skin at once.
            Assert.All(Bins(tank), m => Assert.True(m.GetColor("_EmissiveColor").r > 0.5f));
            // After 150 cold steps the glow is nearly gone.
            Reenter(v, 150, skin: 300, flux: 0);
            Assert.All(Bins(tank), m => Assert.True(m.GetColor("_EmissiveColor").r < 0.01f));
        }

        // ---- tile shedding

        [Fact]
        public void With_shedding_on_a_low_ablator_sheds_tiles_a_twentieth_at_a_time()
        {
            // Both shedding flags are loaded from the saved fields.
            Vessel v = Fly(saved: "tileShedding = True\n tileSheddingInit = True");
            ModuleAblativeDecal decal = Decal(v);
            int full = decal.tileCount, shed = Posted("shedding_msg");
            // 15 % left: half the shortfall below 30 %, a quarter of that lost
            Ablator(v).amount = 15;
            Reenter(v, 3);
            // Losses move in twentieths: 0.10 at 15% and 0.20 at 5% below.
            Assert.Equal(0.10f, decal.battleLoss, 4);
            Assert.True(decal.tileCount < full);
            // Each step up in loss posts one shedding message.
            Assert.Equal(shed + 1, Posted("shedding_msg"));
            Ablator(v).amount = 5;
            Reenter(v, 3);
            Assert.Equal(0.20f, decal.battleLoss, 4);
            Assert.Equal(shed + 2, Posted("shedding_msg"));
        }

        [Fact]
        public void A_skin_near_its_limit_sheds_too_and_with_shedding_off_nothing_is_shed()
        {
            Vessel v = Fly(saved: "tileShedding = True\n tileSheddingInit = True");
            Reenter(v, skin: 1900);
            // Even with the Ablator full, a skin of 1900 K against the tank's 2000 K limit sheds
            // 0.15.
            Assert.Equal(0.15f, Decal(v).battleLoss, 4);
            // A second craft without shedding: at 5% Ablator and 1900 K it keeps every tile.
            v = Fly();
            int full = Decal(v).tileCount, shed = Posted("shedding_msg");
            Ablator(v).amount = 5;
            Reenter(v, 3, skin: 1900);
            Assert.Equal(0f, Decal(v).battleLoss);
            Assert.Equal(full, Decal(v).tileCount);
            Assert.Equal(shed, Posted("shedding_msg"));
        }

        // ---- EVA repair

        // An EVA kerbal, the active vessel, with the given parts in its inventory.
        static Vessel Kerbal(string trait, params string[] inventory)
        {
            // A body part stands in for the kerbal, with an inventory added to hold the stored
            // part names.
            Part body = Craft.MakePart("kerbalEVA", Craft.Cylinder(0.3f, 1f, 8, 1));
            body.AddModule(ConfigNode.Parse("MODULE { name = ModuleInventoryPart }").nodes[0]);
            body.FindModuleImplementing<ModuleInventoryPart>().storedParts.AddRange(inventory);
            Vessel eva = new GameObject("kerbal").AddComponent<Vessel>();
            eva.isEVA = true;
            eva.rootPart = body;
            eva.parts.Add(body);
            body.vessel = eva;
            var kerbal = new ProtoCrewMember { trait = trait };
            // Only an engineer is given the RepairSkill effect.
            if (trait == "Engineer") kerbal.effects.Add(typeof(Experience.Effects.RepairSkill));
            eva.crew.Add(kerbal);
            // Each call makes its kerbal the active vessel, and RepairTiles is called after it.
            FlightGlobals.ActiveVessel = eva;
            return eva;
        }

        [Fact]
        public void An_engineer_on_EVA_restores_the_lost_tiles_and_the_ablator()
        {
            // The tile count of a craft with no loss, kept for comparison.
            int full = Fly().parts[1].FindModuleImplementing<ModuleAblativeDecal>().tileCount;
            // The loss is loaded as a saved field, so the craft starts with fewer tiles.
            Vessel v = Fly(saved: "battleLoss = 0.2");
            ModuleAblativeDecal decal = Decal(v);
            Assert.True(decal.tileCount < full);
            Ablator(v).amount = 30;
            int repaired = Posted("eva_repaired");
            Kerbal("Engineer");
            decal.RepairTiles();
            Assert.Equal(0f, decal.battleLoss);
            // The repair refills the Ablator to its capacity of 100.
            Assert.Equal(100, Ablator(v).amount);
            Assert.Equal(full, decal.tileCount);
            Assert.Equal(repaired + 1, Posted("eva_repaired"));
        }

        [Fact]
        public void Repair_needs_an_engineer_and_in_career_a_kit_from_the_kerbals_inventory()
        {
            Vessel v = Fly(saved: "battleLoss = 0.2", mode: Game.Modes.CAREER);
            ModuleAblativeDecal decal = Decal(v);
            int engineer = Posted("eva_needEngineer"), kit = Posted("eva_needKit");
            // A pilot is turned away even while carrying a kit.
            Kerbal("Pilot", "evaRepairKit");
            decal.RepairTiles();
            Assert.Equal(engineer + 1, Posted("eva_needEngineer"));
            Kerbal("Engineer");
            decal.RepairTiles();
            // An engineer with no kit is turned away in career, and the loss stays.
            Assert.Equal(kit + 1, Posted("eva_needKit"));
            Assert.Equal(0.2f, decal.battleLoss);
            Vessel eva = Kerbal("Engineer", "evaRepairKit", "evaRepairKit");
            decal.RepairTiles();
            Assert.Equal(0f, decal.battleLoss);
            // The repair uses one of the two kits.
            Assert.Single(eva.rootPart.FindModuleImplementing<ModuleInventoryPart>().storedParts);
        }

        [Fact]
        public void The_repair_shows_outside_sandbox_while_tiles_or_ablator_are_missing()
        {
            bool Shown(Vessel v)
            {
                // Steps 13 frames before reading whether the RepairTiles button is shown.
                for (int i = 0; i < 13; i++) Frame.Step();
                return Decal(v).Events["RepairTiles"].active;
            }
            Vessel sandbox = Fly(saved: "battleLoss = 0.2");
            // In sandbox the button stays hidden, even with tiles lost.
            Assert.False(Shown(sandbox));
            Vessel career = Fly(mode: Game.Modes.CAREER);
            Assert.False(Shown(career));
            // Once 10% of the Ablator is missing, the button shows in career.
            Ablator(career).amount = 90;
            Assert.True(Shown(career));
            career = Fly(saved: "battleLoss = 0.2", mode: Game.Modes.CAREER);
            Assert.True(Shown(career));
        }

        // ---- part death and vessel changes

        [Fact]
        public void The_decal_dies_with_its_parent()
        {
            Vessel v = Fly();
            Part decal = v.parts[1];
            // Only the tank is killed; the decal goes with it.
            v.parts[0].Die();
            Frame.Step();
            // Unity's == treats the destroyed part as null.
            Assert.True(decal == null);
            Assert.Empty(v.parts);
        }

        [Fact]
        public void A_target_lost_or_split_off_is_dropped_and_the_cover_rebuilt()
        {
            Vessel v = Fly(FinAndAntenna);
            ModuleAblativeDecal decal = Decal(v);
            Part fin = v.parts[2];
            Assert.Equal(2, decal.partsCovered);
            // When a covered fin dies, one step later it is no longer covered.
            fin.Die();
            Frame.Step();
            Assert.Equal(1, decal.partsCovered);

            v = Fly(FinAndAntenna);
            decal = Decal(v);
            fin = v.parts[2];
            // One step on the fresh craft before the split.
            Frame.Step();
            // the fin's decoupler fires: it leaves the tank for a vessel of its own
            v.parts[0].children.Remove(fin);
            fin.parent = null;
            fin.transform.SetParent(null, true);
            v.parts.Remove(fin);
            fin.vessel = new GameObject("debris").AddComponent<Vessel>();
            // The event is fired for the vessel the fin left.
            GameEvents.onVesselWasModified.Fire(v);
            Frame.Step();
            Assert.Equal(1, decal.partsCovered);
        }

        static Collider[] TileColliders(Part decal) => decal.GetComponentsInChildren<Collider>(true)
            .Where(c => c.gameObject.name == "AblativeDecalCollider").ToArray();

        /// <summary>
        /// Holds only if every tile collider ignores every collider on the other part.
        /// </summary>
        static bool Ignored(Part decal, Part other) => TileColliders(decal).All(t =>
            other.FindModelComponents<Collider>().All(c => Physics.GetIgnoreCollision(t, c)));

        [Fact]
        public void The_tiles_do_not_collide_with_the_decals_children_the_parts_on_them_or_a_wheeled_target()
        {
            Vessel v = Fly(() =>
            {
                Part[] ship = FinAndAntenna();
                // A light stuck onto the decal part itself.
                return ship.Append(Stuck("light", ship[1], Vector3.zero)).ToArray();
            });
            Part decal = v.parts[1];
            Assert.NotEmpty(TileColliders(decal));
            Assert.True(Ignored(decal, v.parts[4]));   // the light on the decal
            Assert.True(Ignored(decal, v.parts[3]));   // the antenna on the tiles
            Assert.False(Ignored(decal, v.parts[0]));  // the tank and the fin they cover
            Assert.False(Ignored(decal, v.parts[2]));
            v = Fly(() =>
            {
                Part[] ship = Craft.DecalOnTank();
                // A wheel module on the tank makes the tiles ignore the tank too.
                ship[0].AddModule(ConfigNode.Parse("MODULE { name = ModuleWheelBase }").nodes[0]);
                return ship;
            });
            Assert.True(Ignored(v.parts[1], v.parts[0]));
        }

        [Fact]
        public void Parts_joined_in_flight_stop_colliding_with_the_tiles_once_the_game_says_so()
        {
            Vessel v = Fly();
            Part tank = v.parts[0], decal = v.parts[1];
            // One step so the craft is settled before parts are joined.
            Frame.Step();
            // a part docked onto the decal: the game asks for the collisions to be ignored again
            Part light = Stuck("light", decal, Vector3.zero);
            // The game's collision-ignore event; two steps follow before the check.
            GameEvents.OnCollisionIgnoreUpdate.Fire();
            Frame.Step();
            Frame.Step();
            Assert.True(Ignored(decal, light));
            // a part attached onto the tiles: the vessel changed, its targets did not
            Part antenna = Stuck("antenna", tank, new Vector3(Craft.Radius, -0.7f, 0f));
            // The antenna is put on the vessel and into its part list before the event fires.
            antenna.vessel = v;
            v.parts.Add(antenna);
            GameEvents.onVesselWasModified.Fire(v);
            // Checked right after the event, with no step in between.
            Assert.True(Ignored(decal, antenna));
            Reenter(v);
            // The new antenna on the tiles also gives up its share of the flux.
            Assert.True(antenna.thermalExposedFlux < 0);
        }
    }
}
