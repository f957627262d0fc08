// Stand-in for the engine's API (UnityEngine.Mesh), not the engine: mesh data as arrays; nothing is drawn.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];

        // The engine keeps bounds for culling; nothing is drawn here.
        public void RecalculateBounds() { }
    }
}
