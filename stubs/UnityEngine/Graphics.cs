// Stand-in of the Unity engine API: textures (real pixels, PNG/JPG through StbImageSharp/StbImageWriteSharp), sprites,
// cameras, renderers, materials, shaders, lights and render settings; they hold settings and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        internal Color32[] m_pixels = new Color32[0];
        internal override void OnCloned() { m_pixels = (Color32[])m_pixels.Clone(); }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public int mipmapCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Alloc(width, height);
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color32(205, 205, 205, 255);
        }

        void Alloc(int w, int h)
        {
            m_width = Math.Max(1, w);
            m_height = Math.Max(1, h);
            m_pixels = new Color32[m_width * m_height];
        }

        /// <summary>
        /// Each get builds a new 4x4 texture, so two gets give different objects; Unity returns one
        /// shared built-in texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4) { name = "white" }; t.Fill(new Color32(255, 255, 255, 255)); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4) { name = "black" }; t.Fill(new Color32(0, 0, 0, 255)); return t; } }
        internal void Fill(Color32 c) { for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c; }

        Color32 Keep(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_width) + m_width) % m_width; y = ((y % m_height) + m_height) % m_height; }
            else { x = Mathf.Clamp(x, 0, m_width - 1); y = Mathf.Clamp(y, 0, m_height - 1); }
            return y * m_width + x;
        }
        public Color GetPixel(int x, int y) => m_pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = Keep(color);
        }
        /// <summary>
        /// Takes only the nearest sample: the texel at (int)(u*width), (int)(v*height), wrapped or
        /// clamped by wrapMode, with no blend of neighbours as Unity does. For example, u = 0.6 on
        /// a 4-wide texture reads x = 2.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * m_width), (int)(v * m_height));
        public Color[] GetPixels()
        {
            var res = new Color[m_pixels.Length];
            for (int i = 0; i < res.Length; i++) res[i] = m_pixels[i];
            return res;
        }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var res = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) res[j * blockWidth + i] = m_pixels[Index(x + i, y + j)];
            return res;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = Keep(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = Keep(colors[i]);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Only this overload sets isReadable, and no other member here checks the flag. So
        /// GetPixels and SetPixels keep working on a texture marked non-readable, where Unity
        /// reports an error.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int width, int height) { Alloc(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; Alloc(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        // Copies from RenderTexture.active (a blank screen when none is active); both origins are bottom-left.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    Color32 c = new Color32(0, 0, 0, 255);
                    if (rt != null && x >= 0 && y >= 0 && x < rt.m_width && y < rt.m_height) c = rt.m_pixels[y * rt.m_width + x];
                    m_pixels[dy * m_width + dx] = Keep(c);
                }
            }
        }

        internal void LoadDecoded(int w, int h, byte[] rgba, TextureFormat fmt)
        {
            format = fmt;
            Alloc(w, h);
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4) m_pixels[y * w + x] = Keep(new Color32(rgba[src], rgba[src + 1], rgba[src + 2], rgba[src + 3]));
            }
        }

        // Top-down rows of RGBA or RGB bytes, as image files hold them.
        internal byte[] TopDown(int comps)
        {
            var data = new byte[m_width * m_height * comps];
            int k = 0;
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    Color32 c = m_pixels[y * m_width + x];
                    data[k++] = c.r; data[k++] = c.g; data[k++] = c.b;
                    if (comps == 4) data[k++] = c.a;
                }
            }
            return data;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try
            {
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Data == null) return false;
            bool png = data.Length > 4 && data[0] == 0x89 && data[1] == (byte)'P';
            tex.LoadDecoded(img.Width, img.Height, img.Data, png ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(tex.TopDown(alpha ? 4 : 3), tex.width, tex.height,
                    alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
                return ms.ToArray();
            }
        }
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(tex.TopDown(3), tex.width, tex.height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Mathf.Clamp(quality, 1, 100));
                return ms.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        bool m_created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = Math.Max(1, width);
            m_height = Math.Max(1, height);
            this.depth = depth;
            this.format = format;
            m_pixels = new Color32[m_width * m_height];
        }
        public bool Create() { m_created = true; return true; }
        public bool IsCreated() => m_created;
        public void Release() { m_created = false; }
        /// <summary>
        /// Makes a new texture on each call, and ReleaseTemporary does nothing, whereas Unity hands
        /// out and reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        internal static readonly Dictionary<int, Vector4> s_globals = new Dictionary<int, Vector4>();
        static readonly Dictionary<string, string[]> s_known = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic" } },
            { "Legacy Shaders/Particles/Additive", new[] { "_TintColor", "_MainTex" } },
            { "Legacy Shaders/Particles/Alpha Blended", new[] { "_TintColor", "_MainTex" } },
            { "Particles/Additive", new[] { "_TintColor", "_MainTex" } },
            { "Particles/Standard Unlit", new[] { "_Color", "_MainTex", "_EmissionColor" } },
            { "Mobile/Particles/Additive", new[] { "_MainTex" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "UI/Default", new[] { "_Color", "_MainTex" } },
            { "Hidden/Internal-Colored", new[] { "_Color" } },
        };
        internal HashSet<string> m_properties = new HashSet<string>();

        // The shaders the engine ships (the standard, particle, sprite, unlit and UI ones); any other name gives null.
        public static Shader Find(string name)
        {
            if (name == null || !s_known.TryGetValue(name, out string[] props)) return null;
            return new Shader { name = name, m_properties = new HashSet<string>(props) };
        }
        /// <summary>
        /// Always true here; in Unity it depends on the shader and the graphics device.
        /// </summary>
        public bool isSupported => true;
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
                s_names[id] = name;
            }
            return id;
        }
        internal static string NameOf(int id) => s_names.TryGetValue(id, out string n) ? n : "#" + id;
        public static void SetGlobalVector(int id, Vector4 v) => s_globals[id] = v;
        public static void SetGlobalVector(string name, Vector4 v) => SetGlobalVector(PropertyToID(name), v);
        public static Vector4 GetGlobalVector(int id) => s_globals.TryGetValue(id, out Vector4 v) ? v : Vector4.zero;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static void SetGlobalColor(int id, Color c) => SetGlobalVector(id, c);
        public static void SetGlobalColor(string name, Color c) => SetGlobalVector(name, c);
        public static Color GetGlobalColor(int id) => GetGlobalVector(id);
        public static Color GetGlobalColor(string name) => GetGlobalVector(name);
        public static void SetGlobalFloat(int id, float f) => SetGlobalVector(id, new Vector4(f, 0f, 0f, 0f));
        public static void SetGlobalFloat(string name, float f) => SetGlobalFloat(PropertyToID(name), f);
        public static float GetGlobalFloat(int id) => GetGlobalVector(id).x;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
    }

    // Named values of a material or a property block.
    public class PropertySet
    {
        internal Dictionary<string, object> m_values = new Dictionary<string, object>();
        internal T Get<T>(string n, T d) => m_values.TryGetValue(n, out object v) && v is T t ? t : d;
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => Get(name, m_values.TryGetValue(name, out object v) && v is Vector4 x ? (Color)x : Color.clear);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => m_values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => m_values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string name) => Get(name, m_values.TryGetValue(name, out object v) && v is Color c ? (Vector4)c : Vector4.zero);
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
    }

    public sealed class MaterialPropertyBlock : PropertySet
    {
        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();
    }

    public class Material : Object
    {
        PropertySet m_props = new PropertySet();
        HashSet<string> m_keywords = new HashSet<string>();
        int m_renderQueue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        internal override void OnCloned()
        {
            m_props = new PropertySet { m_values = new Dictionary<string, object>(m_props.m_values) };
            m_keywords = new HashSet<string>(m_keywords);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_props.m_values = new Dictionary<string, object>(mat.m_props.m_values);
            m_keywords.Clear();
            m_keywords.UnionWith(mat.m_keywords);
            m_renderQueue = mat.m_renderQueue;
        }
        /// <summary>
        /// Gives -1 until a value is set, because this stub holds no shader queue; Unity returns
        /// the shader's queue in that case.
        /// </summary>
        public int renderQueue { get => m_renderQueue; set => m_renderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => m_props.m_values.ContainsKey(name) || (shader != null && shader.m_properties.Contains(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => m_props.SetColor(name, value);
        public void SetColor(int nameID, Color value) => m_props.SetColor(nameID, value);
        public Color GetColor(string name) => m_props.m_values.ContainsKey(name) ? m_props.GetColor(name) : Color.white;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => m_props.SetFloat(name, value);
        public void SetFloat(int nameID, float value) => m_props.SetFloat(nameID, value);
        public float GetFloat(string name) => m_props.GetFloat(name);
        public float GetFloat(int nameID) => m_props.GetFloat(nameID);
        public void SetInt(string name, int value) => m_props.SetInt(name, value);
        public int GetInt(string name) => m_props.GetInt(name);
        public void SetVector(string name, Vector4 value) => m_props.SetVector(name, value);
        public Vector4 GetVector(string name) => m_props.GetVector(name);
        public void SetTexture(string name, Texture value) => m_props.SetTexture(name, value);
        public void SetTexture(int nameID, Texture value) => m_props.SetTexture(nameID, value);
        public Texture GetTexture(string name) => m_props.GetTexture(name);
        public Texture GetTexture(int nameID) => m_props.GetTexture(nameID);
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public struct Bounds
    {
        Vector3 m_center, m_extents;
        public Bounds(Vector3 center, Vector3 size) { m_center = center; m_extents = size * 0.5f; }
        public Vector3 center { get => m_center; set => m_center = value; }
        public Vector3 size { get => m_extents * 2f; set => m_extents = value * 0.5f; }
        public Vector3 extents { get => m_extents; set => m_extents = value; }
        public Vector3 min { get => m_center - m_extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_center + m_extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { m_extents = (max - min) * 0.5f; m_center = min + m_extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public bool Contains(Vector3 p) => p.x >= min.x && p.y >= min.y && p.z >= min.z && p.x <= max.x && p.y <= max.y && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public override string ToString() => $"Center: {m_center}, Extents: {m_extents}";
        // The world box around this local box's eight corners as placed by t.
        internal Bounds ToWorld(Transform t)
        {
            var b = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            }
            return b;
        }
    }

    public class Renderer : Component
    {
        Material[] m_shared = new Material[0];
        bool m_instanced;
        MaterialPropertyBlock m_block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        /// <summary>
        /// True whenever the renderer is enabled and its object is active in the hierarchy. Unity's
        /// isVisible instead tells whether any camera sees the renderer, which this stub never
        /// works out.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        // Local-space box the world bounds are made from (a unit cube unless set).
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>
        /// Built from localBounds placed by the transform, not from a mesh as in Unity, so until
        /// localBounds is set it is the transformed unit cube.
        /// </summary>
        public Bounds bounds => localBounds.ToWorld(transform);
        public Material sharedMaterial { get => m_shared.Length > 0 ? m_shared[0] : null; set { m_shared = new[] { value }; m_instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])m_shared.Clone(); set { m_shared = (Material[])value.Clone(); m_instanced = false; } }
        // The renderer's own copies: made from the shared materials on first use.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; m_instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; m_instanced = true; }
        }
        void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            if (m_shared.Length == 0) m_shared = new[] { new Material(Shader.Find("Standard")) };
            for (int i = 0; i < m_shared.Length; i++)
            {
                if (m_shared[i] != null) m_shared[i] = new Material(m_shared[i]) { name = m_shared[i].name + " (Instance)" };
            }
        }
        internal override void OnCloned() { m_shared = (Material[])m_shared.Clone(); m_instanced = false; }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_values = m_block == null ? new Dictionary<string, object>() : new Dictionary<string, object>(m_block.m_values);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = properties == null ? null : new MaterialPropertyBlock { m_values = new Dictionary<string, object>(properties.m_values) };
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i];
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(m_positions, positions, n);
            return n;
        }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        internal override void OnCloned() { base.OnCloned(); m_positions = (Vector3[])m_positions.Clone(); }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        internal static void Reset()
        {
            fog = false; fogColor = Color.gray; fogDensity = 0.01f; fogStartDistance = 0f; fogEndDistance = 300f;
            ambientMode = AmbientMode.Skybox; ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f); ambientIntensity = 1f; skybox = null; sun = null;
        }
        static RenderSettings() { Reset(); }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public struct Ray
    {
        public Vector3 origin;
        Vector3 m_direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }
        public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + m_direction * distance;
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender, onPostRender, onPreCull;
        internal static readonly List<Camera> s_all = new List<Camera>();
        float m_aspect = -1f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int renderCount { get; private set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => m_aspect > 0f ? m_aspect : pixelWidth / (float)Math.Max(1, pixelHeight); set => m_aspect = value; }
        public void ResetAspect() => m_aspect = -1f;
        public void ResetProjectionMatrix() { }

        public static Camera main
        {
            get
            {
                s_all.RemoveAll(c => c.m_destroyed);
                foreach (Camera c in s_all) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera current { get; private set; }
        public static Camera[] allCameras => s_all.FindAll(c => c.isActiveAndEnabled).ToArray();
        internal override void OnAdded() => s_all.Add(this);
        internal override void OnCloned() => s_all.Add(this);

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            depth = other.depth; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        // Runs the render callbacks; the target texture keeps its pixels (nothing is drawn).
        public void Render()
        {
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                onPreRender?.Invoke(this);
                renderCount++;
                onPostRender?.Invoke(this);
            }
            finally
            {
                current = null;
            }
        }

        /// <summary>
        /// Always a perspective projection from fieldOfView. orthographic and orthographicSize are
        /// ignored here and in ScreenPointToRay, unlike Unity, which projects orthographic cameras
        /// accordingly.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = transform.InverseTransformPoint(p);
            float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float z = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            float nx = v.x * f / aspect / z, ny = v.y * f / z;
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 s = WorldToScreenPoint(p);
            return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            var dir = new Vector3((pos.x / pixelWidth * 2f - 1f) * t * aspect, (pos.y / pixelHeight * 2f - 1f) * t, 1f);
            return new Ray(transform.position, transform.TransformDirection(dir));
        }
    }

    public static partial class Graphics
    {
        // Host API: draws source over the whole of dest (nearest sample), e.g. a scene "rendered" from Camera.onPreRender.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest throws here, whereas Unity's Blit to a null destination draws to the
            // screen.
            for (int y = 0; y < dest.m_height; y++)
                for (int x = 0; x < dest.m_width; x++)
                    dest.m_pixels[y * dest.m_width + x] = source.m_pixels[y * source.m_height / dest.m_height * source.m_width + x * source.m_width / dest.m_width];
        }

        internal static void ResetAll()
        {
            Camera.s_all.Clear();
            Camera.onPreRender = Camera.onPostRender = Camera.onPreCull = null;
            RenderTexture.active = null;
            Shader.s_globals.Clear();
            RenderSettings.Reset();
            ParticleSystem.s_all.Clear();
        }
    }
}
