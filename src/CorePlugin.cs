/*
 * Boots the shared core as a plugin for both the game client and the dedicated server. On load it
 * binds each settings group, applies the assembly's Harmony patches, hooks the loading screen and
 * registers the network protocol; every frame it then ticks the UI, tab, sync, network and AI
 * parts. Settings are bound before patching, so patched code can read them from its first call.
 * The patches are removed again when the plugin object is destroyed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimArmory
{
    [BepInPlugin(GUID, Name, Version)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string GUID = "com.melsatix.dalravik";
        public const string Name = "DalraVik";
        public const string Version = "0.1.4";
        public const int NetVersion = 1;

        internal static ManualLogSource Log;
        internal static ConfigFile Cfg;
        internal static Harmony HarmonyInstance;
        internal static CorePlugin Instance;

        internal static bool Headless;

        /// <summary>
        /// True when no companion hook is set, when the hook returns true, or when it throws, since
        /// SafeBool treats a failing hook as active.
        /// </summary>
        internal static bool Active => VgHooks.ArmoryActive == null || SafeBool(VgHooks.ArmoryActive);

        internal static bool ArmoryLoaded => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.melsatix.valheimarmory");

        private static bool SafeBool(Func<bool> f)
        {
            try { return f(); }
            catch { return true; }
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg = Config;
            // A null graphics device means nothing is rendered, as on a dedicated server.
            Headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            VgUi.Bind(Config);
            WinPos.Bind(Config);
            LoadoutSync.Init(Config);
            VgLoadingScreen.Bind(Config);
            VgAiLod.Bind(Config);
            VgCrowd.Bind(Config);
            VgOrphanCleanup.Bind(Config);
            HarmonyInstance = new Harmony(GUID);
            // Each type is patched on its own, so a class whose patch throws is logged and skipped
            // while the rest still apply.
            foreach (var t in typeof(CorePlugin).Assembly.GetTypes())
            {
                try { HarmonyInstance.CreateClassProcessor(t).Patch(); }
                catch (Exception ex) { Log.LogError("Patch " + t.Name + " failed: " + ex.Message); }
            }
            RpgTabs.Init(HarmonyInstance);
            // Runs only when the loading-screen option is on; any failure to find or hook the
            // splash loader is ignored.
            try { if (VgLoadingScreen.On) VgLoadingScreen.HookSplash(UnityEngine.Object.FindAnyObjectByType<SceneLoader>()); } catch { }
            VgNet.Register(GUID, Name, Version, NetVersion, true);
            Log.LogInfo(Name + " v" + Version + " loaded.");
        }

        private void Update()
        {
            TabUi.FlushDeferred();
            RpgTabs.Tick();
            // The loadout sync tick is the only per-frame step gated on Active.
            if (Active) LoadoutSync.Tick();
            VgNet.Tick();
            VgAiLod.Tick();
        }

        private void OnDestroy()
        {
            HarmonyInstance?.UnpatchSelf();
        }
    }

    internal static class VgUi
    {
        internal static ConfigEntry<int> PanelBorderPx, ButtonBorderPx;
        internal static ConfigEntry<Color> PanelTint;

        /// <summary>
        /// Binds through VgConfig.Bind, so a value set in the older settings file carries over when
        /// a key is new to the current file.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            PanelBorderPx = VgConfig.Bind(cfg, "HUD", "PanelBorderPx", 32,
                "9-slice border (pixels) of the custom panel art (plugins/RenvitroArmory/ui/panel.png); the non-stretching frame.");
            ButtonBorderPx = VgConfig.Bind(cfg, "HUD", "ButtonBorderPx", 12,
                "9-slice border (pixels) of the custom button art (plugins/RenvitroArmory/ui/button.png).");
            PanelTint = VgConfig.Bind(cfg, "HUD", "PanelTint", new Color(0.50f, 0.47f, 0.42f, 1f),
                "Colour MULTIPLY on the old wood panel background (lower = darker; white = raw texture). Alpha = opacity.");
        }
    }
}
