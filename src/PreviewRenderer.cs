/*
 * Renders a player into an offscreen texture through a disabled camera and two directional lights
 * that see one layer picked at setup. Show records the player. Rotate, Zoom, Pan, CenterOn,
 * RecenterModel and SetView only change shared static orbit state. Render reads that state on each
 * repaint to place the camera around the model's current bounds, temporarily moving the model onto
 * the preview layer and swapping world lighting. EnsureSetup builds the rig lazily on the first
 * SetAspect or Show. WorldToPanel and PanelRay convert between the preview camera's viewport and
 * the pixel rect the popup draws the texture into.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimArmory
{
    /// <summary>
    /// Renders a Player into its own RenderTexture using a dedicated
    /// camera plus key/fill light rig on an unused layer. The caller then
    /// draws <see cref="Texture"/> into the GUI via GUI.DrawTexture.
    ///
    /// Pipeline per frame:
    ///   1. Configure the studio camera (pan/zoom/pitch/yaw state).
    ///   2. Camera.Render() draws ONLY the preview layer — we flip the
    ///      preview model's layers and turn on the studio lights, then
    ///      restore immediately.
    ///   3. The caller draws the RT into the destination Rect.
    /// </summary>
    internal static class PreviewRenderer
    {
        /// <summary>
        /// Created once by EnsureSetup; a non-null value doubles as the flag that the whole rig
        /// exists.
        /// </summary>
        private static Camera _cam;
        /// <summary>
        /// Shared with the camera as its target; SetAspect swaps it out when the panel size
        /// changes.
        /// </summary>
        private static RenderTexture _rt;
        private static GameObject _root;
        private static GameObject _camGo;
        private static Light _key;
        private static Light _fill;
        private static Player _player;
        /// <summary>
        /// Stays -1 until EnsureSetup picks a layer; the camera and both lights cull against it.
        /// </summary>
        private static int _layer = -1;
        /// <summary>
        /// Bounding-box extent from ComputeBounds, never below 0.25; times _distMul it gives the
        /// camera distance, e.g. 1 × 2.4 = 2.4 units.
        /// </summary>
        private static float _radius = 1f;
        /// <summary>
        /// Orbit angles in degrees, fed to Quaternion.Euler(pitch, yaw, 0) in Render.
        /// </summary>
        private static float _yaw = 150f;
        private static float _pitch = 8f;
        /// <summary>
        /// Zoom multiplier, kept in 0.6..8 by Zoom and reset to 2.4 by RecenterModel.
        /// </summary>
        private static float _distMul = 2.4f;
        // true = vertical drag direction is inverted; the popup can toggle it.
        public static bool InvertPitch = true;
        /// <summary>
        /// Flat ambient colour swapped in during the preview render in place of the world's
        /// ambient.
        /// </summary>
        private static readonly Color StudioAmbient = new Color(0.50f, 0.50f, 0.53f);
        public static RenderTexture Texture { get { return _rt; } }
        public static Camera Cam { get { return _cam; } }

        /// <summary>Rebuild the RT at the popup's live panel size. Cheap
        /// enough to call per-OnGUI (only reallocates when the target
        /// changes).</summary>
        public static void SetAspect(int w, int h)
        {
            try
            {
                // The first call builds a 600x600 texture, which the size check below then
                // replaces unless w and h are both 600.
                EnsureSetup();
                if (_rt != null && _rt.width == w && _rt.height == h) return;
                if (_rt != null)
                {
                    // The camera is detached before the old texture is released, so it never
                    // targets a destroyed texture.
                    if (_cam != null) _cam.targetTexture = null;
                    _rt.Release();
                    Object.Destroy(_rt);
                }
                // Same format as the initial texture: 16-bit depth with 2x MSAA.
                _rt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
                _rt.Create();
                if (_cam != null)
                {
                    _cam.targetTexture = _rt;
                    // Keeps the model unstretched, e.g. an 800x400 panel gives aspect 2.
                    _cam.aspect = (float)w / h;
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged and swallowed, so the caller's OnGUI keeps running.
                CorePlugin.Log?.LogWarning("[Preview] set-aspect failed: " + ex.Message);
            }
        }

        /// <summary>Camera forward direction in world space. For raycast-pick
        /// callers that only care about the rough view axis rather than a
        /// viewport-specific point.</summary>
        public static Vector3 CamForward { get { return _cam != null ? _cam.transform.forward : Vector3.forward; } }

        public static void Show(Player p)
        {
            // Nothing is drawn here; the player is only picked up by the next Render.
            try { EnsureSetup(); _player = p; }
            catch (System.Exception ex) { CorePlugin.Log?.LogWarning("[Preview] show failed: " + ex.Message); }
        }

        public static void Hide()
        {
            // Render returns early with no player; the rig and texture are kept for the next Show.
            _player = null;
        }

        // ---------------- camera controls (driven by popup input) ----------------

        public static void Rotate(float dx, float dy)
        {
            // C# % keeps the sign, so leftward drags can give values down to just above -360,
            // which Euler treats the same. Example: 350 + 20 gives 10.
            _yaw = (_yaw + dx) % 360f;
            // With InvertPitch true, dy is added, e.g. pitch 8 and dy 5 give 13. The ±89 clamp
            // stops the camera going straight over or under the model.
            _pitch = Mathf.Clamp(_pitch - (InvertPitch ? -dy : dy), -89f, 89f);
        }

        public static void Zoom(float delta)
        {
            // Positive delta moves closer: 2.4 with delta 1 becomes 2.1.
            _distMul = Mathf.Clamp(_distMul - delta * 0.3f, 0.6f, 8f);
        }

        /// <summary>Mouse dx/dy → pan in screen plane (screen-space drag).
        /// _radius * distMul feeds the per-drag scale so close-up zoom gives
        /// finer control and pulled-back views cover more ground.</summary>
        public static void Pan(float dx, float dy)
        {
            // The camera's axes are needed below, so panning before setup is ignored.
            if (_camGo == null) return;
            // With radius 1 and multiplier 2.4, each pixel moves the target about 0.0038 units.
            float scale = _radius * _distMul * 0.0016f;
            // The offset builds up in the camera's current right/up plane against the drag and is
            // added to the look target in Render.
            _panOffset += (-_camGo.transform.right * dx + -_camGo.transform.up * dy) * scale;
        }

        /// <summary>Point the camera at a specific world-space location,
        /// drop the pan offset and cap the zoom distance so the point
        /// stays close in view.</summary>
        public static void CenterOn(Vector3 world)
        {
            // The focus replaces the bounds centre in Render until RecenterModel clears it.
            _focus = world;
            _panOffset = Vector3.zero;
            // Caps zoom-out at 2 but keeps a closer zoom the user already has.
            _distMul = Mathf.Min(_distMul, 2f);
        }

        /// <summary>Refit to the player's renderer bounds. Clears focus, pan
        /// offset and zoom multiplier.</summary>
        public static void RecenterModel()
        {
            // With no focus, Render aims at the centre it recomputes from the renderer bounds each
            // frame; yaw and pitch are kept.
            _focus = null;
            _panOffset = Vector3.zero;
            _distMul = 2.4f;
        }

        /// <summary>Snap camera to named view: 0=front 1=back 2=left 3=right 4=top.</summary>
        public static void SetView(int view)
        {
            // Unknown view numbers leave the orientation unchanged; the top view's 88 stays inside
            // Rotate's ±89 clamp.
            switch (view)
            {
                case 0: _yaw = 0f; _pitch = 8f; break;
                case 1: _yaw = 180f; _pitch = 8f; break;
                case 2: _yaw = 90f; _pitch = 8f; break;
                case 3: _yaw = 270f; _pitch = 8f; break;
                case 4: _yaw = 0f; _pitch = 88f; break;
            }
        }

        // ---------------- per-frame render + draw ----------------

        /// <summary>Render the preview into the RenderTexture. Call once per
        /// OnGUI repaint — not per event — so it stays cheap under idle bursts.
        /// After this, the caller uses <see cref="Texture"/> with GUI.DrawTexture.</summary>
        public static void Render()
        {
            // Does nothing before setup, before Show or after Hide.
            if (_cam == null || _player == null) return;
            // Renderers are gathered again each frame, so equipment changes show up at once.
            CollectRenderers();
            // With no visible renderers the texture keeps its previous frame.
            if (_rends.Count == 0) return;
            ComputeBounds();

            // Aim the camera at the focus point if one is active,
            // otherwise the model centre.
            Vector3 targetPt = (_focus ?? _center) + _panOffset;
            Quaternion rot = Quaternion.Euler(_pitch, _yaw, 0f);
            // The camera sits behind the target along the rotated axis: yaw 0 and pitch 0 put it
            // at target + (0, 0, -radius × multiplier) looking along +Z, and positive pitch raises
            // it to look down.
            _camGo.transform.position = targetPt + rot * Vector3.back * (_radius * _distMul);
            _camGo.transform.LookAt(targetPt);

            // Flip rig — snapshot+restore world fog/ambient/sun so the game
            // area outside the popup isn't affected. Layers are also restored
            // so the player doesn't stay on the preview layer in-game.
            bool wasFog = RenderSettings.fog;
            AmbientMode wasAmbientMode = RenderSettings.ambientMode;
            Color wasAmbient = RenderSettings.ambientLight;
            Light wasSun = RenderSettings.sun;
            // The sun's enabled state is captured before it is switched off, so the finally block
            // can put it back.
            bool wasSunOn = wasSun != null && wasSun.enabled;

            // Saved by index so each entry lines up with the same renderer in _rends during the
            // restore.
            _savedLayers.Clear();
            for (int i = 0; i < _rends.Count; i++) _savedLayers.Add(_rends[i].gameObject.layer);

            try
            {
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = StudioAmbient;
                if (wasSun != null) wasSun.enabled = false;
                // Only renderers on _layer pass the camera's culling mask, so the rest of the
                // scene stays out of the preview.
                for (int i = 0; i < _rends.Count; i++) _rends[i].gameObject.layer = _layer;
                _key.enabled = true;
                _fill.enabled = true;

                // The render is synchronous; the finally block restores lights, layers, sun and
                // RenderSettings even if it throws.
                _cam.Render();
            }
            finally
            {
                _key.enabled = false;
                _fill.enabled = false;
                for (int i = 0; i < _rends.Count; i++) _rends[i].gameObject.layer = _savedLayers[i];
                if (wasSun != null) wasSun.enabled = wasSunOn;
                RenderSettings.ambientMode = wasAmbientMode;
                RenderSettings.ambientLight = wasAmbient;
                RenderSettings.fog = wasFog;
            }

            // Caller draws _rt via GUI.DrawTexture every OnGUI event — no
            // need to do it here (would double-draw).
        }

        // ---------------- internals ----------------

        /// <summary>Pick a layer for the dedicated preview rig.
        ///
        /// We look for an *empty* (unnamed) layer rather than a named one,
        /// so the rig never shares a layer the game or other plugins use.
        /// Falls back to 31 if no unnamed layer is found.</summary>
        private static int FindFreeLayer()
        {
            // Scan 31 down to 8, skip 0..7 which are Unity's built-in layers.
            for (int i = 31; i >= 8; i--)
            {
                // Unnamed layers return an empty name from LayerToName.
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            }
            // Used even if layer 31 is named, in which case the camera also sees whatever is on
            // that layer.
            return 31;
        }

        private static void EnsureSetup()
        {
            // Runs once; later calls return because the camera already exists.
            if (_cam != null) return;
            _layer = FindFreeLayer();
            _rt = new RenderTexture(600, 600, 16, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 2
            };
            _rt.Create();

            _root = new GameObject("RPG_PreviewRoot");
            // The root and its child camera and lights survive scene loads.
            Object.DontDestroyOnLoad(_root);

            _camGo = new GameObject("RPG_PreviewCam");
            _camGo.transform.SetParent(_root.transform, false);
            _cam = _camGo.AddComponent<Camera>();
            // Kept disabled so Unity never draws it on its own; Render calls Camera.Render by
            // hand.
            _cam.enabled = false;                   // only Render()
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.10f, 0.10f, 0.13f, 1f);
            _cam.cullingMask = 1 << _layer;
            _cam.fieldOfView = 35f;                 // tight — reads as "studio close-up", not ortho
            _cam.nearClipPlane = 0.01f;
            _cam.farClipPlane = 200f;
            _cam.targetTexture = _rt;

            // Both lights are parented to the camera, so the lighting orbits with the view: a
            // brighter key and a weaker cool fill from behind.
            _key = MakeDir("RPG_PreviewKey", _camGo.transform, Quaternion.Euler(35f, -25f, 0f), 1.25f, new Color(1f, 0.98f, 0.95f));
            _fill = MakeDir("RPG_PreviewFill", _camGo.transform, Quaternion.Euler(-10f, 160f, 0f), 0.55f, new Color(0.85f, 0.90f, 1f));
        }

        private static Light MakeDir(string name, Transform parent, Quaternion localRot, float intensity, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = localRot;
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            l.color = color;
            // Reads _layer, so EnsureSetup must pick the layer before creating lights.
            l.cullingMask = 1 << _layer;
            l.shadows = LightShadows.None;
            // Lights stay off except inside Render's try block.
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// These lists are reused each frame so no new lists are allocated per render.
        /// </summary>
        private static readonly List<Renderer> _rends = new List<Renderer>(256);
        private static readonly List<int> _savedLayers = new List<int>(256);

        // Scans the player for ALL enabled renderers (including attached
        // equipment). Filters ParticleSystem renderers out.
        private static void CollectRenderers()
        {
            _rends.Clear();
            if (_player == null) return;
            Renderer[] all = _player.GetComponentsInChildren<Renderer>(includeInactive: false);
            for (int i = 0; i < all.Length; i++)
            {
                var r = all[i];
                // Skips destroyed, disabled and inactive renderers.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Particle renderers are matched by type name, not by type.
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                _rends.Add(r);
            }
        }

        private static void ComputeBounds()
        {
            // Tracks whether any bounds have been taken; the first renderer's bounds seed the
            // union so a default Bounds at the origin is never included.
            bool any = false;
            Bounds whole = default(Bounds);
            for (int i = 0; i < _rends.Count; i++)
            {
                Bounds b = _rends[i].bounds;
                if (!any) { whole = b; any = true; }
                else whole.Encapsulate(b);
            }
            // With no renderers, the previous centre and radius are kept.
            if (any)
            {
                _center = whole.center;
                // Radius for zoom uses the bounding-box extent so big armour +
                // weapon mounts don't clip at the default zoom.
                _radius = Mathf.Max(0.25f, whole.extents.magnitude);
            }
        }

        /// <summary>
        /// World centre of the combined renderer bounds, refreshed by ComputeBounds.
        /// </summary>
        private static Vector3 _center;
        /// <summary>
        /// World-space shift added to the look target, built up by Pan and cleared by CenterOn and
        /// RecenterModel.
        /// </summary>
        private static Vector3 _panOffset;
        private static Vector3? _focus;    // world-space look-target; null = model centre

        // ---------------- world <-> screen for hover hit-testing ----------------

        /// <summary>Project a world point into the preview panel's screen
        /// rect using the preview camera.
        /// Returns true if the point is in front of the camera; false
        /// if it'd be behind the camera.</summary>
        public static bool WorldToPanel(Vector3 world, Rect panel, out Vector2 px)
        {
            px = default(Vector2);
            if (_cam == null) return false;
            // Viewport x and y run 0..1 across the camera; z is the distance in front of it.
            Vector3 ndc = _cam.WorldToViewportPoint(world);
            // Points at or behind the camera plane have no valid panel position.
            if (ndc.z <= 0f) return false;
            // ndc.y is 0 at bottom, 1 at top in Unity; the GUI panel grows
            // downward, so y is flipped while translating into the panel rect.
            px = new Vector2(panel.x + ndc.x * panel.width,
                panel.y + (1f - ndc.y) * panel.height);
            return true;
        }

        /// <summary>Inverse: panel point → world ray through the preview
        /// camera.</summary>
        public static Ray PanelRay(Vector2 panelPx, Rect panel)
        {
            // Inverse of WorldToPanel: pixel to 0..1, with v flipped back so 0 is the panel
            // bottom.
            float u = (panelPx.x - panel.x) / panel.width;
            float v = 1f - (panelPx.y - panel.y) / panel.height;
            return _cam.ViewportPointToRay(new Vector3(u, v, 0f));
        }
    }
}
