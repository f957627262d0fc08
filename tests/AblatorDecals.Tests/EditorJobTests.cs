/*
 * Drives ModuleAblativeDecal and ModuleAblativeDecalFinish through the editor's entry points and
 * checks what shows on the tiles, on the Ablator resource and on the module fields. Each test
 * hands a fixture (Coarse, Pair, TwoTanks, TwoDecalsOnTank or an inline one) to Craft.Editor and
 * waits for a first build with Built. It then acts in one of several ways: setting a field through
 * Change, firing a GameEvents event, calling a button method directly or loading a ConfigNode.
 * Afterwards it polls with Craft.StepUntil until the effect appears, or asserts that it does not
 * appear. Tiles are found only by the object name "AblativeDecalTiles", so every check depends on
 * that name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AblatorDecals.Example;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    // The decal's editor jobs, each as the game calls it: the part window's field callbacks, the
    // [KSPEvent] buttons, the construction events and the saved nodes.
    public class EditorJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Craft.LoadGame runs before each test.
        /// </summary>
        public EditorJobTests() { Craft.LoadGame(); }

        /// <summary>
        /// In every fixture here a parent part comes first and its decal follows it, so ship[1] is
        /// normally the decal and ship[0] its tank.
        /// </summary>
        internal static ModuleAblativeDecal Decal(Part p) => p.FindModuleImplementing<ModuleAblativeDecal>();

        // The example's decal on its tank, with coarse tiles so the builds stay quick.
        static Part[] Coarse()
        {
            // Craft.DecalOnTank returns the tank at index 0 and the decal at index 1; the tests
            // below rely on that order.
            Part[] ship = Craft.DecalOnTank();
            Decal(ship[1]).tileSize = 0.25f;
            return ship;
        }

        // Two coarse decals on the tank's opposite sides, placed as one symmetry pair.
        static Func<Part[]> Pair(SymmetryMethod method) => () =>
        {
            Part tank = Craft.MakeParent(), a = Craft.MakeDecal(), b = Craft.MakeDecal();
            Craft.Attach(a, tank, new Vector3(Craft.Radius, 0f, 0f), Vector3.right);
            Craft.Attach(b, tank, new Vector3(-Craft.Radius, 0f, 0f), -Vector3.right);
            // Each part lists the other, because the tests expect a field changed on either decal
            // to reach the other one.
            a.symmetryCounterparts.Add(b);
            b.symmetryCounterparts.Add(a);
            a.symMethod = b.symMethod = method;
            Decal(a).tileSize = Decal(b).tileSize = 0.25f;
            return new[] { tank, a, b };
        };

        // As the part window does: the control sets the field, then calls its onFieldChanged.
        static void Change(PartModule m, string name, object value)
        {
            FieldInfo f = m.GetType().GetField(name);
            // The previous value is read before the new one is set, because onFieldChanged
            // receives that old value as its second argument.
            object old = f.GetValue(m);
            f.SetValue(m, value);
            // uiControlEditor is the control the editor scene uses, so the callback runs as it
            // would from the part window.
            m.Fields[name].uiControlEditor.onFieldChanged(m.Fields[name], old);
        }

        static bool Built(params ModuleAblativeDecal[] decals) => Craft.StepUntil(() => decals.All(d => d.tileCount > 0));

        /// <summary>
        /// includeInactive is true, so tile objects that are switched off are still found.
        /// </summary>
        static MeshRenderer[] Tiles(Part decal)
            => decal.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "AblativeDecalTiles").ToArray();

        /// <summary>
        /// Collects the vertices of all tile meshes into one array, so an order-sensitive
        /// SequenceEqual can tell whether any tile moved.
        /// </summary>
        static Vector3[] TileVertices(Part decal) => Tiles(decal).SelectMany(r => r.GetComponent<MeshFilter>().sharedMesh.vertices).ToArray();

        /// <summary>
        /// Reads only the first tile renderer and its first material. The texture name carries both
        /// the pattern and the finish, as in "AblatorDecals/Textures/SquareWhite".
        /// </summary>
        static string TileTexture(Part decal) => Tiles(decal).First().sharedMaterials[0].mainTexture.name;

        [Theory]
        [InlineData(SymmetryMethod.Mirror, -30f)]
        [InlineData(SymmetryMethod.Radial, 30f)]
        public void A_geometry_tweak_rebuilds_the_tiles_and_the_counterpart_takes_a_copy(SymmetryMethod method, float copiedAngle)
        {
            Part[] ship = Craft.Editor(Pair(method));
            ModuleAblativeDecal a = Decal(ship[1]), b = Decal(ship[2]);
            // Both decals must finish their first build before anything changes, so that the tile
            // counts below describe that build.
            Assert.True(Built(a, b));
            int tilesA = a.tileCount, tilesB = b.tileCount;
            // Both changes go through a's callbacks only; b is never touched directly.
            Change(a, "tileSize", 0.4f);
            Change(a, "patternAngle", 30f);
            // These asserts run with no frame stepped, so the copy onto the counterpart must
            // happen inside the callback, while the rebuild comes later.
            Assert.Equal(0.4f, b.tileSize);
            Assert.Equal(copiedAngle, b.patternAngle);
            // Each decal must rebuild with its new tile count, not only the one that was edited.
            Assert.True(Craft.StepUntil(() => a.tileCount != tilesA && b.tileCount != tilesB));
            // The Ablator capacity follows coveredArea × thickness × unitsPerCubicMeter, checked
            // to 6 places. For example, 2 m² × 0.05 m × 1000 gives 100 units.
            Assert.Equal(a.coveredArea * a.thickness * a.unitsPerCubicMeter, ship[1].Resources.Get("Ablator").maxAmount, 6);
        }

        [Fact]
        public void The_pattern_and_finish_choosers_change_the_tiles_and_their_texture()
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            var finish = ship[1].FindModuleImplementing<ModuleAblativeDecalFinish>();
            Assert.True(Built(m));
            // This is the tile count of the starting pattern, before the chooser changes it.
            int hex = m.tileCount;
            Change(m, "pattern", "Square");
            Assert.True(Craft.StepUntil(() => m.tileCount != hex));
            // Switching the pattern changes the texture while the finish stays Black.
            Assert.Equal("AblatorDecals/Textures/SquareBlack", TileTexture(ship[1]));
            // finishUi belongs to ModuleAblativeDecal, but the chosen value lands on
            // ModuleAblativeDecalFinish.finish at once. Only the texture waits for the steps.
            Change(m, "finishUi", "White");
            Assert.Equal("White", finish.finish);
            Assert.True(Craft.StepUntil(() => TileTexture(ship[1]) == "AblatorDecals/Textures/SquareWhite"));
        }

        // The shipped data with its Steel textures turned off.
        static void SteelOff()
        {
            // The copy goes to a fixed folder under the temp path, so each run writes over what
            // the last one left.
            string from = Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), root = Path.Combine(Path.GetTempPath(), "AblatorDecalsSteelOff");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // GetRelativePath keeps each file's subfolder under the copied GameData.
                string to = Path.Combine(root, "GameData", Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // In each Textures.cfg, every "finish = Steel" line gets "enabled = false" added
                // after it. Every other file is copied as it is, with overwrite on so an existing
                // copy does not throw.
                if (Path.GetFileName(file) == "Textures.cfg") File.WriteAllText(to, File.ReadAllText(file).Replace("finish = Steel", "finish = Steel\nenabled = false"));
                else File.Copy(file, to, true);
            }
            // Pointing the root path at the copy makes the game read the edited data.
            KSPUtil.ApplicationRootPath = root;
        }

        [Theory]
        [InlineData("Black", new[] { "Black", "Ceramic", "White" })]
        [InlineData("Steel", new[] { "Black", "Ceramic", "White", "Steel" })]
        public void The_finish_chooser_offers_the_enabled_finishes_and_keeps_a_slot_for_the_saved_one(string saved, string[] offered)
        {
            // SteelOff runs before Craft.Editor, so the editor loads the data with Steel switched
            // off.
            SteelOff();
            Part[] ship = Craft.Editor(() =>
            {
                Part[] s = Coarse();
                s[1].FindModuleImplementing<ModuleAblativeDecalFinish>().finish = saved;
                return s;
            });
            // The options are compared in order. The three enabled finishes come first, and a
            // saved finish that is switched off is added after them.
            Assert.Equal(offered, ((UI_ChooseOption)Decal(ship[1]).Fields["finishUi"].uiControlEditor).options);
            // The saved finish is kept as it is, even when it is switched off.
            Assert.Equal(saved, ship[1].FindModuleImplementing<ModuleAblativeDecalFinish>().finish);
        }

        [Fact]
        public void Weathering_recolours_the_decal_and_its_counterpart_at_once()
        {
            Part[] ship = Craft.Editor(Pair(SymmetryMethod.Mirror));
            ModuleAblativeDecal a = Decal(ship[1]), b = Decal(ship[2]);
            Assert.True(Built(a, b));
            // Reads the _Color tint of the first tile material.
            Color Tint(Part p) => Tiles(p).First().sharedMaterials[0].GetColor("_Color");
            Assert.Equal(Color.white, Tint(ship[1]));
            Change(a, "weathering", 100f);
            // The counterpart takes the new weathering value through the field callback.
            Assert.Equal(100f, b.weathering);
            // No frame is stepped before these asserts, so the recolour must happen inside the
            // callback, on both decals.
            Assert.NotEqual(Color.white, Tint(ship[1]));
            Assert.Equal(Tint(ship[1]), Tint(ship[2]));
        }

        [Fact]
        public void Shuffle_gives_the_decal_and_its_counterpart_new_seeds_and_a_new_layout()
        {
            Part[] ship = Craft.Editor(Pair(SymmetryMethod.Mirror));
            ModuleAblativeDecal a = Decal(ship[1]), b = Decal(ship[2]);
            Assert.True(Built(a, b));
            int seedA = a.seed, seedB = b.seed;
            // Keeps the UVs of the first tile mesh from before the shuffle, as the layout to
            // compare against.
            Vector2[] uv = Tiles(ship[1]).First().GetComponent<MeshFilter>().sharedMesh.uv;
            // Called directly, as the part window's button would call it.
            a.Shuffle();
            // Both seeds change, the counterpart's as well as the decal's own.
            Assert.NotEqual(seedA, a.seed);
            Assert.NotEqual(seedB, b.seed);
            Assert.True(Craft.StepUntil(() => !Tiles(ship[1]).First().GetComponent<MeshFilter>().sharedMesh.uv.SequenceEqual(uv)));
        }

        // Two decals on two stacked tanks.
        internal static Part[] TwoTanks()
        {
            // Two independent Coarse fixtures, each a tank with its own decal.
            Part[] low = Coarse(), high = Coarse();
            // The transform is reparented without keeping its world position, so the localPosition
            // set below is measured from the lower tank.
            high[0].transform.SetParent(low[0].transform, false);
            high[0].transform.localPosition = new Vector3(0f, Craft.Height, 0f);
            // The parent link and the children list are set both ways, as in the editor's part
            // tree.
            high[0].parent = low[0];
            low[0].children.Add(high[0]);
            // The result is ordered lower tank, lower decal, upper tank, upper decal; the test
            // below reads the decals at indices 1 and 3.
            return low.Concat(high).ToArray();
        }

        [Fact]
        public void Copy_settings_to_all_hands_the_setup_to_every_other_decal_with_one_undo_step()
        {
            Part[] ship = Craft.Editor(TwoTanks);
            ModuleAblativeDecal a = Decal(ship[1]), b = Decal(ship[3]);
            a.pattern = "Square";
            ship[1].FindModuleImplementing<ModuleAblativeDecalFinish>().finish = "White";
            // These fields are set directly, with no callbacks, so only CopySettingsToAll can
            // carry them over to b.
            a.tileSize = 0.3f; a.thickness = 0.05f; a.maxWrap = 60f; a.coverHeight = 50f;
            a.tileGap = 0.005f; a.weathering = 40f; a.tileShedding = true;
            a.CopySettingsToAll();
            Assert.Equal(("Square", "White", 0.3f, 0.05f), (b.pattern, ship[3].FindModuleImplementing<ModuleAblativeDecalFinish>().finish, b.tileSize, b.thickness));
            Assert.Equal((60f, 50f, 0.005f, 40f, true), (b.maxWrap, b.coverHeight, b.tileGap, b.weathering, b.tileShedding));
            // The whole copy counts as a single undo step, not one step per decal.
            Assert.Equal(1, EditorLogic.fetch.backups);
            // The count in the message leaves out the source decal.
            Assert.Equal("Settings copied to 1 decals", ScreenMessages.posted.Last());
        }

        [Fact]
        public void Copy_settings_onto_no_other_decal_stores_no_undo_step()
        {
            Part[] ship = Craft.Editor(Coarse);
            Decal(ship[1]).CopySettingsToAll();
            // With no target there is no undo step, but the message is still posted with a count
            // of 0.
            Assert.Equal(0, EditorLogic.fetch.backups);
            Assert.Equal("Settings copied to 0 decals", ScreenMessages.posted.Last());
        }

        /// <summary>
        /// ConfigNode.Parse returns a root node, and the MODULE block is its first child.
        /// </summary>
        static ConfigNode Node(string text) => ConfigNode.Parse(text).nodes[0];

        [Fact]
        public void A_node_loaded_after_the_build_is_adopted_and_rebuilt()
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            var finish = ship[1].FindModuleImplementing<ModuleAblativeDecalFinish>();
            Assert.True(Built(m));
            int before = m.tileCount;
            // The node has a width and a height but no areaLimited value.
            m.Load(Node("MODULE\n{\nname = ModuleAblativeDecal\nwidth = 1\nheight = 1\n}"));
            // Loading dimensions without areaLimited turns the area limit on.
            Assert.True(m.areaLimited);
            // The load alone brings a rebuild, with no construction event fired.
            Assert.True(Craft.StepUntil(() => m.tileCount != before));
            finish.Load(Node("MODULE\n{\nname = ModuleAblativeDecalFinish\nfinish = Steel\n}"));
            // The Steel finish on the starting pattern shows as the HexSteel texture.
            Assert.True(Craft.StepUntil(() => TileTexture(ship[1]) == "AblatorDecals/Textures/HexSteel"));
            // A finish that no texture offers falls back to the first enabled one.
            finish.Load(Node("MODULE\n{\nname = ModuleAblativeDecalFinish\nfinish = Gold\n}"));
            Assert.Equal("Black", finish.finish);
            // A saved area limit is kept.
            m.Load(Node("MODULE\n{\nname = ModuleAblativeDecal\nwidth = 1\nareaLimited = False\n}"));
            Assert.False(m.areaLimited);
        }

        [Theory]
        [InlineData("AblatorDecals/Textures/HexSteel", "Steel")]
        [InlineData("Somewhere/Else", "Black")]
        public void A_legacy_texture_name_becomes_the_finish_once(string textureName, string finish)
        {
            Part[] ship = Craft.Editor(() =>
            {
                Part[] s = Coarse();
                // The legacy node is loaded inside the fixture, before the editor takes the ship.
                Decal(s[1]).Load(Node("MODULE\n{\nname = ModuleAblativeDecal\ntextureName = " + textureName + "\n}"));
                return s;
            });
            // A known texture path gives its finish, for example HexSteel gives Steel. An unknown
            // path gives Black.
            Assert.Equal(finish, ship[1].FindModuleImplementing<ModuleAblativeDecalFinish>().finish);
            // textureName is emptied once it has been converted, and the test expects this to keep
            // the conversion from happening again.
            Assert.Equal("", Decal(ship[1]).textureName);
        }

        [Theory]
        [InlineData(SymmetryMethod.Mirror, -20f)]
        [InlineData(SymmetryMethod.Radial, 20f)]
        public void A_mirrored_copy_gets_the_opposite_pattern_angle(SymmetryMethod method, float copied)
        {
            Part[] ship = Craft.Editor(Pair(method));
            ModuleAblativeDecal a = Decal(ship[1]), b = Decal(ship[2]);
            // Both start at 20, so only the copy step can change b.
            a.patternAngle = b.patternAngle = 20f;
            // The game calls the original with its new copy.
            a.OnWasCopied(b, true);
            // Under Mirror the copy's angle is negated to -20; under Radial it stays at 20. The
            // original keeps its 20 either way.
            Assert.Equal(copied, b.patternAngle);
            Assert.Equal(20f, a.patternAngle);
        }

        /// <summary>
        /// Fires the editor's construction event for the given part.
        /// </summary>
        static void Fire(ConstructionEventType type, Part p) => GameEvents.onEditorPartEvent.Fire(type, p);

        // The player picks the part off its parent.
        static void Detach(Part p)
        {
            // Both sides of the link are cleared, and the transform is released with its world
            // position kept, before the event fires. Handlers therefore see a part with no parent.
            p.parent.children.Remove(p);
            p.parent = null;
            p.transform.SetParent(null, true);
            Fire(ConstructionEventType.PartDetached, p);
        }

        [Fact]
        public void Detaching_the_decal_stops_covering_and_attaching_it_again_rebuilds()
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            Assert.True(Built(m));
            // Records the coverage before the decal is detached.
            double area = m.coveredArea;
            Detach(ship[1]);
            Assert.True(Craft.StepUntil(() => m.partsCovered == 0));
            // The decal goes back at the same point and normal it had before.
            Craft.Attach(ship[1], ship[0], new Vector3(Craft.Radius, 0f, 0f), Vector3.right);
            Fire(ConstructionEventType.PartAttached, ship[1]);
            Assert.True(Craft.StepUntil(() => m.partsCovered == 1));
            // After reattaching, coverage returns to the first build's area, to 4 places.
            Assert.Equal(area, m.coveredArea, 4);
        }

        // A crew cabin's hatches are tiled over by default; a choice made on one parent stays
        // while the decal stays on it, and a new parent sets the defaults afresh.
        [Fact]
        public void The_hatch_and_window_defaults_follow_the_parent()
        {
            Part[] ship = Craft.Editor(() =>
            {
                // The decal sits on a part named mk3CrewCabin. The third part is a plain parent
                // that nothing is attached to.
                Part cabin = Craft.MakeParent("mk3CrewCabin"), decal = Craft.MakeDecal();
                Craft.Attach(decal, cabin, new Vector3(Craft.Radius, 0f, 0f), Vector3.right);
                return new[] { cabin, decal, Craft.MakeParent() };
            });
            ModuleAblativeDecal m = Decal(ship[1]);
            // On the cabin, the hatches are not kept by default.
            Assert.False(m.keepHatches);
            // The player's choice about windows goes through the field callback.
            Change(m, "keepWindows", false);
            Detach(ship[1]);
            Craft.Attach(ship[1], ship[0], new Vector3(Craft.Radius, 0f, 0f), Vector3.right);
            // Reattaching to the same cabin keeps the windows choice.
            Fire(ConstructionEventType.PartAttached, ship[1]);
            Assert.False(m.keepWindows);
            Detach(ship[1]);
            Craft.Attach(ship[1], ship[2], new Vector3(Craft.Radius, 0f, 0f), Vector3.right);
            // A different parent sets both keep flags back to true.
            Fire(ConstructionEventType.PartAttached, ship[1]);
            Assert.True(m.keepHatches && m.keepWindows);
        }

        [Theory]
        [InlineData(ConstructionEventType.PartOffset)]
        [InlineData(ConstructionEventType.PartRotating)]
        public void Moving_the_decal_rebuilds(ConstructionEventType type)
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            Assert.True(Built(m));
            Vector3[] before = TileVertices(ship[1]);
            // Moves the decal 0.5 up or turns it 30° about the up axis, without firing any event.
            if (type == ConstructionEventType.PartOffset) ship[1].transform.localPosition += new Vector3(0f, 0.5f, 0f);
            else ship[1].transform.localRotation *= Quaternion.AngleAxis(30f, Vector3.up);
            // Without the event nothing is rebuilt.
            Assert.False(Craft.StepUntil(() => !TileVertices(ship[1]).SequenceEqual(before), 30));
            // Only the matching construction event starts the rebuild.
            Fire(type, ship[1]);
            Assert.True(Craft.StepUntil(() => !TileVertices(ship[1]).SequenceEqual(before)));
        }

        // Widens the tank's mesh where it stands, as a variant or a restored ship would.
        static void Widen(Part tank)
        {
            // Changes the first MeshFilter's shared mesh in place.
            Mesh mesh = tank.GetComponentsInChildren<MeshFilter>()[0].sharedMesh;
            // Scales x and z by 1.2 and leaves y alone, which widens the radius by 20% without
            // firing any event.
            mesh.vertices = mesh.vertices.Select(v => new Vector3(v.x * 1.2f, v.y, v.z * 1.2f)).ToArray();
        }

        [Theory]
        [InlineData("undo")]
        [InlineData("redo")]
        [InlineData("variant")]
        public void Undo_redo_and_a_parent_variant_rebuild_over_the_new_surface(string what)
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            Assert.True(Built(m));
            double area = m.coveredArea;
            Widen(ship[0]);
            // The widened mesh alone does not bring a rebuild; one of the three events below is
            // needed.
            Assert.False(Craft.StepUntil(() => m.coveredArea != area, 30));
            if (what == "undo") GameEvents.onEditorUndo.Fire(EditorLogic.fetch.ship);
            else if (what == "redo") GameEvents.onEditorRedo.Fire(EditorLogic.fetch.ship);
            else GameEvents.onVariantApplied.Fire(ship[0], new PartVariant());
            // The new coverage must exceed the old by more than 10%. With a 20% wider radius, an
            // area of 2 would need to pass 2.2.
            Assert.True(Craft.StepUntil(() => m.coveredArea > area * 1.1));
        }

        [Fact]
        public void Holding_another_part_turns_the_tile_colliders_off_and_holds_rebuilds_until_it_is_let_go()
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            Assert.True(Built(m));
            // Finds the tile colliders by their name prefix, including inactive ones.
            Collider[] colliders = ship[1].GetComponentsInChildren<Collider>(true).Where(c => c.name.StartsWith("AblativeDecal")).ToArray();
            Assert.NotEmpty(colliders);
            // Holding any part at all is enough; the part here is not attached to anything.
            EditorLogic.SelectedPart = Craft.MakeParent("held");
            int tiles = m.tileCount;
            Change(m, "tileSize", 0.4f);
            // While it is held, the rebuild waits.
            Assert.False(Craft.StepUntil(() => m.tileCount != tiles, 30));
            // The colliders stay off for as long as the part is held.
            Assert.All(colliders, c => Assert.False(c.enabled));
            EditorLogic.SelectedPart = null;
            // A single step after the part is let go turns the colliders back on. The held rebuild
            // then follows.
            Frame.Step();
            Assert.All(colliders, c => Assert.True(c.enabled));
            Assert.True(Craft.StepUntil(() => m.tileCount != tiles));
        }

        [Fact]
        public void A_part_attached_on_the_tiles_is_lifted_onto_their_outer_face()
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            Assert.True(Built(m));
            Part Box(float side)
            {
                // A small cylinder part to stand on the tank's surface.
                Part box = Craft.MakePart("box", Craft.Cylinder(0.1f, 0.1f, 8, 1));
                box.srfAttachNode = new AttachNode { id = "srfAttach", nodeType = AttachNode.NodeType.Surface, orientation = new Vector3(0f, -1f, 0f) };
                // side is 1 on the decal's side and -1 on the bare side. The box goes 0.3 up the
                // tank, with its normal pointing outward.
                Craft.Attach(box, ship[0], new Vector3(side * Craft.Radius, 0.3f, 0f), new Vector3(side, 0f, 0f));
                // The lift happens in response to this attach event.
                Fire(ConstructionEventType.PartAttached, box);
                return box;
            }
            // On the covered side, the box ends at Radius + thickness + surfaceOffset along x, to
            // 3 places.
            Assert.Equal(Craft.Radius + m.thickness + m.surfaceOffset, Box(1f).transform.position.x, 3);
            // The tank's far side is bare, so a part there stays on the hull.
            Assert.Equal(-Craft.Radius, Box(-1f).transform.position.x, 4);
        }

        [Fact]
        public void A_flap_glued_to_the_tank_joins_the_cover_when_the_ship_reports_the_change()
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            Assert.True(Built(m));
            Part flap = Craft.MakePart("flap", Craft.Cylinder(0.2f, 0.3f, 8, 1));
            // ModuleControlSurface makes the flap a part the cover can include, like the fin in
            // the flight tests.
            flap.AddModule(Node("MODULE\n{\nname = ModuleControlSurface\n}"));
            Craft.Attach(flap, ship[0], new Vector3(0.884f, 0.6f, 0.884f), new Vector3(1f, 0f, 1f));
            // The flap is added to the ship's part list before the events fire.
            EditorLogic.fetch.ship.parts.Add(flap);
            Fire(ConstructionEventType.PartAttached, flap);
            // The attach event alone does not add the flap to the cover.
            Assert.False(Craft.StepUntil(() => m.partsCovered == 2, 30));
            GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            // Once the ship-modified event fires, the flap is covered as well, giving two parts.
            Assert.True(Craft.StepUntil(() => m.partsCovered == 2));
        }

        // The second decal is placed after the first, so it is the younger.
        static Part[] TwoDecalsOnTank()
        {
            Part[] ship = Coarse();
            Part young = Craft.MakeDecal();
            Decal(young).tileSize = 0.25f;
            // The younger decal is placed on the same tank a quarter turn round, at +z, after the
            // first.
            Craft.Attach(young, ship[0], new Vector3(0f, 0f, Craft.Radius), Vector3.forward);
            // The result is ordered tank, older decal, younger decal.
            return ship.Append(young).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void The_younger_decal_on_a_covered_tank_is_blocked_until_the_older_leaves(bool deleted)
        {
            Part[] ship = Craft.Editor(TwoDecalsOnTank);
            ModuleAblativeDecal old = Decal(ship[1]), young = Decal(ship[2]);
            Assert.True(Built(old));
            // The younger decal reports the block in its status instead of building.
            Assert.True(Craft.StepUntil(() => young.status == "Surface already covered"));
            Assert.Equal(0, young.tileCount);
            Assert.Contains("Another decal already covers this surface", ScreenMessages.posted);
            // The older one leaves the tank, or is deleted: the younger hears of it and covers it.
            if (deleted) UnityEngine.Object.Destroy(ship[1].gameObject);
            else Detach(ship[1]);
            // The younger decal must both build tiles and cover the tank, without any further
            // action from the test.
            Assert.True(Craft.StepUntil(() => young.tileCount > 0 && young.partsCovered == 1));
            // The blocked status is cleared once the decal covers the tank.
            Assert.Equal("", young.status);
        }

        [Fact]
        public void A_symmetry_counterpart_lays_its_tiles_around_the_older_ones()
        {
            Part[] ship = Craft.Editor(Pair(SymmetryMethod.Mirror));
            ModuleAblativeDecal a = Decal(ship[1]), b = Decal(ship[2]);
            Assert.True(Built(a, b));
            // The counterpart keeps fewer tiles than the older decal, because it leaves out the
            // places the older tiles already take.
            Assert.True(Craft.StepUntil(() => b.tileCount < a.tileCount));
            // Unlike the younger decal above, a symmetry counterpart is not reported as blocked.
            Assert.Equal("", b.status);
        }

        [Fact]
        public void Teardown_unsubscribes_every_event_and_removes_the_tiles()
        {
            Part[] ship = Craft.Editor(Coarse);
            ModuleAblativeDecal m = Decal(ship[1]);
            Assert.True(Built(m));
            // The tile materials are captured before the destroy, so they can be checked
            // afterwards.
            Material[] materials = Tiles(ship[1]).SelectMany(r => r.sharedMaterials).ToArray();
            UnityEngine.Object.Destroy(ship[1].gameObject);
            // Unity runs Destroy at the end of the frame, so one step is needed before the checks.
            Frame.Step();
            // Reads the private handlers field of every static event on GameEvents and looks for
            // any delegate still bound to the destroyed module.
            Assert.Empty(typeof(GameEvents).GetFields().Select(f => f.GetValue(null))
                .SelectMany(e => ((System.Collections.IEnumerable)e.GetType().GetField("handlers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(e)).Cast<Delegate>())
                .Where(d => d.Target == m));
            // Unity's == treats destroyed objects as null, so this shows the materials were
            // destroyed along with the tiles.
            Assert.All(materials, mat => Assert.True(mat == null));
        }

        [Fact]
        public void A_copied_tile_object_without_its_owner_removes_itself()
        {
            Part[] ship = Craft.Editor(Coarse);
            // A copy of the tank carries the tile object, but not the marker's owner.
            var copy = new GameObject("AblativeDecalTiles");
            // The marker is added without any owner set.
            copy.AddComponent<AblativeDecalTilesMarker>();
            MeshRenderer tiles = copy.AddComponent<MeshRenderer>();
            // The copy is placed under the tank's model, where the tiles would be.
            copy.transform.SetParent(ship[0].transform.Find("model"), false);
            Frame.Step();
            // After one step the copy has destroyed itself.
            Assert.True(copy == null);
            // The tank's highlight no longer takes the copy's renderer.
            Assert.DoesNotContain(tiles, ship[0].HighlightRenderer);
        }
    }
}
