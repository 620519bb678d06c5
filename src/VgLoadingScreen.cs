/*
 * Puts artwork over three loading screens: the startup splash (through a VgSplashWatch added to
 * the SceneLoader), the menu's loading object when the main scene starts loading, and the in-game
 * black loading cover, which HudBlack checks every frame. All three build their overlay through
 * Attach, which loads the textures once through Textures and hands two stacked RawImages to
 * VgLoadingArt for cropping and crossfading. The textures stay in one shared static list until
 * Release destroys them, which happens when the menu starts and when the world-load overlay
 * finishes. A throttled name lookup for the worldgen progress canvas keeps the art hidden while
 * that canvas exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

// ----- THE RENVITRO LOADING SCREEN -----
// The pictures sit in a "loading" folder next to the plugin, called
// renvitro_loading_01.jpg/png and renvitro_loading_02.jpg/png.
//
// THREE places:
//  1) STARTUP SPLASH, while the intro logo is showing.
//  2) THE MENU, on the loading screen while the main scene loads (FejdStartup.LoadMainScene).
//  3) YOUR GAME, on the black loading cover (m_loadingScreen) until the player is in and it fades.
//
// While the worldgen mod's progress canvas (VGW_ProgressCanvas) is up, the picture steps aside,
// and the worldgen mod's own world-load slides are switched off while ours is shown.
namespace ValheimArmory
{
    [HarmonyPatch]
    internal static class VgLoadingScreen
    {
        /// <summary>
        /// Stays null until Bind runs, and On treats null as off, so no hook does anything before
        /// binding.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Images; // auto = both, 1 = picture 1 first, 2 = picture 2 first
        internal static int Shown;        // pictures attached
        internal static int HudCount;     // ones put on the world load screen
        internal static int SplashCount;  // ones put on the startup splash
        internal static int MenuCount;    // ones put on the menu's loading screen
        internal static int StepAsides;   // times it hid for the worldgen progress screen

        /// <summary>
        /// Has to run before any hook fires; until then On is false and the patches return early.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("LoadingScreen", "Enabled", true,
                "Show the Renvitro Mods picture on the startup splash and on the " +
                "screen while you load into a world (once per world load; " +
                "portals, sleep and respawn stay vanilla). Off = vanilla screens.");
            Images = cfg.Bind("LoadingScreen", "Images", "auto",
                new ConfigDescription("auto = both pictures (crossfading), 1 = fjord + runestone only, 2 = longhall plaque only.",
                    new AcceptableValueList<string>("auto", "1", "2")));
        }

        /// <summary>
        /// Every hook checks this first; it is false when headless, when unbound, or when the user
        /// turned it off.
        /// </summary>
        internal static bool On { get { return !CorePlugin.Headless && Enabled != null && Enabled.Value; } }

        // ----- the pictures -----
        private static readonly List<Texture2D> _tex = new List<Texture2D>();
        /// <summary>
        /// Set before the load is tried, so a failed or empty load is not retried on each call;
        /// only Release clears it.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Returns the cached list. With Images = "2" and only picture 01 on disk, the order is 2
        /// then 1: number 2 is skipped, 01 loads and the loop breaks, so one texture is returned.
        /// In "auto" with both files present, both load in the order 1, 2.
        /// </summary>
        internal static List<Texture2D> Textures()
        {
            if (_loaded) return _tex;
            _loaded = true;
            try
            {
                // Falls back to "." when the assembly location has no directory part.
                string dir = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location) ?? ".",
                    "loading");
                string mode = Images?.Value ?? "auto";
                // "auto" and "1" use the same order; they differ only in the break after the first
                // loaded picture.
                foreach (int n in mode == "1" ? new[] { 1, 2 } : mode == "2" ? new[] { 2, 1 } : new[] { 1, 2 })
                {
                    string path = null;

                    // For each number, .jpg is checked before .png, and the first file that exists
                    // wins.
                    foreach (string ext in new[] { ".jpg", ".png" })
                    {
                        string p = Path.Combine(dir, "renvitro_loading_" + n.ToString("00") + ext);
                        if (File.Exists(p)) { path = p; break; }
                    }

                    if (path == null)
                        continue;

                    // The file is read before the texture exists, so a read that throws leaves
                    // nothing behind.
                    byte[] data = File.ReadAllBytes(path);
                    // DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from freeing the
                    // texture between scenes, so only Release destroys it.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    t.name = "VGC_Loading_" + n; t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Point; t.hideFlags = HideFlags.DontUnloadUnusedAsset;

                    // A file that fails to load is destroyed and skipped, and the loop moves to
                    // the next number. In single mode this is how the other picture becomes the
                    // fallback.
                    if (!VgUtil.LoadPng(t, data)) { UnityEngine.Object.Destroy(t); continue; }
                    _tex.Add(t);

                    // single mode only wants one, but falls back to the other file if the one named is missing
                    if (mode != "auto") break;
                }
                // The count can be zero, in which case Attach returns null on every screen until
                // Release resets the cache.
                CorePlugin.Log?.LogInfo(string.Format("[loading] {0} loading picture(s) from {1} (Images = {2}).",
                    _tex.Count, dir, mode));
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[loading] pictures: " + e.Message); }
            return _tex;
        }

        /// <summary>
        /// Destroys every loaded texture and resets the cache, so the next Textures call reads the
        /// disk again. An overlay still alive sees its destroyed texture compare as null and
        /// disables itself in Update.
        /// </summary>
        internal static void Release()
        {
            foreach (Texture2D t in _tex) if (t != null) UnityEngine.Object.Destroy(t);
            _tex.Clear(); _loaded = false;
        }

        /// <summary>
        /// Starts at -1, so the first call always does the search.
        /// </summary>
        private static float _nextWg = -1f;
        internal static bool WorldgenBuildUp()
        {
            // GameObject.Find is a name search, so it is only done once every 0.25 secs
            float now = Time.unscaledTime;
            // With _nextWg at 10.25, a call at 10.1 uses the cached answer. A call at 9.0 is more
            // than a second before the due time, so it searches again rather than waiting.
            if (now >= _nextWg || now < _nextWg - 1f) /* over a second before the next one means the clock was set back */
            {
                _nextWg = now + 0.25f;
                _wgUp = GameObject.Find("VGW_ProgressCanvas") != null; /* looked for by name, no reference to the worldgen mod */
            }
            return _wgUp;
        }

        /// <summary>
        /// The last search result, returned between searches.
        /// </summary>
        private static bool _wgUp;
        private static FieldInfo _wgHook;
        /// <summary>
        /// _wgResolved makes the type lookup happen once, even if nothing is found. _wgSetByUs
        /// records whether this code is the one that cleared the flag.
        /// </summary>
        private static bool _wgResolved, _wgSetByUs;
        private static AccessTools.FieldRef<SceneLoader, GameObject> _gameLogo;

        // Turns the worldgen mod's own world-load slides off while ours is up, and back on only if we turned them off.
        internal static void WorldgenWorldLoadSlides(bool on)
        {
            try
            {
                // The field is found by type and field name through reflection, so nothing breaks
                // when the worldgen mod is absent; _wgHook just stays null.
                if (!_wgResolved) { _wgResolved = true; _wgHook = AccessTools.TypeByName("RenvitroWorldgen.LoadingHooks")?.GetField("WorldLoadSlides", BindingFlags.Public | BindingFlags.Static); }
                // If the mod is missing or the field is not a bool, the method does nothing in
                // either direction.
                if (_wgHook == null || _wgHook.FieldType != typeof(bool)) return;
                if (!on)
                {
                    // Clears the flag only when it is currently true. A flag the user left off is
                    // never marked, so it is never turned on later.
                    if ((bool)_wgHook.GetValue(null)) { _wgHook.SetValue(null, false); _wgSetByUs = true; }
                }
                else if (_wgSetByUs)
                {
                    _wgHook.SetValue(null, true); _wgSetByUs = false;
                }
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[loading] Worldgen hook: " + e.Message); }
        }

        // Puts the overlay on a Canvas: the black backdrop, then the two pictures.
        internal static VgLoadingArt Attach(Transform parent, int sibling, string tag)
        {
            // An empty list means no overlay. Every caller treats null as "nothing to show" and
            // stops.
            List<Texture2D> tex = Textures();
            if (tex.Count == 0)
                return null;

            GameObject go = new GameObject("VGC_LoadingArt",
                typeof(RectTransform)); go.transform.SetParent(parent, false);
            // A negative sibling index puts the overlay first, behind the parent's other children.
            // The world-load hook passes an index just above the game's loading image instead.
            if (sibling >= 0) go.transform.SetSiblingIndex(sibling); else go.transform.SetAsFirstSibling();
            RectTransform rt = (RectTransform)go.transform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;     // fills the parent
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            // An Image with no sprite draws a solid rectangle that fills the parent.
            Image dim = go.AddComponent<Image>();   // black backdrop
            dim.color = Color.black;
            dim.raycastTarget = false;

            RawImage Img(string n)                  // RawImage takes the texture directly, no sprite needed
            {
                GameObject g = new GameObject(n,
                    typeof(RectTransform)); g.transform.SetParent(go.transform, false);
                RectTransform r = (RectTransform)g.transform; r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
                RawImage img = g.AddComponent<RawImage>();
                // Both pictures start fully transparent; Init then makes the front one opaque.
                img.raycastTarget = false; img.color = new Color(1, 1, 1, 0);   // hidden, for the crossfade
                return img;
            }
            RawImage picA = Img("PicA");
            RawImage picB = Img("PicB");
            VgLoadingArt art = go.AddComponent<VgLoadingArt>();
            // VgLoadingArt.Update returns at once until Init has filled in its fields, so the
            // component can be added first and set up right after.
            art.Init(picA, picB, tex, tag);
            Shown++;
            CorePlugin.Log?.LogInfo(string.Format("[loading] Renvitro loading picture on the {0} screen ({1} picture(s)).",
                tag, tex.Count));
            return art;
        }

        // The startup splash, on the way into the menu.
        internal static void HookSplash(SceneLoader sl)
        {
            // The VgSplashWatch check stops a second watcher from being added if Start runs again
            // on the same SceneLoader.
            if (!On || sl == null || sl.GetComponent<VgSplashWatch>() != null) return;
            try
            {
                // Reads SceneLoader's non-public gameLogo field; the accessor is built once and
                // reused.
                if (_gameLogo == null) _gameLogo = AccessTools.FieldRefAccess<SceneLoader, GameObject>("gameLogo");
                sl.gameObject.AddComponent<VgSplashWatch>().Logo = _gameLogo(sl);
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[loading] splash: " + e.Message); }
        }

        [HarmonyPatch(typeof(SceneLoader), "Start"), HarmonyPrefix]
        static void SplashStart(SceneLoader __instance) { HookSplash(__instance); }

        // The menu's loading screen: pictures are freed when the menu comes up,
        // and put on when the main scene starts loading.
        [HarmonyPatch(typeof(FejdStartup), "Start"), HarmonyPostfix]
        static void MenuUp() { try { Release(); } catch { } }

        /// <summary>
        /// Runs after LoadMainScene. If the worldgen canvas is up at that moment, this hook does
        /// not try again later.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "LoadMainScene"), HarmonyPostfix]
        static void MenuLoading(FejdStartup __instance)
        {
            try
            {
                if (!On || __instance.m_loading == null || WorldgenBuildUp()) return;
                // Skips a loading object that already has an overlay, so repeated calls don't
                // stack pictures.
                if (__instance.m_loading.transform.Find("VGC_LoadingArt") != null) return;
                if (Attach(__instance.m_loading.transform, -1, "menu") != null) MenuCount++;
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[loading] menu: " + e.Message); }
        }

        // ----- your game's loading screen -----
        [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix]
        static void HudAwake() { _hud = null; _hudDone = false; _seenPlayer = false; }

        // Runs every frame: the picture goes on the black loading cover once, sits just above the
        // game's loading image, and is removed once the player exists and the cover is gone.
        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen"), HarmonyPostfix]
        static void HudBlack(Hud __instance)
        {
            // Once finished, every later frame returns here until Hud.Awake resets the flags for a
            // new Hud.
            if (_hudDone) return;
            try
            {
                if (!On || __instance.m_loadingScreen == null) { FinishHud(); return; }
                bool black = __instance.m_loadingScreen.gameObject.activeInHierarchy;
                // Latches: once a local player has existed, the flag stays set even if the player
                // goes away.
                if (Player.m_localPlayer != null) _seenPlayer = true;
                if (_seenPlayer && !black) { FinishHud(); return; }   // player is in and the cover is gone
                if (!black) return;
                if (_hud == null)
                {
                    // If the player already exists before the art is attached, this load gets no
                    // art and the textures are freed.
                    if (_seenPlayer) { FinishHud(); return; }
                    Transform canvas = __instance.m_loadingScreen.transform;
                    // Walks up from the loading image to the ancestor that is a direct child of
                    // the cover. If that ancestor sits at index 2, sib becomes 3, just above it.
                    // If no such ancestor is found, sib stays 0 and the art goes behind
                    // everything.
                    int sib = 0;
                    Transform probe = __instance.m_loadingImage != null ? __instance.m_loadingImage.transform : null;
                    while (probe != null) { if (probe.parent == canvas) { sib = probe.GetSiblingIndex() + 1; break; } probe = probe.parent; }
                    _hud = Attach(canvas, sib, "world load");
                    if (_hud == null) { FinishHud(); return; }
                    // The worldgen slides are turned off only after an overlay really exists.
                    // FinishHud turns them back on.
                    WorldgenWorldLoadSlides(false);
                    HudCount++;
                }
                bool wgUp = WorldgenBuildUp();
                // Changes state only when it differs from what is wanted. StepAsides counts each
                // switch to hidden, not each frame spent hidden.
                if (_hud.gameObject.activeSelf == wgUp)
                {
                    _hud.gameObject.SetActive(!wgUp);
                    if (wgUp) StepAsides++;
                }
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[loading] world load: " + e.Message); FinishHud(); }
        }

        private static VgLoadingArt _hud;
        private static bool _hudDone;
        private static bool _seenPlayer;

        // one time: removes the overlay and frees the pictures
        private static void FinishHud()
        {
            // Set first, so HudBlack returns at once on later frames, even when this is reached
            // from the catch block.
            _hudDone = true;
            if (_hud != null) { UnityEngine.Object.Destroy(_hud.gameObject); _hud = null; }
            WorldgenWorldLoadSlides(true);
            // Release frees the shared textures, so any other overlay still showing them disables
            // itself.
            Release();
        }
    }

    // ----- the pictures, two on top of each other, crossfading -----
    internal sealed class VgLoadingArt : MonoBehaviour
    {
        /// <summary>
        /// _front is the picture on show and _back the one fading in over it. The two swap after
        /// each fade.
        /// </summary>
        private RawImage _front, _back;
        private List<Texture2D> _tex;
        private int _idx;
        private float _t;
        private bool _fading;
        internal string Tag;
        /// <summary>
        /// Static, so it counts finished crossfades across every overlay instance.
        /// </summary>
        internal static int Fades;   // number of finished crossfades

        /// <summary>
        /// Each picture holds for 7 seconds, then the next fades in over 1.5 seconds.
        /// </summary>
        private const float Hold = 7f, Fade = 1.5f;

        internal void Init(RawImage a, RawImage b, List<Texture2D> tex, string tag)
        {
            // Copies the list, so Release clearing the shared list does not empty this one. The
            // textures in it are still destroyed, which Update checks for.
            _front = a; _back = b; _tex = new List<Texture2D>(tex); Tag = tag;
            // Random.Range with int arguments excludes the upper bound, so the index is always
            // valid.
            _idx = _tex.Count > 1 ? UnityEngine.Random.Range(0, _tex.Count) : 0;  // the first picture is random
            _front.texture = _tex[_idx]; _front.color = Color.white;
            _back.color = new Color(1, 1, 1, 0);
            Fit(_front);
        }

        // cover crop, point filtering when shown at a whole-number scale
        private static void Fit(RawImage img)
        {
            // Crops the texture to cover the rect. For a 1920x1080 rect and a 1024x1024 picture,
            // ca is 1.778 and ia is 1, so uv height is 0.5625 at y 0.219, trimming top and bottom.
            // Then onScreen is 1920 divided by 1024, which is 1.875, so bilinear filtering is
            // used. A 1920-wide picture shown at 1920 gives 1.0 and point filtering.
            Texture t = img.texture; if (t == null) return;
            Rect r = ((RectTransform)img.transform).rect;
            // Before layout has sized the rect, the full texture is shown uncropped.
            if (r.width < 1f || r.height < 1f) { img.uvRect = new Rect(0, 0, 1, 1); return; }
            float ca = r.width / r.height, ia = (float)t.width / t.height;
            img.uvRect = ca > ia ? new Rect(0, (1 - ia / ca) / 2f, 1, ia / ca) : new Rect((1 - ca / ia) / 2f, 0, ca / ia, 1);
            Canvas cv = img.canvas;
            float onScreen = r.width * (cv != null ? cv.scaleFactor : 1f) / (t.width * img.uvRect.width);
            FilterMode want = Mathf.Abs(onScreen - Mathf.Round(onScreen)) < 0.04f && onScreen >= 0.96f ?
                FilterMode.Point : FilterMode.Bilinear;
            // The filter mode belongs to the texture, so changing it affects every overlay that
            // shows the same texture.
            if (t.filterMode != want) t.filterMode = want;
        }

        private void Update()
        {
            if (_front == null || _back == null || _tex == null || _tex.Count == 0) return;
            // Unity's null check is true for a destroyed texture, so the overlay stops after
            // Release.
            if (_front.texture == null) { enabled = false; return; }   // pictures were freed
            Fit(_front);
            if (_tex.Count < 2) return;  // one picture = just sits there
            // Clamping each step to 0.1 s means a long hitch advances the timer by at most 0.1 s,
            // rather than jumping through the hold or the fade.
            _t += Mathf.Min(Time.unscaledDeltaTime, 0.1f);  // one slow frame doesn't skip the crossfade

            if (!_fading)
            {
                if (_t < Hold) return;
                // Wraps around, so with two pictures the index alternates between 0 and 1.
                _idx = (_idx + 1) % _tex.Count;
                _back.texture = _tex[_idx];
                // Raises the incoming picture above the current one, so it fades in on top.
                _back.transform.SetSiblingIndex(_front.transform.GetSiblingIndex() + 1);
                _fading = true; _t = 0;
            }
            Fit(_back);
            float a = Mathf.Clamp01(_t / Fade);
            // SmoothStep eases the fade in and out instead of changing alpha at a constant rate.
            _back.color = new Color(1, 1, 1, Mathf.SmoothStep(0, 1, a));
            // When the fade is done the roles swap. The old front becomes the hidden back, so the
            // cycle repeats with the hold timer reset.
            if (a >= 1f) { RawImage r = _front; _front = _back; _back = r;
                _back.color = new Color(1, 1, 1, 0); _fading = false; _t = 0; Fades++; }
        }
    }

    // puts the picture over the startup splash while the logo is showing, fading it in
    internal sealed class VgSplashWatch : MonoBehaviour
    {
        /// <summary>
        /// Set by HookSplash. A null logo disables the watcher on its next Update.
        /// </summary>
        internal GameObject Logo;
        private VgLoadingArt _art;
        private CanvasGroup _cg;
        private float _a;

        private void Update()
        {
            try
            {
                if (Logo == null) { enabled = false; return; }
                if (_art == null)
                {
                    // Waits frame by frame until the logo is active and the worldgen canvas is
                    // absent. Until then no textures are loaded.
                    if (!Logo.activeInHierarchy || VgLoadingScreen.WorldgenBuildUp()) return;
                    // Attached to the logo's parent with index -1, so it sits behind the logo and
                    // its other siblings.
                    _art = VgLoadingScreen.Attach(Logo.transform.parent, -1, "startup");
                    if (_art == null) { enabled = false; return; }
                    // The CanvasGroup fades the whole overlay, backdrop included, and stops it
                    // from catching input.
                    _cg = _art.gameObject.AddComponent<CanvasGroup>(); _cg.alpha = 0; _cg.blocksRaycasts = false; _cg.interactable = false;
                    VgLoadingScreen.SplashCount++;
                }
                if (_a < 1f)
                {   _a = Mathf.Min(1f, _a + Time.unscaledDeltaTime / 0.5f);
                    _cg.alpha = _a;
                }
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[loading] splash: " + e.Message); enabled = false; }
        }
    }
}
