// Stand-in for the Unity engine's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility (UnityEngine), for running the plug-in outside the game.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    // A root screen-space canvas drives its RectTransform so that local canvas units map onto screen pixels.
    public sealed class Canvas : Behaviour
    {
        RenderMode _mode = RenderMode.ScreenSpaceOverlay;
        float _scale = 1f;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public int sortingOrder;
        public bool overrideSorting;
        public RenderMode renderMode { get => _mode; set { _mode = value; Drive(); } }
        public float scaleFactor { get => _scale; set { _scale = value <= 0f ? 1f : value; Drive(); } }
        public bool isRootCanvas { get { var p = transform.parent; return p == null || p.GetComponentInParent<Canvas>() == null; } }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var p = transform.parent; p != null; p = p.parent) { var c = p.GetComponent<Canvas>(); if (c != null) root = c; }
                root.Drive();
                return root;
            }
        }

        /// <summary>
        /// This runs only when renderMode or scaleFactor is set or rootCanvas is read, so a new
        /// Screen size or camera move is missed until then. Unity updates root screen-space
        /// canvases every frame.
        /// </summary>
        internal void Drive()
        {
            var rt = transform as RectTransform;
            if (rt == null || !isRootCanvas || _mode == RenderMode.WorldSpace) return;
            float w = Screen.width, h = Screen.height;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w / _scale, h / _scale);
            Camera cam = _mode == RenderMode.ScreenSpaceCamera ? worldCamera : null;
            if (cam == null)
            {
                rt.rotation = Quaternion.identity;
                rt.position = new Vector3(w * 0.5f, h * 0.5f, 0f);
                rt.localScale = new Vector3(_scale, _scale, _scale);
                return;
            }
            Transform ct = cam.transform;
            // The plane height always comes from fieldOfView, even for an orthographic camera.
            // Unity sizes that case from orthographicSize.
            float worldH = 2f * planeDistance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float s = worldH / h * _scale;
            rt.rotation = ct.rotation;
            rt.position = ct.position + ct.forward * planeDistance;
            rt.localScale = new Vector3(s, s, s);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public sealed class CanvasRenderer : Component
    {
        float _alpha = 1f;
        Color _color = Color.white;
        public void SetAlpha(float a) { _alpha = a; }
        public float GetAlpha() { return _alpha; }
        public void SetColor(Color c) { _color = c; }
        public Color GetColor() { return _color; }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The whole texture or screen is used, whereas Unity's camera conversions also apply the
        /// camera's viewport rect.
        /// </summary>
        static void PixelSize(Camera cam, out float w, out float h)
        {
            var rt = cam.targetTexture;
            if (rt != null) { w = rt.width; h = rt.height; } else { w = Screen.width; h = Screen.height; }
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            PixelSize(cam, out float w, out float h);
            Vector3 v = cam.WorldToViewportPoint(worldPoint);
            return new Vector2(v.x * w, v.y * h);
        }

        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam == null) return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
            PixelSize(cam, out float w, out float h);
            return cam.ViewportPointToRay(new Vector3(screenPos.x / w, screenPos.y / h, 0f));
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            Vector3 n = rect.rotation * Vector3.back;
            float den = Vector3.Dot(ray.direction, n);
            if (Mathf.Abs(den) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, n) / den;
            if (t < 0f) return false;
            worldPoint = ray.origin + ray.direction * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 w)) return false;
            Vector3 l = rect.InverseTransformPoint(w);
            localPoint = new Vector2(l.x, l.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 p) && rect.rect.Contains(p);
        }
    }
}
