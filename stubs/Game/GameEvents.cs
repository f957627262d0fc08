// Stand-in for the game's API (GameEvents and its event types), not the game: handlers are added,
// removed and called in order when the event fires.
using System.Collections.Generic;

public delegate void Callback();
public delegate void Callback<T, U>(T a, U b);

public enum ConstructionEventType
{
    PartCreated, PartDeleted, PartDropped, PartAttached, PartDetached, PartCopied, PartDragging,
    PartOffset, PartOffsetting, PartRotated, PartRotating
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    /// <summary>
    /// In this stub an exception from a handler stops the remaining handlers and reaches the
    /// caller, unlike the game, which catches and logs each handler's exception and goes on.
    /// </summary>
    public void Fire() { foreach (OnEvent h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public class EventData<T, U>
{
    public delegate void OnEvent(T data0, U data1);
    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data0, U data1) { foreach (OnEvent h in handlers.ToArray()) h(data0, data1); }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid OnCollisionIgnoreUpdate = new EventVoid();
    public static readonly EventData<ConstructionEventType, Part> onEditorPartEvent = new EventData<ConstructionEventType, Part>();
    public static readonly EventData<Part, PartVariant> onVariantApplied = new EventData<Part, PartVariant>();
    public static readonly EventData<ShipConstruct> onEditorUndo = new EventData<ShipConstruct>();
    public static readonly EventData<ShipConstruct> onEditorRedo = new EventData<ShipConstruct>();
    public static readonly EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static readonly EventData<Part> onPartWillDie = new EventData<Part>();
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
}
