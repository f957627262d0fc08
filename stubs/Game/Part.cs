// Stand-in for the game's API (Part, its resources, attach nodes, thermal data; Vessel), not the
// game: parts hold modules, resources and model transforms that the plug-in looks up; no physics or
// heat is simulated: the thermal inputs are fields that the game (here, the example) sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class Part : MonoBehaviour
{
    static uint lastId;

    public enum HighlightType { AlwaysOn }

    public static Color defaultHighlightPart = new Color(0f, 1f, 0f);

    // Ids are handed out in creation order, so an older part has the lower id.
    public uint persistentId = ++lastId;
    public AvailablePart partInfo;
    public Transform partTransform;
    public Part parent;
    public List<Part> children = new List<Part>();
    public AttachModes attachMode;
    public AttachNode srfAttachNode;
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public List<Part> symmetryCounterparts = new List<Part>();
    public SymmetryMethod symMethod;
    public Vessel vessel;
    public List<Renderer> HighlightRenderer;
    public double exposedArea, skinTemperature, skinMaxTemp = 2000, thermalConvectionFlux;
    public PartThermalData ptd;
    // The sum of the flux handed to AddExposedThermalFlux, which the game's thermal step would take.
    public double thermalExposedFlux;

    public PartModuleList Modules { get; } = new PartModuleList();
    public PartResourceList Resources { get; } = new PartResourceList();

    void Awake() { partTransform = transform; }

    // Adds the module that the MODULE node names, from the game's own modules or a loaded
    // plug-in, and loads its fields from the node.
    public PartModule AddModule(ConfigNode node)
    {
        Type t = AssemblyLoader.loadedAssemblies.Select(a => a.assembly).Prepend(typeof(Part).Assembly).SelectMany(a => a.GetExportedTypes())
            .First(x => x.Name == node.GetValue("name") && typeof(PartModule).IsAssignableFrom(x));
        var m = (PartModule)gameObject.AddComponent(t);
        m.part = this;
        m.moduleName = t.Name;
        Modules.modules.Add(m);
        m.Load(node);
        return m;
    }

    public void AddExposedThermalFlux(double kilowatts) { thermalExposedFlux += kilowatts; }

    // The part is lost: the event fires, the part leaves its parent and vessel and is destroyed.
    public void Die()
    {
        GameEvents.onPartWillDie.Fire(this);
        parent?.children.Remove(this);
        vessel?.parts.Remove(this);
        Destroy(gameObject);
    }

    // A part made by symmetry shares its source with its counterparts: the first of them placed.
    public Part GetSource() => symmetryCounterparts.Where(p => p != null).Append(this).OrderBy(p => p.persistentId).First();

    Transform Model => partTransform.Find("model") ?? partTransform;

    public List<T> FindModelComponents<T>() where T : Component => Model.GetComponentsInChildren<T>(true).ToList();
    public Transform FindModelTransform(string childName) => FindModelTransforms(childName).FirstOrDefault();
    public Transform[] FindModelTransforms(string childName) => FindModelComponents<Transform>().Where(t => t.name == childName).ToArray();
    public Animation[] FindModelAnimators(string clipName) => FindModelComponents<Animation>().Where(a => a[clipName] != null).ToArray();
    public Animation FindModelAnimator(string transformName, string animationName)
        => FindModelTransforms(transformName).Select(t => t.GetComponent<Animation>()).FirstOrDefault(a => a != null && a[animationName] != null);

    // The stand-in keeps no renderer caches, so a reset has nothing to drop.
    public List<Renderer> FindModelRenderersCached() => FindModelComponents<Renderer>();
    public void ResetModelRenderersCache() { }
    public void ResetModelMeshRenderersCache() { }
    public void ResetModelSkinnedMeshRenderersCache() { }

    // Highlighting is the game's drawing; nothing is drawn here.
    public void RefreshHighlighter() { }
    public void SetHighlight(bool active, bool recursive) { }
    public void SetHighlightColor(Color color) { }
    public void SetHighlightDefault() { }
    public void SetHighlightType(HighlightType type) { }

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();
    public List<T> FindModulesImplementing<T>() where T : class => Modules.OfType<T>().ToList();

    public T[] FindChildParts<T>(bool recursive) where T : Part
        => children.SelectMany(c => recursive ? c.FindChildParts<T>(true).Prepend(c) : new[] { c }).OfType<T>().ToArray();
}

public class AvailablePart
{
    public string name;
    public Part partPrefab;
}

public enum AttachModes { STACK, SRF_ATTACH }
public enum SymmetryMethod { Radial, Mirror }

public class AttachNode
{
    public enum NodeType { Stack, Surface }

    public string id;
    public NodeType nodeType;
    public Vector3 position, orientation;
    public Part attachedPart;
}

public class PartVariant { }

public class PartThermalData
{
    public double convectionArea, finalCoeff, postShockExtTemp;
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
}

public class PartResourceList : IEnumerable<PartResource>
{
    readonly List<PartResource> resources = new List<PartResource>();

    public IEnumerator<PartResource> GetEnumerator() => resources.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public PartResource Get(string name) => resources.FirstOrDefault(r => r.resourceName == name);

    // Adds the resource a RESOURCE node describes.
    public PartResource Add(ConfigNode node)
    {
        var r = new PartResource
        {
            resourceName = node.GetValue("name"),
            amount = double.Parse(node.GetValue("amount") ?? "0", CultureInfo.InvariantCulture),
            maxAmount = double.Parse(node.GetValue("maxAmount") ?? "0", CultureInfo.InvariantCulture)
        };
        resources.Add(r);
        return r;
    }
}

public class PartResourceDefinition
{
    public string name;
    public float density, specificHeatCapacity;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; } = new PartResourceLibrary();

    // The game registers its resource definitions here.
    public readonly List<PartResourceDefinition> resourceDefinitions = new List<PartResourceDefinition>();

    public PartResourceDefinition GetDefinition(string name) => resourceDefinitions.FirstOrDefault(d => d.name == name);
}

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized => magnitude > 0 ? new Vector3d(x / magnitude, y / magnitude, z / magnitude) : new Vector3d();

    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool isEVA, packed;
    public double atmDensity, mach;
    public Vector3d srf_velocity;
    // The kerbals aboard.
    public List<ProtoCrewMember> crew = new List<ProtoCrewMember>();

    public int GetCrewCount() => crew.Count;
    public List<ProtoCrewMember> GetVesselCrew() => crew.ToList();
    public List<T> FindPartModulesImplementing<T>() where T : class => parts.SelectMany(p => p.Modules.OfType<T>()).ToList();
}

public class ProtoCrewMember
{
    public string trait;
    // The experience effects the kerbal's trait gives.
    public List<Type> effects = new List<Type>();

    public bool HasEffect<T>() where T : class => effects.Contains(typeof(T));
}

namespace Experience.Effects
{
    public class RepairSkill { }
}
