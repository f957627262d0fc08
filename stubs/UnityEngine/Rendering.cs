// Stand-in for the engine's API (renderers, materials, shaders, textures), not the engine:
// nothing is drawn; material properties and texture pixels are kept so they can be read back.
// The stand-in has no shader library: Shader.Find finds a shader of any name, and its shaders
// take every property.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers keep one material array that the shared-material properties copy in and out, and
    /// compute bounds by moving every vertex of the MeshFilter's mesh, or a skinned renderer's own
    /// mesh, to world space. Materials keep set values in a dictionary keyed by property id. Unlike
    /// Unity, which answers from the shader's declared properties, HasProperty here is true for any
    /// name once the material has a shader.
    /// </summary>
    public class Renderer : Component
    {
        Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        // Nothing is drawn, so nothing is ever seen.
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        // The world-space box around the drawn mesh.
        public Bounds bounds => WorldBounds(transform, Drawn);

        internal virtual Mesh Drawn => GetComponent<MeshFilter>()?.sharedMesh;

        internal static Bounds WorldBounds(Transform t, Mesh mesh)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3[] v = mesh != null ? mesh.vertices : new Vector3[0];
            var b = new Bounds(v.Length > 0 ? m.MultiplyPoint3x4(v[0]) : t.position, Vector3.zero);
            foreach (Vector3 p in v) b.Encapsulate(m.MultiplyPoint3x4(p));
            return b;
        }

        // Per-renderer overrides only change what is drawn.
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override Mesh Drawn => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock { }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // Finds only the shaders the host ships, which the host (here, the example) adds.
        public static Shader Find(string name) => name != null && shaders.TryGetValue(name, out Shader s) ? s : null;

        public static void Add(string name)
        {
            if (!shaders.ContainsKey(name)) shaders[name] = new Shader { name = name };
        }

        // Ids start at 1, so no property has the id 0.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        static readonly int ColorID = Shader.PropertyToID("_Color"), MainTexID = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor(ColorID); set => SetColor(ColorID, value); }
        public Texture mainTexture { get => GetTexture(MainTexID); set => SetTexture(MainTexID, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => shader != null;
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { values[nameID] = value; }
        public void SetTexture(int nameID, Texture value) { values[nameID] = value; }

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) ? (Color)v : nameID == ColorID ? Color.white : default;
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out object v) ? (Texture)v : null;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;

        /// <summary>
        /// The format and mip-chain arguments are ignored: one level of width times height colours
        /// is kept, whereas Unity allocates the given format and mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    white.pixels = Enumerable.Repeat(Color.white, 16).ToArray();
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>
        /// Unlike Unity, which clamps or repeats out-of-range coordinates by wrapMode, an x past
        /// the width here reads the next row, and a row past the end throws.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];

        public void SetPixels32(Color32[] colors)
        {
            pixels = colors.Select(c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)).ToArray();
        }

        // Uploading to the graphics card is the engine's; the pixels stay here.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}
