// Stand-in for the engine's API (GameObject, Component, MonoBehaviour), not the engine: objects
// hold components and a transform; lookups walk the real hierarchy. Unity calls a behaviour's
// messages (Awake, Start, Update, ...) by name, and so does this stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            live.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub; Unity also sends OnEnable or OnDisable to the
        /// behaviours when the change alters activeInHierarchy.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            // Awake is sent at once, even on an inactive object, and OnEnable is never sent in
            // this stub; Unity holds Awake until the object is active and follows it with
            // OnEnable.
            Message.Send(c, "Awake");
            return c;
        }

        T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            base.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null, false);
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public bool CompareTag(string tag) => gameObject.tag == tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => transform.Subtree(includeInactive).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        internal override void DestroyNow()
        {
            if (destroyed || this is Transform && !gameObject.destroyed) return;
            gameObject.components.Remove(this);
            base.DestroyNow();
            Message.Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    // Calls a behaviour's message method by name, as the engine does; exceptions pass through.
    static class Message
    {
        static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            Type type = c.GetType();
            if (!found.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                found[(type, message)] = m;
            }
            if (m != null) ((Action)Delegate.CreateDelegate(typeof(Action), c, m))();
        }
    }
}
