/*
 * Loads embedded PNG resources as point-filtered, clamped sprites with 9-slice borders and builds
 * styled uGUI widgets from them. Ensure loads the window kit once into static fields, and the
 * widget builders call it first. If the panel sprite failed to load, it logs a warning and returns
 * false, and Img paints a flat fallback colour wherever a sprite is null. Icon loads item icons
 * lazily into a dictionary and also caches misses. Rect, Fill and Label are the layout helpers the
 * builders combine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimArmory
{
    // Sprite factory + styled primitives for the mod's windows. Borders
    // come from the sprites themselves (9-slice). Loaded once; if the
    // sprites are missing the widgets fall back to flat colours, so a bad
    // embed degrades instead of breaking the panel.
    internal static class KitStyle
    {
        /// <summary>
        /// Text is the label colour. Bronze is the tick fallback colour, and Grey marks disabled
        /// labels.
        /// </summary>
        internal static readonly Color Text   = new Color(0.95f, 0.90f, 0.78f);
        internal static readonly Color Bronze = new Color(0.86f, 0.67f, 0.36f);
        internal static readonly Color Grey   = new Color(0.62f, 0.58f, 0.52f);

        /// <summary>
        /// Set before loading, so a failed load is never retried. Later calls only report whether
        /// Panel exists.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Each sprite is null when its resource is missing or fails to decode.
        /// </summary>
        internal static Sprite Panel, Inset, Plaque, Button, ButtonHover,
                               ButtonPressed, CheckOff, CheckOn, Divider,
                               ButtonDisabled, TabActive, TabInactive, Close,
                               RadioOff, RadioOn, SliderTrack, SliderKnob,
                               ScrollTrack, ScrollHandle, Tooltip,
                               Slot, SlotSelected, SlotLocked, SlotInvalid,
                               Dropdown, Search, StepMinus, StepPlus,
                               ArrowLeft, ArrowRight, Minimize, ResizeGrip,
                               Lock, StarFilled, StarEmpty,
                               ProgressTrack, ProgressFill, BadgeNew;

        internal static bool Ensure()
        {
            if (_tried) return Panel != null;
            _tried = true;
            // The two numbers are border widths in pixels: bx for left and right, by for top and
            // bottom. A value of 0,0 gives a Simple image in Img.
            Panel        = Load("kit_panel", 34, 34);
            Inset        = Load("kit_inset", 8, 8);
            Plaque       = Load("kit_plaque", 40, 10);
            Button       = Load("kit_button", 10, 10);
            ButtonHover  = Load("kit_button_hover", 10, 10);
            ButtonPressed= Load("kit_button_pressed", 10, 10);
            CheckOff     = Load("kit_check_off", 0, 0);
            CheckOn      = Load("kit_check_on", 0, 0);
            Divider      = Load("kit_divider", 0, 0);
            ButtonDisabled=Load("kit_button_disabled", 10, 10);
            TabActive    = Load("kit_tab_active", 14, 8);
            TabInactive  = Load("kit_tab_inactive", 14, 8);
            Close        = Load("kit_close", 0, 0);
            RadioOff     = Load("kit_radio_off", 0, 0);
            RadioOn      = Load("kit_radio_on", 0, 0);
            SliderTrack  = Load("kit_slider_track", 10, 0);
            SliderKnob   = Load("kit_slider_knob", 0, 0);
            ScrollTrack  = Load("kit_scroll_track", 0, 10);
            ScrollHandle = Load("kit_scroll_handle", 0, 8);
            Tooltip      = Load("kit_tooltip", 8, 8);
            Slot         = Load("kit_slot", 8, 8);
            SlotSelected = Load("kit_slot_selected", 10, 10);
            SlotLocked   = Load("kit_slot_locked", 10, 10);
            SlotInvalid  = Load("kit_slot_invalid", 10, 10);
            Dropdown     = Load("kit_dropdown", 12, 8);
            Search       = Load("kit_search", 12, 8);
            StepMinus    = Load("kit_stepper_minus", 0, 0);
            StepPlus     = Load("kit_stepper_plus", 0, 0);
            ArrowLeft    = Load("kit_arrow_left", 0, 0);
            ArrowRight   = Load("kit_arrow_right", 0, 0);
            Minimize     = Load("kit_minimize", 0, 0);
            ResizeGrip   = Load("kit_resize_grip", 0, 0);
            Lock         = Load("kit_lock", 0, 0);
            StarFilled   = Load("kit_star_filled", 0, 0);
            StarEmpty    = Load("kit_star_empty", 0, 0);
            ProgressTrack= Load("kit_progress_track", 8, 0);
            ProgressFill = Load("kit_progress_fill", 8, 0);
            BadgeNew     = Load("kit_badge_new", 0, 0);
            // Only Panel decides the result. Any other sprite may be null independently, and its
            // widget then uses its fallback colour.
            if (Panel == null)
                CorePlugin.Log.LogWarning("[ui-kit] window kit sprites missing; falling back to plain colours.");
            NativeStyle.Ensure();
            return Panel != null;
        }

        private static readonly Dictionary<string, Sprite> _icons =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);

        // Embedded item icons by item prefab name, no border. A missing
        // resource returns null (and is cached) so callers keep their
        // placeholder glyph instead of blanking the slot.
        internal static Sprite Icon(string name)
        {
            // Null or empty names return null without touching the cache.
            if (string.IsNullOrEmpty(name)) return null;
            Sprite sp;
            if (_icons.TryGetValue(name, out sp)) return sp;
            // Icon resources live in the Icons namespace with no border, and a null result is
            // cached to skip repeated lookups.
            sp = LoadRes("ValheimArmory.Icons." + name + ".png", name, 0, 0);
            _icons[name] = sp;
            return sp;
        }

        private static Sprite Load(string name, int bx, int by)
        {
            return LoadRes("ValheimArmory.Kit." + name + ".png", name, bx, by);
        }

        private static Sprite LoadRes(string res, string name, int bx, int by)
        {
            try
            {
                // GetManifestResourceStream returns null when no resource has that name.
                using (Stream s = typeof(KitStyle).Assembly.GetManifestResourceStream(res))
                {
                    if (s == null) return null;   // optional sprite (icons): caller falls back
                    // The whole stream is copied into a byte array because LoadPng takes the PNG
                    // bytes.
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    tex.name = "VGKit_" + name;
                    if (!VgUtil.LoadPng(tex, ms.ToArray())) return null;
                    tex.filterMode = FilterMode.Point;   // pixel art: never blur a 9-slice edge
                    tex.wrapMode   = TextureWrapMode.Clamp;
                    // The border is clamped below half the texture so opposite slices never
                    // overlap. Example: a 34 px border on a 48 px wide texture becomes 23.
                    bx = Mathf.Min(bx, tex.width / 2 - 1);
                    by = Mathf.Min(by, tex.height / 2 - 1);
                    // Pivot at the centre, 100 pixels per unit, and a full-rect mesh. The Vector4
                    // border order is left, bottom, right, top.
                    return Sprite.Create(tex,
                        new Rect(0f, 0f, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 100f, 0u,
                        SpriteMeshType.FullRect,
                        new Vector4(bx, by, bx, by));
                }
            }
            catch (Exception e)
            {
                CorePlugin.Log.LogWarning("[ui-kit] " + name + ": " + e.Message);
                return null;
            }
        }

        internal static Image Img(GameObject go, Sprite sp, Color fallback)
        {
            // Reuses an existing Image, so calling Img again restyles rather than stacking
            // components.
            Image im = go.GetComponent<Image>() ?? go.AddComponent<Image>();
            if (sp != null)
            {
                im.sprite = sp;
                // Sliced only when the sprite has a border. The white colour shows the sprite's
                // own pixels untinted.
                im.type = sp.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                im.color = Color.white;
            }
            else
            {
                // With no sprite, the Image keeps whatever sprite it had, which is none on a new
                // one, and draws the flat fallback colour.
                im.color = fallback;
            }
            return im;
        }

        internal static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Stretches rt over its parent with insets. Right and top are negated because offsetMax is
        /// measured from the top-right corner, so Fill(rt, 4, 2, 4, 2) gives offsetMin (4, 2) and
        /// offsetMax (-4, -2).
        /// </summary>
        internal static void Fill(RectTransform rt, float l, float b, float r, float t)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(l, b);
            rt.offsetMax = new Vector2(-r, -t);
        }

        internal static TextMeshProUGUI Label(Transform parent, string text, float size,
                                              Color c, TextAlignmentOptions align,
                                              bool wrap = true)
        {
            TextMeshProUGUI t = TabUi.Text(parent.gameObject, text, size, c, align, wrap);
            t.richText = true;   // rarity labels carry a <color=#...> pill around the word
            return t;
        }

        internal static Button Btn(Transform parent, string label, Action onClick,
                                   float w = 110f, float h = 32f)
        {
            Ensure();
            RectTransform rt = Rect("btn_" + label, parent);
            rt.sizeDelta = new Vector2(w, h);
            Image img = Img(rt.gameObject, Button, new Color(0.25f, 0.18f, 0.12f, 1f));
            Button b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            // Sprite swap is set only when the base sprite loaded. Otherwise the Button keeps its
            // default colour-tint transition over the flat fallback.
            if (Button != null)
            {
                b.transition = Selectable.Transition.SpriteSwap;
                b.spriteState = new SpriteState
                {
                    highlightedSprite = ButtonHover,
                    pressedSprite = ButtonPressed,
                    selectedSprite = Button,
                    disabledSprite = ButtonDisabled ?? Button,
                };
            }
            // Min and preferred sizes let a layout group that controls child size keep the button
            // at w by h.
            LayoutElement le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = w; le.minWidth = w;
            le.preferredHeight = h; le.minHeight = h;
            TextMeshProUGUI l = Label(rt, label, 15f, Text, TextAlignmentOptions.Center, false);
            // Inset past the carved border so a long label is clipped at the
            // edge instead of overlapping the casing.
            Fill(l.transform as RectTransform, 4, 2, 4, 2);
            // Exceptions from the handler are logged with the button label instead of escaping
            // into the UI event dispatch.
            if (onClick != null) b.onClick.AddListener(delegate
            {
                try { onClick(); }
                catch (Exception e) { CorePlugin.Log.LogWarning("[ui-kit] " + label + ": " + e.Message); }
            });
            return b;
        }

        internal static void SetEnabled(Button b, bool on)
        {
            if (b == null) return;
            b.interactable = on;
            Image im = b.targetGraphic as Image;
            // White shows the sprite unchanged, while the grey multiplier darkens it; a flat
            // fallback keeps its own colour. The label switches between Text and Grey to match.
            if (im != null && im.sprite != null) im.color = on ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
            // includeInactive is true, so the label is found even when it is inactive.
            TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
            if (t != null) t.color = on ? Text : Grey;
        }

        /// <summary>
        /// Builds a row holding a 22 px box and a label. The out parameter lets the caller change
        /// the label text later.
        /// </summary>
        internal static Toggle Check(Transform parent, string label, bool on,
                                     Action<bool> changed, out TextMeshProUGUI text)
        {
            Ensure();
            RectTransform row = Rect("check", parent);
            HorizontalLayoutGroup hl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 6f;
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = true;
            hl.childControlHeight = true;
            hl.childForceExpandWidth = false;
            hl.childForceExpandHeight = false;
            RectTransform box = Rect("box", row);
            // The box shows CheckOff. The child tick shows CheckOn, or Bronze as fallback, and the
            // Toggle shows or hides it through its graphic field.
            Image img = Img(box.gameObject, CheckOff, new Color(0.2f, 0.15f, 0.1f, 1f));
            LayoutElement le = box.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = 22f; le.preferredHeight = 22f;
            le.minWidth = 22f; le.minHeight = 22f;
            RectTransform mark = Rect("mark", box);
            Fill(mark, 0, 0, 0, 0);
            Image tick = Img(mark.gameObject, CheckOn, Bronze);
            Toggle t = box.gameObject.AddComponent<Toggle>();
            t.targetGraphic = img;
            t.graphic = tick;
            t.isOn = on;
            // changed may be null. The wrapper then just lets the toggle change state with no
            // callback.
            t.onValueChanged.AddListener(delegate (bool v)
            {
                if (changed != null) changed(v);
            });
            text = Label(row, label, 14f, Text, TextAlignmentOptions.Left);
            // Flexible width lets the label take the rest of the row beside the fixed-size box.
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            return t;
        }
    }
}
