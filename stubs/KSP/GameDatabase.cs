// Stand-in for the game (Kerbal Space Program): written from KerbinHighways' calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public class UrlDir
{
    public string url;
    public class UrlFile
    {
        public string url;
        public string fullPath;
        public string name;
    }
    public class UrlConfig
    {
        public string name;
        public string type;
        public string url;
        public ConfigNode config;
        public UrlFile parent;
    }
}

public class GameDatabase : MonoBehaviour
{
    public class TextureInfo
    {
        public string name;
        public Texture2D texture;
        public bool isReadable;
        public TextureInfo(string name, Texture2D texture) { this.name = name; this.texture = texture; }
    }

    public static GameDatabase Instance { get; private set; }

    public List<TextureInfo> databaseTexture = new List<TextureInfo>();
    public readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();
    readonly Dictionary<string, string> models = new Dictionary<string, string>();
    readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    public string gameDataPath;

    // Host-facing: reads every cfg, png and obj under <rootPath>/GameData.
    public static GameDatabase Load(string rootPath)
    {
        string root = Path.GetFullPath(rootPath).Replace('\\', '/');
        if (!root.EndsWith("/")) root += "/";
        KSPUtil.ApplicationRootPath = root;
        if (Instance == null)
        {
            GameObject go = new GameObject("GameDatabase");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<GameDatabase>();
        }
        Instance.Read(root + "GameData");
        return Instance;
    }

    void Read(string dir)
    {
        gameDataPath = dir;
        configs.Clear(); databaseTexture.Clear(); models.Clear();
        foreach (GameObject prefab in prefabs.Values) if (prefab != null) Destroy(prefab);
        prefabs.Clear();
        if (!Directory.Exists(dir)) return;
        List<string> files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Replace('\\', '/')).ToList();
        files.Sort(StringComparer.Ordinal);
        foreach (string file in files)
        {
            string rel = file.Substring(dir.Length).TrimStart('/');
            string ext = Path.GetExtension(rel).ToLowerInvariant();
            string url = ext.Length > 0 ? rel.Substring(0, rel.Length - ext.Length) : rel;
            if (rel.Split('/').Contains("PluginData")) continue;
            if (ext == ".cfg")
            {
                UrlDir.UrlFile parent = new UrlDir.UrlFile { url = url, fullPath = file, name = Path.GetFileNameWithoutExtension(file) };
                try
                {
                    foreach (ConfigNode node in ConfigNode.Parse(File.ReadAllText(file)).GetNodes())
                    {
                        string name = node.GetValue("name") ?? node.name;
                        configs.Add(new UrlDir.UrlConfig { name = name, type = node.name, url = url + "/" + name, config = node, parent = parent });
                    }
                }
                catch (Exception e) { Debug.LogError("[GameDatabase] cannot read " + file + ": " + e.Message); }
            }
            else if (ext == ".png")
            {
                int width = 1, height = 1;
                using (FileStream stream = File.OpenRead(file))
                {
                    byte[] head = new byte[24];
                    if (stream.Read(head, 0, 24) == 24 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G')
                    {
                        width = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                        height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                    }
                }
                // Only the width and height are taken from the PNG header, and the texture is left
                // blank, whereas the game loads the image itself; a file whose header does not
                // check out gets a 1 by 1 texture.
                Texture2D texture = new Texture2D(width, height);
                texture.name = url;
                databaseTexture.Add(new TextureInfo(url, texture) { isReadable = true });
            }
            else if (ext == ".obj") models[url] = file;
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return configs.Where(c => c.type == typeName).Select(c => c.config).ToArray();
    }

    public UrlDir.UrlConfig[] GetConfigs(string typeName)
    {
        return configs.Where(c => c.type == typeName).ToArray();
    }

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        // asNormalMap is ignored here; the game returns the normal-map form of the texture when it
        // is true.
        TextureInfo info = GetTextureInfo(url);
        return info == null ? null : info.texture;
    }

    public TextureInfo GetTextureInfo(string url)
    {
        if (url == null) return null;
        url = StripExtension(url);
        return databaseTexture.FirstOrDefault(t => t.name == url);
    }

    static string StripExtension(string url)
    {
        url = url.Replace('\\', '/');
        string ext = Path.GetExtension(url).ToLowerInvariant();
        return ext == ".obj" || ext == ".png" || ext == ".mu" || ext == ".dds" || ext == ".jpg" || ext == ".tga" ? url.Substring(0, url.Length - ext.Length) : url;
    }

    public GameObject GetModelPrefab(string url)
    {
        if (url == null) return null;
        url = StripExtension(url);
        GameObject prefab;
        if (prefabs.TryGetValue(url, out prefab) && prefab != null) return prefab;
        string file;
        if (!models.TryGetValue(url, out file)) return null;
        // Models are built from Wavefront .obj files by ObjModel, where the game reads its own .mu
        // model format.
        try { prefab = ObjModel.Build(file, transform); }
        catch (Exception e) { Debug.LogError("[GameDatabase] cannot load model " + url + ": " + e.Message); return null; }
        prefabs[url] = prefab;
        return prefab;
    }
}

// Wavefront .obj placeholder models: `o NAME` (A/B nests B under A), v, vt, vn, f, usemtl MAT [SHADER].
static class ObjModel
{
    class Part
    {
        public GameObject go;
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly List<Vector2> uvs = new List<Vector2>();
        public readonly List<Vector3> normals = new List<Vector3>();
        public readonly Dictionary<string, int> corners = new Dictionary<string, int>();
        public readonly List<string> materials = new List<string>();
        public readonly List<List<int>> triangles = new List<List<int>>();
        public int sub = -1;
        public bool hasNormals = true;
    }

    public static GameObject Build(string file, Transform storage)
    {
        GameObject root = new GameObject(Path.GetFileNameWithoutExtension(file));
        root.SetActive(false);
        root.transform.SetParent(storage, false);
        List<Vector3> v = new List<Vector3>();
        List<Vector2> vt = new List<Vector2>();
        List<Vector3> vn = new List<Vector3>();
        List<Part> parts = new List<Part>();
        Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
        Part current = null;
        string material = "Default";
        Dictionary<string, string> shaders = new Dictionary<string, string>();
        Dictionary<string, Material> made = new Dictionary<string, Material>();
        Func<string, float> f = s => float.Parse(s, CultureInfo.InvariantCulture);
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash).Trim();
            if (line.Length == 0) continue;
            string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            switch (t[0])
            {
                case "o":
                {
                    string full = line.Substring(1).Trim();
                    int slash = full.LastIndexOf('/');
                    string name = slash >= 0 ? full.Substring(slash + 1) : full;
                    GameObject parent = root;
                    if (slash >= 0 && !named.TryGetValue(full.Substring(0, slash).Split('/').Last(), out parent)) parent = root;
                    GameObject go = new GameObject(name);
                    go.transform.SetParent(parent.transform, false);
                    named[name] = go;
                    current = new Part { go = go };
                    parts.Add(current);
                    break;
                }
                case "v": v.Add(new Vector3(f(t[1]), f(t[2]), f(t[3]))); break;
                case "vt": vt.Add(new Vector2(f(t[1]), t.Length > 2 ? f(t[2]) : 0)); break;
                case "vn": vn.Add(new Vector3(f(t[1]), f(t[2]), f(t[3]))); break;
                case "usemtl":
                    material = t.Length > 1 ? t[1] : "Default";
                    if (t.Length > 2) shaders[material] = t[2];
                    if (current != null) current.sub = -1;
                    break;
                case "f":
                {
                    if (current == null)
                    {
                        current = new Part { go = root };
                        parts.Add(current);
                    }
                    if (current.sub < 0 || current.materials[current.sub] != material)
                    {
                        current.sub = current.materials.IndexOf(material);
                        if (current.sub < 0)
                        {
                            current.materials.Add(material);
                            current.triangles.Add(new List<int>());
                            current.sub = current.materials.Count - 1;
                        }
                    }
                    int[] idx = new int[t.Length - 1];
                    for (int i = 1; i < t.Length; i++) idx[i - 1] = Corner(current, t[i], v, vt, vn);
                    for (int i = 1; i + 1 < idx.Length; i++)
                    {
                        current.triangles[current.sub].Add(idx[0]);
                        current.triangles[current.sub].Add(idx[i]);
                        current.triangles[current.sub].Add(idx[i + 1]);
                    }
                    break;
                }
            }
        }
        foreach (Part part in parts)
        {
            if (part.materials.Count == 0) continue;
            Mesh mesh = new Mesh();
            mesh.name = part.go.name;
            mesh.vertices = part.vertices.ToArray();
            mesh.uv = part.uvs.ToArray();
            mesh.subMeshCount = part.materials.Count;
            for (int i = 0; i < part.materials.Count; i++) mesh.SetTriangles(part.triangles[i].ToArray(), i);
            if (part.hasNormals) mesh.normals = part.normals.ToArray();
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            part.go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Parts naming the same material share one Material, as an imported model's renderers do.
            Material[] materials = new Material[part.materials.Count];
            for (int i = 0; i < materials.Length; i++) if (!made.TryGetValue(part.materials[i], out materials[i])) made[part.materials[i]] = materials[i] = new Material(Shader.Find(shaders.TryGetValue(part.materials[i], out string shader) ? shader : "KSP/Diffuse")) { name = part.materials[i] };
            part.go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            part.go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        return root;
    }

    static int Corner(Part part, string spec, List<Vector3> v, List<Vector2> vt, List<Vector3> vn)
    {
        int index;
        if (part.corners.TryGetValue(spec, out index)) return index;
        string[] p = spec.Split('/');
        Func<int, int, int> at = (i, count) => i < 0 ? count + i : i - 1;
        part.vertices.Add(v[at(int.Parse(p[0]), v.Count)]);
        part.uvs.Add(p.Length > 1 && p[1].Length > 0 ? vt[at(int.Parse(p[1]), vt.Count)] : Vector2.zero);
        if (p.Length > 2 && p[2].Length > 0) part.normals.Add(vn[at(int.Parse(p[2]), vn.Count)]);
        else { part.normals.Add(Vector3.up); part.hasNormals = false; }
        index = part.vertices.Count - 1;
        part.corners[spec] = index;
        return index;
    }
}
