/*
 * Runs the example craft on the game's clock. In the editor, the decal must tile its parent, fill
 * its ablator and price its mass and cost by covered area. After launch, repeated reentry frames
 * must move heat off the tank's skin and spend ablator to match. xUnit builds a new instance for
 * each test, so the game is reloaded before each one, and parallel runs are turned off because the
 * state is shared.
 */
using System.Linq;
using AblatorDecals;
using AblatorDecals.Example;
using UnityEngine;
using Xunit;

// The game's objects, scene and clock are shared, so the tests that use them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AblatorDecals.Tests
{
    // The start's two paths, through the example's own craft.
    public class StartTests
    {
        public StartTests() { Craft.LoadGame(); }

        [Fact]
        public void In_the_editor_the_decal_covers_its_parent_and_prices_the_cover()
        {
            Part[] ship = Craft.Editor(Craft.DecalOnTank);
            var decal = ship[1].FindModuleImplementing<ModuleAblativeDecal>();
            // Tiling happens over frames, so the clock is stepped until tiles appear, and
            // StepUntil's result shows whether they did.
            Assert.True(Craft.StepUntil(() => decal.tileCount > 0));
            Assert.InRange(decal.coveredArea, 1.0, ship[0].exposedArea);
            Assert.Equal(decal.coveredArea * decal.massPerArea, decal.GetModuleMass(1f, ModifierStagingSituation.DEFAULT), 4);
            Assert.Equal(decal.coveredArea * decal.costPerArea, decal.GetModuleCost(100f, ModifierStagingSituation.DEFAULT), 2);
            PartResource ablator = ship[1].Resources.Get("Ablator");
            // Capacity is covered area × thickness × unitsPerCubicMeter, and the part starts full.
            Assert.Equal(decal.coveredArea * decal.thickness * decal.unitsPerCubicMeter, ablator.maxAmount, 6);
            Assert.Equal(ablator.maxAmount, ablator.amount);
        }

        [Fact]
        public void In_a_reentry_the_tiles_burn_ablator_for_the_heat_they_take_off_the_skin()
        {
            Part[] ship = Craft.Editor(Craft.DecalOnTank);
            // The decal has to tile in the editor before launch, or there would be no cover to
            // absorb heat.
            Craft.StepUntil(() => ship[1].FindModuleImplementing<ModuleAblativeDecal>().tileCount > 0);
            Vessel v = Craft.Launch(ship, Craft.DecalOnTank);
            Part tank = v.parts[0];
            var decal = v.parts[1].FindModuleImplementing<ModuleAblativeDecal>();
            PartResource ablator = v.parts[1].Resources.Get("Ablator");
            PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition("Ablator");
            // kJPerUnit is loss factor × specific heat × density, and the check after the loop
            // expects the units spent to equal energyAbsorbed × 1000 / kJPerUnit.
            double start = ablator.amount, kJPerUnit = decal.pyrolysisLossFactor * def.specificHeatCapacity * def.density;
            Assert.True(start > 0);
            for (int i = 0; i < 50; i++)
            {
                // These are set again before every step because the frame overwrites the exposed
                // flux, and it must start each frame at zero.
                v.srf_velocity = new Vector3d(2000, 0, 0);
                v.atmDensity = 0.01;
                tank.skinTemperature = 1200;
                tank.thermalConvectionFlux = 400;
                tank.thermalExposedFlux = 0;
                Frame.Step();
            }
            Assert.True(decal.absorbed > 0);
            // The decal writes the negative of what it absorbed into the tank's exposed flux.
            Assert.Equal(-decal.absorbed, tank.thermalExposedFlux, 6);
            Assert.Equal(decal.energyAbsorbed * 1000 / kJPerUnit, start - ablator.amount, 6);
            Assert.True(ablator.amount < start);
        }
    }
}
