using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AblatorDecals;
using AblatorDecals.Example;
using UnityEngine;
using Xunit;

namespace AblatorDecals.Tests
{
    // The cover's branches for the kinds of part around the decal, each on a craft that has one,
    // made as the game makes it: the stock module the build looks for, a model with meshes, and
    // a clip where the build samples one.
    public class CoverBranchTests : IDisposable
    {
        public CoverBranchTests() { Craft.LoadGame(); }

        // The game loads GameData once a run, and the module keeps the cover and window configs it
        // parsed; a test that loads its own GameData leaves them to be parsed again.
        public void Dispose()
        {
            ParseConfigsAgain();
            if (root != null) Directory.Delete(root, true);
        }

        string root;

        static void ParseConfigsAgain()
        {
            foreach (string cache in new[] { "covers", "windows" })
                typeof(ModuleAblativeDecal).GetField(cache, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        // A box mesh about centre, each face split n by n.
        static Mesh Box(Vector3 half, Vector3 centre, int n = 2)
        {
            var (pos, tri) = TestMeshes.Box(half, n, centre);
            return new Mesh { name = "box", vertices = pos, triangles = tri };
        }

        // The mesh's faces whose centre passes 'keep'; 'inward' turns them to face in.
        static Mesh Keep(Mesh mesh, Func<Vector3, bool> keep, bool inward = false)
        {
            Vector3[] pos = mesh.vertices;
            int[] tri = mesh.triangles;
            var kept = new List<int>();
            for (int i = 0; i < tri.Length; i += 3)
                if (keep((pos[tri[i]] + pos[tri[i + 1]] + pos[tri[i + 2]]) / 3f))
                    kept.AddRange(inward ? new[] { tri[i], tri[i + 2], tri[i + 1] } : new[] { tri[i], tri[i + 1], tri[i + 2] });
            return new Mesh { name = mesh.name, vertices = pos, triangles = kept.ToArray() };
        }

        // A transform of the part's model (or under another), drawing the mesh if there is one.
        static Transform Piece(Part p, string name, Mesh mesh, Transform under = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(under ?? p.transform.Find("model"), false);
            if (mesh != null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse"));
            }
            return go.transform;
        }

        static PartModule Module(Part p, string values) => p.AddModule(ConfigNode.Parse("MODULE { name = " + values + " }").nodes[0]);

        // A clip "deploy" on the part's model, for the curves of its moving pieces.
        static AnimationState Clip(Part p) => p.transform.Find("model").gameObject.AddComponent<Animation>().AddClip("deploy");

        // The part as its clip shows it at t, as the game leaves a deployed or retracted part.
        static void Pose(Part p, float t)
        {
            Animation anim = p.FindModelAnimators("deploy")[0];
            AnimationState clip = anim["deploy"];
            clip.enabled = true; clip.weight = 1f; clip.normalizedTime = t;
            anim.Sample();
            clip.enabled = false;
        }

        static Vector3 OnHull(float deg, float y) => new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad), 0f, Mathf.Sin(deg * Mathf.Deg2Rad)) * Craft.Radius + new Vector3(0f, y, 0f);

        // The decal glued to the parent with its saved settings, as a craft file loads them.
        static Part[] DecalOn(Part parent, Vector3 at, Vector3 normal, string settings = "")
        {
            Part decal = Craft.MakeDecal();
            decal.FindModuleImplementing<ModuleAblativeDecal>().Load(ConfigNode.Parse("tileSize = 0.2\n" + settings));
            Craft.Attach(decal, parent, at, normal);
            return new[] { parent, decal };
        }

        static Part[] DecalOnTank(string settings = "", Part tank = null) => DecalOn(tank ?? Craft.MakeParent(), OnHull(0f, 0f), Vector3.right, settings);

        static ModuleAblativeDecal Build(Part[] ship)
        {
            var decal = ship[1].FindModuleImplementing<ModuleAblativeDecal>();
            Assert.True(Craft.StepUntil(() => decal.tileCount > 0));
            return decal;
        }

        // The tile vertices hosted under a transform, in the space of 'space'.
        static List<Vector3> Tiles(Transform under, Transform space) =>
            under.GetComponentsInChildren<AblativeDecalTilesMarker>(true).SelectMany(m =>
            {
                Mesh mesh = m.GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Vector3[0] : mesh.vertices.Select(v => space.InverseTransformPoint(m.transform.TransformPoint(v))).ToArray();
            }).ToList();

        [Fact]
        public void A_glued_flap_gets_tiles_riding_on_it_and_a_glued_intake_keeps_its_mouth_bare()
        {
            Transform flap = null, mouth = null;
            Part[] ship = Craft.Editor(() =>
            {
                Part[] c = DecalOnTank();
                Part fin = Craft.MakePart("fin", Box(new Vector3(0.02f, 0.15f, 0.2f), new Vector3(0f, 0.15f, 0f)));
                Module(fin, "ModuleControlSurface\n transformName = ctrlSrf");
                flap = Piece(fin, "ctrlSrf", Box(new Vector3(0.02f, 0.1f, 0.1f), new Vector3(0f, 0f, -0.1f)));
                flap.localPosition = new Vector3(0f, 0.15f, -0.2f);
                Craft.Attach(fin, c[0], OnHull(30f, 0f), OnHull(30f, 0f));
                // a duct whose mouth, open ahead of the intake transform, is a recess with walls facing in
                Part intake = Craft.MakePart("intake", Keep(Box(new Vector3(0.1f, 0.1f, 0.2f), new Vector3(0f, 0.1f, 0f), 1), q => q.z < 0.19f));
                Piece(intake, "mouth", Keep(Box(new Vector3(0.08f, 0.08f, 0.1f), new Vector3(0f, 0.1f, 0.1f), 1), q => q.z < 0.19f, true));
                mouth = Piece(intake, "Intake", null);
                mouth.localPosition = new Vector3(0f, 0.1f, 0.2f);
                Module(intake, "ModuleResourceIntake\n intakeTransformName = Intake");
                Craft.Attach(intake, c[0], OnHull(-30f, 0f), OnHull(-30f, 0f));
                return c.Append(fin).Append(intake).ToArray();
            });
            Build(ship);

            // the flap's tiles hang under its transform and lie on its faces
            List<Vector3> onFlap = Tiles(flap, flap);
            Assert.NotEmpty(onFlap);
            Assert.All(onFlap, q => Assert.True(Mathf.Abs(q.x) < 0.04f && Mathf.Abs(q.y) < 0.12f && q.z > -0.22f && q.z < 0.02f));
            // the intake's own cover, hosted on it, lies on its outside and none in its mouth
            List<Vector3> onIntake = Tiles(ship[3].transform, mouth);
            Assert.NotEmpty(onIntake);
            Assert.DoesNotContain(onIntake, q => Mathf.Abs(q.x) < 0.079f && Mathf.Abs(q.y) < 0.079f && q.z < 0.001f && q.z > -0.2f);
        }

        // A radial bay on Y: a frame band at each end and, between them, two half-cylinder doors
        // that the clip slides out along X; at its start the doors are open, though the module
        // says 0 is closed.
        [Fact]
        public void A_radial_bay_is_skinned_with_its_doors_closed_and_they_are_left_open()
        {
            Transform[] doors = null;
            Part[] ship = Craft.Editor(() =>
            {
                Part bay = Craft.MakePart("serviceBay", new Mesh());
                foreach (float y in new[] { 1.125f, -1.125f })
                    Piece(bay, "frame", Craft.Cylinder(Craft.Radius, 0.25f, 32, 1)).localPosition = new Vector3(0f, y, 0f);
                AnimationState clip = Clip(bay);
                doors = new[] { 1f, -1f }.Select(side =>
                {
                    Transform door = Piece(bay, "door", Keep(Craft.Cylinder(Craft.Radius, 2f, 32, 4), q => q.x * side > 0f && Mathf.Abs(q.y) < 0.99f));
                    clip.AddCurve(door, new Vector3(side, 0f, 0f), Quaternion.identity, Vector3.zero, Quaternion.identity);
                    return door;
                }).ToArray();
                Module(bay, "ModuleAnimateGeneric\n animationName = deploy");
                Module(bay, "ModuleCargoBay\n DeployModuleIndex = 0\n closedPosition = 0");
                Pose(bay, 0f);
                return DecalOn(bay, OnHull(0f, 0f), Vector3.right);
            });
            var decal = Build(ship);

            Assert.Equal(new[] { 1f, -1f }, doors.Select(d => d.localPosition.x));
            // the frame and each door get a skin of their own, each counted as one tile
            Assert.Equal(3, decal.tileCount);
            // the doors are skinned where they close, and no face inside the door radius is
            List<Vector3> v = Tiles(ship[0].transform, ship[0].transform);
            Assert.Contains(v, q => Mathf.Abs(q.y) < 0.9f && new Vector2(q.x, q.z).magnitude < 1.3f);
            Assert.DoesNotContain(v, q => new Vector2(q.x, q.z).magnitude < 1.2f);
        }

        // An mk2-like bay: a hull open along +X over a cavity, two doors over the opening that the
        // clip swings out about their hinges; the decal sits on a door.
        [Fact]
        public void A_bay_with_a_cavity_keeps_it_bare_and_covers_its_doors_closed()
        {
            Transform[] doors = null;
            Part[] ship = Craft.Editor(() =>
            {
                Part bay = Craft.MakePart("mk2CargoBayS", Keep(Box(new Vector3(0.6f, 1f, 0.6f), Vector3.zero, 4), q => q.x < 0.59f));
                Piece(bay, "cavity", Keep(Box(new Vector3(0.5f, 0.9f, 0.5f), new Vector3(0.1f, 0f, 0f), 4), q => q.x < 0.59f, true));
                AnimationState clip = Clip(bay);
                doors = new[] { 1f, -1f }.Select(side =>
                {
                    Transform hinge = Piece(bay, "door", null);
                    hinge.localPosition = new Vector3(0.6f, 0f, side * 0.6f);
                    Piece(bay, "panel", Box(new Vector3(0.02f, 1f, 0.3f), new Vector3(0.02f, 0f, -side * 0.3f)), hinge);
                    clip.AddCurve(hinge, hinge.localPosition, Quaternion.identity, hinge.localPosition, Quaternion.AngleAxis(side * 100f, Vector3.up));
                    return hinge;
                }).ToArray();
                Module(bay, "ModuleAnimateGeneric\n animationName = deploy");
                Module(bay, "ModuleCargoBay\n DeployModuleIndex = 0\n closedPosition = 0");
                Pose(bay, 1f);
                return DecalOn(bay, new Vector3(0.64f, 0f, 0.3f), Vector3.right);
            });
            Build(ship);

            Assert.All(doors, d => Assert.True(Mathf.Abs(d.localRotation.y) > 0.7f));
            List<Vector3> v = Tiles(ship[0].transform, ship[0].transform);
            Assert.Contains(v, q => q.x > 0.62f && q.x < 0.7f && Mathf.Abs(q.z) < 0.58f);
            Assert.DoesNotContain(v, q => q.x < 0.58f && q.x > -0.41f && Mathf.Abs(q.z) < 0.5f && Mathf.Abs(q.y) < 0.9f);
        }

        // A shielded port stacked on the tank's top: a short body and two shield plates over it
        // that the clip slides apart.
        [Fact]
        public void A_shielded_port_has_its_shield_tiled_over_closed_and_left_open()
        {
            Transform[] doors = null;
            Part[] ship = Craft.Editor(() =>
            {
                Part[] c = DecalOnTank();
                Part port = Craft.MakePart("dockingPortShielded", Craft.Cylinder(0.35f, 0.3f, 16, 1));
                port.transform.Find("model").localPosition = new Vector3(0f, 0.15f, 0f);
                AnimationState clip = Clip(port);
                doors = new[] { 1f, -1f }.Select(side =>
                {
                    Transform door = Piece(port, "shield", Box(new Vector3(0.175f, 0.02f, 0.35f), new Vector3(side * 0.175f, 0.17f, 0f)));
                    clip.AddCurve(door, Vector3.zero, Quaternion.identity, new Vector3(side * 0.4f, 0f, 0f), Quaternion.identity);
                    return door;
                }).ToArray();
                Module(port, "ModuleAnimateGeneric\n animationName = deploy");
                Module(port, "ModuleDockingNode\n deployAnimationController = 0\n deployAnimationTarget = 1");
                Pose(port, 1f);
                port.transform.SetParent(c[0].transform, false);
                port.transform.localPosition = new Vector3(0f, Craft.Height / 2f, 0f);
                port.parent = c[0];
                port.attachMode = AttachModes.STACK;
                c[0].children.Add(port);
                port.attachNodes.Add(new AttachNode { id = "bottom", nodeType = AttachNode.NodeType.Stack, orientation = Vector3.down, attachedPart = c[0] });
                c[0].attachNodes.First(n => n.id == "top").attachedPart = port;
                return c.Append(port).ToArray();
            });
            Build(ship);

            Assert.Equal(new[] { 0.4f, -0.4f }, doors.Select(d => d.localPosition.x));
            // the closed shield's top, seen from above, lies under tiles nearly everywhere
            var tops = new List<(Vector3 a, Vector3 b, Vector3 c)>();
            foreach (var m in ship[0].GetComponentsInChildren<AblativeDecalTilesMarker>(true))
            {
                Mesh mesh = m.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                Vector3[] p = mesh.vertices.Select(q => ship[2].transform.InverseTransformPoint(m.transform.TransformPoint(q))).ToArray();
                int[] t = mesh.triangles;
                for (int i = 0; i < t.Length; i += 3)
                    if (p[t[i]].y > 0.335f && p[t[i + 1]].y > 0.335f && p[t[i + 2]].y > 0.335f) tops.Add((p[t[i]], p[t[i + 1]], p[t[i + 2]]));
            }
            float Side(Vector3 a, Vector3 b, float x, float z) => (b.x - a.x) * (z - a.z) - (b.z - a.z) * (x - a.x);
            int bare = 0, all = 0;
            for (float x = -0.33f; x <= 0.33f; x += 0.02f)
                for (float z = -0.33f; z <= 0.33f; z += 0.02f, all++)
                    if (!tops.Any(k => new[] { Side(k.a, k.b, x, z), Side(k.b, k.c, x, z), Side(k.c, k.a, x, z) } is var d && (d.All(e => e >= 0) || d.All(e => e <= 0))))
                        bare++;
            Assert.True(bare < all / 100, bare + " of " + all + " bare");
        }

        // A gear below the decal: a housing on the hull and a leg that, retracted (the start of
        // the clip), lies along the hull, and deployed stands out with its wheel at the end.
        static Part[] GearCraft(bool deployed)
        {
            Part[] c = DecalOnTank();
            Part gear = Craft.MakePart("gear", Box(new Vector3(0.15f, 0.05f, 0.25f), new Vector3(0f, 0.05f, 0f)));
            gear.srfAttachNode = new AttachNode { id = "srfAttach", nodeType = AttachNode.NodeType.Surface, orientation = Vector3.down };
            Transform leg = Piece(gear, "leg", Box(new Vector3(0.05f, 0.05f, 0.2f), new Vector3(0f, 0.05f, 0.2f)));
            leg.localPosition = new Vector3(0f, 0.1f, -0.2f);
            Transform wheel = Piece(gear, "wheel", Box(new Vector3(0.05f, 0.1f, 0.1f), Vector3.zero), leg);
            wheel.localPosition = new Vector3(0f, 0.05f, 0.5f);
            Clip(gear).AddCurve(leg, leg.localPosition, Quaternion.identity, leg.localPosition, Quaternion.AngleAxis(-90f, Vector3.right));
            ((ModuleWheelBase)Module(gear, "ModuleWheelBase\n radius = 0.15")).wheelColliderHost = wheel;
            Module(gear, "ModuleWheelDeployment\n animationStateName = deploy\n animationTrfName = model\n deployedPosition = 1");
            Pose(gear, deployed ? 1f : 0f);
            Craft.Attach(gear, c[0], OnHull(0f, -0.7f), Vector3.right);
            return c.Append(gear).ToArray();
        }

        [Fact]
        public void Gear_is_covered_retracted_as_its_own_group_and_in_flight_no_tile_collider_is_in_its_wheel()
        {
            Part[] ship = Craft.Editor(() => GearCraft(true));
            Build(ship);
            Transform leg = ship[2].transform.Find("model/leg");
            Assert.Equal(-0.7071f, leg.localRotation.x, 3);
            // the leg's own tiles: its face toward the hull when retracted stays bare, the one away is covered
            List<Vector3> onLeg = Tiles(leg, leg).Where(q => Mathf.Abs(q.x) < 0.04f && q.z > 0.02f && q.z < 0.38f).ToList();
            Assert.Contains(onLeg, q => q.y > 0.1f);
            Assert.DoesNotContain(onLeg, q => q.y < -0.005f);

            Vessel vessel = Craft.Flight(() => GearCraft(false));
            Transform wheel = vessel.parts[2].transform.Find("model/leg/wheel");
            var inWheel = new Bounds(wheel.position, Vector3.one * 0.3f);
            List<Collider> colliders = vessel.parts[0].GetComponentsInChildren<Collider>(true).Where(k => k.name == "AblativeDecalCollider").ToList();
            Assert.NotEmpty(colliders);
            Assert.DoesNotContain(colliders, k => k.bounds.Intersects(inWheel));
        }

        // A GameData root of the test's own: the shipped data, the cfg text and pre-made cover files.
        void GameRoot(string cfg, params (string file, TileResult cover)[] covers)
        {
            string shipped = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "AblatorDecals");
            root = Path.Combine(Path.GetTempPath(), "AblatorDecalsTests-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(root, "GameData", "AblatorDecals");
            foreach (string f in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(data, Path.GetRelativePath(shipped, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            File.WriteAllText(Path.Combine(data, "Test.cfg"), cfg);
            Directory.CreateDirectory(Path.Combine(data, "Covers"));
            foreach (var (file, cover) in covers)
                using (FileStream s = File.Create(Path.Combine(data, "Covers", file))) CoverMesh.Write(s, cover);
            KSPUtil.ApplicationRootPath = root;
            ParseConfigsAgain();
        }

        [Fact]
        public void Rcs_thrusters_hatches_and_windows_of_the_parent_stay_bare()
        {
            Vector3 rcs = OnHull(45f, 0.6f), hatch = OnHull(-45f, -0.3f), window = OnHull(0f, -0.8f);
            GameRoot("ABLATORDECAL_COVER { part = podTank\n keepRcs = true }\n" +
                FormattableString.Invariant($"ABLATORDECAL_WINDOWS {{ part = podTank\n WINDOW {{ center = {window.x}, {window.y}, {window.z}\n size = 0.3, 0.3, 0.3 }} }}"));
            Part[] ship = Craft.Editor(() =>
            {
                Part tank = Craft.MakeParent("podTank");
                Module(tank, "ModuleRCS\n thrusterTransformName = RCSthruster");
                Piece(tank, "RCSthruster", null).localPosition = rcs;
                Transform h = Piece(tank, "hatch", null);
                h.localPosition = hatch;
                h.localRotation = Quaternion.LookRotation(new Vector3(hatch.x, 0f, hatch.z));
                h.gameObject.tag = "Airlock";
                h.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.5f, 0.05f);
                return DecalOnTank("", tank);
            });
            Build(ship);

            List<Vector3> v = Tiles(ship[0].transform, ship[0].transform);
            foreach (Vector3 c in new[] { rcs, hatch, window })
            {
                Assert.DoesNotContain(v, q => (q - c).magnitude < 0.08f);
                Assert.Contains(v, q => (q - c).magnitude < 0.4f);
            }
        }

        [Fact]
        public void A_cover_config_keeps_the_tiles_in_its_planes_and_regions_and_a_premade_cover_is_read()
        {
            // one triangle in the parent's space, on its +X side below the middle
            var premade = new TileResult { TileCount = 1, CoveredArea = 0.5f, Colliders = new TileBuilder.Box[0], Parts = new[] { new PartTiles
            {
                Vertices = new[] { new Vector3(1.3f, -1f, -0.5f), new Vector3(1.3f, -1f, 0.5f), new Vector3(1.3f, 0f, 0f) },
                Normals = new[] { Vector3.right, Vector3.right, Vector3.right }, Uvs = new Vector2[3],
                BinTriangles = new[] { new[] { 0, 2, 1 } }, BinNormals = new[] { Vector3.right }, BinAreas = new[] { 0.5f },
                JointTriangles = new int[0], BackTriangles = new int[0], TileAreaVectors = new[] { Vector3.right * 0.5f }, CoveredArea = 0.5f
            } } };
            // below y = -0.5 all round, and a square on the +X side about y = 0.5
            GameRoot("ABLATORDECAL_COVER { part = coverTank\n PLANE { normal = 0, 1, 0\n point = 0, -0.5, 0 }\n" +
                " REGION { origin = 0, 0.5, 0\n u = 0, 0, 1\n v = 0, 1, 0\n loop = -0.3 -0.3, 0.3 -0.3, 0.3 0.3, -0.3 0.3\n domain = -1, 0, 0, 0, 0, 0 } }",
                ("coverTank_Hex.bin", premade));

            // no pre-made cover for squares: the cover is built
            Part[] ship = Craft.Editor(() => DecalOnTank("pattern = Square", Craft.MakeParent("coverTank")));
            var decal = Build(ship);
            List<Vector3> v = Tiles(ship[0].transform, ship[0].transform);
            Assert.Contains(v, q => q.y < -0.6f && q.x < 0f);
            Assert.Contains(v, q => q.y > 0.3f);
            Assert.All(v, q => Assert.True(q.y < -0.45f || q.x > 0f && Mathf.Abs(q.z) < 0.35f && Mathf.Abs(q.y - 0.5f) < 0.35f));
            Assert.True(decal.Fields["tileSize"].guiActiveEditor);

            ship = Craft.Editor(() => DecalOnTank("", Craft.MakeParent("coverTank")));
            decal = Build(ship);
            Assert.Equal(1, decal.tileCount);
            Assert.Equal(0.5, decal.coveredArea, 4);
            v = Tiles(ship[0].transform, ship[0].transform);
            Assert.Equal(3, v.Count);
            Assert.All(premade.Parts[0].Vertices, p => Assert.Contains(v, q => (q - p).magnitude < 1e-4f));
            Assert.False(decal.Fields["tileSize"].guiActiveEditor);
        }

        [Fact]
        public void An_unlimited_cover_is_cut_at_the_stack_nodes_a_limited_one_keeps_its_size_and_coverHeight_cuts_it()
        {
            // the tank's top node sits below its top, as under a rounded end
            Part[] ship = Craft.Editor(() =>
            {
                Part tank = Craft.MakeParent();
                tank.attachNodes.First(n => n.id == "top").position = new Vector3(0f, 0.8f, 0f);
                return DecalOnTank("", tank);
            });
            Build(ship);
            List<Vector3> v = Tiles(ship[0].transform, ship[0].transform);
            Assert.All(v, q => Assert.InRange(q.y, -1.26f, 0.81f));
            Assert.Contains(v, q => q.y > 0.75f);
            Assert.Contains(v, q => q.x < 0f);

            ship = Craft.Editor(() => DecalOnTank("areaLimited = true\n width = 1\n height = 0.6"));
            Build(ship);
            v = Tiles(ship[0].transform, ship[0].transform);
            Assert.All(v, q => Assert.True(Mathf.Abs(q.y) <= 0.7f && Mathf.Abs(q.z) <= 0.4f));

            ship = Craft.Editor(() => DecalOnTank("coverHeight = 30"));
            Build(ship);
            v = Tiles(ship[0].transform, ship[0].transform);
            // 30 % of the tank's depth from the decal's side: x from 1.25 down to 0.5
            Assert.All(v, q => Assert.True(q.x > 0.47f));
            Assert.Contains(v, q => q.x < 0.6f);
        }

        [Fact]
        public void A_barrel_gets_tiles_on_its_hull_of_revolution_and_a_parent_with_flaps_never_does()
        {
            foreach (bool flaps in new[] { false, true })
            {
                Part[] ship = Craft.Editor(() =>
                {
                    // a twelve-sided barrel: its flats lie 3.4 % inside the round hull
                    Part tank = Craft.MakePart("barrel", Craft.Cylinder(Craft.Radius, Craft.Height, 12, 8));
                    if (flaps)
                    {
                        Module(tank, "ModuleControlSurface\n transformName = ctrlSrf");
                        Piece(tank, "ctrlSrf", Box(new Vector3(0.3f, 0.02f, 0.2f), Vector3.zero)).localPosition = new Vector3(-1.5f, 0f, 0f);
                    }
                    return DecalOnTank("", tank);
                });
                var decal = Build(ship);
                float nearest = Tiles(ship[0].transform, ship[0].transform).Where(q => Mathf.Abs(q.y) < 1f).Min(q => new Vector2(q.x, q.z).magnitude);
                Assert.Equal(!flaps, decal.smoothHull);
                if (flaps) Assert.True(nearest < 1.215f, nearest.ToString());
                else Assert.True(nearest > 1.22f, nearest.ToString());
            }
        }
    }
}
