// Stand-in for the engine's API (colliders, Physics), not the engine: no physics is simulated;
// rays are tested against the enabled colliders of active objects in world space.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // The nearest hit along a ray with a unit direction, if any.
        internal virtual bool Raycast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(center + 0.5f * new Vector3((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z)));
                return b;
            }
        }

        // Slab test in the box's own space; the normal goes back to world space by the inverse
        // transpose, so scaled boxes stay right.
        internal override bool Raycast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin) - center, d = toLocal.MultiplyVector(dir);
            float enter = float.MinValue, exit = float.MaxValue;
            int axis = -1;
            for (int k = 0; k < 3; k++)
            {
                float h = 0.5f * Mathf.Abs(size[k]);
                if (Mathf.Abs(d[k]) < 1e-12f) { if (Mathf.Abs(o[k]) > h) return false; continue; }
                float t0 = (-h - o[k]) / d[k], t1 = (h - o[k]) / d[k];
                if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                if (t0 > enter) { enter = t0; axis = k; }
                exit = Mathf.Min(exit, t1);
            }
            if (axis < 0 || enter > exit || enter < 0f) return false;
            var n = new Vector3();
            n[axis] = d[axis] > 0f ? -1f : 1f;
            normal = new Vector3(toLocal[0, 0] * n.x + toLocal[1, 0] * n.y + toLocal[2, 0] * n.z,
                                 toLocal[0, 1] * n.x + toLocal[1, 1] * n.y + toLocal[2, 1] * n.z,
                                 toLocal[0, 2] * n.x + toLocal[1, 2] * n.y + toLocal[2, 2] * n.z).normalized;
            distance = (transform.localToWorldMatrix.MultiplyPoint3x4(o + center + d * enter) - origin).magnitude;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// Raycast ignores this flag in this stub and tests the mesh's own triangles, unlike Unity,
        /// which tests a convex mesh collider against its convex hull.
        /// </summary>
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => Renderer.WorldBounds(transform, sharedMesh);

        // Front faces only, as the engine's rays see a mesh collider.
        internal override bool Raycast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = float.MaxValue; normal = Vector3.zero;
            if (sharedMesh == null) return false;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.vertices;
            int[] t = sharedMesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[t[i]]), e1 = m.MultiplyPoint3x4(v[t[i + 1]]) - a, e2 = m.MultiplyPoint3x4(v[t[i + 2]]) - a;
                Vector3 face = Vector3.Cross(e1, e2);
                if (Vector3.Dot(face, dir) >= 0f) continue;
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                Vector3 s = origin - a, q = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(dir, q) / det, along = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || along < 0f || along >= distance) continue;
                distance = along;
                normal = face.normalized;
            }
            return distance < float.MaxValue;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            // No layer is skipped in this stub, unlike Unity, whose RaycastAll without a mask
            // leaves out the Ignore Raycast layer.
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Collider c in go.components.OfType<Collider>().ToArray())
                    if (c.enabled && c.Raycast(origin, dir, out float d, out Vector3 n) && d <= maxDistance)
                        hits.Add(new RaycastHit { collider = c, distance = d, normal = n, point = origin + dir * d });
            }
            return hits.ToArray();
        }

        // Nothing is simulated, so the pair is only recorded.
        public static void IgnoreCollision(Collider collider1, Collider collider2)
        {
            ignored.Add((collider1, collider2));
            ignored.Add((collider2, collider1));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));
    }
}
