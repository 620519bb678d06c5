/*
 * Adds extra tab buttons, cloned from the crafting window's Upgrade button, and decides which of
 * them controls the right panel. Init patches InventoryGui so that Awake builds the buttons and a
 * hidden overlay page for each page tab, while the Craft and Upgrade presses and Hide stand our
 * tabs down through Leave. A page tab shows its overlay and builds its content on first selection;
 * a list tab owns no page and does its work in its own OnSelect and OnLeave. The shared fields
 * _active and _list record the current owner, and selecting either kind clears the other. Tick
 * must run every frame after Init: it rebuilds for a new window, shows or hides buttons, repacks
 * the strip and stands down a tab whose window closed or whose tab was hidden.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimArmory
{
    /// <summary>
    /// Shared tab strip beside the vanilla Craft/Upgrade tabs, with one native dressing:
    /// NativeStyle supplies the panel sprite and colours.
    /// Exactly one tab is in control of the right panel at any moment: vanilla's
    /// Craft/Upgrade panel, or one of ours. Selecting one of ours stands down the previous
    /// one; vanilla Craft/Upgrade/Hide stands down ours.
    /// </summary>
    internal static class RpgTabs
    {
        /// <summary>A tab. Visible gates it on; OnSelect/OnLeave are user-supplied.</summary>
        internal class Tab
        {
            /// <summary>
            /// Shown as the button text and appended to the button and page object names.
            /// </summary>
            public string Label;
            /// <summary>
            /// Polled on every Tick while the window is open; false hides the button and stands the
            /// tab down if it holds the panel.
            /// </summary>
            public Func<bool> Visible = () => true;
            public Action<GameObject> BuildContent;                 // builds into the tab page
            /// <summary>
            /// OnTick is called by Tick only for the active page tab, once per frame while the
            /// window is open.
            /// </summary>
            public Action OnSelect, OnLeave, OnTick;
            /// <summary>
            /// The cloned Upgrade button; Build destroys and replaces it, and a null here makes
            /// Tick rebuild.
            /// </summary>
            public Button Button;
            /// <summary>
            /// Stays null for list tabs; Tick rebuilds whenever a page tab lacks one.
            /// </summary>
            public GameObject Page;
            /// <summary>
            /// Reset to false each time Build makes a new page, so BuildContent runs again on the
            /// next selection after a rebuild.
            /// </summary>
            public bool ContentBuilt;
            public bool ListMode;     // list-in-place: no page; OnSelect manages content itself
            public bool AfterCraft;   // packed right after the vanilla Craft tab (left of Upgrade)
        }

        /// <summary>
        /// Order in this list is strip order: Repack walks it, placing list tabs before Upgrade and
        /// page tabs after it.
        /// </summary>
        private static readonly List<Tab> _tabs = new List<Tab>();
        private static Tab _list;            // the active list-in-place tab, if any
        private static bool _inListSelect;   // re-entrancy guard during a list's own Select
        private static Tab _active;          // the tab whose page is shown, if any
        /// <summary>
        /// Set only when every field lookup and patch in Init succeeded; Tick does nothing until
        /// then.
        /// </summary>
        private static bool _ok;
        /// <summary>
        /// The window instance the current buttons and pages belong to; a different instance seen
        /// in Tick triggers a rebuild.
        /// </summary>
        private static InventoryGui _builtFor;
        /// <summary>
        /// Accessors into InventoryGui's own fields, filled in Init and read by Build, RaiseTabs,
        /// Repack and SetSelectedVisual.
        /// </summary>
        private static AccessTools.FieldRef<InventoryGui, Button> _tabCraft;
        private static AccessTools.FieldRef<InventoryGui, Button> _tabUpgrade;
        /// <summary>
        /// The vanilla crafting panel, used as the parent of every page so each page stretches over
        /// it.
        /// </summary>
        private static AccessTools.FieldRef<InventoryGui, RectTransform> _crafting;
        /// <summary>
        /// The Upgrade button whose stock x is held in _upX0; NaN means nothing has been captured
        /// yet.
        /// </summary>
        private static Button _upFor;
        private static float _upX0 = float.NaN;

        /// <summary>
        /// Runs a block with LeaveList suppressed, so vanilla tab presses made from it do not stand
        /// down the current list tab; the previous flag value is restored even on exceptions, so
        /// guards can nest.
        /// </summary>
        public static void WithListGuard(Action a)
        {
            var prev = _inListSelect; _inListSelect = true;
            try { a(); } finally { _inListSelect = prev; }
        }
        /// <summary>
        /// True while this list tab holds the panel, from the end of its Select until LeaveList
        /// clears _list.
        /// </summary>
        internal static bool ListActive(Tab t) { return t != null && ReferenceEquals(_list, t); }

        /// <summary>
        /// List-in-place tab: no page — OnSelect manages the content itself, OnLeave runs
        /// when another tab takes over. AfterCraft packs it right next to Craft.
        /// </summary>
        public static Tab RegisterList(string label, Func<bool> visible,
                                       Action onSelect, Action onLeave)
        {
            var t = new Tab { Label = label, Visible = visible ?? (() => true),
                              OnSelect = onSelect, OnLeave = onLeave, ListMode = true,
                              AfterCraft = true };
            // Inserting at the front puts a later list tab nearer Craft: registering A then B
            // gives B, A.
            _tabs.Insert(0, t);                 // ahead of ours: nearest the vanilla tabs
            return t;
        }

        // A list-in-place tab owns no page, so it is stood down explicitly: on any vanilla
        // tab press, window close or other tab selection. Skipped while a list's own
        // Select (or a WithListGuard block) is running.
        private static void LeaveList()
        {
            // Nothing to do when no list tab holds the panel or a guard is running.
            if (_list == null || _inListSelect) return;
            var was = _list;
            // _list is cleared before OnLeave runs, so a vanilla tab press made inside OnLeave
            // reaches LeaveList again and returns at once instead of recursing.
            _list = null;
            if (was.Button != null) was.Button.interactable = true;
            // A throwing OnLeave is logged and swallowed; the state change above has already
            // happened.
            try { was.OnLeave?.Invoke(); }
            catch (Exception ex) { CorePlugin.Log?.LogWarning("[RpgTabs] list leave: " + ex.Message); }
        }
        // ---- page query API --------------------------------------------------------

        /// <summary>True while the local player is at a crafting station.</summary>
        public static bool AtStation {
            // False when there is no local player as well as when the player is away from a
            // station.
            get { return Player.m_localPlayer != null &&
                  Player.m_localPlayer.GetCurrentCraftingStation() != null; }
        }

        /// <summary>Append a tab. build receives the tab's right-panel page (stretched over
        /// the vanilla crafting panel) once, on first selection.</summary>
        public static Tab Register(string label, Func<bool> visible, Action<GameObject> build,
                                   Action onSelect = null, Action onLeave = null,
                                   Action onTick = null)
        {
            // A null visibility test means the tab is always shown.
            var t = new Tab { Label = label, Visible = visible ?? (() => true),
                              BuildContent = build, OnSelect = onSelect,
                              OnLeave = onLeave, OnTick = onTick };
            // Appended at the end, so it lands rightmost in the strip.
            _tabs.Add(t);
            return t;
        }

        /// <summary>Like Register, but the tab is inserted right after the leading run of
        /// AfterCraft tabs, ahead of the other page tabs. Tabs keep insertion order among
        /// themselves.</summary>
        public static Tab RegisterAfterUpgrade(string label, Func<bool> visible,
                                               Action<GameObject> build,
                                               Action onSelect = null,
                                               Action onLeave = null,
                                               Action onTick = null)
        {
            var t = new Tab { Label = label, Visible = visible ?? (() => true),
                              BuildContent = build, OnSelect = onSelect,
                              OnLeave = onLeave, OnTick = onTick };
            // List tabs are always inserted at index 0, so the AfterCraft tabs form the leading
            // run; with two list tabs and one page tab, the new tab goes in at index 2, before
            // that page tab.
            int i = 0;                                   // skip the leading AfterCraft run
            while (i < _tabs.Count && _tabs[i].AfterCraft) i++;
            _tabs.Insert(i, t);
            return t;
        }

        /// <summary>True when the tab's own page is the one shown.</summary>
        public static bool IsActive(Tab t) { return t != null && ReferenceEquals(_active, t); }

        /// <summary>Select the tab as if its button had been pressed.</summary>
        public static void Open(Tab t) { Select(t); }

        /// <summary>Builds a vertical scroll view filling the page (below a 44px header
        /// strip) and returns its content object, which stacks children top-down.</summary>
        public static GameObject BuildScroll(GameObject page)
        {
            // Builds a scroll view filling the page, a masked viewport, a top-anchored content
            // column and a right-hand scrollbar.
            var scrollGo = new GameObject("scroll", typeof(RectTransform), typeof(ScrollRect));
            scrollGo.transform.SetParent(page.transform, false);
            var scrollRT = (RectTransform)scrollGo.transform;
            scrollRT.anchorMin = Vector2.zero; scrollRT.anchorMax = Vector2.one;
            // Insets of 10 px on the left, bottom and right, and 44 px at the top to leave the
            // header strip visible.
            scrollRT.offsetMin = new Vector2(10f, 10f);
            scrollRT.offsetMax = new Vector2(-10f, -44f);
            var scroll = scrollGo.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 26f;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            // The RectMask2D clips the content to the viewport's rectangle.
            var viewport = new GameObject("viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewport.transform.SetParent(scrollGo.transform, false);
            var vpRT = (RectTransform)viewport.transform;
            vpRT.anchorMin = Vector2.zero; vpRT.anchorMax = Vector2.one;
            vpRT.offsetMin = Vector2.zero; vpRT.offsetMax = Vector2.zero;
            vpRT.pivot = new Vector2(0f, 1f);
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.0015f);  // catches wheel/drag
            scroll.viewport = vpRT;

            // The fitter sets the content's height to the layout's preferred height, so the column
            // grows as children are added and ScrollRect scrolls once it exceeds the viewport.
            var content = new GameObject("content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            var contentRT = (RectTransform)content.transform;
            // Stretched across the width and pinned to the top with a top pivot, so height changes
            // extend only the bottom edge.
            contentRT.anchorMin = new Vector2(0f, 1f);
            contentRT.anchorMax = new Vector2(1f, 1f);
            contentRT.pivot = new Vector2(0.5f, 1f);
            contentRT.offsetMin = Vector2.zero; contentRT.offsetMax = Vector2.zero;
            // Each child gets the column width minus 12 px padding per side and its own preferred
            // height, with 5 px between children.
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 12, 12);
            layout.spacing = 5f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.UpperCenter;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = contentRT;

            // Scrollbar strip 9 px wide, pinned to the right edge at full height.
            var bar = new GameObject("vscroll", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            bar.transform.SetParent(scrollGo.transform, false);
            var barRT = (RectTransform)bar.transform;
            barRT.anchorMin = new Vector2(1f, 0f);
            barRT.anchorMax = new Vector2(1f, 1f);
            barRT.pivot = new Vector2(1f, 1f);
            barRT.sizeDelta = new Vector2(9f, 0f);
            barRT.anchoredPosition = Vector2.zero;
            bar.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);
            var scrollbar = bar.GetComponent<Scrollbar>();
            // BottomToTop matches the vertical ScrollRect, where a value of 1 is the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            var handle = new GameObject("handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(bar.transform, false);
            var handleRT = (RectTransform)handle.transform;
            handleRT.anchorMin = Vector2.zero; handleRT.anchorMax = Vector2.one;
            handleRT.offsetMin = Vector2.zero; handleRT.offsetMax = Vector2.zero;
            handle.GetComponent<Image>().color = new Color(0.78f, 0.66f, 0.42f, 0.85f);
            scrollbar.handleRect = handleRT;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            scroll.verticalScrollbar = scrollbar;
            TabUi.ScrollLook(bar.GetComponent<Image>(), handle.GetComponent<Image>());
            // The bar hides when the content fits and the viewport then takes its width; the -2
            // spacing lets the viewport overlap the bar by 2 px while it shows.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scroll.verticalScrollbarSpacing = -2f;
            return content;
        }

        /// <summary>Classic RPG tab behaviour: jump straight into the vanilla Craft or Upgrade
        /// tab (the same path the game's tab buttons take). Ours stand down first.</summary>
        public static void GoVanilla(bool craft)
        {
            // Nothing happens when the window does not exist.
            var ig = InventoryGui.instance;
            if (ig == null) return;
            Leave();   // be deterministic: stand down first, then let vanilla own the panel
            try
            {
                // The press method is looked up by name on each call and, if found, invoked. Its
                // patched postfix calls Leave again, which does nothing because both owners are
                // already cleared.
                var m = AccessTools.Method(typeof(InventoryGui),
                    craft ? "OnTabCraftPressed" : "OnTabUpgradePressed");
                m?.Invoke(ig, null);
            }
            catch (Exception ex) { CorePlugin.Log?.LogWarning("[RpgTabs] go-vanilla failed: " + ex.Message); }
        }

        /// <summary>
        /// Resolves the three fields, then patches Awake to build and the Craft, Upgrade and Hide
        /// calls to stand down. Any failure is logged and leaves _ok false, which keeps Tick inert,
        /// though patches applied before the failure stay in place.
        /// </summary>
        public static void Init(Harmony h)
        {
            try
            {
                _tabCraft   = AccessTools.FieldRefAccess<InventoryGui, Button>("m_tabCraft");
                _tabUpgrade = AccessTools.FieldRefAccess<InventoryGui, Button>("m_tabUpgrade");
                _crafting   = AccessTools.FieldRefAccess<InventoryGui, RectTransform>("m_crafting");
                h.Patch(AccessTools.Method(typeof(InventoryGui), "Awake"),
                    postfix: new HarmonyMethod(typeof(RpgTabs), nameof(Awake_Post)));
                // Classic leave-on-other-tab: the ONE central exit. Every way a player leaves our
                // tab is a vanilla call — tab clicks, hotkeys, window close all land here.
                h.Patch(AccessTools.Method(typeof(InventoryGui), "OnTabCraftPressed"),
                    postfix: new HarmonyMethod(typeof(RpgTabs), nameof(Leave_Post)));
                h.Patch(AccessTools.Method(typeof(InventoryGui), "OnTabUpgradePressed"),
                    postfix: new HarmonyMethod(typeof(RpgTabs), nameof(Leave_Post)));
                h.Patch(AccessTools.Method(typeof(InventoryGui), "Hide"),
                    postfix: new HarmonyMethod(typeof(RpgTabs), nameof(Leave_Post)));
                _ok = true;
            }
            catch (Exception ex) { CorePlugin.Log?.LogWarning("[RpgTabs] init failed: " + ex.Message); }
        }

        /// <summary>
        /// Builds for each newly woken window; a window that woke before the patch is picked up by
        /// Tick through _builtFor instead.
        /// </summary>
        private static void Awake_Post(InventoryGui __instance)
        {
            try { Build(__instance); }
            catch (Exception ex) { CorePlugin.Log?.LogWarning("[RpgTabs] build failed: " + ex.Message); }
        }

        /// <summary>
        /// Leave does nothing when none of ours holds the panel, so any Hide or vanilla press can
        /// call it.
        /// </summary>
        private static void Leave_Post() { Leave(); }   // single exit: list-stand-down

        // ---- build -----------------------------------------------------------------

        private static void Build(InventoryGui ig)
        {
            if (ig == null) return;
            var upgrade = _tabUpgrade(ig);
            var craftRT = _crafting(ig);
            // Both the Upgrade button, the clone source, and the crafting panel, the page parent,
            // are required.
            if (upgrade == null || craftRT == null) return; // UI variant without vanilla panels

            // Runs before the page backgrounds below read NativeStyle's sprite and colours.
            NativeStyle.Ensure();
            // The stock Upgrade transform, whose anchors, pivot and size each clone copies.
            var src = (RectTransform)upgrade.transform;

            foreach (var t in _tabs)
            {
                // Rebuild: destroy the old clone before building the new one.
                if (t.Button != null && t.Button.gameObject != null)
                    UnityEngine.Object.Destroy(t.Button.gameObject);

                // Tab button: clone the stock Upgrade line, restyle its label.
                var go = UnityEngine.Object.Instantiate(upgrade.gameObject,
                                                        upgrade.transform.parent);
                go.name = "TabRpg_" + t.Label;
                t.Button = go.GetComponent<Button>();
                var btnRT = (RectTransform)go.transform;
                // Copied from the stock button; Repack later sets only anchoredPosition, so every
                // tab keeps the stock size and alignment.
                btnRT.anchorMin = src.anchorMin;
                btnRT.anchorMax = src.anchorMax;
                btnRT.pivot     = src.pivot;
                btnRT.sizeDelta = src.sizeDelta;
                // Strip the clone's Localize (it would overwrite our label) and, for list
                // tabs, its UIGamePad hint.
                foreach (var comp in go.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null) continue;
                    // Components are matched by type name, without referring to the game types
                    // directly; Destroy takes effect at the end of the frame.
                    var tn = comp.GetType().Name;
                    if (tn == "Localize" || (t.ListMode && tn == "UIGamePad"))
                        UnityEngine.Object.Destroy(comp);
                }
                // The first text component, inactive ones included, takes the label; word wrapping
                // is turned off to keep it on one line.
                var label = go.GetComponentInChildren<TMP_Text>(true);
                if (label != null) { label.text = t.Label; label.enableWordWrapping = false; }

                // Each click listener selects the tab it was built for, so Select alone decides
                // what a click does.
                // Fresh empty event + API listener so a CLONED Upgrade tab (which carries
                // its stock button handler) cannot also fire for these clicks.
                t.Button.onClick = new Button.ButtonClickedEvent();
                t.Button.onClick.AddListener(() => Select(t));

                // Right-panel page (classic toggle-overlay design).
                if (t.Page != null) UnityEngine.Object.Destroy(t.Page);
                // List tabs get no page, and ContentBuilt is set so nothing ever tries to build
                // content for them.
                if (t.ListMode)
                {
                    t.Page = null;                      // the vanilla page IS the content
                    t.ContentBuilt = true;
                }
                else
                {
                    // Page tabs get a fresh full-size overlay parented to the vanilla crafting
                    // panel.
                    t.Page = new GameObject("RpgTabPage_" + t.Label,
                        typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    t.Page.transform.SetParent(craftRT, false);
                    var prt = (RectTransform)t.Page.transform;
                    prt.anchorMin = Vector2.zero; prt.anchorMax = Vector2.one;
                    prt.offsetMin = Vector2.zero; prt.offsetMax = Vector2.zero;
                    var bg = t.Page.GetComponent<Image>();
                    // With a panel sprite, the background uses it sliced and tinted; otherwise it
                    // falls back to a flat colour.
                    if (NativeStyle.PanelSprite != null)
                    {
                        bg.sprite = NativeStyle.PanelSprite;
                        bg.type = Image.Type.Sliced;
                        bg.color = NativeStyle.PanelColor;
                    }
                    else bg.color = NativeStyle.PanelFallback;
                    bg.raycastTarget = true;                // covers the vanilla panel's clicks
                    // A new page is empty, so its content is built on the next selection.
                    t.ContentBuilt = false;
                    t.Page.SetActive(false);            // built on first selection
                }
            }

            // Ownership is reset to none here without calling any OnLeave.
            _builtFor = ig;
            _active = null;
            _list = null;
            RaiseTabs(ig);
        }

        // Keep our page and tab buttons above the vanilla Craft/Upgrade panels (which would
        // otherwise cover them whenever a vanilla tab takes over the right side).
        private static void RaiseTabs(InventoryGui ig)
        {
            // SetAsLastSibling moves each button to the end of its parent, which draws last; doing
            // Craft, Upgrade, then ours in _tabs order leaves our buttons drawn on top.
            var c = _tabCraft(ig);
            if (c != null) c.transform.SetAsLastSibling();
            var u = _tabUpgrade(ig);
            if (u != null) u.transform.SetAsLastSibling();
            foreach (var t in _tabs)
                if (t.Button != null) t.Button.transform.SetAsLastSibling();
        }

        // ---- layout ----------------------------------------------------------------

        // AfterCraft tabs follow Craft, Upgrade shifts right past them, and the other tabs
        // follow Upgrade: Craft [lists…] Upgrade [pages…]. Hidden tabs open no gap.
        // Upgrade's original x is captured once per Upgrade button instance.
        private static void Repack(InventoryGui ig)
        {
            var up = _tabUpgrade(ig);
            var cr = _tabCraft(ig);
            // Capture Upgrade's anchor before we ever move it, so later passes always
            // measure from the stock position.
            if (up != null)
            {
                // Captured on the first pass, or whenever the Upgrade button is a new instance.
                if (!ReferenceEquals(_upFor, up) || float.IsNaN(_upX0))
                {
                    _upFor = up;
                    _upX0  = ((RectTransform)up.transform).anchoredPosition.x;
                }
            }
            bool upOn = up != null && up.gameObject.activeSelf;
            bool crOn = cr != null && cr.gameObject.activeSelf;
            // Craft leads when it is shown; otherwise measuring starts from Upgrade, active or
            // not.
            var lead = crOn ? cr : up;                 // Upgrade can't pack left of Craft
            if (lead == null) return;                  // UI variant without either tab
            var leadRT = (RectTransform)lead.transform;
            // Each tab takes the lead button's width plus 6 px: a lead 100 wide gives a step of
            // 106.
            float step = leadRT.rect.width + 6f;
            float y = leadRT.anchoredPosition.y;
            // With Craft shown, x starts at Craft and the first list tab lands one step to its
            // right. Without Craft, x starts one step left of Upgrade's stock x, so the first list
            // tab takes that stock spot: stock 200 and step 106 give x 94 and a list tab at 200.
            float x = crOn ? leadRT.anchoredPosition.x
                    : (up != null ? _upX0 - step : leadRT.anchoredPosition.x);
            var hasAfter = false;
            // Visible list tabs are placed one step apart; hidden ones are skipped and leave no
            // gap.
            foreach (var t in _tabs)
                if (t.AfterCraft && t.Button != null && t.Button.gameObject.activeSelf)
                { x += step; hasAfter = true;
                  ((RectTransform)t.Button.transform).anchoredPosition = new Vector2(x, y); }
            if (up != null)                                // display shift is visual-only
            {
                var rrt = (RectTransform)up.transform;
                // Upgrade goes one step past the last visible list tab, or back to its stock x
                // when none is visible. Example: Craft at 0, step 106, two list tabs at 106 and
                // 212, Upgrade at 318.
                float upX = hasAfter ? (x + step) : _upX0;
                // Written only when off by more than 0.01, so an unchanged layout is left
                // untouched each frame.
                if (Mathf.Abs(rrt.anchoredPosition.x - upX) > 0.01f)
                    rrt.anchoredPosition = new Vector2(upX, rrt.anchoredPosition.y);
                if (upOn) x = upX;                         // visible only → in the strip
            }
            // Page tabs continue one step apart after Upgrade, or after the last list tab when
            // Upgrade is hidden; in the example above, the first page tab lands at 424.
            foreach (var t in _tabs)
                if (!t.AfterCraft && t.Button != null && t.Button.gameObject.activeSelf)
                { x += step;
                  ((RectTransform)t.Button.transform).anchoredPosition = new Vector2(x, y); }
        }

        // ---- selection -------------------------------------------------------------

        private static void Select(Tab t)
        {
            // A list tab's OnSelect does its own work on the vanilla panel; there is no page to
            // show.
            if (t != null && t.ListMode)
            {
                Leave();                         // stands down the previous list + its page
                // While the flag is set, LeaveList returns at once, so vanilla calls made from
                // OnSelect cannot stand down list state.
                _inListSelect = true;            // our own stand-downs won't call us back
                try { t.OnSelect?.Invoke(); }
                catch (Exception ex) { CorePlugin.Log?.LogWarning("[RpgTabs] list select failed (" + t.Label + "): " + ex.Message); }
                finally { _inListSelect = false; }
                // _list is recorded after OnSelect even when OnSelect threw, so the tab counts as
                // active either way.
                _list = t;
                var ig0 = InventoryGui.instance;
                if (ig0 != null) RaiseTabs(ig0);     // our tabs sit above the custom page
                // Only the selected list tab's button is disabled; every other tab's button is
                // re-enabled.
                foreach (var o in _tabs)
                    if (o.Button != null) o.Button.interactable = !ReferenceEquals(o, t);
                return;
            }
            // A page tab without a page, as before the first Build, cannot be selected.
            if (t == null || t.Page == null) return;
            LeaveList();                         // a real page tab owns the panel now
            // Reselecting the tab already shown skips OnLeave and keeps its page; OnSelect still
            // runs again below.
            if (_active != null && !ReferenceEquals(_active, t))
            {
                _active.OnLeave?.Invoke();
                if (_active.Page != null) _active.Page.SetActive(false);
            }
            _active = t;
            // Content first: the navbar's sizing/scroll pass must see REAL children or it
            // pins the viewport at one row's height.
            if (!t.ContentBuilt)
            {
                // BuildContent receives the page itself; a throw is logged and the tab is still
                // marked built, so it is not retried until a rebuild.
                try { t.BuildContent?.Invoke(t.Page); }
                catch (Exception ex) { CorePlugin.Log?.LogWarning("[RpgTabs] content build failed (" + t.Label + "): " + ex.Message); }
                t.ContentBuilt = true;
            }
            t.Page.SetActive(true);               // covers vanilla panel + header.
            var ig = InventoryGui.instance;
            t.Page.transform.SetAsLastSibling();  // on top of vanilla Craft/Upgrade
            if (ig != null) RaiseTabs(ig);        // ...and our buttons above the page
            // Disables this tab's button and re-enables the rest.
            SetSelectedVisual(ig);
            // OnSelect runs last, once the page is visible and on top.
            t.OnSelect?.Invoke();
        }

        /// <summary>
        /// Stands down whichever of ours holds the panel, list or page, and leaves vanilla in
        /// control; it does nothing when none of ours does.
        /// </summary>
        private static void Leave()
        {
            LeaveList();                          // stands down a list-in-place takeover
            if (_active == null) return;
            // OnLeave runs while the page is still shown, then the page is hidden.
            _active.OnLeave?.Invoke();
            if (_active.Page != null) _active.Page.SetActive(false);
            var was = _active;
            _active = null;
            // Make the tab's button pressable again.
            if (was.Button != null) was.Button.interactable = true;
        }

        private static void SetSelectedVisual(InventoryGui ig)
        {
            // One tab highlights at a time: the most recent Select. Vanilla otherwise keeps
            // its parting tab lit (craft tab vs ours), which read as two selections.
            if (ig != null)
            {
                // Both vanilla tabs are made pressable again, so only our holder's button stays
                // disabled.
                if (_tabCraft(ig) != null) _tabCraft(ig).interactable = true;
                if (_tabUpgrade(ig) != null) _tabUpgrade(ig).interactable = true;
            }
            // Our tabs are disabled only when they hold the panel, as the active page or as the
            // current list.
            foreach (var o in _tabs)
                if (o.Button != null) o.Button.interactable = !ReferenceEquals(o, _active) && !ReferenceEquals(o, _list);
        }

        // ---- per-frame -------------------------------------------------------------

        public static void Tick()
        {
            // Inert until Init has fully succeeded.
            if (!_ok) return;
            var ig = InventoryGui.instance;
            // Rebuild when the window instance changed, or when any tab lacks its button or, for a
            // page tab, its page; a tab registered after the last Build triggers this too.
            if (ig != null && (!ReferenceEquals(_builtFor, ig) || _tabs.Exists(
                    t => t.Button == null || (t.Page == null && !t.ListMode))))
            {
                // Build failures here are swallowed silently, and because the condition still
                // holds, the attempt repeats on the next frame.
                try { Build(ig); } catch { }
            }
            // Tabs are shown only while the window exists and is visible.
            bool open = ig != null && InventoryGui.IsVisible();
            foreach (var t in _tabs)
            {
                // SetActive is called only on a change, so nothing is redone each frame.
                bool want = open && t.Visible();
                if (t.Button != null && t.Button.gameObject.activeSelf != want)
                    t.Button.gameObject.SetActive(want);
            }
            // Positions are packed after this frame's visibility is settled, so hidden tabs open
            // no gap.
            if (ig != null && open) Repack(ig);

            // A list tab is stood down when the window closes or its tab is hidden.
            if (_list != null)
            {
                if (!open || !_list.Visible()) LeaveList();
            }
            if (_active != null)
            {
                // The same holds for the page tab; after Leave there is nothing left to highlight
                // or tick.
                if (!open || !_active.Visible()) { Leave(); return; }
                // The highlight is reapplied every frame while a page is shown.
                SetSelectedVisual(ig);
                _active.OnTick?.Invoke();
            }
        }
    }
}
