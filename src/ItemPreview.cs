/*
 * Renders a single item and its attached decorations off-screen into a texture for a rotatable 3D
 * preview. EnsureSetup lazily builds a disabled camera and a point light on an unused layer at a
 * stage point far above the world. Sync swaps the item model when the prefab name changes and
 * reconciles decorations slot by slot. Render places the camera on an orbit from the stored yaw,
 * pitch and zoom and draws one frame. All state is static and shared, so Render draws nothing
 * until Sync has built a model.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ValheimArmory
{
    internal static class ItemPreview
    {
        private static Camera _cam;
        private static RenderTexture _rt;
        private static GameObject _root, _camGo, _lightGo, _itemModel;
        private static int _layer = -1;
        private static string _curItem;
        /// <summary>
        /// Per decoration slot, these hold the built object and the prefab#variant key it was built
        /// from, which tells when a slot must be rebuilt.
        /// </summary>
        private static readonly Dictionary<int, GameObject> _decor = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, string> _decorKey = new Dictionary<int, string>();
        private static Vector3 _center;
        private static float _radius = 0.4f;
        private static float _yaw = 150f, _pitch = 10f, _distMul = 2.2f;
        /// <summary>
        /// The stage sits far above the world, and the camera and light cull to the preview layer
        /// only, so nothing else shows in the frame.
        /// </summary>
        private static readonly Vector3 Stage = new Vector3(0f, 21000f, 0f);

        public static RenderTexture Texture { get { return _rt; } }
        public static Camera Cam { get { return _cam; } }
        public static Vector3 CamForward { get { return _cam != null ? _cam.transform.forward : Vector3.forward; } }

        public static Vector3? DecorWorld(int slot)
        {
            GameObject go;
            return _decor.TryGetValue(slot, out go) && go != null ? (Vector3?)go.transform.position : null;
        }

        public static Vector3 ItemLocal(Vector3 world)
        {
            return _itemModel != null ? _itemModel.transform.InverseTransformPoint(world) : world;
        }

        public static void Rotate(float dx, float dy)
        {
            _yaw = (_yaw + dx) % 360f;
            // Pitch stops short of straight up or down, where LookAt with a world up vector has no
            // stable orientation.
            _pitch = Mathf.Clamp(_pitch - dy, -89f, 89f);
        }
        /// <summary>
        /// Each unit of d moves the distance factor by 0.3, kept within 0.6 to 6: from 2.2, Zoom(1)
        /// gives 1.9.
        /// </summary>
        public static void Zoom(float d) { _distMul = Mathf.Clamp(_distMul - d * 0.3f, 0.6f, 6f); }

        public static void Sync(string itemPrefab, List<VgAttach.ItemDecor> decor)
        {
            try
            {
                EnsureSetup();
                if (string.IsNullOrEmpty(itemPrefab)) { Clear(); return; }
                if (itemPrefab != _curItem) RebuildItem(itemPrefab);
                if (_itemModel == null) return;

                var seen = new HashSet<int>();
                foreach (var d in decor)
                {
                    seen.Add(d.slot);
                    string key = d.prefab + "#" + d.variant;
                    GameObject g;
                    // A slot is rebuilt when it is new, when its object was destroyed, or when its
                    // prefab or variant changed; otherwise only its transform is refreshed.
                    bool changed = !_decorKey.TryGetValue(d.slot, out var prevKey) || prevKey != key;
                    if (!_decor.TryGetValue(d.slot, out g) || g == null || changed)
                    {
                        if (g != null) Object.Destroy(g);
                        g = VgAttach.BuildDecorAttached(_itemModel.transform, d.prefab, d.pos, d.rot, d.scale);
                        if (g != null) SetLayer(g, _layer);
                        _decor[d.slot] = g;
                        _decorKey[d.slot] = key;
                    }
                    if (g != null)
                    {
                        g.transform.localPosition = d.pos;
                        g.transform.localEulerAngles = d.rot;
                        // A scale of zero or less is treated as 1.
                        float s = d.scale <= 0f ? 1f : d.scale;
                        g.transform.localScale = new Vector3(s, s, s);
                    }
                }
                // Slots absent from this call are destroyed; their keys are collected first
                // because the dictionary cannot be changed while it is being enumerated.
                var drop = new List<int>();
                foreach (var kv in _decor) if (!seen.Contains(kv.Key)) { if (kv.Value != null) Object.Destroy(kv.Value); drop.Add(kv.Key); }
                foreach (int s in drop) { _decor.Remove(s); _decorKey.Remove(s); }
            }
            catch (System.Exception ex) { CorePlugin.Log?.LogWarning("[ItemPreview] sync failed: " + ex.Message); }
        }

        public static void Render()
        {
            if (_cam == null || _itemModel == null) return;
            var rot = Quaternion.Euler(_pitch, _yaw, 0f);
            // The camera sits radius times the zoom factor back from the centre along the rotated
            // view, for example 1.1 units for radius 0.5 at the default 2.2; the light is raised
            // one radius above it.
            var camPos = _center + rot * Vector3.back * (_radius * _distMul);
            _camGo.transform.position = camPos;
            _camGo.transform.LookAt(_center);
            _lightGo.transform.position = camPos + _camGo.transform.up * _radius;
            _cam.Render();
        }

        private static void EnsureSetup()
        {
            if (_cam != null) return;
            _layer = FindFreeLayer();
            _rt = new RenderTexture(360, 360, 16, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
            _rt.Create();
            _root = new GameObject("RPG_ItemPreviewRoot");
            Object.DontDestroyOnLoad(_root);
            _root.transform.position = Stage;

            _camGo = new GameObject("RPG_ItemPreviewCam");
            _camGo.transform.SetParent(_root.transform, false);
            _cam = _camGo.AddComponent<Camera>();
            _cam.enabled = false;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.1f, 0.1f, 0.13f, 1f);
            _cam.cullingMask = 1 << _layer;
            _cam.fieldOfView = 35f;
            _cam.nearClipPlane = 0.01f;
            _cam.farClipPlane = 100f;
            _cam.targetTexture = _rt;

            _lightGo = new GameObject("RPG_ItemPreviewLight");
            _lightGo.transform.SetParent(_root.transform, false);
            var light = _lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.intensity = 1.6f;
            light.range = 60f;
            light.color = Color.white;
            light.cullingMask = 1 << _layer;
        }

        private static void RebuildItem(string itemPrefab)
        {
            // Clearing first also destroys all decorations. _curItem is set even when the build
            // fails, so the same name is not rebuilt on every sync.
            Clear();
            _itemModel = BuildRawItem(itemPrefab);
            _curItem = itemPrefab;
            if (_itemModel == null) return;
            _itemModel.transform.localPosition = Vector3.zero;
            _itemModel.transform.localRotation = Quaternion.identity;
            SetLayer(_itemModel, _layer);
            ComputeBounds();
        }

        private static GameObject BuildRawItem(string itemPrefab)
        {
            GameObject template = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemPrefab) : null;
            if (template == null) return null;

            bool wasActive = template.activeSelf;
            // The template is deactivated while cloning, so the clone starts inactive and its
            // components do not wake up; the finally block restores the template's own state even
            // if instantiation throws.
            template.SetActive(false);
            GameObject clone;
            try
            {
                clone = Object.Instantiate(template, _root.transform);
            }
            finally
            {
                template.SetActive(wasActive);
            }

            // Scripts, colliders and rigidbodies are stripped so the clone is a display-only model
            // with no game logic or physics.
            foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null) Object.DestroyImmediate(mb);
            foreach (var col in clone.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
            foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);

            var attach = clone.transform.Find("attach");
            if (attach != null) attach.gameObject.SetActive(false);

            clone.SetActive(true);
            return clone;
        }

        private static void ComputeBounds()
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (var r in _itemModel.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left out so effect bounds do not inflate the framing.
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            _center = any ? b.center : _root.transform.position;
            // The radius is the half-diagonal of the combined bounds, at least 0.08: extents (0.3,
            // 0.4, 0) give 0.5. With no renderers, the view centres on the stage with a radius of
            // 0.4.
            _radius = any ? Mathf.Max(0.08f, b.extents.magnitude) : 0.4f;
        }

        private static void Clear()
        {
            foreach (var kv in _decor) if (kv.Value != null) Object.Destroy(kv.Value);
            _decor.Clear();
            _decorKey.Clear();
            if (_itemModel != null) Object.Destroy(_itemModel);
            _itemModel = null;
            _curItem = null;
        }

        private static void SetLayer(GameObject go, int layer)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        private static int FindFreeLayer()
        {
            // Layers 0 to 7 are Unity's built-in layers, so the search starts at 8 and takes the
            // first unnamed user layer, falling back to 30 when all are named.
            for (int i = 8; i <= 31; i++)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            return 30;
        }
    }

    internal class PreviewInput : MonoBehaviour, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IScrollHandler
    {
        public System.Action<UnityEngine.EventSystems.PointerEventData> Drag;

        public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            // A Drag handler set by the owner replaces the default; otherwise right-button drags
            // go to PreviewRenderer.Pan and other buttons go to PreviewRenderer.Rotate with the
            // vertical delta negated.
            if (Drag != null) { Drag(e); return; }
            if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
                PreviewRenderer.Pan(e.delta.x, e.delta.y);
            else
                PreviewRenderer.Rotate(e.delta.x, -e.delta.y);
        }
        public void OnScroll(UnityEngine.EventSystems.PointerEventData e) { }
    }
}
