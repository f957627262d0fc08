// The game's part, which the game does and the plug-in doesn't: loading GameData, making parts
// from their cfg with simple meshes made in code, attaching them, setting the scene, starting the
// modules and creating the scene's addons, and ticking frames. The example and the tests use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace AblatorDecals.Example
{
    public static class Craft
    {
        public const float Radius = 1.25f, Height = 2.5f;

        // Points the game at the checkout's GameData and registers what the game itself defines:
        // the Ablator resource, the shaders it ships and the loaded plug-in.
        public static void LoadGame()
        {
            string dir = AppContext.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "GameData", "AblatorDecals"))) dir = Path.GetDirectoryName(dir);
            KSPUtil.ApplicationRootPath = dir ?? throw new DirectoryNotFoundException("GameData/AblatorDecals");
            if (PartResourceLibrary.Instance.GetDefinition("Ablator") == null)
                PartResourceLibrary.Instance.resourceDefinitions.Add(new PartResourceDefinition { name = "Ablator", density = 0.001f, specificHeatCapacity = 400f });
            foreach (string s in new[] { "KSP/Diffuse", "KSP/Emissive/Diffuse", "KSP/Emissive/Specular", "KSP/Alpha/Translucent", "Legacy Shaders/Transparent/Diffuse" })
                Shader.Add(s);
            Assembly plugin = typeof(ModuleAblativeDecal).Assembly;
            if (!AssemblyLoader.loadedAssemblies.Any(a => a.assembly == plugin))
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { assembly = plugin });
        }

        // A part with its mesh under a "model" child, as the game gives a part its model.
        public static Part MakePart(string name, Mesh mesh)
        {
            var go = new GameObject(name);
            Part p = go.AddComponent<Part>();
            p.partInfo = new AvailablePart { name = name, partPrefab = p };
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse"));
            model.AddComponent<MeshCollider>().sharedMesh = mesh;
            return p;
        }

        // A capped cylinder standing on Y, the parent to cover, with its top and bottom stack nodes.
        public static Part MakeParent(string name = "tank")
        {
            Part p = MakePart(name, Cylinder(Radius, Height, 32, 8));
            foreach (float y in new[] { Height / 2f, -Height / 2f })
                p.attachNodes.Add(new AttachNode { id = y > 0 ? "top" : "bottom", nodeType = AttachNode.NodeType.Stack,
                    position = new Vector3(0f, y, 0f), orientation = new Vector3(0f, y > 0f ? 1f : -1f, 0f) });
            p.exposedArea = 2f * Mathf.PI * Radius * (Radius + Height);
            return p;
        }

        // The decal part as its cfg describes it: each MODULE node a module with its fields loaded,
        // the RESOURCE node its resource; its own mesh is a thin plate.
        public static Part MakeDecal()
        {
            ConfigNode cfg = GameDatabase.Instance.GetConfigNodes("PART").First(n => n.GetValue("name") == "ablativeDecal");
            Part p = MakePart(cfg.GetValue("name"), Cylinder(0.15f, 0.02f, 12, 1));
            float[] node = cfg.GetValue("node_attach").Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            p.srfAttachNode = new AttachNode { id = "srfAttach", nodeType = AttachNode.NodeType.Surface,
                position = new Vector3(node[0], node[1], node[2]), orientation = new Vector3(node[3], node[4], node[5]) };
            foreach (ConfigNode m in cfg.GetNodes("MODULE")) p.AddModule(m);
            foreach (ConfigNode r in cfg.GetNodes("RESOURCE")) p.Resources.Add(r);
            return p;
        }

        // Surface-attaches child to parent at a point of the parent's frame, its up along the normal.
        public static void Attach(Part child, Part parent, Vector3 at, Vector3 normal)
        {
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = at;
            Vector3 side = Mathf.Abs(normal.normalized.y) < 0.9f ? Vector3.up : Vector3.right;
            child.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(normal, side), normal);
            child.parent = parent;
            child.attachMode = AttachModes.SRF_ATTACH;
            parent.children.Add(child);
            if (child.srfAttachNode != null) child.srfAttachNode.attachedPart = parent;
        }

        // A tank with a decal on its side facing +X.
        public static Part[] DecalOnTank()
        {
            Part tank = MakeParent(), decal = MakeDecal();
            Attach(decal, tank, new Vector3(Radius, 0f, 0f), Vector3.right);
            return new[] { tank, decal };
        }

        // The editor scene loads; the parts made are the ship being edited, and start.
        public static Part[] Editor(Func<Part[]> make, Game.Modes mode = Game.Modes.SANDBOX)
        {
            LoadScene(GameScenes.EDITOR, mode);
            new GameObject("EditorLogic").AddComponent<EditorLogic>();
            Part[] ship = make();
            EditorLogic.fetch.ship.parts.AddRange(ship);
            Start(ship, PartModule.StartState.Editor);
            return ship;
        }

        // The flight scene loads; the parts made are the active vessel, and start.
        public static Vessel Flight(Func<Part[]> make, Game.Modes mode = Game.Modes.SANDBOX)
            => Fly(make, null, mode);

        // Launching the ship: saved as the game saves a craft (persistent fields and resource
        // amounts), then made anew for flight from the same cfg and loaded from the save.
        public static Vessel Launch(Part[] ship, Func<Part[]> make, Game.Modes mode = Game.Modes.SANDBOX)
        {
            var saved = ship.Select(p => (p.Modules.Select(m => { var n = new ConfigNode("MODULE"); m.Save(n); return n; }).ToArray(),
                p.Resources.Select(r => (r.resourceName, r.amount, r.maxAmount)).ToArray())).ToArray();
            return Fly(make, craft =>
            {
                for (int i = 0; i < craft.Length; i++)
                {
                    for (int j = 0; j < saved[i].Item1.Length; j++) craft[i].Modules[j].Load(saved[i].Item1[j]);
                    foreach (var (name, amount, max) in saved[i].Item2)
                    {
                        PartResource r = craft[i].Resources.Get(name);
                        r.amount = amount;
                        r.maxAmount = max;
                    }
                }
            }, mode);
        }

        static Vessel Fly(Func<Part[]> make, Action<Part[]> load, Game.Modes mode)
        {
            LoadScene(GameScenes.FLIGHT, mode);
            Part[] parts = make();
            load?.Invoke(parts);
            Vessel v = new GameObject("vessel").AddComponent<Vessel>();
            v.parts.AddRange(parts);
            v.rootPart = parts[0];
            foreach (Part p in parts) p.vessel = v;
            FlightGlobals.ActiveVessel = v;
            Start(parts, PartModule.StartState.Flying);
            return v;
        }

        static void LoadScene(GameScenes scene, Game.Modes mode)
        {
            Frame.LoadScene();
            HighLogic.LoadedScene = scene;
            HighLogic.CurrentGame = new Game { Mode = mode };
        }

        // As the game starts a scene's parts: every module's OnStart, then every OnStartFinished.
        public static void Start(Part[] parts, PartModule.StartState state)
        {
            foreach (PartModule m in parts.SelectMany(p => p.Modules)) m.OnStart(state);
            foreach (PartModule m in parts.SelectMany(p => p.Modules)) m.OnStartFinished(state);
        }

        // Creates the plug-in's addons for the editor, with the application launcher they use.
        public static T[] EditorAddons<T>() where T : MonoBehaviour
        {
            if (KSP.UI.Screens.ApplicationLauncher.Instance == null)
                new GameObject("ApplicationLauncher").AddComponent<KSP.UI.Screens.ApplicationLauncher>();
            return typeof(ModuleAblativeDecal).Assembly.GetTypes().Where(t => t.IsDefined(typeof(KSPAddon)))
                .Select(t => (T)new GameObject(t.Name).AddComponent(t)).ToArray();
        }

        // Ticks frames until done says so; the editor builds in the background, so frames wait a little.
        public static bool StepUntil(Func<bool> done, int maxFrames = 3000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Frame.Step();
                Thread.Sleep(1);
            }
            return done();
        }

        // A capped cylinder on Y, faces wound outward.
        public static Mesh Cylinder(float radius, float height, int sides, int rings)
        {
            var pos = new List<Vector3>();
            var tri = new List<int>();
            for (int r = 0; r <= rings; r++)
                for (int k = 0; k < sides; k++)
                {
                    float a = 2f * Mathf.PI * k / sides;
                    pos.Add(new Vector3(radius * Mathf.Sin(a), height * ((float)r / rings - 0.5f), radius * Mathf.Cos(a)));
                }
            for (int r = 0; r < rings; r++)
                for (int k = 0; k < sides; k++)
                {
                    int a = r * sides + k, b = r * sides + (k + 1) % sides;
                    tri.AddRange(new[] { a, b, b + sides, a, b + sides, a + sides });
                }
            foreach (int end in new[] { 0, rings })
            {
                int mid = pos.Count;
                pos.Add(new Vector3(0f, height * ((float)end / rings - 0.5f), 0f));
                for (int k = 0; k < sides; k++)
                {
                    int a = end * sides + k, b = end * sides + (k + 1) % sides;
                    tri.AddRange(end == 0 ? new[] { mid, b, a } : new[] { mid, a, b });
                }
            }
            var m = new Mesh { name = "cylinder", vertices = pos.ToArray(), triangles = tri.ToArray() };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
