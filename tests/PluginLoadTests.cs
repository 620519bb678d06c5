/*
 * Loads the plugin inside a Host and checks that the config file gains every section, the load
 * line is logged and Harmony patches owned by the plugin GUID are applied. It then checks that
 * destroying the plugin removes those patches and that a second load reads back an edited config
 * value.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimArmory.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void J1_LoadWritesEverySectionPatchesLogsAndUnpatchesOnDestroy()
        {
            string cfg;
            using (var h = new Host())
            {
                cfg = h.CfgText;
                foreach (string section in new[] { "HUD", "Windows", "Loadout", "LoadingScreen", "AILod", "Cleanup" })
                    Assert.Contains("[" + section + "]", cfg);
                Assert.Contains("DalraVik v0.1.4 loaded.", h.Log);
                MethodBase start = AccessTools.Method(typeof(SceneLoader), "Start");
                Assert.Contains(CorePlugin.GUID, Harmony.GetPatchInfo(start).Owners);
                Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "Awake")));
                EngineHost.RunFrame();
                Object.Destroy(h.Plugin);
                // Object.Destroy takes effect at the end of a frame, so a frame has to run before
                // patch removal can be checked.
                EngineHost.RunFrame();
                Assert.False(Harmony.HasAnyPatches(CorePlugin.GUID));
                // the next start reads back what the first wrote
                System.IO.File.WriteAllText(System.IO.Path.Combine(h.Folder, "BepInEx", "config", CorePlugin.GUID + ".cfg"),
                    cfg.Replace("PanelBorderPx = 32", "PanelBorderPx = 7"));
                h.Plugin = Loader.Load(h.Folder);
                Assert.Equal(7, VgUi.PanelBorderPx.Value);
            }
        }
    }
}
