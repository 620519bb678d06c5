/*
 * Loads palettes and per-texture role maps lazily from a plugin folder. For an item prefab, it
 * clones the armour and renderer materials and swaps their textures for recoloured copies. In each
 * texture the pixel's role id picks a palette colour, and the pixel's luma against its role's mean
 * luma keeps the shading; wing palettes use a grain and vein pattern instead. Built textures stay
 * cached by texture name, width, palette and tint, while source pixels and role maps are cached
 * only until EndPass clears them and logs the counters. Role pixel counts gathered while building
 * choose the colour that tints the inventory icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimArmory
{
    /// <summary>
    /// Recolours armour pieces by look palette. A role map next to each
    /// texture gives every pixel a region id (leather, metal, cloth, ...);
    /// the palette maps region ids to target colours, and the original
    /// shading is kept on top. Results are cached per texture, palette and
    /// tint, and the inventory icon is tinted with the dominant colour.
    /// </summary>
    internal static class ArmourRecolour
    {
        // ---------------- vocabulary: palettes.tsv name -> id ----------------

        internal static readonly Dictionary<string, int> Vocab = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            {"unassigned",0},{"skin",1},{"fur",2},{"fur_card",3},{"hair",4},{"hide",5},{"leather",6},
            {"strap",7},{"belt",8},{"buckle",9},{"metal_plate",10},{"scale_plate",11},{"chain_mail",12},
            {"rivet",13},{"cloth",14},{"linen",15},{"bone",16},{"skull",17},{"horn",18},{"hood_fabric",19},
            {"hood_face",20},{"eyes",21},{"rope",22},{"gem",23},{"glow",24},{"trim",25},{"feather",26},
            {"wood",27},{"chitin",28},{"inner",29}
        };

        // Roles that are never recoloured: skin, hair, eyes, face, glow, gems,
        // the inner layer, buckles and rivets keep their original look.
        private static bool[] BuildNever()
        {
            // Indexed by role id, which is a byte read from the role map, so 256 entries cover
            // every value a map can hold.
            var n = new bool[256];
            foreach (var k in new[] { "skin", "hair", "eyes", "hood_face", "glow", "gem", "inner", "buckle", "rivet" }) n[Vocab[k]] = true;
            // Ids 30 to 254 have no vocabulary word and stay false here; Build still leaves them
            // alone because no palette can target them.
            n[255] = true;           // unmapped
            return n;
        }
        /// <summary>
        /// Used both when loading palettes, which reject these roles, and when building, which
        /// skips them.
        /// </summary>
        private static readonly bool[] Never = BuildNever();

        // ---------------- palettes ----------------

        internal sealed class Palette
        {
            /// <summary>
            /// Key in the palette table; a later line in palettes.tsv with the same id replaces the
            /// earlier one.
            /// </summary>
            public string Id;
            public bool Wing;                      // sheen-with-grain recolourer
            /// <summary>
            /// Both dictionaries are keyed by role id and filled together, so every role in Target
            /// also has an entry in Gamma.
            /// </summary>
            public readonly Dictionary<int, Color> Target = new Dictionary<int, Color>();
            public readonly Dictionary<int, float> Gamma = new Dictionary<int, float>();
        }
        private static readonly Dictionary<string, Palette> Palettes = new Dictionary<string, Palette>(StringComparer.Ordinal);

        /// <summary>
        /// Set before the load is attempted, so a missing folder or file is reported once and not
        /// retried.
        /// </summary>
        private static bool _loaded;
        private static string _dir;

        // result cache: texture name + width + palette + mul -> recoloured texture
        private static readonly Dictionary<string, Texture2D> Built = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        // readable copies of sources (a vanilla GetPixels32 on a compressed or non-readable texture fails)
        private static readonly Dictionary<Texture2D, Color32[]> Source = new Dictionary<Texture2D, Color32[]>();
        /// <summary>
        /// Also stores null for missing or mismatched maps, so a failed file is not read again
        /// until EndPass clears the cache.
        /// </summary>
        private static readonly Dictionary<string, byte[]> RoleIds = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // pixel counts per role for each built texture: the icon tint uses the most common role
        private static readonly Dictionary<string, int[]> RoleCounts = new Dictionary<string, int[]>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of warnings already logged, so each is written only once per session.
        /// </summary>
        private static readonly HashSet<string> Once = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly List<string> Missing = new List<string>();
        /// <summary>
        /// Cumulative totals reported by EndPass; nothing here resets them between passes.
        /// </summary>
        internal static int TexturesBuilt, SourcesRead, Items, Icons = 0, OpaqueDxt1 = 0;
        internal static long BytesBuilt;
        internal static double Ms;
        /// <summary>
        /// When false, built textures stay uncompressed RGB24 or RGBA32.
        /// </summary>
        internal static bool Compress = true;

        // Approximate GPU memory of a Texture2D, mipmaps included.
        internal static long GpuBytes(Texture2D t)
        {
            // Block formats use 0.5 (DXT1) or 1 (DXT5) bytes per pixel; any format other than
            // DXT5, DXT1 and RGB24 is counted at 4 bytes.
            float bpp = t.format == TextureFormat.DXT5 ? 1f
                      : t.format == TextureFormat.DXT1 ? 0.5f
                      : t.format == TextureFormat.RGB24 ? 3f : 4f;  // RGBA32
            long b = 0;
            int w = t.width, h = t.height;
            // A texture without mipmaps still counts its base level.
            for (int m = 0; m < Mathf.Max(1, t.mipmapCount); m++)
            {
                int mw = Mathf.Max(1, w >> m), mh = Mathf.Max(1, h >> m);
                // Block formats store whole 4x4 blocks, so a 1x1 mip of a DXT1 texture counts as
                // 4x4 x 0.5 = 8 bytes, and a 512x512 base level counts as 131072 bytes.
                if (t.format == TextureFormat.DXT5 || t.format == TextureFormat.DXT1)
                { mw = Mathf.Max(4, (mw + 3) / 4 * 4); mh = Mathf.Max(4, (mh + 3) / 4 * 4); }
                b += (long)(mw * mh * bpp);
            }
            return b;
        }

        internal static IEnumerable<Texture2D> BuiltTextures
        {
            // Skips the null entries that Replace stores for textures with no palette role.
            get { foreach (var t in Built.Values) if (t != null) yield return t; }
        }

        // ---------------- palettes.tsv ----------------

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            _dir = FindDir();
            if (_dir == null)
            {
                // Apply still runs afterwards, but with no palettes loaded every lookup misses and
                // the item keeps its look.
                CorePlugin.Log.LogError("[looks] RoleMaps folder not found (RenvitroArmoryAssets\\assets\\RoleMaps): set-look armour keeps the vanilla look.");
                return;
            }
            var tsv = Path.Combine(_dir, "palettes.tsv");
            if (!File.Exists(tsv)) { CorePlugin.Log.LogError("[looks] palettes.tsv missing in " + _dir); return; }
            int skipped = 0;
            foreach (var raw in File.ReadAllLines(tsv))
            {
                // Empty lines and lines starting with # are ignored.
                if (raw.Length == 0 || raw[0] == '#') continue;
                // Expected layout: palette id, kind ("wing" selects the wing recolourer), then
                // pairs such as "leather=#804020:1.2" separated by semicolons.
                var f = raw.Split('\t');
                if (f.Length < 3) { skipped++; continue; }
                var pal = new Palette { Id = f[0].Trim(), Wing = f[1].Trim() == "wing" };
                foreach (var pair in f[2].Split(';'))
                {
                    // The last colon separates the gamma. It must come after the equals sign, so a
                    // pair without ":gamma" is skipped as bad.
                    int eq = pair.IndexOf('='), last = pair.LastIndexOf(':');
                    if (eq <= 0 || last <= eq) { skipped++; continue; }
                    var word = pair.Substring(0, eq).Trim();
                    // Unknown words and never-recoloured roles count as bad entries.
                    if (!Vocab.TryGetValue(word, out int role) || Never[role]) { skipped++; continue; }
                    if (!ColorUtility.TryParseHtmlString(pair.Substring(eq + 1, last - eq - 1).Trim(), out var col)) { skipped++; continue; }
                    // An unparsable gamma falls back to 1, which leaves the shading ratio
                    // unchanged.
                    float g = float.TryParse(pair.Substring(last + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var gv) ? gv : 1f;
                    pal.Target[role] = col; pal.Gamma[role] = g;
                }
                Palettes[pal.Id] = pal;
            }
            CorePlugin.Log.LogInfo($"[looks] {Palettes.Count} armour palettes loaded from {tsv}{(skipped > 0 ? $" ({skipped} bad entries skipped)" : "")}.");
        }

        private static string FindDir()
        {
            var plugins = Paths.PluginPath;
            // The two known layouts are checked first, before any recursive search.
            foreach (var p in new[] { Path.Combine(plugins, "RenvitroArmoryAssets", "assets", "RoleMaps"),
                                      Path.Combine(plugins, "RenvitroArmory", "RoleMaps") })
                if (Directory.Exists(p)) { CorePlugin.Log.LogInfo("[looks] RoleMaps folder: " + p); return p; }
            // any layout inside plugins (the zip's top folder may be named differently)
            try
            {
                // A recursive search of the plugins folder. It accepts a RoleMaps folder only
                // under an "assets" folder of the assets package or directly under a folder whose
                // name ends with the package name.
                foreach (var d in Directory.GetDirectories(plugins, "RoleMaps", SearchOption.AllDirectories))
                {
                    var parent = Directory.GetParent(d);
                    bool asAssets = parent != null && parent.Name.Equals("assets", StringComparison.OrdinalIgnoreCase)
                                    && parent.Parent != null && parent.Parent.Name.EndsWith("RenvitroArmoryAssets", StringComparison.OrdinalIgnoreCase);
                    bool flat = parent != null && parent.Name.EndsWith("RenvitroArmory", StringComparison.OrdinalIgnoreCase);
                    if (asAssets || flat) { CorePlugin.Log.LogInfo("[looks] RoleMaps folder (subfolder layout): " + d); return d; }
                }
            }
            catch (Exception ex) { CorePlugin.Log.LogWarning("[looks] RoleMaps search failed: " + ex.Message); }
            // Null makes EnsureLoaded log an error and load no palettes.
            return null;
        }

        /// <summary>
        /// Also triggers the lazy palette load.
        /// </summary>
        internal static bool HasPalette(string id) { EnsureLoaded(); return id != null && Palettes.ContainsKey(id); }

        // ---------------- the recolour ----------------

        /// <summary>Recolours the prefab's materials and the item data; returns true when
        /// something was recoloured.</summary>
        internal static bool Apply(GameObject prefab, ItemDrop.ItemData.SharedData data, string paletteId)
        {
            // No graphics device (dedicated server): nothing to recolour.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return false;
            EnsureLoaded();
            // TryGetValue throws on a null key, so a null id is looked up as the empty string and
            // misses.
            if (!Palettes.TryGetValue(paletteId ?? "", out var pal))
            {
                // Unknown id: vanilla look, warned once.
                if (Once.Add("pal|" + paletteId)) CorePlugin.Log.LogWarning($"[looks] palette '{paletteId}' not found: {prefab.name} keeps the vanilla look.");
                return false;
            }
            var sw = Stopwatch.StartNew();
            // Remembered so LoadRoleIds can name the item that first asked for a missing role map.
            _current = prefab.name;
            // Summed across every texture replaced for this item, cached or newly built; Replace
            // adds each texture's counts.
            var counts = new int[256];
            // Number of material texture slots replaced; the return value is true only when it is
            // above zero.
            int n = 0;
            try
            {
                var t = data.m_itemType;
                if (data.m_armorMaterial)
                {
                    // Only chest and leg armour materials carry the overlay texture properties
                    // recoloured here.
                    if (t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs)
                    {
                        // Never mutate the shared asset - clone, recolour, point here
                        var mat = new Material(data.m_armorMaterial);
                        bool any = false;
                        foreach (var prop in new[] { "_ChestTex", "_LegsTex" })
                            if (Replace(mat, prop, pal, overlay: true, Color.white, counts)) { any = true; n++; }
                        // The clone is kept only if at least one overlay property was replaced;
                        // otherwise it is destroyed to avoid leaking a material.
                        if (any) data.m_armorMaterial = mat; else UnityEngine.Object.Destroy(mat);
                    }
                }
                // prefab renderers: clone each material before recolouring
                foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                    // Unity hands back a copy of this array, so edits take effect only when it is
                    // assigned back below.
                    var mats = r.sharedMaterials;
                    bool any = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        var m = mats[i];
                        if (m == null || !m.HasProperty("_MainTex")) continue;
                        // The material's tint is passed on and baked into the pixels that keep
                        // their original colour.
                        Color mul = m.HasProperty("_Color") ? m.color : Color.white;
                        var clone = new Material(m);
                        if (Replace(clone, "_MainTex", pal, overlay: false, mul, counts))
                        {
                            // The tint now lives in the texture, so the colour is reset to white
                            // to avoid applying it twice; only its alpha is kept.
                            if (clone.HasProperty("_Color")) clone.color = new Color(1f, 1f, 1f, mul.a);
                            mats[i] = clone; any = true; n++;
                        }
                        else UnityEngine.Object.Destroy(clone);
                    }
                    if (any) r.sharedMaterials = mats;
                }
                // Inventory icon: tint the sprite by the palette colour of the most
                // used role, original shading on top.
                int dom = -1, domN = 0;
                // Only roles the palette targets are considered, and a strict comparison means a
                // tie keeps the lower role id. If nothing was counted, dom stays -1 and the icon
                // is left alone.
                for (int role = 0; role < 256; role++) if (counts[role] > domN && pal.Target.ContainsKey(role)) { domN = counts[role]; dom = role; }
                if (dom >= 0 && data.m_icons != null && data.m_icons.Length > 0 && data.m_icons[0])
                {
                    // Only the first icon is tinted, and the icon array is replaced by that single
                    // sprite.
                    var sprite = IconTint.Tint(data.m_icons[0], pal.Target[dom], 0.85f);
                    if (sprite) { sprite.name = data.m_icons[0].name + " - " + pal.Id; data.m_icons = new[] { sprite }; Icons++; }
                }
                Items++;
            }
            catch (Exception e)
            {
                // Changes made before the exception stay in place; Items is not counted for this
                // prefab.
                CorePlugin.Log.LogWarning($"[looks] {prefab.name}: recolour failed ({e.GetType().Name}: {e.Message}); vanilla look kept where not done.");
            }
            // The time is added whether or not the recolour succeeded.
            Ms += sw.Elapsed.TotalMilliseconds;
            return n > 0;
        }

        private static string _current;

        // Role map file for a texture; it has the same pixel layout as the texture.
        internal static string RoleFileFor(string texName, bool overlay)
        {
            // Example: "Foo_d" gives "tex_Foo_roleid.png", or "Overlay_Foo_roleid.png" for an
            // overlay property.
            string t = texName ?? "";
            // the tree-bark texture uses the deer-hide cape's bark role map
            if (t.StartsWith("(Wood 26) tree bark", StringComparison.OrdinalIgnoreCase)) return "tex_CapeDeerHide_bark64_roleid.png";
            if (t.EndsWith("_d", StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - 2);   // drop the _d suffix
            return (overlay ? "Overlay_" : "tex_") + t + "_roleid.png";
        }

        // true when the image holds none of the palette's recolourable roles:
        // recolouring would give the same picture.
        private static bool NoPaletteRole(byte[] ids, Palette pal)
        {
            // Marks every role id present in the map, then looks for one the palette both targets
            // and may recolour.
            var found = new bool[256];
            foreach (var v in ids) found[v] = true;
            foreach (var role in pal.Target.Keys)
                if (!Never[role] && found[role]) return false;
            return true;
        }

        private static bool Replace(Material material, string property, Palette pal, bool overlay, Color mul, int[] counts)
        {
            if (!material.HasProperty(property)) return false;
            // Textures of 4 pixels or less in either dimension are not recoloured, and neither is
            // any texture whose name contains "armor_none".
            if (!(material.GetTexture(property) is Texture2D tex) || tex.width <= 4 || tex.height <= 4
                || tex.name.IndexOf("armor_none", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            var file = RoleFileFor(tex.name, overlay);
            var ids = LoadRoleIds(file, tex.width, tex.height);
            if (ids == null) return false;
            // Overlays ignore the material tint, so they share one entry; other textures are keyed
            // by the tint's RGB hex, since the tint is baked into the result.
            string key = tex.name + "|" + tex.width + "|" + pal.Id + "|" + (overlay ? "ov" : ColorUtility.ToHtmlStringRGB(mul));
            if (!Built.TryGetValue(key, out var renewed))
            {
                // A null entry records "nothing to recolour", so later lookups return false at
                // once without rescanning the map.
                if (NoPaletteRole(ids, pal)) { Built[key] = null; return false; }  // no regions to recolour
                renewed = Build(tex, ids, pal, overlay, mul, out int[] rc);
                // A size mismatch is not cached, so the same texture is tried again on the next
                // call.
                if (renewed == null) return false;
                Built[key] = renewed; RoleCounts[key] = rc;
            }
            if (renewed == null) return false;
            // Runs for cached textures too, so every item that uses a texture counts its roles.
            if (RoleCounts.TryGetValue(key, out var add)) for (int i = 0; i < 256; i++) counts[i] += add[i];
            material.SetTexture(property, renewed);
            return true;
        }

        private static Texture2D Build(Texture2D original, byte[] ids, Palette pal, bool overlay, Color mul, out int[] roleCounts)
        {
            roleCounts = new int[256];
            // Source pixels are cached by texture object, so several palettes built from one
            // texture read it only once per pass.
            if (!Source.TryGetValue(original, out var px))
            {
                px = ReadTexture(original); Source[original] = px; SourcesRead++;
            }
            int w = original.width, h = original.height, N = w * h;
            // Both arrays must have one entry per pixel, in Unity's bottom-up row order.
            if (px.Length != N || ids.Length != N) return null;

            // mean luma per role (over the opaque pixels, for the overlay map)
            var lsum = new double[256]; var lcnt = new int[256];
            for (int i = 0; i < N; i++)
            {
                int role = ids[i];
                if (Never[role] || !pal.Target.ContainsKey(role)) continue;
                var c = px[i];
                // Mostly transparent overlay pixels would pull the mean luma down, so they are
                // left out.
                if (overlay && c.a < 128) continue;
                // Rec. 709 luma weights, scaled to 0..1.
                lsum[role] += (c.r * 0.2126 + c.g * 0.7152 + c.b * 0.0722) / 255.0;
                lcnt[role]++;
            }
            var meanV = new float[256]; var ttr = new float[256]; var ttg = new float[256]; var ttb = new float[256]; var gam = new float[256];
            var isT = new bool[256];
            foreach (var kv in pal.Target)
            {
                int role = kv.Key;
                if (Never[role]) continue;
                isT[role] = true;
                // A targeted role with no counted pixels gets a mean of 0, and the shading ratio
                // then falls back to 1.
                meanV[role] = lcnt[role] > 0 ? (float)(lsum[role] / lcnt[role]) : 0f;
                ttr[role] = kv.Value.r; ttg[role] = kv.Value.g; ttb[role] = kv.Value.b;
                gam[role] = pal.Gamma.TryGetValue(role, out var g) ? g : 1f;
            }
            // If the grain tile cannot be loaded, _grain stays null and the load is tried again on
            // the next wing build; meanwhile wing palettes use the shading path.
            if (pal.Wing && _grain == null) _grain = LoadGrain("insect-wing");

            // With a white tint the pixels that keep their colour are copied unchanged instead of
            // being multiplied.
            bool plain = Mathf.Approximately(mul.r, 1f) && Mathf.Approximately(mul.g, 1f) && Mathf.Approximately(mul.b, 1f);
            var outPx = new Color32[N];
            for (int i = 0; i < N; i++)
            {
                var c = px[i];
                int role = ids[i];
                // Pixels whose role is not targeted keep their colour times the material tint,
                // with alpha unchanged.
                if (!isT[role]) { outPx[i] = plain ? c : new Color32((byte)Mathf.RoundToInt(c.r * mul.r), (byte)Mathf.RoundToInt(c.g * mul.g), (byte)Mathf.RoundToInt(c.b * mul.b), c.a); continue; }
                roleCounts[role]++;
                float luma = (c.r * 0.2126f + c.g * 0.7152f + c.b * 0.0722f) / 255f;
                if (pal.Wing && _grain != null)
                {
                    int x = i % w, y = i / w;
                    float grain = (_grain[(x % 64) + 64 * (y % 64)].r / 255f - 0.5f);   // tiled 64x64 grain
                    // Example: luma 0.7 with neutral grain and no vein gives dv = 0.05, so each
                    // target channel is raised by 0.05 before clamping.
                    float dv = (luma - 0.5f) * 0.25f                                    // original shading
                             + grain * 0.14f                                            // grain
                             + WingVeins((x + 0.5f) / w, (y + 0.5f) / h);               // veins
                    outPx[i] = new Color32(B(ttr[role] + dv), B(ttg[role] + dv), B(ttb[role] + dv), c.a);  // alpha kept
                }
                else
                {
                    // Shading ratio against the role's mean luma, capped at 1.7. Example: mean 0.4
                    // and luma 0.6 give 1.5; luma 0.8 would give 2.0, capped to 1.7.
                    float vr = meanV[role] > 0.0001f ? Mathf.Min(luma / meanV[role], 1.7f) : 1f;
                    float vv = gam[role] == 1f ? vr : Mathf.Pow(vr, gam[role]);
                    // Continuing the example: with gamma 1, a red target of 0.5 times 1.5 gives
                    // 0.75, stored as 191.
                    outPx[i] = new Color32(B(ttr[role] * vv), B(ttg[role] * vv), B(ttb[role] * vv), c.a);
                }
            }
            bool mips = original.mipmapCount > 1;
            bool opaque = true;
            // Any pixel with alpha below 255 switches the format to RGBA32; the counter is raised
            // for opaque textures even when compression is off.
            for (int i = 0; i < outPx.Length && opaque; i++) if (outPx[i].a != 255) opaque = false;
            if (opaque) OpaqueDxt1++;
            var tex = new Texture2D(w, h, opaque ? TextureFormat.RGB24 : TextureFormat.RGBA32, mips, false)
            {
                name = original.name + " - look " + pal.Id, filterMode = original.filterMode, wrapMode = original.wrapMode, anisoLevel = original.anisoLevel
            };
            tex.SetPixels32(outPx);
            // The first Apply uploads the pixels and builds the mipmaps from them before
            // compression.
            tex.Apply(mips, false);
            // Compression only runs when both sides are multiples of 4, since the block formats
            // store 4x4 blocks.
            if (Compress && w % 4 == 0 && h % 4 == 0)
            {
                // Unity compresses an RGB24 texture to DXT1 and an RGBA32 texture to DXT5.
                try { tex.Compress(false); }
                catch (Exception e) { if (Once.Add("compress")) CorePlugin.Log.LogWarning("[looks] texture compression unavailable, RGBA32 kept: " + e.Message); }
            }
            // Makes the texture non-readable, which releases the CPU-side copy of its pixels.
            tex.Apply(false, true);
            TexturesBuilt++; BytesBuilt += GpuBytes(tex);
            return tex;
        }

        /// <summary>
        /// Clamps to 0..1 before scaling, so 1.2 gives 255 and -0.1 gives 0.
        /// </summary>
        private static byte B(float v) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f); }

        /// <summary>Procedural wing veins in texture space: a dark double vein along the leading
        /// edge and repeating cross veins, slightly lighter towards v = 1.</summary>
        private static float WingVeins(float u, float v)
        {
            // The leading edge runs from u = 0.7 at v = 0 to u = 0.6 at v = 1.
            float leading = 0.7f - 0.1f * v;
            float du = Mathf.Abs(u - leading);
            // The double vein lies on both sides of the leading edge: 0.09 away at v = 0,
            // narrowing to 0.025 at v = 1.
            float spine = Mathf.Abs(du - (0.025f + 0.065f * (1f - v)));
            // Cross veins repeat every 0.16 in v, slanted by the distance from the leading edge.
            float pulse = Mathf.Abs(Mathf.Repeat(v + du * 1.32f, 0.16f) - 0.08f);
            float lead = Mathf.Exp(-Mathf.Pow(spine / 0.012f, 2f));
            float pul = Mathf.Exp(-Mathf.Pow(pulse / 0.01f, 2f));
            // The result is an offset added to the shading: up to +0.065 of brightening towards v
            // = 1, with up to 0.19 darkening on the double vein and 0.135 on cross veins.
            return 0.065f * v - 0.19f * lead - 0.135f * pul;
        }

        private static Color32[] _grain;            // wing recolourer: grain source (embedded 64x64 insect-wing tile)
        private static Color32[] LoadGrain(string name)
        {
            var resource = "ValheimArmory.BugArmor." + name + ".png";
            using (var stream = typeof(ArmourRecolour).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                using (var mem = new MemoryStream()) { stream.CopyTo(mem);
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // Returns null unless the PNG decodes to exactly 64x64, which is the tile size
                    // the grain lookup in Build assumes; the temporary texture is destroyed either
                    // way.
                    try { return VgUtil.LoadPng(t, mem.ToArray()) && t.width == 64 && t.height == 64 ? t.GetPixels32() : null; }
                    finally { UnityEngine.Object.Destroy(t); }
                }
            }
        }

        // ---------------- end of pass ----------------

        internal static void EndPass()
        {
            // Nothing was read since the last pass, so nothing is cleared and no summary is
            // logged.
            if (Source.Count == 0 && RoleIds.Count == 0) return;
            // Built textures and their role counts stay cached, so later Apply calls reuse them
            // without reading sources again.
            Source.Clear(); RoleIds.Clear();            // raw sources are transient
            CorePlugin.Log.LogInfo($"[looks] armour recolour: {Items} item(s), {TexturesBuilt} texture(s) from {SourcesRead} vanilla source(s), " +
                                   $"{BytesBuilt / 1048576.0:0.00} MB GPU ({(Compress ? "DXT5, " + OpaqueDxt1 + " opaque as DXT1" : "RGBA32")} + mipmaps), {Icons} icon(s), {Ms:0} ms{(Missing.Count > 0 ? "; no role map for: " + string.Join(", ", Missing) : "")}.");
        }
        // ---------------- role maps: 8-bit PNG, grey or indexed colour ----------------

        private static byte[] LoadRoleIds(string file, int w, int h)
        {
            // Also returns cached nulls, so a missing or bad file is not retried until EndPass.
            if (RoleIds.TryGetValue(file, out var cached)) return cached;
            byte[] ids = null;
            try
            {
                var path = _dir != null ? Path.Combine(_dir, file) : null;
                // One Missing entry per file, naming the item that first needed it.
                if (path == null || !File.Exists(path)) { if (!Missing.Exists(s => s.StartsWith(file + " (", StringComparison.OrdinalIgnoreCase))) Missing.Add(file + " (" + _current + ", vanilla kept)"); }
                else
                {
                    ids = ReadGreyPng(File.ReadAllBytes(path), out int pw, out int ph);
                    // The map must match the texture pixel for pixel; a mismatched map is cached
                    // as null.
                    if (pw != w || ph != h) { CorePlugin.Log.LogWarning($"[looks] {file} is {pw}x{ph}, texture is {w}x{h}: not used."); ids = null; }
                }
            }
            catch (Exception e) { CorePlugin.Log.LogWarning($"[looks] {file}: {e.Message}"); ids = null; }
            RoleIds[file] = ids;
            return ids;
        }

        internal static byte[] ReadGreyPng(byte[] png, out int w, out int h)
        {
            w = h = 0;
            // Checks only the first two signature bytes and a minimum length before walking the
            // chunks.
            if (png.Length < 33 || png[0] != 137 || png[1] != 80) throw new InvalidDataException("not a PNG");
            int pos = 8, depth = 0, color = 0, interlace = 0;
            byte[] palette = null;
            var idat = new MemoryStream();
            while (pos + 8 <= png.Length)
            {
                // Chunk lengths are big-endian.
                int len = (png[pos] << 24) | (png[pos + 1] << 16) | (png[pos + 2] << 8) | png[pos + 3];
                string type = Encoding.ASCII.GetString(png, pos + 4, 4);
                int data = pos + 8;
                if (type == "IHDR")
                {
                    w = (png[data] << 24) | (png[data + 1] << 16) | (png[data + 2] << 8) | png[data + 3];
                    h = (png[data + 4] << 24) | (png[data + 5] << 16) | (png[data + 6] << 8) | png[data + 7];
                    depth = png[data + 8]; color = png[data + 9]; interlace = png[data + 12];
                }
                else if (type == "PLTE") { palette = new byte[len]; Buffer.BlockCopy(png, data, palette, 0, len); }
                else if (type == "IDAT") idat.Write(png, data, len);
                else if (type == "IEND") break;
                // Skips the chunk's data and its 4-byte CRC, which is not checked.
                pos = data + len + 4;
            }
            if (depth != 8 || interlace != 0) throw new InvalidDataException($"unsupported PNG (depth {depth}, interlace {interlace})");
            // Bytes per pixel at 8-bit depth for grey, indexed, RGB, grey-alpha and RGBA; any
            // other colour type is rejected.
            int bytesPerPixel = color == 0 ? 1 : color == 3 ? 1 : color == 2 ? 3 : color == 4 ? 2 : color == 6 ? 4 : 0;
            if (bytesPerPixel == 0) throw new InvalidDataException("unsupported colour type " + color);
            idat.Position = 2;                                  // skip zlib header; DeflateStream ignores the adler
            byte[] raw;
            using (var src = new DeflateStream(idat, CompressionMode.Decompress))
            using (var mem = new MemoryStream()) { src.CopyTo(mem); raw = mem.ToArray(); }
            int rowLen = w * bytesPerPixel;
            // Each row is one filter-type byte followed by the row's bytes.
            if (raw.Length < (rowLen + 1) * h) throw new InvalidDataException("PNG data too short");
            var cur = new byte[rowLen]; var prev = new byte[rowLen];
            var ids = new byte[w * h];
            for (int y = 0; y < h; y++)
            {
                // Filter 0 adds nothing, so such rows fall through the switch unchanged.
                int f = raw[y * (rowLen + 1)];
                Buffer.BlockCopy(raw, y * (rowLen + 1) + 1, cur, 0, rowLen);
                for (int i = 0; i < rowLen; i++)
                {
                    // a, b and c are the left, above and upper-left bytes of the same channel;
                    // they are 0 off the left edge and on the first row, where prev is all zeros.
                    int a = i >= bytesPerPixel ? cur[i - bytesPerPixel] : 0;
                    int b = prev[i];
                    int c = i >= bytesPerPixel ? prev[i - bytesPerPixel] : 0;
                    int x = cur[i];
                    switch (f)
                    {
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            // Paeth predictor: picks whichever neighbour is closest to a + b - c,
                            // preferring a, then b, on ties.
                            x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    cur[i] = (byte)x;
                }
                // Unity's pixel arrays start at the bottom row, so PNG rows, which start at the
                // top, are stored in reverse.
                int oy = h - 1 - y;                              // bottom-up
                for (int x = 0; x < w; x++)
                {
                    byte v = cur[x * bytesPerPixel];
                    if (color == 3 && palette != null && v * 3 < palette.Length) v = palette[v * 3];   // indexed: the palette entry's red value is the id
                    ids[oy * w + x] = v;                         // first channel = region id
                }
                // The decoded row becomes "above" for the next row; the buffers are swapped
                // instead of copied.
                var sw = prev; prev = cur; cur = sw;
            }
            return ids;
        }

        // ---------------- readable pixels ----------------

        private static Color32[] ReadTexture(Texture2D texture)
        {
            // Readable textures are read directly; anything else is drawn into a temporary render
            // texture and read back from it.
            if (texture.isReadable) return texture.GetPixels32();
            var rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var old = RenderTexture.active;
            var tmp = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(texture, rt);
                RenderTexture.active = rt;
                tmp.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0, false);
                return tmp.GetPixels32();
            }
            finally { RenderTexture.active = old; RenderTexture.ReleaseTemporary(rt); UnityEngine.Object.Destroy(tmp); }
        }
    }
}
