// Stand-in for the game's API (scenes, editor, flight globals, events, messages, input locks, the
// application launcher), not the game: the game (here, the example) sets the scene, the ship and
// the vessel; screen messages are printed and kept in ScreenMessages.posted.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum GameScenes { LOADING, EDITOR, FLIGHT }

public class Game
{
    public enum Modes { SANDBOX, CAREER }

    public Modes Mode;
}

public class HighLogic
{
    public static GameScenes LoadedScene { get; set; }
    public static Game CurrentGame { get; set; }
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public ShipConstruct ship = new ShipConstruct();
    // The undo steps stored by SetBackup.
    public int backups;

    public static Part RootPart => fetch != null ? fetch.ship.parts.FirstOrDefault() : null;
    // The part the player holds, if any.
    public static Part SelectedPart { get; set; }

    void Awake() { fetch = this; }

    public void SetBackup() { backups++; }
}

public class FlightGlobals : MonoBehaviour
{
    public static Vessel ActiveVessel { get; set; }
}

public class Planetarium
{
    // The game's clock runs with the fixed steps.
    public static double GetUniversalTime() => Time.fixedTime;
}

public class TimeWarp
{
    public static float fixedDeltaTime => Time.fixedDeltaTime;
}

public class PhysicsGlobals
{
    public static int TemperaturePropertyID => Shader.PropertyToID("_TemperatureColor");
}

public enum ScreenMessageStyle { UPPER_LEFT }

public class ScreenMessage { }

public class ScreenMessages : MonoBehaviour
{
    public static readonly List<string> posted = new List<string>();

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        posted.Add(message);
        System.Console.WriteLine("[screen] " + message);
        return new ScreenMessage();
    }
}

public enum ControlTypes : ulong { None = 0, EDITOR_GUI_MOUSE = 1 }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes controlTypes, string lockID) => lockStack[lockID] = controlTypes;
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

// The part windows and the pointer are the game's UI; the game (here, a test) says what is open
// and hovered.
public static class MonoUtilities
{
    public static void RefreshPartContextWindow(Part part) { }
}

public static class Mouse
{
    public static Part HoveredPart { get; set; }
}

public class UIPartActionController
{
    public static UIPartActionController Instance { get; } = new UIPartActionController();
    public readonly List<Part> windows = new List<Part>();

    public bool ItemListContains(Part part, bool includeSymmetryCounterparts)
        => windows.Contains(part) || includeSymmetryCounterparts && part.symmetryCounterparts.Any(windows.Contains);
}

[System.AttributeUsage(System.AttributeTargets.Class)]
public class KSPAddon : System.Attribute
{
    public enum Startup { EditorAny }

    public KSPAddon(Startup startup, bool once) { }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher : MonoBehaviour
    {
        [System.Flags]
        public enum AppScenes { VAB = 1, SPH = 2 }

        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        // The launcher comes up ready and says so.
        void Awake()
        {
            Instance = this;
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var b = new GameObject("ApplicationLauncherButton").AddComponent<ApplicationLauncherButton>();
            b.onTrue = onTrue;
            b.onFalse = onFalse;
            buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            buttons.Remove(button);
            Destroy(button.gameObject);
        }
    }

    // Pressing the button on calls onTrue, off calls onFalse.
    public class ApplicationLauncherButton : MonoBehaviour
    {
        internal Callback onTrue, onFalse;

        public void SetTrue() { onTrue?.Invoke(); }
        public void SetFalse() { onFalse?.Invoke(); }
    }
}
