/*
 * Gives the mod's panels a shared look, drag handling and a minimise bar. NativeStyle.Ensure picks
 * the game's font and panel or button sprites once, preferring the kit's art over PNGs from the ui
 * folder. Until a font is loaded, Ensure returns without setting Ready, so it can be called again
 * later. PanelDragger moves a RectTransform with the pointer and reports the position, and
 * Collapsible adds a title-bar button that hides panel children according to a bool config entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

// ----- Old Norse panels -----
// The game's own font is used, with the kit's panel art if there is one,
// else custom panel/button art from the ui folder. Fonts are only there once the game has loaded them.
//
namespace ValheimArmory
{
    internal static class NativeStyle
    {
        /// <summary>
        /// Becomes true only once a font has been found, so Ensure is repeated on each call until
        /// then.
        /// </summary>
        public static bool Ready;
        public static TMP_FontAsset Font;
        public static Sprite PanelSprite, ButtonSprite;
        public static bool FromKit;              // art from the kit, so its own colours are used

        /// <summary>
        /// Kit art is drawn untinted so its own colours show; otherwise the tint comes from config.
        /// </summary>
        public static Color PanelColor { get { return FromKit ? Color.white : VgUi.PanelTint.Value; } }

        private static string UiDir { get { return Path.Combine(VgUtil.ArmoryFolder(), "ui"); } }

        public static void Ensure()
        {
            if (Ready) return;
            // Takes the first font whose lowercased name contains "norse" or "averia". If none
            // matches, it falls back to the first non-null font found.
            if (Font == null)                      // the game's Norse font, else the first one found
            {
                TMP_FontAsset fallback = null;
                foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (f == null) continue;
                    if (fallback == null) fallback = f;
                    string n = f.name.ToLowerInvariant();
                    if (n.Contains("norse") || n.Contains("averia")) { Font = f; break; }
                }
                if (Font == null) Font = fallback;
            }
            // With no font loaded yet, Ready stays false and the sprites stay unset, so a later
            // call tries again.
            if (Font == null) return;

            // make it TMP's default font too, if TMP has none
            try
            {
                // The default font field is private, so it is set by reflection, and only when it
                // is empty, so an existing default is kept.
                FieldInfo fld = typeof(TMP_Settings).GetField("m_defaultFontAsset", BindingFlags.NonPublic | BindingFlags.Instance);
                TMP_Settings s = TMP_Settings.instance;
                if (fld != null && s != null && fld.GetValue(s) == null)
                {
                    fld.SetValue(s, Font);
                    CorePlugin.Log.LogInfo("[ui] TMP default font set to " + Font.name + " (the game's LiberationSans SDF is missing).");
                }
            }
            catch (Exception e) { CorePlugin.Log.LogWarning("[ui] TMP default font: " + e.Message); }

            Ready = true;
            // Kit art takes priority, and when it is used the PNG files are never read.
            if (KitStyle.Ensure() && KitStyle.Panel != null)
            {
                PanelSprite = KitStyle.Panel; ButtonSprite = KitStyle.Button; FromKit = true;
                return;
            }
            // Either sprite can stay null when its file is missing or fails to load. Collapsible
            // then uses a plain colour for its bar.
            PanelSprite = LoadSprite("panel.png", VgUi.PanelBorderPx.Value);
            ButtonSprite = LoadSprite("button.png", VgUi.ButtonBorderPx.Value);
        }

        // PNG into a 9-sliced Sprite: the border pixels stay the same size,
        // so the panel can be any size without the corners stretching.
        private static Sprite LoadSprite(string fileName, int border)
        {
            try
            {
                string path = Path.Combine(UiDir, fileName);
                if (!File.Exists(path)) { CorePlugin.Log.LogInfo("[RPG] No custom UI art at " + path + " (using color fallback)."); return null; }
                byte[] data = File.ReadAllBytes(path);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "RPG_" + fileName };
                if (!VgUtil.LoadPng(tex, data)) return null;
                tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
                // Clamps the border to less than half of each side, so opposite slices never
                // overlap. A 40-pixel-wide texture with border 32 gets bx = 19; a negative border
                // becomes 0.
                int b = Mathf.Max(0, border), bx = Mathf.Min(b, tex.width / 2 - 1), by = Mathf.Min(b, tex.height / 2 - 1);
                Rect rect = new Rect(0, 0, tex.width, tex.height);
                Vector2 pivot = new Vector2(0.5f, 0.5f);
                Vector4 corners = new Vector4(bx, by, bx, by);
                // Border order is left, bottom, right, top. A FullRect mesh keeps the whole
                // rectangle, which sliced drawing needs.
                return Sprite.Create(tex, rect, pivot, 100f, 0u, SpriteMeshType.FullRect, corners);
            }
            catch (Exception e) { CorePlugin.Log.LogWarning("[RPG] Failed to load custom UI art '" + fileName + "': " + e.Message); return null; }
        }

        public static readonly Color Gold   = new Color(0.95f, 0.82f, 0.50f);   // titles
        public static readonly Color Light  = new Color(0.95f, 0.92f, 0.86f);   // body text
        public static readonly Color Dim    = new Color(0.78f, 0.73f, 0.63f);   // minor text
        public static readonly Color PanelFallback = new Color(0.08f, 0.07f, 0.06f, 0.96f);
        public static readonly Color BarBg = new Color(0.10f, 0.09f, 0.08f, 1f);
        public static readonly Color BarFill = new Color(0.78f, 0.55f, 0.18f, 1f);
        /// <summary>
        /// Colours as hex strings, unlike the Color fields above.
        /// </summary>
        public const string Yellow = "#FFDF6B", Orange = "#C8742A", Red = "#E24A3A", DimHex = "#B7AC96";
    }

    // ----- Drag -----
    internal class PanelDragger : MonoBehaviour, IDragHandler
    {
        /// <summary>
        /// Gets the anchored position after each drag step, once WinPos.Clamp has run on it.
        /// </summary>
        public Action<Vector2> OnMoved;
        private RectTransform _rt;
        void Awake() { _rt = GetComponent<RectTransform>(); }
        public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            if (_rt == null) return;
            // Adds the pointer's movement for this drag event, turned into canvas units, to the
            // panel's anchored position.
            _rt.anchoredPosition += WinPos.ScreenToLocal(_rt, e.pressEventCamera, e.delta);
            WinPos.Clamp(_rt);
            OnMoved?.Invoke(_rt.anchoredPosition);
        }
    }

    // ----- minimise, shared by the panels -----
    internal class Collapsible
    {
        private readonly GameObject _panel;
        private readonly ConfigEntry<bool> _cfg;
        private readonly Func<string> _title;
        private GameObject _btn;
        private TextMeshProUGUI _lbl;
        /// <summary>
        /// Children in this set stay visible while the panel is minimised, as the bar button always
        /// does.
        /// </summary>
        private readonly HashSet<GameObject> _keep = new HashSet<GameObject>();

        public Collapsible(GameObject panel, ConfigEntry<bool> cfg, Func<string> title, params GameObject[] keep)
        {
            _panel = panel; _cfg = cfg; _title = title;
            // Null entries in keep are skipped.
            if (keep != null) foreach (GameObject k in keep) if (k != null) _keep.Add(k);
        }

        /// <summary>
        /// Without a config entry the panel is never minimised; Toggle then only reapplies the
        /// expanded state.
        /// </summary>
        private bool Min { get { return _cfg != null && _cfg.Value; } }

        // The title bar button, first child of the panel.
        public void Build()
        {
            // Meant to run once per panel; a second call would add a second bar.
            _btn = new GameObject("minBar", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            _btn.transform.SetParent(_panel.transform, false);
            // Put first so a layout group places the bar at the top of the panel.
            _btn.transform.SetAsFirstSibling();
            Image bi = _btn.GetComponent<Image>();
            if (NativeStyle.ButtonSprite != null)
            {
                bi.sprite = NativeStyle.ButtonSprite; bi.type = Image.Type.Sliced; bi.color = Color.white;
            }
            else
            {
                bi.color = new Color(0.18f, 0.15f, 0.12f, 1f); // dark bar, gold label
            }
            LayoutElement le = _btn.AddComponent<LayoutElement>();
            // A fixed 24-pixel height, so layout groups keep the bar the same size.
            le.minHeight = 24; le.preferredHeight = 24;
            _btn.GetComponent<Button>().onClick.AddListener(Toggle);

            GameObject lbl = new GameObject("lbl", typeof(RectTransform));
            lbl.transform.SetParent(_btn.transform, false);
            RectTransform rt = (RectTransform)lbl.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            _lbl = lbl.AddComponent<TextMeshProUGUI>();
            if (NativeStyle.Font != null) _lbl.font = NativeStyle.Font;
            _lbl.fontSize = 15; _lbl.fontStyle = FontStyles.Bold;
            _lbl.color = NativeStyle.Gold; _lbl.alignment = TextAlignmentOptions.Center;
            _lbl.raycastTarget = false;
            // Applies the saved minimised state right away, so the panel opens as it was left.
            Apply();
        }

        private void Toggle()
        {
            if (_cfg != null) _cfg.Value = !_cfg.Value;
            Apply();
        }

        public void Apply()
        {
            bool min = Min;
            // Looks only at direct children of the panel. When minimised, every child except the
            // bar and the kept ones is deactivated.
            foreach (Transform t in _panel.transform)
            {
                GameObject o = t.gameObject;
                bool keep = !min || o == _btn || _keep.Contains(o);
                // SetActive is called only when the state must change.
                if (o.activeSelf != keep) o.SetActive(keep);
            }
            RefreshLabel();
        }

        // sign: +/-
        public void RefreshLabel()
        {
            if (_lbl == null) return;
            // Calls the title function on each refresh, so the label shows the current text, for
            // example "[+] Stats" while minimised.
            _lbl.text = (Min ? "[+] " : "[-] ") + (_title != null ? _title() : "");
        }
    }
}
