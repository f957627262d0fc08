// Stand-in for the engine's API (UnityEngine.Object), not the engine: the base of engine objects.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }
}
