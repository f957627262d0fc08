// Stand-in for the game's API (PartModule, its Fields and Events, the KSPField/KSPEvent/UI_*
// attributes), not the game: a module's Fields and Events are built from its attributes, each
// field's UI_Control being its uiControlEditor, and Load fills the [KSPField]s from a cfg node.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class PartModule : MonoBehaviour
{
    /// <summary>
    /// This stub has only three start states, while the game's StartState is a flags enum that also
    /// has PreLaunch, Landed, Splashed, SubOrbital, Orbital and Docked.
    /// </summary>
    public enum StartState { None, Editor, Flying }

    public Part part;
    public string moduleName;
    BaseFieldList fields;
    BaseEventList events;

    public Vessel vessel => part != null ? part.vessel : null;
    public BaseFieldList Fields => fields ?? (fields = new BaseFieldList(this));
    public BaseEventList Events => events ?? (events = new BaseEventList(this));

    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnWasCopied(PartModule copyPartModule, bool asSymCounterpart) { }

    // Sets every [KSPField] that the node has a value for, then calls OnLoad, as the game does
    // for a part's MODULE node and for a saved module.
    public void Load(ConfigNode node)
    {
        foreach (FieldInfo f in BaseFieldList.KspFields(GetType()))
        {
            string v = node.GetValue(f.Name);
            if (v == null) continue;
            f.SetValue(this, f.FieldType == typeof(Vector3) ? ConfigNode.ParseVector3(v)
                : f.FieldType == typeof(bool) ? bool.Parse(v)
                : f.FieldType.IsEnum ? Enum.Parse(f.FieldType, v, true)
                : Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture));
        }
        OnLoad(node);
    }

    // Writes the persistent [KSPField]s into the node, as the game saves a craft.
    public void Save(ConfigNode node)
    {
        // This stub writes only the persistent fields, unlike the game, which also writes the
        // module's name and isEnabled.
        foreach (FieldInfo f in BaseFieldList.KspFields(GetType()).Where(f => f.GetCustomAttribute<KSPField>().isPersistant))
        {
            object v = f.GetValue(this);
            node.values.Add(new KeyValuePair<string, string>(f.Name, v is Vector3 p
                ? string.Join(",", new[] { p.x, p.y, p.z }.Select(c => c.ToString("R", CultureInfo.InvariantCulture)))
                : Convert.ToString(v, CultureInfo.InvariantCulture)));
        }
    }
}

public class BaseField
{
    readonly FieldInfo info;
    public bool guiActiveEditor;
    public UI_Control uiControlEditor;

    internal BaseField(FieldInfo info)
    {
        this.info = info;
        guiActiveEditor = info.GetCustomAttribute<KSPField>().guiActiveEditor;
        uiControlEditor = info.GetCustomAttribute<UI_Control>();
    }

    public string name => info.Name;
}

public class BaseFieldList
{
    readonly List<BaseField> fields;

    internal BaseFieldList(PartModule module) { fields = KspFields(module.GetType()).Select(f => new BaseField(f)).ToList(); }

    public BaseField this[string fieldName] => fields.FirstOrDefault(f => f.name == fieldName);

    internal static IEnumerable<FieldInfo> KspFields(Type type)
        => type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => f.IsDefined(typeof(KSPField)));
}

public class BaseEvent
{
    public bool active = true;
    internal readonly string name;
    internal BaseEvent(string name) { this.name = name; }
}

public class BaseEventList
{
    readonly List<BaseEvent> events;

    internal BaseEventList(PartModule module)
    {
        events = module.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.IsDefined(typeof(KSPEvent))).Select(m => new BaseEvent(m.Name)).ToList();
    }

    public BaseEvent this[string eventName] => events.FirstOrDefault(e => e.name == eventName);
}

public class PartModuleList : IEnumerable<PartModule>
{
    internal readonly List<PartModule> modules = new List<PartModule>();

    public int Count => modules.Count;
    public PartModule this[int index] => modules[index];
    public List<T> GetModules<T>() where T : class => modules.OfType<T>().ToList();
    public IEnumerator<PartModule> GetEnumerator() => modules.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor, groupStartCollapsed;
    public string guiName, guiFormat, guiUnits, groupName, groupDisplayName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveEditor, guiActiveUnfocused, externalToEVAOnly, groupStartCollapsed;
    public float unfocusedRange;
    public string guiName, groupName, groupDisplayName;
}

/// <summary>
/// This stub offers only None and Editor, while the game's UI_Scene is a flags enum that also has
/// Flight and All.
/// </summary>
public enum UI_Scene { None, Editor }

[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute
{
    public UI_Scene scene, affectSymCounterparts;
    public Callback<BaseField, object> onFieldChanged;
}

public class UI_ChooseOption : UI_Control
{
    public string[] options, display;
}

public class UI_FloatEdit : UI_Control
{
    public float minValue, maxValue, incrementLarge, incrementSmall, incrementSlide;
    public int sigFigs;
    public string unit;
}

public class UI_FloatRange : UI_Control
{
    public float minValue, maxValue, stepIncrement;
}

public class UI_Toggle : UI_Control
{
    public string enabledText, disabledText;
}

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}

public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}

/// <summary>
/// The game's ModifierChangeWhen also has STAGED, and its ModifierStagingSituation also has
/// UNSTAGED and CURRENT; this stub has fewer values.
/// </summary>
public enum ModifierChangeWhen { FIXED, CONSTANTLY }
public enum ModifierStagingSituation { DEFAULT }
