// Stand-in for the Unity engine: written from KerbinHighways' calls; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        internal readonly HashSet<string> m_Properties = new HashSet<string> { "_Color", "_MainTex" };
        /// <summary>
        /// The stub always reports true, unlike Unity, where this depends on whether the graphics
        /// hardware can run the shader.
        /// </summary>
        public bool isSupported { get { return true; } }
        public int renderQueue { get; set; } = 2000;

        // Shader.Find never fails here: every name gives one shared Shader with the properties its name suggests.
        public static Shader Find(string name)
        {
            // An unknown name still gives a new Shader here, unlike Unity, which returns null when
            // no shader has that name.
            if (name == null) return null;
            if (s_Shaders.TryGetValue(name, out var s) && s) return s;
            s = new Shader { name = name };
            if (name.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0) { s.m_Properties.Add("_EmissiveColor"); s.m_Properties.Add("_Emissive"); }
            if (name.IndexOf("Bumped", StringComparison.OrdinalIgnoreCase) >= 0) s.m_Properties.Add("_BumpMap");
            if (name.IndexOf("Specular", StringComparison.OrdinalIgnoreCase) >= 0) { s.m_Properties.Add("_SpecColor"); s.m_Properties.Add("_Shininess"); }
            if (name.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0) s.renderQueue = 3000;
            s_Shaders[name] = s;
            return s;
        }

        internal override Object Duplicate() { return this; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>(), m_Offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        Shader m_Shader;
        int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); m_Shader = source.m_Shader; m_RenderQueue = source.m_RenderQueue; name = source.name; }
        internal override Object Duplicate() { return new Material(this); }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public int renderQueue { get { return m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000; } set { m_RenderQueue = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name)
        {
            return m_Colors.ContainsKey(name) || m_Textures.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Vectors.ContainsKey(name)
                || (m_Shader != null && m_Shader.m_Properties.Contains(name));
        }

        public void SetColor(string name, Color value) { m_Colors[name] = value; }
        public Color GetColor(string name) { return m_Colors.TryGetValue(name, out var c) ? c : name == "_Color" ? Color.white : new Color(0, 0, 0, 0); }
        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public Texture GetTexture(string name) { return m_Textures.TryGetValue(name, out var t) ? t : null; }
        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public string[] GetTexturePropertyNames() { var n = new List<string>(m_Textures.Keys); if (m_Shader != null && m_Shader.m_Properties.Contains("_MainTex") && !n.Contains("_MainTex")) n.Insert(0, "_MainTex"); return n.ToArray(); }

        public void CopyPropertiesFromMaterial(Material m)
        {
            foreach (var p in m.m_Colors) m_Colors[p.Key] = p.Value;
            foreach (var p in m.m_Textures) m_Textures[p.Key] = p.Value;
            foreach (var p in m.m_Floats) m_Floats[p.Key] = p.Value;
            foreach (var p in m.m_Vectors) m_Vectors[p.Key] = p.Value;
            foreach (var p in m.m_Scales) m_Scales[p.Key] = p.Value;
            foreach (var p in m.m_Offsets) m_Offsets[p.Key] = p.Value;
            foreach (var k in m.m_Keywords) m_Keywords.Add(k);
        }
    }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color[] m_Pixels = new Color[0];
        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public virtual bool isReadable { get { return true; } }
        public virtual int mipmapCount { get { return 1; } }

        internal Color Sample(float u, float v)
        {
            if (m_Width == 0 || m_Height == 0 || m_Pixels.Length == 0) return Color.clear;
            int x = Mathf.Clamp((int)(u * m_Width), 0, m_Width - 1), y = Mathf.Clamp((int)(v * m_Height), 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        internal override Object Duplicate() { var t = (Texture)base.Duplicate(); t.m_Pixels = (Color[])m_Pixels.Clone(); return t; }
    }

    public sealed class Texture2D : Texture
    {
        TextureFormat m_Format;
        bool m_Mips, m_Readable = true;
        static Texture2D s_White, s_Black, s_Gray;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width; m_Height = height; m_Format = textureFormat; m_Mips = mipChain;
            m_Pixels = new Color[width * height];
            var blank = Store(new Color(0.804f, 0.804f, 0.804f, 0.804f)); for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = blank;
        }

        public TextureFormat format { get { return m_Format; } }
        public override bool isReadable { get { return m_Readable; } }
        public override int mipmapCount { get { if (!m_Mips) return 1; int n = 1, s = Math.Max(m_Width, m_Height); while (s > 1) { s >>= 1; n++; } return n; } }
        public static Texture2D whiteTexture { get { return s_White ? s_White : (s_White = Solid("white", Color.white)); } }
        public static Texture2D blackTexture { get { return s_Black ? s_Black : (s_Black = Solid("black", new Color(0, 0, 0, 0))); } }
        public static Texture2D grayTexture { get { return s_Gray ? s_Gray : (s_Gray = Solid("gray", new Color(0.5f, 0.5f, 0.5f, 0.5f))); } }

        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            return t;
        }

        Color Store(Color c)
        {
            switch (m_Format)
            {
                case TextureFormat.RGB24: case TextureFormat.DXT1: case TextureFormat.RGB565: c = (Color32)c; c.a = 1f; return c;
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: case TextureFormat.DXT5: return (Color32)c;
                case TextureFormat.Alpha8: return new Color(1, 1, 1, ((Color32)c).a / 255f);
                default: return c;
            }
        }

        void CheckRead() { if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the memory for it is not accessible from scripts. You can make the texture readable in the Texture Import Settings."); }

        void CheckWrite()
        {
            CheckRead();
            if (m_Format == TextureFormat.DXT1 || m_Format == TextureFormat.DXT5) throw new UnityException("Unsupported texture format - Texture2D::SetPixels");
        }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
            return y * m_Width + x;
        }


        public Color[] GetPixels() { CheckRead(); return (Color[])m_Pixels.Clone(); }

        public Color32[] GetPixels32() { CheckRead(); return Array.ConvertAll(m_Pixels, c => (Color32)c); }

        public void SetPixels32(Color32[] colors)
        {
            CheckWrite();
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored. Only the readability check and the
        /// optional switch to non-readable take effect, unlike Unity, which sends the pixels to the
        /// GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckRead(); if (makeNoLongerReadable) m_Readable = false; }

        public bool Resize(int width, int height) { return Resize(width, height, m_Format, m_Mips); }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            m_Readable = true; m_Width = width; m_Height = height; m_Format = format; m_Mips = hasMipMap; m_Pixels = new Color[width * height];
            return true;
        }


        /// <summary>
        /// The highQuality argument is ignored. Unity uses it to choose a slower, better
        /// compressor.
        /// </summary>
        public void Compress(bool highQuality)
        {
            if (m_Width % 4 != 0 || m_Height % 4 != 0) return;
            bool alpha = m_Format != TextureFormat.RGB24 && m_Format != TextureFormat.DXT1;
            m_Format = alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(m_Pixels[i]);
        }

        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckWrite();
            // A null active render texture yields black pixels, unlike Unity, which reads from the
            // screen in that case. The recalculateMipMaps argument is also ignored.
            var rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    var c = rt != null && sx >= 0 && sy >= 0 && sx < rt.m_Width && sy < rt.m_Height ? rt.m_Pixels[sy * rt.m_Width + sx] : Color.black;
                    m_Pixels[dy * m_Width + dx] = Store(c);
                }
        }

        internal override Object Duplicate() { var t = (Texture2D)base.Duplicate(); return t; }

        public byte[] EncodeToPNG()
        {
            var rgba = new byte[m_Width * m_Height * 4];
            for (int y = 0; y < m_Height; y++)
                for (int x = 0; x < m_Width; x++)
                {
                    Color32 c = m_Pixels[y * m_Width + x]; int o = ((m_Height - 1 - y) * m_Width + x) * 4;
                    rgba[o] = c.r; rgba[o + 1] = c.g; rgba[o + 2] = c.b; rgba[o + 3] = c.a;
                }
            return Png.Encode(m_Width, m_Height, rgba);
        }
    }

    static class Png
    {
        static uint[] s_Crc;

        static uint Crc(byte[] data, int start, int length)
        {
            if (s_Crc == null)
            {
                s_Crc = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; s_Crc[n] = c; }
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + length; i++) crc = s_Crc[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static void Chunk(Stream s, string type, byte[] data)
        {
            BigEndian(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            BigEndian(s, Crc(body, 0, body.Length));
        }

        internal static byte[] Encode(int width, int height, byte[] rgba)
        {
            var output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream(); BigEndian(header, (uint)width); BigEndian(header, (uint)height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(output, "IHDR", header.ToArray());
            var raw = new byte[height * (width * 4 + 1)];
            for (int y = 0; y < height; y++) Buffer.BlockCopy(rgba, y * width * 4, raw, y * (width * 4 + 1) + 1, width * 4);
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0; foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            BigEndian(z, (b << 16) | a);
            Chunk(output, "IDAT", z.ToArray());
            Chunk(output, "IEND", new byte[0]);
            return output.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        bool m_Created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_Width = width; m_Height = height; this.depth = depth; this.format = format; m_Pixels = new Color[width * height]; }
        /// <summary>
        /// Each call builds a new texture and ReleaseTemporary only clears its pixels, unlike
        /// Unity, which hands textures out from a reusable pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) { return new RenderTexture(width, height, 0); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return new RenderTexture(width, height, depthBuffer, format); }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.m_Pixels = new Color[temp.m_Width * temp.m_Height]; }
        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
        public override bool isReadable { get { return false; } }
    }

    public static class Graphics
    {
        // Copies (nearest-sampling) the source's pixels into the destination; readable or not, as the GPU would.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.m_Height; y++)
                for (int x = 0; x < dest.m_Width; x++)
                    dest.m_Pixels[y * dest.m_Width + x] = source.Sample((x + 0.5f) / dest.m_Width, (y + 0.5f) / dest.m_Height);
        }

        /// <summary>
        /// The material is ignored, so this is a plain copy, unlike Unity, which draws the source
        /// through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest); }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        readonly HashSet<Material> m_Owned = new HashSet<Material>();
        bool m_Enabled = true;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        /// <summary>
        /// Here only the enabled flag and hierarchy activity count, unlike Unity, where this is
        /// true only when some camera actually renders the object.
        /// </summary>
        public bool isVisible { get { return m_Enabled && m_GameObject.activeInHierarchy; } }
        public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }
        public Matrix4x4 worldToLocalMatrix { get { return transform.worldToLocalMatrix; } }
        public Material sharedMaterial { get { return m_Materials.Length > 0 ? m_Materials[0] : null; } set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; } }
        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); } }

        Material Own(int i)
        {
            var m = m_Materials[i];
            if (m == null || m_Owned.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Owned.Add(copy); m_Materials[i] = copy;
            return copy;
        }

        public Material material
        {
            get { if (m_Materials.Length == 0) return null; return Own(0); }
            set { sharedMaterial = value; if (value != null) m_Owned.Add(value); }
        }

        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) Own(i); return (Material[])m_Materials.Clone(); }
            set { sharedMaterials = value; if (value != null) foreach (var m in value) if (m != null) m_Owned.Add(m); }
        }

        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>(); var mesh = filter != null ? filter.sharedMesh : null;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : Physics.WorldBounds(transform, mesh.bounds);
            }
        }

        internal override void CopyFrom(Component source, Func<object, object> remap)
        {
            var s = (Renderer)source;
            m_Materials = (Material[])s.m_Materials.Clone(); m_Enabled = s.m_Enabled; receiveShadows = s.receiveShadows; shadowCastingMode = s.shadowCastingMode; sortingOrder = s.sortingOrder;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float shadowStrength { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;

        internal override void CopyFrom(Component source, Func<object, object> remap)
        {
            base.CopyFrom(source, remap); var s = (Light)source;
            type = s.type; color = s.color; intensity = s.intensity; range = s.range; spotAngle = s.spotAngle; shadowStrength = s.shadowStrength; shadows = s.shadows; cullingMask = s.cullingMask;
        }
    }

    public sealed class Animation : Behaviour
    {
        /// <summary>
        /// Empty in this stub, unlike Unity, which stops every animation playing on this component.
        /// </summary>
        public void Stop() { }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public float aspect { get { return pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; } }

        public static Camera main
        {
            get
            {
                // With no MainCamera tag present, this stub falls back to the first camera it
                // finds, unlike Unity, which returns null.
                Camera first = null;
                foreach (var c in Engine.Cameras())
                {
                    if (c.tag == "MainCamera") return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }

        public static Camera current { get; internal set; }

        // A pinhole camera: vertical field of view, screen origin bottom-left, looking along its +z.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            // The orthographic settings are ignored, so every camera casts perspective rays,
            // unlike Unity, where an orthographic camera casts parallel rays.
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((2f * pos.x / Math.Max(1, pixelWidth) - 1f) * t * aspect, (2f * pos.y / Math.Max(1, pixelHeight) - 1f) * t, 1f);
            var dir = transform.rotation * local;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }

        internal override void CopyFrom(Component source, Func<object, object> remap)
        {
            base.CopyFrom(source, remap); var s = (Camera)source;
            fieldOfView = s.fieldOfView; nearClipPlane = s.nearClipPlane; farClipPlane = s.farClipPlane; cullingMask = s.cullingMask; depth = s.depth; orthographic = s.orthographic; orthographicSize = s.orthographicSize;
        }
    }
}
