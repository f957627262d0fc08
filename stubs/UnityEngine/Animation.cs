// Stand-in for the engine's API (Animation, AnimationState), not the engine: a clip is a set of
// transforms with a start and an end pose, and Sample() poses them at each enabled state's
// normalizedTime. AddClip and AddCurve stand in for the clips the game loads with a model.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animation : Component
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

        public AnimationState this[string name] => states.TryGetValue(name, out AnimationState s) ? s : null;

        public AnimationState AddClip(string name) => states[name] = new AnimationState();

        public void Sample()
        {
            foreach (AnimationState s in states.Values)
                if (s.enabled && s.weight > 0f)
                    foreach (var c in s.curves)
                    {
                        float t = Mathf.Clamp01(s.normalizedTime);
                        c.target.localPosition = Vector3.Lerp(c.p0, c.p1, t);
                        c.target.localRotation = Nlerp(c.r0, c.r1, t);
                    }
        }

        static Quaternion Nlerp(Quaternion a, Quaternion b, float t)
        {
            float sign = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
            var q = new Vector4(a.x + (sign * b.x - a.x) * t, a.y + (sign * b.y - a.y) * t, a.z + (sign * b.z - a.z) * t, a.w + (sign * b.w - a.w) * t);
            float len = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
        }
    }

    public sealed class AnimationState
    {
        internal readonly List<(Transform target, Vector3 p0, Quaternion r0, Vector3 p1, Quaternion r1)> curves
            = new List<(Transform, Vector3, Quaternion, Vector3, Quaternion)>();

        public bool enabled { get; set; }
        public float normalizedTime { get; set; }
        public float weight { get; set; }

        // The target's local pose at normalizedTime 0 and at 1; poses between are interpolated.
        public void AddCurve(Transform target, Vector3 startPosition, Quaternion startRotation, Vector3 endPosition, Quaternion endRotation)
        {
            curves.Add((target, startPosition, startRotation, endPosition, endRotation));
        }
    }
}
