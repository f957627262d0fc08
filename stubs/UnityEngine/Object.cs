// Stand-in for the engine's API (UnityEngine.Object), not the engine: the base of engine objects.
// A destroyed object compares equal to null; Destroy takes effect when Frame.Step ends the frame,
// DestroyImmediate at once.
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        readonly int id = Interlocked.Increment(ref lastId);
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        public static void Destroy(Object obj)
        {
            if (obj != null && !pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        // Carries out the queued Destroy calls, also those made while destroying; Frame.Step calls
        // it at the end of each frame.
        internal static void EndFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                Object o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyImmediate(o);
            }
        }

        internal virtual void DestroyNow() { destroyed = true; }

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object x, Object y) => Gone(x) ? Gone(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
        public override string ToString() => name;
    }
}
