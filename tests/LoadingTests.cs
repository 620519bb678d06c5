/*
 * Follows the loading pictures through the splash screen, main menu, world start and in-game
 * loading screen. It checks where they are inserted, that they hide while a progress canvas
 * exists, and that their textures are released once a player is in the world.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimArmory.Tests
{
    public class LoadingTests
    {
        /// <summary>
        /// Runs n engine frames of dt seconds each, so 15 frames at the default 0.1 give 1.5
        /// seconds.
        /// </summary>
        private static void Frames(int n, float dt = 0.1f) { for (int i = 0; i < n; i++) EngineHost.RunFrame(dt); }

        [Fact]
        public void J8_PicturesOnSplashMenuAndWorldLoadStepAsideAndAreReleased()
        {
            using (var h = new Host())
            {
                var splash = new GameObject("Splash", typeof(SceneLoader));
                Frames(2);
                Transform art = splash.transform.Find("SplashCanvas/VGC_LoadingArt");
                Assert.NotNull(art);
                Assert.Equal(0, art.GetSiblingIndex());
                Assert.Equal(2, art.GetComponentsInChildren<RawImage>().Length);

                var menu = new GameObject("Menu", typeof(FejdStartup)).GetComponent<FejdStartup>();
                Frames(1);
                // A destroyed texture compares as false in Unity, so this checks that the splash
                // pictures were freed.
                Assert.False(art.GetComponentInChildren<RawImage>().texture);   // the menu freed the splash pictures
                menu.OnWorldStart();
                RawImage pic = menu.m_loading.transform.Find("VGC_LoadingArt/PicA").GetComponent<RawImage>();
                Assert.Equal(Color.white, pic.color);
                Assert.StartsWith("VGC_Loading_", pic.texture.name);

                var hud = new GameObject("Hud", typeof(Hud)).GetComponent<Hud>();
                Frames(2);
                Transform world = hud.m_loadingScreen.transform.Find("VGC_LoadingArt");
                Assert.Equal(1, world.GetSiblingIndex());   // just above the holder of the loading image
                // While an object with this name exists the world loading art stays hidden, and it
                // returns once the object is destroyed.
                var wg = new GameObject("VGW_ProgressCanvas");
                Frames(4);
                Assert.False(world.gameObject.activeSelf);
                Object.Destroy(wg);
                Frames(4);
                Assert.True(world.gameObject.activeSelf);

                Session.SpawnPlayer(Session.World(), Vector3.zero, true);
                Frames(15);
                Assert.False(world);
                Assert.False(pic.texture);
                Assert.Contains(h.Log, l => l.StartsWith("[loading] 2 loading picture(s)"));
            }
        }
    }
}
