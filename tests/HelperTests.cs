/*
 * Checks two groups of plug-in helpers, each against a fresh Host. The first is the settings
 * migration: an older settings file fills only the keys the current file lacks, and it is read
 * just once. The second covers small helpers: hook fallbacks, the level floor, the gear-window
 * context, ending a drag, localisation, the tooltip, PNG loading, stable hashing and the plug-in
 * folder lookup.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace ValheimArmory.Tests
{
    public class HelperTests
    {
        [Fact]
        public void J2_OlderSettingsFillOnlyTheKeysTheCurrentFileLacks()
        {
            string old = null;
            using (var h = new Host(dir =>
            {
                old = Path.Combine(dir, VgConfig.ArmoryCfg);
                // The old file holds PanelBorderPx 24, ButtonBorderPx 5 and SyncFullDistance 30,
                // while the current file sets only ButtonBorderPx 20, so just the other two keys
                // are missing from it and get migrated.
                File.WriteAllText(old, "[HUD]\nPanelBorderPx = 24\nButtonBorderPx = 5\n\n[Loadout]\nSyncFullDistance = 30\n");
                File.WriteAllText(Path.Combine(dir, CorePlugin.GUID + ".cfg"), "[HUD]\nButtonBorderPx = 20\n");
            }))
            {
                Assert.Equal(24, VgUi.PanelBorderPx.Value);
                Assert.Equal(20, VgUi.ButtonBorderPx.Value);
                Assert.Equal(30f, LoadoutSync.FullDist.Value);
                Assert.Equal(new[] { "HUD.PanelBorderPx", "Loadout.SyncFullDistance" }, VgConfig.MigratedKeys);
                // The migrated value is written into the current settings file, not only held in
                // memory.
                Assert.Contains("SyncFullDistance = 30", h.CfgText);
                // the older file is read once
                File.WriteAllText(old, "[HUD]\nPanelBorderPx = 99\n");
                Assert.Equal("24", VgConfig.Read(VgConfig.ArmoryCfg)["HUD\u0001PanelBorderPx"]);
            }
        }

        [Fact]
        public void J17_HooksFallBackDragEndsTextIsLocalisedAndHelpersWork()
        {
            using (var h = new Host())
            {
                ObjectDB odb = Session.World();
                Player p = Session.SpawnPlayer(odb, Vector3.zero, true);
                ItemDrop.ItemData axe = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == "AxeIron");
                p.EquipItem(axe);
                Assert.Same(axe, VgHooks.HitWeapon(p));
                // Hooks that throw must not break the calls: HitWeapon still returns the equipped
                // axe and SlamNow gives true.
                VgHooks.HitWeaponHook = _ => throw new InvalidOperationException();
                VgHooks.SlamNowHook = _ => throw new InvalidOperationException();
                try
                {
                    Assert.Same(axe, VgHooks.HitWeapon(p));
                    Assert.True(VgHooks.SlamNow(p));
                }
                finally { VgHooks.HitWeaponHook = null; VgHooks.SlamNowHook = null; }
                p.m_customData["rpg_level"] = "0";
                // A stored level of 0 still reports level 1.
                Assert.Equal(1, VgHooks.PlayerLevel(p));

                var gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
                EngineHost.RunFrame();
                gui.Show(null);
                Assert.True(VgHooks.GearWindowContext());
                gui.BeginDrag(axe, p.GetInventory(), 1);
                Assert.Same(axe, VgDrag.DragItem(gui));
                VgDrag.EndDrag(gui);
                Assert.Null(VgDrag.DragItem(gui));

                Assert.Equal("Repaired Axe", Loc.T("$msg_repaired Axe"));
                Assert.Equal("$no_such_word", Loc.T("$no_such_word"));
                // The tooltip builder is called by reflection with the item, quality 2 and three
                // further arguments, and its text must show that quality.
                Assert.Contains("Quality: 2", (string)GameSigs.StaticTooltip.Invoke(null, new object[] { axe, 2, false, 0f, -1 }));

                var tex = new Texture2D(2, 2);
                using (var s = typeof(CorePlugin).Assembly.GetManifestResourceStream("ValheimArmory.BugArmor.insect-wing.png"))
                {
                    var png = new MemoryStream();
                    s.CopyTo(png);
                    Assert.True(VgUtil.LoadPng(tex, png.ToArray()));
                }
                Assert.Equal(64, tex.width);
                // StableHash must match the game's GetStableHashCode, the empty string included.
                foreach (string s in new[] { "", "a", "AxeIron", "KnifeSkollAndHati" })
                    Assert.Equal(s.GetStableHashCode(), VgUtil.StableHash(s));
                Assert.Equal(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), VgUtil.ArmoryFolder());
                // A plug-in entry registered under this GUID moves the folder to the directory of
                // its Location; it is removed afterwards so later tests see the default again.
                Chainloader.PluginInfos["com.melsatix.valheimarmory"] = new PluginInfo { Location = Path.Combine(h.Folder, "a", "x.dll") };
                try { Assert.Equal(Path.Combine(h.Folder, "a"), VgUtil.ArmoryFolder()); }
                finally { Chainloader.PluginInfos.Remove("com.melsatix.valheimarmory"); }
            }
        }
    }
}
