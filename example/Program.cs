// The start: the game's part, once. Loads GameData, covers a tank with a decal in the editor,
// applies a preset through the editor window, then flies the craft through a reentry. Every
// number printed is read from the plug-in.
using System;
using System.Linq;
using AblatorDecals;
using KSP.UI.Screens;
using UnityEngine;

namespace AblatorDecals.Example
{
    public static class Program
    {
        public static void Main()
        {
            Craft.LoadGame();

            // Editor: the decal on the tank's side builds its cover in the background.
            Part[] ship = Craft.Editor(Craft.DecalOnTank);
            var decal = ship[1].FindModuleImplementing<ModuleAblativeDecal>();
            PartResource ablator = ship[1].Resources.Get("Ablator");
            if (!Craft.StepUntil(() => decal.tileCount > 0)) throw new Exception("the editor build never came in");
            Console.WriteLine("== editor");
            Console.WriteLine($"tiles {decal.tileCount}, covered {decal.coveredArea:F2} m², tile mass {decal.tileMass}");
            Console.WriteLine($"ablator {ablator.amount:F1} / {ablator.maxAmount:F1}");
            Console.WriteLine($"part mass +{decal.GetModuleMass(0f, ModifierStagingSituation.DEFAULT):F4} t, cost +{decal.GetModuleCost(0f, ModifierStagingSituation.DEFAULT):F0}");

            // The editor window: open it, pick a preset and apply it to every decal.
            Craft.EditorAddons<MonoBehaviour>();
            Frame.Step();
            ApplicationLauncher.Instance.buttons.Single().SetTrue();
            GUILayout.QueueInput(KSP.Localization.Localizer.Format("#LOC_AblatorDecals_preset_shuttle"));
            Frame.Step();
            int before = decal.tileCount;
            GUILayout.QueueInput(KSP.Localization.Localizer.Format("#LOC_AblatorDecals_app_applyAll"));
            Frame.Step();
            Craft.StepUntil(() => decal.tileCount != before);
            Console.WriteLine("== editor window: preset \"shuttle\", apply to all");
            Console.WriteLine($"pattern {decal.pattern}, finish {ship[1].FindModuleImplementing<ModuleAblativeDecalFinish>().finish}, tile size {decal.tileSize} m, thickness {decal.thickness} m, tiles {decal.tileCount}");

            // Flight: the craft is launched; each fixed step the game sets what a reentry gives,
            // and its thermal step takes the flux handed to the tank's skin.
            Vessel vessel = Craft.Launch(ship, Craft.DecalOnTank);
            Part tank = vessel.parts[0];
            decal = vessel.parts[1].FindModuleImplementing<ModuleAblativeDecal>();
            ablator = vessel.parts[1].Resources.Get("Ablator");
            double start = ablator.amount;
            for (int i = 0; i < 500; i++)
            {
                vessel.srf_velocity = new Vector3d(2000, 0, 0);   // the decal's side leads
                vessel.atmDensity = 0.01;
                tank.skinTemperature = 1200;
                tank.thermalConvectionFlux = 400;
                tank.thermalExposedFlux = 0;
                Frame.Step();
            }
            Console.WriteLine("== reentry, 10 s");
            Console.WriteLine($"facing {decal.facing:P0}, absorbing {decal.absorbed:F0} kW, energy {decal.energyAbsorbed:F2} MJ");
            Console.WriteLine($"ablator {start:F1} -> {ablator.amount:F1}, status {decal.thermalStatus}, flux handed to the tank's skin {tank.thermalExposedFlux:F0} kW");
            Console.WriteLine("screen messages: " + (ScreenMessages.posted.Count == 0 ? "none" : string.Join(" | ", ScreenMessages.posted)));
        }
    }
}
