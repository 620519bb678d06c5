/*
 * Lets floating windows be dragged by a bar and stores each window's offset in config entries.
 * AddBar puts a WinDrag on a strip at the window's top; during a drag it moves the window by the
 * pointer delta converted to local units, pulls it back on screen with Clamp, and passes the
 * accumulated offset to the caller's setter. A right-click on the bar calls the caller's reset
 * action. The ResetPositions switch zeroes both stored offsets, runs every action registered in
 * Resets, then turns itself off.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimArmory
{
    /// <summary>
    /// Draggable floating windows of the text UI. Offsets live in the config; the window stays
    /// on screen however far it is dragged, and a reset switch puts everything back.
    /// </summary>
    internal static class WinPos
    {
        /// <summary>
        /// Offsets of the pairs/combos block and the backpack window, bound in Bind; they stay null
        /// until it runs.
        /// </summary>
        internal static ConfigEntry<Vector2> PairCombo, Pack;
        internal static ConfigEntry<bool> Reset;
        /// <summary>number of finished drags</summary>
        internal static int Drags;

        internal static void Bind(ConfigFile cfg)
        {
            PairCombo = VgConfig.Bind<Vector2>(cfg, "Windows", "PairComboOffset", Vector2.zero, "0.21.3: offset of the Pairs + Combos block (pair controls and the combo editor) from its place under the equipment panel. Drag its top bar in game; right-click the bar to reset.", VgConfig.ArmoryCfg);
            Pack = VgConfig.Bind<Vector2>(cfg, "Windows", "PackWindowOffset", Vector2.zero, "0.21.3: offset of the backpack window from its place under the inventory. Drag its top bar in game; right-click the bar to reset.", VgConfig.ArmoryCfg);
            Reset = cfg.Bind("Windows", "ResetPositions", false, "0.21.3: set true to put every Armory window back in its normal place (switches itself back to false).");
            // Turning the switch on at runtime triggers a reset. A switch left on in the config
            // file resets once at startup through the next line.
            Reset.SettingChanged += (s, e) => DoReset();
            if (Reset.Value) DoReset();
        }

        private static void DoReset()
        {
            // Setting Reset.Value to false at the end raises SettingChanged again; this guard
            // makes that second call return at once.
            if (Reset == null || !Reset.Value) return;
            PairCombo.Value = Vector2.zero; Pack.Value = Vector2.zero;
            // Each registered action runs in turn, and any exception it throws is swallowed so the
            // remaining windows still reset.
            foreach (var f in Resets) { try { f(); } catch { } }
            Reset.Value = false;
        }

        /// <summary>keeps the window wholly on screen; returns the correction applied (already
        /// reflected in the rect), zero when it was already fine</summary>
        internal static Vector2 Clamp(RectTransform rt)
        {
            // Works in screen pixels: each world corner is projected with the root canvas camera
            // (null for overlay canvases) to get the rect's screen bounds, with a 4-pixel margin.
            if (rt == null || !rt.gameObject.activeInHierarchy) return Vector2.zero;
            var canvas = rt.GetComponentInParent<Canvas>();
            if (canvas == null) return Vector2.zero;
            canvas = canvas.rootCanvas;
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var min = new Vector2(float.MaxValue, float.MaxValue); var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var c in corners)
            {
                var p = RectTransformUtility.WorldToScreenPoint(cam, c);
                min = Vector2.Min(min, p); max = Vector2.Max(max, p);
            }
            float sw = Screen.width, sh = Screen.height, m = 4f;
            float ox = 0, oy = 0;
            // Horizontal: a window wider than the screen is aligned to the left margin; otherwise
            // it is pushed in from whichever side overflows. Example on a 1920-wide screen: min.x
            // −50 with width 400 gives ox = 54.
            if (max.x - min.x > sw - 2f * m) ox = m - min.x; else if (min.x < m) ox = m - min.x; else if (max.x > sw - m) ox = (sw - m) - max.x;
            // Vertical mirrors this, but an oversized window is aligned to the top edge instead,
            // so its top stays reachable.
            if (max.y - min.y > sh - 2f * m) oy = (sh - m) - max.y; else if (max.y > sh - m) oy = (sh - m) - max.y; else if (min.y < m) oy = m - min.y;
            // Corrections under half a pixel are ignored, so a window already in place is not
            // nudged by rounding.
            if (Mathf.Abs(ox) < 0.5f && Mathf.Abs(oy) < 0.5f) return Vector2.zero;
            var d = ScreenToLocal(rt, cam, new Vector2(ox, oy));
            rt.anchoredPosition += d;
            return d;
        }

        /// <summary>
        /// Projects the rect's screen position and that position plus d into the parent's local
        /// space and returns the difference, so canvas scaling is applied. On a canvas scaled 2×, a
        /// 10-pixel move becomes 5 local units. If there is no RectTransform parent or a projection
        /// fails, the delta is returned unchanged.
        /// </summary>
        internal static Vector2 ScreenToLocal(RectTransform rt, Camera cam, Vector2 d)
        {
            var parent = rt.parent as RectTransform;
            if (parent == null) return d;
            var orig = RectTransformUtility.WorldToScreenPoint(cam, rt.position);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, orig, cam, out var a) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, orig + d, cam, out var b)) return b - a;
            return d;
        }

        /// <summary>the drag bar: a strip across the middle half of the window's top with a grip.
        /// Used by every movable window.</summary>
        internal static WinDrag AddBar(RectTransform window, float h, System.Func<Vector2> get, System.Action<Vector2> set, System.Action onReset)
        {
            var go = new GameObject("VGA_DragBar", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(window, false);
            // The anchors span the middle half of the top edge. The strip runs from 2 units below
            // the top down to h, and its faint image is a raycast target so it receives drag and
            // click events.
            rt.anchorMin = new Vector2(0.25f, 1f); rt.anchorMax = new Vector2(0.75f, 1f);
            rt.pivot = new Vector2(0.5f, 1f); rt.offsetMin = new Vector2(0f, -h); rt.offsetMax = new Vector2(0f, -2f);
            var img = go.GetComponent<Image>(); img.color = new Color(1f, 0.87f, 0.55f, 0.10f); img.raycastTarget = true;
            // Three thin grip lines, 3 units apart around the bar's centre, with raycasts off so
            // they never block the bar.
            for (int k = -1; k <= 1; k++)
            {
                var c = new GameObject("grip", typeof(RectTransform), typeof(Image));
                var crt = (RectTransform)c.transform; crt.SetParent(rt, false);
                crt.anchorMax = crt.anchorMin = new Vector2(0.5f, 0.5f); crt.sizeDelta = new Vector2(26f, 1.5f);
                crt.anchoredPosition = new Vector2(0f, k * 3f);
                var ci = c.GetComponent<Image>(); ci.color = new Color(1f, 0.87f, 0.55f, 0.45f); ci.raycastTarget = false;
            }
            var drag = go.AddComponent<WinDrag>();
            drag.Window = window; drag.Get = get; drag.Set = set; drag.OnReset = onReset;
            // As the window's last child, the bar draws above the other children and is hit first
            // by raycasts where they overlap.
            go.transform.SetAsLastSibling();
            return drag;
        }

        internal static Vector2 EquipDefault = new Vector2(64f, 0f);
        /// <summary>
        /// Callbacks DoReset runs after zeroing the stored offsets.
        /// </summary>
        internal static readonly List<System.Action> Resets = new List<System.Action>();
    }

    internal sealed class WinDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        public RectTransform Window;
        public System.Func<Vector2> Get; public System.Action<Vector2> Set; public System.Action OnReset;
        /// <summary>
        /// Offset built up during the current drag, starting from the stored value read at drag
        /// begin.
        /// </summary>
        Vector2 _v;
        public void OnBeginDrag(PointerEventData e) { _v = Get != null ? Get() : Vector2.zero; }
        public void OnDrag(PointerEventData e)
        {
            if (Window == null || Set == null) return;
            var canvas = Window.GetComponentInParent<Canvas>();
            var cam = (canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.rootCanvas.worldCamera : null;
            var d = WinPos.ScreenToLocal(Window, cam, e.delta);
            _v += d; Window.anchoredPosition += d;
            // The clamp correction is added to _v as well, so the saved offset always matches how
            // far the window really moved, even after being pushed back on screen.
            var c = WinPos.Clamp(Window); _v += c;
            Set(_v);
        }
        /// <summary>
        /// Drags counts completed drags only; no position is saved here, since Set already ran on
        /// every drag step.
        /// </summary>
        public void OnEndDrag(PointerEventData e) { WinPos.Drags++; }
        /// <summary>
        /// Only the right button triggers the reset; left clicks do nothing.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Right) OnReset?.Invoke(); }
    }
}
