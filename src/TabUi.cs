/*
 * Builds the add-on's window widgets in code from a few helpers. Row and Grid create layout
 * containers, and Text, Button, Input and Icon create leaves that size themselves through
 * LayoutElement preferred sizes. Button, Input, Icon, SlotLook and ScrollLook use KitStyle sprites
 * when KitStyle.Ensure succeeds and the sprite exists, and otherwise fall back to NativeStyle or
 * plain colours. Composite widgets reuse the leaves: Toggle picks a colour for Button, and NumRow
 * chains Row, Label2, Button, WithIcon and Input. Input-field callbacks go into a shared static
 * queue through Defer and run only when FlushDeferred is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimArmory
{
    /// <summary>
    /// UI vocabulary for the forge windows. Rows are real layout (HorizontalLayoutGroup) so a
    /// window can be as wide as it needs and never collapse columns; sizes are preferred, the
    /// window grows. Buttons are plain Image+Button pairs.
    /// </summary>
    internal static class TabUi
    {
        // Actions queued from UI callbacks, run later by FlushDeferred.
        private static readonly List<Action> _deferred = new List<Action>();

        /// <summary>Queues an action for the next FlushDeferred.</summary>
        internal static void Defer(Action a) { if (a != null) _deferred.Add(a); }
        /// <summary>
        /// Copies the queue to an array and clears it before running anything, so an action that
        /// calls Defer adds to the next flush instead of changing the list during this loop. A
        /// throwing action is logged and the rest still run.
        /// </summary>
        internal static void FlushDeferred()
        {
            if (_deferred.Count == 0) return;
            var q = _deferred.ToArray(); _deferred.Clear();
            foreach (var a in q) { try { a(); } catch (Exception e) { CorePlugin.Log?.LogWarning("[ui] deferred: " + e.Message); } }
        }
        /// <summary>A horizontal row, real layout, caller sets.</summary>
        public static GameObject Row(GameObject parent, float minHeight = 26f)
        {
            var go = new GameObject("row", typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            // Width is controlled but not force-expanded, so each child takes its LayoutElement
            // preferred width and the row grows to their sum. Height is force-expanded, so
            // children fill the row's height, which is at least minHeight (26 by default).
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 3f;
            h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = true; h.childControlHeight = true;
            h.childForceExpandWidth = false; h.childForceExpandHeight = true;
            var le = go.AddComponent<LayoutElement>(); le.minHeight = minHeight;
            return go;
        }

        /// <summary>A flowing grid: cells wrap into rows; height grows with the content.</summary>
        public static GameObject Grid(GameObject parent, int cols, float cellW, float cellH)
        {
            var go = new GameObject("grid", typeof(RectTransform), typeof(GridLayoutGroup));
            go.transform.SetParent(parent.transform, false);
            var g = go.GetComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(cellW, cellH);
            g.spacing = new Vector2(3, 3);
            // Cells fill left to right, cols per row, then wrap. The ContentSizeFitter sets the
            // height to the rows used: 7 cells in 3 columns with cellH 40 gives 3 rows, 3×40 plus
            // two gaps of 3 = 126.
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = cols;
            g.childAlignment = TextAnchor.UpperLeft;
            var sf = go.AddComponent<ContentSizeFitter>(); sf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return go;
        }

        /// <summary>
        /// Bare TMP text; it keeps the native font only when one was found. With raycastTarget off,
        /// the text never catches clicks meant for the button or slot beneath it.
        /// </summary>
        public static TextMeshProUGUI Text(GameObject parent, string text, float size, Color color,
            TextAlignmentOptions align, bool wrap = false)
        {
            var go = new GameObject("txt", typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (NativeStyle.Font != null) t.font = NativeStyle.Font;
            t.fontSize = size; t.color = color; t.alignment = align; t.text = text;
            t.raycastTarget = false; t.enableWordWrapping = wrap;
            return t;
        }

        /// <summary>
        /// Bold left-aligned text with an 18-unit minimum height, so a row holding only this label
        /// does not collapse.
        /// </summary>
        public static TextMeshProUGUI Label(GameObject parent, string text, float size, Color color)
        {
            var t = Text(parent, text, size, color, TextAlignmentOptions.Left);
            t.fontStyle = FontStyles.Bold;
            t.gameObject.AddComponent<LayoutElement>().minHeight = 18f;
            return t;
        }

        /// <summary>
        /// Small light text with a fixed preferred width, so the controls after it in a row line up
        /// from row to row.
        /// </summary>
        public static void Label2(GameObject parent, string text, float width)
        {
            var t = Text(parent, text, 12f, NativeStyle.Light, TextAlignmentOptions.Left);
            t.gameObject.AddComponent<LayoutElement>().preferredWidth = width;
        }

        /// <summary>Text button. Returns the label so callers can retint it for state.</summary>
        public static TextMeshProUGUI Button(GameObject parent, string label, float width,
            UnityEngine.Events.UnityAction onClick, Color? tint = null)
        {
            var go = new GameObject("btn", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent.transform, false);
            var bg = go.GetComponent<Image>();
            // With the kit: the tint picks the sprite — grey = disabled look, green = hover look
            // with a light green tick, anything else strong enough = a soft tint of the plain sprite.
            if (KitStyle.Ensure() && KitStyle.Button != null)
            {
                // With no tint, the kit path uses the plain sprite at full white.
                Sprite sp = KitStyle.Button;
                Color tk = Color.white;
                if (tint.HasValue)
                {
                    var c = tint.Value;
                    // The spread between the largest and smallest channel decides the case. The
                    // Toggle colours trace as follows: on (0.30, 0.42, 0.24) is not grey, because
                    // its spread is 0.18, and green wins because 0.42 > 0.30 + 0.05. Off (0.16,
                    // 0.14, 0.11) has a spread of 0.05 and max 0.16, so it falls through every
                    // branch and stays the plain white sprite.
                    float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    float mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                    if (mx - mn < 0.03f && mx > 0.3f) sp = KitStyle.ButtonDisabled ?? sp;          // grey: disabled look
                    else if (c.g > c.r + 0.05f) { sp = KitStyle.ButtonHover ?? sp; tk = new Color(0.92f, 1f, 0.82f, 1f); } // green: on
                    else if (mx > 0.3f) tk = Color.Lerp(Color.white, c, 0.35f);                   // soft tint
                }
                bg.sprite = sp; bg.type = Image.Type.Sliced; bg.color = tk;
                var btn = go.GetComponent<Button>();
                // SpriteSwap replaces colour tinting, so hover, press and disabled states come
                // from kit sprites. The selected state keeps the sprite chosen from the tint.
                btn.transition = Selectable.Transition.SpriteSwap;
                btn.spriteState = new SpriteState {
                    highlightedSprite = KitStyle.ButtonHover,
                    pressedSprite = KitStyle.ButtonPressed,
                    selectedSprite = sp,
                    disabledSprite = KitStyle.ButtonDisabled ?? sp
                };
            }
            else if (NativeStyle.ButtonSprite != null)
            {
                // Without the kit, the tint colours the native sprite directly. With no sprite at
                // all, the button is a flat plate in the tint or a dark default.
                bg.sprite = NativeStyle.ButtonSprite; bg.type = Image.Type.Sliced; bg.color = tint ?? Color.white;
            }
            else { bg.color = tint ?? new Color(0.20f, 0.17f, 0.13f, 1f); }
            var le = go.AddComponent<LayoutElement>();
            // minWidth equals preferredWidth, so a Row's layout never shrinks the button below the
            // requested width.
            le.minWidth = le.preferredWidth = width; le.minHeight = 24f;
            go.GetComponent<Button>().onClick.AddListener(onClick);

            // Centered label.
            var lgo = new GameObject("lbl", typeof(RectTransform));
            lgo.transform.SetParent(go.transform, false);
            // Anchors 0–1 with zero offsets stretch the label over the whole button. WithIcon
            // later shifts the left edge from these offsets.
            var lrt = (RectTransform)lgo.transform;
            lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
            lrt.offsetMin = Vector2.zero; lrt.offsetMax = Vector2.zero;
            var t = lgo.AddComponent<TextMeshProUGUI>();
            if (NativeStyle.Font != null) t.font = NativeStyle.Font;
            t.fontSize = 12; t.fontStyle = FontStyles.Bold; t.color = NativeStyle.Gold;
            t.alignment = TextAlignmentOptions.Center; t.text = label; t.raycastTarget = false;
            t.enableWordWrapping = false;
            return t;
        }

        /// <summary>Toggle: green when on, plain when off. The label is always the entry
        /// name — colour carries the state.</summary>
        public static void Toggle(GameObject parent, string label, bool on, float width,
            UnityEngine.Events.UnityAction onClick)
        {
            // The label stays the same whichever state is shown; Button's tint logic turns the on
            // colour into the hover sprite with a green tick and leaves the off colour plain.
            var bg = on ? new Color(0.30f, 0.42f, 0.24f, 1f) : new Color(0.16f, 0.14f, 0.11f, 1f);
            Button(parent, label, width, onClick, bg);
        }

        /// <summary>Number row: label, [-] [value] [+].
        /// step is the per-click change; typing into the field feeds set.</summary>
        public static void NumRow(GameObject parent, string label, float val, float step,
            Action<float> set)
        {
            // The steppers compute from val captured when the row was built. With val 1.2 and step
            // 0.1, the minus button sends 1.1 and the plus button 1.3, rounded to 4 decimals to
            // drop float noise such as 1.2999999.
            var row = Row(parent);
            Label2(row, label, 84f);
            // steppers are icons
            WithIcon(Button(row, "◀", 26f, () => set((float)Math.Round(val - step, 4))), "kit_stepper_minus", true);
            // The invariant culture keeps '.' as the decimal mark whatever the system locale. Text
            // that fails to parse is ignored, so set is not called.
            Input(row, 70f, val.ToString("0.####", CultureInfo.InvariantCulture),
                s => { if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) set(x); });
            WithIcon(Button(row, "▶", 26f, () => set((float)Math.Round(val + step, 4))), "kit_stepper_plus", true);
        }

        /// <summary>A text field: TMP_InputField on an Image, the text clipped by a RectMask2D
        /// viewport. onEnd is deferred and fires with the text when editing ends.</summary>
        public static void Input(GameObject parent, float width, string initial, Action<string> onEnd)
        {
            var go = new GameObject("input", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            go.transform.SetParent(parent.transform, false);
            var bg = go.GetComponent<Image>();
            // The kit's inset sprite when present, a dark plate otherwise.
            if (KitStyle.Ensure() && KitStyle.Inset != null)
            {
                bg.sprite = KitStyle.Inset; bg.type = Image.Type.Sliced; bg.color = Color.white;
            }
            else { bg.color = new Color(0.06f, 0.06f, 0.05f, 1f); }
            var le = go.AddComponent<LayoutElement>();
            // The fixed minimum and preferred width keep the field from squeezing inside a Row; 22
            // is its minimum height.
            le.minWidth = le.preferredWidth = width; le.minHeight = 22f;

            // The RectMask2D viewport is a child of the field, so scrolling text is clipped to it
            // while the Image background stays whole.
            var vgo = new GameObject("vp", typeof(RectTransform), typeof(RectMask2D));
            vgo.transform.SetParent(go.transform, false);
            var vrt = (RectTransform)vgo.transform;
            vrt.anchorMin = Vector2.zero; vrt.anchorMax = Vector2.one;
            // ONLY the text is clipped — not the slot
            vrt.offsetMin = new Vector2(4f, 1f); vrt.offsetMax = new Vector2(-4f, -1f); // mask kept off the slot's own edges

            var tgo = new GameObject("text", typeof(RectTransform));
            tgo.transform.SetParent(vgo.transform, false);
            var trt = (RectTransform)tgo.transform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            var t = tgo.AddComponent<TextMeshProUGUI>();
            if (NativeStyle.Font != null) t.font = NativeStyle.Font;
            t.fontSize = 13f; t.color = NativeStyle.Light;
            t.alignment = TextAlignmentOptions.MidlineLeft; t.enableWordWrapping = false;

            var f = go.GetComponent<TMP_InputField>();
            // TMP_InputField needs both the viewport and the text component assigned to render and
            // scroll the text it edits.
            f.textViewport = vrt; f.textComponent = t;
            f.contentType = TMP_InputField.ContentType.Standard;
            f.lineType = TMP_InputField.LineType.SingleLine;
            f.text = initial;
            // onEnd does not run inside the field's end-edit event; it waits for the next
            // FlushDeferred.
            f.onEndEdit.AddListener(s => Defer(() => onEnd(s)));
        }

        /// <summary>An icon image from the kit (KitStyle.Icon, then KitSprite); null when the
        /// sprite or the parent is missing.</summary>
        public static Image Icon(GameObject parent, string name, float size, Color? tint = null)
        {
            // The kit's named lookup is tried first. KitSprite covers only the fixed kit_ names.
            var sp = KitStyle.Icon(name) ?? KitSprite(name);
            if (sp == null || parent == null) return null;
            var go = new GameObject("ico_" + name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent.transform, false);
            var img = go.GetComponent<Image>();
            img.sprite = sp; img.preserveAspect = true; img.raycastTarget = false; img.color = tint ?? Color.white;
            var le = go.AddComponent<LayoutElement>();
            // The square size is used as both minimum and preferred size; preserveAspect
            // letterboxes non-square sprites inside it.
            le.minWidth = le.preferredWidth = size; le.minHeight = le.preferredHeight = size;
            return img;
        }

        /// <summary>Add a sprite tile to the LEFT of a label; returns the same label, unchanged
        /// if there is no icon. Icon-only buttons: pass iconOnly and the icon fills the button
        /// and the text is cleared. null-safe.</summary>
        public static TextMeshProUGUI WithIcon(TextMeshProUGUI label, string name, bool iconOnly = false)
        {
            if (label == null) return label;
            var sp = KitStyle.Icon(name) ?? KitSprite(name);
            if (sp == null) return label;
            // The icon becomes a sibling of the label inside the button, not a child of the text.
            // Being added later, it draws above the label.
            var parent = label.transform.parent;
            var go = new GameObject("ico", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            var img = go.GetComponent<Image>();
            img.sprite = sp; img.preserveAspect = true; img.raycastTarget = false;
            if (iconOnly)
            {
                // Icon-only: stretches over the button with a 2-unit margin, and the label text is
                // emptied so only the sprite shows.
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = new Vector2(2f, 2f); rt.offsetMax = new Vector2(-2f, -2f);
                label.text = "";
            }
            else
            {
                // Beside a label: an 18×18 tile pinned to the left-middle, 3 units in. The label's
                // left edge moves 20 units right so the text starts past the tile.
                rt.anchorMin = new Vector2(0f, 0.5f); rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f); rt.sizeDelta = new Vector2(18f, 18f);
                rt.anchoredPosition = new Vector2(3f, 0f);
                var lrt = (RectTransform)label.transform;
                lrt.offsetMin = new Vector2(lrt.offsetMin.x + 20f, lrt.offsetMin.y);
            }
            return label;
        }

        /// <summary>Maps a kit_ icon name to its KitStyle sprite; null for anything else.</summary>
        public static Sprite KitSprite(string name)
        {
            // Names without the kit_ prefix return at once. Ensure runs before the KitStyle fields
            // are read, and unknown kit_ names also give null.
            if (name == null || !name.StartsWith("kit_")) return null;
            KitStyle.Ensure();
            switch (name)
            {
                case "kit_lock": return KitStyle.Lock;
                case "kit_star_filled": return KitStyle.StarFilled;
                case "kit_star_empty": return KitStyle.StarEmpty;
                case "kit_badge_new": return KitStyle.BadgeNew;
                case "kit_arrow_left": return KitStyle.ArrowLeft;
                case "kit_arrow_right": return KitStyle.ArrowRight;
                case "kit_stepper_minus": return KitStyle.StepMinus;
                case "kit_stepper_plus": return KitStyle.StepPlus;
                case "kit_close": return KitStyle.Close;
                case "kit_minimize": return KitStyle.Minimize;
            }
            return null;
        }

        /// <summary>Puts the kit's slot sprite (invalid, locked, selected or plain) on an image.
        /// Missing sprite = image unchanged.</summary>
        public static void SlotLook(Image img, bool selected = false, bool locked = false, bool invalid = false)
        {
            if (img == null || !KitStyle.Ensure()) return;
            // The flags are checked in order invalid, then locked, then selected, so invalid wins
            // when several are set.
            var sp = invalid ? KitStyle.SlotInvalid : locked ? KitStyle.SlotLocked : selected ? KitStyle.SlotSelected : KitStyle.Slot;
            if (sp == null) return;
            img.sprite = sp; img.type = Image.Type.Sliced; img.color = Color.white;
        }

        // Kit scroll track + handle on a scroll area; each left unchanged when its sprite is missing.
        public static void ScrollLook(Image track, Image handle)
        {
            if (!KitStyle.Ensure()) return;
            if (track != null && KitStyle.ScrollTrack != null) { track.sprite = KitStyle.ScrollTrack; track.type = Image.Type.Sliced; track.color = Color.white; }
            if (handle != null && KitStyle.ScrollHandle != null) { handle.sprite = KitStyle.ScrollHandle; handle.type = Image.Type.Sliced; handle.color = Color.white; }
        }

        public static void Clear(GameObject parent)
        {
            if (parent == null) return;
            // Walks children from last to first. Destroy only removes objects at the end of the
            // frame, so childCount does not drop until then.
            for (int i = parent.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(parent.transform.GetChild(i).gameObject);
        }
    }
}
