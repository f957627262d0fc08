// Stand-in for the engine's API (Time, Random, Debug), not the engine, plus Frame, which stands in
// for the engine's player loop: each step runs one fixed step and one frame of the live behaviours.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime => 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Frame
    {
        // Start once before a behaviour's first update, then FixedUpdate, Update and OnGUI for the
        // behaviours on active objects; then time moves on by one step and the frame ends by
        // carrying out Destroy.
        public static void Step()
        {
            MonoBehaviour[] live = Live();
            foreach (MonoBehaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                Message.Send(b, "Start");
            }
            foreach (string message in new[] { "FixedUpdate", "Update", "OnGUI" })
                foreach (MonoBehaviour b in Live().Where(b => b.started))
                    Message.Send(b, message);
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time += Time.fixedDeltaTime;
            Time.realtimeSinceStartup += Time.fixedDeltaTime;
            Time.frameCount++;
            Object.EndFrame();
        }

        // Loading a scene: every object of the last scene is destroyed.
        public static void LoadScene()
        {
            foreach (GameObject g in GameObject.live.Where(g => g.transform.parent == null).ToArray()) Object.Destroy(g);
            Object.EndFrame();
        }

        static MonoBehaviour[] Live() => GameObject.live.Where(g => !g.destroyed && g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => !b.destroyed).ToArray();
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    // Logs go to the console and are kept in Debug.log.
    public static class Debug
    {
        public static readonly List<string> log = new List<string>();

        public static void Log(object message) { Write("", message); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }

        static void Write(string level, object message)
        {
            lock (log) log.Add(level + message);
            Console.WriteLine(level + message);
        }
    }
}
