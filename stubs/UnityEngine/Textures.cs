// Stand-in for the Unity engine's textures, render textures, Graphics.Blit, sprites, shaders and materials (UnityEngine): pixels held in memory and copied for real, material values kept by property name; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public abstract class Texture : Object
    {
        internal int _w, _h;
        public virtual int width { get => _w; set => throw new UnityException("Not allowed to set the size of this texture."); }
        public virtual int height { get => _h; set => throw new UnityException("Not allowed to set the size of this texture."); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        // What the GPU side holds: the pixels a Blit samples (bottom row first).
        internal abstract Color32[] Gpu { get; }

        internal Color Sample(float u, float v) => Sample(Gpu, u, v);
        internal Color Sample(Color32[] px, float u, float v)
        {
            if (px == null || _w == 0 || _h == 0 || px.Length != _w * _h) return Color.clear;
            float fx = u * _w - 0.5f, fy = v * _h - 0.5f;
            if (filterMode == FilterMode.Point) return px[Wrap(Mathf.RoundToInt(fy), _h) * _w + Wrap(Mathf.RoundToInt(fx), _w)];
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy); float tx = fx - x0, ty = fy - y0;
            Color P(int x, int y) => px[Wrap(y, _h) * _w + Wrap(x, _w)];
            return Color.LerpUnclamped(Color.LerpUnclamped(P(x0, y0), P(x0 + 1, y0), tx), Color.LerpUnclamped(P(x0, y0 + 1), P(x0 + 1, y0 + 1), tx), ty);
        }
        internal int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : i < 0 ? 0 : i >= n ? n - 1 : i;
    }

    public sealed class Texture2D : Texture
    {
        TextureFormat _fmt; bool _mips, _readable = true;
        Color32[] _cpu, _gpu;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _w = width; _h = height; _fmt = textureFormat; _mips = mipChain;
            _cpu = new Color32[width * height]; _gpu = (Color32[])_cpu.Clone();
        }
        static Texture2D s_white, s_black;
        public static Texture2D whiteTexture => s_white ? s_white : (s_white = Filled(new Color32(255, 255, 255, 255)));
        public static Texture2D blackTexture => s_black ? s_black : (s_black = Filled(new Color32(0, 0, 0, 255)));
        static Texture2D Filled(Color32 c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); t.SetPixels32(Enumerable.Repeat(c, 16).ToArray()); t.Apply(); return t; }

        public TextureFormat format => _fmt;
        public override int mipmapCount => _mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(_w, _h)), 2)) : 1;
        public override bool isReadable => _readable;
        internal override Color32[] Gpu => _gpu;
        Color32[] Cpu => _readable ? _cpu : throw new UnityException("Texture '" + name + "' is not readable, the memory for it is not accessible from scripts.");
        Color32 Store(Color32 c) { if (_fmt == TextureFormat.RGB24 || _fmt == TextureFormat.DXT1 || _fmt == TextureFormat.RGB565) c.a = 255; return c; }

        public Color GetPixel(int x, int y) => Cpu[Wrap(y, _h) * _w + Wrap(x, _w)];
        public Color GetPixelBilinear(float u, float v) => Sample(Cpu, u, v);
        public Color[] GetPixels() => Cpu.Select(c => (Color)c).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var src = Cpu; var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = src[(y + j) * _w + x + i];
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])Cpu.Clone();
        public void SetPixel(int x, int y, Color color) { var p = Cpu; if (x >= 0 && y >= 0 && x < _w && y < _h) p[y * _w + x] = Store(color); }
        public void SetPixels(Color[] colors) { var p = Cpu; Check(colors.Length); for (int i = 0; i < p.Length; i++) p[i] = Store(colors[i]); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            var p = Cpu;
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) p[(y + j) * _w + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) { var p = Cpu; Check(colors.Length); for (int i = 0; i < p.Length; i++) p[i] = Store(colors[i]); }
        void Check(int n) { if (n < _w * _h) throw new UnityException("SetPixels: array size " + n + " is smaller than the texture (" + _w + "x" + _h + ")."); }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            _gpu = (Color32[])Cpu.Clone();
            if (makeNoLongerReadable) { _readable = false; _cpu = null; }
        }
        public bool Reinitialize(int width, int height) => Reinitialize(width, height, _fmt, _mips);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (!_readable) throw new UnityException("Texture '" + name + "' is not readable.");
            _w = width; _h = height; _fmt = format; _mips = hasMipMap; _cpu = new Color32[width * height]; _gpu = new Color32[width * height];
            return true;
        }
        /// <summary>
        /// The pixels are kept exactly as they were, unlike Unity, where DXT compression is lossy
        /// and changes the colours read back.
        /// </summary>
        public void Compress(bool highQuality)
        {
            var p = Cpu;
            _fmt = _fmt == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
            _gpu = (Color32[])p.Clone();
        }
        static int Bpp(TextureFormat f) => f == TextureFormat.Alpha8 ? 1 : f == TextureFormat.RGB24 ? 3 : f == TextureFormat.RGBA32 || f == TextureFormat.ARGB32 || f == TextureFormat.BGRA32 ? 4 : 0;
        /// <summary>
        /// This stub accepts only Alpha8, RGB24, RGBA32, ARGB32 and BGRA32 data and fills only the
        /// top mip level, whereas Unity also loads formats such as RGB565 and DXT and expects data
        /// for the whole mip chain when the texture has mipmaps.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = Bpp(_fmt), n = _w * _h; var p = Cpu;
            if (bpp == 0 || data.Length < n * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < n; i++)
            {
                int o = i * bpp;
                p[i] = _fmt switch
                {
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, data[o]),
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                };
            }
        }
        /// <summary>
        /// This stub always returns four bytes per pixel in RGBA order for the top level only,
        /// whatever the format, unlike Unity, which returns the bytes in the texture's own format
        /// and includes every mip level.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            var p = Cpu; var b = new byte[p.Length * 4];
            for (int i = 0; i < p.Length; i++) { b[i * 4] = p[i].r; b[i * 4 + 1] = p[i].g; b[i * 4 + 2] = p[i].b; b[i * 4 + 3] = p[i].a; }
            return b;
        }
        // Copies a block of RenderTexture.active into this texture's CPU-side pixels (Apply uploads them).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var p = Cpu; var rt = RenderTexture.active;
            if (rt == null) throw new UnityException("ReadPixels: no RenderTexture is active and the stand-in has no screen buffer.");
            var src = rt.Gpu; if (src == null) { rt.Create(); src = rt.Gpu; }
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y), w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= rt.width || y >= rt.height || dx < 0 || dy < 0 || dx >= _w || dy >= _h) continue;
                    p[dy * _w + dx] = Store(src[y * rt.width + x]);
                }
        }
        internal override Object CloneAsset()
        {
            var t = (Texture2D)base.CloneAsset();
            t._cpu = (Color32[])_cpu?.Clone(); t._gpu = (Color32[])_gpu?.Clone();
            return t;
        }
        internal override void Kill() { base.Kill(); _cpu = _gpu = null; }
    }

    public class RenderTexture : Texture
    {
        Color32[] _px;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool sRGB { get; }
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            _w = width; _h = height; this.depth = depth; this.format = format; sRGB = readWrite != RenderTextureReadWrite.Linear;
        }
        public override int width { get => _w; set { if (_px != null) throw new UnityException("Setting the size of an already created RenderTexture is not supported."); _w = value; } }
        public override int height { get => _h; set { if (_px != null) throw new UnityException("Setting the size of an already created RenderTexture is not supported."); _h = value; } }
        internal override Color32[] Gpu => _px;
        public bool Create() { if (_px == null) _px = new Color32[_w * _h]; return true; }
        public bool IsCreated() => _px != null;
        public void Release() => _px = null;
        internal void Fill(Color c) { Create(); Array.Fill(_px, (Color32)c); }
        internal void Put(int i, Color c) => _px[i] = c;
        /// <summary>
        /// This stub builds a new texture on every call, unlike Unity, which hands out textures
        /// from a pool and can return a previously released one with matching settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer" };
            rt.Create(); return rt;
        }
        /// <summary>
        /// This stub destroys the texture at once, unlike Unity, which returns it to the temporary
        /// pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp == null) return; if (active == temp) active = null; DestroyImmediate(temp); }
        internal override void Kill() { base.Kill(); _px = null; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, mat, -1);
        // Samples the source over the whole target; a material contributes its _Color tint (sprite/unlit-colour shaders).
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            // A null target draws nothing here, unlike Unity, which then draws to the screen; the
            // pass argument is ignored, and RenderTexture.active is left unchanged, unlike Unity,
            // where Blit makes the target the active render texture.
            if (dest == null) return;
            dest.Create();
            Color tint = mat != null && mat.HasProperty("_Color") ? mat.color : Color.white;
            if (mat != null && source != null) mat.mainTexture = source;
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dest.Put(y * w + x, (source != null ? source.Sample((x + 0.5f) / w, (y + 0.5f) / h) : Color.clear) * tint);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public bool packed => false;
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
                                           new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default, bool generateFallbackPhysicsShape = false)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            { Debug.LogError("Could not create sprite: rect " + rect + " is outside the texture (" + texture.width + "x" + texture.height + ")."); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        // No shader database here: every name finds one shader object, the same one each time.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // An unknown name still yields a shader here, unlike Unity, which returns null when no
            // shader of that name exists.
            if (!s_byName.TryGetValue(name, out var s) || s == null) s_byName[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) { if (!s_ids.TryGetValue(name, out var id)) s_ids[name] = id = s_ids.Count + 1; return id; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> _tex = new Dictionary<string, Texture>();
        readonly Dictionary<string, Color> _col = new Dictionary<string, Color>();
        readonly Dictionary<string, float> _num = new Dictionary<string, float>();
        readonly HashSet<string> _kw = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var k in source._tex) _tex[k.Key] = k.Value;
            foreach (var k in source._col) _col[k.Key] = k.Value;
            foreach (var k in source._num) _num[k.Key] = k.Value;
            _kw.UnionWith(source._kw);
        }
        internal override Object CloneAsset() => new Material(this);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// This stub reports a property only after a value has been set under that name, unlike
        /// Unity, which answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string n) => _tex.ContainsKey(n) || _col.ContainsKey(n) || _num.ContainsKey(n);
        public Texture GetTexture(string n) => _tex.TryGetValue(n, out var t) ? t : null;
        public void SetTexture(string n, Texture t) => _tex[n] = t;
        public string[] GetTexturePropertyNames() => _tex.Keys.ToArray();
        public Color GetColor(string n) => _col.TryGetValue(n, out var c) ? c : new Color(0, 0, 0, 0);
        public void SetColor(string n, Color c) => _col[n] = c;
        public Vector4 GetVector(string n) => GetColor(n);
        public void SetVector(string n, Vector4 v) => _col[n] = v;
        public float GetFloat(string n) => _num.TryGetValue(n, out var v) ? v : 0f;
        public void SetFloat(string n, float v) => _num[n] = v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInt(string n, int v) => _num[n] = v;
        public void EnableKeyword(string k) => _kw.Add(k);
        public void DisableKeyword(string k) => _kw.Remove(k);
        public bool IsKeywordEnabled(string k) => _kw.Contains(k);
    }
}
