// Stand-in for the game's API (ConfigNode, GameDatabase, KSPUtil, Localizer, AssemblyLoader), not
// the game: cfg files are parsed in the game's syntax, and GameDatabase loads every .cfg and
// texture under GameData/ of KSPUtil.ApplicationRootPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class ConfigNode
{
    public string name;
    public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public bool HasValue(string name) => values.Any(v => v.Key == name);
    public string GetValue(string name) => values.FirstOrDefault(v => v.Key == name).Value;
    public string[] GetValues(string name) => values.Where(v => v.Key == name).Select(v => v.Value).ToArray();
    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();

    public static Vector3 ParseVector3(string vectorString)
    {
        float[] f = vectorString.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(f[0], f[1], f[2]);
    }

    // Parses cfg text into a node holding its top-level values and nodes: `key = value` lines,
    // `//` comments, and a node's name followed by braces on the same or on their own lines.
    public static ConfigNode Parse(string text)
    {
        var open = new Stack<ConfigNode>();
        open.Push(new ConfigNode("root"));
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            int c = raw.IndexOf("//", StringComparison.Ordinal);
            string line = c >= 0 ? raw.Substring(0, c) : raw;
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                if (i < line.Length && line[i] != '{' && line[i] != '}') continue;
                string part = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (part.Contains('='))
                {
                    int eq = part.IndexOf('=');
                    open.Peek().values.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
                }
                else if (part.Length > 0) pending = part;
                if (i == line.Length) break;
                if (line[i] == '{')
                {
                    var node = new ConfigNode(pending ?? "");
                    open.Peek().nodes.Add(node);
                    open.Push(node);
                    pending = null;
                }
                else if (open.Count > 1) open.Pop();
            }
        }
        return open.Last();
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath { get; set; } = "";

    // Which renderers take the highlight is the game's own drawing; all are kept.
    public static void RemoveNonHighlightableRenderers(List<Renderer> renderers) { }
}

public class GameDatabase
{
    static GameDatabase instance;
    readonly string root;
    readonly List<ConfigNode> configs = new List<ConfigNode>();
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    public class TextureInfo
    {
        public string name;
    }

    // Loaded from GameData/ on first use, and again when the root path changes.
    public static GameDatabase Instance
    {
        get
        {
            if (instance == null || instance.root != KSPUtil.ApplicationRootPath) instance = new GameDatabase(KSPUtil.ApplicationRootPath);
            return instance;
        }
    }

    GameDatabase(string root)
    {
        this.root = root;
        string data = Path.Combine(root ?? "", "GameData");
        if (!Directory.Exists(data)) return;
        foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string url = Path.ChangeExtension(Path.GetRelativePath(data, file), null).Replace('\\', '/');
            if (ext == ".cfg") configs.AddRange(ConfigNode.Parse(File.ReadAllText(file)).nodes);
            else if (ext == ".png" || ext == ".dds") textures[url] = LoadTexture(file, ext, url);
        }
    }

    // Only the size is read (from the PNG or DDS header); the pixels stay blank.
    static Texture2D LoadTexture(string file, string ext, string url)
    {
        byte[] h = File.ReadAllBytes(file);
        int w = ext == ".png" ? h[16] << 24 | h[17] << 16 | h[18] << 8 | h[19] : BitConverter.ToInt32(h, 16);
        int ht = ext == ".png" ? h[20] << 24 | h[21] << 16 | h[22] << 8 | h[23] : BitConverter.ToInt32(h, 12);
        return new Texture2D(w, ht, TextureFormat.RGBA32, false) { name = url };
    }

    public ConfigNode[] GetConfigNodes(string typeName) => configs.Where(n => n.name == typeName).ToArray();

    public Texture2D GetTexture(string url, bool asNormalMap) => url != null && textures.TryGetValue(url, out Texture2D t) ? t : null;

    public List<TextureInfo> GetAllTexturesInFolder(string folder)
        => textures.Keys.Where(u => u.StartsWith(folder, StringComparison.Ordinal)).Select(u => new TextureInfo { name = u }).ToList();
}

namespace KSP.Localization
{
    // Looks #LOC keys up in the en-us node of the loaded Localization configs and fills <<1>>,
    // <<2>>, ... with the arguments.
    public static class Localizer
    {
        static GameDatabase loadedFrom;
        static Dictionary<string, string> tags = new Dictionary<string, string>();

        public static string Format(string template, params object[] list)
        {
            if (loadedFrom != GameDatabase.Instance)
            {
                loadedFrom = GameDatabase.Instance;
                tags = new Dictionary<string, string>();
                foreach (ConfigNode lang in loadedFrom.GetConfigNodes("Localization").SelectMany(n => n.GetNodes("en-us")))
                    foreach (var v in lang.values) tags[v.Key] = v.Value;
            }
            string s = template != null && tags.TryGetValue(template, out string found) ? found : template ?? "";
            for (int i = 0; i < list.Length; i++)
                s = s.Replace("<<" + (i + 1) + ">>", Convert.ToString(list[i], CultureInfo.InvariantCulture));
            return s;
        }
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
    }

    // The plug-in assemblies the game has loaded; the game (here, the example) adds them.
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}
