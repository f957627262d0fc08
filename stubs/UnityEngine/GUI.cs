// Stand-in for the engine's API (IMGUI: GUI, GUILayout, Event, Rect), not the engine: nothing is
// drawn. A control returns its current value unless an input was queued for it: a control is
// named by its text (or one of its buttons' texts), a slider by the label drawn just before it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public sealed class Event
    {
        public static Event current { get; } = new Event();
        public Vector2 mousePosition { get; set; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        const float Line = 20f;
        static readonly Dictionary<string, object> queued = new Dictionary<string, object>();
        static string lastLabel = "";
        static int lines;

        // Queues an input for the control whose text (or label) starts with control: a click for a
        // button or one button of a grid or toolbar, the new value for a toggle or a slider.
        public static void QueueInput(string control, object value = null) { queued[control] = value; }

        static bool Take(string text, out object value)
        {
            lines++;
            string key = queued.Keys.FirstOrDefault(k => text != null && text.StartsWith(k));
            value = key != null ? queued[key] : null;
            return key != null && queued.Remove(key);
        }

        // The window is laid out a line per control.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            lines = 1;
            func(id);
            return new Rect(screenRect.x, screenRect.y, screenRect.width, Mathf.Max(screenRect.height, lines * Line));
        }

        public static void Label(string text) { lines++; lastLabel = text; }
        public static void Space(float pixels) { }
        public static bool Button(string text) => Take(text, out _);
        public static bool Toggle(bool value, string text) => Take(text, out object v) ? (bool)v : value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue)
            => Take(lastLabel, out object v) ? Mathf.Clamp((float)v, leftValue, rightValue) : value;

        public static int Toolbar(int selected, string[] texts) => SelectionGrid(selected, texts, texts.Length);

        public static int SelectionGrid(int selected, string[] texts, int xCount)
        {
            int pick = -1;
            foreach (string t in texts)
                if (Take(t, out _) && pick < 0) pick = System.Array.IndexOf(texts, t);
            lines += (texts.Length + xCount - 1) / xCount - texts.Length;
            return pick >= 0 ? pick : selected;
        }
    }
}
