// Stand-in for the Unity engine's textures, sprites, shaders and materials (UnityEngine): pixels held in memory, material textures kept by property name; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        internal Color32[] m_pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain) { width = w; height = h; format = f; m_pixels = Enumerable.Repeat(new Color32(205, 205, 205, 255), w * h).ToArray(); }
        public bool Reinitialize(int w, int h) { width = w; height = h; m_pixels = new Color32[w * h]; return true; }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public Color[] GetPixels() => m_pixels.Select(c => (Color)c).ToArray();
        public void SetPixels32(Color32[] px) => px.CopyTo(m_pixels, 0);
        public void SetPixels(Color[] px) { for (int i = 0; i < px.Length; i++) m_pixels[i] = px[i]; }
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float ppu = 100f, uint extrude = 0, SpriteMeshType mesh = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = tex, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = ppu, border = border, name = tex != null ? tex.name : "" };
    }
    public enum SpriteMeshType { FullRect, Tight }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _tex = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> _col = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _f = new Dictionary<string, float>();
        public Shader shader { get; set; }
        private Material() { }
        public Material(Shader s) { shader = s; name = s != null ? s.name : ""; }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var k in m._tex) _tex[k.Key] = k.Value; foreach (var k in m._col) _col[k.Key] = k.Value; foreach (var k in m._f) _f[k.Key] = k.Value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string n) => _tex.ContainsKey(n) || _col.ContainsKey(n) || _f.ContainsKey(n);
        public Texture GetTexture(string n) => _tex.TryGetValue(n, out var t) ? t : null;
        public void SetTexture(string n, Texture t) => _tex[n] = t;
        public string[] GetTexturePropertyNames() => _tex.Keys.ToArray();
        public Color GetColor(string n) => _col.TryGetValue(n, out var c) ? c : Color.white;
        public void SetColor(string n, Color c) => _col[n] = c;
        public float GetFloat(string n) => _f.TryGetValue(n, out var v) ? v : 0f;
        public void SetFloat(string n, float v) => _f[n] = v;
    }
}
