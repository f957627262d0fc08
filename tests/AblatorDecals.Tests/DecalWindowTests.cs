/*
 * Drives DecalWindow in the test host's editor, one frame at a time. Each test builds a two-tank
 * ship whose first decal differs from the defaults, steps one frame, and then presses the launcher
 * button that is there afterwards. It then queues GUI input by localized label and steps again so
 * the window takes it. Asserts read both decals' modules, the editor's backup count, the anchor
 * renderers, the input locks and the launcher's buttons.
 */
using System.Linq;
using AblatorDecals.Example;
using KSP.Localization;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    // The editor window, as the player uses it: the launcher button, then its controls.
    public class DecalWindowTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the game is loaded again before every one.
        /// </summary>
        public DecalWindowTests() { Craft.LoadGame(); }

        static ModuleAblativeDecal Decal(Part p) => EditorJobTests.Decal(p);
        static string Finish(Part p) => p.FindModuleImplementing<ModuleAblativeDecalFinish>().finish;
        /// <summary>
        /// Controls are found by their shown text, so labels are looked up through the localizer
        /// with the mod's key prefix.
        /// </summary>
        static string Text(string key) => Localizer.Format("#LOC_AblatorDecals_" + key);

        // Two decals on two stacked tanks, the first set up apart from the defaults.
        static Part[] TwoTanks()
        {
            Part[] ship = EditorJobTests.TwoTanks();
            // ship[1] and ship[3] hold the two decals.
            ModuleAblativeDecal first = Decal(ship[1]);
            first.pattern = "Square";
            ship[1].FindModuleImplementing<ModuleAblativeDecalFinish>().finish = "Steel";
            first.tileSize = 0.3f;
            first.thickness = 0.04f;
            first.tileShedding = first.tileSheddingInit = true;
            return ship;
        }

        // The editor with the window's addon, its button pressed.
        static (Part[] ship, DecalWindow window) Open()
        {
            Part[] ship = Craft.Editor(TwoTanks);
            DecalWindow window = Craft.EditorAddons<DecalWindow>().Single();
            Frame.Step();
            // Toggling the button on opens the window.
            ApplicationLauncher.Instance.buttons.Single().SetTrue();
            return (ship, window);
        }

        [Fact]
        public void Opened_from_its_button_the_window_applies_the_first_decals_setup_to_all_with_one_undo_step()
        {
            (Part[] ship, _) = Open();
            // Queued input is taken on the next frame, when the window draws the control with this
            // label.
            GUILayout.QueueInput(Text("app_applyAll"));
            Frame.Step();
            ModuleAblativeDecal other = Decal(ship[3]);
            // The second decal takes every setting of the first, including the finish, which is
            // kept on a separate module.
            Assert.Equal(("Square", "Steel", 0.3f, 0.04f, true), (other.pattern, Finish(ship[3]), other.tileSize, other.thickness, other.tileShedding));
            // Applying to the whole ship saves one backup, not one per part.
            Assert.Equal(1, EditorLogic.fetch.backups);
        }

        [Fact]
        public void The_launcher_button_is_added_once()
        {
            Open();
            // Firing the launcher-ready event again must not add a second button.
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Assert.Single(ApplicationLauncher.Instance.buttons);
        }

        [Fact]
        public void A_preset_sets_pattern_and_finish_and_resets_size_and_thickness()
        {
            (Part[] ship, _) = Open();
            GUILayout.QueueInput(Text("preset_shuttle_white"));
            Frame.Step();
            GUILayout.QueueInput(Text("app_applyAll"));
            Frame.Step();
            // The preset puts size 0.1 and thickness 0.025 back, even though the first decal
            // started at 0.3 and 0.04.
            Assert.All(new[] { ship[1], ship[3] }, p =>
                Assert.Equal(("Square", "White", 0.1f, 0.025f), (Decal(p).pattern, Finish(p), Decal(p).tileSize, Decal(p).thickness)));
        }

        [Fact]
        public void The_controls_set_what_apply_to_all_hands_on()
        {
            (Part[] ship, _) = Open();
            GUILayout.QueueInput(Text("pattern_hex"));
            GUILayout.QueueInput(Text("finish_ceramic"));
            // The typed values 0.2012 and 0.0504 come back as 0.2 and 0.05, so they are rounded
            // somewhere between input and apply-to-all.
            GUILayout.QueueInput(Text("tileSize"), 0.2012f);
            GUILayout.QueueInput(Text("thickness"), 0.0504f);
            GUILayout.QueueInput(Text("app_tileShedding"), false);
            Frame.Step();
            GUILayout.QueueInput(Text("app_applyAll"));
            Frame.Step();
            Assert.All(new[] { ship[1], ship[3] }, p =>
                Assert.Equal(("Hex", "Ceramic", 0.2f, 0.05f, false), (Decal(p).pattern, Finish(p), Decal(p).tileSize, Decal(p).thickness, Decal(p).tileShedding)));
        }

        [Fact]
        public void Highlight_all_shows_every_decals_anchor()
        {
            (Part[] ship, _) = Open();
            MeshRenderer[] anchors = new[] { ship[1], ship[3] }.Select(p => p.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "AblativeDecalAnchor")).ToArray();
            // With the window open and highlighting off, both anchor renderers stay disabled.
            Frame.Step();
            Assert.All(anchors, a => Assert.False(a.enabled));
            GUILayout.QueueInput(Text("app_highlightAll"), true);
            Frame.Step();
            Frame.Step();
            Assert.All(anchors, a => Assert.True(a.enabled));
        }

        [Fact]
        public void The_input_lock_is_held_only_while_the_pointer_is_over_the_window()
        {
            (_, DecalWindow window) = Open();
            // (400, 150) lies over the window and (10, 10) lies off it.
            Event.current.mousePosition = new Vector2(400f, 150f);
            Frame.Step();
            Assert.True(InputLockManager.lockStack.ContainsKey("AblatorDecalsWindow"));
            Event.current.mousePosition = new Vector2(10f, 10f);
            Frame.Step();
            Assert.Empty(InputLockManager.lockStack);
            Event.current.mousePosition = new Vector2(400f, 150f);
            Frame.Step();
            // Closing from the button frees the lock at once, with no frame stepped.
            ApplicationLauncher.Instance.buttons.Single().SetFalse();
            Assert.Empty(InputLockManager.lockStack);
            ApplicationLauncher.Instance.buttons.Single().SetTrue();
            Frame.Step();
            Assert.NotEmpty(InputLockManager.lockStack);
            // Destroying the window's object frees the lock and removes its launcher button.
            Object.Destroy(window.gameObject);
            Frame.Step();
            Assert.Empty(InputLockManager.lockStack);
            Assert.Empty(ApplicationLauncher.Instance.buttons);
            // Event.current outlives this test, so the pointer is put back for the next one.
            Event.current.mousePosition = Vector2.zero;
        }
    }
}
