/*
 * Exercises the UI layer: tabs added to the game's crafting panel, draggable windows whose offsets
 * persist in config, the panel style's art fallbacks, and collapsible and draggable panels. Each
 * test runs inside a Host and drives pointer input through PointerInput and frames through
 * EngineHost. Panel builds a scaled canvas with a sized Image child to act on, and X reads a
 * button's anchored x for layout checks.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ValheimArmory.Tests
{
    public class WindowTests
    {
        private static float X(Button b) => ((RectTransform)b.transform).anchoredPosition.x;

        [Fact]
        public void J4_TabsClonedFromUpgradeTakeAndGiveUpThePanel()
        {
            using (var h = new Host())
            {
                GameObject built = null;
                int builds = 0, leaves = 0, ticks = 0, listSel = 0, listLeft = 0;
                float speed = 0f;
                bool afterOn = true;
                // Register takes a build callback, here adding a numeric row with start 1.2 and
                // step 0.1 to a scroll area, plus leave and tick callbacks. RegisterList adds a
                // list tab with select and leave callbacks, and RegisterAfterUpgrade adds a tab
                // shown while its predicate holds.
                var page = RpgTabs.Register("J4Page", null, p => { built = p; builds++; TabUi.NumRow(RpgTabs.BuildScroll(p), "Speed", 1.2f, 0.1f, v => speed = v); },
                    onLeave: () => leaves++, onTick: () => ticks++);
                var list = RpgTabs.RegisterList("J4List", null, () => listSel++, () => listLeft++);
                var after = RpgTabs.RegisterAfterUpgrade("J4After", () => afterOn, null);
                ScriptableObject.CreateInstance<TMP_FontAsset>().name = "Norse";   // the game's font
                // Creating InventoryGui puts a TabRpg_ clone for each registered tab under
                // m_crafting.
                var ig = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();

                var bg = page.Page.GetComponent<Image>();
                Assert.Equal(("VGKit_kit_panel", Image.Type.Sliced, Color.white), (bg.sprite.texture.name, bg.type, bg.color));
                var clone = ig.m_crafting.Find("TabRpg_J4Page");
                Assert.NotNull(clone);
                Assert.Same(page.Button, clone.GetComponent<Button>());
                Assert.Equal("J4Page", clone.GetComponentInChildren<TMP_Text>(true).text);
                Assert.False(page.Page.activeSelf);

                ig.Show(null);
                EngineHost.RunFrame();
                // After a frame, no Localize component remains in the clone.
                Assert.Null(clone.GetComponentInChildren<Localize>(true));
                // Tabs sit 106 units apart in the order craft, list, upgrade, after-upgrade, page:
                // 10, 116, 222, 328, 434.
                Assert.Equal(10f, X(ig.m_tabCraft));
                Assert.Equal(116f, X(list.Button));
                Assert.Equal(222f, X(ig.m_tabUpgrade));
                Assert.Equal(328f, X(after.Button));
                Assert.Equal(434f, X(page.Button));

                page.Button.onClick.Invoke();
                Assert.Same(page.Page, built);
                // The active tab's own button is made non-interactable.
                Assert.True(page.Page.activeSelf && RpgTabs.IsActive(page) && !page.Button.interactable);
                var plus = page.Page.GetComponentsInChildren<Button>().Last();
                Assert.Equal(("VGKit_kit_stepper_plus", ""), (plus.transform.Find("ico").GetComponent<Image>().sprite.texture.name, plus.GetComponentInChildren<TMP_Text>().text));
                var field = page.Page.GetComponentInChildren<TMP_InputField>();
                Assert.Equal("1.2", field.text);
                // A submitted value is not passed on at once: the callback runs on the next frame,
                // together with the page's tick.
                field.ActivateInputField(); field.text = "2.5"; field.Submit();
                Assert.Equal(0f, speed);
                EngineHost.RunFrame();
                Assert.Equal((2.5f, 1), (speed, ticks));
                plus.onClick.Invoke();
                Assert.Equal(1.3f, speed);
                // Switching to the craft tab calls onLeave and hides the page.
                ig.m_tabCraft.onClick.Invoke();
                Assert.Equal(1, leaves);
                Assert.False(page.Page.activeSelf || RpgTabs.IsActive(page));

                list.Button.onClick.Invoke();
                Assert.True(RpgTabs.ListActive(list) && !list.Button.interactable);
                // The list tab's select and leave callbacks each ran once.
                ig.m_tabUpgrade.onClick.Invoke();
                Assert.Equal((1, 1), (listSel, listLeft));
                Assert.False(RpgTabs.ListActive(list));

                page.Button.onClick.Invoke();
                // Hiding the inventory while the page is open counts as leaving it. builds stays
                // 1, so reopening the page did not rebuild it.
                ig.Hide();
                Assert.Equal((1, 2), (builds, leaves));
                Assert.False(page.Page.activeSelf);

                ig.Show(null);
                // Once the predicate turns false, one frame hides the after-upgrade tab and the
                // page tab moves into its 328 slot.
                afterOn = false;
                EngineHost.RunFrame();
                Assert.False(after.Button.gameObject.activeSelf);
                Assert.Equal(328f, X(page.Button));
            }
        }

        /// <summary>
        /// Builds a canvas at the given scale factor with a named Image child whose size is in
        /// canvas units.
        /// </summary>
        private static RectTransform Panel(string name, Vector2 size, float scale = 1f)
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            canvas.GetComponent<Canvas>().scaleFactor = scale;
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(Image)).transform;
            rt.SetParent(canvas.transform, false);
            rt.sizeDelta = size;
            return rt;
        }

        [Fact]
        public void J5_BarDragStoresTheClampedOffsetAndRightClickAndResetSwitchPutItBack()
        {
            using (var h = new Host())
            {
                var win = Panel("Pack", new Vector2(400f, 300f), 2f);   // 800x600 screen pixels
                // AddBar adds a 20-unit drag bar wired to a getter, a setter and a reset for the
                // stored offset.
                WinPos.AddBar(win, 20f, () => WinPos.Pack.Value, v => WinPos.Pack.Value = v,
                    () => { WinPos.Pack.Value = Vector2.zero; win.anchoredPosition = Vector2.zero; });
                int resets = 0;
                System.Action reset = () => { resets++; win.anchoredPosition = WinPos.Pack.Value; };
                // Resets holds callbacks run when the ResetPositions option is switched on; this
                // one counts its calls.
                WinPos.Resets.Add(reset);
                int drags = WinPos.Drags;

                // Moving 100 right and 50 down in screen pixels at scale factor 2 stores an offset
                // of (50, -25) canvas units.
                PointerInput.Drag(new Vector2(960f, 820f), new Vector2(1060f, 770f));
                Assert.Equal(new Vector2(50f, -25f), WinPos.Pack.Value);
                Assert.Equal(WinPos.Pack.Value, win.anchoredPosition);
                Assert.Equal(drags + 1, WinPos.Drags);
                // The offset is saved to the config file as JSON under PackWindowOffset.
                Assert.Contains("PackWindowOffset = {\"x\":50, \"y\":-25}", h.CfgText);

                PointerInput.Drag(new Vector2(1060f, 770f), new Vector2(3000f, 770f));
                // The far drag is clamped. The expected x of 278 puts the window's right edge at
                // 960 + 2 × 278 + 400 = 1916 screen pixels.
                Assert.Equal(new Vector2((1916f - 400f - 960f) / 2f, -25f), win.anchoredPosition);
                Assert.Equal(win.anchoredPosition, WinPos.Pack.Value);

                // Right-clicking the bar at the window's new x runs the reset callback given to
                // AddBar.
                PointerInput.Click(new Vector2(1516f, 770f), PointerEventData.InputButton.Right);
                Assert.Equal(Vector2.zero, WinPos.Pack.Value);
                Assert.Equal(Vector2.zero, win.anchoredPosition);

                WinPos.Pack.Value = WinPos.PairCombo.Value = new Vector2(30f, 40f);
                // Switching Reset on clears the Pack and PairCombo offsets, runs each registered
                // reset and turns itself back off, all synchronously. That is why reset is counted
                // once even though it is removed afterwards.
                WinPos.Reset.Value = true;
                WinPos.Resets.Remove(reset);
                Assert.False(WinPos.Reset.Value);
                Assert.Equal((Vector2.zero, Vector2.zero, 1), (WinPos.Pack.Value, WinPos.PairCombo.Value, resets));
                Assert.Contains("ResetPositions = false", h.CfgText);
            }
        }

        [Fact]
        public void J6_PanelArtOrColourDragAndCollapseBar()
        {
            using (var h = new Host())
            {
                string ui = Path.Combine(h.Folder, "BepInEx", "plugins", "RenvitroArmory", "ui");
                Directory.CreateDirectory(ui);
                // The plugin's loading picture serves as a 64×36 panel.png in the ui folder.
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "loading", "renvitro_loading_01.png"), Path.Combine(ui, "panel.png"));
                // The entry under this GUID points at a dll beside the ui folder, giving the style
                // code a plugin location to search from.
                Chainloader.PluginInfos["com.melsatix.valheimarmory"] = new PluginInfo { Location = Path.Combine(Path.GetDirectoryName(ui), "RenvitroArmory.dll") };
                NativeStyle.Ensure();
                // With no Norse SDF font loaded yet, Ensure leaves Ready false.
                Assert.False(NativeStyle.Ready);
                ScriptableObject.CreateInstance<TMP_FontAsset>().name = "LiberationSans SDF";
                var norse = ScriptableObject.CreateInstance<TMP_FontAsset>();
                norse.name = "Norse SDF";
                NativeStyle.Ensure();
                // Of the two fonts, the one named Norse SDF is chosen.
                Assert.Same(norse, NativeStyle.Font);
                Assert.True(NativeStyle.FromKit);
                Assert.Equal(("VGKit_kit_panel", "VGKit_kit_button"), (NativeStyle.PanelSprite.texture.name, NativeStyle.ButtonSprite.texture.name));
                // the kit without its panel: the ui folder's art, else plain colours
                NativeStyle.Ready = NativeStyle.FromKit = false; KitStyle.Panel = null;
                // The PluginInfos dictionary is shared with later tests, so the entry is removed
                // even if Ensure throws.
                try { NativeStyle.Ensure(); }
                finally { Chainloader.PluginInfos.Remove("com.melsatix.valheimarmory"); }
                Assert.Equal(new Vector4(31f, 17f, 31f, 17f), NativeStyle.PanelSprite.border);   // 64x36 picture: border 32 kept under half a side
                Assert.Null(NativeStyle.ButtonSprite);
                // A missing button.png is logged with its full path.
                Assert.Contains(h.Log, l => l.Contains("No custom UI art at " + Path.Combine(ui, "button.png")));
                var panelSprite = NativeStyle.PanelSprite;
                // A second Ensure keeps the sprite already loaded rather than making a new one.
                NativeStyle.Ensure();
                Assert.Same(panelSprite, NativeStyle.PanelSprite);

                var panel = Panel("Stats", new Vector2(300f, 200f));
                var a = new GameObject("a", typeof(RectTransform));
                var kept = new GameObject("kept", typeof(RectTransform));
                a.transform.SetParent(panel, false); kept.transform.SetParent(panel, false);
                var min = CorePlugin.Cfg.Bind("HUD", "J6Minimised", false, "");
                // Collapsible adds a minBar as the panel's first child, and kept stays visible
                // when the panel is minimised.
                new Collapsible(panel.gameObject, min, () => "Stats", kept).Build();
                var bar = panel.GetChild(0);
                Assert.Equal("minBar", bar.name);
                Assert.Equal(new Color(0.18f, 0.15f, 0.12f, 1f), bar.GetComponent<Image>().color);

                // Clicking the bar toggles the bound J6Minimised config value.
                PointerInput.Click(RectTransformUtility.WorldToScreenPoint(null, bar.position));
                Assert.True(min.Value);
                Assert.False(a.activeSelf);
                Assert.True(kept.activeSelf && bar.gameObject.activeSelf);
                // The minimised label prefixes the title with [+].
                Assert.Equal("[+] Stats", bar.GetComponentInChildren<TMP_Text>().text);
                PointerInput.Click(RectTransformUtility.WorldToScreenPoint(null, bar.position));
                Assert.False(min.Value);
                Assert.True(a.activeSelf);

                var moved = Vector2.zero;
                panel.gameObject.AddComponent<PanelDragger>().OnMoved = p => moved = p;
                // At scale factor 1, a screen drag of 50 right and 20 down moves the panel by (50,
                // -20).
                PointerInput.Drag(new Vector2(1000f, 500f), new Vector2(1050f, 480f));
                Assert.Equal(new Vector2(50f, -20f), panel.anchoredPosition);
                Assert.Equal(panel.anchoredPosition, moved);
                PointerInput.Drag(new Vector2(1050f, 480f), new Vector2(1050f, -2000f));
                // Clamped at the bottom: the expected y of -436 puts the panel's centre half its
                // 200 height plus 4 above -540.
                Assert.Equal(4f + 100f - 540f, panel.anchoredPosition.y);
            }
        }
    }
}
